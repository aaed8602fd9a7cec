namespace NORRARO.WebAPI.Proxy.Exceptions
{
    #region Using Directives

    using System;
    using NORRARO.WebAPI.Contracts;

    #endregion

    /// <summary>
    /// An error answered by the web API, or NoConnection when the server could not be reached.
    /// </summary>
    public class APIClientException : Exception
    {
        public APIClientException(APIErrors error, string humanReadableError, Exception innerException = null)
            : base(error + ": " + humanReadableError, innerException)
        {
            Error = error;
            HumanReadableError = humanReadableError;
        }

        public APIErrors Error { get; private set; }

        public string HumanReadableError { get; private set; }
    }
}
