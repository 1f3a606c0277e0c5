/*
 * Runs a phone-webcam session as a hosted background loop and keeps the shared state that the web
 * UI reads. ExecuteAsync opens one virtual camera sink for the life of the service. It then
 * repeats sessions: in USB mode it waits for an adb device, forwards ports and may launch the
 * phone service, then runs the control and video loops side by side until either ends. Video
 * packets start an ffmpeg decoder on the first packet, and each decoded frame goes to the sink and
 * then to the preview. The public methods change settings under _stateLock, and UI pushes go out
 * through BroadcastState.
 */
using System;
using System.Text.Json.Nodes;
using AndroidCam.Core.Adb;
using AndroidCam.Core.Control;
using AndroidCam.Core.Platform;
using AndroidCam.Core.Processing;
using AndroidCam.Core.Protocol;
using AndroidCam.Core.Presets;
using AndroidCam.Core.Sinks;
using AndroidCam.Core.Video;
using Microsoft.Extensions.Hosting;

namespace AndroidCam.Host;

/// <summary>
/// Owns the session lifecycle and acts as the single place where control replies, decoder stats and
/// UI changes meet, so every mutable field below is read and written only while holding _stateLock.
/// </summary>
public sealed class HostSessionService : BackgroundService
{
    private readonly IPlatformAdapter _platform;
    private readonly HostOptions _options;
    private readonly UiWebSocketHub _uiHub;
    private readonly MjpegPreviewService _previewService;
    private readonly PresetStore _presetStore;
    private readonly ControlWebSocketClient _controlClient = new();
    private readonly VideoStreamClient _videoClient = new();
    /// <summary>
    /// Guards all mutable session fields. Client events, decoder callbacks and API calls can run on
    /// different threads, and GetSnapshot copies everything under this one lock.
    /// </summary>
    private readonly object _stateLock = new();

    private bool _privacyPaused;
    /// <summary>
    /// Token source of the session now running, or null between sessions. UpdateProcessing and
    /// UpdateConnectionTarget cancel it to force a reconnect that picks up their new values.
    /// </summary>
    private CancellationTokenSource? _activeSessionCts;
    /// <summary>
    /// Set once ExecuteAsync creates the sink, so SetPrivacyPausedAsync can switch its state from
    /// outside the loop.
    /// </summary>
    private IVirtualCameraSink? _activeSink;
    private string _connectionMode = "usb";
    private string _targetHost = "127.0.0.1";
    /// <summary>
    /// Starting processing values: ImageProcessingSettings' neutral defaults, which leave the
    /// picture unchanged.
    /// </summary>
    private ImageProcessingSettings _processing = new();
    private string _sinkName = "VirtualCamSink";
    private bool _deviceConnected;
    private string? _deviceSerial;
    private string? _deviceModel;
    private bool _controlConnected;
    private bool _videoConnected;
    private HelloMessage? _hello;
    private CapabilitiesMessage? _capabilities;
    /// <summary>
    /// Local record of the stream the phone was last told to use. It changes only after an
    /// acknowledged ConfigureStreamAsync, or when reported capabilities lack its camera id.
    /// </summary>
    private ConfigureStreamRequest _activeStream;
    /// <summary>
    /// Host-side copy of the camera parameters, merged key by key from acknowledged SetParamsAsync
    /// calls.
    /// </summary>
    private JsonObject _activeParams = CreateDefaultParams();
    private TelemetryMessage? _telemetry;
    private VideoReceiveStats? _usbRxStats;
    private DecoderStats? _decoderStats;

    public HostSessionService(
        IPlatformAdapter platform,
        HostOptions options,
        UiWebSocketHub uiHub,
        MjpegPreviewService previewService,
        PresetStore presetStore)
    {
        _platform = platform;
        _options = options;
        _uiHub = uiHub;
        _previewService = previewService;
        _presetStore = presetStore;
        // Starting stream request, used until the UI or a preset configures another: camera "0",
        // H.264 at 18,000,000 bps, a keyframe every 2 seconds, and size and rate from the options.
        _activeStream = new ConfigureStreamRequest(
            CameraId: "0",
            Width: options.Width,
            Height: options.Height,
            Fps: options.Fps,
            Codec: "h264",
            BitrateBps: 18_000_000,
            KeyframeIntervalSec: 2);
        // With --no-adb there is no device to forward through, so the loop starts in Wi-Fi mode
        // against options.Host.
        _connectionMode = options.NoAdb ? "wifi" : "usb";
        _targetHost = options.Host;

        // The handlers below run on the control client's side, so each one stores its value under
        // the lock and broadcasts after releasing it.
        _controlClient.HelloReceived += hello =>
        {
            lock (_stateLock)
            {
                _hello = hello;
            }
            BroadcastState();
        };

        _controlClient.CapabilitiesReceived += caps =>
        {
            lock (_stateLock)
            {
                _capabilities = caps;
                // Keeps the selected camera valid. For example, if the active id is "0" and the
                // phone reports only "1" and "2", the active id becomes "1". This changes only
                // local state and sends nothing to the phone.
                if (caps.Cameras.Count > 0 && !caps.Cameras.Any(c => c.Id == _activeStream.CameraId))
                {
                    _activeStream = _activeStream with { CameraId = caps.Cameras[0].Id };
                }
            }
            BroadcastState();
        };

        _controlClient.TelemetryReceived += telemetry =>
        {
            lock (_stateLock)
            {
                _telemetry = telemetry;
            }
            // Telemetry goes out as its own "telemetry" message rather than a full state snapshot.
            _uiHub.Broadcast("telemetry", telemetry);
        };

        _controlClient.ConnectionStateChanged += connected =>
        {
            lock (_stateLock)
            {
                _controlConnected = connected;
            }
            BroadcastState();
        };
    }

    /// <summary>
    /// Builds an immutable view for the UI. _activeParams is deep-cloned so later merges into the
    /// live object cannot change a snapshot already handed out.
    /// </summary>
    public HostStateSnapshot GetSnapshot()
    {
        lock (_stateLock)
        {
            return new HostStateSnapshot(
                PlatformName: _platform.PlatformName,
                SinkName: _sinkName,
                ConnectionMode: _connectionMode,
                TargetHost: _targetHost,
                PrivacyPaused: _privacyPaused,
                DeviceConnected: _deviceConnected,
                DeviceSerial: _deviceSerial,
                DeviceModel: _deviceModel,
                ControlConnected: _controlConnected,
                VideoConnected: _videoConnected,
                Phone: _hello,
                Capabilities: _capabilities,
                ActiveStream: _activeStream,
                ActiveParams: (JsonObject)_activeParams.DeepClone(),
                Processing: _processing,
                Telemetry: _telemetry,
                UsbReceiverStats: _usbRxStats,
                DecoderStats: _decoderStats);
        }
    }

    public async Task<ControlAck> ConfigureStreamAsync(ConfigureStreamRequest request, CancellationToken cancellationToken)
    {
        // The phone decides whether the stream request is accepted. Local state, the preview reset
        // and the broadcast happen only on an Ok ack, so a rejected request leaves the previous
        // stream recorded.
        var ack = await _controlClient.ConfigureStreamAsync(request, cancellationToken);
        if (ack.Ok)
        {
            lock (_stateLock)
            {
                _activeStream = request;
            }
            // Frame size or codec may have changed, so the preview drops what it holds for the old
            // stream.
            _previewService.ResetStream();
            BroadcastState();
        }

        return ack;
    }

    /// <summary>
    /// Sends a partial parameter set and, once it is acknowledged, merges each key into
    /// _activeParams. Keys not in the request keep their old values, and a key sent as null is
    /// stored as null.
    /// </summary>
    public async Task<ControlAck> SetParamsAsync(JsonObject partialParams, CancellationToken cancellationToken)
    {
        var ack = await _controlClient.SetParamsAsync(partialParams, cancellationToken);
        if (ack.Ok)
        {
            lock (_stateLock)
            {
                foreach (var kv in partialParams)
                {
                    // Values are deep-cloned because a System.Text.Json node can belong to only
                    // one parent, and partialParams still owns the originals.
                    _activeParams[kv.Key] = kv.Value?.DeepClone();
                }
            }
            BroadcastState();
        }

        return ack;
    }

    public Task<ControlAck> TriggerFocusAsync(TriggerFocusRequest request, CancellationToken cancellationToken) =>
        _controlClient.TriggerFocusAsync(request, cancellationToken);

    public Task RequestKeyFrameAsync(CancellationToken cancellationToken) => _controlClient.RequestKeyFrameAsync(cancellationToken);

    /// <summary>
    /// Records the pause flag under the lock, then sets the sink state outside it because the call
    /// is asynchronous. PrivacyPaused wins; otherwise the sink is Streaming only while video is
    /// connected, else Disconnected.
    /// </summary>
    public async Task SetPrivacyPausedAsync(bool paused, CancellationToken cancellationToken)
    {
        IVirtualCameraSink? sink;
        bool hasVideo;
        lock (_stateLock)
        {
            _privacyPaused = paused;
            sink = _activeSink;
            hasVideo = _videoConnected;
        }

        if (sink is not null)
        {
            var state = paused
                ? VirtualCameraState.PrivacyPaused
                : (hasVideo ? VirtualCameraState.Streaming : VirtualCameraState.Disconnected);
            await sink.SetStateAsync(state, cancellationToken);
        }

        BroadcastState();
    }

    /// <summary>
    /// Decoder filters are fixed when the decoder starts, so the running session is cancelled.
    /// ExecuteAsync then reconnects and the next first packet builds a decoder with the new
    /// settings.
    /// </summary>
    public void UpdateProcessing(ImageProcessingSettings settings)
    {
        CancellationTokenSource? cts;
        lock (_stateLock)
        {
            _processing = settings;
            cts = _activeSessionCts;
        }

        // Cancel is called outside the lock. When no session is running the token is null and only
        // the stored settings change.
        cts?.Cancel();
        BroadcastState();
    }

    /// <summary>
    /// Normalises the target. Any mode other than "wifi" (case-insensitive) becomes "usb". Only
    /// Wi-Fi with a non-blank host keeps that host, trimmed; every other case falls back to
    /// 127.0.0.1. The session is then cancelled so the loop reconnects to the new target.
    /// </summary>
    public void UpdateConnectionTarget(ConnectionTargetRequest request)
    {
        CancellationTokenSource? cts;
        lock (_stateLock)
        {
            _connectionMode = string.Equals(request.Mode, "wifi", StringComparison.OrdinalIgnoreCase) ? "wifi" : "usb";
            _targetHost = _connectionMode == "wifi" && !string.IsNullOrWhiteSpace(request.Host)
                ? request.Host.Trim()
                : "127.0.0.1";
            cts = _activeSessionCts;
        }

        cts?.Cancel();
        BroadcastState();
    }

    /// <summary>
    /// Copies stream, params and processing under the lock so the saved preset is one consistent
    /// state, even if a change lands while the store writes.
    /// </summary>
    public async Task<CameraPreset> SaveCurrentAsPresetAsync(string name, CancellationToken cancellationToken)
    {
        ConfigureStreamRequest stream;
        JsonObject activeParams;
        ImageProcessingSettings processing;
        lock (_stateLock)
        {
            stream = _activeStream;
            activeParams = (JsonObject)_activeParams.DeepClone();
            processing = _processing;
        }

        return await _presetStore.SaveAsync(name, stream, activeParams, cancellationToken, processing);
    }

    /// <summary>
    /// Applies a preset in a fixed order. Processing goes first, which may restart the session. The
    /// stream comes next, and a rejected stream returns that ack without sending params. The params
    /// ack becomes the result.
    /// </summary>
    public async Task<ControlAck> ApplyPresetAsync(string name, CancellationToken cancellationToken)
    {
        var preset = await _presetStore.GetAsync(name, cancellationToken);
        if (preset is null)
        {
            // A missing preset is reported as a failed ack rather than an exception.
            return new ControlAck(false, $"Preset '{name}' not found.");
        }

        if (preset.Processing is not null) UpdateProcessing(preset.Processing);

        if (preset.Stream is not null)
        {
            var ack = await ConfigureStreamAsync(preset.Stream, cancellationToken);
            if (!ack.Ok) return ack;
        }

        return await SetParamsAsync(preset.Params, cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        AdbDeviceManager? adbManager = null;
        // ADB is optional. If its executable is not found the service keeps running with
        // adbManager null, and the USB branch below is then skipped, connecting straight to the
        // stored host.
        if (!_options.NoAdb)
        {
            try
            {
                adbManager = new AdbDeviceManager();
                Console.WriteLine($"Using ADB: {adbManager.AdbPath}");
            }
            catch (FileNotFoundException ex)
            {
                Console.Error.WriteLine($"Warning: {ex.Message} Running in --no-adb mode.");
            }
        }

        // One sink serves every reconnect. It is opened once here and disposed in the outer
        // finally, even if opening or the loop throws.
        var sink = _platform.CreateVirtualCameraSink();
        try
        {
            // Opened first, so the name read below tells whether the device is active.
            await sink.OpenAsync(_options.Width, _options.Height, _options.Fps, stoppingToken);
            lock (_stateLock)
            {
                _activeSink = sink;
                _sinkName = sink.Name;
            }
            BroadcastState();

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    string host;
                    string mode;
                    // Mode and host are read once per session, so a change made mid-session
                    // applies only after the cancel-and-reconnect it triggers.
                    lock (_stateLock)
                    {
                        mode = _connectionMode;
                        host = _targetHost;
                    }

                    if (mode == "usb" && adbManager is not null)
                    {
                        // A null result means cancellation was seen before a device appeared, so
                        // the service stops instead of retrying.
                        var device = await WaitForDeviceAsync(adbManager, _options.DeviceSerial, stoppingToken);
                        if (device is null)
                        {
                            break;
                        }

                        lock (_stateLock)
                        {
                            _deviceConnected = true;
                            _deviceSerial = device.Serial;
                            _deviceModel = device.Model;
                        }
                        BroadcastState();

                        await adbManager.ForwardPortsAsync(device.Serial, _options.ControlPort, _options.VideoPort, stoppingToken);

                        // Starts the phone's camera streaming service component over adb so the
                        // ports have something to answer.
                        if (_options.LaunchApp)
                        {
                            await adbManager.StartCameraServiceAsync(
                                device.Serial,
                                "app.elnomex.androidcam/.service.CameraStreamService",
                                stoppingToken);
                        }
                    }

                    // Linked to stoppingToken so shutdown also ends the session, while cancelling
                    // it alone ends just this session.
                    using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    lock (_stateLock)
                    {
                        _activeSessionCts = sessionCts;
                    }

                    var controlTask = RunControlLoopAsync(host, sessionCts.Token);
                    var videoTask = RunVideoLoopAsync(host, sink, sessionCts.Token);

                    // Whichever loop ends first ends the session. The other is cancelled, and both
                    // are awaited with their errors discarded, so a failed loop leads to a retry
                    // rather than a crash.
                    await Task.WhenAny(controlTask, videoTask);
                    await sessionCts.CancelAsync();
                    try
                    {
                        await Task.WhenAll(controlTask, videoTask);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        lock (_stateLock)
                        {
                            // Clears the field only if it still holds this session's source, so a
                            // reference to a disposed source is never left for the cancel calls.
                            if (ReferenceEquals(_activeSessionCts, sessionCts))
                            {
                                _activeSessionCts = null;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Session error: {ex.Message}. Retrying in 2s...");
                }

                // Reached after every session end or handled error. It marks everything
                // disconnected and, unless privacy is paused, shows the waiting state on the sink.
                bool paused;
                lock (_stateLock)
                {
                    _deviceConnected = false;
                    _controlConnected = false;
                    _videoConnected = false;
                    paused = _privacyPaused;
                }
                if (!paused)
                {
                    await sink.SetStateAsync(VirtualCameraState.Disconnected, stoppingToken);
                }
                BroadcastState();

                try
                {
                    // Fixed two-second back-off before reconnecting; a shutdown during the wait
                    // exits the loop.
                    await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // CancellationToken.None lets the sink close even though stoppingToken is usually
            // cancelled by this point.
            await sink.CloseAsync(CancellationToken.None);
        }
        finally
        {
            if (sink is not null)
            {
                await sink.DisposeAsync();
            }
        }
    }

    private async Task RunControlLoopAsync(string host, CancellationToken cancellationToken)
    {
        await _controlClient.RunAsync(host, _options.ControlPort, cancellationToken);
    }

    /// <summary>
    /// Receives packets until the connection or the token ends. Video is marked connected as soon
    /// as receiving starts; the finally clears the flag and disposes any decoder the session
    /// created.
    /// </summary>
    private async Task RunVideoLoopAsync(string host, IVirtualCameraSink sink, CancellationToken cancellationToken)
    {
        IVideoDecoder? decoder = null;
        bool decoderStarted = false;

        try
        {
            lock (_stateLock)
            {
                _videoConnected = true;
            }
            BroadcastState();

            await _videoClient.ReceiveAsync(host, _options.VideoPort, async (packet, ct) =>
            {
                // With decoding disabled, packets are still received and counted but dropped.
                if (_options.NoDecode)
                {
                    return;
                }

                // The decoder starts lazily on the first packet because the codec id comes from
                // that packet's header. Stream size and processing are captured once here, which
                // is why processing changes need a session restart.
                if (!decoderStarted)
                {
                    ConfigureStreamRequest stream;
                    ImageProcessingSettings processing;
                    lock (_stateLock)
                    {
                        stream = _activeStream;
                        processing = _processing;
                    }

                    var filter = FfmpegFilterGraphBuilder.BuildVideoFilter(
                        processing,
                        stream.Width,
                        stream.Height,
                        null);

                    var outputDimensions = FfmpegFilterGraphBuilder.GetOutputDimensions(
                        processing,
                        stream.Width,
                        stream.Height);

                    decoder = new FfmpegProcessVideoDecoder(
                        ffmpegPath: null,
                        hardwareAccel: _options.SoftwareDecode ? null : _platform.PreferredHardwareAccel,
                        vfExpr: filter);

                    await decoder.StartAsync(
                        targetWidth: outputDimensions.Width,
                        targetHeight: outputDimensions.Height,
                        codecId: packet.Header.CodecId,
                        onFrame: async (frame, frameCt) =>
                        {
                            await sink.WriteFrameAsync(frame, frameCt);
                            await _previewService.SubmitFrameAsync(frame, frameCt);
                        },
                        onStats: stats =>
                        {
                            lock (_stateLock)
                            {
                                _decoderStats = stats;
                            }
                        },
                        ct: ct);
                    decoderStarted = true;
                }

                // Decoder is set whenever decoderStarted is true; the check only guards the
                // nullable local.
                if (decoder is not null)
                {
                    await decoder.SubmitPacketAsync(packet, ct);
                }
            }, stats =>
            {
                lock (_stateLock)
                {
                    _usbRxStats = stats;
                }
            }, cancellationToken);
        }
        finally
        {
            lock (_stateLock)
            {
                _videoConnected = false;
            }
            BroadcastState();
            if (decoder is not null)
            {
                await decoder.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Polls adb once a second for a device in the "device" state, which leaves out other reported
    /// states. A preferred serial matches case-insensitively, and with no serial the first ready
    /// device wins.
    /// </summary>
    private static async Task<AdbDeviceInfo?> WaitForDeviceAsync(AdbDeviceManager adbManager, string? preferredSerial, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var devices = await adbManager.ListDevicesAsync(cancellationToken);
            var candidate = devices.FirstOrDefault(d =>
                string.Equals(d.State, "device", StringComparison.OrdinalIgnoreCase) &&
                (preferredSerial is null || string.Equals(d.Serial, preferredSerial, StringComparison.OrdinalIgnoreCase)));

            if (candidate is not null)
            {
                return candidate;
            }

            // Cancelling during the delay throws OperationCanceledException, which ExecuteAsync
            // treats as shutdown; null comes back only if cancellation is seen at the loop check.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// GetSnapshot takes and releases the lock itself, so callers must not hold _stateLock when
    /// broadcasting.
    /// </summary>
    private void BroadcastState()
    {
        _uiHub.Broadcast("state", GetSnapshot());
    }

    /// <summary>
    /// Starting mirror of the camera parameters before any SetParamsAsync. The exposure of
    /// 16,666,666 ns is one sixtieth of a second.
    /// </summary>
    private static JsonObject CreateDefaultParams() => new()
    {
        ["zoomRatio"] = 1.0,
        ["aeMode"] = "AUTO",
        ["aeLock"] = false,
        ["iso"] = 200,
        ["exposureTimeNs"] = 16_666_666L,
        ["exposureCompensation"] = 0,
        ["antiBanding"] = "50HZ",
        ["afMode"] = "CONTINUOUS_VIDEO",
        ["afLock"] = false,
        ["focusDistance"] = 0.0,
        ["wbMode"] = "AUTO",
        ["awbLock"] = false,
        ["wbKelvin"] = 5200,
        ["wbTint"] = 0,
        ["ois"] = true,
        ["eis"] = false,
        ["noiseReduction"] = "FAST",
        ["edgeMode"] = "FAST",
        ["torch"] = false,
        ["torchStrength"] = 1,
        ["blackoutScreen"] = false,
    };
}
