namespace NORRARO.WebAPI.Proxy
{
    #region Using Directives

    using System.Net.Http;
    using System.Threading.Tasks;
    using NORRARO.WebAPI.Contracts.DTO.Responses;
    using NORRARO.WebAPI.Contracts.DTO.Responses.Library;

    #endregion

    /// <summary>
    /// Calls made for the logged-in user.
    /// </summary>
    public class SecureClient
    {
        private readonly APIClient client;

        internal SecureClient(APIClient client)
        {
            this.client = client;
        }

        public Task<LibraryGameHeaderListDTO> GetMyGames()
        {
            return client.SendAsync<LibraryGameHeaderListDTO>(HttpMethod.Get, "api/Library", null, true);
        }

        public Task<LibraryGameDetailsDTO> GetLibraryGameDetails(int gameId)
        {
            return client.SendAsync<LibraryGameDetailsDTO>(HttpMethod.Get, "api/Library/" + gameId, null, true);
        }

        /// <summary>
        /// Returns the game's new average rating.
        /// </summary>
        public Task<double> RateGame(int gameId, int vote)
        {
            return client.SendAsync<double>(HttpMethod.Post, "api/Library/" + gameId + "/Rate", new { Vote = vote }, true);
        }

        public Task<UserInfoDTO> GetMyUserInfo()
        {
            return client.SendAsync<UserInfoDTO>(HttpMethod.Get, "api/Account/Me", null, true);
        }

        public Task<SignedMessage> GetMyPremiumServices(string machineId)
        {
            return client.SendAsync<SignedMessage>(HttpMethod.Post, "api/Account/PremiumServices", new { MachineId = machineId }, true);
        }

        public Task RespondToEmailMarketing(bool allow)
        {
            return client.SendAsync(HttpMethod.Post, "api/Account/EmailMarketing", new { AllowMarketingEmails = allow }, true);
        }

        /// <summary>
        /// Returns the manifest JSON of the version; null asks for the public version.
        /// </summary>
        public Task<string> GetManifestStringForGame(int gameId, string version)
        {
            return client.SendAsync(HttpMethod.Post, "api/Library/" + gameId + "/Manifest", new { Version = version }, true);
        }

        /// <summary>
        /// Adds a free game to the library; false when the game is not free.
        /// </summary>
        public Task<bool> PlayFree(int gameId)
        {
            return client.SendAsync<bool>(HttpMethod.Post, "api/Library/" + gameId + "/PlayFree", null, true);
        }
    }
}
