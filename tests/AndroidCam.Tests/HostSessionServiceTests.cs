/*
 * Unit test of HostSessionService built from real parts, with a fresh preset folder per session.
 * It checks the startup options and how connection targets are normalised. "WiFi" becomes "wifi"
 * with the host trimmed. An unknown mode such as "bluetooth" falls back to "usb" with host
 * 127.0.0.1.
 */
using AndroidCam.Core.Platform;
using AndroidCam.Core.Presets;
using AndroidCam.Core.Video;
using AndroidCam.Host;
using Xunit;

namespace AndroidCam.Tests;

public class HostSessionServiceTests
{
    private static HostSessionService CreateSession(params string[] args) =>
        new(new GenericPlatformAdapter(), HostOptions.Parse(args), new UiWebSocketHub(), new MjpegPreviewService(),
            new PresetStore(Path.Combine(Path.GetTempPath(), "androidcam-tests", Guid.NewGuid().ToString("N"))));

    [Fact]
    public void UpdateConnectionTarget_NormalisesModeAndHost()
    {
        // --no-adb makes the session start in wifi mode, and --width sets the active stream width.
        var session = CreateSession("--no-adb", "--width", "640", "--height", "480");
        Assert.Equal("wifi", session.GetSnapshot().ConnectionMode);
        Assert.Equal(640, session.GetSnapshot().ActiveStream.Width);

        session.UpdateConnectionTarget(new ConnectionTargetRequest("WiFi", " phone.local "));
        Assert.Equal(("wifi", "phone.local"), (session.GetSnapshot().ConnectionMode, session.GetSnapshot().TargetHost));

        session.UpdateConnectionTarget(new ConnectionTargetRequest("bluetooth", "phone.local"));
        Assert.Equal(("usb", "127.0.0.1"), (session.GetSnapshot().ConnectionMode, session.GetSnapshot().TargetHost));
    }
}
