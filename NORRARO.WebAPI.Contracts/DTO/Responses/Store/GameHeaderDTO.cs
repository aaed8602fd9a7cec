/*
 * A store game header that carries only its URL-safe identifier string.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store
{
    public class GameHeaderDTO
    {
        /// <summary>
        /// "&lt;id&gt;-&lt;slug&gt;".
        /// </summary>
        public string SafeURL { get; set; }
    }
}
