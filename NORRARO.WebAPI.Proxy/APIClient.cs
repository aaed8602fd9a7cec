/*
 * Wraps one HttpClient and sends every API call as JSON to a path under ServerAddress. The
 * sub-clients built in the constructor each hold this instance and call back into RequestToken or
 * SendAsync, so they all share one current RefreshToken. Logins go through RequestToken, which
 * stores the answered token and raises TokenRefreshed; authorized calls then send that token as a
 * Bearer header. Error answers become an APIClientException in CreateException, which may also
 * raise UpdateRequired or LoggedOut. Transport failures and timeouts become NoConnection.
 */
namespace NORRARO.WebAPI.Proxy
{
    #region Using Directives

    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NORRARO.WebAPI.Contracts;
    using NORRARO.WebAPI.Contracts.DTO.Requests.Auth;
    using NORRARO.WebAPI.Proxy.Exceptions;

    #endregion

    /// <summary>
    /// Client of the web API: JSON over HTTP. Errors answered by the server are thrown as
    /// APIClientException with their APIErrors value, an unreachable server as NoConnection.
    /// </summary>
    public class APIClient
    {
        /// <summary>
        /// Reaching the 30-second timeout surfaces as a TaskCanceledException, which SendAsync
        /// reports as NoConnection.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public APIClient(string serverAddress)
        {
            ServerAddress = serverAddress.EndsWith("/") ? serverAddress : serverAddress + "/";
            // Calls have a token object to read before any login; IsValid is false for this empty
            // one.
            RefreshToken = new RefreshToken();
            Secure = new SecureClient(this);
            Public = new PublicClient(this);
            Publisher = new PublisherClient(this);
            AuthClient = new AuthenticationClient(this);
        }

        /// <summary>
        /// Raised when the server no longer accepts the token.
        /// </summary>
        public event EventHandler LoggedOut;

        /// <summary>
        /// Raised when the server answers that this client version is outdated.
        /// </summary>
        public event EventHandler UpdateRequired;

        /// <summary>
        /// Raised after every login that gave a new token.
        /// </summary>
        public event EventHandler TokenRefreshed;

        /// <summary>
        /// Site address, ends with '/'.
        /// </summary>
        public string ServerAddress { get; private set; }

        public RefreshToken RefreshToken { get; private set; }

        public SecureClient Secure { get; private set; }

        public PublicClient Public { get; private set; }

        public PublisherClient Publisher { get; private set; }

        public AuthenticationClient AuthClient { get; private set; }

        public Task<RefreshToken> Login(string email, string password)
        {
            return AuthClient.LoginWithEmail(new UserLoginDTO { Email = email, Password = password });
        }

        /// <summary>
        /// Trades a refresh token saved earlier for a new one through the same path as every other
        /// login.
        /// </summary>
        public Task<RefreshToken> Login(string refreshToken)
        {
            return RequestToken("api/Auth/Token", new { Token = refreshToken });
        }

        public Task<RefreshToken> LoginSocial(string socialLoginToken)
        {
            return RequestToken("api/Auth/Social", new { Token = socialLoginToken });
        }

        /// <summary>
        /// Opens the site path in the default browser, logged in with a one-time token.
        /// </summary>
        public void LaunchBrowserAndLogin(string path)
        {
            // Blocks until the server answers. The call is authorized, so it uses the current
            // token; an error answer throws before any browser is started.
            var answer = SendAsync<JObject>(HttpMethod.Post, "api/Auth/AutoLogin", null, true).GetAwaiter().GetResult();

            // The returnUrl always starts with exactly one slash: "library/x" and "/library/x"
            // both give "/library/x". Both values are escaped for the query string.
            Process.Start(ServerAddress + "Account/AutoLogin?token=" + Uri.EscapeDataString((string)answer["Token"]) +
                          "&returnUrl=" + Uri.EscapeDataString("/" + path.TrimStart('/')));
        }

        internal async Task<RefreshToken> RequestToken(string path, object request)
        {
            // Sent without a Bearer header, because the login request itself carries the
            // credential.
            var token = await SendAsync<RefreshToken>(HttpMethod.Post, path, request, false).ConfigureAwait(false);
            // Converted to local time because RefreshToken.IsValid compares it with DateTime.Now.
            token.ExpirationDate = token.ExpirationDate.ToLocalTime();
            // The token is stored before the event is raised, so TokenRefreshed handlers read the
            // new token through RefreshToken.
            RefreshToken = token;
            TokenRefreshed?.Invoke(this, EventArgs.Empty);
            return token;
        }

        internal async Task<T> SendAsync<T>(HttpMethod method, string path, object body, bool authorized)
        {
            string text = await SendAsync(method, path, body, authorized).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(text);
        }

        /// <summary>
        /// Sends the body as JSON and returns the answer's text.
        /// </summary>
        internal async Task<string> SendAsync(HttpMethod method, string path, object body, bool authorized)
        {
            // The request is disposed once the answer has been read or an exception has left this
            // block.
            using (var request = new HttpRequestMessage(method, ServerAddress + path))
            {
                // A null body sends no content, as the GET calls do.
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                if (authorized)
                {
                    // The token is read at send time, so a login that finished earlier is used by
                    // this call.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RefreshToken.Token);
                }

                HttpResponseMessage response;
                try
                {
                    response = await http.SendAsync(request).ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    throw new APIClientException(APIErrors.NoConnection, "The server could not be reached.", e);
                }
                catch (TaskCanceledException e)
                {
                    throw new APIClientException(APIErrors.NoConnection, "The server did not answer in time.", e);
                }

                using (response)
                {
                    // The text is read before the status check so that an error answer's JSON can
                    // be parsed by CreateException.
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return text;
                    }
                    // CreateException returns the exception and may raise events first; it is
                    // thrown here.
                    throw CreateException(response.StatusCode, text);
                }
            }
        }

        /// <summary>
        /// Parses the server's error JSON. When the text isn't valid JSON or parses to nothing, the
        /// exception falls back to Unknown with the status, so 502 gives "The server answered 502
        /// BadGateway.".
        /// </summary>
        private APIClientException CreateException(HttpStatusCode status, string text)
        {
            ErrorAnswer answer = null;
            try
            {
                answer = JsonConvert.DeserializeObject<ErrorAnswer>(text);
            }
            catch (JsonException)
            {
            }
            if (answer == null)
            {
                answer = new ErrorAnswer { Error = APIErrors.Unknown, HumanReadableError = "The server answered " + (int)status + " " + status + "." };
            }

            if (answer.Error == APIErrors.InvalidClientVersion)
            {
                UpdateRequired?.Invoke(this, EventArgs.Empty);
            }
            // This depends only on the status code, so a single answer can raise both
            // UpdateRequired and LoggedOut.
            if (status == HttpStatusCode.Unauthorized)
            {
                LoggedOut?.Invoke(this, EventArgs.Empty);
            }
            return new APIClientException(answer.Error, answer.HumanReadableError);
        }

        /// <summary>
        /// The shape of the server's error answer, used only for parsing in CreateException.
        /// </summary>
        private class ErrorAnswer
        {
            public APIErrors Error { get; set; }

            public string HumanReadableError { get; set; }
        }
    }
}
