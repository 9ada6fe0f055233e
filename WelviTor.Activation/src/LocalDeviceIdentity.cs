using System.Security.Cryptography;
using System.Text.Json;

namespace WelviTor.Activation;

/// <summary>
/// The default device identity: a per-user RSA 3072 device key and the saved activation state,
/// kept in local application data. The key is made on first use only; DeviceId is the SHA-256 of
/// its public key, so the two always belong together.
/// </summary>
public sealed class LocalDeviceIdentity(string? directory = null) : IDeviceIdentity, IDisposable
{
    readonly string folder = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolderOption.Create), "WelviTorer", "Activation");
    readonly object gate = new();
    RSA? key;

    public RSA Key { get { lock (gate) return key ??= OpenKey(); } }
    public string DeviceId => Convert.ToHexStringLower(SHA256.HashData(Key.ExportSubjectPublicKeyInfo()));

    /// <summary>No saved file means nothing is saved yet, not a failure.</summary>
    public SavedDeviceState Load()
    {
        var path = Path.Combine(folder, "state.json");
        return File.Exists(path) ? OnlineProtocol.ReadStrict<SavedDeviceState>(File.ReadAllBytes(path)) : new(null, null);
    }

    /// <summary>Written beside and moved over the old state, so a reader never sees half a file.</summary>
    public void Save(SavedDeviceState state)
    {
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, $".state-{Guid.NewGuid():N}.tmp");
        // Holds the licence key, so it is readable by this user only, like device.key.
        using (var stream = CreateOwnerOnly(temporary)) stream.Write(JsonSerializer.SerializeToUtf8Bytes(state, OnlineProtocol.Json));
        File.Move(temporary, Path.Combine(folder, "state.json"), overwrite: true);
    }

    RSA OpenKey()
    {
        var path = Path.Combine(folder, "device.key");
        var rsa = RSA.Create();
        if (File.Exists(path)) { rsa.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _); return rsa; }
        rsa.KeySize = 3072;
        Directory.CreateDirectory(folder);
        using (var stream = CreateOwnerOnly(path)) stream.Write(rsa.ExportPkcs8PrivateKey());
        return rsa;
    }

    /// <summary>Readable by this user only where the platform has Unix permissions.</summary>
    static FileStream CreateOwnerOnly(string path)
    {
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        return new FileStream(path, options);
    }

    public void Dispose() { lock (gate) key?.Dispose(); }
}
