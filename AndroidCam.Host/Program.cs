/*
 * Picks a platform adapter, registers shared services, and exposes the camera session over a
 * loopback HTTP API, an MJPEG preview stream and a UI WebSocket, then runs until the host stops.
 * Most endpoints hand their work to the one HostSessionService instance, which also runs in the
 * background as a hosted service. Control endpoints turn a failed ControlAck into a 400 response.
 * Preset listing and deletion call PresetStore directly. On Windows with the tray option, a tray
 * icon reads and toggles privacy through the same session, can stop the app, and is disposed after
 * RunAsync returns.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AndroidCam.Core.Protocol;
using AndroidCam.Core.Platform;
using AndroidCam.Core.Presets;
using AndroidCam.Core.Video;
using AndroidCam.Core.Processing;
using AndroidCam.Core.Discovery;
using AndroidCam.Platform.Windows;
using AndroidCam.Platform.Linux;

namespace AndroidCam.Host;

internal static class Program
{
    static async Task Main(string[] args)
    {
        var options = HostOptions.Parse(args);
        // The adapter is chosen once at startup: Windows, then Linux, otherwise the generic one.
        // Its PresetsDirectory also sets where PresetStore keeps presets.
        IPlatformAdapter platform = OperatingSystem.IsWindows()
            ? new WindowsPlatformAdapter()
            : OperatingSystem.IsLinux()
                ? new LinuxPlatformAdapter()
                : new GenericPlatformAdapter();

        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.UiPort}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(platform);
        builder.Services.AddSingleton(new PresetStore(platform.PresetsDirectory));
        builder.Services.AddSingleton<UiWebSocketHub>();
        builder.Services.AddSingleton<MjpegPreviewService>();
        builder.Services.AddSingleton<HostSessionService>();
        // The factory returns the singleton registered above, so the background service and the
        // instance injected into endpoints are one object. AddHostedService<HostSessionService>()
        // alone would construct a second, separate instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<HostSessionService>());
        
        var app = builder.Build();
        app.UseWebSockets();
        // UseDefaultFiles must come before UseStaticFiles so that a request for "/" is rewritten
        // to the default page before static files are looked up.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        app.MapGet("/api/state", (HostSessionService session) => Results.Json(session.GetSnapshot(), ControlJson.Options));
        app.MapPost("/api/stream/configure", async (ConfigureStreamRequest request, HostSessionService session, CancellationToken ct) =>
        {
            ControlAck ack = await session.ConfigureStreamAsync(request, ct);
            // A failed ack is returned as a 400 with the ack as its body, so the caller still sees
            // the session's reply.
            return ack.Ok ? Results.Json(ack, ControlJson.Options) : Results.BadRequest(ack);
        });
        app.MapPost("/api/params", async (JsonObject partialParams, HostSessionService session, CancellationToken ct) =>
        {
            ControlAck ack = await session.SetParamsAsync(partialParams, ct);
            return ack.Ok ? Results.Json(ack, ControlJson.Options) : Results.BadRequest(ack);
        });
        app.MapPost("/api/focus", async (TriggerFocusRequest request, HostSessionService session, CancellationToken ct) =>
        {
            ControlAck ack = await session.TriggerFocusAsync(request, ct);
            return ack.Ok ? Results.Json(ack, ControlJson.Options) : Results.BadRequest(ack);
        });
        app.MapPost("/api/keyframe", async (HostSessionService session, CancellationToken ct) =>
        {
            await session.RequestKeyFrameAsync(ct);
            return Results.Ok();
        });
        app.MapPost("/api/privacy", async (JsonObject body, HostSessionService session, CancellationToken ct) =>
        {
            // A missing or null "paused" field counts as false, so an empty object resumes the
            // stream. A value that is not a boolean makes GetValue throw.
            bool paused = body["paused"]?.GetValue<bool>() ?? false;
            await session.SetPrivacyPausedAsync(paused, ct);
            return Results.Json(new { paused }, ControlJson.Options);
        });
        app.MapPost("/api/processing", (ImageProcessingSettings settings, HostSessionService session) =>
        {
            session.UpdateProcessing(settings);
            // Echoes the settings exactly as they were posted, not a copy read back from the
            // session.
            return Results.Json(settings, ControlJson.Options);
        });
        app.MapPost("/api/connection", (ConnectionTargetRequest request, HostSessionService session) =>
        {
            session.UpdateConnectionTarget(request);
            return Results.Json(request, ControlJson.Options);
        });
        app.MapGet("/api/discover", async (CancellationToken ct) =>
        {
            // Each request waits the full 1500 ms discovery window before it replies.
            var devices = await MdnsDeviceDiscovery.DiscoverAsync(TimeSpan.FromMilliseconds(1500), ct);
            return Results.Json(devices, ControlJson.Options);
        });
        app.MapGet("/api/presets", async (PresetStore store, CancellationToken ct) =>
        {
            var presets = await store.ListAsync(ct);
            return Results.Json(presets, ControlJson.Options);
        });
        app.MapPost("/api/presets/{name}", async (string name, HostSessionService session, CancellationToken ct) =>
        {
            var preset = await session.SaveCurrentAsPresetAsync(name, ct);
            return Results.Json(preset, ControlJson.Options);
        });
        app.MapPost("/api/presets/{name}/apply", async (string name, HostSessionService session, CancellationToken ct) =>
        {
            var ack = await session.ApplyPresetAsync(name, ct);
            return ack.Ok ? Results.Json(ack, ControlJson.Options) : Results.BadRequest(ack);
        });
        // A name that PresetStore does not delete returns 404.
        app.MapDelete("/api/presets/{name}", (string name, PresetStore store) =>
        {
            bool deleted = store.Delete(name);
            return deleted ? Results.Ok() : Results.NotFound();
        });
        app.MapGet("/api/preview.mjpeg", async (HttpContext context, MjpegPreviewService preview, HostSessionService session, CancellationToken ct) =>
        {
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
            context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";

            // Each viewer gets its own subscription and reader. The finally block removes it when
            // the client leaves or the request is cancelled.
            var (subId, reader) = preview.Subscribe();
            try
            {
                // Asks for a key frame before reading frames. Any failure here is ignored so the
                // preview still starts.
                try { await session.RequestKeyFrameAsync(ct); } catch { }
                await foreach (var jpeg in reader.ReadAllAsync(ct))
                {
                    // Each multipart part is the boundary line, the headers with the JPEG length,
                    // a blank line, the image bytes and a trailing CRLF. For example, a 48213-byte
                    // frame sends "Content-Length: 48213". Flushing after each frame sends it out
                    // at once instead of leaving it in a buffer.
                    var header = Encoding.ASCII.GetBytes($"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                    await context.Response.Body.WriteAsync(header, ct);
                    await context.Response.Body.WriteAsync(jpeg, ct);
                    await context.Response.Body.WriteAsync(new[] { (byte)'\r', (byte)'\n' }, ct);
                    await context.Response.Body.FlushAsync(ct);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                preview.Unsubscribe(subId);
            }
        });
        
        app.Map("/ws/ui", async (HttpContext context, UiWebSocketHub hub, HostSessionService session, CancellationToken ct) =>
        {
            // Plain HTTP requests to this path get a 400 and no upgrade.
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // The hub receives the current snapshot along with the socket.
            await hub.HandleClientAsync(socket, session.GetSnapshot(), ct);
        });

        string url = $"http://127.0.0.1:{options.UiPort}";
        Console.WriteLine($"AndroidCam Host — Platform: {platform.PlatformName}, HW Accel: {platform.PreferredHardwareAccel ?? "software"}");
        Console.WriteLine($"Control UI & OBS Dock: {url}");
        Console.WriteLine($"Presets directory: {platform.PresetsDirectory}");

        IDisposable? trayHost = null;
        // The tray is created only when the tray option is set and the process runs on Windows. On
        // other systems trayHost stays null.
        if (options.Tray && OperatingSystem.IsWindows())
        {
            var session = app.Services.GetRequiredService<HostSessionService>();
            var tray = new WindowsTrayHost(
                url,
                () => session.GetSnapshot().PrivacyPaused,
                () =>
                {
                    // The toggle reads the privacy flag from a fresh snapshot and asks the session
                    // for the opposite state.
                    bool paused = !session.GetSnapshot().PrivacyPaused;
                    session.SetPrivacyPausedAsync(paused, CancellationToken.None);
                },
                () => app.StopAsync(CancellationToken.None));
            tray.Start();
            trayHost = tray;
        }
        try
        {
            await app.RunAsync();
        }
        finally
        {
            // Disposing in finally removes the tray icon even when RunAsync ends with an
            // exception.
            trayHost?.Dispose();
        }
    }
}
