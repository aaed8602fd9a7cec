/*
 * Details of one library game as read from the web API. Neither list has an initializer, so either
 * may be null when the answer leaves it out.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Library
{
    #region Using Directives

    using System.Collections.Generic;

    #endregion

    public class LibraryGameDetailsDTO
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string StoreURI { get; set; }

        public string WebsiteURL { get; set; }

        public string LogoFullURL { get; set; }

        public List<GameImageDTO> Images { get; set; }

        /// <summary>
        /// Null when the answer has no value for it, as are the two fields below.
        /// </summary>
        public int? VoteCount { get; set; }

        public double? AverageRating { get; set; }

        public int? MyVote { get; set; }

        public bool CanManageVersions { get; set; }

        public List<string> Versions { get; set; }
    }
}
