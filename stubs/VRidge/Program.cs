// Stand-in for the VRidge streaming runtime (VRidge.exe), which the client starts to stream a game or SteamVR to the phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using NORRARO.WebAPI.Contracts.DTO.Responses.Premium;

namespace VRidge
{
    internal static class Program
    {
        /// <summary>
        /// Length of a session without a VRidge licence.
        /// </summary>
        private const int TrialMinutes = 5;

        /// <summary>
        /// The client reads this exit code as "trial session ended".
        /// </summary>
        private const int TrialEndedExitCode = -402;

        /// <summary>
        /// Written by the client's VridgeControlServer.KillVridge, relative to the client's folder.
        /// </summary>
        private const string ExitRequestFile = "Config/exitrequested.vdg";

        /// <summary>
        /// Reads the command line of StartupOptions.BuildCommandLine: pairs of "-option value".
        /// Probe and CleanupCaptureHook end at once; a stream runs until the client asks it to exit.
        /// </summary>
        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];

            var mode = (StartupOptions.StartupType)Enum.Parse(typeof(StartupOptions.StartupType), options["-mode"]);
            if (mode == StartupOptions.StartupType.Probe || mode == StartupOptions.StartupType.CleanupCaptureHook)
                return 0;

            Console.WriteLine($"Streaming {Option(options, "-app") ?? "SteamVR"} to the phone at {Option(options, "-phoneip")} (MTU {Option(options, "-mtu")}).");
            var licensed = IsLicensed(Option(options, "-services"));
            if (!licensed)
                Console.WriteLine($"No VRidge licence: this trial session ends in {TrialMinutes} minutes.");

            var trialEnd = DateTime.UtcNow.AddMinutes(TrialMinutes);
            while (!File.Exists(ExitRequestFile))
            {
                if (!licensed && DateTime.UtcNow > trialEnd)
                {
                    Console.WriteLine("Trial session ended.");
                    return TrialEndedExitCode;
                }
                Thread.Sleep(200);
            }
            File.Delete(ExitRequestFile);
            return 0;
        }

        private static string Option(Dictionary<string, string> options, string name)
        {
            return options.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>
        /// The premium file as the client keeps it: a SignedMessage as JSON, protected for this
        /// machine. Licensed only when the server's signature holds and VRidge is among the services.
        /// </summary>
        private static bool IsLicensed(string premiumFile)
        {
            try
            {
                var json = ProtectedData.Unprotect(File.ReadAllBytes(premiumFile), Consts.Entropy, DataProtectionScope.LocalMachine);
                var message = JsonConvert.DeserializeObject<SignedMessage>(Encoding.UTF8.GetString(json));
                return message.IsValid && message.Extract<PremiumServiceSetDTO>().PremiumServices.Any(s => s.Type == (int)PremiumServiceType.VRidge);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
