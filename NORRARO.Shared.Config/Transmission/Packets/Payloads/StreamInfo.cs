using System.Runtime.InteropServices;
using NORRARO.Shared.Config.Vridge;

namespace NORRARO.Vridge.Transmission.Packets.Payloads
{
    /// <summary>
    /// Payload of the game starting packets: the stream the phone is about to receive.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StreamInfo
    {
        public int Width;
        public int Height;
        public int Framerate;
        public EncoderCodec Codec;
        public int BitrateMbps;
        [MarshalAs(UnmanagedType.U1)]
        public bool Reserved;

        public StreamInfo(int width, int height, int framerate, EncoderCodec codec, int bitrateMbps, bool reserved)
        {
            Width = width;
            Height = height;
            Framerate = framerate;
            Codec = codec;
            BitrateMbps = bitrateMbps;
            Reserved = reserved;
        }
    }
}
