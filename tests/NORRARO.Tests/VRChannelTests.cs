using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NORRARO.ClientCommunication;
using NORRARO.Shared.Config;
using NORRAROClient.VRModeCommunication;
using Xunit;
using MessageType = NORRAROClient.VRModeCommunication.MessageType;

namespace NORRARO.Tests
{
    // Apart from the interprocess test, whose receiver would also get the messages raised here.
    [Collection("Interprocess communication")]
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

        [Fact]
        public void FreeGameClaimThatCannotReachTheServerIsReportedAsFailed()
        {
            var manager = VRCommunicationManager.Instance;
            var failed = new ManualResetEventSlim();
            OnMessageReceived handler = (s, e) =>
            {
                if (e.Message.Type == NORRARO.ClientCommunication.MessageType.RunGameFailed && e.Message.Parameter == 7)
                    failed.Set();
            };
            InterprocessCommunicationHelper.Instance.MessageReceived += handler;
            manager.Start();
            try
            {
                // No server listens at the client's address here, so the claim fails on the network.
                using (var vrClient = new TcpClient("127.0.0.1", Endpoints.VRClientServerPort))
                {
                    var writer = new StreamWriter(vrClient.GetStream()) { AutoFlush = true };
                    // Under Mono the handler's first run fails on the WPF types it names; an empty message takes that.
                    writer.WriteLine("{}");
                    writer.WriteLine(new VRCMessage(MessageType.AddFreeGame, "7").Serialize());

                    Assert.True(failed.Wait(10000));
                }
            }
            finally
            {
                manager.Stop();
                InterprocessCommunicationHelper.Instance.MessageReceived -= handler;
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
