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
        public void CrashIsWrittenInTheFormTheCrashReporterReads()
        {
            Exception exception;
            try
            {
                throw new InvalidOperationException("boom");
            }
            catch (InvalidOperationException e)
            {
                exception = e;
            }

            var path = Logger.WriteCrashFile(exception);

            var crash = CrashData.FromJson(File.ReadAllText(path));
            File.Delete(path);
            Assert.Contains(CrashData.CrashPrefix, Path.GetFileName(path));
            Assert.Equal("boom", crash.ExceptionMessage);
            Assert.Equal(exception.StackTrace, crash.StackTrace);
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
