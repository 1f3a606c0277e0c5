using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using AndroidCam.Core.Sinks;
using Xunit;

namespace AndroidCam.Tests;

/// <summary>
/// Starts the phone stand-in and two hosts as processes on free loopback ports: one in Wi-Fi mode
/// writing to a sink file, one in USB mode through the adb stand-in.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// Every child process started by Start, in start order; DisposeAsync kills each one's whole
    /// process tree.
    /// </summary>
    private readonly List<Process> _processes = new();
    /// <summary>
    /// Fresh temporary folder for this fixture; it holds the sink file and one config folder per
    /// host, and is deleted recursively on dispose.
    /// </summary>
    public string Temp { get; } = Directory.CreateTempSubdirectory("androidcam-jobs").FullName;
    public string SinkPath => Path.Combine(Temp, "sink.nv12");
    public int ControlPort { get; } = FreePort();
    /// <summary>
    /// Each request gives up after 20 seconds; in ConnectedStateAsync that surfaces as a
    /// cancellation rather than the swallowed HttpRequestException.
    /// </summary>
    public HttpClient Wifi { get; } = new() { Timeout = TimeSpan.FromSeconds(20) };
    public HttpClient Usb { get; } = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Binding to port 0 makes the OS choose an unused port. The listener is stopped before
    /// returning so a child process can bind that number.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        // Trimming the trailing slash makes Name and Parent refer to the output folder itself, so
        // Name is the framework folder and Parent.Name is the configuration folder.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "AndroidCam.sln"))) root = root.Parent!;
        // Reuses the test's own configuration and framework folder names, so a test output of
        // .../bin/Debug/X gives project/bin/Debug/X/dll for the other projects.
        string Build(string project, string dll) => Path.Combine(root.FullName, project, "bin", bin.Parent!.Name, bin.Name, dll);
        int videoPort = FreePort(), wifiPort = FreePort(), usbPort = FreePort();
        // Created empty before the hosts start, so the file exists and every byte in it comes from
        // this run.
        File.WriteAllBytes(SinkPath, []);
        // Each host gets its own XDG_CONFIG_HOME below Temp, so the two hosts never share a config
        // folder and both are removed with Temp.
        Directory.CreateDirectory(Path.Combine(Temp, "wifi"));
        Directory.CreateDirectory(Path.Combine(Temp, "usb"));

        Start(root.FullName, Build("stubs/PhoneStandIn", "PhoneStandIn.dll"), new(), "--control-port", $"{ControlPort}", "--video-port", $"{videoPort}");
        // The mode flags go first, followed by the shared flags. All tests assume the 160x96 size
        // fixed here.
        void StartHost(int uiPort, Dictionary<string, string> environment, params string[] mode) =>
            Start(Path.Combine(root.FullName, "AndroidCam.Host"), Build("AndroidCam.Host", "AndroidCam.Host.dll"), environment,
                [.. mode, "--software-decode", "--ui-port", $"{uiPort}", "--control-port", $"{ControlPort}",
                    "--video-port", $"{videoPort}", "--width", "160", "--height", "96"]);
        StartHost(wifiPort, new() { ["ANDROIDCAM_V4L2_DEVICE"] = SinkPath, ["ANDROIDCAM_MDNS_ADDRESS"] = "127.0.0.1", ["XDG_CONFIG_HOME"] = Path.Combine(Temp, "wifi") },
            "--no-adb", "--host", "127.0.0.1");
        StartHost(usbPort, new() { ["PATH"] = $"{Path.Combine(root.FullName, "stubs", "adb")}:{Environment.GetEnvironmentVariable("PATH")}",
                ["ANDROIDCAM_V4L2_DEVICE"] = Path.Combine(Temp, "none"), ["XDG_CONFIG_HOME"] = Path.Combine(Temp, "usb") },
            "--launch-app");
        Wifi.BaseAddress = new Uri($"http://127.0.0.1:{wifiPort}");
        Usb.BaseAddress = new Uri($"http://127.0.0.1:{usbPort}");
        // Initialisation finishes only once both hosts report controlConnected, so every test
        // starts with both sessions up.
        await ConnectedStateAsync(Wifi);
        await ConnectedStateAsync(Usb);
    }

    /// <summary>
    /// Runs "dotnet &lt;dll&gt; args" in the given folder. Environment entries override inherited
    /// variables of the same name.
    /// </summary>
    private void Start(string workingDirectory, string dll, Dictionary<string, string> environment, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var (key, value) in environment) info.Environment[key] = value;
        var process = Process.Start(info)!;
        // The empty handlers plus BeginOutputReadLine and BeginErrorReadLine keep draining the
        // redirected pipes, so a chatty child cannot block on a full output buffer.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    /// <summary>Polls /api/state until the control channel is up, for up to 60 seconds.</summary>
    public async Task<JsonNode> ConnectedStateAsync(HttpClient client, Func<JsonNode, bool>? until = null)
    {
        // Polls every 250 ms. The deadline is checked after each attempt, so one last poll happens
        // just past 60 seconds before the TimeoutException.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(250))
        {
            try
            {
                // With no predicate, controlConnected alone decides. Only HttpRequestException is
                // swallowed, such as a host not yet listening; parse errors and request timeouts
                // propagate.
                var state = JsonNode.Parse(await client.GetStringAsync("/api/state"))!;
                if ((bool)state["controlConnected"]! && (until?.Invoke(state) ?? true)) return state;
            }
            catch (HttpRequestException) { }
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The host did not reach the expected state.");
        }
    }

    /// <summary>
    /// Kills the process trees first, then deletes Temp, so no host is still writing into the
    /// folder being removed.
    /// </summary>
    public Task DisposeAsync()
    {
        foreach (var process in _processes) process.Kill(entireProcessTree: true);
        Directory.Delete(Temp, recursive: true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// xUnit creates one HostFixture for every class in the "Host" collection and runs those tests one
/// after another, which is why they share and restore host state.
/// </summary>
[CollectionDefinition("Host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

[Collection("Host")]
public class HostJobTests(HostFixture host)
{
    /// <summary>
    /// True once the decoder has counted at least one frame. A missing decoderStats gives null, and
    /// null &gt; 0 is false.
    /// </summary>
    private static bool Decoding(JsonNode state) => (long?)state["decoderStats"]?["totalFrames"] > 0;
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task WifiSession_ReportsPhoneAndWritesDecodedFramesToSink()
    {
        var state = await host.ConnectedStateAsync(host.Wifi, Decoding);
        Assert.Equal(("Linux", "wifi"), ((string)state["platformName"]!, (string)state["connectionMode"]!));
        Assert.Equal(2, state["capabilities"]!["cameras"]!.AsArray().Count);
        // One 160x96 NV12 frame is 160 × 96 × 3 / 2 = 23040 bytes, so more than that means at
        // least one decoded frame reached the sink.
        Assert.True(new FileInfo(host.SinkPath).Length > 160 * 96 * 3 / 2);
    }

    [Fact]
    public async Task UsbSession_FindsDeviceThroughAdb()
    {
        var state = await host.ConnectedStateAsync(host.Usb);
        Assert.Equal(("usb", "standin0001"), ((string)state["connectionMode"]!, (string)state["deviceSerial"]!));
    }

    [Fact]
    public async Task UiWebSocket_SendsStateThenTelemetry()
    {
        // A plain GET without the WebSocket upgrade is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Wifi.GetAsync("/ws/ui")).StatusCode);
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://{host.Wifi.BaseAddress!.Authority}/ws/ui"), default);
        // 64 KiB per receive. Each ReceiveAsync is assumed to return one whole JSON message and is
        // cancelled after 10 seconds.
        var buffer = new byte[1 << 16];
        async Task<string> TypeAsync()
        {
            var result = await socket.ReceiveAsync(buffer, new CancellationTokenSource(10_000).Token);
            return (string)JsonNode.Parse(buffer.AsSpan(0, result.Count))!["type"]!;
        }
        // The first message after connecting is the state snapshot; telemetry follows.
        Assert.Equal("state", await TypeAsync());
        Assert.Equal("telemetry", await TypeAsync());
    }

    [Fact]
    public async Task ControlEndpoints_AckAndRefuseUnknownCamera()
    {
        await host.ConnectedStateAsync(host.Wifi);
        var ok = await host.Wifi.PostAsync("/api/stream/configure", Json("""{"cameraId":"1","width":160,"height":96,"fps":30}"""));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var refused = await host.Wifi.PostAsync("/api/stream/configure", Json("""{"cameraId":"9","width":160,"height":96,"fps":30}"""));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("'9'", (string)JsonNode.Parse(await refused.Content.ReadAsStringAsync())!["errorMessage"]!);

        Assert.True((await host.Wifi.PostAsync("/api/params", Json("""{"iso":400}"""))).IsSuccessStatusCode);
        // The ISO just posted must show up in the host's reported activeParams.
        Assert.Equal(400, (int)(await host.ConnectedStateAsync(host.Wifi))["activeParams"]!["iso"]!);
        Assert.True((await host.Wifi.PostAsync("/api/focus", Json("""{"x":0.5,"y":0.5}"""))).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.Wifi.PostAsync("/api/keyframe", null)).StatusCode);
    }

    [Fact]
    public async Task Privacy_WritesPrivacySlateToSink()
    {
        // Waits for decoding so the sink already holds frames before privacy is switched on.
        await host.ConnectedStateAsync(host.Wifi, Decoding);
        var reply = await host.Wifi.PostAsync("/api/privacy", Json("""{"paused":true}"""));
        Assert.True((bool)JsonNode.Parse(await reply.Content.ReadAsStringAsync())!["paused"]!);
        var slate = Nv12SlateGenerator.CreateSlate(160, 96, VirtualCameraState.PrivacyPaused);
        // Gives the host 500 ms to write at least one slate frame to the sink before it is read.
        await Task.Delay(500);
        var bytes = await File.ReadAllBytesAsync(host.SinkPath);
        // The host is restored and reconnected before the assertion, so the shared host is no
        // longer paused even if the check below fails.
        await host.Wifi.PostAsync("/api/privacy", Json("{}"));
        await host.ConnectedStateAsync(host.Wifi);
        // The tail of the sink must equal the expected privacy slate, meaning the most recently
        // written frame is the slate.
        Assert.Equal(slate, bytes[^slate.Length..]);
    }

    [Fact]
    public async Task ProcessingAndConnection_EchoAndReconnect()
    {
        // The processing endpoint echoes the applied settings, and the state snapshot reports the
        // same rotation.
        var echo = await host.Wifi.PostAsync("/api/processing", Json("""{"rotationDegrees":180}"""));
        Assert.Equal(180, (int)JsonNode.Parse(await echo.Content.ReadAsStringAsync())!["rotationDegrees"]!);
        Assert.Equal(180, (int)(await host.ConnectedStateAsync(host.Wifi))["processing"]!["rotationDegrees"]!);

        // A 1:1 crop of the 160x96 frame keeps its aspect: 96 columns in the middle, black (Y 16) on each side.
        await host.Wifi.PostAsync("/api/processing", Json("""{"aspectRatio":"1:1"}"""));
        // 160 × 96 × 3 / 2 = 23040 bytes per NV12 frame.
        const int frameSize = 160 * 96 * 3 / 2;
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(250))
        {
            var bytes = await File.ReadAllBytesAsync(host.SinkPath);
            // Rounds the file length down to whole frames and steps back one, skipping any partly
            // written frame. For example, 50000 bytes gives 50000 / 23040 = 2, so the frame at
            // 46080 − 23040 = 23040 is read. At least one whole frame must be present.
            var frame = bytes[(bytes.Length / frameSize * frameSize - frameSize)..][..frameSize];
            // Checks the first and last luma byte of each of the 96 rows. A 96-wide picture
            // centred in 160 leaves (160 − 96) / 2 = 32 black columns on each side.
            if (Enumerable.Range(0, 96).All(row => frame[row * 160] == 16 && frame[row * 160 + 159] == 16)) break;
            Assert.True(DateTime.UtcNow < deadline, "The sink's frames are not pillarboxed.");
        }
        // Resets processing so later tests see unprocessed frames.
        await host.Wifi.PostAsync("/api/processing", Json("{}"));

        await host.Wifi.PostAsync("/api/connection", Json("""{"mode":"usb"}"""));
        Assert.Equal("usb", (string)(await host.ConnectedStateAsync(host.Wifi))["connectionMode"]!);
        await host.Wifi.PostAsync("/api/connection", Json("""{"mode":"wifi","host":"127.0.0.1"}"""));
        Assert.Equal("wifi", (string)(await host.ConnectedStateAsync(host.Wifi))["connectionMode"]!);
    }

    [Fact]
    public async Task Discover_FindsStandInAtConfiguredAddress()
    {
        var devices = JsonNode.Parse(await host.Wifi.GetStringAsync("/api/discover"))!.AsArray();
        Assert.Contains(devices, d => (string)d!["name"]! == "StandIn" && (string)d["ipAddress"]! == "127.0.0.1" && (int)d["controlPort"]! == host.ControlPort);
    }

    [Fact]
    public async Task Presets_SaveListApplyDelete()
    {
        await host.ConnectedStateAsync(host.Wifi, Decoding);
        // ISO 800 is saved into the preset and then changed to 100, so only a real apply can bring
        // the reported value back to 800.
        await host.Wifi.PostAsync("/api/params", Json("""{"iso":800}"""));
        Assert.True((await host.Wifi.PostAsync("/api/presets/Desk", null)).IsSuccessStatusCode);
        await host.Wifi.PostAsync("/api/params", Json("""{"iso":100}"""));
        Assert.Contains("\"Desk\"", await host.Wifi.GetStringAsync("/api/presets"));

        // A saved preset carries processing, so applying it restarts the session before the stream and params go out.
        Assert.Equal(HttpStatusCode.OK, (await host.Wifi.PostAsync("/api/presets/Desk/apply", null)).StatusCode);
        Assert.Equal(800, (int)(await host.ConnectedStateAsync(host.Wifi))["activeParams"]!["iso"]!);
        var missing = await host.Wifi.PostAsync("/api/presets/Gone/apply", null);
        Assert.Contains("Preset 'Gone' not found.", await missing.Content.ReadAsStringAsync());

        // The first delete removes the preset; a second delete of the same name gives 404.
        Assert.Equal(HttpStatusCode.OK, (await host.Wifi.DeleteAsync("/api/presets/Desk")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Wifi.DeleteAsync("/api/presets/Desk")).StatusCode);
    }

    [Fact]
    public async Task Preview_StreamsJpegParts()
    {
        await host.ConnectedStateAsync(host.Wifi);
        // ResponseHeadersRead returns as soon as the headers arrive; otherwise the client would
        // try to buffer a multipart stream that never ends.
        using var response = await host.Wifi.GetAsync("/api/preview.mjpeg", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("multipart/x-mixed-replace; boundary=frame", response.Content.Headers.ContentType!.ToString());
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(), Encoding.Latin1);
        var buffer = new char[4096];
        var text = new StringBuilder();
        while (!text.ToString().Contains("\r\n\r\n\u00FF\u00D8")) text.Append(buffer, 0, await reader.ReadAsync(buffer, new CancellationTokenSource(20_000).Token));
        Assert.StartsWith("--frame\r\nContent-Type: image/jpeg", text.ToString());
    }
}
