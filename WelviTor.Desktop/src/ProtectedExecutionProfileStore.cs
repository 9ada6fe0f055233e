using System.IO;
using System.Text.Json;

namespace WelviTor.Desktop;

/// <summary>
/// Connection profiles saved under the workspace, each file protected for the current Windows
/// user. The credential, which the profile record never serializes, travels in the envelope.
/// </summary>
public sealed class ProtectedExecutionProfileStore : IExecutionProfileStore
{
    private const string Extension = ".profile";
    private readonly string _directory;

    private ProtectedExecutionProfileStore(string directory) => _directory = directory;

    public static IExecutionProfileStore ForWorkspace(string workspaceRoot)
    {
        if (!Path.IsPathFullyQualified(workspaceRoot)) throw new ArgumentException("The workspace must be an absolute path.", nameof(workspaceRoot));
        return new ProtectedExecutionProfileStore(Path.Combine(workspaceRoot, "execution-profiles"));
    }

    public string? LastScopeId
    {
        get
        {
            var path = Path.Combine(_directory, "last-scope");
            var value = Guard("reading the last profile", () => File.Exists(path) ? File.ReadAllText(path).Trim() : null);
            return value is { Length: 64 } && File.Exists(PathFor(value)) ? value : null;
        }
    }

    public ExecutionProfileSummary[] List() => Guard("listing profiles", () => Directory.Exists(_directory)
        ? Directory.EnumerateFiles(_directory, "*" + Extension).Order(StringComparer.Ordinal)
            .Select(path => Read(path)).OfType<ExecutionProfile>().Select(ExecutionProfileScope.Summary).ToArray()
        : []);

    public ExecutionProfile? Load(string scopeId) => Guard("loading a profile", () => Read(PathFor(scopeId)));

    public void Save(ExecutionProfile profile)
    {
        ExecutionProfileScope.Validate(profile);
        Guard("saving a profile", () =>
        {
            Directory.CreateDirectory(_directory);
            var path = PathFor(profile.ScopeId);
            var bytes = CurrentUserProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(new Envelope(1, profile, profile.Credential)));
            File.WriteAllBytes(path + ".tmp", bytes);
            File.Move(path + ".tmp", path, true);
            File.WriteAllText(Path.Combine(_directory, "last-scope"), profile.ScopeId);
            return true;
        });
    }

    public void Forget(string scopeId) => Guard("forgetting a profile", () =>
    {
        var path = PathFor(scopeId);
        if (File.Exists(path)) File.Delete(path);
        var last = Path.Combine(_directory, "last-scope");
        if (File.Exists(last) && File.ReadAllText(last).Trim() == scopeId) File.Delete(last);
        return true;
    });

    private static ExecutionProfile? Read(string path)
    {
        if (!File.Exists(path)) return null;
        var envelope = JsonSerializer.Deserialize<Envelope>(CurrentUserProtection.Unprotect(File.ReadAllBytes(path)));
        if (envelope is not { Schema: 1, Profile: not null }) throw new InvalidDataException("Invalid saved connection profile.");
        var profile = envelope.Profile with { Credential = envelope.Credential ?? "" };
        ExecutionProfileScope.Validate(profile);
        return profile;
    }

    private string PathFor(string scopeId)
    {
        if (scopeId is not { Length: 64 } || !scopeId.All(char.IsAsciiHexDigitLower))
            throw new ArgumentException("Unknown connection profile.", nameof(scopeId));
        return Path.Combine(_directory, scopeId + Extension);
    }

    private static T Guard<T>(string stage, Func<T> action)
    {
        try { return action(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException)
        {
            throw new ProtectedProfileStorageException(stage, error);
        }
    }

    private sealed record Envelope(int Schema, ExecutionProfile Profile, string? Credential);
}
