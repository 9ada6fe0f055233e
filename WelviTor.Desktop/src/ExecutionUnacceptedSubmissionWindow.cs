/*
 * A modal dialog where an operator declares that a request left in Unknown status was never
 * accepted by the broker. The constructor builds the layout, wires every editor, checkbox and
 * owner event to Refresh, and Refresh enables Record only while Ready holds. Ready combines live
 * checks on the owner's current execution snapshot with checks on the operator's input. A
 * successful Record click stores the entered values in Result and closes the dialog with a true
 * result. Cancel leaves Result null. The owner event handlers are removed when the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Execution;

namespace WelviTor.Desktop;

internal sealed class ExecutionUnacceptedSubmissionWindow : Window
{
    /// <summary>
    /// Supplies the live execution snapshot, theme, time formatting and change events. Ready reads
    /// CurrentExecutionSnapshot afresh on each call rather than keeping a copy from when the dialog
    /// opened.
    /// </summary>
    private readonly ExecutionWorkspace owner;
    /// <summary>
    /// The request under review. Its LocalOrderId is looked up in the snapshot's intents, and its
    /// IdempotencyKey is the text the operator must retype.
    /// </summary>
    private readonly ExecutionIntent intent;
    /// <summary>
    /// Rewritten by every Refresh to show either the instructions or the warning that the account
    /// state changed.
    /// </summary>
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap
    };

    public TextBox RequestReferenceEditor { get; } = new()
    {
        MinWidth = 360
    };

    /// <summary>
    /// MaxLength matches Ready's upper bound of 2000 characters. Ready also needs at least 20.
    /// </summary>
    public TextBox EvidenceEditor { get; } = new()
    {
        MinWidth = 360,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 60,
        MaxLength = 2000
    };

    public CheckBox BrokerNotAcceptedConfirmation { get; } = new();

    public CheckBox NoPendingCommandConfirmation { get; } = new();

    public Button RecordButton { get; } = new()
    {
        Content = "Record operator resolution",
        IsDefault = true
    };

    public Button CancelButton { get; } = new()
    {
        Content = "Cancel",
        IsCancel = true
    };

    /// <summary>
    /// Stays null unless AcceptForTesting runs, which the Record handler does only after Ready
    /// passes.
    /// </summary>
    public ExecutionUnacceptedSubmissionReview? Result { get; private set; }

    internal ExecutionUnacceptedSubmissionWindow(ExecutionWorkspace owner, ExecutionIntent intent)
    {
        this.owner = owner;
        this.intent = intent;
        Owner = owner.OwnerWindow;
        Title = $"Review uncertain request {intent.LocalOrderId} · WelviTorer Studio";
        // Each size is capped by the work area. On a 700-pixel-wide work area, Width becomes 700
        // and MinWidth stays 560.
        Width = Math.Min(800, SystemParameters.WorkArea.Width);
        Height = Math.Min(740, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(560, SystemParameters.WorkArea.Width);
        MinHeight = Math.Min(500, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        IntegrationControls.Identify(this, "ExecutionUnacceptedSubmissionWindow");
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(Text("Broker-confirmed non-acceptance", 22, FontWeights.SemiBold));
        panel.Children.Add(Text($"Local request {intent.LocalOrderId} · {intent.Order.Symbol} · {intent.Order.Side} {intent.Order.Quantity} · {intent.Order.Type}\nRecorded {owner.FormatDisplayTime(intent.RecordedUtc, "yyyy-MM-dd HH:mm:ss zzz")}", 13));
        // If the snapshot or its connection is null, the account and client keys render as empty
        // text.
        panel.Children.Add(Text($"Account: {owner.CurrentExecutionSnapshot?.Connection?.AccountKey} · API client: {owner.CurrentExecutionSnapshot?.Connection?.ClientKey} · Local broker order identity: {intent.BrokerOrderId ?? "not assigned"}", 12));
        panel.Children.Add(Text($"Original status: Unknown. {ExecutionIntentPresentation.Description(intent)}", 12));
        panel.Children.Add(Text("Use this only after independent broker order/trade records or broker support confirm that this exact request was not accepted and no command remains pending. Flat positions, missing current orders and a closing trade placed elsewhere do not establish that fact.", 12));
        // Read-only, so the key can be selected and copied but not edited.
        var reference = new TextBox
        {
            Text = intent.IdempotencyKey,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(Text("Exact request reference · copy this into your broker-history investigation", 11));
        panel.Children.Add(reference);
        panel.Children.Add(Text("Type the exact request reference to identify the declaration", 11));
        panel.Children.Add(RequestReferenceEditor);
        panel.Children.Add(Text("Independent broker confirmation · describe what was checked, the result and any support reference. Do not include credentials. A separate closing trade is not confirmation.", 11));
        panel.Children.Add(EvidenceEditor);
        BrokerNotAcceptedConfirmation.Content = Text("I independently verified with the broker that this exact request was not accepted.", 12);
        NoPendingCommandConfirmation.Content = Text("I verified that no order or command from this request is still pending at the broker.", 12);
        panel.Children.Add(BrokerNotAcceptedConfirmation);
        panel.Children.Add(NoPendingCommandConfirmation);
        panel.Children.Add(Text("This records an auditable operator declaration while preserving the original Unknown outcome and diagnostic. It creates no broker rejection or fill, sends no order and leaves strategies stopped. Starting or submitting remains an explicit action.", 11));
        StudioTheme.Bind(status, TextBlock.ForegroundProperty, "Studio.Muted");
        panel.Children.Add(status);
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        StudioTheme.Primary(RecordButton);
        buttons.Children.Add(RecordButton);
        buttons.Children.Add(CancelButton);
        panel.Children.Add(buttons);
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        IntegrationControls.Identify(RequestReferenceEditor, "ExecutionResolutionRequestReference");
        IntegrationControls.Identify(EvidenceEditor, "ExecutionResolutionEvidence");
        IntegrationControls.Identify(BrokerNotAcceptedConfirmation, "ExecutionResolutionBrokerConfirmation");
        IntegrationControls.Identify(NoPendingCommandConfirmation, "ExecutionResolutionPendingConfirmation");
        IntegrationControls.Identify(RecordButton, "ExecutionResolutionRecord");
        IntegrationControls.Identify(CancelButton, "ExecutionResolutionCancel");
        // Any change to the inputs re-evaluates Ready, keeping the Record button's enabled state
        // current.
        RequestReferenceEditor.TextChanged += (_, _) => Refresh();
        EvidenceEditor.TextChanged += (_, _) => Refresh();
        BrokerNotAcceptedConfirmation.Checked += (_, _) => Refresh();
        BrokerNotAcceptedConfirmation.Unchecked += (_, _) => Refresh();
        NoPendingCommandConfirmation.Checked += (_, _) => Refresh();
        NoPendingCommandConfirmation.Unchecked += (_, _) => Refresh();
        RecordButton.Click += (_, _) =>
        {
            // Ready is checked again at click time, because the button's IsEnabled reflects only
            // the last Refresh, and the snapshot can change without raising an event this window
            // listens to.
            if (Ready())
            {
                AcceptForTesting();
                // Setting DialogResult on a window shown with ShowDialog closes it and makes
                // ShowDialog return true.
                DialogResult = true;
            }
        };
        // Closing without a DialogResult makes ShowDialog return false and leaves Result null.
        CancelButton.Click += (_, _) => Close();
        owner.ThemeChanged += ThemeChanged;
        owner.PositionActionStateChanged += Refresh;
        // Detaching here stops the owner's events from calling into a closed window and keeping it
        // referenced.
        Closed += (_, _) =>
        {
            owner.ThemeChanged -= ThemeChanged;
            owner.PositionActionStateChanged -= Refresh;
        };
        // The initial call disables Record, since the empty editors cannot satisfy Ready.
        Refresh();
    }

    /// <summary>
    /// Copies the raw inputs without validating them. The checkbox states become plain booleans,
    /// with an indeterminate or null state counting as false.
    /// </summary>
    internal void AcceptForTesting()
    {
        Result = new ExecutionUnacceptedSubmissionReview(RequestReferenceEditor.Text, EvidenceEditor.Text, BrokerNotAcceptedConfirmation.IsChecked == true, NoPendingCommandConfirmation.IsChecked == true);
    }

    private bool Ready()
    {
        // The snapshot part needs all of the following: Connected, no strategy running, broker
        // data complete, and this LocalOrderId still Unknown and reviewable. The input part needs
        // an exact, case-sensitive match with the reference, evidence of 20 to 2000 characters
        // with no control characters and no leading or trailing whitespace, and both boxes ticked.
        // For example, evidence written as " Checked order history" fails because Trim removes the
        // leading space.
        var snapshot = owner.CurrentExecutionSnapshot;
        return snapshot is not null && snapshot.State == ExecutionState.Connected && !snapshot.StrategyRunning && snapshot.Broker?.Complete == true && snapshot.Intents.Any(current => current.LocalOrderId == intent.LocalOrderId && current.Status == ExecutionIntentStatus.Unknown && ExecutionRecoveryReview.CanReview(current, snapshot.Connection)) && RequestReferenceEditor.Text == intent.IdempotencyKey && EvidenceEditor.Text.Length is >= 20 and <= 2000 && !EvidenceEditor.Text.Any(char.IsControl) && EvidenceEditor.Text == EvidenceEditor.Text.Trim() && BrokerNotAcceptedConfirmation.IsChecked == true && NoPendingCommandConfirmation.IsChecked == true;
    }

    private void Refresh()
    {
        RecordButton.IsEnabled = Ready();
        // Only the Connected state selects the instructions. Any other state, or a null snapshot,
        // shows the warning.
        status.Text = owner.CurrentExecutionSnapshot?.State == ExecutionState.Connected
            ? "Complete both independent confirmations, identify the exact request and record substantive broker evidence. Studio reconciles the account again before recording the declaration."
            : "The account state changed. Close this review and reconcile the account with strategies stopped before reviewing again.";
    }

    private void ThemeChanged(StudioThemeMode theme) => StudioTheme.Install(this, theme);

    /// <summary>
    /// Builds a wrapping label whose foreground follows the Studio.Text theme resource. A null
    /// weight means FontWeights.Normal.
    /// </summary>
    private static TextBlock Text(string value, double size, FontWeight? weight = null)
    {
        var output = new TextBlock { Text = value, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 5) };
        StudioTheme.Bind(output, TextBlock.ForegroundProperty, "Studio.Text");
        return output;
    }
}
