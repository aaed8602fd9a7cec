// Stand-in for the web API server's database: the layout of Data/data.json.
namespace NORRARO.WebAPI.Server
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using NORRARO.WebAPI.Contracts.DTO.Responses;
    using NORRARO.WebAPI.Contracts.DTO.Responses.Library;
    using NORRARO.WebAPI.Contracts.DTO.Responses.Updater;

    #endregion

    public class ServerData
    {
        public int TokenLifetimeDays { get; set; } = 14;

        public BlobServiceSettings BlobService { get; set; } = new BlobServiceSettings();

        public List<Account> Accounts { get; set; } = new List<Account>();

        public List<Game> Games { get; set; } = new List<Game>();

        /// <summary>
        /// Update info by channel ("STABLE", "BETA") or "CUSTOM/codename". A relative ManifestURL
        /// is taken from the server address.
        /// </summary>
        public Dictionary<string, UpdateInfoDTO> Updater { get; set; } = new Dictionary<string, UpdateInfoDTO>();
    }

    public class BlobServiceSettings
    {
        public string Url { get; set; }

        public string AccountName { get; set; }

        public string AccountKey { get; set; }
    }

    public class Account
    {
        public string Password { get; set; }

        public string SocialToken { get; set; }

        public bool Banned { get; set; }

        public bool EmailNotConfirmed { get; set; }

        public UserInfoDTO User { get; set; }

        public List<int> Library { get; set; } = new List<int>();

        public List<int> PublishedGames { get; set; } = new List<int>();

        /// <summary>
        /// The account's vote by game id.
        /// </summary>
        public Dictionary<int, int> Votes { get; set; } = new Dictionary<int, int>();
    }

    public class Game
    {
        public int Id { get; set; }

        public bool Free { get; set; }

        public string PublicVersion { get; set; }

        /// <summary>
        /// Name, texts, rating; relative image addresses are taken from the server address.
        /// </summary>
        public LibraryGameDetailsDTO Details { get; set; }

        public List<GameVersion> Versions { get; set; } = new List<GameVersion>();
    }

    /// <summary>
    /// A version set. Its files are those under Folder (relative to the data file); a set without
    /// Folder has no files yet.
    /// </summary>
    public class GameVersion
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool Editable { get; set; }

        public string Folder { get; set; }

        public string InstallDir { get; set; }

        public string ExePath { get; set; }

        public string LaunchArgs { get; set; }

        public int? WrapperType { get; set; }

        public string WrapperConfigJson { get; set; }

        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// Files (paths as in the manifest) served gzipped.
        /// </summary>
        public List<string> Zipped { get; set; } = new List<string>();

        /// <summary>
        /// Base64 MD5 stated in the manifest instead of the file's own, by file path.
        /// </summary>
        public Dictionary<string, string> CheckSums { get; set; } = new Dictionary<string, string>();
    }
}
