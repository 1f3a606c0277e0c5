/*
 * The session's state as the UI sees it, copied under HostSessionService's lock: served by
 * /api/state and pushed over /ws/ui as "state" messages.
 */
using System.Text.Json.Nodes;
using AndroidCam.Core.Processing;
using AndroidCam.Core.Protocol;
using AndroidCam.Core.Video;

namespace AndroidCam.Host;

public sealed record HostStateSnapshot(
    string PlatformName,
    string SinkName,
    string ConnectionMode,
    string TargetHost,
    bool PrivacyPaused,
    bool DeviceConnected,
    string? DeviceSerial,
    string? DeviceModel,
    bool ControlConnected,
    bool VideoConnected,
    HelloMessage? Phone,
    CapabilitiesMessage? Capabilities,
    ConfigureStreamRequest ActiveStream,
    JsonObject ActiveParams,
    ImageProcessingSettings Processing,
    TelemetryMessage? Telemetry,
    VideoReceiveStats? UsbReceiverStats,
    DecoderStats? DecoderStats);

/// <summary>Body of POST /api/connection: "usb" or "wifi", and the phone's address for Wi-Fi.</summary>
public sealed record ConnectionTargetRequest(string Mode, string? Host);
