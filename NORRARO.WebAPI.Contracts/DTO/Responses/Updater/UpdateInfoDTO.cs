namespace NORRARO.WebAPI.Contracts.DTO.Responses.Updater
{
    public class UpdateInfoDTO
    {
        public string VersionString { get; set; }

        public string PatchNotes { get; set; }

        /// <summary>
        /// Address of the update feed.
        /// </summary>
        public string ManifestURL { get; set; }
    }
}
