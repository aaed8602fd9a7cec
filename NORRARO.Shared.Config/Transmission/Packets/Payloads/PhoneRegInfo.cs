using System;
using System.Runtime.InteropServices;
using NORRARO.Shared.Config.Vridge.Network;

namespace NORRARO.Vridge.Transmission.Packets.Payloads
{
    /// <summary>
    /// Payload of the phone's registration packet, the first one on a new control connection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PhoneRegInfo
    {
        public static int Size = Marshal.SizeOf(typeof(PhoneRegInfo));
        public int ProtocolVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string PhoneName;
        public DecoderCapabilities PhoneDecoderCapabilities;

        /// <summary>
        /// Decodes the payload of a registration packet.
        /// </summary>
        /// <exception cref="ArgumentException">The payload is shorter than the structure.</exception>
        public PhoneRegInfo(Packet packet) : this()
        {
            if (packet.Data == null || packet.Data.Length < Size)
                throw new ArgumentException($"Registration payload has {packet.Data?.Length ?? 0} bytes, {Size} expected.", nameof(packet));

            IntPtr ptr = Marshal.AllocHGlobal(Size);
            try
            {
                Marshal.Copy(packet.Data, 0, ptr, Size);
                this = (PhoneRegInfo)Marshal.PtrToStructure(ptr, typeof(PhoneRegInfo));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
