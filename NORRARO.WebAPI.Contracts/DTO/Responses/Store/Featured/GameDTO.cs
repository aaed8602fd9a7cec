namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store.Featured
{
    #region Using Directives

    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    #endregion

    public class GameDTO
    {
        public int Id { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Data { get; set; } = new Dictionary<string, JToken>();
    }
}
