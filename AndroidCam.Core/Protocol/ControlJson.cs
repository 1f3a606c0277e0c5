/*
 * Holds shared System.Text.Json settings for control messages: camelCase names, nulls omitted when
 * writing, case-insensitive matching when reading, and compact output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AndroidCam.Core.Protocol;

public static class ControlJson {
    /// <summary>Canonical serializer options for control messages.</summary>
    public static readonly JsonSerializerOptions Options = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };

    /// <summary>
    /// Copies Options and changes only indentation; this relies on Options being declared first,
    /// since static fields initialize in textual order.
    /// </summary>
    public static readonly JsonSerializerOptions PrettyOptions = new(Options) {
        WriteIndented = true,
    };
}
