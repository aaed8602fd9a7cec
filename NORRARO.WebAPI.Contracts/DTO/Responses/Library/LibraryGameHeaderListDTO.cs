/*
 * The list starts empty, so an answer that leaves the field out gives an empty list, not null.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Library
{
    #region Using Directives

    using System.Collections.Generic;

    #endregion

    public class LibraryGameHeaderListDTO
    {
        public List<LibraryGameHeaderDTO> LibraryGameHeaderList { get; set; } = new List<LibraryGameHeaderDTO>();
    }
}
