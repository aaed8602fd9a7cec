using System.Runtime.InteropServices;

namespace NORRARO.Vridge.Transmission.Packets.Payloads
{
    /// <summary>
    /// Largest video the phone decodes smoothly at 30 and 60 FPS.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DecoderCapabilities
    {
        public int Width30;
        public int Height30;
        public int Width60;
        public int Height60;
        /// <summary>
        /// In bits per second.
        /// </summary>
        public int MaximumBitrate;
    }
}
