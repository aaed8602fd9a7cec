/*
 * Id and name of the game inside a WriteAccessGrantForGameVersionSet.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Publisher
{
    public class PublisherGameHeaderDTO
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
