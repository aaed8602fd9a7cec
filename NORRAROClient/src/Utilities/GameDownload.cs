/*
 * Downloads or updates one game's files from a server manifest. GetManifestFile fetches the
 * manifest and compares it with the one saved by an earlier run. From that comparison it prunes
 * stale folders and files and builds a queue of files to fetch fresh or resume. Start drives the
 * flow in order: fetch the manifest, pre-size the queued files, then start the first file. The
 * per-file event handlers carry it from there: a finished file is unzipped if needed, its hash is
 * checked, and then DownloadNext takes the next file, re-queuing a file whose hash is wrong. Once
 * the queue is empty, the install folder is moved from the temporary to the destination directory.
 * The JSON-marked state (manifest, queue, status, flags) can be saved and restored, and
 * OnDeserializedMethod rebuilds the transient byte count.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NORRARO.WebAPI.Contracts.CDN;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Contracts.Helpers;
using NORRAROClient.Enums;
using NORRAROClient.Helpers;
using NORRAROClient.Utilities;

namespace NORRAROClient.Utilities
{
    public class GameDownload
    {
        public delegate void DownloadErrorHandler(object sender, FileDownloadErrorEventArgs e);
        /// <summary>
        /// Set by CurrentDownload_OnCanceled and waited on by Cancel for up to 1000 ms, so Cancel
        /// returns once the file reports cancellation or the time runs out. As an AutoResetEvent,
        /// each Set releases a single wait and then resets.
        /// </summary>
        [JsonIgnore]
        private readonly System.Threading.EventWaitHandle
    cancelWaitHandle = new
    System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Each event starts with an empty delegate, so Invoke can be called without a null check
        /// even when nothing has subscribed.
        /// </summary>
        public event DownloadErrorHandler OnError = delegate { };
        public event EventHandler OnFinished = delegate { };
        public event EventHandler OnCanceled = delegate { };
        public event EventHandler OnPaused = delegate { };
        public event EventHandler OnProgress = delegate { };
        public event EventHandler FileEnqueued = delegate { };
        public event EventHandler DownloadStatusChanged = delegate { };

        /// <summary>
        /// When true, Start fetches a new manifest even though one is held. It is set when
        /// restarting the current file throws, and cleared once a manifest has been fetched.
        /// </summary>
        [JsonProperty]
        private bool forceNewManifest;
        [JsonProperty]
        private readonly int gameId;
        /// <summary>
        /// Null until the first successful fetch; Start treats null as a reason to fetch the
        /// manifest.
        /// </summary>
        [JsonProperty]
        private GameManifest currentManifest;
        [JsonProperty]
        private readonly string destinationDirectory;
        [JsonProperty]
        private readonly string temporaryDirectory;
        /// <summary>
        /// Files still waiting to be fetched. GetManifestFile replaces it whole, and it is consumed
        /// one item at a time by DownloadNext.
        /// </summary>
        [JsonProperty]
        private Queue<FileDownload> downloadQueue;
        /// <summary>
        /// True once the current file has been gunzipped. DownloadNext resets it for each new file,
        /// and a hash retry uses it to mark the file as zipped again.
        /// </summary>
        [JsonProperty]
        private bool currentFileUnzipped;
        [JsonProperty]
        public String Version { get; set; }

        /// <summary>
        /// Each assignment raises FileEnqueued, even for null, and hooks this instance's five
        /// handlers onto the new download; those handlers drive the chain from file to file.
        /// Because the property is JSON-serialized, a restored current download is also assigned
        /// through this setter.
        /// </summary>
        [JsonProperty]
        private FileDownload CurrentDownload
        {
            get
            {
                return currentDownload;
            }
            set
            {
                currentDownload = value;
                FileEnqueued.Invoke(this, EventArgs.Empty);
                if (currentDownload != null)
                {
                    currentDownload.OnFinished += CurrentDownload_OnFinished;
                    currentDownload.OnError += currentDownload_OnError;
                    currentDownload.OnProgress += CurrentDownload_OnProgress;
                    currentDownload.OnPaused += CurrentDownload_OnPaused;
                    currentDownload.OnCanceled += CurrentDownload_OnCanceled;
                }
            }
        }
        [JsonIgnore]
        private FileDownload currentDownload;

        /// <summary>
        /// Saved and restored through the DownloadStatus property rather than directly.
        /// </summary>
        private DownloadStatus downloadStatus;

        /// <summary>
        /// A smoothed rate, updated on each progress report and not saved.
        /// </summary>
        [JsonIgnore]
        public double TransferRate { get; private set; }

        /// <summary>
        /// Sum of BytesToDownload over every file passed to EnqueueFile. It is zeroed when a new
        /// manifest arrives, and grows again whenever a file is re-queued after a bad hash.
        /// </summary>
        [JsonProperty]
        public long BytesToDownload { get; private set; }

        /// <summary>
        /// Not saved itself; OnDeserializedMethod restores it from the manifest's own counter.
        /// </summary>
        [JsonIgnore]
        public long BytesDownloaded { get; private set; }

        /// <summary>
        /// Reports false when no file is current, for example before the first file starts.
        /// </summary>
        [JsonIgnore]
        public bool IsPaused
        {
            get
            {
                if (CurrentDownload != null)
                {
                    return CurrentDownload.IsPaused;
                }

                Logger.Debug("CurrentDownload is null. IsPaused");
                return false;
            }
        }

        [JsonIgnore]
        public bool IsCanceled
        {
            get
            {
                if (CurrentDownload != null)
                {
                    return CurrentDownload.IsCanceled;
                }

                Logger.Debug("CurrentDownload is null. IsCanceled");
                return false;
            }
        }

        [JsonIgnore]
        public int GameId { get { return gameId; } }

        /// <summary>
        /// Empty string when no file is current.
        /// </summary>
        [JsonIgnore]
        public String CurrentFileName
        {
            get
            {
                if (CurrentDownload != null)
                {
                    return CurrentDownload.FileName;
                }

                return String.Empty;
            }
        }

        [JsonProperty]
        public DownloadStatus DownloadStatus
        {
            get
            {
                return downloadStatus;
            }
            set
            {
                downloadStatus = value;
                DownloadStatusChanged.Invoke(this, EventArgs.Empty);
                Logger.Debug("Game download status changed: " + downloadStatus + "     Game: " + GameId);
                if (downloadStatus == DownloadStatus.DONE)
                {
                    OnFinished.Invoke(this, EventArgs.Empty);
                }
                else if (downloadStatus == DownloadStatus.PAUSED)
                {
                    OnPaused.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Cleared at each Start and set when DownloadNext takes a file, so it stays false when
        /// nothing needed fetching.
        /// </summary>
        [JsonProperty]
        public bool FilesChanged { get; private set; }

        /// <summary>
        /// Leaves everything but the queue at its defaults. The queue starts empty so that Count
        /// and Dequeue work before any manifest is loaded.
        /// </summary>
        private GameDownload()
        {
            downloadQueue = new Queue<FileDownload>();
        }

        /// <summary>
        /// A null, blank or "Public version" version asks the server for the default manifest
        /// instead of a specific one.
        /// </summary>
        public GameDownload(int gameId, String destinationDirectory, String temporaryDirectory, bool forceNewManifest, string version)
        {
            Version = version;
            this.gameId = gameId;
            this.destinationDirectory = destinationDirectory;
            this.temporaryDirectory = temporaryDirectory;
            this.forceNewManifest = forceNewManifest;
            downloadQueue = new Queue<FileDownload>();
        }

        /// <summary>
        /// BytesDownloaded is not serialized, so after a load it is taken from the manifest's
        /// counter, which CurrentDownload_OnProgress saves on each report. Without a manifest it
        /// stays 0.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            if (currentManifest != null)
            {
                BytesDownloaded = currentManifest.BytesDownloaded;
            }
        }

        /// <summary>
        /// Being async void, callers cannot await it. There are two paths. With no manifest, or a
        /// forced refresh, it fetches and prepares a new queue. Otherwise it restarts the current
        /// file, or starts the existing queue if no file is current.
        /// </summary>
        public async void Start()
        {
            FilesChanged = false;
            if (currentManifest == null || forceNewManifest)
            {
                await GetManifestFile();
                // GetManifestFile records its own failures as SERVER_ERROR. When a manifest was
                // already held, this null check does not fire, and CommenceDownload's status check
                // is what stops the download.
                if (currentManifest == null)
                {
                    DownloadStatus = DownloadStatus.SERVER_ERROR;
                    Logger.Error("Could not download manifest file for game id: " + gameId);
                    OnError.Invoke(this, new FileDownloadErrorEventArgs(DownloadError.SERVER_ERROR));
                    return;
                }
                forceNewManifest = false;

                // Pre-sizes every queued file in the temporary folder before any file transfer
                // starts.
                await AllocateDiscSpace();
                CommenceDownload();
            }
            else
            {
                try
                {
                    if (CurrentDownload != null)
                    {
                        // Awaiting the restart lets an exception thrown by the file's Start reach
                        // the catch below.
                        await Task.Run(() => CurrentDownload.Start());
                    }
                    else
                    {
                        CommenceDownload();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("User deleted files in content folder (Or folder itself). Restarting download with forceNewManifest flag.", e);
                    forceNewManifest = true;
                    // The recursive call takes the fetch path, because forceNewManifest is now
                    // true.
                    Start();
                }
            }
        }

        /// <summary>
        /// Does nothing after SERVER_ERROR or ERROR. An empty queue goes straight to DONE, without
        /// the folder move that DownloadNext performs when it runs out of files.
        /// </summary>
        private void CommenceDownload()
        {
            if (DownloadStatus != DownloadStatus.SERVER_ERROR && DownloadStatus != DownloadStatus.ERROR)
            {
                if (downloadQueue.Count > 0)
                {
                    Logger.Debug("Starting download.");

                    DownloadNext();
                }
                else
                {
                    DownloadStatus = DownloadStatus.DONE;
                }
            }
        }

        /// <summary>
        /// Keys each entry by FilePath. A duplicate path makes ToDictionary throw
        /// ArgumentException, which GetManifestFile's inner catch turns into ERROR.
        /// </summary>
        private Dictionary<String, GameFileDTO> BuildManifestFilesHashmap(GameManifest manifest)
        {
            Logger.Debug("Building hashmap - " + manifest);

            return manifest.FilesList.ToDictionary(file => file.FilePath);
        }

        /// <summary>
        /// Maps each folder path to itself. Duplicate folder entries throw just as duplicate file
        /// paths do.
        /// </summary>
        private Dictionary<String, String> BuildManifestFoldersHashmap(GameManifest manifest)
        {
            Logger.Debug("Building hashmap - " + manifest);

            return manifest.FoldersList.ToDictionary(path => path);
        }

        /// <summary>
        /// Creates every folder of the current manifest under destinationFolder; CreateDirectory
        /// leaves existing folders untouched. Only the current map is read.
        /// </summary>
        private void BuildContentFolders(String destinationFolder, Dictionary<String, String> previousManifestFoldersHashMap, Dictionary<String, String> currentManifestFoldersHashMap)
        {
            foreach (KeyValuePair<String, String> path in currentManifestFoldersHashMap)
            {
                Directory.CreateDirectory(Path.Combine(destinationFolder, path.Value));
            }
        }

        /// <summary>
        /// Removes folders listed in the previous manifest but not in the current one. A path that
        /// resolves outside destinationFolder, such as "..\\x", is skipped.
        /// </summary>
        private void DeleteUnusedFolders(String destinationFolder, Dictionary<String, String> previousManifestFoldersHashMap, Dictionary<String, String> currentManifestFoldersHashMap)
        {
            foreach (KeyValuePair<String, String> path in previousManifestFoldersHashMap)
            {
                if (!currentManifestFoldersHashMap.ContainsKey(path.Key))
                {
                    if (!IsInsideDirectory(destinationFolder, path.Value))
                    {
                        continue;
                    }

                    if (Directory.Exists(Path.Combine(destinationFolder, path.Value)))
                    {
                        // Deleted with its contents, since the files of the previous manifest
                        // in it are removed only afterwards by RemoveUnusedFiles.
                        Directory.Delete(Path.Combine(destinationFolder, path.Value), true);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts each current file into one of three cases by comparing it with the previous
        /// manifest, checking copies only under the temporary install folder. A same checksum whose
        /// saved byte count equals the size is marked complete and not queued. A same checksum with
        /// a partial count is queued to resume, for example when 400 of 1000 bytes were saved. A
        /// changed checksum or a new path has its old copy deleted and is queued to download fresh.
        /// Every queued file gets a retry count of 1.
        /// </summary>
        private Queue<FileDownload> GetFilesToDownload(Dictionary<String, GameFileDTO> previousManifestFilesHashMap, Dictionary<String, GameFileDTO> currentManifestFilesHashMap)
        {
            String content = Path.Combine(temporaryDirectory, currentManifest.InstallDir);

            Queue<FileDownload> filesToDownload = new Queue<FileDownload>();
            foreach (KeyValuePair<String, GameFileDTO> file in currentManifestFilesHashMap)
            {
                String filePath = file.Key;
                GameFileDTO gameFile = file.Value;

                if (gameFile.BytesToDownload == 0)
                {
                    // File.Create creates the file, or empties an existing one. Disposing it at
                    // once releases the handle, so a zero-byte file needs no download.
                    using (File.Create(Path.Combine(content, file.Value.FilePath)))
                    {
                        //Just create
                    }

                    continue;
                }

                if (previousManifestFilesHashMap.ContainsKey(filePath))
                {
                    if (gameFile.CheckSum.SequenceEqual(previousManifestFilesHashMap[filePath].CheckSum))
                    {
                        // The previous entry's BytesDownloaded comes from the saved manifest,
                        // which CurrentDownload_OnProgress keeps updated.
                        if (previousManifestFilesHashMap[filePath].BytesDownloaded == gameFile.BytesToDownload)
                        {
                            //File is complete, just copy bytes to manifest
                            gameFile.BytesDownloaded = gameFile.BytesToDownload;
                        }
                        else
                        {
                            //File is not complete, resume download
                            FileDownload fileDownload = new FileDownload(content, gameFile, 1, false);
                            EnqueueFile(filesToDownload, gameFile, fileDownload);
                        }
                    }
                    else
                    {
                        if (File.Exists(Path.Combine(content, gameFile.FilePath)))
                        {
                            File.Delete(Path.Combine(content, gameFile.FilePath));
                        }

                        //File is not the same, download fresh
                        FileDownload fileDownload = new FileDownload(content, gameFile, 1, true);
                        EnqueueFile(filesToDownload, gameFile, fileDownload);
                    }
                }
                else
                {
                    if (File.Exists(Path.Combine(content, gameFile.FilePath)))
                    {
                        File.Delete(Path.Combine(content, gameFile.FilePath));
                    }

                    //File is new, download fresh
                    FileDownload fileDownload = new FileDownload(content, gameFile, 1, true);
                    EnqueueFile(filesToDownload, gameFile, fileDownload);
                }
            }
            return filesToDownload;
        }

        /// <summary>
        /// Deletes files that the previous manifest listed and the current one does not. Paths that
        /// resolve outside workDirectory and files that no longer exist are skipped.
        /// </summary>
        private void RemoveUnusedFiles(String workDirectory, Dictionary<String, GameFileDTO> previousManifestFilesHashMap, Dictionary<String, GameFileDTO> currentManifestFilesHashMap)
        {
            foreach (KeyValuePair<String, GameFileDTO> file in previousManifestFilesHashMap)
            {
                if (!currentManifestFilesHashMap.ContainsKey(file.Key))
                {
                    GameFileDTO gameFile = file.Value;

                    if (!IsInsideDirectory(workDirectory, gameFile.FilePath))
                    {
                        continue;
                    }

                    if (File.Exists(Path.Combine(workDirectory, gameFile.FilePath)))
                    {
                        File.Delete(Path.Combine(workDirectory, gameFile.FilePath));
                    }
                }
            }
        }

        /// <summary>
        /// Deletes recursively; a missing directory is a no-op.
        /// </summary>
        private void DeleteAllContents(String destinationPath)
        {
            //Clean up
            if (Directory.Exists(destinationPath))
            {
                Directory.Delete(destinationPath, true);
            }
        }

        /// <summary>
        /// Hashing runs asynchronously, and the result comes back in newHasher_OnFinished, which
        /// continues the chain. A new hasher is made for each file. With no current file it moves
        /// straight on.
        /// </summary>
        private void ValidateFile()
        {
            if (CurrentDownload != null)
            {
                MD5Hasher newHasher = new MD5Hasher();
                newHasher.OnFinished += newHasher_OnFinished;

                String filePath = Path.Combine(temporaryDirectory, CurrentDownload.FilePath);
                Logger.Debug("Validating file: " + filePath);

                // Set before hashing starts, so listeners see VALIDATING for the whole check.
                DownloadStatus = DownloadStatus.VALIDATING;
                newHasher.HashAsync(filePath);
            }
            else
            {
                DownloadNext();
            }
        }

        /// <summary>
        /// Either starts the next queued file or, once the queue is empty, finishes the game.
        /// Finishing moves the temporary install folder to the destination if it exists, then sets
        /// DONE, which raises OnFinished.
        /// </summary>
        private void DownloadNext()
        {
            if (downloadQueue.Count > 0)
            {
                if (!FilesChanged)
                {
                    FilesChanged = true;
                }

                DownloadStatus = DownloadStatus.IN_PROGRESS;
                currentFileUnzipped = false;
                CurrentDownload = downloadQueue.Dequeue();

                // Not awaited, so this method returns at once; later results come back through the
                // download's event handlers.
                Task.Run(() => CurrentDownload.Start());
            }
            else
            {
                // move dir to new folder
                DownloadStatus = DownloadStatus.MOVING_FILES;

                String fullPathSourceDir = Path.Combine(temporaryDirectory, currentManifest.InstallDir);

                if (Directory.Exists(fullPathSourceDir))
                {
                    DirectoryHelper.MoveDirectory(
                        Path.Combine(temporaryDirectory, currentManifest.InstallDir),
                        Path.Combine(destinationDirectory, currentManifest.InstallDir)
                    );
                }

                DownloadStatus = DownloadStatus.DONE;
            }
        }

        /// <summary>
        /// Fetches and checks the manifest, resets the totals, then copies the data into a new
        /// GameManifest. It then takes one of two branches: an incremental update against the saved
        /// previous manifest, or a full fresh install when none exists. Either branch saves the new
        /// manifest. A failure inside the incremental branch sets ERROR and raises OnError. Any
        /// other exception sets SERVER_ERROR here without raising OnError.
        /// </summary>
        public async Task GetManifestFile()
        {
            try
            {
                String responseString;
                // The literal "Public version" is treated the same as having no version at all.
                if (!String.IsNullOrWhiteSpace(Version) && Version != "Public version")
                {
                    responseString = await APIClientHelper.Instance.Client.Secure.GetManifestStringForGame(GameId, Version);
                }
                else
                {
                    responseString = await APIClientHelper.Instance.Client.Secure.GetManifestStringForGame(GameId, null);
                }

                GameManifestDTO manifestDTO = JsonConvert.DeserializeObject<GameManifestDTO>(responseString);

                // Rejects an install folder that escapes either root, such as "..\\other". The
                // throw lands in the outer catch before currentManifest is replaced, so the old
                // manifest is kept.
                if (!IsInsideDirectory(temporaryDirectory, manifestDTO.InstallDir) || !IsInsideDirectory(destinationDirectory, manifestDTO.InstallDir))
                {
                    throw new InvalidDataException("Manifest install directory is outside the content directory: " + manifestDTO.InstallDir);
                }

                String manifestRoot = Path.Combine(temporaryDirectory, manifestDTO.InstallDir);

                // Each file and folder path must resolve inside the temporary install folder. One
                // bad entry rejects the whole manifest.
                foreach (GameFileDTO file in manifestDTO.FilesList)
                {
                    if (!IsInsideDirectory(manifestRoot, file.FilePath))
                    {
                        throw new InvalidDataException("Manifest file path is outside the install directory: " + file.FilePath);
                    }
                }

                foreach (String folder in manifestDTO.FoldersList)
                {
                    if (!IsInsideDirectory(manifestRoot, folder))
                    {
                        throw new InvalidDataException("Manifest folder path is outside the install directory: " + folder);
                    }
                }

                // The new manifest's files make up a new queue, so the totals start again.
                BytesToDownload = 0;
                BytesDownloaded = 0;
                currentManifest = new GameManifest();
                currentManifest.BytesToDownload = manifestDTO.BytesToDownload;
                currentManifest.ExePath = manifestDTO.ExePath;
                currentManifest.GameId = manifestDTO.GameId;
                currentManifest.InstallDir = manifestDTO.InstallDir;
                currentManifest.LastUpdate = manifestDTO.LastUpdate;
                currentManifest.LinksValidUntil = manifestDTO.LinksValidUntil;
                currentManifest.BytesUncompressed = manifestDTO.BytesUncompressed;
                currentManifest.Name = manifestDTO.Name;
                currentManifest.WrapperType = manifestDTO.WrapperType;
                currentManifest.WrapperConfigJson = manifestDTO.WrapperConfigJson;
                currentManifest.LaunchArgs = manifestDTO.LaunchArgs;

                // Builds new GameFileDTO objects from each entry's values, so later changes to
                // BytesDownloaded or IsZipped are made on the manifest's entries.
                // UncompressedBytes is copied separately because it is not a constructor argument.
                foreach (GameFileDTO file in manifestDTO.FilesList)
                {
                    GameFileDTO gameFile = new GameFileDTO(file.FilePath, file.DownloadURL, file.BytesDownloaded, file.BytesToDownload, file.CheckSum, file.IsZipped);
                    gameFile.UncompressedBytes = file.UncompressedBytes;
                    currentManifest.FilesList.Add(gameFile);
                }

                foreach (String folder in manifestDTO.FoldersList)
                {
                    currentManifest.FoldersList.Add(folder);
                }

                Logger.Debug("Current manifest downloaded successfully.");

                // The manifest that both branches below save to this same place becomes the
                // previous manifest on the next update.
                GameManifest previousManifest = GameManifest.LoadManifestFile(GameId, SettingsHelper.Instance.ContentPath);

                DownloadStatus = DownloadStatus.ALLOCATING_SPACE;

                // Folders are created before GetFilesToDownload runs, so the zero-byte files it
                // creates have parent folders. Stale folders and files are removed from the
                // temporary copy, and also from the destination copy when that exists.
                if (previousManifest != null)
                {
                    try
                    {
                        Logger.Debug("Previous manifest exists.");
                        Logger.Debug("Building folders hashmaps.");
                        Dictionary<String, String> previousManifestFoldersHashMap = BuildManifestFoldersHashmap(previousManifest);
                        Dictionary<String, String> currentManifestFoldersHashMap = BuildManifestFoldersHashmap(currentManifest);
                        Logger.Debug("Building files hashmaps.");
                        Dictionary<String, GameFileDTO> previousManifestFilesHashMap = BuildManifestFilesHashmap(previousManifest);
                        Dictionary<String, GameFileDTO> currentManifestFilesHashMap = BuildManifestFilesHashmap(currentManifest);

                        // Create game folder on allocated space
                        Logger.Debug("Creating game folder.");
                        Directory.CreateDirectory(Path.Combine(temporaryDirectory, currentManifest.InstallDir));

                        // Build up new folder structure on temp only
                        Logger.Debug("Building temporary contenttry folders.");
                        BuildContentFolders(Path.Combine(temporaryDirectory, currentManifest.InstallDir), previousManifestFoldersHashMap, currentManifestFoldersHashMap);

                        // Clean up old and unused folders in temp
                        Logger.Debug("Removing temporary content folders.");
                        DeleteUnusedFolders(Path.Combine(temporaryDirectory, currentManifest.InstallDir), previousManifestFoldersHashMap, currentManifestFoldersHashMap);

                        Logger.Debug("Removing temporary unused files.");
                        RemoveUnusedFiles(Path.Combine(temporaryDirectory, currentManifest.InstallDir), previousManifestFilesHashMap, currentManifestFilesHashMap);

                        if (Directory.Exists(Path.Combine(destinationDirectory, currentManifest.InstallDir)))
                        {
                            Logger.Debug("Removing destination content folders.");
                            DeleteUnusedFolders(Path.Combine(destinationDirectory, currentManifest.InstallDir), previousManifestFoldersHashMap, currentManifestFoldersHashMap);

                            Logger.Debug("Removing destination unused files.");
                            RemoveUnusedFiles(Path.Combine(destinationDirectory, currentManifest.InstallDir), previousManifestFilesHashMap, currentManifestFilesHashMap);
                        }

                        Logger.Debug("Getting files to download.");
                        // Find all files to download and resume
                        downloadQueue = GetFilesToDownload(previousManifestFilesHashMap, currentManifestFilesHashMap);
                        // Saved after the queue is built, so files already complete are recorded
                        // with their full BytesDownloaded.
                        currentManifest.SaveManifestToFile(SettingsHelper.Instance.ContentPath, GameId);

                    }
                    catch (Exception e)
                    {
                        Logger.Debug(e.ToString());
                        DownloadStatus = DownloadStatus.ERROR;
                        Logger.Error(e.ToString(), e);
                        OnError.Invoke(this, new FileDownloadErrorEventArgs(DownloadError.CLIENT_ERROR));
                    }
                }
                else
                {
                    //Not current manifest - Delete all contents before manifest and start from scratch
                    Logger.Debug("Previous manifest does not exist - Deleting contents and starting from scratch.");
                    // With nothing to compare against, both copies of the install folder are wiped
                    // and every non-empty file is queued for a fresh download.
                    String fullPathDestinationDir = Path.Combine(destinationDirectory, currentManifest.InstallDir);
                    String fullPathSourceDir = Path.Combine(temporaryDirectory, currentManifest.InstallDir);

                    DeleteAllContents(fullPathDestinationDir);
                    DeleteAllContents(fullPathSourceDir);

                    // Create game folder on allocated space
                    Logger.Debug("Creating game folder.");
                    String pathToTemporaryFolder = Path.Combine(temporaryDirectory, currentManifest.InstallDir);
                    Directory.CreateDirectory(pathToTemporaryFolder);

                    // Build up full new folder structure
                    foreach (String folder in currentManifest.FoldersList)
                    {
                        Directory.CreateDirectory(Path.Combine(pathToTemporaryFolder, folder));
                    }

                    Queue<FileDownload> fullDownloadQueue = new Queue<FileDownload>();
                    // Find all files to download
                    foreach (GameFileDTO file in currentManifest.FilesList)
                    {
                        if (file.BytesToDownload == 0)
                        {
                            using (File.Create(Path.Combine(fullPathSourceDir, file.FilePath)))
                            {
                                //Just create
                            }

                            continue;
                        }

                        FileDownload fileDownload = new FileDownload(fullPathSourceDir, file, 1, true);
                        EnqueueFile(fullDownloadQueue, file, fileDownload);
                    }

                    downloadQueue = fullDownloadQueue;
                    currentManifest.SaveManifestToFile(SettingsHelper.Instance.ContentPath, GameId);
                }

            }
            catch (Exception e)
            {
                DownloadStatus = DownloadStatus.SERVER_ERROR;
                Logger.Error(e.ToString(), e);
            }
        }

        /// <summary>
        /// Resolves both paths and compares them by prefix, ignoring case. The trailing separator
        /// stops C:\\tmp from accepting C:\\tmp2\\x. With base C:\\tmp, "..\\evil" resolves to
        /// C:\\evil and fails. Since Path.Combine returns a rooted second argument as is, an
        /// absolute path outside the base also fails. An empty or "." path resolves to the base
        /// itself, which lacks the separator, so it fails too. A null path makes Path.Combine
        /// throw.
        /// </summary>
        private static bool IsInsideDirectory(String baseDirectory, String relativePath)
        {
            String basePath = Path.GetFullPath(Path.Combine(baseDirectory, "."));
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            String fullPath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the file's full size to the total even when it resumes a partial file, so the total
        /// counts queued bytes and not bytes still missing.
        /// </summary>
        private void EnqueueFile(Queue<FileDownload> filesToDownload, GameFileDTO file, FileDownload newFileDownload)
        {
            BytesToDownload += file.BytesToDownload;
            filesToDownload.Enqueue(newFileDownload);
        }

        /// <summary>
        /// Opens each queued file with FileMode.Create, which replaces any existing file, and sets
        /// its length to the uncompressed size. A failure raises OnError with ALLOCATION_ERROR, and
        /// the loop goes on to the next file.
        /// </summary>
        private async Task AllocateDiscSpace()
        {
            String temporaryPath = Path.Combine(temporaryDirectory, currentManifest.InstallDir);

            foreach (FileDownload download in downloadQueue)
            {
                Logger.Debug("Allocating disc space for file:" + download.GameFile.FilePath);
                String filePath = Path.Combine(temporaryPath, download.GameFile.FilePath);

                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Extending the file runs on the thread pool, so the awaiting caller is
                        // not held up.
                        await Task.Run(() => fs.SetLength(download.GameFile.UncompressedBytes));
                        fs.Flush();
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug("Unable to allocate disc space");
                    Logger.Debug(e.ToString());
                    Logger.Error(e.ToString(), e);
                    OnError.Invoke(this, new FileDownloadErrorEventArgs(DownloadError.ALLOCATION_ERROR));
                }
            }
        }

        /// <summary>
        /// Only forwards the request. PAUSED is set later, when the file raises OnPaused.
        /// </summary>
        public void Pause()
        {
            if (CurrentDownload != null)
            {
                CurrentDownload.Pause();
            }
        }

        /// <summary>
        /// Acts only while the current file is paused. Since a manifest is held, Start then
        /// restarts that file.
        /// </summary>
        public void Resume()
        {
            if (CurrentDownload != null && CurrentDownload.IsPaused)
            {

                DownloadStatus = DownloadStatus.IN_PROGRESS;
                Start();
            }
        }

        /// <summary>
        /// A file already canceled is left alone. A file that is DONE, failed or READY will not
        /// report a cancel, so the queue is cleared and OnCanceled is raised here. A running file
        /// is told to cancel, and its handler raises the event. With no current file, OnCanceled is
        /// raised directly.
        /// </summary>
        public void Cancel()
        {
            if (CurrentDownload != null)
            {
                if (CurrentDownload.DownloadStatus != NORRAROClient.Enums.DownloadStatus.CANCELED)
                {
                    if (CurrentDownload.DownloadStatus == DownloadStatus.DONE ||
                        CurrentDownload.DownloadStatus == DownloadStatus.SERVER_ERROR ||
                        CurrentDownload.DownloadStatus == DownloadStatus.ERROR ||
                        CurrentDownload.DownloadStatus == DownloadStatus.READY)
                    {
                        downloadQueue.Clear();
                        OnCanceled.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        downloadQueue.Clear();
                        CurrentDownload.Cancel();
                        cancelWaitHandle.WaitOne(1000);//False positive because we are using delegate-callbacks, we block the thread until canceled is set
                    }
                }
            }
            else
            {
                OnCanceled.Invoke(this, EventArgs.Empty);
            }
        }

        #region Events
        private void CurrentDownload_OnPaused(object sender, EventArgs e)
        {
            DownloadStatus = DownloadStatus.PAUSED;
        }

        /// <summary>
        /// A matching hash moves on to the next file. On a mismatch, a file with retries left is
        /// queued again with one fewer retry. With the initial count of 1, the first mismatch
        /// re-queues the file with 0, and a second mismatch ends the game download with
        /// CHECKSUM_ERROR and stops the chain.
        /// </summary>
        private void newHasher_OnFinished(object sender, MD5Hasher.HashingFinishedEventArgs e)
        {
            byte[] checkSum = e.Hash;
            if (CurrentDownload.GameFile.CheckSum.SequenceEqual(checkSum))
            {
                Logger.Debug("File validated: OK");

                DownloadNext();
            }
            else
            {
                Logger.Debug("File validated: Wrong");
                Logger.Debug("Downloading file again");

                String pathToTemporaryFolder = Path.Combine(temporaryDirectory, currentManifest.InstallDir);

                if (CurrentDownload.RetryCount > 0)
                {
                    Logger.Warning("File has wrong hash, retry count: " + CurrentDownload.RetryCount);
                    // A file unpacked before its check is fetched compressed again, so it is marked
                    // zipped once more.
                    CurrentDownload.GameFile.IsZipped = currentFileUnzipped;
                    // Re-queuing through EnqueueFile adds the file's size to BytesToDownload
                    // again.
                    EnqueueFile(downloadQueue, CurrentDownload.GameFile, new FileDownload(pathToTemporaryFolder, CurrentDownload.GameFile, CurrentDownload.RetryCount - 1, true));

                    DownloadNext();
                }
                else
                {
                    DownloadStatus = DownloadStatus.SERVER_ERROR;
                    Logger.Error("File depleted retry counts due to wrong hash: " + CurrentDownload.FileName + " GameId: " + GameId);
                    OnError.Invoke(this, new FileDownloadErrorEventArgs(DownloadError.CHECKSUM_ERROR));
                }
            }
        }

        /// <summary>
        /// Passes the file's error on, with this game download as the sender.
        /// </summary>
        private void currentDownload_OnError(object sender, FileDownloadErrorEventArgs e)
        {
            OnError.Invoke(this, e);
        }

        /// <summary>
        /// The status is set before the wait handle is released, so Cancel returns with CANCELED
        /// already recorded.
        /// </summary>
        private void CurrentDownload_OnCanceled(Object sender, EventArgs e)
        {
            DownloadStatus = DownloadStatus.CANCELED;
            cancelWaitHandle.Set();
            OnCanceled.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only a file whose status is DONE is unpacked and checked; any other finish moves
        /// straight on to the next file. A zipped file is renamed to a unique .gzip name made from
        /// the current ticks and decompressed back to its original name. The compressed copy is
        /// then deleted, and the file is marked as not zipped before its hash is checked.
        /// </summary>
        private void CurrentDownload_OnFinished(object sender, EventArgs e)
        {
            FileDownload fileDownload = (FileDownload)sender;

            Logger.Debug("File done: " + fileDownload.FileName);

            if (CurrentDownload.DownloadStatus == DownloadStatus.DONE)
            {
                if (fileDownload.GameFile.IsZipped)
                {
                    String temporaryFilePath = Path.Combine(temporaryDirectory, fileDownload.FilePath);
                    String zippedPathToTemporaryFile = temporaryFilePath + ".gzip" + DateTime.Now.Ticks;
                    File.Move(temporaryFilePath, zippedPathToTemporaryFile);
                    using (FileStream openFileStream = new FileStream(zippedPathToTemporaryFile, FileMode.Open))
                    {
                        using (GZipStream zippedStream = new GZipStream(openFileStream, System.IO.Compression.CompressionMode.Decompress))
                        {
                            // CreateNew throws if the target exists. The target is free here
                            // because the downloaded file was just moved away.
                            using (FileStream downloadedFileStream = new FileStream(temporaryFilePath, FileMode.CreateNew))
                            {
                                zippedStream.CopyTo(downloadedFileStream);
                                downloadedFileStream.Close();
                            }
                            zippedStream.Close();
                        }
                        openFileStream.Close();
                    }
                    fileDownload.GameFile.IsZipped = false;
                    currentFileUnzipped = true;
                    File.Delete(zippedPathToTemporaryFile);
                    ValidateFile();
                }
                else
                {
                    ValidateFile();
                }

            }
            else
            {
                DownloadNext();
            }
        }

        private void CurrentDownload_OnProgress(object sender, FileDownloadProgressEventArg e)
        {
            // Each report's BytesDownloaded is added to the running total. The rate keeps 80
            // percent of the old value: at 1000 B/s, a report of 2000 gives 0.8*1000 + 0.2*2000 =
            // 1200. The manifest is saved on every report, so a restored instance resumes with
            // this count.
            BytesDownloaded += e.BytesDownloaded;
            currentManifest.BytesDownloaded = BytesDownloaded;
            TransferRate = TransferRate * 0.8 + e.BytesPerSecond * 0.2;

            currentManifest.SaveManifestToFile(SettingsHelper.Instance.ContentPath, GameId);

            FileDownloadProgressEventArg eventArgs = new FileDownloadProgressEventArg(BytesToDownload, BytesDownloaded, e.BytesPerSecond);
            OnProgress.Invoke(this, eventArgs);
        }
        #endregion
    }
}
