/*
 * Immutable records holding a camera's reported bounds for zoom, whole-number, long-number and
 * exposure-compensation settings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AndroidCam.Core.Protocol;

/// <summary>
/// Record equality compares Presets by list reference, not by element values.
/// </summary>
public sealed record ZoomRangeCapability(double Min, double Max, IReadOnlyList<double> Presets);
public sealed record IntRangeCapability(int Min, int Max);
public sealed record LongRangeCapability(long Min, long Max);
public sealed record ExposureCompensationRangeCapability(int Min, int Max, double Step);
