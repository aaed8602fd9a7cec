using System;
using System.IO;
using NORRARO.WebAPI.Contracts.DTO;
using NORRAROClient.Helpers;
using Xunit;

namespace NORRARO.Tests
{
    public class ClientHelpersTests
    {
        [Fact]
        public void CrashWritesAFileTheCrashReporterReads()
        {
            var before = Directory.Exists(Logger.CrashesDirectory) ? Directory.GetFiles(Logger.CrashesDirectory, "*.txt") : new string[0];

            Logger.Crash(new InvalidOperationException("boom"));

            var written = Array.FindAll(Directory.GetFiles(Logger.CrashesDirectory, "*.txt"), f => Array.IndexOf(before, f) < 0);
            Assert.Single(written);
            Assert.Contains(CrashData.CrashPrefix, Path.GetFileName(written[0]));
            var crash = CrashData.FromJson(File.ReadAllText(written[0]));
            File.Delete(written[0]);
            Assert.Equal("boom", crash.ExceptionMessage);
            Assert.NotNull(crash.StackTrace);
            Assert.NotNull(crash.GPUData);
        }

        [Fact]
        public void RememberedTokenAndAcceptedTosSurviveARestart()
        {
            var settings = SettingsHelper.Instance;
            settings.LoginToken = "token-1";
            settings.LoginTokenExpirationDate = new DateTime(2030, 1, 2);
            settings.AcceptCurrentTos();

            settings.LoginToken = null;
            settings.AcceptedTosVersion = 0;
            settings.LoadSettings();

            Assert.Equal("token-1", settings.LoginToken);
            Assert.Equal(new DateTime(2030, 1, 2), settings.LoginTokenExpirationDate);
            Assert.True(settings.IsTosAccepted);
        }
    }
}
