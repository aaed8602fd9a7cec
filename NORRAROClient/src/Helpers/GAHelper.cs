/*
 * Reports client usage to an analytics service through one session created on first access to
 * Instance. Each event helper fills in a category and fixed values, then hands off to SendEvent,
 * while ReportPageView makes a new page view request for each page.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Garlic;

namespace NORRAROClient.Helpers
{
    internal class GAHelper
    {
        private static GAHelper instance;
        private IAnalyticsPageViewRequest page;
        private AnalyticsSession session;

        public static GAHelper Instance =>
            instance ?? (instance = new GAHelper());

        static GAHelper() { }

        private GAHelper()
        {
            // One session per process. Every event is sent through the single "/Client" page view
            // request.
            session = new AnalyticsSession("company.example", "UA-XXXXXXXX-X");
            page = session.CreatePageViewRequest("/Client", "Client Tracking");
        }

        public void SendEvent(string category, string action, string label, string value)
        {
            // Fire-and-forget on the thread pool. Callers return at once and never see send
            // failures.
            Task.Run(delegate
            {
                page.SendEvent(category, action, label, value);
            });
        }

        /// <summary>
        /// With the defaults, SendClientUsageEvent("Open") sends category "Client", action "Open",
        /// an empty label and value "1".
        /// </summary>
        public void SendClientUsageEvent(string action, string label = "", string value = "1")
        {
            SendEvent("Client", action, label, value);
        }

        public void SendVRidgeEvent(string action, string label)
        {
            SendEvent("VRidge", action, label, "1");
        }

        /// <summary>
        /// Errors go under their own category, "VRidgeErrorDesktop", so they are counted apart from
        /// ordinary "VRidge" events.
        /// </summary>
        public void SendVRidgeError(string action, string label)
        {
            SendEvent("VRidgeErrorDesktop", action, label, "1");
        }

        /// <summary>
        /// Same as the two-argument overload, but the caller chooses the value instead of the fixed
        /// "1".
        /// </summary>
        public void SendVRidgeEvent(string action, string label, string value)
        {
            SendEvent("VRidge", action, label, value);
        }

        public void ReportPageView(string path, string pageName)
        {
            Task.Run(delegate
            {
                // "Client/" already ends in a separator, so "Store" gives "Client/Store". A rooted
                // path replaces the prefix entirely.
                var pagePath = Path.Combine("Client/", path);
                session?.CreatePageViewRequest(pagePath, pageName).Send();
            });
        }

        /// <summary>
        /// The caller's text becomes the label of a "Client" "Login" event with value "1".
        /// </summary>
        public void SendClientLogin(string label)
        {
            SendEvent("Client", "Login", label, "1");
        }

        /// <summary>
        /// The body is empty, so calls record nothing.
        /// </summary>
        [Obsolete]
        public void SendClientNavigationEvent(string action, string label, string value = "1")
        {
        }

        /// <summary>
        /// The game name is sent as the label, with action "PlayGame" and value "1".
        /// </summary>
        public void PlayGameEvent(string gameName)
        {
            SendEvent("Client", "PlayGame", gameName, "1");
        }

        public void InstallGameEvent(string gameName)
        {
            SendEvent("Client", "InstallGame", gameName, "1");
        }

        public void StartVRModeEvent()
        {
            SendEvent("Client", "RunVRMode", string.Empty, "1");
        }
    }
}
