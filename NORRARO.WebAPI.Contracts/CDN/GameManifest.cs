namespace NORRARO.WebAPI.Contracts.CDN
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using DTO;
    using Helpers;
    using Newtonsoft.Json;

    #endregion

    /// <summary>
    /// Manifest of one game version: its files with sizes and MD5s and its folders, paths relative
    /// to the install folder. Publishers build it from a folder; the client keeps the one it
    /// installed in the content folder.
    /// </summary>
    public class GameManifest : GameManifestDTO
    {
        static readonly object fileLock = new object();

        /// <summary>
        /// Raised when CreateManifest is done, also when it failed (IsInvalid is then set).
        /// </summary>
        public event EventHandler HashingComplete;

        /// <summary>
        /// Name of the version set.
        /// </summary>
        public string Version { get; set; }

        public long BytesDownloaded { get; set; }

        [JsonIgnore]
        public bool IsInvalid { get; private set; }

        /// <summary>
        /// Lists and hashes every file and folder under folderPath. With runInBackground the work
        /// runs on a worker thread and HashingComplete comes after this method has returned.
        /// </summary>
        public void CreateManifest(int gameId, string name, string folderPath, bool runInBackground)
        {
            GameId = gameId;
            Name = name;
            InstallDir = name;

            Action hash = () =>
            {
                try
                {
                    var root = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    foreach (var folder in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
                    {
                        FoldersList.Add(folder.Substring(root.Length));
                    }

                    foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    {
                        var length = new FileInfo(file).Length;
                        FilesList.Add(new GameFileDTO(file.Substring(root.Length), null, 0, length, MD5Hasher.ComputeHash(file), false) { UncompressedBytes = length });
                    }

                    BytesToDownload = FilesList.Sum(file => file.BytesToDownload);
                    BytesUncompressed = BytesToDownload;
                }
                catch (Exception)
                {
                    IsInvalid = true;
                }

                HashingComplete?.Invoke(this, EventArgs.Empty);
            };

            if (runInBackground)
                Task.Run(hash);
            else
                hash();
        }

        /// <summary>
        /// Blob name of the uploaded manifest. It lies beside the version set's folder, never in it.
        /// </summary>
        public string GetVersionedName()
        {
            return Version + ".manifest";
        }

        public void SaveManifestToFile(string contentPath, int gameId)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(contentPath);
                File.WriteAllText(GetManifestPath(gameId, contentPath), JsonConvert.SerializeObject(this));
            }
        }

        /// <summary>
        /// The saved manifest of the game, or null when there is none or it cannot be read.
        /// </summary>
        public static GameManifest LoadManifestFile(int gameId, string contentPath)
        {
            lock (fileLock)
            {
                var path = GetManifestPath(gameId, contentPath);
                if (!File.Exists(path))
                    return null;

                try
                {
                    return JsonConvert.DeserializeObject<GameManifest>(File.ReadAllText(path));
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }

        public static void DeleteManifest(int gameId, string contentPath)
        {
            lock (fileLock)
            {
                var path = GetManifestPath(gameId, contentPath);
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        static string GetManifestPath(int gameId, string contentPath)
        {
            return Path.Combine(contentPath, gameId + ".manifest");
        }
    }
}
