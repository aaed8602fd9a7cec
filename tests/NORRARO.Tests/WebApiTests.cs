using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using NORRARO.WebAPI.Proxy;
using NORRARO.WebAPI.Proxy.Exceptions;
using NORRARO.WebAPI.Server;
using Xunit;

namespace NORRARO.Tests
{
    public class WebApiTests : IDisposable
    {
        private readonly ApiServer server = new ApiServer(ApiServer.DefaultDataFile, 0);
        private readonly APIClient client;

        public WebApiTests()
        {
            server.Start();
            client = new APIClient(server.Address);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private Task LoginPlayer()
        {
            return client.Login("player@example.com", "player-password");
        }

        [Fact]
        public async Task LoginGivesRefreshTokenAndUserInfoAndTheSavedTokenLogsInAgain()
        {
            var refreshed = 0;
            client.TokenRefreshed += (s, e) => refreshed++;
            await LoginPlayer();
            Assert.True(client.RefreshToken.IsValid());
            Assert.Equal(1, refreshed);
            Assert.Equal("Player", (await client.Secure.GetMyUserInfo()).DisplayName);

            // Remember me: a new client logs in with the saved token and gets a new one.
            var saved = client.RefreshToken.Token;
            var next = new APIClient(server.Address);
            await next.Login(saved);
            Assert.NotEqual(saved, next.RefreshToken.Token);
            Assert.Equal("player@example.com", (await next.Secure.GetMyUserInfo()).Email);
            var reused = await Assert.ThrowsAsync<APIClientException>(() => new APIClient(server.Address).Login(saved));
            Assert.Equal(APIErrors.InvalidCredentials, reused.Error);
        }

        [Fact]
        public async Task WrongPasswordGivesInvalidCredentials()
        {
            var e = await Assert.ThrowsAsync<APIClientException>(() => client.Login("player@example.com", "wrong"));
            Assert.Equal(APIErrors.InvalidCredentials, e.Error);
            Assert.False(client.RefreshToken.IsValid());
        }

        [Fact]
        public async Task LibraryListsTheAccountsGamesOnly()
        {
            await LoginPlayer();
            var games = await client.Secure.GetMyGames();
            Assert.Equal(new[] { 1, 2 }, games.LibraryGameHeaderList.Select(g => g.Id));

            var e = await Assert.ThrowsAsync<APIClientException>(() => client.Secure.GetLibraryGameDetails(3));
            Assert.Equal(APIErrors.LibraryGameNotFound, e.Error);
        }

        [Fact]
        public async Task ManifestIsTheAskedVersionOrThePublicOneForNull()
        {
            await LoginPlayer();
            var old = JsonConvert.DeserializeObject<GameManifestDTO>(await client.Secure.GetManifestStringForGame(1, "1.0"));
            var current = JsonConvert.DeserializeObject<GameManifestDTO>(await client.Secure.GetManifestStringForGame(1, null));

            Assert.Contains(old.FilesList, f => f.FilePath == "readme.txt");
            Assert.DoesNotContain(current.FilesList, f => f.FilePath == "readme.txt");
            Assert.Equal("-windowed", current.LaunchArgs);

            // Sizes and MD5 come from the served file; a zipped one states its unpacked size.
            var exe = current.FilesList.Single(f => f.FilePath == "SampleGame.exe");
            var content = new WebClient().DownloadData(exe.DownloadURL);
            Assert.Equal(exe.BytesToDownload, content.Length);
            Assert.Equal(exe.CheckSum, MD5.Create().ComputeHash(content));
            var level = current.FilesList.Single(f => f.IsZipped);
            Assert.True(level.UncompressedBytes > 1024 && level.BytesToDownload < level.UncompressedBytes);
        }

        [Fact]
        public async Task WriteGrantIsGivenForAnEditableVersionSetOnly()
        {
            await LoginPlayer();
            var grant = await client.Publisher.GetWriteAccessForGameVersionSetId(12);
            Assert.Equal(1, grant.Game.Id);
            Assert.Equal("1.2", grant.VersionName);

            var container = await client.Publisher.GetWriteAccessForGameVersionSet(1, "1.2");
            Assert.StartsWith("http://127.0.0.1:10000/devstoreaccount1/game-1?", container);
            Assert.Contains("sig=", container);

            var e = await Assert.ThrowsAsync<APIClientException>(() => client.Publisher.GetWriteAccessForGameVersionSet(1, "1.1"));
            Assert.Equal(APIErrors.VersionSetNotEditable, e.Error);
        }

        [Fact]
        public async Task PremiumServicesComeBackUnpaid()
        {
            await LoginPlayer();
            var message = await client.Secure.GetMyPremiumServices("machine");
            Assert.NotEqual(SignedMessage.MessageType.SignedMessage, message.Type);
            Assert.False(message.IsValid);
        }

        [Fact]
        public async Task UnreachableServerGivesNoConnection()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var e = await Assert.ThrowsAsync<APIClientException>(() => new APIClient("http://127.0.0.1:" + port).Login("player@example.com", "player-password"));
            Assert.Equal(APIErrors.NoConnection, e.Error);
        }
    }
}
