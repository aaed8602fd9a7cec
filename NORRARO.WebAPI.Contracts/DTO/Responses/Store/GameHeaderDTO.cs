namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store
{
    #region Using Directives

    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    #endregion

    public class GameHeaderDTO
    {
        /// <summary>
        /// "&lt;id&gt;-&lt;slug&gt;".
        /// </summary>
        public string SafeURL { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Data { get; set; } = new Dictionary<string, JToken>();
    }
}
