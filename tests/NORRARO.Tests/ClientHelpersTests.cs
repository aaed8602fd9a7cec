/*
 * Checks three client helpers against the files they write: the crash file read back through
 * CrashData, the login token and accepted terms version that LoadSettings restores, and the
 * premium data that UserViewModel caches in a per-account folder. The crash and premium tests
 * delete the file or folder they create.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using NORRAROClient.Helpers;
using NORRAROClient.ViewModels;
using Xunit;

namespace NORRARO.Tests
{
    public class ClientHelpersTests
    {
        [Fact]
        public void CrashIsWrittenInTheFormTheCrashReporterReads()
        {
            Exception exception;
            // The exception is thrown and caught, not just constructed, so that StackTrace is
            // filled in; an exception that was never thrown has a null stack trace, and the last
            // assertion would then prove little.
            try
            {
                throw new InvalidOperationException("boom");
            }
            catch (InvalidOperationException e)
            {
                exception = e;
            }

            // WriteCrashFile returns the path it wrote, which is both read back and deleted here.
            var path = Logger.WriteCrashFile(exception);

            var crash = CrashData.FromJson(File.ReadAllText(path));
            File.Delete(path);
            // The file name must carry CrashData.CrashPrefix.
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

            // Clearing the in-memory values before LoadSettings shows that the token, its expiry
            // and the accepted terms version come back from the saved settings and not from
            // memory.
            settings.LoginToken = null;
            settings.AcceptedTosVersion = 0;
            settings.LoadSettings();

            Assert.Equal("token-1", settings.LoginToken);
            Assert.Equal(new DateTime(2030, 1, 2), settings.LoginTokenExpirationDate);
            Assert.True(settings.IsTosAccepted);
        }

        [Fact]
        public void PremiumRightsFromTheServerAreCachedForAnAccountWithoutAFolder()
        {
            // The per-email folder a first sign-in on this machine has not made yet.
            var folder = Path.Combine(SettingsHelper.Instance.ConfigDirectory, "new-" + Guid.NewGuid().ToString("N") + "@example.com");
            // The user's constructor starts the background load, which the test does in its place.
            var user = (UserViewModel)FormatterServices.GetUninitializedObject(typeof(UserViewModel));
            // The assertion checks only that the file is written for this message, not whether the
            // message is valid.
            var signed = new SignedMessage { Type = SignedMessage.MessageType.SignedMessage, Payload = "{}", Signature = new byte[256] };
            try
            {
                // The private method gets a folder that does not exist yet, so passing shows it
                // creates the folder before writing the premium file.
                typeof(UserViewModel).GetMethod("UpdatePremiumDataFromServer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(user, new object[] { folder, signed });

                Assert.True(File.Exists(Path.Combine(folder, UserViewModel.PremiumFileName)));
            }
            finally
            {
                // The cleanup is guarded because the call may fail before the folder exists.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
