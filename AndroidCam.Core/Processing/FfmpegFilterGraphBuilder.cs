/*
 * Turns ImageProcessingSettings into a comma-joined FFmpeg video filter chain and reports the
 * frame size after rotation. BuildVideoFilter clamps each setting and appends filters in a fixed
 * order: crop and scale, rotation, flips, eq, unsharp, lut3d, then the preview scale. It returns
 * null when no filter is needed. GetOutputDimensions uses the same rotation normalization, so the
 * size it reports matches the rotation step of the chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AndroidCam.Core.Processing;

/// <summary>
/// Static utility class for building FFmpeg filter graphs from <see cref="ImageProcessingSettings"/>.
/// </summary>
public static class FfmpegFilterGraphBuilder
{
    /// <summary>
    /// Computes the final output dimensions after rotation.
    /// </summary>
    public static (int Width, int Height) GetOutputDimensions(ImageProcessingSettings settings, int inputWidth, int inputHeight)
    {
        // This maps negative angles into 0..359, so -90 becomes ((-90 % 360) + 360) % 360 = 270.
        // Angles that are not a multiple of 90, such as 45, keep the input size.
        int normRotate = ((settings.RotationDegrees % 360) + 360) % 360;

        // For 90 and 270 degree rotations, dimensions are swapped
        if (normRotate == 90 || normRotate == 270)
        {
            return (inputHeight, inputWidth);
        }

        return (inputWidth, inputHeight);
    }

    /// <summary>
    /// Constructs the FFmpeg video filter string tailored to the given settings and target resolution.
    /// Filter execution order:
    /// 1. Zoom + Pan + Aspect Crop via `crop` math + `scale`
    /// 2. Rotation via `transpose` / `hflip,vflip`
    /// 3. Flip via `hflip` / `vflip`
    /// 4. Brightness / Contrast / Saturation / Gamma via `eq=...`
    /// 5. Sharpness via `unsharp`
    /// 6. LUT via `lut3d=...`
    /// </summary>
    public static string? BuildVideoFilter(
        ImageProcessingSettings settings,
        int outputWidth,
        int outputHeight,
        int? previewMaxWidth = null)
    {
        List<string> filters = new();
        CultureInfo invariant = CultureInfo.InvariantCulture;

        double zoom = Math.Clamp(settings.DigitalZoom, 1.0, 4.0);
        double panX = Math.Clamp(settings.PanX, -1.0, 1.0);
        double panY = Math.Clamp(settings.PanY, -1.0, 1.0);

        double? targetAspect = ParseAspectRatio(settings.AspectRatio);

        // 1. Digital Zoom / Pan / Crop & Scale back to target output dimensions
        if (zoom > 1.001 || targetAspect.HasValue)
        {
            // Math.Max avoids a division by zero when the height is 0.
            double inputAspect = (double)outputWidth / Math.Max(outputHeight, 1);
            double cropWidth = outputWidth / zoom;
            double cropHeight = outputHeight / zoom;

            if (targetAspect.HasValue)
            {
                // Take a 1920x1080 output (aspect 1.778) at zoom 1 with a target of 1:1. The
                // target is narrower, so cropWidth becomes 1080 * 1 = 1080 and the crop is
                // 1080x1080.
                if (targetAspect.Value < inputAspect)
                {
                    // Target is narrower / taller than input aspect: constrain width
                    cropWidth = cropHeight * targetAspect.Value;
                }
                else
                {
                    // Target is wider / shorter than input aspect: constrain height
                    cropHeight = cropWidth / targetAspect.Value;
                }
            }

            // Ensure crop dimensions are clamped to bounds and stay even for codec friendliness
            int cw = MakeEven(Math.Clamp((int)Math.Round(cropWidth), 64, outputWidth));
            // The lower bound is 64 and the upper bound is the output size. If the output is under
            // 64, Math.Clamp throws because min exceeds max. At zoom 1.5, 1920 / 1.5 gives a crop
            // width of 1280.
            int ch = MakeEven(Math.Clamp((int)Math.Round(cropHeight), 64, outputHeight));

            int maxOffsetX = Math.Max(0, outputWidth - cw);
            int maxOffsetY = Math.Max(0, outputHeight - ch);

            // Compute crop offsets using panning
            int cropX = (int)Math.Round((panX + 1.0) * 0.5 * maxOffsetX);
            // A pan of -1 puts the crop at the left or top edge, 0 centres it and +1 puts it at
            // the far edge. For example, with maxOffsetX = 640 and panX = 0, cropX is 320.
            int cropY = (int)Math.Round((panY + 1.0) * 0.5 * maxOffsetY);

            filters.Add($"crop={cw}:{ch}:{cropX}:{cropY}");
            // Whatever the crop, this step always leaves a frame of outputWidth x outputHeight. An
            // aspect crop is fitted inside it and padded with black, so its aspect ratio is kept.
            filters.Add(targetAspect.HasValue
                ? $"scale={outputWidth}:{outputHeight}:force_original_aspect_ratio=decrease:force_divisible_by=2,pad={outputWidth}:{outputHeight}:-1:-1"
                : $"scale={outputWidth}:{outputHeight}");
        }

        // 2. Rotation
        int normRotate = ((settings.RotationDegrees % 360) + 360) % 360;
        // Only the angles 90, 180 and 270 add a filter. The 180 case is made from two flips.
        switch (normRotate)
        {
            case 90:
                filters.Add("transpose=1"); // 90 degrees clockwise
                break;
            case 180:
                filters.Add("hflip,vflip");
                break;
            case 270:
                filters.Add("transpose=2"); // 90 degrees counter-clockwise
                break;
        }

        // 3. Horizontal / Vertical Flip
        if (settings.FlipHorizontal)
        {
            // The flips come after rotation, so they act on the axes of the rotated image.
            filters.Add("hflip");
        }
        if (settings.FlipVertical)
        {
            filters.Add("vflip");
        }

        // 4. Color correction (eq)
        if (Math.Abs(settings.Brightness) >= 0.001 ||
            Math.Abs(settings.Contrast - 1.0) >= 0.001 ||
            Math.Abs(settings.Saturation - 1.0) >= 0.001 ||
            Math.Abs(settings.Gamma - 1.0) >= 0.001)
        {
            // These clamps apply only once inside the block. The test for entering it uses the raw
            // values.
            double b = Math.Clamp(settings.Brightness, -0.5, 0.5);
            double c = Math.Clamp(settings.Contrast, 0.5, 2.0);
            double s = Math.Clamp(settings.Saturation, 0.0, 2.0);
            double g = Math.Clamp(settings.Gamma, 0.5, 2.0);
            // The invariant culture keeps '.' as the decimal sign, because a comma would split the
            // filter chain.
            filters.Add(string.Format(invariant, "eq=brightness={0:F3}:contrast={1:F3}:saturation={2:F3}:gamma={3:F3}", b, c, s, g));
        }

        // 5. Sharpness (unsharp)
        if (settings.Sharpness >= 0.05)
        {
            // Any value from 0.001 up to 0.05 is non-identity but adds no filter. In the filter
            // string, the luma matrix is 5x5 with the given amount, and the chroma amount is 0.
            double sharpAmt = Math.Clamp(settings.Sharpness, 0.0, 2.0);
            filters.Add(string.Format(invariant, "unsharp=5:5:{0:F2}:5:5:0.0", sharpAmt));
        }

        // 6. LUT 3D (.cube)
        if (!string.IsNullOrWhiteSpace(settings.LutPath) && File.Exists(settings.LutPath))
        {
            // Sanitize path for FFmpeg lut3d: forward slashes, escape colon
            string safeLutPath = settings.LutPath
                .Replace("\\", "/")
                .Replace(":", "\\:");
            // A path that does not exist when the chain is built is skipped without error.
            // Escaping turns C:\luts\a.cube into C\:/luts/a.cube.
            filters.Add($"lut3d=file='{safeLutPath}'");
        }

        // 7. Preview Resizing (if requested)
        if (previewMaxWidth.HasValue)
        {
            // A height of -2 keeps the aspect ratio and makes the height even. Because this filter
            // comes last, it sizes the final image.
            filters.Add($"scale={previewMaxWidth.Value}:-2");
        }

        // Returning null lets a caller skip the filter option entirely.
        return filters.Count > 0 ? string.Join(',', filters) : null;
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming. "original", null or any unknown ratio
    /// gives null, so no aspect crop is made.
    /// </summary>
    private static double? ParseAspectRatio(string? ratio) => ratio?.Trim() switch
    {
        "16:9" => 16.0 / 9.0,
        "4:3" => 4.0 / 3.0,
        "1:1" => 1.0,
        "9:16" => 9.0 / 16.0,
        _ => null
    };

    /// <summary>
    /// Odd values are rounded down, so 1081 becomes 1080.
    /// </summary>
    private static int MakeEven(int value) => value % 2 == 0 ? value : value - 1;
}
