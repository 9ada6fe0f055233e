using WelviTor.Data;

namespace WelviTor.Desktop;

/// <summary>The work an import dialog hands to its owner: preview, publish, then refresh.</summary>
public interface IImportDialogOperations
{
    Task<ImportSourcePreview> PreviewSourceAsync(ImportRequest request, CancellationToken cancellationToken);
    Task<DatasetManifest> PublishAsync(ImportRequest request, CancellationToken cancellationToken);
    Task RefreshAfterImportAsync(DatasetManifest dataset);
}
