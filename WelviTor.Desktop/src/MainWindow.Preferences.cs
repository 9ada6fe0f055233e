/*
 * Saves display and update settings from the settings controls, and runs a cancellable update
 * check. Each save builds a changed copy of Preferences with a `with` expression, writes it under
 * the workspace root, and only then assigns Preferences, so a failed write leaves the in-memory
 * settings as they were. The listed exception types are caught and shown in the matching status
 * text instead of being thrown. _updateCheckCancellation doubles as a re-entry guard: while one
 * check runs, further calls return at once.
 */
using WelviTor.StrategyHost;
using WelviTor.Studio;
using System.IO;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    public void SaveDisplayPreferences()
    {
        try
        {
            // With no time zone selected, the ArgumentException is caught below and shown as a
            // settings error, so nothing is saved.
            if (DisplayTimeZoneSelector.SelectedValue is not string timeZoneId)
                throw new ArgumentException("Select a display time zone.");
            var current = Preferences with
            {
                DisplayTimeZoneId = timeZoneId,
                BaseCurrency = BaseCurrencySetting.Text.Trim().ToUpperInvariant(),
            };
            // Writing comes before the assignment to Preferences, so an IO or access failure here
            // keeps the previous preferences in memory.
            StudioPreferencesStore.Save(_session.Options.WorkspaceRoot, current);
            Preferences = current;
            // Writes back the normalized code, so " usd " in the box becomes "USD".
            BaseCurrencySetting.Text = current.BaseCurrency;
            // The research currency field follows the new default only while it is still marked as
            // using the preference default; a currency the user typed is left alone.
            if (_currencyUsesPreferenceDefault) UseResearchBaseCurrency();
            DisplayPreferencesChanged?.Invoke(current);
            _preferenceStatus.Text = "Saved. Display time zone: " +
                current.DisplayTimeZone.DisplayName +
                ". New research / missing CSV currency default: " +
                current.BaseCurrency +
                ". Existing requests and results are unchanged.";
        }
        catch (Exception exception) when (exception is ArgumentException or
            IOException or UnauthorizedAccessException or TimeZoneNotFoundException or
            InvalidTimeZoneException)
        {
            ErrorPresentation.Show(_preferenceStatus, exception, ErrorContext.Settings,
                "Settings were not saved");
        }
    }

    public void UseResearchBaseCurrency()
    {
        // The flag is true only while the currency text is assigned; the finally block resets it
        // even if the assignment throws.
        _applyingPreferenceCurrency = true;
        try
        {
            _currency.Text = Preferences.BaseCurrency;
            _currencyUsesPreferenceDefault = true;
        }
        finally
        {
            _applyingPreferenceCurrency = false;
        }
        RefreshWorkflowPresentation();
    }

    public void SaveUpdatePreferences()
    {
        try
        {
            var current = Preferences with
            {
                UpdateManifestUrl = UpdateManifestSetting.Text.Trim(),
                UpdatePublicKey = UpdatePublicKeySetting.Text.Trim(),
            };
            // Comparing the two booleans works as an exclusive or: exactly one empty field fails,
            // such as a URL with an empty key, while both empty turns update checking off.
            if (current.UpdateManifestUrl.Length == 0 != (current.UpdatePublicKey.Length == 0))
                throw new ArgumentException("Provide both the HTTPS manifest URL and its public verification key, or clear both.");
            StudioPreferencesStore.Save(_session.Options.WorkspaceRoot, current);
            Preferences = current;
            // An empty key means checking is off; otherwise the saved key's fingerprint is shown
            // so it can be compared with the publisher's.
            UpdateCheckStatus.Text = current.UpdatePublicKey.Length == 0
                ? "Update checking is not configured."
                : "Configuration saved. Verify this publisher key SHA-256 fingerprint independently: " +
                    UpdateCheckService.PublicKeyFingerprint(current.UpdatePublicKey);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or
            UnauthorizedAccessException or FormatException or System.Security.Cryptography.CryptographicException)
        {
            ErrorPresentation.Show(UpdateCheckStatus, exception, ErrorContext.Update,
                "Update configuration was not saved");
        }
    }

    public async Task CheckForUpdatesAsync()
    {
        // A non-null token source means a check is already running, so repeated clicks are ignored
        // rather than starting overlapping checks.
        if (_updateCheckCancellation is not null) return;
        using var cancellation = new CancellationTokenSource();
        _updateCheckCancellation = cancellation;
        CheckUpdateButton.IsEnabled = false;
        UpdateCheckStatus.Text = "Checking the configured publisher's signed manifest…";
        try
        {
            var result = await new UpdateCheckService(null, null).CheckAsync(Preferences, cancellation.Token);
            LastUpdateCheck = result;
            // Release notes and the verified key fingerprint are appended on their own lines only
            // when the result carries them.
            UpdateCheckStatus.Text = result.Message + (result.ReleaseNotesUrl is null
                ? "" : "\nRelease notes: " + result.ReleaseNotesUrl) +
                (result.PublisherKeyFingerprint is null
                ? ""
                : "\nVerified publisher key SHA-256: " + result.PublisherKeyFingerprint);
            // Only the "invalid" and "unavailable" statuses get a guided error with a next step;
            // any other status shows just the composed text above.
            if (result.Status is "invalid" or "unavailable")
                ErrorPresentation.ShowMessage(
                    UpdateCheckStatus,
                    result.Message,
                    result.Status == "unavailable"
                        ? "Check your network connection and the configured publisher update URL, then retry. No installer was downloaded or run."
                        : "Check for a corrected signed manifest from the publisher. Verify the configured public key through the publisher before retrying; do not install an unverified update.",
                    ErrorContext.Update,
                    "Update check: " + result.Status);
        }
        catch (OperationCanceledException)
        {
            UpdateCheckStatus.Text = "Update check cancelled.";
        }
        catch (Exception exception)
        {
            ErrorPresentation.Show(UpdateCheckStatus, exception, ErrorContext.Update, null);
        }
        finally
        {
            // Clearing the field in finally lets later checks start after success, cancellation or
            // failure; the using declaration disposes the token source when the method exits.
            _updateCheckCancellation = null;
            CheckUpdateButton.IsEnabled = true;
        }
    }
}
