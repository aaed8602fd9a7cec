/*
 * Runs the web API server in-process on a system-chosen port and drives it through APIClient. Each
 * test gets a fresh server loaded from the default data file, started in the constructor and
 * disposed afterwards.
 */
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
            // These are the credentials of the account the default data file is expected to hold.
            return client.Login("player@example.com", "player-password");
        }

        [Fact]
        public async Task LoginGivesRefreshTokenAndUserInfoAndTheSavedTokenLogsInAgain()
        {
            var refreshed = 0;
            // Counts TokenRefreshed events so the test can check that one login fires the event
            // exactly once.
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
            // The second login already exchanged the saved token, so using it again must fail as
            // invalid credentials.
            var reused = await Assert.ThrowsAsync<APIClientException>(() => new APIClient(server.Address).Login(saved));
            Assert.Equal(APIErrors.InvalidCredentials, reused.Error);
        }

        [Fact]
        public async Task UnreachableServerGivesNoConnection()
        {
            // Binding port 0 and stopping at once gives a port with nothing listening, so the
            // login cannot connect.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var e = await Assert.ThrowsAsync<APIClientException>(() => new APIClient("http://127.0.0.1:" + port).Login("player@example.com", "player-password"));
            Assert.Equal(APIErrors.NoConnection, e.Error);
        }
    }
}
