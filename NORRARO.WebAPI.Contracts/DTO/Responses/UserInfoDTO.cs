namespace NORRARO.WebAPI.Contracts.DTO.Responses
{
    #region Using Directives

    using System;

    #endregion

    public class UserInfoDTO
    {
        public string Email { get; set; }

        public string DisplayName { get; set; }

        public string Name { get; set; }

        public string LastName { get; set; }

        public string Address { get; set; }

        public string Phone { get; set; }

        public string AvatarURL { get; set; }

        /// <summary>
        /// Two-letter ISO region code, "00" when not set.
        /// </summary>
        public string CountryCode { get; set; }

        public DateTime DateOfBirth { get; set; }

        /// <summary>
        /// Null while the user has not answered.
        /// </summary>
        public bool? AllowMarketingEmails { get; set; }
    }
}
