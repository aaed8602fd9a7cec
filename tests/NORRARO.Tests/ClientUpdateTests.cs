/*
 * Checks that choosing the beta update channel writes updater.cfg in the config directory with the
 * manifest address on the shared test server, and that LoadConfig reads the same channel and
 * address back.
 */
using System.IO;
using Newtonsoft.Json;
using NORRARO.Shared.Config.Updater;
using NORRAROClient.Helpers;
using NORRAROClient.ViewModels.ViewVM;
using Xunit;

namespace NORRARO.Tests
{
    [Collection("Client server")]
    public class ClientUpdateTests
    {
        private readonly ClientServerFixture fixture;

        public ClientUpdateTests(ClientServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void BetaChannelIsSavedWithItsManifestAddress()
        {
            ClientUpdateHepler.Instance.SaveVmToConfig(new UpdaterSettingsVM { IsBetaSelected = true });

            // The file is read as raw JSON, so the saved content is checked apart from LoadConfig.
            var saved = JsonConvert.DeserializeObject<UpdaterConfig>(File.ReadAllText(Path.Combine(SettingsHelper.Instance.ConfigDirectory, "updater.cfg")));
            Assert.Equal(UpdaterConfig.BetaChannelName, saved.Channel);
            Assert.Equal(fixture.Server.Address + "files/updates/feed.xml", saved.LastManifestURL);
            var loaded = ClientUpdateHepler.Instance.LoadConfig();
            Assert.Equal(UpdaterConfig.BetaChannelName, loaded.Channel);
            Assert.Equal(saved.LastManifestURL, loaded.LastManifestURL);
        }
    }
}
