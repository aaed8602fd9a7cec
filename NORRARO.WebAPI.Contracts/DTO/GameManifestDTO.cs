/*
 * Carries one game version's identity, its file and folder lists, byte totals and launch settings.
 * Both lists start empty, so GameManifest.CreateManifest adds to them without a null check.
 */
namespace NORRARO.WebAPI.Contracts.DTO
{
    #region Using Directives

    using System;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Manifest of a game version as the server hands it out for download.
    /// </summary>
    public class GameManifestDTO
    {
        public int GameId { get; set; }

        public string Name { get; set; }

        public string InstallDir { get; set; }

        public string ExePath { get; set; }

        public List<GameFileDTO> FilesList { get; set; } = new List<GameFileDTO>();

        public List<string> FoldersList { get; set; } = new List<string>();

        /// <summary>
        /// When GameManifest builds it, this is the sum of each file's BytesToDownload.
        /// </summary>
        public long BytesToDownload { get; set; }

        public long BytesUncompressed { get; set; }

        public DateTime LastUpdate { get; set; }

        public DateTime LinksValidUntil { get; set; }

        public int? WrapperType { get; set; }

        public string WrapperConfigJson { get; set; }

        public string LaunchArgs { get; set; }
    }
}
