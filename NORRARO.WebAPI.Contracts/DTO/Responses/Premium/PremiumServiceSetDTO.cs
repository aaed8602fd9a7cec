namespace NORRARO.WebAPI.Contracts.DTO.Responses.Premium
{
    #region Using Directives

    using System;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// The premium services of a user on one machine. Handed out inside a SignedMessage.
    /// </summary>
    public class PremiumServiceSetDTO
    {
        public string MachineId { get; set; }

        public DateTime NeedsRevalidationAtUTC { get; set; }

        public List<PremiumServiceDTO> PremiumServices { get; set; } = new List<PremiumServiceDTO>();
    }
}
