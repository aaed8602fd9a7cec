using System;
using System.Collections.Generic;
using NORRARO.WebAPI.Contracts.DTO.Responses.Store;
using NORRARO.WebAPI.Contracts.DTO.Responses.Store.Featured;

namespace NORRAROClient.VRModeCommunication
{
    /// <summary>
    /// The store data for the VR-mode app with the time each part was last modified, cached in
    /// Config\VRData.conf.
    /// </summary>
    public class VRModeData
    {
        public StoreDTO StoreData { get; set; }
        public DateTime StoreDTOLastUpdate { get; set; }
        public Dictionary<string, List<GameTagDTO>> StoreTags { get; set; }
        public DateTime TagsLastUpdate { get; set; }
        public Dictionary<string, List<GameHeaderDTO>> TopList { get; set; }
        public DateTime TopListLastUpdate { get; set; }
        public List<GameDTO> FeaturedGames { get; set; }
        public DateTime FeaturedLastUpdate { get; set; }
    }
}
