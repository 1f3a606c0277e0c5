/*
 * Builds a placeholder NV12 frame: a dark vertical gradient with a centred bar. Its tint depends
 * on whether the camera state is PrivacyPaused.
 */
namespace AndroidCam.Core.Sinks;

public static class Nv12SlateGenerator
{
    public static byte[] CreateSlate(int width, int height, VirtualCameraState state)
    {
        var ySize = width * height;
        // The interleaved UV plane is half the size of the luma plane, one U,V pair per 2x2 pixel
        // block.
        var uvSize = ySize / 2;
        var buffer = new byte[ySize + uvSize];

        var darkLuma = (byte)(state == VirtualCameraState.PrivacyPaused ? 28 : 22);
        var u = (byte)(state == VirtualCameraState.PrivacyPaused ? 134 : 140);
        var v = (byte)(state == VirtualCameraState.PrivacyPaused ? 126 : 122);

        // The bar is about one seventh of the height and one third of the width. For example, at
        // 1280x720 it covers rows 309 to 411 and columns 427 to 852.
        var barTop = height / 2 - height / 14;
        var barBottom = height / 2 + height / 14;
        var barLeft = width / 2 - width / 6;
        var barRight = width / 2 + width / 6;

        for (var row = 0; row < height; row++)
        {
            // Brightens by up to 11 from top to bottom, clamped to 16 to 235. For example, at
            // height 720, row 719 gets 22 + 11 = 33.
            var gradient = (byte)Math.Clamp(darkLuma + row * 12 / Math.Max(height, 1), 16, 235);
            var rowOffset = row * width;
            buffer.AsSpan(rowOffset, width).Fill(gradient);

            if (row >= barTop && row <= barBottom)
            {
                // The three top and three bottom rows of the bar are drawn at a fixed 96, which
                // forms the bar's edges.
                var barLuma = row <= barTop + 2 || row >= barBottom - 2 ? (byte)96 : (byte)(gradient + 12);
                buffer.AsSpan(rowOffset + barLeft, barRight - barLeft).Fill(barLuma);
            }
        }

        // Fills every chroma pair with the same U and V values, giving the whole frame one tint.
        for (var uvIndex = ySize; uvIndex < buffer.Length; uvIndex += 2)
        {
            buffer[uvIndex] = u;
            buffer[uvIndex + 1] = v;
        }

        return buffer;
    }
}
