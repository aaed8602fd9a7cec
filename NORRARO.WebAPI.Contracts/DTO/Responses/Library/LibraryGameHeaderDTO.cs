/*
 * Id and name of one entry in LibraryGameHeaderListDTO.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Library
{
    public class LibraryGameHeaderDTO
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
