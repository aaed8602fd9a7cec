/*
 * Connects the desktop client to a separate VR client. A lazily created single instance hosts a
 * TCP channel, turns incoming VRCMessages into actions on games in GamesManager, and sends store
 * data and game status back. Start must run before anything goes out, because Send and the status
 * methods drop messages while there is no channel or no connected client. Store data comes from a
 * web API through If-Modified-Since requests and is cached as JSON in Config\VRData.conf beside
 * the executable, so sections the server reports as unchanged are taken from the cache. Claiming a
 * free game goes through the API, and its result is reported through the interprocess helper
 * rather than the VR channel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NORRAROClient.Helpers;
using NORRAROClient.Utilities;
using NORRAROClient.ViewModels;
using NORRARO.ClientCommunication;
using NORRARO.WebAPI.Contracts.DTO.Responses.Store;
using NORRARO.WebAPI.Contracts.DTO.Responses.Store.Featured;
using NORRAROClient.Properties;

namespace NORRAROClient.VRModeCommunication
{
    class VRCommunicationManager
    {
        static VRCommunicationManager instance;
        public VRCCommunicationChannel Channel { get; private set; }

        public static VRCommunicationManager Instance
        {
            // Created on first access; every caller shares this one instance and its Channel.
            get { return instance ?? (instance = new VRCommunicationManager()); }
        }

        public bool HasClient
        {
            get { return Channel != null && Channel.HasClient; }
        }

        public Process VRClientProcess { get; set; }

        private VRCommunicationManager()
        {
            VRClientProcess = null;
        }

        public void Start()
        {
            // Stops any earlier channel before replacing it, so calling Start again leaves only
            // one host running.
            Channel?.Stop();
            Channel = new VRCTCPConnection();
            Channel.RunHost();
            // The handler is attached to the new channel only; the old channel object is dropped
            // without being unsubscribed.
            Channel.MessageReceived += ChannelOnMessageReceived;
        }

        void ChannelOnMessageReceived(object sender, VRCMessageEventArgs args)
        {
            // Game actions read the game id from Body as an integer. A non-numeric body, or an id
            // not found in GamesManager's list, makes the message do nothing.
            switch (args.Message.Type)
            {
                case MessageType.RunGame:
                    RunGame(args.Message);
                    break;
                case MessageType.OwnedGames:
                    SendOwnedGames();
                    break;
                case MessageType.Initialized:
                    // Runs the store fetch off the handler's thread, so the handler returns before
                    // the network requests finish; a failure is logged.
                    Task.Run(async () => await GetAndSendStoreDTO()).ContinueWith(t => Logger.Error("Could not send the store data.", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                    break;
                case MessageType.DownloadGame:
                {
                    int gameId;
                    if (!int.TryParse(args.Message.Body, out gameId))
                        break;
                    // ToList takes a snapshot of the games list before searching it; the same
                    // lookup is repeated in each download-related case.
                    var game = GamesManager.Instance.GamesList.ToList().Find(g => g.Id == gameId);
                    game?.InstallGame();
                    break;
                }
                case MessageType.PauseDownload:
                {
                    int gameId;
                    if (!int.TryParse(args.Message.Body, out gameId))
                        break;
                    var game = GamesManager.Instance.GamesList.ToList().Find(g => g.Id == gameId);
                    game?.PauseDownload();
                    break;
                }
                case MessageType.CancelDownload:
                {
                    int gameId;
                    if (!int.TryParse(args.Message.Body, out gameId))
                        break;
                    var game = GamesManager.Instance.GamesList.ToList().Find(g => g.Id == gameId);
                    game?.CancelDownload();
                    break;
                }
                case MessageType.ResumeDownload:
                {
                    int gameId;
                    if (!int.TryParse(args.Message.Body, out gameId))
                        break;
                    var game = GamesManager.Instance.GamesList.ToList().Find(g => g.Id == gameId);
                    game?.ResumeDownload();
                    break;
                }
                case MessageType.RemoveGame:
                {
                    int gameId;
                    if (!int.TryParse(args.Message.Body, out gameId))
                        break;
                    var game = GamesManager.Instance.GamesList.ToList().Find(g => g.Id == gameId);
                    game?.DeleteLocalContent();
                    break;
                }
                case MessageType.AddFreeGame:
                {
                    int gameId;
                    if (!int.TryParse(args.Message.Body, out gameId))
                        break;
                    AddGame(gameId);
                    break;
                }
                case MessageType.Empty:
                    break;
                // Any message type without a case throws out of the event handler instead of being
                // ignored.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void Send(VRCMessage message)
        {
            // Without a connected client the message is dropped silently, not queued.
            if (Channel != null && Channel.HasClient)
                Channel.Send(message);
        }

        /// <summary>
        /// Sends four messages in a fixed order: store data, tags, top lists as game ids, then
        /// featured game ids.
        /// </summary>
        public async Task GetAndSendStoreDTO()
        {
            var storeDTO = await GetStoreDTO();

            Send(new VRCMessage(MessageType.StoreDTO, JsonConvert.SerializeObject(storeDTO.StoreData)));
            Send(new VRCMessage(MessageType.TagsDTO, JsonConvert.SerializeObject(storeDTO.StoreTags)));

            var topListsIds = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>>();

            foreach (var key in storeDTO.TopList.Keys)
            {
                // Each top-list entry becomes the integer before the first '-' in its SafeURL, so
                // "42-space-game" yields 42.
                topListsIds.Add(key, storeDTO.TopList[key].Select(t => int.Parse(t.SafeURL.Substring(0, t.SafeURL.IndexOf('-')))).ToList());
            }

            Send(new VRCMessage(MessageType.TopListsDTO, JsonConvert.SerializeObject(topListsIds)));

            var featured = storeDTO.FeaturedGames.Select(g => g.Id).ToList();

            Send(new VRCMessage(MessageType.FeaturedGames, JsonConvert.SerializeObject(featured)));
        }

        /// <summary>
        /// Stops the channel but keeps the Channel reference, so HasClient then depends on the
        /// stopped channel's own state. The process is forgotten only if a channel existed.
        /// </summary>
        public void Stop()
        {
            if (Channel != null)
            {
                Channel.Stop();
                VRClientProcess = null;
            }
        }

        /// <summary>
        /// Loads the cached data, then requests four store sections in turn. Each request sends
        /// that section's stored timestamp as If-Modified-Since. Only a 200 response replaces the
        /// section and its timestamp. Any other status, such as 304 Not Modified, keeps the cached
        /// section.
        /// </summary>
        async Task<VRModeData> GetStoreDTO()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\");

            string configPath = Path.Combine(path, "VRData.conf");

            VRModeData data = null;

            if (File.Exists(configPath))
            {
                var content = File.ReadAllText(configPath);
                try
                {
                    // A cache file holding malformed JSON is treated like a missing one, and
                    // everything is fetched again.
                    data = JsonConvert.DeserializeObject<VRModeData>(content);
                }
                catch (JsonException)
                {
                    data = null;
                }
            }


            // The store address comes from the VRStoreAddress app setting, with a built-in address
            // used when that setting is absent.
            var client = new HttpClient {BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["VRStoreAddress"] ?? "https://vrstore.example/")};

            // With no cache, the first request carries no If-Modified-Since header, so the full
            // store is returned.
            if (data != null)
                client.DefaultRequestHeaders.IfModifiedSince = new DateTimeOffset(data.StoreDTOLastUpdate, TimeSpan.Zero);


            var response = await client.GetAsync("API/Store/GetFullStore");

            // A fresh object is created only after the first request. The later requests therefore
            // send whatever timestamps a new VRModeData holds.
            if (data == null)
                data = new VRModeData();

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                data.StoreData = JsonConvert.DeserializeObject<StoreDTO>(await response.Content.ReadAsStringAsync());

                if (response.Content.Headers.LastModified != null)
                    data.StoreDTOLastUpdate = response.Content.Headers.LastModified.Value.DateTime;
            }

            client.DefaultRequestHeaders.IfModifiedSince = new DateTimeOffset(data.TagsLastUpdate, TimeSpan.Zero);

            response = await client.GetAsync("API/Store/GetTags");

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                data.StoreTags = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<GameTagDTO>>>(await response.Content.ReadAsStringAsync());

                if (response.Content.Headers.LastModified != null)
                    data.TagsLastUpdate = response.Content.Headers.LastModified.Value.DateTime;
            }

            client.DefaultRequestHeaders.IfModifiedSince = new DateTimeOffset(data.TopListLastUpdate, TimeSpan.Zero);

            response = await client.GetAsync("API/Store/GetTopLists");

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                data.TopList = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<GameHeaderDTO>>>(await response.Content.ReadAsStringAsync());
                if (response.Content.Headers.LastModified != null)
                    data.TopListLastUpdate = response.Content.Headers.LastModified.Value.DateTime;
            }

            client.DefaultRequestHeaders.IfModifiedSince = new DateTimeOffset(data.FeaturedLastUpdate, TimeSpan.Zero);

            response = await client.GetAsync("API/Store/GetCarouselGames/?carouselGames=7");

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                data.FeaturedGames = JsonConvert.DeserializeObject<System.Collections.Generic.List<GameDTO>>(await response.Content.ReadAsStringAsync());
                if (response.Content.Headers.LastModified != null)
                    data.FeaturedLastUpdate = response.Content.Headers.LastModified.Value.DateTime;
            }

            // The updated cache is written in the background without being awaited, so the data is
            // returned before the file is written.
            Task.Run(() =>
            {
                var result = JsonConvert.SerializeObject(data);
                File.WriteAllText(configPath, result);
            });

            return data;
        }

        /// <summary>
        /// Sends the id and status of every game in GamesManager as one JSON list, with no download
        /// progress.
        /// </summary>
        public void SendOwnedGames()
        {
            if (!HasClient)
                return;

            // VRGameInfo here carries only Id and State; UpdateGame is the method that also sends
            // download progress.
            var infos = GamesManager.Instance.GamesList.Select(gameViewModel => new VRGameInfo {Id = gameViewModel.Id, State = gameViewModel.GameStatus}).ToList();

            Send(new VRCMessage(MessageType.OwnedGames, JsonConvert.SerializeObject(infos)));
        }

        /// <summary>
        /// An unparsable body is ignored, as are ids missing from the games list in the overload
        /// below.
        /// </summary>
        void RunGame(VRCMessage message)
        {
            int gameId;
            if (int.TryParse(message.Body, out gameId))
                RunGame(gameId);
        }

        void RunGame(int gameId)
        {
            var game = GamesManager.Instance.GamesList.ToList().Find(g => g.Id == gameId);

            game?.Play();
        }

        public void UpdateGame(GameViewModel gameVM)
        {
            if (!HasClient)
                return;

            // Unlike SendOwnedGames, this message carries the download progress of one game.
            var info = new VRGameInfo {Id = gameVM.Id, State = gameVM.GameStatus, DownloadProgress = gameVM.DownloadProgress};

            Send(new VRCMessage(MessageType.UpdateGameStatus, JsonConvert.SerializeObject(info)));
        }

        /// <summary>
        /// Claims the free game, then reports the result through the interprocess channel: StartGame
        /// on success, RunGameFailed otherwise, including when the claim call throws.
        /// </summary>
        void AddGame(int id)
        {
            // Runs on a thread-pool task, so the VR message handler returns before the claim
            // request finishes.
            Task.Run(async () =>
            {
                bool claimed = false;
                try
                {
                    // A claim that returns false is handled the same way as one that throws.
                    claimed = await APIClientHelper.Instance.Client.Secure.PlayFree(id);
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not claim free game " + id + ".", ex);
                }
                if (!claimed)
                    InterprocessCommunicationHelper.Instance.InvokeMessageReceived(new NorraroMessage(id, NORRARO.ClientCommunication.MessageType.RunGameFailed));
                else
                    InterprocessCommunicationHelper.Instance.InvokeMessageReceived(new NorraroMessage(id, NORRARO.ClientCommunication.MessageType.StartGame) { Body = "runGame" });
            });
        }

        public void PauseVRClient()
        {
            if (HasClient)
                Send(new VRCMessage(MessageType.PauseVRMode));
        }

        /// <summary>
        /// Sends the unpause message and also brings the VR process window to the front, but only
        /// when the process is known.
        /// </summary>
        public void UnpauseVRClient()
        {
            if (!HasClient)
                return;

            Send(new VRCMessage(MessageType.UnpauseVRMode));
            if (VRClientProcess != null)
                Helpers.ProcessFocusHelper.BringToFront(VRClientProcess);
        }
    }
}
