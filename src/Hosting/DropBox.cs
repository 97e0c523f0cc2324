using SimFlightPath.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SimFlightPath.Hosting
{
    /// <summary>
    /// Signs in to the user's Dropbox, uploads flights into the app's folder and shares them, over
    /// Dropbox's HTTP API. The base addresses come from the settings, so they can point at the
    /// stand-in in stubs/DropBox.
    /// </summary>
    public class DropBox
    {
        // Sign-in returns to this loopback address, where GetAccessToken listens. The Dropbox app's
        // settings must list it as a redirect URI exactly as written here. localhost rather than
        // 127.0.0.1, because Windows lets a program without admin rights listen on localhost only.
        private const string RedirectUri = "http://localhost:52179/";

        private static readonly HttpClient httpClient = new();

        /// <summary>
        /// Signs in in the user's browser (OAuth 2 code flow with PKCE) and saves the access token
        /// in the settings.
        /// </summary>
        /// <exception cref="DropBoxException">No app key is set, the sign-in was refused or Dropbox can't be reached.</exception>
        public async Task<bool> GetAccessToken()
        {
            var settings = Settings.Default;
            if (string.IsNullOrEmpty(settings.DropBoxAppKey))
                throw new DropBoxException("No Dropbox app key is set. Register an app in the Dropbox App Console (App folder access, redirect URI " +
                    RedirectUri + ") and enter its app key as DropBoxAppKey in the settings.");

            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

            string code;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(RedirectUri);
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException x)
                {
                    throw new DropBoxException($"Can't listen on {RedirectUri} for the Dropbox sign-in: {x.Message}");
                }

                var authorizeUri = $"{settings.DropBoxAuthorizeAddress.TrimEnd('/')}/oauth2/authorize?client_id={Uri.EscapeDataString(settings.DropBoxAppKey)}" +
                    $"&response_type=code&code_challenge={challenge}&code_challenge_method=S256&redirect_uri={Uri.EscapeDataString(RedirectUri)}";
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = authorizeUri, UseShellExecute = true });
                }
                catch (Win32Exception x)
                {
                    throw new DropBoxException("Can't open the browser for the Dropbox sign-in: " + x.Message);
                }

                HttpListenerContext context;
                try
                {
                    // A browser closed without answering sends nothing, so give up after a while.
                    context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(5));
                }
                catch (TimeoutException)
                {
                    throw new DropBoxException("The Dropbox sign-in did not finish within 5 minutes.");
                }

                code = context.Request.QueryString["code"];
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.Close(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(code)
                    ? "<html><body>The Dropbox sign-in failed. You can close this page.</body></html>"
                    : "<html><body>SimFlightPath is signed in to Dropbox. You can close this page.</body></html>"), true);

                if (string.IsNullOrEmpty(code))
                    throw new DropBoxException("The Dropbox sign-in was refused: " +
                        (context.Request.QueryString["error_description"] ?? context.Request.QueryString["error"]));
            }

            var token = await SendAsync(new HttpRequestMessage(HttpMethod.Post, settings.DropBoxApiAddress.TrimEnd('/') + "/oauth2/token")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["code"] = code,
                    ["grant_type"] = "authorization_code",
                    ["code_verifier"] = verifier,
                    ["client_id"] = settings.DropBoxAppKey,
                    ["redirect_uri"] = RedirectUri
                })
            });
            settings.DropBoxAccessToken = token.GetProperty("access_token").GetString();
            settings.Save();
            return true;
        }

        /// <summary>
        /// Uploads <paramref name="fileName"/> to the app's folder, overwriting a file of the same
        /// name, and shares it. Signs in first when there is no access token.
        /// </summary>
        /// <returns>The link that downloads the file itself (dl=1).</returns>
        /// <exception cref="DropBoxException">Sign-in, upload or sharing failed; a refused token is cleared.</exception>
        public async Task<string> ShareFlight(string fileName)
        {
            var settings = Settings.Default;
            if (string.IsNullOrEmpty(settings.DropBoxAccessToken) && !await GetAccessToken())
                return null;

            var path = "/" + Path.GetFileName(fileName);
            var authorization = new AuthenticationHeaderValue("Bearer", settings.DropBoxAccessToken);

            var upload = new HttpRequestMessage(HttpMethod.Post, settings.DropBoxContentAddress.TrimEnd('/') + "/2/files/upload")
            {
                Content = new ByteArrayContent(await File.ReadAllBytesAsync(fileName))
            };
            upload.Headers.Authorization = authorization;
            // The default encoder writes non-ASCII characters as \uXXXX, as the header needs.
            upload.Headers.Add("Dropbox-API-Arg", JsonSerializer.Serialize(new { path, mode = "overwrite" }));
            upload.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            await SendAsync(upload);

            var share = new HttpRequestMessage(HttpMethod.Post, settings.DropBoxApiAddress.TrimEnd('/') + "/2/sharing/create_shared_link_with_settings")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { path }), Encoding.UTF8, "application/json")
            };
            share.Headers.Authorization = authorization;
            var link = await SendAsync(share, "shared_link_already_exists");

            // Either a new link, or the 409 error that holds the file's existing link
            if (!link.TryGetProperty("url", out var url)
                && !(link.TryGetProperty("error", out var error)
                    && error.TryGetProperty("shared_link_already_exists", out var existing)
                    && existing.TryGetProperty("metadata", out var metadata)
                    && metadata.TryGetProperty("url", out url)))
                throw new DropBoxException("Dropbox says the file has a share link already, but not which one.");

            return Regex.Replace(url.GetString(), "([?&])dl=0(?=&|$)", "$1dl=1");
        }

        /// <summary>
        /// Sends <paramref name="request"/> and returns the JSON answered. A 409 whose error_summary
        /// starts with <paramref name="acceptedError"/> is returned too; any other failure throws, and
        /// a 401 clears the access token so that the next share signs in again.
        /// </summary>
        private static async Task<JsonElement> SendAsync(HttpRequestMessage request, string acceptedError = null)
        {
            HttpStatusCode status;
            string reason, body;
            try
            {
                using (request)
                using (var response = await httpClient.SendAsync(request))
                {
                    status = response.StatusCode;
                    reason = response.ReasonPhrase;
                    body = await response.Content.ReadAsStringAsync();
                }
            }
            catch (HttpRequestException x)
            {
                throw new DropBoxException("Can't reach Dropbox: " + x.Message);
            }
            catch (TaskCanceledException)
            {
                throw new DropBoxException("Dropbox did not answer in time.");
            }

            JsonElement json = default;
            try
            {
                json = JsonSerializer.Deserialize<JsonElement>(body);
            }
            catch (JsonException)
            {
                // Dropbox answers a malformed call with plain text
            }
            if ((int)status is >= 200 and < 300)
                return json;

            // API calls describe errors in error_summary, the token call in error_description and error
            var summary = json.ValueKind == JsonValueKind.Object
                && (json.TryGetProperty("error_summary", out var text) || json.TryGetProperty("error_description", out text) || json.TryGetProperty("error", out text))
                ? text.ToString() : body;

            if (status == HttpStatusCode.Conflict && acceptedError != null && summary.StartsWith(acceptedError))
                return json;

            if (status == HttpStatusCode.Unauthorized)
            {
                Settings.Default.DropBoxAccessToken = string.Empty;
                Settings.Default.Save();
                throw new DropBoxException($"Dropbox refused the access token ({summary}). Share again to sign in again.");
            }

            throw new DropBoxException($"Dropbox error {(int)status} {reason}: {summary}");
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
