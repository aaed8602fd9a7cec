namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store
{
    #region Using Directives

    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    #endregion

    public class StoreDTO
    {
        /// <summary>
        /// Every field of the store answer, passed on to the VR client as it came.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Data { get; set; } = new Dictionary<string, JToken>();
    }
}
