namespace NORRARO.WebAPI.Contracts.DTO.Responses
{
    #region Using Directives

    using System.Text;
    using Newtonsoft.Json;
    using NORRARO.Shared.Config;

    #endregion

    /// <summary>
    /// Data signed by the server. The payload is kept as the exact JSON text that was signed, so the
    /// signature can be checked again after the message was stored and read back.
    /// </summary>
    public class SignedMessage
    {
        public enum MessageType
        {
            Unknown,
            SignedMessage
        }

        public MessageType Type { get; set; }

        /// <summary>
        /// The signed JSON text.
        /// </summary>
        public string Payload { get; set; }

        /// <summary>
        /// RSA signature of the UTF-8 bytes of Payload.
        /// </summary>
        public byte[] Signature { get; set; }

        [JsonIgnore]
        public bool IsValid => Payload != null && Signature != null && AssymetricCrypto.Verify(Encoding.UTF8.GetBytes(Payload), Signature);

        public T Extract<T>()
        {
            return JsonConvert.DeserializeObject<T>(Payload);
        }
    }
}
