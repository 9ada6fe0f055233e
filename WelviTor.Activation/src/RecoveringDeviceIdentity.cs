/*
 * Forwards every device identity member to an inner identity that is opened on first use, from the
 * given factory or else a new LocalDeviceIdentity, and then reused. A lock guards opening against
 * disposal. Once disposed, any access throws ObjectDisposedException, and an identity never opened
 * is not created just to be disposed.
 */
using System.Security.Cryptography;

namespace WelviTor.Activation;

public sealed class RecoveringDeviceIdentity(Func<IDeviceIdentity>? factory = null) : IDeviceIdentity, IDeviceOperationLock, IDisposable
{
    readonly object gate = new();
    IDeviceIdentity? opened;
    bool disposed;

    IDeviceIdentity Identity { get { lock (gate) { ObjectDisposedException.ThrowIf(disposed, this); return opened ??= factory is not null ? factory() : new LocalDeviceIdentity(); } } }
    public string DeviceId => Identity.DeviceId;
    public RSA Key => Identity.Key;
    public SavedDeviceState Load() => Identity.Load();
    public void Save(SavedDeviceState state) => Identity.Save(state);
    /// <summary>
    /// Inner identities without their own lock get a do-nothing disposable, so callers can always
    /// dispose the result.
    /// </summary>
    public ValueTask<IDisposable> AcquireOperationAsync(CancellationToken token) => Identity is IDeviceOperationLock locked
        ? locked.AcquireOperationAsync(token) : ValueTask.FromResult<IDisposable>(new NoLock());
    public void Dispose() { lock (gate) { disposed = true; if (opened is IDisposable disposable) disposable.Dispose(); } }
    private sealed class NoLock : IDisposable { public void Dispose() { } }
}
