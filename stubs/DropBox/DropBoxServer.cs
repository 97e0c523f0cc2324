// Stand-in for the Dropbox service that SimFlightPath.Hosting.DropBox talks to: the sign-in page
// (www.dropbox.com), the API (api.dropboxapi.com) and the upload endpoint (content.dropboxapi.com),
// for tries and tests on this machine. It keeps everything in memory, approves every sign-in at
// once and serves shared files itself under /s/.
// Run: dotnet run --project stubs/DropBox -- PORT, then point the settings at http://127.0.0.1:PORT
// (see README.md beside this file).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace DropBoxStub
{
    public class DropBoxServer
    {
        private readonly HttpListener listener = new();
        private readonly ConcurrentDictionary<string, (string Challenge, string ClientId, string RedirectUri)> codes = new();
        private readonly ConcurrentDictionary<string, bool> tokens = new();
        private readonly ConcurrentDictionary<string, byte[]> files = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> links = new(StringComparer.OrdinalIgnoreCase); // path to url
        private readonly ConcurrentDictionary<string, string> sharedPaths = new(); // link id to path
        private string baseAddress;

        public static void Main(string[] args)
        {
            var server = new DropBoxServer();
            server.Start(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine($"Dropbox stand-in listening on {server.baseAddress}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            baseAddress = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(baseAddress + "/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var query = request.QueryString;
            var route = request.Url.AbsolutePath;
            try
            {
                if (request.HttpMethod == "GET" && route == "/oauth2/authorize")
                {
                    if (query["response_type"] != "code" || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["client_id"])
                        || string.IsNullOrEmpty(query["code_challenge"]) || string.IsNullOrEmpty(query["redirect_uri"]))
                    {
                        Answer(response, 400, "text/plain", Encoding.UTF8.GetBytes("Invalid authorize request"));
                        return;
                    }
                    var code = NewId();
                    codes[code] = (query["code_challenge"], query["client_id"], query["redirect_uri"]);
                    response.Redirect(query["redirect_uri"] + (query["redirect_uri"].Contains('?') ? "&" : "?") + "code=" + code);
                    response.Close();
                }
                else if (request.HttpMethod == "POST" && route == "/oauth2/token")
                {
                    // A code is exchanged once, by the client it was issued to, with the verifier of its challenge
                    var form = HttpUtility.ParseQueryString(ReadText(request));
                    // Only the authorization_code grant is accepted here. Dropbox's token endpoint
                    // also accepts refresh_token grants, which this stub answers with
                    // invalid_grant.
                    if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"] ?? "", out var grant)
                        || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"]
                        || Challenge(form["code_verifier"] ?? "") != grant.Challenge)
                    {
                        Json(response, 400, new { error = "invalid_grant", error_description = "code doesn't exist, was used already or doesn't match" });
                        return;
                    }
                    var token = NewId();
                    // Tokens here are kept until the process ends and never expire, whereas a
                    // Dropbox token issued with expires_in stops working after that many seconds.
                    tokens[token] = true;
                    Json(response, 200, new { access_token = token, token_type = "bearer", expires_in = 14400 });
                }
                else if (request.HttpMethod == "POST" && route is "/2/files/upload" or "/2/sharing/create_shared_link_with_settings")
                {
                    var authorization = request.Headers["Authorization"] ?? "";
                    if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring(7)))
                    {
                        ApiError(response, 401, "invalid_access_token/");
                        return;
                    }

                    if (route == "/2/files/upload")
                    {
                        var arg = JsonDocument.Parse(request.Headers["Dropbox-API-Arg"]).RootElement;
                        var path = arg.GetProperty("path").GetString();
                        using var body = new MemoryStream();
                        request.InputStream.CopyTo(body);
                        // Only mode overwrite replaces an existing file; autorename and update are
                        // ignored. A clash therefore gives 409 conflict here, where Dropbox would
                        // rename the upload if autorename were true.
                        if (files.ContainsKey(path) && !(arg.TryGetProperty("mode", out var mode) && mode.GetString() == "overwrite"))
                        {
                            ApiError(response, 409, "path/conflict/file/", new Dictionary<string, object> { [".tag"] = "conflict" });
                            return;
                        }
                        files[path] = body.ToArray();
                        // The reply carries only name and path_display, far less metadata than
                        // Dropbox returns for an upload.
                        Json(response, 200, new { name = Path.GetFileName(path), path_display = path });
                    }
                    else
                    {
                        var path = JsonDocument.Parse(ReadText(request)).RootElement.GetProperty("path").GetString();
                        var name = Path.GetFileName(path);
                        if (!files.ContainsKey(path))
                        {
                            ApiError(response, 409, "path/not_found/", new Dictionary<string, object> { [".tag"] = "not_found" });
                            return;
                        }
                        if (links.TryGetValue(path, out var existing))
                        {
                            ApiError(response, 409, "shared_link_already_exists/", new Dictionary<string, object>
                            {
                                [".tag"] = "metadata",
                                ["metadata"] = new { url = existing, name, path_lower = path.ToLowerInvariant() }
                            });
                            return;
                        }
                        var id = NewId();
                        sharedPaths[id] = path;
                        var url = links.GetOrAdd(path, $"{baseAddress}/s/{id}/{Uri.EscapeDataString(name)}?dl=0");
                        Json(response, 200, new { url, name, path_lower = path.ToLowerInvariant() });
                    }
                }
                else if (request.HttpMethod == "GET" && route.StartsWith("/s/") && sharedPaths.TryGetValue(route.Split('/')[2], out var sharedPath))
                {
                    // dl=1 downloads the file itself, anything else shows a preview page, as on Dropbox
                    if (query["dl"] == "1")
                        Answer(response, 200, "application/octet-stream", files[sharedPath]);
                    else
                        Answer(response, 200, "text/html", Encoding.UTF8.GetBytes($"<html><body>Preview of {WebUtility.HtmlEncode(sharedPath)}</body></html>"));
                }
                else
                {
                    Answer(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                }
            }
            catch (Exception x)
            {
                // Like Dropbox, a malformed call gets 400 and plain text
                Answer(response, 400, "text/plain", Encoding.UTF8.GetBytes("Error in call to API function: " + x.Message));
            }
        }

        private static string NewId()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        private static string Challenge(string verifier)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string ReadText(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        private static void Answer(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.Close(body, false);
        }

        private static void Json(HttpListenerResponse response, int status, object value)
        {
            Answer(response, status, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
        }

        // Dropbox's error shape: {"error_summary": "tag/...", "error": {".tag": "tag", "tag": detail}}
        private static void ApiError(HttpListenerResponse response, int status, string summary, object detail = null)
        {
            var tag = summary.Split('/')[0];
            var error = new Dictionary<string, object> { [".tag"] = tag };
            if (detail != null)
                error[tag] = detail;
            Json(response, status, new { error_summary = summary, error });
        }
    }
}
