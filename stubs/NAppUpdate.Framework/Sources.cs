// Replacement for NAppUpdate.Framework's update sources: the feed and the files come over HTTP.
using System;
using System.Net;
using System.Text;

namespace NAppUpdate.Framework.Sources
{
    public interface IUpdateSource
    {
        string GetUpdatesFeed();

        /// <summary>
        /// Downloads a file named in the feed; a relative url is resolved against the feed.
        /// </summary>
        void GetData(string url, string localPath);
    }

    public class SimpleWebSource : IUpdateSource
    {
        public SimpleWebSource(string feedUrl)
        {
            FeedUrl = feedUrl;
        }

        public string FeedUrl { get; }

        public string GetUpdatesFeed()
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(FeedUrl);
            }
        }

        public void GetData(string url, string localPath)
        {
            using (var client = new WebClient())
            {
                client.DownloadFile(new Uri(new Uri(FeedUrl), url), localPath);
            }
        }
    }
}
