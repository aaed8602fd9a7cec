/*
 * Sends an email and password login through the shared APIClient, so the answered token is stored
 * and announced there like any other login.
 */
namespace NORRARO.WebAPI.Proxy
{
    #region Using Directives

    using System.Threading.Tasks;
    using NORRARO.WebAPI.Contracts.DTO.Requests.Auth;

    #endregion

    public class AuthenticationClient
    {
        private readonly APIClient client;

        internal AuthenticationClient(APIClient client)
        {
            this.client = client;
        }

        public Task<RefreshToken> LoginWithEmail(UserLoginDTO request)
        {
            return client.RequestToken("api/Auth/Login", request);
        }
    }
}
