/*
 * Declares the device contract: an id, an RSA key, loading and saving SavedDeviceState, and a
 * separate optional async operation lock that is handed back as a disposable.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace WelviTor.Activation;

public interface IDeviceIdentity
{
    string DeviceId { get; }
    RSA Key { get; }
    SavedDeviceState Load();
    void Save(SavedDeviceState state);
}

public interface IDeviceOperationLock
{
    ValueTask<IDisposable> AcquireOperationAsync(CancellationToken token);
}
