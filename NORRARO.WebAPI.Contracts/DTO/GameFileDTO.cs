namespace NORRARO.WebAPI.Contracts.DTO
{
    /// <summary>
    /// One file of a game version. FilePath is relative to the install folder.
    /// </summary>
    public class GameFileDTO
    {
        public GameFileDTO()
        {
        }

        public GameFileDTO(string filePath, string downloadURL, long bytesDownloaded, long bytesToDownload, byte[] checkSum, bool isZipped)
        {
            FilePath = filePath;
            DownloadURL = downloadURL;
            BytesDownloaded = bytesDownloaded;
            BytesToDownload = bytesToDownload;
            CheckSum = checkSum;
            IsZipped = isZipped;
        }

        public string FilePath { get; set; }

        public string DownloadURL { get; set; }

        public long BytesDownloaded { get; set; }

        /// <summary>
        /// Size as stored on the CDN (compressed when zipped).
        /// </summary>
        public long BytesToDownload { get; set; }

        public long UncompressedBytes { get; set; }

        /// <summary>
        /// MD5 of the uncompressed file.
        /// </summary>
        public byte[] CheckSum { get; set; }

        public bool IsZipped { get; set; }
    }
}
