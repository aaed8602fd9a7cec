using System;
using System.Runtime.InteropServices;

namespace NORRARO.Shared.Config.Vridge.Network
{
    /// <summary>
    /// A control channel packet: Int32 payload length, Int32 type, then the payload.
    /// </summary>
    public class Packet
    {
        public Packet()
        {
        }

        public Packet(PacketType type, byte[] data)
        {
            Type = type;
            Data = data;
            Length = data?.Length ?? 0;
        }

        /// <summary>
        /// Payload length; the 8 header bytes are not counted.
        /// </summary>
        public int Length { get; set; }

        public PacketType Type { get; set; }

        public byte[] Data { get; set; }

        public byte[] ToByteArray()
        {
            var dataLength = Data?.Length ?? 0;
            var bytes = new byte[8 + dataLength];
            BitConverter.GetBytes(dataLength).CopyTo(bytes, 0);
            BitConverter.GetBytes((int)Type).CopyTo(bytes, 4);
            if (dataLength > 0)
                Data.CopyTo(bytes, 8);
            return bytes;
        }

        /// <summary>
        /// Gets the marshalled bytes of a payload struct.
        /// </summary>
        public static byte[] CreatePayload<T>(T payload) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            var arr = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(payload, ptr, false);
                Marshal.Copy(ptr, arr, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return arr;
        }
    }
}
