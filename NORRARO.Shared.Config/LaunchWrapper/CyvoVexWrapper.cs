/*
 * Builds a game Process from the wrapper config without starting it. The working directory is the
 * executable's folder, arguments are set only when the manifest's launch arguments are not blank,
 * and the caller attaches Exited before starting.
 */
using System.Diagnostics;
using System.IO;

namespace NORRARO.LaunchWrapper
{
    public class CyvoVexWrapper
    {
        private readonly CyvoVexWrapperConfig config;

        public CyvoVexWrapper(CyvoVexWrapperConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Prepares the game process; the caller subscribes to Exited and starts it.
        /// </summary>
        public Process Launch(string launchArgs)
        {
            var startInfo = new ProcessStartInfo(config.ExeToRun)
            {
                WorkingDirectory = Path.GetDirectoryName(config.ExeToRun)
            };
            if (!string.IsNullOrWhiteSpace(launchArgs))
                startInfo.Arguments = launchArgs;

            // Exited is raised only when EnableRaisingEvents is on.
            return new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
        }
    }
}
