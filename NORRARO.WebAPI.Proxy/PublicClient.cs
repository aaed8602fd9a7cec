/*
 * Wraps the API calls that send no Bearer header. Each call passes an anonymous-object body to the
 * shared APIClient, which serializes it to JSON and turns error answers into APIClientException.
 */
namespace NORRARO.WebAPI.Proxy
{
    #region Using Directives

    using System.Net.Http;
    using System.Threading.Tasks;
    using NORRARO.WebAPI.Contracts.DTO.Responses.Updater;

    #endregion

    /// <summary>
    /// Calls that need no login.
    /// </summary>
    public class PublicClient
    {
        private readonly APIClient client;

        internal PublicClient(APIClient client)
        {
            this.client = client;
        }

        public Task<UpdateInfoDTO> GetUpdaterInfo(string channel, string customName, string clientVersion)
        {
            // The values go out as the JSON properties Channel, CustomName and ClientVersion; null
            // values are still written, as JSON null.
            return client.SendAsync<UpdateInfoDTO>(HttpMethod.Post, "api/Updater",
                new { Channel = channel, CustomName = customName, ClientVersion = clientVersion }, false);
        }

        /// <summary>
        /// True when no account uses the email.
        /// </summary>
        public Task<bool> CheckIfEmailFree(string email)
        {
            // The answer's body is deserialized directly into a bool.
            return client.SendAsync<bool>(HttpMethod.Post, "api/Account/EmailFree", new { Email = email }, false);
        }
    }
}
