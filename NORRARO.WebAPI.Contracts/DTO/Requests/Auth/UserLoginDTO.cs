/*
 * Email and password pair carried by a login request.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests.Auth
{
    public class UserLoginDTO
    {
        public string Email { get; set; }

        public string Password { get; set; }
    }
}
