namespace NORRARO.WebAPI.Proxy
{
    #region Using Directives

    using System;

    #endregion

    /// <summary>
    /// The token the server hands out at login; it authorizes the calls and logs in again later.
    /// </summary>
    public class RefreshToken
    {
        public string Token { get; set; }

        /// <summary>
        /// Local time.
        /// </summary>
        public DateTime ExpirationDate { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Token) && DateTime.Now < ExpirationDate;
        }
    }
}
