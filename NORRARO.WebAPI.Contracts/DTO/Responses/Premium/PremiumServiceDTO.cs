namespace NORRARO.WebAPI.Contracts.DTO.Responses.Premium
{
    public class PremiumServiceDTO
    {
        /// <summary>
        /// Value of NORRARO.Shared.Config.PremiumServiceType.
        /// </summary>
        public int Type { get; set; }
    }
}
