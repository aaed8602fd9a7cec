// Replacement for the Exceptionless event models.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Exceptionless.Models
{
    public class DataDictionary : Dictionary<string, object>
    {
        public DataDictionary(IEnumerable<KeyValuePair<string, object>> values)
        {
            foreach (KeyValuePair<string, object> value in values)
            {
                Add(value.Key, value.Value);
            }
        }
    }

    public class TagSet : HashSet<string>
    {
    }

    /// <summary>
    /// The Exceptionless Event also carries Source, Count, Value and ReferenceId, which are absent
    /// here.
    /// </summary>
    public class Event
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("date")]
        public DateTimeOffset Date { get; set; }

        [JsonProperty("data")]
        public DataDictionary Data { get; set; }

        [JsonProperty("tags")]
        public TagSet Tags { get; set; }
    }
}
