/*
 * Carries one message of the VR-mode link, a type tag plus a string body, turned to and from JSON
 * with Newtonsoft.Json. The parameterless constructor sets an empty body, while the type-only
 * constructor leaves Body null.
 */
using Newtonsoft.Json;

namespace NORRAROClient.VRModeCommunication
{
    public class VRCMessage
    {
        public MessageType Type { get; set; }
        public string Body { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static VRCMessage Deserialize(string serialized)
        {
            return JsonConvert.DeserializeObject<VRCMessage>(serialized);
        }

        public VRCMessage()
        {
            Body = string.Empty;
        }

        public VRCMessage(MessageType type, string body)
        {
            Type = type;
            Body = body;
        }

        public VRCMessage(MessageType type)
        {
            Type = type;
        }
    }
}
