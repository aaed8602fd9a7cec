/*
 * A featured store game, known only by its numeric id.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store.Featured
{
    public class GameDTO
    {
        public int Id { get; set; }
    }
}
