/*
 * Holds one shared instance that tracks the installed games, the download and update in progress,
 * and the queues of games waiting behind each, and writes all of it as JSON to a per-user
 * games.conf file. LoadGamesManager rebuilds the instance from that file, and the deserialization
 * hook then re-attaches game event handlers and resumes running transfers; otherwise Instance
 * creates an empty one. DownloadGame and UpdateGame either start a game at once or queue it, and
 * each game's finished and error events drive DownloadNextItem and UpdateNextItem to pull the next
 * queued entry. A half-hourly timer queues updates for idle playable games, and state changes,
 * progress and queue edits are saved as they happen and again on application exit.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Timers;
using System.Windows;
using System.Windows.Data;
using NORRAROClient.Enums;
using NORRAROClient.Helpers;
using NORRAROClient.ViewModels;
using NORRAROClient.VRModeCommunication;

namespace NORRAROClient.Utilities
{
    /// <summary>
    /// Serializable
    /// </summary>
    public class GamesManager : ViewModelBase
    {

        /// <summary>
        /// Set either by Instance, which builds an empty manager, or by LoadGamesManager from the
        /// saved file; once set, LoadGamesManager throws, so loading must come before the first
        /// Instance access.
        /// </summary>
        static GamesManager instance = null;

        /// <summary>
        /// One lock object per collection, handed to EnableCollectionSynchronization so WPF takes
        /// the same lock when it reads a bound list that another thread is changing.
        /// </summary>
        static object downloadsListLock = new object();
        static object updatesListLock = new object();
        static object gamesListLock = new object();

        private ObservableCollection<GameViewModel> downloadsList;
        [JsonProperty]
        public ObservableCollection<GameViewModel> DownloadsList
        {
            get
            {
                if (downloadsList == null)
                {
                    // Created on first read, which is the only place the CollectionChanged handler
                    // is attached; that handler keeps IsDownloading and the byte totals current as
                    // queue entries come and go.
                    downloadsList = new ObservableCollection<GameViewModel>();
                    //Enable cross-thread access
                    BindingOperations.EnableCollectionSynchronization(downloadsList, downloadsListLock);
                    downloadsList.CollectionChanged += downloadsList_CollectionChanged;
                }
                return downloadsList;
            }
            set
            {
                // The registration belongs to the collection object, not to the property, so a
                // replacement list is registered again with the same lock.
                downloadsList = value;
                //Enable cross-thread access
                BindingOperations.EnableCollectionSynchronization(downloadsList, downloadsListLock);
                RaisePropertyChanged(() => DownloadsList);
            }
        }

        private ObservableCollection<GameViewModel> updatesList;
        [JsonProperty]
        public ObservableCollection<GameViewModel> UpdatesList
        {
            get
            {
                if (updatesList == null)
                {
                    updatesList = new ObservableCollection<GameViewModel>();
                    //Enable cross-thread access
                    BindingOperations.EnableCollectionSynchronization(updatesList, updatesListLock);
                }
                return updatesList;
            }
            set
            {
                updatesList = value;
                //Enable cross-thread access
                BindingOperations.EnableCollectionSynchronization(updatesList, updatesListLock);
                RaisePropertyChanged(() => UpdatesList);
            }
        }

        private ObservableCollection<GameViewModel> gamesList;
        [JsonProperty]
        public ObservableCollection<GameViewModel> GamesList
        {
            get
            {
                if (gamesList == null)
                {
                    gamesList = new ObservableCollection<GameViewModel>();
                    //Enable cross-thread access
                    BindingOperations.EnableCollectionSynchronization(gamesList, gamesListLock);
                }
                return gamesList;
            }
            set
            {
                gamesList = value;
                //Enable cross-thread access
                BindingOperations.EnableCollectionSynchronization(gamesList, gamesListLock);
                RaisePropertyChanged(() => GamesList);
            }
        }
        
        /// <summary>
        /// The update being transferred now; UpdateGame and UpdateNextItem remove an entry from
        /// UpdatesList before making it current, so the active update is not also queued.
        /// </summary>
        private GameViewModel currentUpdate = null;
        [JsonProperty]
        public GameViewModel CurrentUpdate
        {
            get { return currentUpdate; }
            set
            {
                currentUpdate = value;
                RaisePropertyChanged(() => CurrentUpdate);
            }
        }

        /// <summary>
        /// The download being transferred now; DownloadGame and DownloadNextItem take an entry out
        /// of DownloadsList before making it current.
        /// </summary>
        private GameViewModel currentDownload = null;
        [JsonProperty]
        public GameViewModel CurrentDownload
        {
            get
            {
                return currentDownload;
            }
            set
            {
                // Every derived value depends on the current download, so the byte totals and
                // IsDownloading are raised along with it.
                currentDownload = value;
                RaisePropertyChanged(() => CurrentDownload);
                RaisePropertyChanged(() => BytesDownloaded);
                RaisePropertyChanged(() => BytesToDownload);
                RaisePropertyChanged(() => IsDownloading);
            }
        }

        /// <summary>
        /// Set/raise when downloadsList.Count is changed
        /// </summary>
        [JsonIgnore]
        public bool IsDownloading
        {
            get
            {
                // True while a transfer is active or anything waits; for example, no current
                // download but two queued games still reads true.
                if (CurrentDownload != null)
                    return true;
                if (DownloadsList.Count > 0)
                    return true;
                return false;
            }
        }

        [JsonIgnore]
        public int GamesCount
        {
            get
            {
                return GamesList.Count();
            }
        }
        
        [JsonIgnore]
        public long BytesToDownload
        {
            get
            {
                if (CurrentDownload != null)
                {
                    return CurrentDownload.BytesToDownload;
                }
                else
                {
                    // With nothing downloading, both this and BytesDownloaded read 1, so their
                    // ratio is 1 / 1 = 1 rather than 0 / 0.
                    return 1;
                }
            }
        }

        [JsonIgnore]
        public long BytesDownloaded
        {
            get
            {
                if (CurrentDownload != null)
                {
                    return CurrentDownload.BytesDownloaded;
                }
                else
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// True if the GamesManager instance has been created
        /// </summary>
        public static bool Initialized
        {
            get
            {
                return instance != null;
            }
        }

        /// <summary>
        /// Returns the GamesManager instance, creating it if needed
        /// </summary>
        public static GamesManager Instance
        {
            get
            {
                // Creates the manager on first access; the private constructor then starts the
                // update timer and hooks application exit.
                return instance ?? (instance = new GamesManager());
            }
        }

        /// <summary>
        /// Timer in charge of checking for available updates every 30 minutes
        /// </summary>
        [JsonIgnore]
        private Timer updateBackgroundTimer;

        #region Constructors


        /// <summary>
        /// Instances come only from Instance or from Json.NET during LoadGamesManager, and both
        /// paths run this constructor, so a loaded manager also gets the timer and exit hook;
        /// Application.Current must exist at that point.
        /// </summary>
        private GamesManager()
        {
            // 30 * 60 * 1000 = 1,800,000 milliseconds; System.Timers.Timer raises Elapsed on a
            // thread-pool thread, so CheckForUpdates runs off the UI thread and relies on the
            // collection synchronization above.
            updateBackgroundTimer = new System.Timers.Timer(30 * 60 * 1000); // 30 minutes
            updateBackgroundTimer.Elapsed += updateBackgroundTimer_Elapsed;
            updateBackgroundTimer.Enabled = true;
            
            //Save GamesManager when application closes
            Application.Current.Exit += delegate { SaveGamesManager(); };
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Called automatically by json.net when the GamesManager is fully deserialized
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Handlers are not stored in the file, so every game read back, custom or not, is
            // wired to this manager again; AddGame, by contrast, skips custom games.
            foreach (GameViewModel game in GamesList)
            {
                game.StateChanged += game_StateChanged;
                game.DownloadProgressed += game_DownloadProgressed;
                game.DownloadFinished += game_DownloadFinished;
                game.DownloadError += game_DownloadError;
                game.DownloadFileEnqueued += game_DownloadFileEnqueued;
            }

            //Restart downloads
            if (CurrentDownload != null && !CurrentDownload.GameDownload.IsPaused && !CurrentDownload.GameDownload.IsCanceled && CurrentDownload.GameStatus != GameStatus.IN_QUEUE)
            {
                // Only a download that was running when saved is resumed; paused, canceled or
                // IN_QUEUE ones stay stopped. The update below has no IN_QUEUE check.
                CurrentDownload.GameDownload.Start();
            }
            if (CurrentUpdate != null && !CurrentUpdate.GameDownload.IsPaused && !CurrentUpdate.GameDownload.IsCanceled)
            {
                CurrentUpdate.GameDownload.Start();
            }

            // Raised after the restarts so bindings read the restored download's totals.
            RaisePropertyChanged(() => BytesToDownload);
            RaisePropertyChanged(() => BytesDownloaded);
        }
        #endregion

        #region Logic

        /// <summary>
        /// Downloads the specified game
        /// </summary>
        /// <param name="gameVM">The game that will be downloaded</param>
        /// <param name="forceNewManifest">True if the game needs to redownload the game's manifest, false otherwise</param>
        public async void DownloadGame(GameViewModel gameVM, bool forceNewManifest)
        {
            if (gameVM != null)
            {
                // Dropping the game from the queue first means asking for a queued game again
                // never leaves two entries; it then either starts now or goes to the end of the
                // queue.
                RemoveDownloadFromQueue(gameVM);

                if (CurrentDownload == null)
                {
                    CurrentDownload = gameVM;
                    // Nothing is running, so the game starts at once with the GameDownload it
                    // already has; forceNewManifest is only passed on the queued path.
                    CurrentDownload.StartDownload();

                    RaisePropertyChanged(() => BytesToDownload);
                    RaisePropertyChanged(() => BytesDownloaded);
                }
                else
                {
                    DownloadsList.Add(gameVM);

                    // A queued game gets a fresh GameDownload built from the current content and
                    // temporary-files settings and its selected version, and is marked IN_QUEUE so
                    // DownloadNextItem can pick it.
                    gameVM.GameDownload = new GameDownload(gameVM.Id, SettingsHelper.Instance.ContentPath, SettingsHelper.Instance.TemporaryFilesDirectory, forceNewManifest, gameVM.SelectedVersion);

                    gameVM.GameStatus = GameStatus.IN_QUEUE;
                    gameVM.DownloadErrorType = DownloadError.IN_QUEUE;
                    // Being async void, the method returns to its caller at this await; the
                    // manifest is fetched while the game waits in the queue, and the save runs
                    // only once that fetch completes.
                    await gameVM.GameDownload.GetManifestFile();
                    SaveGamesManager();
                }
                // Raised on both paths, since either a current download or a queued entry now
                // exists.
                RaisePropertyChanged(() => IsDownloading);
            }
        }

        /// <summary>
        /// Removes the given item from the download queue
        /// </summary>
        /// <param name="gameVM">Game</param>
        public void RemoveDownloadFromQueue(GameViewModel gameVM)
        {
            // A game that is not queued is left alone, though IsDownloading is still raised.
            if (DownloadsList.Contains(gameVM))
            {
                DownloadsList.Remove(gameVM);
            }
            RaisePropertyChanged(() => IsDownloading);
        }

        /// <summary>
        /// Updates the given game
        /// </summary>
        /// <param name="gameVM">The game that will be updated</param>
        public void UpdateGame(GameViewModel gameVM)
        {
            if (gameVM != null)
            {
                // Mirrors DownloadGame for updates, but a queued update gets no IN_QUEUE status,
                // no manifest fetch and no save here; UpdateNextItem later checks it is PLAYABLE
                // and not running before starting it.
                RemoveUpdateFromQueue(gameVM);

                if (CurrentUpdate == null)
                {
                    CurrentUpdate = gameVM;
                    CurrentUpdate.StartDownload();
                }
                else
                {
                    UpdatesList.Add(gameVM);

                    //Generate all files urls and local paths
                    gameVM.GameDownload = new GameDownload(gameVM.Id, SettingsHelper.Instance.ContentPath, SettingsHelper.Instance.TemporaryFilesDirectory, false, gameVM.SelectedVersion);
                }
            }
        }

        /// <summary>
        /// Removes the given item from the update queue
        /// </summary>
        /// <param name="gameVM">Game</param>
        public void RemoveUpdateFromQueue(GameViewModel gameVM)
        {
            if (UpdatesList.Contains(gameVM))
            {
                UpdatesList.Remove(gameVM);
            }
        }

        /// <summary>
        /// Adds a game (local/installed) to the games list
        /// </summary>
        /// <param name="game"></param>
        public void AddGame(GameViewModel game)
        {
            // A game already in the list is ignored entirely, so adding it twice neither doubles
            // its event handlers nor saves.
            if (!GamesList.Contains(game))
            {
                if (!game.IsCustomGame) //Only subscribe to events if it is not a custom game
                {
                    game.StateChanged += game_StateChanged;
                    game.DownloadProgressed += game_DownloadProgressed;
                    game.DownloadFinished += game_DownloadFinished;
                    game.DownloadError += game_DownloadError;
                    game.DownloadFileEnqueued += game_DownloadFileEnqueued;
                }
                else
                {
                    // An earlier custom entry with the same ExeFileName is replaced, so each
                    // executable appears once among custom games; for example, adding a custom
                    // x.exe removes the older custom x.exe entry before the new one is appended.
                    GameViewModel existingGame = GamesList.FirstOrDefault(q => q.ExeFileName == game.ExeFileName && q.IsCustomGame);
                    if (existingGame != null)
                    {
                        if (GamesList.Contains(existingGame))
                        {
                            GamesList.Remove(existingGame);
                        }
                    }
                }

                // Appended at the end and saved at once, so the file matches the list.
                GamesList.Add(game);
                SaveGamesManager();
            }
        }

        /// <summary>
        /// Removes a game (local/installed) from the games list
        /// </summary>
        /// <param name="game"></param>
        public void RemoveGame(GameViewModel game)
        {
            if (GamesList.Contains(game))
            {
                // Matches AddGame, which subscribes only non-custom games, so only those have
                // handlers to release.
                if (!game.IsCustomGame)
                {
                    game.StateChanged -= game_StateChanged;
                    game.DownloadProgressed -= game_DownloadProgressed;
                    game.DownloadFinished -= game_DownloadFinished;
                    game.DownloadError -= game_DownloadError;
                    game.DownloadFileEnqueued -= game_DownloadFileEnqueued;
                }

                if (GamesList.Contains(game))
                {
                    GamesList.Remove(game);
                    SaveGamesManager();
                }
            }
        }

        /// <summary>
        /// Saves the GamesManager locally
        /// </summary>
        public void SaveGamesManager()
        {
            // The lock lets only one save serialize and write games.conf at a time when saves
            // arrive from several threads.
            lock (this)
            {
                try
                {
                    // Each logged-in user gets a separate file, as in
                    // <ConfigDirectory>\<Email>\games.conf; the folder is created first if
                    // missing.
                    string configPath = Path.Combine(SettingsHelper.Instance.ConfigDirectory, LoggedUserHelper.Instance.LoggedUser.Email, "games.conf");
                    Directory.CreateDirectory(Path.Combine(SettingsHelper.Instance.ConfigDirectory, LoggedUserHelper.Instance.LoggedUser.Email));

                    // An object reached twice, such as a game held both in GamesList and as
                    // CurrentDownload, is written once with an id and referenced afterwards, so
                    // the saved graph keeps it as one object.
                    var settings = new JsonSerializerSettings()
                    {
                        PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
                    };

                    string serialized = JsonConvert.SerializeObject(this, Formatting.Indented, settings);

                    File.WriteAllText(configPath, serialized);
                }
                catch (Exception e)
                {
                    // Any failure is only logged, so a save never throws into the event handler or
                    // exit hook that called it.
                    Logger.Error("Could not save GamesManager: " + e);
                }
            }
        }

        /// <summary>
        /// Initiates the next download if there is any
        /// </summary>
        public void DownloadNextItem()
        {
            // Invoke blocks until the UI thread has added the item, so the item is already in the
            // list when the search below runs. Only a current game whose status is still IN_QUEUE
            // is put back into DownloadsList to be picked again; one that finished or failed
            // leaves the queue.
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                if (CurrentDownload != null && CurrentDownload.GameStatus == GameStatus.IN_QUEUE)
                {
                    DownloadsList.Add(CurrentDownload);
                }
            }));

            // Picks the first entry still IN_QUEUE, skipping any that changed state. For example,
            // queue [A, B] with a current C still IN_QUEUE becomes [A, B, C] and A starts; an
            // empty queue sets CurrentDownload to null.
            CurrentDownload = DownloadsList.FirstOrDefault(q => q.GameStatus == GameStatus.IN_QUEUE);
            if (CurrentDownload != null)
            {
                // Removed before starting so an active download is not also in the queue.
                DownloadsList.Remove(CurrentDownload);
                CurrentDownload.StartDownload();
            }

            // Saved even when nothing is left, recording the null current download.
            SaveGamesManager();
        }

        /// <summary>
        /// Initiates the next update if there is any
        /// </summary>
        public void UpdateNextItem()
        {
            // Takes the head of the queue with no status filter; an empty queue leaves
            // CurrentUpdate null and only saves.
            CurrentUpdate = UpdatesList.FirstOrDefault();
            if (CurrentUpdate != null)
            {
                UpdatesList.Remove(CurrentUpdate);

                // Processes are matched by file name without extension, so ExeFileName game.exe is
                // looked up as game; an update starts only for a PLAYABLE game with no such
                // process.
                int gameProcessesCount = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(CurrentUpdate.ExeFileName)).Count();
                if (CurrentUpdate.GameStatus == GameStatus.PLAYABLE && gameProcessesCount == 0)
                {
                    CurrentUpdate.StartDownload();
                }
                else //If the game couldn't be updated because it was already up-to-date, or the game process is running, move to the next update
                {
                    // A skipped entry is already out of the queue and is not put back, so it waits
                    // for the next CheckForUpdates. Each skip recurses once and every level saves:
                    // [A running, B] drops A, starts B and saves twice.
                    UpdateNextItem();
                }
            }
            SaveGamesManager();
        }

        /// <summary>
        /// Loads the GamesManager file located on the specified path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static GamesManager LoadGamesManager(string path)
        {
            // Must run before anything reads Instance; otherwise Instance has already built an
            // empty manager and this throws.
            if (instance != null)
            {
                throw new Exception("Games Manager already initialized");
            }

            // Json.NET builds the object through the private constructor and calls
            // OnDeserializedMethod before instance is set; file read or parse errors propagate to
            // the caller.
            instance = JsonConvert.DeserializeObject<GamesManager>(File.ReadAllText(path));
            return Instance;
        }

        /// <summary>
        /// Checks games for updates and queues the ones that have them.
        /// </summary>
        private void CheckForUpdates()
        {
            // Runs on the timer thread. Each idle, playable, non-custom game goes to UpdateGame:
            // the first becomes CurrentUpdate if none is active, the rest are queued, and since
            // UpdateGame removes before adding, repeated checks do not duplicate queue entries.
            foreach (GameViewModel gameVM in GamesList)
            {
                int gameProcessesCount = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(gameVM.ExeFileName)).Count();
                if (gameVM.GameStatus == GameStatus.PLAYABLE && !gameVM.IsCustomGame && gameProcessesCount == 0)
                {
                    UpdateGame(gameVM);
                }
            }
        }

        #endregion

        #region Event Handling
        /// <summary>
        /// Each status change refreshes the byte totals, is pushed to VRCommunicationManager and is
        /// saved, so the file and the VR side follow it.
        /// </summary>
        private void game_StateChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => BytesDownloaded);
            RaisePropertyChanged(() => BytesToDownload);

            VRCommunicationManager.Instance.UpdateGame(sender as GameViewModel);
            SaveGamesManager();
        }

        private void game_DownloadFinished(object sender, EventArgs e)
        {
            // sender is compared by reference with the active download and update; events from any
            // other game advance neither queue.
            if (sender == CurrentDownload)
            {
                DownloadNextItem();
            }
            else if (sender == CurrentUpdate)
            {
                UpdateNextItem();
            }
        }

        private void game_DownloadError(object sender, FileDownloadErrorEventArgs e)
        {
            // An error advances the queue the same way a finish does, so one failed game does not
            // hold up those behind it.
            if (sender == CurrentDownload)
            {
                DownloadNextItem();
            }
            else if (sender == CurrentUpdate)
            {
                UpdateNextItem();
            }
        }

        private void game_DownloadProgressed(object sender, EventArgs e)
        {
            // Every progress event notifies the VR side and rewrites the whole games.conf, so the
            // saved byte counts follow progress as it happens.
            RaisePropertyChanged(() => BytesDownloaded);
            RaisePropertyChanged(() => BytesToDownload);

            VRCommunicationManager.Instance.UpdateGame(sender as GameViewModel);
            SaveGamesManager();
        }
        
        private void game_DownloadFileEnqueued(object sender, EventArgs e)
        {
            // Saved so the file records each newly enqueued download file.
            SaveGamesManager();
        }

        private void updateBackgroundTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // No check runs in offline mode; the timer keeps running and tries again at the next
            // tick.
            if (!SettingsHelper.IsInOfflineMode)
            {
                CheckForUpdates();
            }
        }

        private void downloadsList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Fires on every add or remove in DownloadsList, including those from DownloadNextItem
            // and RemoveDownloadFromQueue, because IsDownloading depends on the queue count.
            RaisePropertyChanged(() => BytesDownloaded);
            RaisePropertyChanged(() => BytesToDownload);
            RaisePropertyChanged(() => IsDownloading);
        }

        #endregion

    }
}
