/*
 * Wraps the publisher endpoints of the web API. Every method passes an HTTP method, a path
 * relative to the API address, an optional body and the flag true to the shared APIClient's
 * SendAsync, and returns that task without awaiting it.
 */
namespace NORRARO.WebAPI.Proxy
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using NORRARO.WebAPI.Contracts.CDN;
    using NORRARO.WebAPI.Contracts.DTO.Responses.Publisher;

    #endregion

    /// <summary>
    /// Calls of a publisher uploading game versions.
    /// </summary>
    public class PublisherClient
    {
        private readonly APIClient client;

        /// <summary>
        /// Internal, so only code in this assembly can create it, handing over the APIClient it
        /// sends through.
        /// </summary>
        internal PublisherClient(APIClient client)
        {
            this.client = client;
        }

        public Task<WriteAccessGrantForGameVersionSet> GetWriteAccessForGameVersionSetId(int versionSetId)
        {
            // The id goes into the path, so for version set 7 the call is POST
            // api/Publisher/VersionSets/7/WriteAccess, with no body.
            return client.SendAsync<WriteAccessGrantForGameVersionSet>(HttpMethod.Post, "api/Publisher/VersionSets/" + versionSetId + "/WriteAccess", null, true);
        }

        /// <summary>
        /// Returns the address of the version set's blob container with a write token.
        /// </summary>
        public Task<string> GetWriteAccessForGameVersionSet(int gameId, string versionName)
        {
            return client.SendAsync<string>(HttpMethod.Post, "api/Publisher/WriteAccess", new { GameId = gameId, VersionName = versionName }, true);
        }

        /// <summary>
        /// Returns the address of the version set's blob container with a read token.
        /// </summary>
        public Task<string> GetReadAccessForGameVersionSet(int gameId, string versionSetName)
        {
            // The name is sent under the key VersionName, the same key the write access call uses.
            return client.SendAsync<string>(HttpMethod.Post, "api/Publisher/ReadAccess", new { GameId = gameId, VersionName = versionSetName }, true);
        }

        public Task<List<string>> GetVersionSetsForGame(int gameId)
        {
            return client.SendAsync<List<string>>(HttpMethod.Get, "api/Publisher/Games/" + gameId + "/VersionSets", null, true);
        }

        public Task BeginUpload(GameManifest manifest)
        {
            // The whole manifest, with its file list, sizes and MD5s, is the request body.
            return client.SendAsync(HttpMethod.Post, "api/Publisher/BeginUpload", manifest, true);
        }

        public Task FinishUpload(GameManifest manifest)
        {
            return client.SendAsync(HttpMethod.Post, "api/Publisher/FinishUpload", manifest, true);
        }
    }
}
