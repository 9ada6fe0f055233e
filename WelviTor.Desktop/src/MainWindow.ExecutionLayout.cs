using System.Text.Json;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Reopens the execution tabs listed in execution-tabs.json, each with its journal scope,
    /// saved connection and setup. Without a file one fresh tab is opened; an unreadable file
    /// blocks tab changes (journals are kept) and shows one tab that does not overwrite it.
    /// </summary>
    private void RestoreExecutionWorkspaceLayout()
    {
        ExecutionTabLayout? layout = null;
        try
        {
            var file = new FileInfo(ExecutionLayoutPath);
            if (file.Exists)
            {
                if (file.Length > MaximumExecutionLayoutBytes) throw new InvalidDataException("The saved execution-tab layout exceeds its supported size.");
                layout = JsonSerializer.Deserialize<ExecutionTabLayout>(File.ReadAllText(ExecutionLayoutPath), Json);
                if (layout is not { Version: 1 or 2, Tabs: not null } || layout.Tabs.Length > 256 ||
                    layout.Tabs.Any(tab => tab is null || string.IsNullOrWhiteSpace(tab.JournalScopeId) || tab.Number < 0) ||
                    layout.Tabs.Select(tab => tab.JournalScopeId).Distinct(StringComparer.Ordinal).Count() != layout.Tabs.Length)
                    throw new InvalidDataException("The saved execution-tab layout is not valid.");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            _executionLayoutBlocked = true;
            ErrorPresentation.ShowMessage(_executionWorkspaceNote, error.Message,
                "Existing execution journals were retained. Repair or remove execution-tabs.json in the workspace, then restart Studio.",
                ErrorContext.Execution, "Execution tabs could not be restored");
        }
        if (layout is { Tabs.Length: > 0 })
        {
            _nextExecutionTabNumber = Math.Max(layout.NextNumber, layout.Tabs.Max(tab => tab.Number) + 1);
            foreach (var tab in layout.Tabs)
                CreateExecutionWorkspace(tab.Number, tab.JournalScopeId, tab.ProfileScope, false, tab.Setup, layout.Version == 1);
            return;
        }
        CreateExecutionWorkspace(_nextExecutionTabNumber++, Guid.NewGuid().ToString("N"), restoreLastProfile: _rememberExecutionProfiles);
    }
}
