/*
 * Runs the DropBox sharing client against the local stub server. Each test gets a server on a free
 * loopback port, all Dropbox addresses pointed at it, and a fresh access token obtained by signing
 * in with PKCE as a browser would. The five settings are saved before and restored after each
 * test. The tests cover a first and a repeated share, a token the server refuses, and sharing with
 * neither token nor app key.
 */
using DropBoxStub;
using SimFlightPath.Hosting;
using SimFlightPath.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace SimFlightPath.Tests
{
    /// <summary>
    /// DropBox against the stand-in in stubs/DropBox, started on a free loopback port.
    /// </summary>
    public class DropBoxTests : IAsyncLifetime
    {
        private readonly DropBoxServer server = new();
        /// <summary>
        /// Redirects are not followed so the authorize call's 302 can be read. Its Location header
        /// carries the code, and the redirect address is never contacted.
        /// </summary>
        private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });
        private readonly string fileName = Path.Combine(Path.GetTempPath(), $"DropBoxTests-{Guid.NewGuid():N}.kmz");
        /// <summary>
        /// These are read when the instance is built, before InitializeAsync overwrites them. xUnit
        /// builds one instance per test, so every test saves and restores its own copy.
        /// </summary>
        private readonly string[] savedSettings =
        {
            Settings.Default.DropBoxAccessToken, Settings.Default.DropBoxAppKey, Settings.Default.DropBoxAuthorizeAddress,
            Settings.Default.DropBoxApiAddress, Settings.Default.DropBoxContentAddress
        };

        public async Task InitializeAsync()
        {
            // Port 0 makes the system pick a free loopback port, which is read and released so the
            // stub can listen on it.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            var port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            server.Start(port);

            var address = $"http://127.0.0.1:{port}";
            // One address serves all three roles because the stub answers the authorize, API and
            // upload routes alike.
            Settings.Default.DropBoxAuthorizeAddress = Settings.Default.DropBoxApiAddress = Settings.Default.DropBoxContentAddress = address;

            // Sign in through the stand-in's authorize and token calls, acting as the browser
            const string verifier = "test-verifier-0123456789-0123456789-0123456789";
            // This builds the challenge the same way the stub checks it: unpadded base64url of the
            // verifier's SHA-256. The token call below then passes that check.
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var redirect = "http://localhost:1/";
            var authorize = await http.GetAsync($"{address}/oauth2/authorize?client_id=test&response_type=code&code_challenge={challenge}" +
                $"&code_challenge_method=S256&redirect_uri={Uri.EscapeDataString(redirect)}");
            // client_id and redirect_uri must repeat the values given to authorize, or the stub
            // answers invalid_grant. The code is consumed by this exchange.
            var token = await http.PostAsync(address + "/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = HttpUtility.ParseQueryString(authorize.Headers.Location.Query)["code"],
                ["grant_type"] = "authorization_code",
                ["code_verifier"] = verifier,
                ["client_id"] = "test",
                ["redirect_uri"] = redirect
            }));
            Settings.Default.DropBoxAccessToken = JsonDocument.Parse(await token.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString();
        }

        public Task DisposeAsync()
        {
            server.Stop();
            File.Delete(fileName);
            Settings.Default.DropBoxAccessToken = savedSettings[0];
            Settings.Default.DropBoxAppKey = savedSettings[1];
            Settings.Default.DropBoxAuthorizeAddress = savedSettings[2];
            Settings.Default.DropBoxApiAddress = savedSettings[3];
            Settings.Default.DropBoxContentAddress = savedSettings[4];
            return Task.CompletedTask;
        }

        [Fact]
        public async Task ShareFlight_ReturnsDownloadLink_AndSameLinkWhenSharedAgain()
        {
            File.WriteAllBytes(fileName, new byte[] { 1, 2, 3 });
            // The stub returns the file's bytes only for dl=1 and a preview page otherwise.
            // Matching bytes therefore show that the returned link downloads directly, rather than
            // being the dl=0 link the stub creates.
            var link = await new DropBox().ShareFlight(fileName);
            Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync(link));

            // Sharing again overwrites the file and answers the link Dropbox has already
            File.WriteAllBytes(fileName, new byte[] { 4, 5 });
            // Without overwrite mode the stub would refuse the second upload with a conflict. It
            // also answers shared_link_already_exists, so an equal link shows DropBox takes the
            // existing one from that error.
            Assert.Equal(link, await new DropBox().ShareFlight(fileName));
            Assert.Equal(new byte[] { 4, 5 }, await http.GetByteArrayAsync(link));
        }

        [Fact]
        public async Task ShareFlight_RefusedToken_ThrowsAndClearsToken()
        {
            File.WriteAllBytes(fileName, new byte[] { 1 });
            // This token was never issued, so the stub answers the upload with 401
            // invalid_access_token.
            Settings.Default.DropBoxAccessToken = "not-issued";

            await Assert.ThrowsAsync<DropBoxException>(() => new DropBox().ShareFlight(fileName));
            // IsNullOrEmpty accepts both ways of clearing the token.
            Assert.True(string.IsNullOrEmpty(Settings.Default.DropBoxAccessToken));
        }

        [Fact]
        public async Task ShareFlight_NoTokenAndNoAppKey_ThrowsDropBoxException()
        {
            File.WriteAllBytes(fileName, new byte[] { 1 });
            // With neither a token nor an app key there is nothing to sign in with. The failure
            // must say so by mentioning the app key.
            Settings.Default.DropBoxAccessToken = "";
            Settings.Default.DropBoxAppKey = "";

            var x = await Assert.ThrowsAsync<DropBoxException>(() => new DropBox().ShareFlight(fileName));
            Assert.Contains("app key", x.Message);
        }
    }
}
