/*
 * Command-line options of the host. Parse reads "--name value" pairs and bare switches; anything it
 * does not know is left for ASP.NET's own configuration. Defaults: UI on port 27180, the phone's
 * control and video ports 27190 and 27191 (27190 is also discovery's default control port),
 * 1280x720 at 30 fps, adb on, hardware decode when the platform offers it.
 */
using System.Globalization;

namespace AndroidCam.Host;

public sealed record HostOptions
{
    public int UiPort { get; init; } = 27180;
    public int ControlPort { get; init; } = 27190;
    public int VideoPort { get; init; } = 27191;
    public int Width { get; init; } = 1280;
    public int Height { get; init; } = 720;
    public int Fps { get; init; } = 30;
    /// <summary>Phone address for the control and video links; loopback reaches it through adb forwarding.</summary>
    public string Host { get; init; } = "127.0.0.1";
    public string? DeviceSerial { get; init; }
    public bool NoAdb { get; init; }
    public bool LaunchApp { get; init; }
    public bool NoDecode { get; init; }
    public bool SoftwareDecode { get; init; }
    public bool Tray { get; init; }

    public static HostOptions Parse(string[] args)
    {
        var options = new HostOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
            int NextInt() => int.Parse(Next(), CultureInfo.InvariantCulture);
            options = args[i] switch
            {
                "--ui-port" => options with { UiPort = NextInt() },
                "--control-port" => options with { ControlPort = NextInt() },
                "--video-port" => options with { VideoPort = NextInt() },
                "--width" => options with { Width = NextInt() },
                "--height" => options with { Height = NextInt() },
                "--fps" => options with { Fps = NextInt() },
                "--host" => options with { Host = Next() },
                "--serial" => options with { DeviceSerial = Next() },
                "--no-adb" => options with { NoAdb = true },
                "--launch-app" => options with { LaunchApp = true },
                "--no-decode" => options with { NoDecode = true },
                "--software-decode" => options with { SoftwareDecode = true },
                "--tray" => options with { Tray = true },
                _ => options,
            };
        }

        return options;
    }
}
