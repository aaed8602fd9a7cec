// Stand-in for the VRidge phone app, which finds the client by its UDP hello and registers on its control channel.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.Transmission.Packets.Payloads;

namespace Phone
{
    internal static class Program
    {
        /// <summary>
        /// The protocol version the client requires (VridgeControlServer.RequiredProtocolVersion).
        /// </summary>
        private const int ProtocolVersion = 540;

        /// <summary>
        /// Argument: the phone name the client shows. Answers the client's keep-alive and MTU
        /// packets by sending them back and exits when the client drops the connection.
        /// </summary>
        private static void Main(string[] args)
        {
            var client = new IPEndPoint(IPAddress.Any, 0);
            using (var hello = new UdpClient(Endpoints.CyvovexClientBroadcastPort))
            {
                while (Encoding.ASCII.GetString(hello.Receive(ref client)) != Settings.CyvovexClientBroadcasstHelloMessage)
                {
                }
            }

            using (var connection = new TcpClient())
            {
                connection.Connect(client.Address, Endpoints.CyvovexClientServerPort);
                var stream = connection.GetStream();
                // The decoder of a phone that plays 1080p at 30 and 60 FPS up to 20 Mbps.
                var registration = new PhoneRegInfo
                {
                    ProtocolVersion = ProtocolVersion,
                    PhoneName = args.Length > 0 ? args[0] : "Phone",
                    PhoneDecoderCapabilities = new DecoderCapabilities {Width30 = 1920, Height30 = 1080, Width60 = 1920, Height60 = 1080, MaximumBitrate = 20000000}
                };
                Send(stream, new Packet(PacketType.PacketRegistryData, Packet.CreatePayload(registration)));

                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        var length = reader.ReadInt32();
                        var packet = new Packet((PacketType)reader.ReadInt32(), reader.ReadBytes(length));
                        switch (packet.Type)
                        {
                            case PacketType.PacketRegistryConnectionAccept:
                                Console.WriteLine("Accepted by the client.");
                                break;
                            case PacketType.PacketRegistryConnectionDeny:
                                Console.WriteLine("Denied by the client.");
                                break;
                            case PacketType.PacketMTU:
                                Console.WriteLine("MTU " + BitConverter.ToInt32(packet.Data, 0));
                                Send(stream, packet);
                                break;
                            case PacketType.PacketKeepAlivePoll:
                            case PacketType.PacketKeepAlipePollWithDirectConnect:
                                Send(stream, packet);
                                break;
                            default:
                                Console.WriteLine(packet.Type);
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                    Console.WriteLine("Dropped by the client.");
                }
            }
        }

        private static void Send(NetworkStream stream, Packet packet)
        {
            var bytes = packet.ToByteArray();
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
