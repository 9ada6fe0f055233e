using System.IO;

namespace WelviTor.Desktop;

/// <summary>A protected profile could not be read or written; Stage names the storage step.</summary>
public sealed class ProtectedProfileStorageException(string stage, Exception inner)
    : IOException($"Protected profile storage failed while {stage}: {inner.Message}", inner)
{
    public string Stage { get; } = stage;
    public string FailureType { get; } = inner.GetType().Name;
    public int StorageErrorCode { get; } = inner.HResult;
}
