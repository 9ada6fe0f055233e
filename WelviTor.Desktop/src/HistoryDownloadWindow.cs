/*
 * Builds and runs a modal form that downloads one kind of historical provider data: daily prices,
 * three kinds of financial statements, or news articles. The user's choices are checked and turned
 * into a request, then the owner window carries out the download and shows the result in its
 * catalog. Cancellation and closing are coordinated through a single cancellation source. Each
 * provider keeps its own saved API key in a protected store: the key is loaded when the provider
 * changes, saved only after the user edits it, and cleared from the password box on close.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelviTor.Data;
using WelviTor.Providers;
using WelviTor.Studio;

namespace WelviTor.Desktop;

/// <summary>
/// One explicit dialog for licensed FMP or NewsAPI.ai history. Requests occur only after
/// the researcher supplies a key and selects Download. Conventions are assumptions for
/// historical research displays and backtests, not inferred exchange trading rules.
/// </summary>
public sealed class HistoryDownloadWindow : Window, IOwnedDataOperationDialog
{
    private readonly MainWindow _owner;
    private readonly StackPanel _form = new();
    private readonly TextBlock _status = IntegrationControls.Text(string.Empty, 12);
    private readonly TextBlock _conventions = IntegrationControls.Text(string.Empty, 12, false, "Studio.Muted");
    private readonly ProgressBar _progress = new() { IsIndeterminate = true, Height = 3, Visibility = Visibility.Collapsed };
    /// <summary>
    /// These field wrappers are kept so UpdateKind can show or hide them for each download kind.
    /// </summary>
    private readonly FrameworkElement _keywordField, _languageField, _periodField;
    /// <summary>
    /// Non-null exactly while a download runs; IsDownloading, the action states and OnClosing are
    /// all derived from it.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Set once in the Closed handler. It stops a new download from starting and stops theme and
    /// key work on a dead window.
    /// </summary>
    private bool _closed;
    private readonly ProtectedSecretStore _providerKeys;
    /// <summary>
    /// Store scope of the key now in ApiKeyEditor, or null when no scope is loaded. Setting it to
    /// null makes the next SwitchProviderKey reload from the store.
    /// </summary>
    private string? _keyScope;
    /// <summary>
    /// _loadingProviderKey suppresses the PasswordChanged flag while code fills or clears the box.
    /// _keyEdited marks a key the user typed, which is the only kind SaveProviderKey writes.
    /// </summary>
    private bool _loadingProviderKey, _keyEdited;

    public ComboBox ProviderSelector { get; } = new();
    public TextBox SymbolEditor { get; } = new();
    public TextBox KeywordEditor { get; } = new();
    public DatePicker FromDatePicker { get; } = new();
    public DatePicker ThroughDatePicker { get; } = new();
    public ComboBox PriceBasisSelector { get; } = new();
    public ComboBox AvailabilitySelector { get; } = new();
    public ComboBox FinancialPeriodSelector { get; } = new();
    public TextBox LanguageEditor { get; } = new() { Text = "eng" };
    public TextBox CurrencyEditor { get; } = new() { Text = "USD" };
    public TextBox PriceTickEditor { get; } = new() { Text = "0.01" };
    public TextBox QuantityStepEditor { get; } = new() { Text = "1" };
    public PasswordBox ApiKeyEditor { get; } = new();
    public CheckBox LicensedUseAcknowledgement { get; } = new() { IsChecked = true };
    public CheckBox ConventionsAcknowledgement { get; } = new() { IsChecked = true };
    public Button DownloadButton { get; } = new();
    public Button CancelDownloadButton { get; } = new();
    public Button CloseButton { get; } = new();
    public ScrollViewer FormScroller { get; } = new();
    /// <summary>
    /// Same task returned to repeated StartDownloadAsync calls; CancelDownloadAsync awaits it for
    /// cleanup.
    /// </summary>
    public Task? DownloadTask { get; private set; }
    public HistoryDownloadResult? LastResult { get; private set; }
    /// <summary>
    /// One of "Busy", "InvalidRequest", "cancelled", "catalog-refresh", "unexpected" or a
    /// HistoryDownloadException code; stays null after success or an empty result.
    /// </summary>
    public string? LastFailureCode { get; private set; }
    public string StatusText => _status.Text;
    public bool IsDownloading => _cancel is not null;
    public bool IsOperationActive => IsDownloading;
    public StudioThemeMode CurrentTheme => StudioTheme.GetMode(this);
    /// <summary>
    /// Maps the selector index straight onto the enum, so the ItemsSource order must match
    /// HistoryDownloadKind values. An index of -1 (no selection) is treated as 0.
    /// </summary>
    public HistoryDownloadKind SelectedKind => (HistoryDownloadKind)Math.Max(0, ProviderSelector.SelectedIndex);

    public HistoryDownloadWindow(MainWindow owner,
                                 HistoryDownloadKind kind = HistoryDownloadKind.FmpDailyPrices,
                                 ProtectedSecretStore? protectedKeyStore = null)
    {
        // Falls back to the shared provider-key store when none is injected.
        _providerKeys = protectedKeyStore ?? ProtectedSecretStore.ForProviderKeys();
        _owner = owner;
        Title = "Historical API data · WelviTorer Studio";
        Width = 840; Height = 700; MinWidth = 720; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StudioTheme.Install(this, owner.CurrentTheme);
        IntegrationControls.InstallDates(this);
        IntegrationControls.Identify(this, nameof(HistoryDownloadWindow), null);
        owner.ThemeChanged += FollowTheme;
        // Unsubscribing here keeps the owner's ThemeChanged event from calling into a closed
        // window. The key box is cleared again here in case closing skipped OnClosing.
        Closed += (_, _) =>
        {
            _closed = true;
            ApiKeyEditor.Clear();
            owner.ThemeChanged -= FollowTheme;
        };
        Closing += OnClosing;
        // Reapplies the action state once the window is initialized.
        SourceInitialized += (_, _) => UpdateActions();

        Grid root = new() { Margin = new(24) };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        StackPanel header = new();
        header.Children.Add(IntegrationControls.Text("FMP / NEWSAPI.AI · HISTORICAL CAPTURES", 10, true, "Studio.Accent"));
        header.Children.Add(IntegrationControls.Text("Add market context to your research", 25, true));
        header.Children.Add(IntegrationControls.Text(
            "Retrieve source evidence into this local workspace. Review availability before using financials or news in a historical strategy.",
            12, false, "Studio.Muted"));
        header.Margin = new(0, 0, 0, 14);
        root.Children.Add(header);

        StackPanel section = new();
        section.Children.Add(IntegrationControls.Text("Source and period", 16, true));
        IntegrationControls.Input(ProviderSelector, "HistoryProvider", "Historical data provider and content");
        // The order of these items must follow HistoryDownloadKind, because SelectedKind casts the
        // index.
        ProviderSelector.ItemsSource = new[]
        {
            "FMP · Daily prices", "FMP · Income statements", "FMP · Balance sheets",
            "FMP · Cash flow", "NewsAPI.ai · News articles"
        };
        section.Children.Add(IntegrationControls.Field("Download", ProviderSelector));

        WrapPanel range = new();
        IntegrationControls.Input(SymbolEditor, "HistorySymbol", "Data symbol");
        range.Children.Add(IntegrationControls.Field("Symbol", SymbolEditor, 180));
        IntegrationControls.Input(FromDatePicker, "HistoryFrom", "Inclusive starting date");
        range.Children.Add(IntegrationControls.Field("From · inclusive", FromDatePicker, 180));
        IntegrationControls.Input(ThroughDatePicker, "HistoryThrough", "Inclusive ending date");
        range.Children.Add(IntegrationControls.Field("Through · inclusive", ThroughDatePicker, 180));
        // The default range covers the last 30 UTC calendar days, both ends inclusive. For
        // example, if the UTC date is day D, the range runs from D-30 through D, which is 31 days.
        FromDatePicker.SelectedDate = DateTime.UtcNow.Date.AddDays(-30);
        ThroughDatePicker.SelectedDate = DateTime.UtcNow.Date;
        section.Children.Add(range);

        IntegrationControls.Input(KeywordEditor, "HistoryKeyword", "News search keyword");
        _keywordField = IntegrationControls.Field("News keyword", KeywordEditor);
        section.Children.Add(_keywordField);
        WrapPanel conventions = new();
        IntegrationControls.Input(PriceBasisSelector, "HistoryPriceBasis");
        PriceBasisSelector.ItemsSource = new[] { "Raw prices", "Split-adjusted prices" };
        PriceBasisSelector.SelectedIndex = 0;
        conventions.Children.Add(IntegrationControls.Field("Daily price basis", PriceBasisSelector, 240));
        IntegrationControls.Input(FinancialPeriodSelector, "HistoryFinancialPeriod");
        FinancialPeriodSelector.ItemsSource = new[] { "quarter", "annual" };
        FinancialPeriodSelector.SelectedIndex = 0;
        _periodField = IntegrationControls.Field("Statement period", FinancialPeriodSelector, 180);
        conventions.Children.Add(_periodField);
        IntegrationControls.Input(LanguageEditor, "HistoryLanguage");
        _languageField = IntegrationControls.Field("News language · three-letter code", LanguageEditor, 240);
        conventions.Children.Add(_languageField);
        section.Children.Add(conventions);
        _form.Children.Add(IntegrationControls.Card(section));

        StackPanel timing = new();
        timing.Children.Add(IntegrationControls.Text("When can a strategy observe this information?", 16, true));
        IntegrationControls.Input(AvailabilitySelector, "HistoryAvailability");
        AvailabilitySelector.ItemsSource = new[]
        {
            "Snapshot · available when fetched",
            "Publication approximation · retrospective"
        };
        AvailabilitySelector.SelectedIndex = 0;
        timing.Children.Add(IntegrationControls.Field("Financial / news availability", AvailabilitySelector));
        timing.Children.Add(_conventions);
        WrapPanel declared = new();
        IntegrationControls.Input(CurrencyEditor, "HistoryCurrency");
        declared.Children.Add(IntegrationControls.Field("Declared currency", CurrencyEditor, 150));
        IntegrationControls.Input(PriceTickEditor, "HistoryPriceTick");
        declared.Children.Add(IntegrationControls.Field("Research price tick", PriceTickEditor, 175));
        IntegrationControls.Input(QuantityStepEditor, "HistoryQuantityStep");
        declared.Children.Add(IntegrationControls.Field("Research quantity step", QuantityStepEditor, 175));
        timing.Children.Add(declared);
        timing.Children.Add(IntegrationControls.Text(
            "These declarations are research inputs, not inferred exchange trading rules.", 11, false, "Studio.Muted"));
        IntegrationControls.Check(ConventionsAcknowledgement,
            "I understand the selected timing, adjustment and retrospective-data assumptions.", "HistoryConventionsAcknowledgement");
        timing.Children.Add(ConventionsAcknowledgement);
        _form.Children.Add(IntegrationControls.Card(timing));

        StackPanel authorization = new();
        authorization.Children.Add(IntegrationControls.Text("Your provider access", 16, true));
        IntegrationControls.Input(ApiKeyEditor, "HistoryApiKey", "Provider API key, protected for this Windows user");
        authorization.Children.Add(IntegrationControls.Field("API key · securely remembered for this Windows user", ApiKeyEditor));
        Button forget = new() { Content = "Forget saved key", Margin = new(0, 6, 0, 6) };
        IntegrationControls.Identify(forget, "HistoryForgetKey", null);
        forget.Click += (_, _) => ForgetProviderKey();
        authorization.Children.Add(forget);
        // Only changes made by the user count as edits, so a key loaded from the store is never
        // written back unchanged.
        ApiKeyEditor.PasswordChanged += (_, _) => { if (!_loadingProviderKey) _keyEdited = true; };
        authorization.Children.Add(IntegrationControls.Text(
            "Use your own eligible provider subscription. Availability and permitted use depend on your plan. Retained captures stay in your local workspace.",
            12, false, "Studio.Muted"));
        IntegrationControls.Check(LicensedUseAcknowledgement,
            "I am authorised to download and use this data under my provider subscription.", "HistoryLicensedUseAcknowledgement");
        authorization.Children.Add(LicensedUseAcknowledgement);
        _form.Children.Add(IntegrationControls.Card(authorization));

        FormScroller.Content = _form;
        FormScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        FormScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        IntegrationControls.Identify(FormScroller, "HistoryFormScroller", null);
        Grid.SetRow(FormScroller, 1);
        root.Children.Add(FormScroller);

        StackPanel footer = new() { Margin = new(0, 14, 0, 0) };
        IntegrationControls.Identify(_status, "HistoryDownloadStatus", null);
        _status.MinHeight = 36;
        footer.Children.Add(ErrorPresentation.Wrap(_status, "HistoryDownloadError"));
        footer.Children.Add(_progress);
        WrapPanel actions = new() { Margin = new(0, 10, 0, 0) };
        IntegrationControls.Button(DownloadButton, "Download and verify", "HistoryDownload", true);
        IntegrationControls.Button(CancelDownloadButton, "Cancel download", "HistoryCancel");
        IntegrationControls.Button(CloseButton, "Close", "HistoryClose");
        DownloadButton.Click += async (_, _) => await StartDownloadAsync();
        CancelDownloadButton.Click += async (_, _) => await CancelDownloadAsync();
        CloseButton.Click += (_, _) => Close();
        actions.Children.Add(DownloadButton);
        actions.Children.Add(CancelDownloadButton);
        actions.Children.Add(CloseButton);
        footer.Children.Add(actions);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        Content = root;

        // The handler is attached before the initial index is set, so that assignment already
        // loads the right key and fields. The explicit UpdateKind call still runs when the
        // assignment raises no change.
        ProviderSelector.SelectionChanged += (_, _) => UpdateKind();
        ProviderSelector.SelectedIndex = (int)kind;
        UpdateKind();
        UpdateActions();
        _status.Text = "Choose the source and dates. Nothing is sent until you select Download.";
    }

    private void UpdateKind()
    {
        // Runs first so that the key for the newly selected provider is in the box before any
        // layout changes.
        SwitchProviderKey();
        bool news = SelectedKind == HistoryDownloadKind.NewsArticles;
        bool daily = SelectedKind == HistoryDownloadKind.FmpDailyPrices;
        _keywordField.Visibility = news ? Visibility.Visible : Visibility.Collapsed;
        _languageField.Visibility = news ? Visibility.Visible : Visibility.Collapsed;
        // The statement period applies only to the three financial-statement kinds.
        _periodField.Visibility = !news && !daily ? Visibility.Visible : Visibility.Collapsed;
        PriceBasisSelector.IsEnabled = daily && !IsDownloading;
        AvailabilitySelector.IsEnabled = !daily && !IsDownloading;
        // Daily prices are always treated as snapshot availability, and the selector is locked
        // there.
        if (daily) AvailabilitySelector.SelectedIndex = 0;
        _conventions.Text = daily
            ? "Daily bars use declared U.S. 09:30–16:00 America/New_York session times for research. Holidays and early closes are not inferred. Split-adjusted history may include later revisions and is not a dividend total-return series."
            : "Snapshot mode makes the captured information available only at fetch time. Publication approximation uses reported publication times for retrospective experiments; it is not a verified point-in-time archive. Historical revisions and incomplete provider coverage can remain.";
    }

    public Task StartDownloadAsync()
    {
        // All control access below must run on the UI thread.
        Dispatcher.VerifyAccess();
        if (_closed) throw new InvalidOperationException("The download window is closed.");
        // A repeated click while a download is active joins the running task instead of starting a
        // second one.
        if (IsDownloading) return DownloadTask ?? Task.CompletedTask;
        // The core method runs synchronously up to its first await, so _cancel is already set when
        // this returns. A request that fails validation returns a task that is already complete.
        return DownloadTask = DownloadCoreAsync();
    }

    private async Task DownloadCoreAsync()
    {
        LastResult = null;
        LastFailureCode = null;
        // The key is copied now because the box is cleared before the request runs; the work
        // delegate captures this copy.
        string key = ApiKeyEditor.Password;
        // Checked before validation, so a busy owner leaves the typed key unsaved and the form
        // unchanged.
        if (_owner.IsStudioOperationActive)
        {
            LastFailureCode = "Busy";
            _status.Text = "Wait for the current Studio operation before downloading.";
            return;
        }
        Func<CancellationToken, Task<HistoryDownloadResult>> work;
        try
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Enter your provider API key.");
            if (string.IsNullOrWhiteSpace(SymbolEditor.Text)) throw new ArgumentException("Enter the data symbol.");
            // Equal dates pass and request a single day; only a start after the end is rejected.
            if (FromDatePicker.SelectedDate is not { } from || ThroughDatePicker.SelectedDate is not { } through || from.Date > through.Date)
                throw new ArgumentException("Choose an ordered inclusive date range.");
            if (LicensedUseAcknowledgement.IsChecked != true || ConventionsAcknowledgement.IsChecked != true)
                throw new ArgumentException("Confirm both your licensed use and the historical research assumptions.");
            // Finite throws ArgumentException for bad input, which the catch below reports as
            // InvalidRequest.
            decimal tick = Finite(PriceTickEditor), step = Finite(QuantityStepEditor);
            // Index 1 selects publication approximation; any other index, including none, means
            // snapshot at fetch time.
            HistoryAvailabilityMode availability = AvailabilitySelector.SelectedIndex == 1
                ? HistoryAvailabilityMode.PublicationApproximation : HistoryAvailabilityMode.SnapshotFetchedUtc;
            if (SelectedKind == HistoryDownloadKind.NewsArticles)
            {
                if (string.IsNullOrWhiteSpace(KeywordEditor.Text)) throw new ArgumentException("Enter a news search keyword.");
                NewsHistoryRequest request = new(SymbolEditor.Text.Trim(), KeywordEditor.Text.Trim(),
                    DateOnly.FromDateTime(from), DateOnly.FromDateTime(through), LanguageEditor.Text.Trim(), availability,
                    true, true, tick, step, CurrencyEditor.Text.Trim());
                work = token => _owner.DownloadNewsHistoryAsync(request, key, token);
            }
            else
            {
                HistoryDownloadKind kind = SelectedKind;
                // Split adjustment applies only to daily prices; statement requests always use
                // Raw.
                PriceBasis basis = kind == HistoryDownloadKind.FmpDailyPrices && PriceBasisSelector.SelectedIndex == 1
                    ? PriceBasis.SplitAdjusted : PriceBasis.Raw;
                // The statement kinds are converted to FmpHistoryKind by number, so the two enums
                // must share values.
                FmpHistoryRequest request = new(SymbolEditor.Text.Trim(), DateOnly.FromDateTime(from), DateOnly.FromDateTime(through),
                    (FmpHistoryKind)kind, basis, FinancialPeriodSelector.SelectedItem?.ToString() ?? "quarter", availability,
                    true, true, tick, step, CurrencyEditor.Text.Trim());
                work = token => _owner.DownloadFmpHistoryAsync(request, key, token);
            }
        }
        catch (ArgumentException exception)
        {
            LastFailureCode = "InvalidRequest";
            ErrorPresentation.ShowMessage(_status, exception.Message,
                "Correct the request and try again.", ErrorContext.Download, "Validate provider request");
            key = "";
            return;
        }
        // The key is saved only after validation passes, and before the box is cleared, so a typed
        // key persists.
        SaveProviderKey();
        // The flag keeps this clear from counting as a user edit.
        _loadingProviderKey = true; ApiKeyEditor.Clear(); _loadingProviderKey = false;
        using CancellationTokenSource cancel = new();
        _cancel = cancel;
        UpdateActions();
        _status.Text = "Downloading source pages and verifying the complete capture…";
        bool close = false;
        try
        {
            LastResult = await work(cancel.Token);
            // LastResult is set before the catalog update, so a failure or cancellation during
            // that step is reported below as catalog-refresh rather than as a lost download.
            if (LastResult.HasData) await _owner.ShowDownloadedHistoryAsync(LastResult);
            _status.Text = LastResult.HasData
                ? "The verified capture is selected in your data catalog."
                : "The provider returned no matching records. No dataset was added.";
            // An empty result leaves the window open so the user can change the request.
            close = LastResult.HasData;
        }
        catch (OperationCanceledException)
        {
            // If the result already holds data, cancellation hit the catalog step and the capture
            // remains saved.
            LastFailureCode = LastResult?.HasData == true ? "catalog-refresh" : "cancelled";
            _status.Text = LastResult?.HasData == true
                ? "The capture was saved. Refresh the catalog to view it."
                : "Download cancelled. No partial dataset was added.";
        }
        catch (HistoryDownloadException exception)
        {
            LastFailureCode = exception.Code;
            ErrorPresentation.Show(_status, exception, ErrorContext.Download, "Download provider history");
        }
        catch (Exception)
        {
            LastFailureCode = LastResult?.HasData == true ? "catalog-refresh" : "unexpected";
            ErrorPresentation.ShowMessage(_status, LastResult?.HasData == true
                    ? "The capture was saved, but catalog refresh failed."
                    : "The download could not complete.",
                LastResult?.HasData == true
                    ? "Use Refresh catalog to view the saved dataset. Do not download it again."
                    : "Check provider access and workspace availability.",
                ErrorContext.Download, "Download provider history");
        }
        finally
        {
            key = "";
            _cancel = null;
            if (!_closed)
            {
                // Clearing the scope forces SwitchProviderKey to reload the stored key into the
                // box that was emptied before the request. SaveProviderKey skips because the scope
                // is null.
                _keyScope = null;
                SwitchProviderKey();
                UpdateActions();
            }
        }
        // Runs after the finally block has set _cancel to null; otherwise OnClosing would see an
        // active download and cancel the close.
        if (close && !_closed) Close();
    }

    public void CancelDownload()
    {
        Dispatcher.VerifyAccess();
        // Does nothing when no download is running.
        if (_cancel is null) return;
        // The button is disabled at once so cancellation is requested only one time; the download
        // task resets the full action state when it finishes.
        CancelDownloadButton.IsEnabled = false;
        _status.Text = "Cancelling and cleaning temporary files…";
        _cancel.Cancel();
    }

    public async Task CancelDownloadAsync()
    {
        CancelDownload();
        if (DownloadTask is { } task)
            try { await task; } catch (Exception) { }
    }

    private void OnClosing(object? sender, CancelEventArgs args)
    {
        if (IsDownloading)
        {
            // Closing is refused until the download task finishes and clears _cancel.
            args.Cancel = true;
            _status.Text = _cancel?.IsCancellationRequested == true
                ? "Cancellation is in progress. Wait for cleanup before closing this window."
                : "A download is active. Use Cancel download and wait for cleanup before closing this window.";
        }
        else
        {
            // A key the user edited but never downloaded with is still saved on close.
            SaveProviderKey();
            ApiKeyEditor.Clear();
        }
    }

    private void UpdateActions()
    {
        OwnedWindowCloseButton.Enable(this, !IsDownloading);
        _form.IsEnabled = !IsDownloading;
        DownloadButton.IsEnabled = CloseButton.IsEnabled = !IsDownloading;
        // Stays disabled once cancellation has been requested, so Cancel cannot be pressed again
        // during cleanup.
        CancelDownloadButton.IsEnabled = IsDownloading && _cancel?.IsCancellationRequested != true;
        CancelDownloadButton.Visibility = IsDownloading ? Visibility.Visible : Visibility.Collapsed;
        _progress.Visibility = IsDownloading ? Visibility.Visible : Visibility.Collapsed;
        // Reapplies the selector enablement, which also depends on IsDownloading.
        UpdateKind();
    }

    private void FollowTheme(StudioThemeMode mode)
    {
        if (!_closed) StudioTheme.Apply(this, mode);
    }

    internal static decimal Finite(TextBox field)
    {
        // Only digits and a decimal point are accepted, with the invariant culture and no sign,
        // spaces or group separators. For example, "0.01" gives 0.01; "1,5", "-1" and " 1" fail to
        // parse; "0" parses but is rejected because it is not positive.
        if (!decimal.TryParse(field.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value) || value <= 0)
            throw new ArgumentException("Enter positive research tick and quantity values using a decimal point.");
        return value;
    }

    public static string ProviderKeyScope(bool news)
        => news ? "NewsAPIai|https://eventregistry.org/api/v1|history-api-key" : "FMP|https://financialmodelingprep.com/stable|history-api-key";

    private void SwitchProviderKey()
    {
        string scope = ProviderKeyScope(SelectedKind == HistoryDownloadKind.NewsArticles);
        // Re-selecting a kind within the same scope keeps the box unchanged, including any unsaved
        // typing.
        if (_keyScope == scope) return;
        // An edited key for the scope being left is stored before the box is cleared.
        SaveProviderKey();
        _loadingProviderKey = true;
        try
        {
            ApiKeyEditor.Clear();
            // The scope is set before the read, so if the read fails the box stays empty under the
            // new scope. A key typed afterwards then replaces the unreadable entry.
            _keyScope = scope;
            ApiKeyEditor.Password = _providerKeys.Read(scope) ?? "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
            _status.Text = "The saved provider key could not be unlocked. Enter the key again to replace it.";
        }
        finally
        {
            _loadingProviderKey = false;
            // Whatever the store held, including nothing, counts as unedited.
            _keyEdited = false;
        }
    }

    private void SaveProviderKey()
    {
        // A blank box never overwrites or erases a stored key; only ForgetProviderKey removes one.
        if (!_keyEdited || _keyScope is null || string.IsNullOrWhiteSpace(ApiKeyEditor.Password)) return;
        // _keyEdited is reset only after a successful write, so a failed save is tried again at
        // the next save point.
        try { _providerKeys.Write(_keyScope, ApiKeyEditor.Password); _keyEdited = false; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            _status.Text = "The provider key could not be saved securely. It remains available for this download.";
        }
    }

    public void ForgetProviderKey()
    {
        try
        {
            // Removes only the entry for the loaded scope. If no scope is loaded, nothing is
            // deleted, but the box is still cleared.
            if (_keyScope is not null) _providerKeys.Delete(_keyScope);
            // If Delete throws, this line is skipped and the typed or loaded key stays in the box.
            _loadingProviderKey = true; ApiKeyEditor.Clear(); _keyEdited = false;
            _status.Text = "Saved key removed for the selected provider.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _status.Text = "The saved key could not be removed. Check access to protected provider storage.";
        }
        finally
        {
            _loadingProviderKey = false;
        }
    }
}
