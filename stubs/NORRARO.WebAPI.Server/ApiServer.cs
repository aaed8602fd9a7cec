// Stand-in for the web API server: serves the routes NORRARO.WebAPI.Proxy calls, game files and crash events, and stands in for the sign-in service behind social login.
namespace NORRARO.WebAPI.Server
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Auth;
    using Microsoft.WindowsAzure.Storage.Blob;
    using Microsoft.WindowsAzure.Storage.RetryPolicies;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;
    using NORRARO.WebAPI.Contracts;
    using NORRARO.WebAPI.Contracts.DTO;
    using NORRARO.WebAPI.Contracts.DTO.Responses;
    using NORRARO.WebAPI.Contracts.DTO.Responses.Library;
    using NORRARO.WebAPI.Contracts.DTO.Responses.Premium;
    using NORRARO.WebAPI.Contracts.DTO.Responses.Publisher;
    using NORRARO.WebAPI.Contracts.DTO.Responses.Updater;

    #endregion

    /// <summary>
    /// HTTP server on 127.0.0.1 answering from a data file. Accounts, library and version sets come
    /// from the file; tokens, votes, uploads and crash events live in memory.
    /// </summary>
    public class ApiServer : IDisposable
    {
        public static readonly string DefaultDataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "data.json");

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };

        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        private readonly ServerData data;
        private readonly string dataDirectory;
        private readonly List<Route> routes = new List<Route>();
        private readonly Dictionary<string, byte[]> gameFiles = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, GameManifestDTO> manifests = new Dictionary<string, GameManifestDTO>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, Account> autoLoginTokens = new Dictionary<string, Account>();
        private readonly HashSet<int> uploads = new HashSet<int>();
        private readonly List<JToken> events = new List<JToken>();

        /// <param name="dataFile">Data file; the version folders are relative to it.</param>
        /// <param name="port">Port on 127.0.0.1; 0 takes a free one.</param>
        public ApiServer(string dataFile, int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Address = "http://127.0.0.1:" + port + "/";
            dataDirectory = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(dataFile));

            foreach (var game in data.Games)
            {
                foreach (var version in game.Versions.Where(v => v.Folder != null))
                {
                    manifests[game.Id + "/" + version.Name] = BuildManifest(game, version);
                }
            }

            AddRoutes();
            listener.Prefixes.Add(Address);
        }

        /// <summary>
        /// Base address, ends with '/'.
        /// </summary>
        public string Address { get; private set; }

        public void Start()
        {
            listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
#pragma warning disable 4014
                Task.Run(() => Handle(context));
#pragma warning restore 4014
            }
        }

        #region Manifests and files

        /// <summary>
        /// Lists the version's files with their sizes and MD5s; zipped files are served gzipped.
        /// </summary>
        private GameManifestDTO BuildManifest(Game game, GameVersion version)
        {
            var root = Path.Combine(dataDirectory, version.Folder);
            var manifest = new GameManifestDTO
            {
                GameId = game.Id,
                Name = game.Details.Name,
                InstallDir = version.InstallDir,
                ExePath = version.ExePath,
                LaunchArgs = version.LaunchArgs,
                WrapperType = version.WrapperType,
                WrapperConfigJson = version.WrapperConfigJson,
                LastUpdate = version.LastUpdate,
                LinksValidUntil = DateTime.UtcNow.AddDays(7)
            };

            foreach (var folder in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderBy(f => f))
            {
                manifest.FoldersList.Add(RelativePath(root, folder));
            }

            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f))
            {
                var path = RelativePath(root, file);
                var content = File.ReadAllBytes(file);
                var zipped = version.Zipped.Contains(path);
                var served = zipped ? Gzip(content) : content;
                var checkSum = version.CheckSums.ContainsKey(path)
                    ? Convert.FromBase64String(version.CheckSums[path])
                    : MD5.Create().ComputeHash(content);
                var urlPath = "games/" + game.Id + "/" + version.Name + "/" + path.Replace('\\', '/');

                gameFiles[urlPath] = served;
                manifest.FilesList.Add(new GameFileDTO(path, Address + string.Join("/", urlPath.Split('/').Select(Uri.EscapeDataString)), 0, served.Length, checkSum, zipped)
                {
                    UncompressedBytes = content.Length
                });
            }

            manifest.BytesToDownload = manifest.FilesList.Sum(f => f.BytesToDownload);
            manifest.BytesUncompressed = manifest.FilesList.Sum(f => f.UncompressedBytes);
            return manifest;
        }

        private static string RelativePath(string root, string path)
        {
            return path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
        }

        private static byte[] Gzip(byte[] content)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(content, 0, content.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Answers the whole content, or from N on for "Range: bytes=N-" (206).
        /// </summary>
        private static void WriteContent(HttpListenerContext context, byte[] content)
        {
            var response = context.Response;
            var range = context.Request.Headers["Range"];
            long from = 0;
            if (range != null && range.StartsWith("bytes="))
            {
                from = long.Parse(range.Substring(6).Split('-')[0]);
                if (from >= content.Length)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + content.Length);
                    response.Close();
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + (content.Length - 1) + "/" + content.Length);
            }
            response.AddHeader("Accept-Ranges", "bytes");
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = content.Length - from;
            response.OutputStream.Write(content, (int)from, (int)(content.Length - from));
            response.Close();
        }

        /// <summary>
        /// Store data of the VR mode from Data/store/&lt;name&gt;.json with its Last-Modified; 304 when
        /// If-Modified-Since is not older than the file.
        /// </summary>
        private void StoreContent(HttpListenerContext context, string name)
        {
            var file = Path.Combine(dataDirectory, "store", name + ".json");
            if (!File.Exists(file))
            {
                throw new ApiException(404, APIErrors.Unknown, "No such address: API/Store/" + name);
            }
            var modified = File.GetLastWriteTimeUtc(file);
            modified = new DateTime(modified.Ticks - modified.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            DateTime since;
            if (DateTime.TryParse(context.Request.Headers["If-Modified-Since"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out since) && since >= modified)
            {
                context.Response.StatusCode = 304;
                context.Response.Close();
                return;
            }
            context.Response.AddHeader("Last-Modified", modified.ToString("R"));
            WriteContent(context, File.ReadAllBytes(file));
        }

        #endregion

        #region Routing

        private void AddRoutes()
        {
            Add("POST", "api/Auth/Login", (r, m) => Login(FindAccount((string)r.Body["Email"], (string)r.Body["Password"])), true);
            Add("POST", "api/Auth/Token", (r, m) => RefreshToken((string)r.Body["Token"]), true);
            Add("POST", "api/Auth/Social", (r, m) => Login(data.Accounts.FirstOrDefault(a => a.SocialToken != null && a.SocialToken == (string)r.Body["Token"])), true);
            Add("POST", "api/Auth/AutoLogin", (r, m) => AutoLoginToken(r.Account));
            Add("GET", "api/Library", (r, m) => MyGames(r.Account));
            Add("GET", @"api/Library/(\d+)", (r, m) => GameDetails(r.Account, FindLibraryGame(r.Account, m)));
            Add("POST", @"api/Library/(\d+)/Rate", (r, m) => Rate(r.Account, FindLibraryGame(r.Account, m), (int)r.Body["Vote"]));
            Add("POST", @"api/Library/(\d+)/Manifest", (r, m) => Manifest(FindLibraryGame(r.Account, m), (string)r.Body["Version"]));
            Add("POST", @"api/Library/(\d+)/PlayFree", (r, m) => PlayFree(r.Account, int.Parse(m.Groups[1].Value)));
            Add("GET", "api/Account/Me", (r, m) => r.Account.User);
            Add("POST", "api/Account/PremiumServices", (r, m) => PremiumServices((string)r.Body["MachineId"]));
            Add("POST", "api/Account/EmailMarketing", (r, m) => r.Account.User.AllowMarketingEmails = (bool)r.Body["AllowMarketingEmails"]);
            Add("POST", "api/Account/EmailFree", (r, m) => FindAccount((string)r.Body["Email"]) == null, true);
            Add("POST", "api/Updater", (r, m) => UpdaterInfo((string)r.Body["Channel"], (string)r.Body["CustomName"]), true);
            Add("POST", @"api/Publisher/VersionSets/(\d+)/WriteAccess", (r, m) => WriteGrant(r.Account, int.Parse(m.Groups[1].Value)));
            Add("POST", "api/Publisher/WriteAccess", (r, m) => ContainerAccess(r.Account, r.Body, true));
            Add("POST", "api/Publisher/ReadAccess", (r, m) => ContainerAccess(r.Account, r.Body, false));
            Add("GET", @"api/Publisher/Games/(\d+)/VersionSets", (r, m) => FindPublishedGame(r.Account, int.Parse(m.Groups[1].Value)).Versions.Select(v => v.Name).ToList());
            Add("POST", "api/Publisher/BeginUpload", (r, m) => Upload(r.Account, r.Body, false));
            Add("POST", "api/Publisher/FinishUpload", (r, m) => Upload(r.Account, r.Body, true));
            // Events are taken without any key and only kept in memory: the Exceptionless server
            // requires the project's API key on this route and processes the events it accepts.
            Add("POST", "api/v2/events", (r, m) => AddEvents(JArray.Parse(r.Text)), true, 202);
        }

        private void Add(string method, string pattern, Func<Request, Match, object> handler, bool anonymous = false, int status = 200)
        {
            routes.Add(new Route { Method = method, Pattern = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase), Handler = handler, Anonymous = anonymous, Status = status });
        }

        private void Handle(HttpListenerContext context)
        {
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            try
            {
                if (context.Request.HttpMethod == "GET" && path.StartsWith("games/") && gameFiles.ContainsKey(path))
                {
                    WriteContent(context, gameFiles[path]);
                    return;
                }
                if (context.Request.HttpMethod == "GET" && path.StartsWith("files/") && File.Exists(Path.Combine(dataDirectory, path)))
                {
                    WriteContent(context, File.ReadAllBytes(Path.Combine(dataDirectory, path)));
                    return;
                }
                if (context.Request.HttpMethod == "GET" && path == "Account/AutoLogin")
                {
                    AutoLogin(context);
                    return;
                }
                if (context.Request.HttpMethod == "GET" && path == "ExternalInAppLogin/")
                {
                    ExternalInAppLogin(context);
                    return;
                }
                if (context.Request.HttpMethod == "GET" && path.StartsWith("API/Store/", StringComparison.OrdinalIgnoreCase))
                {
                    StoreContent(context, path.Substring(10).Trim('/'));
                    return;
                }

                foreach (var route in routes.Where(r => r.Method == context.Request.HttpMethod))
                {
                    var match = route.Pattern.Match(path);
                    if (!match.Success)
                    {
                        continue;
                    }

                    object result;
                    lock (sync)
                    {
                        result = route.Handler(new Request(this, context.Request, route.Anonymous), match);
                    }
                    WriteJson(context.Response, route.Status, result);
                    return;
                }

                throw new ApiException(404, APIErrors.Unknown, "No such address: " + path);
            }
            catch (ApiException e)
            {
                WriteJson(context.Response, e.Status, new { e.Error, e.HumanReadableError });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                WriteJson(context.Response, 500, new { Error = APIErrors.Unknown, HumanReadableError = e.Message });
            }
        }

        private static void WriteJson(HttpListenerResponse response, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, JsonSettings));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        #endregion

        #region Accounts and tokens

        private Account FindAccount(string email)
        {
            return data.Accounts.FirstOrDefault(a => string.Equals(a.User.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        private Account FindAccount(string email, string password)
        {
            var account = FindAccount(email);
            return account != null && account.Password == password ? account : null;
        }

        private object Login(Account account)
        {
            if (account == null)
            {
                throw new ApiException(400, APIErrors.InvalidCredentials, "Wrong email or password.");
            }
            if (account.Banned)
            {
                throw new ApiException(403, APIErrors.UserBanned, "The account is banned.");
            }
            if (account.EmailNotConfirmed)
            {
                throw new ApiException(403, APIErrors.EmailNotConfirmed, "The email address is not confirmed yet.");
            }

            var session = new Session { Account = account, ExpirationDate = DateTime.UtcNow.AddDays(data.TokenLifetimeDays) };
            var token = NewToken();
            sessions[token] = session;
            return new { Token = token, session.ExpirationDate };
        }

        /// <summary>
        /// Logs in with a refresh token, which is used up and replaced by a new one.
        /// </summary>
        private object RefreshToken(string token)
        {
            var account = FindSession(token);
            if (account == null)
            {
                throw new ApiException(400, APIErrors.InvalidCredentials, "The token is not valid.");
            }
            sessions.Remove(token);
            return Login(account);
        }

        private Account FindSession(string token)
        {
            Session session;
            if (token != null && sessions.TryGetValue(token, out session) && session.ExpirationDate > DateTime.UtcNow)
            {
                return session.Account;
            }
            return null;
        }

        private object AutoLoginToken(Account account)
        {
            var token = NewToken();
            autoLoginTokens[token] = account;
            return new { Token = token };
        }

        /// <summary>
        /// Uses up a one-time token and sends the browser on to returnUrl.
        /// </summary>
        private void AutoLogin(HttpListenerContext context)
        {
            bool known;
            lock (sync)
            {
                var token = context.Request.QueryString["token"] ?? string.Empty;
                known = autoLoginTokens.Remove(token);
            }
            if (!known)
            {
                throw new ApiException(400, APIErrors.InvalidCredentials, "The login link is not valid.");
            }
            context.Response.Redirect(Address + (context.Request.QueryString["returnUrl"] ?? string.Empty).TrimStart('/'));
            context.Response.Close();
        }

        /// <summary>
        /// Stands in for the sign-in service: sends the browser on to the token address with the
        /// social token of the first account that has one.
        /// </summary>
        private void ExternalInAppLogin(HttpListenerContext context)
        {
            // No sign-in happens: every request is sent on with the first data-file account that
            // has a social token, and if none has one, First throws and the caller gets a 500.
            context.Response.Redirect(Address + "ExternalInAppLogin/SendToken/?" + data.Accounts.First(a => a.SocialToken != null).SocialToken);
            context.Response.Close();
        }

        private static string NewToken()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Premium services are never paid here: no key to sign them exists, so the answer is an
        /// unsigned message with no services, which the client does not take.
        /// </summary>
        private static SignedMessage PremiumServices(string machineId)
        {
            var services = new PremiumServiceSetDTO { MachineId = machineId, NeedsRevalidationAtUTC = DateTime.UtcNow.AddDays(7) };
            return new SignedMessage { Type = SignedMessage.MessageType.Unknown, Payload = JsonConvert.SerializeObject(services) };
        }

        #endregion

        #region Library

        private Game FindLibraryGame(Account account, Match match)
        {
            var id = int.Parse(match.Groups[1].Value);
            var game = data.Games.FirstOrDefault(g => g.Id == id);
            if (game == null || !account.Library.Contains(id))
            {
                throw new ApiException(404, APIErrors.LibraryGameNotFound, "The game is not in the library.");
            }
            return game;
        }

        private LibraryGameHeaderListDTO MyGames(Account account)
        {
            var list = new LibraryGameHeaderListDTO();
            foreach (var game in data.Games.Where(g => account.Library.Contains(g.Id)))
            {
                list.LibraryGameHeaderList.Add(new LibraryGameHeaderDTO { Id = game.Id, Name = game.Details.Name });
            }
            return list;
        }

        private LibraryGameDetailsDTO GameDetails(Account account, Game game)
        {
            var details = JsonConvert.DeserializeObject<LibraryGameDetailsDTO>(JsonConvert.SerializeObject(game.Details));
            details.LogoFullURL = AbsoluteUrl(details.LogoFullURL);
            foreach (var image in details.Images ?? new List<GameImageDTO>())
            {
                image.Thumb300URL = AbsoluteUrl(image.Thumb300URL);
                image.FullURL = AbsoluteUrl(image.FullURL);
            }
            details.MyVote = account.Votes.ContainsKey(game.Id) ? account.Votes[game.Id] : (int?)null;
            details.CanManageVersions = account.PublishedGames.Contains(game.Id);
            details.Versions = game.Versions.Select(v => v.Name).ToList();
            return details;
        }

        /// <summary>
        /// Stores the account's vote (replacing an earlier one) and returns the new average.
        /// </summary>
        private static double Rate(Account account, Game game, int vote)
        {
            var count = game.Details.VoteCount ?? 0;
            var sum = (game.Details.AverageRating ?? 0) * count;
            if (account.Votes.ContainsKey(game.Id))
            {
                sum -= account.Votes[game.Id];
            }
            else
            {
                count++;
            }
            account.Votes[game.Id] = vote;
            game.Details.VoteCount = count;
            game.Details.AverageRating = (sum + vote) / count;
            return game.Details.AverageRating.Value;
        }

        private GameManifestDTO Manifest(Game game, string version)
        {
            GameManifestDTO manifest;
            if (!manifests.TryGetValue(game.Id + "/" + (version ?? game.PublicVersion), out manifest))
            {
                throw new ApiException(404, APIErrors.Unknown, "The version has no files.");
            }
            return manifest;
        }

        private bool PlayFree(Account account, int gameId)
        {
            var game = data.Games.FirstOrDefault(g => g.Id == gameId);
            if (game == null || !game.Free)
            {
                return false;
            }
            if (!account.Library.Contains(gameId))
            {
                account.Library.Add(gameId);
            }
            return true;
        }

        private UpdateInfoDTO UpdaterInfo(string channel, string customName)
        {
            UpdateInfoDTO info;
            if (!data.Updater.TryGetValue(string.IsNullOrEmpty(customName) ? channel : channel + "/" + customName, out info))
            {
                throw new ApiException(404, APIErrors.Unknown, "No such update channel.");
            }
            return new UpdateInfoDTO { VersionString = info.VersionString, PatchNotes = info.PatchNotes, ManifestURL = AbsoluteUrl(info.ManifestURL) };
        }

        private string AbsoluteUrl(string url)
        {
            return url == null || Uri.IsWellFormedUriString(url, UriKind.Absolute) ? url : Address + url.TrimStart('/');
        }

        private object AddEvents(JArray posted)
        {
            events.AddRange(posted);
            return null;
        }

        #endregion

        #region Publisher

        private Game FindPublishedGame(Account account, int gameId)
        {
            var game = data.Games.FirstOrDefault(g => g.Id == gameId);
            if (game == null || !account.PublishedGames.Contains(gameId))
            {
                throw new ApiException(403, APIErrors.Unknown, "You do not publish this game.");
            }
            return game;
        }

        private GameVersion FindVersionSet(Account account, JObject body, bool forWriting)
        {
            var game = FindPublishedGame(account, (int)body["GameId"]);
            var name = (string)(body["VersionName"] ?? body["Version"]);
            var version = game.Versions.FirstOrDefault(v => v.Name == name);
            if (version == null)
            {
                throw new ApiException(404, APIErrors.Unknown, "No such version set: " + name);
            }
            if (forWriting && !version.Editable)
            {
                throw new ApiException(403, APIErrors.VersionSetNotEditable, "The version set cannot be edited.");
            }
            return version;
        }

        private WriteAccessGrantForGameVersionSet WriteGrant(Account account, int versionSetId)
        {
            var game = data.Games.FirstOrDefault(g => g.Versions.Any(v => v.Id == versionSetId));
            if (game == null)
            {
                throw new ApiException(404, APIErrors.Unknown, "No such version set.");
            }
            var version = FindVersionSet(account, new JObject { ["GameId"] = game.Id, ["VersionName"] = game.Versions.First(v => v.Id == versionSetId).Name }, true);
            return new WriteAccessGrantForGameVersionSet
            {
                Game = new PublisherGameHeaderDTO { Id = game.Id, Name = game.Details.Name },
                VersionName = version.Name,
                VersionId = version.Id
            };
        }

        /// <summary>
        /// Address of the game's blob container with a shared access signature; version sets are
        /// folders in it.
        /// </summary>
        private string ContainerAccess(Account account, JObject body, bool forWriting)
        {
            var version = FindVersionSet(account, body, forWriting);
            var blobs = new CloudStorageAccount(new StorageCredentials(data.BlobService.AccountName, data.BlobService.AccountKey),
                new Uri(data.BlobService.Url), null, null, null).CreateCloudBlobClient();
            blobs.DefaultRequestOptions.RetryPolicy = new NoRetry();
            var container = blobs.GetContainerReference("game-" + (int)body["GameId"]);
            try
            {
                container.CreateIfNotExists();
            }
            catch (StorageException e)
            {
                Console.WriteLine("Blob container " + container.Name + " not created (" + e.Message + ") for version set " + version.Name);
            }

            var permissions = forWriting
                ? SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.List | SharedAccessBlobPermissions.Write |
                  SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Add | SharedAccessBlobPermissions.Delete
                : SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.List;
            return container.Uri + container.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                Permissions = permissions,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(12)
            });
        }

        /// <summary>
        /// BeginUpload opens an upload into an editable version set, FinishUpload closes it.
        /// </summary>
        private object Upload(Account account, JObject manifest, bool finish)
        {
            var version = FindVersionSet(account, manifest, true);
            if (!finish)
            {
                uploads.Add(version.Id);
            }
            else if (!uploads.Remove(version.Id))
            {
                throw new ApiException(409, APIErrors.Unknown, "No upload was begun for this version set.");
            }
            return null;
        }

        #endregion

        private class Session
        {
            public Account Account { get; set; }

            public DateTime ExpirationDate { get; set; }
        }

        private class Route
        {
            public string Method { get; set; }

            public Regex Pattern { get; set; }

            public Func<Request, Match, object> Handler { get; set; }

            public bool Anonymous { get; set; }

            public int Status { get; set; }
        }

        /// <summary>
        /// A request's text, JSON body and logged-in account.
        /// </summary>
        private class Request
        {
            public Request(ApiServer server, HttpListenerRequest request, bool anonymous)
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    Text = reader.ReadToEnd();
                }
                Body = Text.TrimStart().StartsWith("{") ? JObject.Parse(Text) : new JObject();

                if (!anonymous)
                {
                    var header = request.Headers["Authorization"] ?? string.Empty;
                    Account = server.FindSession(header.StartsWith("Bearer ") ? header.Substring(7) : null);
                    if (Account == null)
                    {
                        throw new ApiException(401, APIErrors.Unknown, "Not logged in or the session has expired.");
                    }
                }
            }

            public string Text { get; private set; }

            public JObject Body { get; private set; }

            public Account Account { get; private set; }
        }

        private class ApiException : Exception
        {
            public ApiException(int status, APIErrors error, string humanReadableError)
                : base(humanReadableError)
            {
                Status = status;
                Error = error;
                HumanReadableError = humanReadableError;
            }

            public int Status { get; private set; }

            public APIErrors Error { get; private set; }

            public string HumanReadableError { get; private set; }
        }
    }
}
