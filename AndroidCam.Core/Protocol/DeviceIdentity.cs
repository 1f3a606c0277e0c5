/*
 * Immutable record naming a device's maker, model, Android release, SDK level and app version.
 */
namespace AndroidCam.Core.Protocol;

public sealed record DeviceIdentity(
    string Manufacturer,
    string Model,
    string AndroidVersion,
    int SdkInt,
    string AppVersion);
