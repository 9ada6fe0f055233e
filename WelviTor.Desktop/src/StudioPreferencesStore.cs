using System.IO;
using System.Text.Json;

namespace WelviTor.Desktop;

/// <summary>Reads and writes the workspace's studio-preferences.json (schema 1).</summary>
public static class StudioPreferencesStore
{
    public const string FileName = "studio-preferences.json";
    /// <summary>
    /// 16 * 1024 = 16384 bytes. A longer file is rejected by its size alone, before any of it is
    /// read.
    /// </summary>
    private const int MaximumBytes = 16 * 1024;

    /// <summary>An absent file gives the defaults; an unreadable or invalid one gives them with a warning.</summary>
    public static StudioPreferences Load(string workspaceRoot, out string? warning)
    {
        warning = null;
        var path = Path.Combine(workspaceRoot, FileName);
        try
        {
            var file = new FileInfo(path);
            // A missing file is the normal first-run case. It returns the defaults and leaves
            // warning null.
            if (!file.Exists) return StudioPreferences.Default;
            // The length is checked before reading, so an oversized file is never loaded into
            // memory.
            if (file.Length > MaximumBytes) throw new InvalidDataException("The settings file is too large.");
            // Both sides use the default serializer options, so property names are written and
            // matched case-sensitively as SchemaVersion and Preferences. The two stay compatible
            // only while both keep those defaults.
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
            // A JSON null, a missing Preferences object or any schema version other than 1 all
            // fail this pattern.
            if (stored is not { SchemaVersion: 1, Preferences: { } preferences }) throw new InvalidDataException("Unsupported settings file.");
            // Loaded values pass the same checks as saved ones. A file with a bad currency
            // therefore loads as the defaults with a warning.
            Validate(preferences);
            return preferences;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or
            ArgumentException or TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            warning = $"Saved settings could not be read ({error.Message}); defaults are in use until settings are saved again.";
            return StudioPreferences.Default;
        }
    }

    /// <summary>Validates, then replaces the file through a temporary copy.</summary>
    public static void Save(string workspaceRoot, StudioPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        // Validation runs before any file work. Invalid preferences throw ArgumentException and
        // leave the existing file as it was.
        Validate(preferences);
        Directory.CreateDirectory(workspaceRoot);
        var path = Path.Combine(workspaceRoot, FileName);
        // The temporary file sits beside the target, so the move stays within one directory. The
        // GUID keeps concurrent saves from sharing a temporary name.
        var temporary = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new Stored(1, preferences), new JsonSerializerOptions { WriteIndented = true }));
            // Overwrite replaces an existing file in a single move, so a reader sees either the
            // old content or the complete new content.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists. This only removes a
            // leftover after a failed write or move, and that exception still reaches the caller.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void Validate(StudioPreferences preferences)
    {
        // The value is discarded. The read exists so that any exception the getter throws surfaces
        // here, before the preferences are used or written.
        _ = preferences.DisplayTimeZone;
        // The currency must be exactly three ASCII capitals. "USD" passes, while "usd", "US" and
        // "USDT" fail.
        if (preferences.BaseCurrency is not { Length: 3 } currency || !currency.All(char.IsAsciiLetterUpper))
            throw new ArgumentException("Enter a three-letter base currency, such as USD.");
        // Null is rejected, but an empty string passes this check.
        if (preferences.UpdateManifestUrl is null || preferences.UpdatePublicKey is null)
            throw new ArgumentException("Update settings are incomplete.");
        // An empty manifest URL skips the address check. A non-empty one must parse as an absolute
        // URI with the https scheme.
        if (preferences.UpdateManifestUrl.Length > 0 &&
            !(Uri.TryCreate(preferences.UpdateManifestUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps))
            throw new ArgumentException("The update manifest URL must be an absolute HTTPS address.");
    }

    /// <summary>
    /// The wrapper that goes on disk. Load accepts it only when SchemaVersion is 1 and Preferences
    /// is present.
    /// </summary>
    private sealed record Stored(int SchemaVersion, StudioPreferences Preferences);
}
