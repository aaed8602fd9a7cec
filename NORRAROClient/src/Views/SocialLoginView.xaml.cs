/*
 * Runs a social sign-in inside an embedded Chromium browser pointed at the API server's in-app
 * login page for the given service. A request interceptor checks every navigation; when one
 * targets the SendToken address, it copies the query string into Token, closes the window and
 * cancels that navigation. Callers read Token after the window closes, and it stays null if the
 * user closes it first.
 */
using System;
using CefSharp;
using NORRAROClient.Helpers;
using NORRAROClient.Templates;

namespace NORRAROClient.Views
{
    public partial class SocialLoginView : CyvoVexWindow
    {
        public string Token { get; private set; }

        public SocialLoginView(string loginService)
        {
            this.InitializeComponent();
            this.cefSocialBrowser.RequestHandler = new SocialLoginInterceptor(this);
            this.cefSocialBrowser.LifeSpanHandler = new ChromiumLifepsanHandler();
            // The browser is released however the window closes, also before a token arrives.
            this.Closed += (s, e) => cefSocialBrowser.Dispose();
            
            // Mouse back and forward side buttons drive the browser's history.
            this.cefSocialBrowser.MouseUp += new System.Windows.Input.MouseButtonEventHandler((s, e) =>
            {
                if (e.ChangedButton == System.Windows.Input.MouseButton.XButton1)
                    cefSocialBrowser?.BackCommand?.Execute(null);
                if (e.ChangedButton == System.Windows.Input.MouseButton.XButton2)
                    cefSocialBrowser?.ForwardCommand?.Execute(null);
            });

            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            // ServerAddress is joined without a separator, so it is expected to end with a slash,
            // e.g. service "x" gives "<server>ExternalInAppLogin/?service=x".
            cefSocialBrowser.Address = APIClientHelper.Instance.Client.ServerAddress + "ExternalInAppLogin/?service=" + loginService;
        }

        private class SocialLoginInterceptor : ChromiumRequestInterceptor
        {
            private SocialLoginView SocialLoginView { get; set; }

            public SocialLoginInterceptor(SocialLoginView socialLoginView)
            {
                this.SocialLoginView = socialLoginView;
            }

            public override bool OnBeforeBrowse(CefSharp.IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
            {
                if(request.Url.Contains("/ExternalInAppLogin/SendToken/") == false)
                    return false;
                else
                {
                    // OnBeforeBrowse runs on a CefSharp thread, so the window's state is touched
                    // only through its Dispatcher.
                    SocialLoginView.Dispatcher.Invoke(new Action(() =>
                    {
                        // Everything between the first and second '?' becomes the token, e.g.
                        // ".../SendToken/?abc=1" yields "abc=1".
                        SocialLoginView.Token = request.Url.Split('?')[1];
                        SocialLoginView.Close();
                        SocialLoginView.cefSocialBrowser.Dispose();
                    }));
                    // Returning true cancels this navigation, while false lets every other page
                    // load normally.
                    return true;
                }
            }
        }

    }
}
