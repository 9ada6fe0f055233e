/*
 * Stores one live-feed profile as a single JSON envelope in the protected secret store under a
 * fixed scope. The envelope holds a schema number, the settings and the API key. Save checks the
 * settings and key before writing. Every read deserializes and rechecks the whole envelope,
 * throwing InvalidDataException on any mismatch, so each public accessor reads the store again.
 * Forget deletes that one entry.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelviTor.Desktop;

/// <summary>
/// The non-secret settings and protected API key for one Databento official-gateway profile.
/// </summary>
public sealed class LiveFeedProfileStore
{
    const string Scope = "Databento|official-live-gateway|market-data-profile-v1";
    readonly ProtectedSecretStore secrets;

    public LiveFeedProfileStore(ProtectedSecretStore secrets)
    {
        this.secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
    }

    public static LiveFeedProfileStore ForWindowsUser() => new(ProtectedSecretStore.ForProviderKeys());

    public LiveFeedSavedSettings? ReadSettings() => Read()?.Settings;

    /// <summary>
    /// A corrupt saved entry makes this throw rather than return false.
    /// </summary>
    public bool HasSavedKey => !string.IsNullOrEmpty(Read()?.Credential);

    /// <summary>Returns the saved API key for runtime use; not meant for display or logs.</summary>
    public string? ResolveCredential() => Read()?.Credential;

    public void Save(LiveFeedSavedSettings settings, string credential)
    {
        Validate(settings);
        // The key must be non-blank, at most 4096 characters and free of control characters. Read
        // applies the same checks to stored data.
        if (string.IsNullOrWhiteSpace(credential) || credential.Length > 4096
            || credential.Any(char.IsControl))
        {
            throw new ArgumentException("Enter a valid Databento API key.");
        }
        secrets.Write(Scope, JsonSerializer.Serialize(new Envelope(1, settings, credential)));
    }

    public void Forget() => secrets.Delete(Scope);

    Envelope? Read()
    {
        var value = secrets.Read(Scope);
        if (value is null) return null;
        var envelope = JsonSerializer.Deserialize<Envelope>(value)
            ?? throw new InvalidDataException("Invalid saved live-feed profile.");
        // Save always writes schema 1, which is the only schema accepted here.
        if (envelope.Schema != 1 || string.IsNullOrWhiteSpace(envelope.Credential)
            || envelope.Credential.Length > 4096 || envelope.Credential.Any(char.IsControl))
        {
            throw new InvalidDataException("Invalid saved live-feed profile.");
        }
        Validate(envelope.Settings);
        return envelope;
    }

    static void Validate(LiveFeedSavedSettings settings)
    {
        // There must be 1 to 16 mappings, so 0 or 17 fails. The dataset may have up to 64
        // characters, each symbol up to 128 and the currency up to 12.
        if (settings is null || !Bounded(settings.Dataset, 64) || settings.Mappings is not { Length: >= 1 and <= 16 }
            || settings.Mappings.Any(m => m is null || !Bounded(m.ProviderSymbol, 128)
                || !Bounded(m.StrategySymbol, 128) || !Bounded(m.Currency, 12)))
        {
            throw new InvalidDataException("Invalid saved live-feed settings.");
        }
    }

    /// <summary>
    /// Whitespace-only text fails, and length is counted in UTF-16 chars.
    /// </summary>
    static bool Bounded(string value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);
    sealed record Envelope(int Schema, LiveFeedSavedSettings Settings, string Credential);
}
