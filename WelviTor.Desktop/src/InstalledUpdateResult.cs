using WelviTor.Distribution;

namespace WelviTor.Desktop;

/// <summary>The outcome of one installed-update check through the signed release feed.</summary>
public abstract record InstalledUpdateResult
{
    public sealed record UpToDate(string InstalledVersion) : InstalledUpdateResult;

    public sealed record DevelopmentBuild : InstalledUpdateResult;

    public sealed record Applied(string TargetVersion) : InstalledUpdateResult;
}

public static class InstalledUpdateChecks
{
    /// <summary>
    /// Checks the signed feed; a newer verified release is downloaded and handed to Velopack to
    /// apply once Studio exits. A development (not installed) build never updates.
    /// </summary>
    public static async Task<InstalledUpdateResult> CheckForUpdateAsync(this InstalledUpdates updates, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(updates);
        if (!updates.IsInstalled) return new InstalledUpdateResult.DevelopmentBuild();
        if (!await updates.CheckAsync()) return new InstalledUpdateResult.UpToDate(updates.InstalledVersion ?? "This version");
        await updates.DownloadAsync(_ => { }, cancellationToken);
        updates.ApplyAfterShutdown(false);
        return new InstalledUpdateResult.Applied(updates.AvailableVersion ?? "The update");
    }
}
