/*
 * Runs the social login flow without its window. FollowRedirects starts at the Google
 * ExternalInAppLogin address, and TokenInterceptor captures the query string of the SendToken
 * address and stops navigation there. The captured token is then passed to LoginSocial, and the
 * API must return a token of its own.
 */
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;
using NORRAROClient.Helpers;
using Xunit;

namespace NORRARO.Tests
{
    [Collection("Client server")]
    public class SocialLoginTests
    {
        /// <summary>
        /// SocialLoginView's interceptor without its window (WPF): keeps the token of the SendToken address.
        /// </summary>
        private class TokenInterceptor : ChromiumRequestInterceptor
        {
            public string Token { get; private set; }

            public override bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
            {
                // Any other address returns false, so CefSharp lets that navigation proceed.
                if (!request.Url.Contains("/ExternalInAppLogin/SendToken/"))
                {
                    return false;
                }
                // Takes the text between the first '?' and any later one; returning true cancels
                // the navigation in CefSharp.
                Token = request.Url.Split('?')[1];
                return true;
            }
        }

        [Fact]
        public async Task SocialLoginGetsATokenTheApiAccepts()
        {
            var client = APIClientHelper.Instance.Client;
            var interceptor = new TokenInterceptor();
            Navigation.FollowRedirects(null, interceptor, client.ServerAddress + "ExternalInAppLogin/?service=Google");
            // Token stays null if the SendToken address was never reached.
            Assert.NotNull((await client.LoginSocial(interceptor.Token)).Token);
        }
    }
}
