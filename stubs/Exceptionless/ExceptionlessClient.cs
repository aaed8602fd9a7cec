// Replacement for the Exceptionless client: SubmitEvent queues, ProcessQueue posts the queue to {Exceptionless:ServerUrl}/api/v2/events.
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using Exceptionless.Models;
using Newtonsoft.Json;

namespace Exceptionless
{
    public class ExceptionlessClient
    {
        /// <summary>
        /// The appSettings key holding the server address, e.g. http://127.0.0.1:5000.
        /// </summary>
        private const string ServerUrlSetting = "Exceptionless:ServerUrl";

        private static ExceptionlessClient defaultClient;

        private readonly List<Event> queue = new List<Event>();

        private readonly string serverUrl;

        private ExceptionlessClient(string serverUrl)
        {
            this.serverUrl = serverUrl;
        }

        public static ExceptionlessClient Default => defaultClient ?? (defaultClient = new ExceptionlessClient(ConfigurationManager.AppSettings[ServerUrlSetting]));

        public void SubmitEvent(Event ev)
        {
            lock (queue)
            {
                queue.Add(ev);
            }
        }

        /// <summary>
        /// Posts the queued events as one JSON array. Events that could not be delivered stay
        /// queued for the next call.
        /// </summary>
        public void ProcessQueue()
        {
            Event[] events;
            lock (queue)
            {
                events = queue.ToArray();
            }
            if (events.Length == 0 || string.IsNullOrEmpty(serverUrl))
            {
                return;
            }
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    client.UploadString(serverUrl.TrimEnd('/') + "/api/v2/events", "POST", JsonConvert.SerializeObject(events));
                }
                catch (WebException)
                {
                    return;
                }
            }
            lock (queue)
            {
                queue.RemoveRange(0, events.Length);
            }
        }
    }
}
