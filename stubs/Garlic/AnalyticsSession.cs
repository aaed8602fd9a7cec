// Stand-in for the Garlic analytics session: page views and events are accepted and dropped.
namespace Garlic
{
    public interface IAnalyticsPageViewRequest
    {
        void Send();

        void SendEvent(string category, string action, string label, string value);
    }

    public class AnalyticsSession
    {
        /// <summary>
        /// Both arguments are dropped; Garlic sends its Google Analytics requests with them.
        /// </summary>
        public AnalyticsSession(string domain, string trackingCode)
        {
        }

        public IAnalyticsPageViewRequest CreatePageViewRequest(string page, string title)
        {
            return new PageViewRequest();
        }

        private class PageViewRequest : IAnalyticsPageViewRequest
        {
            public void Send()
            {
            }

            public void SendEvent(string category, string action, string label, string value)
            {
            }
        }
    }
}
