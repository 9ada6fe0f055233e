/*
 * Pairs a verified dataset with an open file stream that is released on dispose.
 */
namespace WelviTor.Data;

public sealed class DatasetReadLease : IDisposable
{
    private FileStream? handle;
    public VerifiedDataset Dataset { get; }
    internal DatasetReadLease(VerifiedDataset dataset, FileStream handle){ Dataset=dataset; this.handle=handle; }
    /// <summary>
    /// Exchange lets only one Dispose call close the stream; later or concurrent calls see null and
    /// do nothing.
    /// </summary>
    public void Dispose(){ Interlocked.Exchange(ref handle, null)?.Dispose(); }
}
