using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    /// <summary>
    /// Runs one tab action through the tab's action runner (one at a time, after polling goes
    /// idle, failures shown in the status). An action that does not use the masked credential
    /// (keepCredential false) clears it from the field first. The runner always redraws the tab,
    /// so refresh only documents the caller's intent.
    /// </summary>
    private Task RunExecutionActionAsync(Func<Task> action, bool keepCredential = true, bool refresh = true)
    {
        if (!keepCredential) ExecutionCredentialEditor.Clear();
        return RunAsync(action);
    }

    /// <summary>Failures of the protected profile store that are reported as such rather than thrown on.</summary>
    private static bool ProfileFailure(Exception error) =>
        error is ProtectedProfileStorageException or IOException or UnauthorizedAccessException or CryptographicException or
            InvalidDataException or JsonException;

    /// <summary>Fills the connection fields from a saved profile; its credential stays in the store and is used on Connect.</summary>
    public void LoadExecutionProfile(string scopeId)
    {
        ExecutionProfile profile;
        try
        {
            profile = _executionProfileStore.Load(scopeId)
                ?? throw new ArgumentException("The saved connection no longer exists. Choose another or enter the connection.");
        }
        catch (Exception error) when (ProfileFailure(error))
        {
            ErrorPresentation.ShowReport(_executionProfileStatus, ErrorRecovery.ProtectedProfile(error,
                "The saved connection could not be opened for this Windows user. Enter credentials manually; the protected store remains unchanged."));
            return;
        }
        _loadingExecutionProfile = true;
        try
        {
            ExecutionBrokerSelector.SelectedItem = profile.Provider;
            ExecutionEnvironmentSelector.SelectedItem = profile.Environment;
            ExecutionEndpointEditor.Text = profile.Endpoint;
            ExecutionAccountKeyEditor.Text = profile.AccountKey;
            ExecutionClientKeyEditor.Text = profile.ClientKey;
            ExecutionCurrencyEditor.Text = profile.Currency;
            ExecutionRouteEditor.Text = profile.Route;
            ExecutionCertificatePinEditor.Text = profile.CertificatePin;
            ExecutionLightspeedMarginShortSelling.IsChecked = profile.Provider == BrokerProvider.Lightspeed && profile.LightspeedMarginShortSelling;
            // As in ApplyExecutionSetup: a currency restored from a profile is explicit.
            _executionCurrencyIsExplicit = true;
            RestoreSaxoAuthentication(profile);
            _saxoRealtimeChoices[profile.ScopeId] = profile.SaxoRealtimeOnConnect;
            ExecutionCredentialEditor.Clear();
            _editedExecutionScope = profile.ScopeId;
            ExecutionSavedProfileSelector.SelectedItem = _savedExecutionProfiles.FirstOrDefault(x => x.ScopeId == profile.ScopeId);
        }
        finally { _loadingExecutionProfile = false; }
        RestoreProfileExecutionSetup(profile);
        UpdateBrokerConfiguration();
        UpdateExecutionProfileStatus();
        UpdateExecutionPresentation();
    }

    /// <summary>Saves the current connection; a blank token keeps the credential already saved for it.</summary>
    public void SaveExecutionProfile()
    {
        var scope = CurrentExecutionScope()
            ?? throw new ArgumentException("Choose the broker, environment, account and three-letter currency before saving.");
        try
        {
            var credential = UsesSaxoSignIn ? "" : ExecutionCredentialEditor.Password;
            if (credential.Length == 0 && !UsesSaxoSignIn) credential = _executionProfileStore.Load(scope)?.Credential ?? "";
            var profile = CurrentExecutionProfile(credential);
            _executionProfileStore.Save(profile);
            ExecutionCredentialEditor.Clear();
            NotifyExecutionProfileChanges(credential.Length > 0 ? profile.ScopeId : null);
            _executionProfileStatus.Text = "Connection saved for this Windows user. Selecting it later fills these settings; it does not connect.";
        }
        catch (Exception error) when (ProfileFailure(error))
        {
            ErrorPresentation.ShowReport(_executionProfileStatus, ErrorRecovery.ProtectedProfile(error,
                "The connection was not saved. The previously saved connection is unchanged."));
        }
    }

    /// <summary>Removes the selected (or current) saved connection and its protected credential.</summary>
    public void ForgetExecutionProfile()
    {
        var scope = (ExecutionSavedProfileSelector.SelectedItem as ExecutionProfileSummary)?.ScopeId ?? CurrentExecutionScope();
        if (scope is null) return;
        try
        {
            _executionProfileStore.Forget(scope);
            _rejectedExecutionCredentialScopes.Remove(scope);
            NotifyExecutionProfileChanges();
            _executionProfileStatus.Text = "Saved connection forgotten. Its protected credential was removed from this workspace.";
        }
        catch (Exception error) when (ProfileFailure(error))
        {
            ErrorPresentation.ShowReport(_executionProfileStatus, ErrorRecovery.ProtectedProfile(error,
                "The saved connection could not be removed. It remains stored."));
        }
    }

    /// <summary>After a successful connection with Remember on, saves the connection and the credential that worked.</summary>
    private void SaveConnectedExecutionProfile(string credential)
    {
        if (RememberExecutionProfile.IsChecked != true) return;
        try
        {
            var profile = CurrentExecutionProfile(UsesSaxoSignIn ? "" : credential);
            _executionProfileStore.Save(profile);
            ExecutionCredentialEditor.Clear();
            NotifyExecutionProfileChanges(profile.ScopeId);
        }
        catch (Exception error) when (ProfileFailure(error) || error is ArgumentException)
        {
            ErrorPresentation.ShowReport(_executionProfileStatus, ErrorRecovery.ProtectedProfile(error,
                "Connected, but the connection could not be saved. The previously saved connection is unchanged."));
        }
    }
}
