/*
 * Immutable records define the link's payloads: a focus request, a telemetry message grouping
 * optional stream, camera and device sections, and a control reply.
 */
using System.Text.Json.Serialization;

namespace AndroidCam.Core.Protocol;
/// <summary>
/// MeterAe is true unless the caller passes false.
/// </summary>
public sealed record TriggerFocusRequest(double X, double Y, bool MeterAe = true);

public sealed record StreamTelemetry(
    bool Active,
    double ActualFps,
    long ActualBitrateBps,
    int DroppedFrames);

public sealed record CameraTelemetry(
    int? Iso,
    long? ExposureTimeNs,
    double? FocusDistance,
    string? AfState,
    string? AeState,
    string? AwbState);

public sealed record DeviceTelemetry(
    int BatteryPercent,
    bool Charging,
    double TemperatureC);

/// <summary>
/// Nullable sections let one message carry any subset of telemetry.
/// </summary>
public sealed record TelemetryMessage(
    string Type,
    StreamTelemetry? Stream,
    CameraTelemetry? Camera,
    DeviceTelemetry? Device);

public sealed record ControlAck(bool Ok, string? ErrorMessage);
