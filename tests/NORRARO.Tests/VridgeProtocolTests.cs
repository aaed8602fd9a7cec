/*
 * Tests the packet protocol used with a phone over TCP, using a real socket pair on loopback. The
 * constructor connects the phone end to a listener and keeps the accepted end as the host, so each
 * test writes on one socket and reads on the other; Dispose closes both. The tests cover a
 * large-packet round trip, failing reads, the order of a PhoneClient's replies, and a view model
 * given an adapter with no addresses.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NORRARO.Shared.Config.Vridge.Network;
using NORRAROClient.ViewModels.ModelVM;
using NORRAROClient.Vridge;
using Xunit;

namespace NORRARO.Tests
{
    public class VridgeProtocolTests : IDisposable
    {
        private readonly TcpClient phone = new TcpClient();
        private readonly TcpClient host;

        /// <summary>
        /// Port 0 lets the system pick a free port, and the listener stops after its single accept
        /// because only one connection is needed.
        /// </summary>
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
            // The cast wraps at 256, so the body repeats 0 to 255 across all 200000 bytes.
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
            // The header is a 4-byte length followed by a 4-byte type, and a length of -1 must
            // make the read throw IOException.
            var header = BitConverter.GetBytes(-1).Concat(BitConverter.GetBytes((int)PacketType.PacketMTU)).ToArray();
            host.GetStream().Write(header, 0, header.Length);
            Assert.Throws<IOException>(() => phone.GetStream().ReadPacket(2000));

            // Closing the host ends the stream, so the next read on the phone side must also fail.
            host.Close();
            Assert.Throws<IOException>(() => phone.GetStream().ReadPacket(2000));
        }

        [Fact]
        public void PhoneReadsTheAnswersOfItsClient()
        {
            // The client writes on the host socket, so its packets reach the phone stream in the
            // order they were sent.
            var client = new PhoneClient("Phone", host, null);

            client.RespondToPhoneRegistration(true);
            client.RespondToPhoneRegistration(false);
            client.SendMTU(1400);

            var stream = phone.GetStream();
            var accept = stream.ReadPacket(2000);
            Assert.Equal(PacketType.PacketRegistryConnectionAccept, accept.Type);
            // An accept carries only a header, with a zero-length body.
            Assert.Equal(0, accept.Length);
            Assert.Equal(PacketType.PacketRegistryConnectionDeny, stream.ReadPacket(2000).Type);
            var mtu = stream.ReadPacket(2000);
            Assert.Equal(PacketType.PacketMTU, mtu.Type);
            // The MTU body holds the value as a 4-byte integer.
            Assert.Equal(1400, BitConverter.ToInt32(mtu.Data, 0));
            // The client was built on the host socket, whose peer is on loopback, so that is the
            // address it must report.
            Assert.Equal(IPAddress.Loopback, client.Address);
        }

        [Fact]
        public void AdapterWithoutIPv4AddressHasNoListenAddress()
        {
            // With no unicast addresses there is nothing to listen on, so ListenAdress must stay
            // null.
            var adapter = new NetworkInterfaceControllerVM(null, new AdapterWithoutAddress());

            Assert.Null(adapter.ListenAdress);
        }

        /// <summary>
        /// A wireless adapter that has lost its network and with it its addresses.
        /// </summary>
        private class AdapterWithoutAddress : NetworkInterface
        {
            public override string Name => "Wi-Fi";
            public override string Description => "Wireless adapter";
            public override NetworkInterfaceType NetworkInterfaceType => NetworkInterfaceType.Wireless80211;
            public override IPInterfaceProperties GetIPProperties() => new NoAddresses();

            private class NoAddresses : IPInterfaceProperties
            {
                /// <summary>
                /// Only the unicast collection is non-null, and it is empty; every other collection
                /// returns null.
                /// </summary>
                public override UnicastIPAddressInformationCollection UnicastAddresses => new NoUnicastAddresses();
                public override MulticastIPAddressInformationCollection MulticastAddresses => null;
                public override IPAddressInformationCollection AnycastAddresses => null;
                public override IPAddressCollection DnsAddresses => null;
                public override GatewayIPAddressInformationCollection GatewayAddresses => null;
                public override IPAddressCollection DhcpServerAddresses => null;
                public override IPAddressCollection WinsServersAddresses => null;
                public override string DnsSuffix => "";
                public override bool IsDnsEnabled => false;
                public override bool IsDynamicDnsEnabled => false;
                public override IPv4InterfaceProperties GetIPv4Properties() => null;
                public override IPv6InterfaceProperties GetIPv6Properties() => null;
            }

            /// <summary>
            /// Adds nothing to the base collection, so it stays empty.
            /// </summary>
            private class NoUnicastAddresses : UnicastIPAddressInformationCollection
            {
            }
        }
    }
}
