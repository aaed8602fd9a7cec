using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using NORRARO.WebAPI.Contracts.DTO;
using NORRAROClient.Helpers;
using NORRAROClient.Validation;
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
        public void MoveDirectoryMergesIntoTheInstalledGame()
        {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var temp = Path.Combine(root, "Cache", "Game");
            var content = Path.Combine(root, "Content", "Game");
            Directory.CreateDirectory(Path.Combine(temp, "data"));
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(temp, "data", "level.pak"), "new");
            File.WriteAllText(Path.Combine(temp, "game.exe"), "new exe");
            File.WriteAllText(Path.Combine(content, "game.exe"), "old exe");
            File.WriteAllText(Path.Combine(content, "unchanged.dll"), "kept");

            DirectoryHelper.MoveDirectory(temp, content);

            Assert.Equal("new exe", File.ReadAllText(Path.Combine(content, "game.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(content, "data", "level.pak")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(content, "unchanged.dll")));
            Assert.False(Directory.Exists(temp));
            Directory.Delete(root, true);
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

        [Fact]
        public void FirstLaunchIsTrueOnlyUntilTheUserConfigIsSaved()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            LoggedUserHelper.Instance.LoadUserConfig(dir);
            Assert.True(LoggedUserHelper.Instance.UserConfig.IsFirstLaunch);

            LoggedUserHelper.Instance.UserConfig.IsFirstLaunch = false;
            LoggedUserHelper.Instance.SaveUserConfig(dir);
            LoggedUserHelper.Instance.LoadUserConfig(dir);

            Assert.False(LoggedUserHelper.Instance.UserConfig.IsFirstLaunch);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ValidationMessagesComeFromTheClientResources()
        {
            var ex = Assert.Throws<ValidationException>(() => NullOrEmptyValidator.Validate(""));
            Assert.Equal("Please fill in all fields.", ex.Message);
        }
    }
}
