using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VCCApp.Models;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement;
using Version = SemanticVersioning.Version;

namespace VCCApp.Services
{
    public static class StaticFileServer
    {
        private static WebApplication _app;

        /// <summary>
        /// Serves WebApp/Dist; any other path is a page of the web app and gets index.html, which
        /// finds the API server through its placeholder.
        /// </summary>
        public static void Start(string url)
        {
            var dist = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebApp", "Dist");
            _app = ApiServer.CreateApp(url);
            _app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(dist) });
            _app.MapFallback(() => Results.Content(File.ReadAllText(Path.Combine(dist, "index.html"))
                .Replace("{{API_URL}}", Program.ApiServerURL), "text/html"));
            _app.StartAsync().Wait();
        }

        public static void Close() => _app?.StopAsync().Wait();
    }

    public class ApiServer
    {
        public event EventHandler OnFrontendConnected;

        private readonly WebApplication _app;
        // Each open websocket with the lock that lets one message at a time be sent on it.
        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _sockets = new();

        public ApiServer(string url)
        {
            _app = CreateApp(url);
            // Only pages and programs that name a local origin may use the API.
            _app.Use(async (context, next) =>
            {
                if (Uri.TryCreate(context.Request.Headers.Origin, UriKind.Absolute, out var origin) && origin.IsLoopback)
                    await next(context);
                else
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
            });
            _app.UseWebSockets();
            _app.MapPost("/api/commands/openUrl",
                (OpenUrlRequest request) => VCCSchemeHandlers.HandleCustomUrl(new Uri(request.url)));
            _app.Map("/ws", AcceptWebSocket);
            _app.StartAsync().Wait();
        }

        internal static WebApplication CreateApp(string url)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, WindowLifetime>();
            var app = builder.Build();
            app.Urls.Add(url);
            return app;
        }

        // The servers live as long as the window: a stop signal ends the process as it would without them.
        private class WindowLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        private async Task AcceptWebSocket(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            _sockets[socket] = new SemaphoreSlim(1);
            OnFrontendConnected?.Invoke(this, EventArgs.Empty);
            try
            {
                // The web app sends nothing; this waits for it to close, or for the server to stop.
                var buffer = new byte[1024];
                while (!(await socket.ReceiveAsync(buffer, _app.Lifetime.ApplicationStopping)).CloseStatus.HasValue)
                {
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception)
            {
                // The connection is gone.
            }
            finally
            {
                _sockets.TryRemove(socket, out _);
            }
        }

        /// <summary>
        /// Sends the message to every open websocket. It logs nothing, since the log listener calls it.
        /// </summary>
        public async Task SendWSMessage(WSMessage message)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(message);
            foreach (var (socket, sendLock) in _sockets)
            {
                await sendLock.WaitAsync();
                try
                {
                    await socket.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception)
                {
                    // A socket that closes meanwhile misses the message.
                }
                finally
                {
                    sendLock.Release();
                }
            }
        }

        public void Close() => _app.StopAsync().Wait();
    }

    public static class VCCSchemeHandlers
    {
        public static async Task HandleCustomUrl(Uri url)
        {
            VRCLibLogger.LogInfo($"Opening link {url}");
            await Program.Server.SendWSMessage(new WSMessage { messageType = "openUrl", data = url.ToString() });
        }
    }

    public static class VCCUpdater
    {
        public static string GetInstalledVersion() => typeof(VCCUpdater).Assembly.GetName().Version.ToString(3);
    }

    public static class UpdateChecker
    {
        /// <summary>
        /// Asks the updateUrl setting for {"version": "x.y.z"} and tells the web app of a newer version.
        /// </summary>
        public static async Task CheckForUpdates()
        {
            var url = Settings.Load()?.updateUrl;
            if (string.IsNullOrWhiteSpace(url))
                return;
            try
            {
                using var client = new HttpClient();
                var latest = (await client.GetFromJsonAsync<Dictionary<string, string>>(url))["version"];
                if (Version.Parse(latest) <= Version.Parse(VCCUpdater.GetInstalledVersion()))
                    return;
                VRCLibLogger.LogInfo($"Update available: {latest}");
                await Program.Server.SendWSMessage(new WSMessage { messageType = "updateAvailable", data = latest });
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError($"Could not check for updates: {e.Message}");
            }
        }
    }
}
