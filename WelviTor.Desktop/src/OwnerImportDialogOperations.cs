/*
 * Implements the import dialog operations by passing each call, with its request and cancellation
 * token, straight to the owning main window. The instance keeps no state other than that window.
 */
using WelviTor.Data;

namespace WelviTor.Desktop;

internal sealed class OwnerImportDialogOperations : IImportDialogOperations
{
    private MainWindow owner;

    public OwnerImportDialogOperations(MainWindow owner) => this.owner = owner;
    public Task<ImportSourcePreview> PreviewSourceAsync(ImportRequest request, CancellationToken cancellationToken)
        => owner.PreviewImportSourceAsync(request, cancellationToken);
    public Task<DatasetManifest> PublishAsync(ImportRequest request, CancellationToken cancellationToken)
        => owner.PublishDirectImportAsync(request, cancellationToken);
    public Task RefreshAfterImportAsync(DatasetManifest dataset) => owner.ShowImportedDatasetAsync(dataset);
}
