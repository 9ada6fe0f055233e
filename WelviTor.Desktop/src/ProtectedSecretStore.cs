using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelviTor.Desktop;

/// <summary>
/// Text secrets (API keys) under a scope string, one file per scope, each protected for the
/// current Windows user.
/// </summary>
public sealed class ProtectedSecretStore
{
    private readonly string _directory;

    public ProtectedSecretStore(string directory)
    {
        if (!Path.IsPathFullyQualified(directory)) throw new ArgumentException("The secret store needs an absolute directory.", nameof(directory));
        _directory = directory;
    }

    public static ProtectedSecretStore ForProviderKeys() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelviTorer", "ProviderKeys"));

    public string? Read(string scope)
    {
        var path = PathFor(scope);
        if (!File.Exists(path)) return null;
        var bytes = CurrentUserProtection.Unprotect(File.ReadAllBytes(path));
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public void Write(string scope, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var path = PathFor(scope);
        Directory.CreateDirectory(_directory);
        var plain = Encoding.UTF8.GetBytes(value);
        byte[] sealedBytes;
        try { sealedBytes = CurrentUserProtection.Protect(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, sealedBytes);
        File.Move(temporary, path, true);
    }

    public void Delete(string scope)
    {
        var path = PathFor(scope);
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathFor(string scope)
    {
        if (string.IsNullOrWhiteSpace(scope)) throw new ArgumentException("A secret scope is required.", nameof(scope));
        return Path.Combine(_directory, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scope))) + ".secret");
    }
}
