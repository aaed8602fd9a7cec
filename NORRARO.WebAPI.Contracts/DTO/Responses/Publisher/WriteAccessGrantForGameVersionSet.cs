namespace NORRARO.WebAPI.Contracts.DTO.Responses.Publisher
{
    /// <summary>
    /// A publisher's grant to upload into one version set of a game.
    /// </summary>
    public class WriteAccessGrantForGameVersionSet
    {
        public PublisherGameHeaderDTO Game { get; set; }

        public string VersionName { get; set; }

        public int VersionId { get; set; }
    }
}
