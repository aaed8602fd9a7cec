using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge;
using NORRARO.Vridge.Transmission.Packets.Payloads;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using NORRARO.WebAPI.Contracts.DTO.Responses.Premium;
using NORRAROClient.Helpers;
using NORRAROClient.ViewModels;
using NORRAROClient.Vridge;
using NORRAROClient.VRModeCommunication;
using Xunit;

namespace NORRARO.Tests
{
    /// <summary>
    /// The client's VR parts against the stand-ins of the programs it starts or talks to. The
    /// client's own starting code names WPF types, so each test follows it step by step. Run with
    /// the server stand-in, which serves the store data, and apart from the VR channel's other test.
    /// </summary>
    [Collection("Client server")]
    public class VRProgramsTests
    {
        [Fact]
        public void VRModeAnswersTheVRClientUntilTheChannelStops()
        {
            var manager = VRCommunicationManager.Instance;
            // As MainWindowViewModel.VRMode: the channel, then the app from the client's folder.
            manager.Start();
            // Under Mono the handler's first run fails on the WPF types it names; a first client takes that.
            using (var first = new TcpClient("127.0.0.1", Endpoints.VRClientServerPort))
                new StreamWriter(first.GetStream()) { AutoFlush = true }.WriteLine("{}");
            var vrClient = Start(Environment.CurrentDirectory + "/VRClient/VRClient.exe", "");
            try
            {
                VRCMessage message;
                do
                    message = VRCMessage.Deserialize(ReadLine(vrClient));
                while (message.Type != MessageType.StoreDTO);
                Assert.Contains("VR games", message.Body);

                manager.Stop();
                Assert.True(vrClient.WaitForExit(10000));
            }
            finally
            {
                manager.Stop();
                End(vrClient);
            }
        }

        [Fact]
        public void VridgeStreamsAsATrialUntilTheClientEndsIt()
        {
            const string user = "player@example.com";
            var premiumFile = Path.Combine(SettingsHelper.Instance.ConfigDirectory, user, UserViewModel.PremiumFileName);
            // The premium file as the client keeps it, naming VRidge under a signature no key here makes.
            var services = new PremiumServiceSetDTO { PremiumServices = { new PremiumServiceDTO { Type = (int)PremiumServiceType.VRidge } } };
            var signed = new SignedMessage { Type = SignedMessage.MessageType.SignedMessage, Payload = JsonConvert.SerializeObject(services), Signature = new byte[256] };
            Directory.CreateDirectory(Path.GetDirectoryName(premiumFile));
            File.WriteAllBytes(premiumFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(signed)), Consts.Entropy, DataProtectionScope.LocalMachine));

            // As VridgeControlServer.StartGameWithVridge: the probe, then the stream until KillVridge.
            var probe = Process.Start("VRidge.exe", StartupOptions.BuildCommandLine(StartupOptions.StartupType.Probe, premiumFile, user, "game.exe"));
            Assert.True(probe.WaitForExit(10000) && probe.ExitCode == 0);
            var vridge = Start("VRidge.exe", StartupOptions.BuildCommandLine(StartupOptions.StartupType.StartCaptureHook, premiumFile, user, "game.exe", 1400, "127.0.0.1", "127.0.0.1"));
            try
            {
                Assert.Contains("game.exe", ReadLine(vridge));
                Assert.Contains("trial", ReadLine(vridge));

                VridgeControlServer.KillVridge();
                Assert.True(vridge.WaitForExit(10000));
                Assert.Equal(0, vridge.ExitCode);
            }
            finally
            {
                End(vridge);
                File.Delete(premiumFile);
            }
        }

        [Fact]
        public void PhoneIsAcceptedAndDroppedWhenItExits()
        {
            // As VridgeControlServer.SetConnection for the loopback adapter.
            var listener = new TcpListener(IPAddress.Loopback, Endpoints.CyvovexClientServerPort);
            listener.Start();
            var phone = Start("Phone.exe", "\"Test phone\"");
            try
            {
                // The client's hello, sent to the loopback address instead of broadcast, until the phone connects.
                using (var hello = new UdpClient())
                {
                    var data = Encoding.ASCII.GetBytes(Settings.CyvovexClientBroadcasstHelloMessage);
                    for (var i = 0; i < 100 && !listener.Pending(); i++)
                    {
                        hello.Send(data, data.Length, "127.0.0.1", Endpoints.CyvovexClientBroadcastPort);
                        Thread.Sleep(200);
                    }
                }
                Assert.True(listener.Pending());

                // As WaitingForClient and ReceivePhoneRegistration, then RespondToPhoneRegistration(true).
                var socket = listener.AcceptTcpClient();
                var registration = new PhoneRegInfo(socket.GetStream().ReadPacket(5000));
                Assert.Equal("Test phone", registration.PhoneName);
                Assert.True(registration.ProtocolVersion >= VridgeControlServer.RequiredProtocolVersion);
                // A constructed server starts threads that show WPF message boxes, so the phone gets a bare one.
                var server = (VridgeControlServer)FormatterServices.GetUninitializedObject(typeof(VridgeControlServer));
                GC.SuppressFinalize(server);
                var phoneClient = new PhoneClient(registration.PhoneName, socket, server);
                var dropped = new ManualResetEventSlim();
                phoneClient.RespondToPhoneRegistration(true);
                phoneClient.StartControlChannel(dropped.Set);
                phoneClient.SendMTU(1400);
                Assert.Contains("Accepted", ReadLine(phone));

                phone.Kill();
                phone.WaitForExit();
                Assert.True(dropped.Wait(20000));
            }
            finally
            {
                listener.Stop();
                End(phone);
            }
        }

        private static Process Start(string fileName, string arguments)
        {
            return Process.Start(new ProcessStartInfo(Path.GetFullPath(fileName), arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        /// <summary>
        /// The next line the program prints; null when none comes within 20 seconds.
        /// </summary>
        private static string ReadLine(Process process)
        {
            var line = process.StandardOutput.ReadLineAsync();
            return line.Wait(20000) ? line.Result : null;
        }

        private static void End(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }
}
