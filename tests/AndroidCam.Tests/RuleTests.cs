/*
 * Unit tests of several rules that need no running host. They cover the video packet header round
 * trip and its size limits, filter-graph ordering and output size, preset name sanitising, mDNS
 * query and response parsing, command-line parsing, and the failed acknowledgement when no control
 * connection exists.
 */
using System.Net;
using System.Text.Json.Nodes;
using AndroidCam.Core.Control;
using AndroidCam.Core.Discovery;
using AndroidCam.Core.Presets;
using AndroidCam.Core.Processing;
using AndroidCam.Core.Protocol;
using AndroidCam.Host;
using Xunit;

namespace AndroidCam.Tests;

public class RuleTests
{
    [Fact]
    public void VideoPacketHeader_RoundTripsAndRejectsOversizedPayload()
    {
        var buffer = new byte[VideoPacketHeader.Size];
        var header = new VideoPacketHeader(123456, VideoPacketHeader.MaxPayloadSize, VideoPacketFlags.Keyframe, VideoCodecId.H264, 0);
        header.Write(buffer);
        Assert.Equal(header, VideoPacketHeader.Read(buffer));

        (header with { PayloadSize = VideoPacketHeader.MaxPayloadSize + 1 }).Write(buffer);
        Assert.Throws<InvalidDataException>(() => VideoPacketHeader.Read(buffer));
        Assert.Throws<ArgumentException>(() => VideoPacketHeader.Read(new byte[15]));
    }

    [Fact]
    public void FfmpegFilterGraphBuilder_OrdersCropRotationAndColour()
    {
        Assert.Null(FfmpegFilterGraphBuilder.BuildVideoFilter(new ImageProcessingSettings(), 1920, 1080));
        var settings = new ImageProcessingSettings(AspectRatio: "1:1", RotationDegrees: -90, Brightness: 0.9);
        // With a 1:1 aspect, the crop is 1080x1080 at x = (1920 − 1080) / 2 = 420. It is then
        // scaled and padded back to 1920x1080 before transpose=2 rotates by −90 degrees.
        Assert.Equal("crop=1080:1080:420:0,scale=1920:1080:force_original_aspect_ratio=decrease:force_divisible_by=2,pad=1920:1080:-1:-1,transpose=2,eq=brightness=0.500:contrast=1.000:saturation=1.000:gamma=1.000",
            FfmpegFilterGraphBuilder.BuildVideoFilter(settings, 1920, 1080));
        // The 90-degree rotation swaps the output size from 1920x1080 to 1080x1920.
        Assert.Equal((1080, 1920), FfmpegFilterGraphBuilder.GetOutputDimensions(settings, 1920, 1080));
    }

    [Fact]
    public async Task PresetStore_SanitisesNamesAndRejectsBlank()
    {
        var store = new PresetStore(Path.Combine(Path.GetTempPath(), "androidcam-tests", Guid.NewGuid().ToString("N")));
        // The name is trimmed and keeps its slash as the display name. Lookup and delete use the
        // sanitised key, where the slash becomes an underscore.
        await store.SaveAsync(" Desk/Left ", new ConfigureStreamRequest("0", 640, 480, 30), new JsonObject { ["iso"] = 400 });
        Assert.Equal("Desk/Left", (await store.GetAsync("Desk_Left"))!.Name);
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync("  ", new ConfigureStreamRequest("0", 640, 480, 30), new JsonObject()));
        Assert.True(store.Delete("Desk_Left"));
        Assert.False(store.Delete("Desk/Left"));
    }

    [Fact]
    public void Mdns_QueryIsAQuestionAndResponseGivesNamePortAndAddress()
    {
        var query = MdnsDeviceDiscovery.BuildPtrQuery(MdnsDeviceDiscovery.ServiceName);
        // The query alone is 40 bytes and is not accepted as a response.
        Assert.Equal(40, query.Length);
        Assert.Null(MdnsDeviceDiscovery.TryParseResponse(query, IPAddress.Loopback));

        // A PTR answer "Desk._androidcam._tcp.local" whose name points back at the question's name.
        var response = query.ToArray();
        // Two header bytes of a copy of the query are patched so the parser treats it as a
        // response.
        response[2] = 0x84;
        response[7] = 1;
        byte[] answer = [0xC0, 12, 0, 12, 0, 1, 0, 0, 0, 120, 0, 7, 4, (byte)'D', (byte)'e', (byte)'s', (byte)'k', 0xC0, 12];
        var device = MdnsDeviceDiscovery.TryParseResponse([.. response, .. answer], IPAddress.Parse("192.168.1.20"));
        // The address comes from the sender argument, and the port is the 27190 the parser
        // reports.
        Assert.Equal(new DiscoveredWifiDevice("Desk", "192.168.1.20", 27190), device);
    }

    [Fact]
    public void HostOptions_ParsesValuesSwitchesAndRejectsMissingValue()
    {
        // Unknown switches are skipped, --no-adb takes no value, and the control port keeps its
        // default of 27190.
        var options = HostOptions.Parse(["--ui-port", "8080", "--no-adb", "--unknown", "--host", "10.0.0.2"]);
        Assert.Equal((8080, true, "10.0.0.2", 27190), (options.UiPort, options.NoAdb, options.Host, options.ControlPort));
        Assert.Throws<ArgumentException>(() => HostOptions.Parse(["--width"]));
        Assert.Throws<FormatException>(() => HostOptions.Parse(["--fps", "fast"]));
    }

    [Fact]
    public async Task ControlWebSocketClient_NotConnected_FailsAck()
    {
        // Without a connection, the client returns a failed acknowledgement instead of throwing.
        var ack = await new ControlWebSocketClient().ConfigureStreamAsync(new ConfigureStreamRequest("0", 640, 480, 30), CancellationToken.None);
        Assert.Equal(new ControlAck(false, "Not connected."), ack);
    }
}
