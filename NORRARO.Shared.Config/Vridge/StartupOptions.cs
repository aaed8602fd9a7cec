/*
 * Assembles the VRidge.exe argument string: the mode always comes first, then each given switch in
 * a fixed order, joined by single spaces.
 */
using System.Collections.Generic;

namespace NORRARO.Shared.Config.Vridge
{
    /// <summary>
    /// Builds the command lines VRidge.exe is started with.
    /// </summary>
    public static class StartupOptions
    {
        public enum StartupType
        {
            StartCaptureHook,
            Probe,
            CleanupCaptureHook,
            SteamVR
        }

        /// <summary>
        /// Only the options given are written; an mtuValue of 0 means none.
        /// </summary>
        public static string BuildCommandLine(StartupType type, string premiumFilePath = null, string userName = null,
            string applicationToLaunch = null, int mtuValue = 0, string localIp = null, string phoneIp = null)
        {
            // The mode is written by its enum name, so renaming a StartupType member changes the
            // command line.
            var args = new List<string> { "-mode " + type };

            if (premiumFilePath != null)
                args.Add("-services " + Quote(premiumFilePath));
            if (userName != null)
                args.Add("-user " + Quote(userName));
            if (applicationToLaunch != null)
                args.Add("-app " + Quote(applicationToLaunch));
            // An MTU of zero or below adds no switch.
            if (mtuValue > 0)
                args.Add("-mtu " + mtuValue);
            // IP addresses are written unquoted, unlike the path and names above.
            if (localIp != null)
                args.Add("-localip " + localIp);
            if (phoneIp != null)
                args.Add("-phoneip " + phoneIp);

            // For example, Probe with userName "A B" and mtuValue 1400 gives -mode Probe -user "A
            // B" -mtu 1400.
            return string.Join(" ", args);
        }

        /// <summary>
        /// Keeps a value holding spaces as one argument; the text inside is left as it is.
        /// </summary>
        static string Quote(string value)
        {
            return "\"" + value + "\"";
        }
    }
}
