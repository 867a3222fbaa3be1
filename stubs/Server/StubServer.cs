// Stand-in for the app's remote server: the API service (/api-inspect) and the identity service
// (/identity) the shell talks to, on loopback, doing the real work from its input. Routes follow the
// shell's Refit interfaces (CalnoMex.Shell/ApiService/I*ApiService.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace CalnoMex.Stubs.Server
{
    /// <summary>Settings of the stand-in server (each has a command line flag, see Program).</summary>
    public class StubServerOptions
    {
        public int Port { get; set; } = 5080;            // 0 picks a free port
        public string ViewFolder { get; set; }           // null: the view/ folder next to the program
        public string DataFolder { get; set; }           // null: a new temp folder, deleted on Stop
        public int TokenLifetimeSeconds { get; set; } = 3600;
        public string UserName { get; set; } = "inspector";
        public string Password { get; set; } = "inspect123";
        public string CompanyId { get; set; } = "1";
    }

    /// <summary>The stand-in server, started in-process; Start returns once it listens.</summary>
    public sealed class StubServer : IDisposable
    {
        /// <summary>The shell's EnvironmentVariables.CryptoKey, which encrypts the refresh credential.</summary>
        public const string CryptoKey = "YOUR_CRYPTO_KEY";

        public int Port { get; private set; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";
        public string ServiceUrl => BaseUrl + "/api-inspect";
        public string IdentityUrl => BaseUrl + "/identity";
        public string DataFolder { get; }
        public string ViewFolder { get; }

        private readonly StubServerOptions options;
        private readonly bool ownsDataFolder;
        private readonly SymmetricSecurityKey signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
        private readonly JwtSecurityTokenHandler jwt = new JwtSecurityTokenHandler { MapInboundClaims = false };
        private readonly ConcurrentDictionary<string, (string User, string Company)> refreshTokens = new();
        private readonly ConcurrentDictionary<int, TaskQueue> queues = new();
        private int lastQueueId;
        private readonly object zipLock = new object();
        private string zipVersion;
        private byte[] zipBytes;
        private WebApplication app;

        private sealed class TaskQueue
        {
            public int Id;
            public JsonElement Parameters;
            public string Status = "Processing", Messages, Result;
            public double Progress;
            public long Size;
            public bool Started;
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
        }

        private StubServer(StubServerOptions options)
        {
            this.options = options = options ?? new StubServerOptions();
            ViewFolder = Path.GetFullPath(options.ViewFolder ?? Path.Combine(AppContext.BaseDirectory, "view"));
            ownsDataFolder = string.IsNullOrEmpty(options.DataFolder);
            DataFolder = Path.GetFullPath(ownsDataFolder ? Path.Combine(Path.GetTempPath(), "calnomex-stub-" + Guid.NewGuid().ToString("N")) : options.DataFolder);
            Directory.CreateDirectory(DataFolder);
        }

        public static StubServer Start(StubServerOptions options)
        {
            var server = new StubServer(options);
            server.Run();
            return server;
        }

        public void WaitForShutdown() => app.WaitForShutdown();

        public void Stop()
        {
            if (app == null) return;
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            app = null;
        }

        public void Dispose() => Stop();

        private void Run()
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port));
            builder.Services.ConfigureHttpJsonOptions(j => j.SerializerOptions.PropertyNamingPolicy = null);
            app = builder.Build();
            app.Use(async (ctx, next) =>
            {
                if (IsProtected(ctx.Request.Path) && !Authenticate(ctx)) ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                else await next();
            });
            MapSettings(); MapIdentity(); MapFiles(); MapTaskQueues();
            app.Lifetime.ApplicationStopped.Register(() =>   // also on SIGTERM / Ctrl+C
            {
                foreach (var q in queues.Values) q.Cancel.Cancel();
                if (ownsDataFolder) try { Directory.Delete(DataFolder, true); } catch (IOException) { }
            });
            app.MapPost("/api-inspect/license/change", () => Results.Text("License change refused by the licence server", "text/plain", statusCode: 403));
            app.StartAsync().GetAwaiter().GetResult();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Port = new Uri(address).Port;
        }

        // ---- bearer tokens ----

        private static bool IsProtected(PathString path) =>
            path.StartsWithSegments("/api-inspect/files") || path.StartsWithSegments("/api-inspect/task-queues") ||
            path.StartsWithSegments("/api-inspect/license") || path.StartsWithSegments("/identity/connect/refresh-credential") ||
            path.StartsWithSegments("/identity/connect/userinfo");

        private bool Authenticate(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                ctx.User = jwt.ValidateToken(header.Substring(7).Trim(), new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = signingKey,
                    RequireExpirationTime = true,
                    ClockSkew = TimeSpan.Zero,
                }, out _);
                return true;
            }
            catch (Exception) { return false; }
        }

        private object IssueTokens(string user, string company)
        {
            // JWT times are whole seconds: start at this second, so a token lives lifetime..lifetime+1 s.
            var now = DateTime.UtcNow;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            var token = new JwtSecurityToken(
                issuer: "calnomex-stub-identity",
                claims: new[] { new Claim("username", user), new Claim("company_id", company) },
                notBefore: now,
                expires: now.AddSeconds(options.TokenLifetimeSeconds + 1),
                signingCredentials: new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256));
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            refreshTokens[refresh] = (user, company);
            return new { access_token = jwt.WriteToken(token), refresh_token = refresh };
        }

        // ---- identity ----

        private void MapIdentity()
        {
            app.MapPost("/identity/connect/token", async (HttpContext ctx) =>
            {
                if (!ctx.Request.HasFormContentType) return OAuthError("invalid_request", "The token request must be a form");
                var form = await ctx.Request.ReadFormAsync();
                string grant = form["grant_type"], requested = form["request_company_id"];
                if (grant == "password")
                {
                    if (form["username"] != options.UserName || form["password"] != options.Password)
                        return OAuthError("invalid_grant", "Invalid user name or password");
                    return Results.Json(IssueTokens(options.UserName, string.IsNullOrEmpty(requested) ? options.CompanyId : requested));
                }
                if (grant == "refresh_token")
                {
                    string refresh = form["refresh_token"];
                    if (string.IsNullOrEmpty(refresh) || !refreshTokens.TryGetValue(refresh, out var owner))
                        return OAuthError("invalid_grant", "Unknown refresh token");
                    return Results.Json(IssueTokens(owner.User, string.IsNullOrEmpty(requested) ? owner.Company : requested));
                }
                return OAuthError("unsupported_grant_type", $"Unsupported grant_type '{grant}'");
            });
            app.MapGet("/identity/connect/userinfo", (HttpContext ctx) =>
            {
                string user = ctx.User.FindFirst("username")?.Value;
                return Results.Json(new { username = user, company_id = ctx.User.FindFirst("company_id")?.Value, name = user });
            });
            app.MapGet("/identity/connect/refresh-credential", () => Results.Text(Encrypt(options.Password), "text/plain"));
        }

        private static IResult OAuthError(string error, string description) =>
            Results.Json(new { error, error_description = description }, statusCode: 400);

        /// <summary>AES-256-CBC, PKCS7, key = SHA-256(UTF-8 CryptoKey), Base64(IV(16) + ciphertext).</summary>
        public static string Encrypt(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(CryptoKey));
            var iv = RandomNumberGenerator.GetBytes(16);
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? ""), iv, PaddingMode.PKCS7);
            return Convert.ToBase64String(iv.Concat(cipher).ToArray());
        }

        // ---- settings and the view ----

        private (string View, string MinimumShell) ReadVersion()
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(ViewFolder, "version.json")));
            return (doc.RootElement.GetProperty("ViewVersion").GetString(), doc.RootElement.GetProperty("MinimumShellVersion").GetString());
        }

        private byte[] ViewZip(string version)
        {
            lock (zipLock)
            {
                if (zipBytes != null && zipVersion == version) return zipBytes;
                var appFolder = Path.Combine(ViewFolder, "app");
                using var ms = new MemoryStream();
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var file in Directory.GetFiles(appFolder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        zip.CreateEntryFromFile(file, Path.GetRelativePath(appFolder, file).Replace('\\', '/'));
                (zipVersion, zipBytes) = (version, ms.ToArray());
                return zipBytes;
            }
        }

        private void MapSettings()
        {
            app.MapGet("/api-inspect/settings/ping", () => Results.Ok());
            app.MapGet("/api-inspect/settings/view-version", () =>
            {
                var v = ReadVersion();
                return Results.Json(new { ViewVersion = v.View, MinimumShellVersion = v.MinimumShell });
            });
            app.MapGet("/api-inspect/settings/view-engine", (HttpContext ctx) =>
            {
                var version = ReadVersion().View;
                ctx.Response.Headers["X-View-Engine-Version"] = version;
                using var zip = new MemoryStream(ViewZip(version));
                return Ranged(ctx, zip, "view-engine.zip");
            });
            app.MapGet("/api-inspect/installer.html", () => Results.Text(File.ReadAllText(Path.Combine(ViewFolder, "installer.html")), "text/html"));
        }

        /// <summary>"Range: bytes=a-b" gives the bytes from a up to b, b excluded; past the end an empty body.</summary>
        private static IResult Ranged(HttpContext ctx, Stream data, string fileName)
        {
            // Always answers 200 with the slice, while HTTP includes byte b, answers 206 with
            // Content-Range, gives 416 for a start past the end, and reads bytes=-n as the last n
            // bytes (here the first n).
            long size = data.Length, from = 0, to = size;
            var range = ctx.Request.Headers.Range.ToString().Trim();
            if (range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            {
                var parts = range.Substring(6).Split('-');
                if (!long.TryParse(parts[0], out from)) from = 0;
                if (parts.Length < 2 || !long.TryParse(parts[1], out to)) to = size;
            }
            ctx.Response.Headers["X-File-Name"] = fileName;
            ctx.Response.Headers["X-File-Size"] = size.ToString();
            var count = (int)Math.Max(0, Math.Min(to, size) - from);
            var bytes = new byte[count];
            if (count > 0)
            {
                data.Seek(from, SeekOrigin.Begin);
                data.ReadExactly(bytes, 0, count);
            }
            return Results.Bytes(bytes, "application/octet-stream");
        }

        // ---- files ----

        /// <summary>Normalises a storage identifier ("storage id/relative path"); null when empty or it climbs out.</summary>
        private static string Normalize(string identifier)
        {
            var parts = (identifier ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Any(p => p == ".." || p == ".")) return null;
            return string.Join("/", parts);
        }

        private string FullPath(string normalized) => Path.Combine(DataFolder, normalized.Replace('/', Path.DirectorySeparatorChar));

        private void MapFiles()
        {
            app.MapGet("/api-inspect/files/storage-identifier", (HttpContext ctx) =>
            {
                string storage = ctx.Request.Query["storageIdentifier"], path = ctx.Request.Query["path"];
                if (string.IsNullOrEmpty(storage))
                {
                    storage = Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(FullPath(storage));
                }
                var identifier = Normalize(string.IsNullOrEmpty(path) ? storage : storage + "/" + path);
                return identifier == null ? Results.BadRequest("Invalid storage identifier or path") : Results.Text(identifier, "text/plain");
            });
            app.MapPost("/api-inspect/files/upload", async (HttpContext ctx) =>
            {
                if (!ctx.Request.HasFormContentType) return Results.BadRequest("Expected a multipart form");
                var form = await ctx.Request.ReadFormAsync();
                var file = form.Files["file"];
                string storage = ctx.Request.Query["storageIdentifier"];
                var identifier = file == null || string.IsNullOrEmpty(storage) ? null : Normalize(storage + "/" + file.FileName);
                if (identifier == null) return Results.BadRequest("Missing storageIdentifier, a 'file' part or a valid file name");
                var range = ctx.Request.Headers["Content-Range"].ToString();
                if (string.IsNullOrEmpty(range)) range = file.Headers["Content-Range"].ToString();
                // "bytes a-b/total", b the chunk's last byte: a chunk at 0 starts the file anew, others are
                // appended; a range that does not span the chunk's bytes is refused.
                var dash = range.IndexOf('-');
                var slash = range.IndexOf('/');
                long.TryParse(dash > 6 ? range.Substring(6, dash - 6).Trim() : "0", out var start);
                if (dash > 6 && slash > dash && (!long.TryParse(range.Substring(dash + 1, slash - dash - 1), out var end) || end - start + 1 != file.Length))
                    return Results.BadRequest($"Content-Range {range} does not match the chunk's {file.Length} bytes");
                var full = FullPath(identifier);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                using (var fs = new FileStream(full, start == 0 ? FileMode.Create : FileMode.Append))
                    await file.CopyToAsync(fs);
                return Results.Ok();
            });
            app.MapGet("/api-inspect/files/download", (HttpContext ctx) =>
            {
                var identifier = Normalize(ctx.Request.Query["storageIdentifier"]);
                if (identifier == null) return Results.BadRequest("Invalid storage identifier");
                var full = FullPath(identifier);
                if (!File.Exists(full)) return Results.NotFound();
                using var fs = File.OpenRead(full);
                return Ranged(ctx, fs, Path.GetFileName(full));
            });
        }

        // ---- task queues ----

        private static string StorageOf(TaskQueue q)
        {
            if (q.Parameters.ValueKind != JsonValueKind.Object) return null;
            var p = q.Parameters.EnumerateObject().FirstOrDefault(x => string.Equals(x.Name, "StorageIdentifier", StringComparison.OrdinalIgnoreCase));
            return p.Value.ValueKind == JsonValueKind.String ? Normalize(p.Value.GetString()) : null;
        }

        private void MapTaskQueues()
        {
            const string root = "/api-inspect/task-queues";
            app.MapPost(root, (JsonElement parameters) =>
            {
                var q = new TaskQueue { Id = Interlocked.Increment(ref lastQueueId), Parameters = parameters.Clone() };
                queues[q.Id] = q;
                return Results.Json(q.Id);
            });
            app.MapPost(root + "/{id:int}/process", (int id) => WithQueue(id, q =>
            {
                lock (q)
                {
                    if (!q.Started && !q.Cancel.IsCancellationRequested)
                    {
                        q.Started = true;
                        _ = Task.Run(() => Process(q));
                    }
                }
                return Results.Json(q.Id);
            }));
            app.MapGet(root + "/{id:int}/progress", (int id) => WithQueue(id, q =>
                Results.Json(new { ProcessStatus = q.Status, ProgressValue = q.Progress, Messages = q.Messages })));
            app.MapGet(root + "/{id:int}/storage", (int id) => WithQueue(id, q =>
                Results.Json(new { Status = q.Status, FullFilePath = q.Result, FileSize = q.Size })));
            app.MapGet(root + "/{id:int}", (int id) => WithQueue(id, q =>
                Results.Json(new { Id = q.Id, Parameters = q.Parameters, Status = q.Status, Messages = q.Messages })));
            app.MapPost(root + "/{id:int}/stop", (int id) => WithQueue(id, q =>
            {
                lock (q)
                {
                    q.Cancel.Cancel();
                    (q.Status, q.Messages) = ("Error", "Stopped");
                }
                return Results.Ok();
            }));
            app.MapDelete(root + "/{id:int}/storage", (int id) => WithQueue(id, q =>
            {
                var storage = StorageOf(q)?.Split('/')[0];
                if (storage != null && Directory.Exists(FullPath(storage))) Directory.Delete(FullPath(storage), true);
                return Results.Ok();
            }));
        }

        private IResult WithQueue(int id, Func<TaskQueue, IResult> action) =>
            queues.TryGetValue(id, out var q) ? action(q) : Results.NotFound($"No task queue {id}");

        /// <summary>Packs the files under the queue's StorageIdentifier into "storage id/result/taskqueue-id.zip".</summary>
        private async Task Process(TaskQueue q)
        {
            try
            {
                var identifier = StorageOf(q) ?? throw new InvalidOperationException("The task queue has no StorageIdentifier");
                var folder = FullPath(identifier);
                if (!Directory.Exists(folder)) throw new DirectoryNotFoundException($"Storage '{identifier}' not found");
                var storage = identifier.Split('/')[0];
                var resultFolder = FullPath(storage + "/result");
                var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                    .Where(f => !f.StartsWith(resultFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    .OrderBy(f => f, StringComparer.Ordinal).ToArray();
                var resultId = $"{storage}/result/taskqueue-{q.Id}.zip";
                Directory.CreateDirectory(resultFolder);
                File.Delete(FullPath(resultId));
                using (var zip = ZipFile.Open(FullPath(resultId), ZipArchiveMode.Create))
                {
                    for (var i = 0; i < files.Length; i++)
                    {
                        await Task.Delay(Math.Min(500, 3000 / files.Length), q.Cancel.Token);
                        zip.CreateEntryFromFile(files[i], Path.GetRelativePath(folder, files[i]).Replace('\\', '/'));
                        q.Progress = Math.Floor((i + 1) * 100.0 / files.Length);
                    }
                }
                lock (q)
                {
                    if (q.Cancel.IsCancellationRequested) return;
                    (q.Result, q.Size, q.Progress, q.Status) = (resultId, new FileInfo(FullPath(resultId)).Length, 100, "Finished");
                }
            }
            catch (OperationCanceledException) { lock (q) (q.Status, q.Messages) = ("Error", "Stopped"); }
            catch (Exception ex) { lock (q) if (!q.Cancel.IsCancellationRequested) (q.Status, q.Messages) = ("Error", ex.Message); }
        }
    }
}
