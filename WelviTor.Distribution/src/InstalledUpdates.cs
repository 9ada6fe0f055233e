/*
 * Wraps a Velopack update manager whose only feed source is a SignedUpdateSource built from the
 * policy, and tracks one check, download and apply sequence. CheckAsync stores the found update
 * and clears the downloaded flag. DownloadAsync requires a stored update, and ApplyAfterShutdown
 * requires both, so the calls must come in that order after every new check.
 */
using Velopack;

namespace WelviTor.Distribution;

public sealed class InstalledUpdates : IDisposable
{
    readonly SignedUpdateSource source; readonly UpdateManager manager; UpdateInfo? update; bool downloaded;
    public InstalledUpdates(UpdatePolicy policy)
    {
        source = new(policy);
        manager = new(source, new()
        {
            ExplicitChannel = policy.Channel,
            AllowVersionDowngrade = false
        });
    }
    public bool IsInstalled => manager.IsInstalled;
    public string? InstalledVersion => manager.CurrentVersion?.ToString();
    public string? AvailableVersion => update?.TargetFullRelease.Version.ToString();
    /// <summary>
    /// Returns false without contacting the feed when the app is not a Velopack install.
    /// </summary>
    public async Task<bool> CheckAsync() { if (!IsInstalled) return false; update = await manager.CheckForUpdatesAsync(); downloaded = false; return update is not null; }
    public async Task DownloadAsync(Action<int> progress, CancellationToken token = default)
    { if (update is null) throw new InvalidOperationException("Check for an update first."); await manager.DownloadUpdatesAsync(update, progress, token); downloaded = true; }
    public void ApplyAfterShutdown(bool restart, string[]? restartArguments = null)
    { if (!downloaded || update is null) throw new InvalidOperationException("No verified update is ready."); manager.WaitExitThenApplyUpdates(update.TargetFullRelease, true, restart, restartArguments); }
    public static void Bootstrap() => VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
    public void Dispose() => source.Dispose();
}
