using System;

namespace AndroidCam.Core.Processing;

/// <summary>
/// Encapsulates the camera image processing parameters (zoom, pan, aspect ratio, rotation, flip, and color adjustments).
/// </summary>
public sealed record ImageProcessingSettings(
    double DigitalZoom = 1.0,
    double PanX = 0.0,
    double PanY = 0.0,
    string AspectRatio = "original",
    int RotationDegrees = 0,
    bool FlipHorizontal = false,
    bool FlipVertical = false,
    double Brightness = 0.0,
    double Contrast = 1.0,
    double Saturation = 1.0,
    double Gamma = 1.0,
    double Sharpness = 0.0,
    string? LutPath = null,
    double LutIntensity = 1.0)
{
    /// <summary>
    /// Indicates whether the current settings are completely transparent / neutral.
    /// </summary>
    public bool IsIdentity =>
        Math.Abs(DigitalZoom - 1.0) < 0.001 &&
        Math.Abs(PanX) < 0.001 &&
        Math.Abs(PanY) < 0.001 &&
        string.Equals(AspectRatio, "original", StringComparison.OrdinalIgnoreCase) &&
        RotationDegrees % 360 == 0 &&
        !FlipHorizontal &&
        !FlipVertical &&
        Math.Abs(Brightness) < 0.001 &&
        Math.Abs(Contrast - 1.0) < 0.001 &&
        Math.Abs(Saturation - 1.0) < 0.001 &&
        Math.Abs(Gamma - 1.0) < 0.001 &&
        Math.Abs(Sharpness) < 0.001 &&
        string.IsNullOrWhiteSpace(LutPath);
}
