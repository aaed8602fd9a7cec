/*
 * Reads length-prefixed packets from a network stream. ReadPacket first pulls an 8-byte header
 * holding two Int32 values decoded with BitConverter, the body length and then the packet type. It
 * then reads exactly that many body bytes in chunks of at most 81920 through BlockingRead.
 * BlockingRead loops until the requested count has arrived and puts back the stream's previous
 * ReadTimeout afterwards.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using NORRARO.Shared.Config.Vridge.Network;

namespace NORRAROClient.Vridge
{
    public static class Extensions
    {
        public static Packet ReadPacket(this NetworkStream stream, int timeoutMs = -1)
        {
            byte[] headerBytes = new byte[8];
            // The header is 8 bytes: the body length is at offset 0 and the packet type at offset
            // 4. The length counts only the body bytes that follow the header.
            BlockingRead(stream, headerBytes, 0, 8, timeoutMs);

            int length = BitConverter.ToInt32(headerBytes, 0);
            int type = BitConverter.ToInt32(headerBytes, 4);

            if (length < 0)
                throw new System.IO.IOException("Invalid packet length.");

            byte[] restBytes;
            using (var body = new System.IO.MemoryStream())
            {
                // The chunk is capped at 81920 bytes, so a large declared length does not allocate
                // one huge read buffer. For example, a length of 200000 is read as 81920 + 81920 +
                // 36160. A length of zero gives an empty chunk, skips the loop and yields an empty
                // Data array.
                var chunk = new byte[Math.Min(length, 81920)];
                int remaining = length;
                while (remaining > 0)
                {
                    int count = Math.Min(remaining, chunk.Length);
                    BlockingRead(stream, chunk, 0, count, timeoutMs);
                    body.Write(chunk, 0, count);
                    remaining -= count;
                }
                restBytes = body.ToArray();
            }

            Packet packet = new Packet();
            packet.Length = length;
            packet.Type = (PacketType)type;
            packet.Data = restBytes;

            return packet;
        }

        static void BlockingRead(this System.IO.Stream stream, byte[] buffer, int offset, int bytesToRead, int timeoutMs = -1)
        {
            // The caller's timeout applies only for this call. The finally block restores the
            // original value whether the read succeeds or throws.
            var readTimeout = stream.ReadTimeout;

            stream.ReadTimeout = timeoutMs;
            try
            {
                while (bytesToRead > 0 && stream.CanRead)
                {
                    // Read may return fewer bytes than asked for, so the offset and the remaining
                    // count advance by what actually arrived. A return of 0 means the peer closed
                    // the connection, and it is turned into an IOException.
                    int read = stream.Read(buffer, offset, bytesToRead);
                    if (read == 0)
                        throw new System.IO.IOException("Socked closed.");

                    offset += read;
                    bytesToRead -= read;
                }
            }
            catch (System.IO.IOException)
            {
                stream.ReadTimeout = readTimeout;
                throw;
            }
            finally
            {
                stream.ReadTimeout = readTimeout;
            }
        }

        static string ToXString(this Point p)
        {
            return $"{p.X}x{p.Y}";
        }
    }
}
