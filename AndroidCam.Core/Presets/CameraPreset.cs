/*
 * Keeps named camera setups as one JSON file each in a single folder. GetPresetPath turns every
 * name into a file path, so save, get and delete agree on which file a name means; listing reads
 * all .json files and skips any that fail to read or parse.
 */
using System.Text.Json.Nodes;
using AndroidCam.Core.Processing;
using AndroidCam.Core.Protocol;

namespace AndroidCam.Core.Presets;

/// <summary>
/// A named, reusable camera configuration. Stores the stream choice, the camera state as a
/// JSON object, and optional image-processing settings.
/// </summary>
public sealed record CameraPreset(
    string Name,
    ConfigureStreamRequest Stream,
    JsonObject Params,
    DateTimeOffset UpdatedAtUtc,
    ImageProcessingSettings? Processing = null);

/// <summary>
/// Persists presets as one JSON file each inside a directory.
/// </summary>
public sealed class PresetStore
{
    private readonly string _directory;

    public PresetStore(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(_directory);
    }

    public string DirectoryPath => _directory;

    public async Task<IReadOnlyList<CameraPreset>> ListAsync(CancellationToken cancellationToken = default)
    {
        // The constructor creates the folder, but it may have been removed since; a missing folder
        // gives an empty list rather than an exception.
        if (!Directory.Exists(_directory))
        {
            return Array.Empty<CameraPreset>();
        }

        var presets = new List<CameraPreset>();
        // Sorting paths case-insensitively gives a stable, alphabetical order by file name.
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var json = await File.ReadAllTextAsync(file, cancellationToken);
                var preset = System.Text.Json.JsonSerializer.Deserialize<CameraPreset>(json, ControlJson.Options);
                if (preset is not null)
                {
                    presets.Add(preset);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Skip corrupt/unreadable preset files rather than failing the whole list; a
                // cancellation still reaches the caller.
            }
        }

        return presets;
    }

    public async Task<CameraPreset?> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        var path = GetPresetPath(name);
        if (!File.Exists(path))
        {
            return null;
        }

        // Unlike ListAsync, read or parse errors here reach the caller; only a missing file yields
        // null.
        var json = await File.ReadAllTextAsync(path, cancellationToken);
        return System.Text.Json.JsonSerializer.Deserialize<CameraPreset>(json, ControlJson.Options);
    }

    public async Task<CameraPreset> SaveAsync(string name, ConfigureStreamRequest stream, JsonObject cameraParams, CancellationToken cancellationToken = default, ImageProcessingSettings? processing = null)
    {
        Directory.CreateDirectory(_directory);
        var safeName = name.Trim();
        if (string.IsNullOrWhiteSpace(safeName))
        {
            throw new ArgumentException("Preset name cannot be empty.", nameof(name));
        }

        // DeepClone gives the preset its own copy, so later edits to the caller's object do not
        // change what was saved.
        var preset = new CameraPreset(safeName, stream, (JsonObject)cameraParams.DeepClone(), DateTimeOffset.UtcNow, processing);
        var json = System.Text.Json.JsonSerializer.Serialize(preset, ControlJson.PrettyOptions);
        // The record keeps the trimmed name as given, while the file name is sanitized; an
        // existing file for the same name is overwritten.
        await File.WriteAllTextAsync(GetPresetPath(safeName), json, cancellationToken);
        return preset;
    }

    public bool Delete(string name)
    {
        var path = GetPresetPath(name);
        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return true;
    }

    private string GetPresetPath(string name)
    {
        // Strip path separators and invalid filename characters to keep presets flat in the folder.
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes an underscore, so names such as "Desk/Left" and
        // "Desk_Left" map to the same Desk_Left.json file.
        var sanitized = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            // Reached only from GetAsync or Delete, since SaveAsync rejects blank names before
            // building a path.
            sanitized = "preset";
        }

        return Path.Combine(_directory, sanitized + ".json");
    }
}
