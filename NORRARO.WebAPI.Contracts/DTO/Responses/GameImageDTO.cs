/*
 * Two image addresses of a game, held as plain strings.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses
{
    public class GameImageDTO
    {
        public string Thumb300URL { get; set; }

        public string FullURL { get; set; }
    }
}
