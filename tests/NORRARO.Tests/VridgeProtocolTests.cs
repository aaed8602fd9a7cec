using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NORRARO.Shared.Config.Vridge.Network;
using NORRAROClient.Vridge;
using Xunit;

namespace NORRARO.Tests
{
    public class VridgeProtocolTests : IDisposable
    {
        private readonly TcpClient phone = new TcpClient();
        private readonly TcpClient host;

        public VridgeProtocolTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            phone.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            host = listener.AcceptTcpClient();
            listener.Stop();
        }

        public void Dispose()
        {
            phone.Close();
            host.Close();
        }

        [Fact]
        public void PacketWrittenAsBytesReadsBack()
        {
            // Larger than one read chunk, so the body arrives in pieces.
            var data = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            var bytes = new Packet(PacketType.PacketMTU, data).ToByteArray();
            host.GetStream().Write(bytes, 0, bytes.Length);

            var packet = phone.GetStream().ReadPacket(2000);

            Assert.Equal(PacketType.PacketMTU, packet.Type);
            Assert.Equal(data.Length, packet.Length);
            Assert.Equal(data, packet.Data);
        }

        [Fact]
        public void BadLengthOrClosedSocketFailsTheRead()
        {
            var header = BitConverter.GetBytes(-1).Concat(BitConverter.GetBytes((int)PacketType.PacketMTU)).ToArray();
            host.GetStream().Write(header, 0, header.Length);
            Assert.Throws<IOException>(() => phone.GetStream().ReadPacket(2000));

            host.Close();
            Assert.Throws<IOException>(() => phone.GetStream().ReadPacket(2000));
        }

        [Fact]
        public void PhoneReadsTheAnswersOfItsClient()
        {
            var client = new PhoneClient("Phone", host, null);

            client.RespondToPhoneRegistration(true);
            client.RespondToPhoneRegistration(false);
            client.SendMTU(1400);

            var stream = phone.GetStream();
            var accept = stream.ReadPacket(2000);
            Assert.Equal(PacketType.PacketRegistryConnectionAccept, accept.Type);
            Assert.Equal(0, accept.Length);
            Assert.Equal(PacketType.PacketRegistryConnectionDeny, stream.ReadPacket(2000).Type);
            var mtu = stream.ReadPacket(2000);
            Assert.Equal(PacketType.PacketMTU, mtu.Type);
            Assert.Equal(1400, BitConverter.ToInt32(mtu.Data, 0));
            Assert.Equal(IPAddress.Loopback, client.Address);
        }
    }
}
