using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NORRARO.Shared.Config;
using NORRAROClient.VRModeCommunication;
using Xunit;

namespace NORRARO.Tests
{
    public class VRChannelTests
    {
        [Fact]
        public void ConnectedVRClientIsServedUntilItLeaves()
        {
            var manager = VRCommunicationManager.Instance;
            manager.Start();
            try
            {
                // The test connects as VRClient.exe does once the client has started it.
                using (var vrClient = new TcpClient("127.0.0.1", Endpoints.VRClientServerPort) { ReceiveTimeout = 5000 })
                {
                    Assert.True(WaitFor(() => manager.HasClient));

                    manager.PauseVRClient();

                    var message = VRCMessage.Deserialize(new StreamReader(vrClient.GetStream()).ReadLine());
                    Assert.Equal(MessageType.PauseVRMode, message.Type);
                }
                Assert.True(WaitFor(() => !manager.HasClient));
            }
            finally
            {
                manager.Stop();
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 250 && !condition(); i++)
                Thread.Sleep(20);
            return condition();
        }
    }
}
