/*
 * Immutable positional records describe every camera's features, and a message record bundles the
 * whole camera list for sending together.
 */
using System.Collections.Generic;

namespace AndroidCam.Core.Protocol;

/// <summary>
/// Record equality compares the list properties by reference, so equal contents in separate lists
/// still compare unequal.
/// </summary>
public sealed record CameraCapability(
    string Id,
    string Facing,
    string Label,
    string HardwareLevel,
    IReadOnlyList<string> PhysicalIds,
    IReadOnlyList<ResolutionCapability> Resolutions,
    ZoomRangeCapability ZoomRange,
    IntRangeCapability IsoRange,
    LongRangeCapability ExposureTimeNsRange,
    ExposureCompensationRangeCapability ExposureCompensationRange,
    double MinFocusDistance,
    bool SupportsManualFocus,
    bool SupportsManualExposure,
    bool SupportsManualWb,
    bool SupportsOis,
    bool SupportsEis,
    bool SupportsTorch,
    int MaxTorchStrength,
    IReadOnlyList<string> AntiBandingModes,
    IReadOnlyList<string> NoiseReductionModes,
    IReadOnlyList<string> EdgeModes);

/// <summary>
/// Type has no default, so every sender must supply its value explicitly.
/// </summary>
public sealed record CapabilitiesMessage(
    string Type,
    IReadOnlyList<CameraCapability> Cameras);
