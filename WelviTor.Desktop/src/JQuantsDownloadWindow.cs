/*
 * Collects a stock code, period, dataset kind, research order grids and a personal API key,
 * validates them, and hands the download to the owning MainWindow, which performs the transfer and
 * catalog import. A Download click goes through StartDownloadAsync to DownloadCoreAsync. That
 * method reads the key, checks the owner is idle, builds a request with ReadRequest and saves the
 * key if asked. It then calls either the daily or the history download and streams progress into
 * the status line. The _cancellation field doubles as the "download active" flag that
 * UpdateActions, OnClosing and CancelDownload all read. The key is cleared from the masked box on
 * submit, kept only as protected bytes for retry, and wiped on close or forget.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using WelviTor.Data;
using WelviTor.Providers;

namespace WelviTor.Desktop;

/// <summary>
/// Stock-code entry for authorized J-Quants API V2 download.
/// </summary>
public sealed class JQuantsDownloadWindow : Window, IOwnedDataOperationDialog
{
    /// <summary>
    /// The owning main window supplies the theme, the busy check, the protected-key setting and
    /// both download calls; the constructor rejects null.
    /// </summary>
    private readonly MainWindow _owner;
    private readonly StackPanel _form = new();
    private readonly TextBlock _status = new();
    /// <summary>
    /// Indeterminate bar shown only while a download runs; UpdateActions toggles its visibility.
    /// </summary>
    private readonly ProgressBar _progress = new() { IsIndeterminate = true, Height = 3, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Non-null exactly while a download is in progress; IsDownloading, UpdateActions, OnClosing
    /// and the progress callback all read it, and DownloadCoreAsync resets it to null in its
    /// finally block.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set by the Closed handler; guards status, theme and key restoration work, and makes
    /// StartDownloadAsync throw once the window is closed.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Scope under which the key store reads, writes and deletes the saved key, so all three
    /// operations address the same entry.
    /// </summary>
    private const string ProtectedKeyScope = "JQuantsV2|https://api.jquants.com/v2|personal-api-key";
    private readonly TextBlock _historyExplanation = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
    /// <summary>
    /// Stays null unless a store was supplied or the owner enables protected provider keys; while
    /// null, saving, reading and forgetting the saved key are skipped.
    /// </summary>
    private ProtectedSecretStore? _keyStore;
    /// <summary>
    /// Protected bytes of the key most recently typed and submitted, kept so a refused or failed
    /// download can refill the masked box; zeroed by ClearPendingApiKey on close, forget and
    /// replacement.
    /// </summary>
    private byte[]? _pendingApiKey;
    private readonly ProtectedSecretStore? _providedKeyStore;

    /// <summary>
    /// MaxLength caps the code at five characters; ReadRequest only trims it and checks it is not
    /// blank.
    /// </summary>
    public TextBox CodeEditor { get; } = new() { Text = "8316", MaxLength = 5 };
    public DatePicker FromDatePicker { get; } = new();
    public DatePicker ThroughDatePicker { get; } = new();
    public ComboBox PriceBasisSelector { get; } = new();
    public TextBox PriceTickSizeEditor { get; } = new() { Text = "0.01" };
    public TextBox QuantityStepEditor { get; } = new() { Text = "1" };
    public PasswordBox ApiKeyEditor { get; } = new() { MaxLength = 4096 };
    public CheckBox AccountAcknowledgement { get; } = new() { IsChecked = true };
    public CheckBox TimestampAcknowledgement { get; } = new();
    public ComboBox HistoryKindSelector { get; } = new();
    public ComboBox InformationTimingSelector { get; } = new();
    public CheckBox RememberApiKey { get; } = new() { IsChecked = true };
    public Button ForgetApiKeyButton { get; } = new();
    public Button DownloadButton { get; } = new();
    public Button CancelDownloadButton { get; } = new();
    public Button CloseButton { get; } = new();
    public ScrollViewer FormScroller { get; } = new();
    public Task? DownloadTask { get; private set; }
    public JQuantsDownloadResult? LastResult { get; private set; }
    public JQuantsHistoryResult? LastHistoryResult { get; private set; }
    /// <summary>
    /// Null means the first "Daily OHLC" entry, which routes to the daily connector instead of the
    /// history download.
    /// </summary>
    public JQuantsHistoryKind? SelectedHistoryKind =>
        (HistoryKindSelector.SelectedItem as HistoryChoice)?.Kind;
    /// <summary>
    /// Index 1 selects publication approximation; index 0, or no selection at all, falls back to
    /// the capture-time snapshot.
    /// </summary>
    public HistoryAvailabilityMode SelectedAvailability =>
        InformationTimingSelector.SelectedIndex == 1
            ? HistoryAvailabilityMode.PublicationApproximation
            : HistoryAvailabilityMode.SnapshotFetchedUtc;
    /// <summary>
    /// True once either result reports data; SetStatus uses it to colour the status as success, and
    /// the failure handlers use it to separate "saved but catalog refresh failed" from "download
    /// failed".
    /// </summary>
    private bool HasDownloadedData => LastResult?.HasData == true || LastHistoryResult?.HasData == true;
    public string? LastFailureCode { get; private set; }
    public string StatusText => _status.Text;
    public bool IsDownloading => _cancellation is not null;
    /// <summary>
    /// Exposed for the owned-dialog contract; it is the same flag as IsDownloading.
    /// </summary>
    public bool IsOperationActive => IsDownloading;
    public StudioThemeMode CurrentTheme => StudioTheme.GetMode(this);

    public JQuantsDownloadWindow(MainWindow owner, ProtectedSecretStore? protectedKeyStore = null)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _providedKeyStore = protectedKeyStore;
        Title = "Download J-Quants history — WelviTorer Studio";
        Width = 820;
        Height = 640;
        MinWidth = 720;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Install runs before InstallDatePickerStyle so the date-picker style can inherit whatever
        // TextBox style the theme has placed in this window's resources.
        StudioTheme.Install(this, owner.CurrentTheme);
        InstallDatePickerStyle();
        AutomationProperties.SetAutomationId(this, "JQuantsDownloadWindow");

        // The default period uses a fixed UTC+9 offset, so late in the UTC day the window already
        // defaults to the next calendar date; for example at 20:00 UTC the +9 clock reads 05:00 of
        // the following day.
        var today = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)).Date;
        FromDatePicker.SelectedDate = today.AddMonths(-1);
        ThroughDatePicker.SelectedDate = today;
        Content = BuildContent();
        SetStatus("Choose a stock code and period. Nothing is sent until you select Download.");
        // Runs after BuildContent so the selectors already hold their items; it also preloads a
        // saved key into the masked box.
        InitializeHistoryChoices();
        _owner.ThemeChanged += ApplyTheme;
        // Clicking again during a download gets the running task back from StartDownloadAsync
        // rather than starting a second download.
        DownloadButton.Click += async (_, _) => await StartDownloadAsync();
        CancelDownloadButton.Click += async (_, _) => await CancelDownloadAsync();
        CloseButton.Click += (_, _) => Close();
        Closing += OnClosing;
        SourceInitialized += (_, _) => UpdateActions();
        // On close the typed key and its protected copy are wiped and the theme handler is
        // detached, so the owner's ThemeChanged event no longer references this window.
        Closed += (_, _) => { _closed = true; ApiKeyEditor.Clear(); ClearPendingApiKey(); _owner.ThemeChanged -= ApplyTheme; };
        UpdateActions();
    }

    private FrameworkElement BuildContent()
    {
        // Three rows: a fixed header, a scrolling form that takes the remaining height, and a
        // fixed footer with status, buttons and progress.
        var root = new Grid { Margin = new Thickness(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(Text("J-QUANTS API V2 · PRICE & FINANCIAL HISTORY", 10, bold: true, role: "Studio.Success"));
        header.Children.Add(Text("Download to your workspace", 25, bold: true));
        header.Children.Add(Text("Download daily or minute bars, trade ticks, and disclosure-based financial history into your local catalog.", 12, role: "Studio.Muted"));
        root.Children.Add(header);

        _form.Children.Add(BuildPeriodCard());
        _form.Children.Add(BuildAccessCard());
        _form.Children.Add(BuildAssumptionsCard());
        // Only the form scrolls; horizontal scrolling is disabled so the wrapped explanation text
        // reflows to the window width.
        FormScroller.Content = _form;
        FormScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        FormScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        FormScroller.Padding = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetAutomationId(FormScroller, "JQuantsFormScroller");
        Grid.SetRow(FormScroller, 1);
        root.Children.Add(FormScroller);

        var footer = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _status.TextWrapping = TextWrapping.Wrap;
        _status.FontSize = 12;
        _status.MinHeight = 36;
        _status.Margin = new Thickness(0, 0, 0, 10);
        AutomationProperties.SetAutomationId(_status, "JQuantsDownloadStatus");
        // Error messages later go through ErrorPresentation into this same _status block, so
        // normal and error states share one line.
        footer.Children.Add(ErrorPresentation.Wrap(_status, "JQuantsError"));
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // This caption is replaced by RefreshHistoryKind whenever the dataset kind changes.
        ConfigureButton(DownloadButton, "Download daily data", "JQuantsDownload", primary: true);
        ConfigureButton(CancelDownloadButton, "Cancel download", "JQuantsCancel");
        ConfigureButton(CloseButton, "Close", "JQuantsClose");
        actions.Children.Add(DownloadButton);
        actions.Children.Add(CancelDownloadButton);
        actions.Children.Add(CloseButton);
        Grid.SetRow(actions, 1);
        footer.Children.Add(actions);
        _progress.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(_progress, 2);
        footer.Children.Add(_progress);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        return root;
    }

    private FrameworkElement BuildPeriodCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("Data, stock and period", 15, bold: true));

        // The dataset selector comes first because its choice enables or disables the price basis
        // and timing controls further down.
        panel.Children.Add(BuildHistoryChoice());
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });

        ConfigureInput(CodeEditor, "JQuantsCode", "J-Quants stock code");
        ConfigureInput(FromDatePicker, "JQuantsFrom", "From date, inclusive");
        ConfigureInput(ThroughDatePicker, "JQuantsThrough", "Through date, inclusive");
        // Both pickers share short date format, height and theme bindings; their inner text boxes
        // get the style from InstallDatePickerStyle.
        foreach (var picker in new[] { FromDatePicker, ThroughDatePicker })
        {
            picker.SelectedDateFormat = DatePickerFormat.Short;
            picker.Height = 34;
            StudioTheme.Bind(picker, BackgroundProperty, "Studio.Surface");
            StudioTheme.Bind(picker, ForegroundProperty, "Studio.Text");
            StudioTheme.Bind(picker, BorderBrushProperty, "Studio.Border");
        }
        var code = Field("Stock code", CodeEditor);
        ((FrameworkElement)code).Margin = new Thickness(0, 0, 12, 0);
        row.Children.Add(code);
        var from = Field("From · inclusive", FromDatePicker);
        ((FrameworkElement)from).Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(from, 1);
        row.Children.Add(from);
        var through = Field("Through · inclusive", ThroughDatePicker);
        Grid.SetColumn(through, 2);
        row.Children.Add(through);
        panel.Children.Add(row);

        ConfigureInput(PriceBasisSelector, "JQuantsPriceBasis", "Historical price basis");
        // Used only on the daily path; ReadRequest forces Raw for every history kind and
        // RefreshHistoryKind disables this selector for them.
        PriceBasisSelector.ItemsSource = new[]
        {
            new PriceChoice("Raw OHLC · unadjusted", PriceBasis.Raw),
            new PriceChoice("Provider-adjusted OHLC · splits and rights", PriceBasis.ProviderAdjusted)
        };
        PriceBasisSelector.DisplayMemberPath = nameof(PriceChoice.Label);
        PriceBasisSelector.SelectedIndex = 0;
        var priceBasis = Field("Price basis", PriceBasisSelector);
        ((FrameworkElement)priceBasis).Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(priceBasis);
        var contractRow = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        contractRow.ColumnDefinitions.Add(new ColumnDefinition());
        contractRow.ColumnDefinitions.Add(new ColumnDefinition());
        // These two editors are parsed with invariant culture in ReadRequest, so a comma separator
        // such as "0,5" is rejected.
        ConfigureInput(PriceTickSizeEditor, "JQuantsPriceTickSize", "Declared research price tick");
        ConfigureInput(QuantityStepEditor, "JQuantsQuantityStep", "Declared research quantity step");
        var priceTick = Field("Research price tick · JPY", PriceTickSizeEditor);
        ((FrameworkElement)priceTick).Margin = new Thickness(0, 0, 12, 0);
        contractRow.Children.Add(priceTick);
        var lotStep = Field("Research quantity step · shares / units", QuantityStepEditor);
        Grid.SetColumn(lotStep, 1);
        contractRow.Children.Add(lotStep);
        panel.Children.Add(contractRow);
        panel.Children.Add(Text("Declare your research order grids. These values are not inferred exchange tick sizes or trading-lot rules.", 11, role: "Studio.Muted", margin: new Thickness(0, 9, 0, 0)));
        panel.Children.Add(Text("Daily and financial-summary coverage follows your plan. Minute bars and trade ticks require the minute/tick add-on; full financial statements require Premium.", 11, role: "Studio.Muted", margin: new Thickness(0, 9, 0, 0)));
        return Card(panel);
    }

    private FrameworkElement BuildAccessCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("Your API access", 15, bold: true));
        ConfigureInput(ApiKeyEditor, "JQuantsApiKey", "Personal J-Quants API V2 key");
        ApiKeyEditor.Padding = new Thickness(10, 7, 10, 7);
        ApiKeyEditor.VerticalContentAlignment = VerticalAlignment.Center;
        ApiKeyEditor.BorderThickness = new Thickness(1);
        StudioTheme.Bind(ApiKeyEditor, BackgroundProperty, "Studio.Surface");
        StudioTheme.Bind(ApiKeyEditor, ForegroundProperty, "Studio.Text");
        StudioTheme.Bind(ApiKeyEditor, BorderBrushProperty, "Studio.Border");
        StudioTheme.Bind(ApiKeyEditor, PasswordBox.CaretBrushProperty, "Studio.Text");
        // The masked box accepts up to 4096 characters; its contents are cleared as soon as a
        // download is submitted.
        panel.Children.Add(Field("API key · masked; protected for this Windows user", ApiKeyEditor));
        panel.Children.Add(Text("Use your own eligible personal API V2 subscription. Corporate use requires J-Quants Pro; a Pro connector is not included in this preview. Data stays in your local workspace and must not be redistributed.",
            11, role: "Studio.Muted", margin: new Thickness(0, 9, 0, 9)));
        // Checked by default, but ReadRequest still refuses to send anything unless it is ticked.
        ConfigureCheck(AccountAcknowledgement, "I am using my own eligible personal J-Quants API V2 account.", "JQuantsAccountAcknowledgement");
        panel.Children.Add(AccountAcknowledgement);
        panel.Children.Add(BuildSavedKeyControls());
        return Card(panel);
    }

    private FrameworkElement BuildAssumptionsCard()
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("Research assumptions", 15, bold: true));
        panel.Children.Add(BuildHistoryTiming());
        panel.Children.Add(Text("Daily bars use Japan market dates (Asia/Tokyo). Research timestamps are 09:00 open and 15:00 close before 5 November 2024, then 15:30 close. These are session conventions, not actual ticks or API publication times.", 12, role: "Studio.Muted"));
        panel.Children.Add(Text("Provider-adjusted history can reflect later splits and rights adjustments. It is not a point-in-time release record or a dividend total-return series.", 12, role: "Studio.Muted"));
        // Unchecked by default, so every new window needs this ticked before ReadRequest accepts a
        // request.
        ConfigureCheck(TimestampAcknowledgement, "I understand the selected history timing, coverage and adjustment assumptions.", "JQuantsTimestampAcknowledgement");
        panel.Children.Add(TimestampAcknowledgement);
        panel.Children.Add(Text("When your data licence ends, remove licensed data and retained copies, including saved research snapshots, as required by your agreement. Unloading a dataset and its 30-day retention do not perform that full removal.", 11, role: "Studio.Muted", margin: new Thickness(0, 12, 0, 0)));
        return Card(panel);
    }

    public Task StartDownloadAsync()
    {
        // Must run on the window's dispatcher thread; VerifyAccess throws otherwise.
        Dispatcher.VerifyAccess();
        if (_closed) throw new InvalidOperationException("The download window is closed.");
        // A second call during a download returns the running task, so callers can await the same
        // operation.
        if (IsDownloading) return DownloadTask ?? Task.CompletedTask;
        // DownloadCoreAsync runs synchronously up to its first await, and by then _cancellation is
        // set if a download really started, so IsDownloading is accurate as soon as this returns.
        return DownloadTask = DownloadCoreAsync();
    }

    /// <summary>
    /// Order matters: read the key first so a typed key is retained as protected bytes, check the
    /// owner is idle, validate, save the key only after validation, and only then mark the download
    /// active.
    /// </summary>
    private async Task DownloadCoreAsync()
    {
        // Clearing both results resets HasDownloadedData, so status colouring and failure codes
        // reflect only this attempt.
        LastResult = null;
        LastHistoryResult = null;
        LastFailureCode = null;
        string apiKey;
        // ReadSubmittedKey empties the masked box; from here the key lives in this local and, if
        // it was typed, in _pendingApiKey.
        try { apiKey = ReadSubmittedKey(); }
        catch
        {
            ClearPendingApiKey();
            LastFailureCode = "InvalidRequest";
            ErrorPresentation.ShowMessage(_status, "The API key could not be opened or protected for this Windows account.", "Check profile access or forget the saved key, then enter a replacement.", ErrorContext.Download, "Open provider credential");
            return;
        }
        // Checked after the key is captured so a refused attempt can still put the same key back
        // through RestoreApiKeyForRetry.
        if (_owner.IsStudioOperationActive)
        {
            LastFailureCode = "Busy";
            SetStatus("Another Studio operation is running. Wait for it to finish, then try again. Your entered key is retained securely in this window.");
            RestoreApiKeyForRetry();
            // Drops this method's reference to the key string before returning; the retained copy
            // stays only as protected bytes.
            apiKey = string.Empty;
            return;
        }

        JQuantsDailyRequest request;
        try
        {
            request = ReadRequest(apiKey);
            // Saving comes after ReadRequest so a request that fails validation never writes the
            // key; a save failure arrives as ArgumentException and is handled by the catch below.
            SaveProtectedKey(apiKey);
        }
        catch (ArgumentException ex)
        {
            LastFailureCode = "InvalidRequest";
            ErrorPresentation.ShowMessage(
                _status,
                ex.Message,
                "Correct the request and try again." +
                    (_pendingApiKey == null ? "" : " Your key is retained securely for retry in this window."),
                ErrorContext.Download,
                "Validate J-Quants request");
            RestoreApiKeyForRetry();
            apiKey = string.Empty;
            return;
        }

        // The using declaration disposes the source when this method returns, after the finally
        // block has already cleared _cancellation.
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        UpdateActions();
        SetStatus("Downloading selected history. Verifying the complete capture before catalog import…");
        var completed = false;
        try
        {
            // A non-null kind takes the history path with the timing choice; null takes the daily
            // connector with the request exactly as ReadRequest built it.
            if (SelectedHistoryKind is { } kind)
            {
                var historyRequest = new JQuantsHistoryRequest(
                    request.Code, request.From, request.Through, kind,
                    request.ConfirmLicensedUse, request.AcceptDailySessionConvention,
                    SelectedAvailability, request.PriceTickSize, request.QuantityStep);
                var progress = new Progress<JQuantsHistoryProgress>(value =>
                {
                    // Reports arriving after close, after cancellation, or from an earlier source
                    // are dropped so they cannot overwrite the cancelling or final status.
                    if (_closed || !ReferenceEquals(_cancellation, cancellation) || cancellation.IsCancellationRequested) return;
                    // Byte counts are shown in MiB by dividing by 1,048,576; for example 5,242,880
                    // of 10,485,760 bytes reads " · 5.0 / 10.0 MiB", and 3,145,728 bytes with no
                    // known total reads " · 3.0 MiB processed".
                    var bytes = value.TotalBytes is { } total ? $" · {value.CompletedBytes / 1_048_576d:N1} / {total / 1_048_576d:N1} MiB"
                                : value.CompletedBytes > 0 ? $" · {value.CompletedBytes / 1_048_576d:N1} MiB processed" : "";
                    // Row counts read "selected / source" when a source count is known, otherwise
                    // selected records alone, otherwise nothing.
                    SetStatus(value.Stage + bytes + (value.SourceRows > 0
                        ? $" · {value.SelectedRows:N0} selected / {value.SourceRows:N0} source records"
                        : value.SelectedRows > 0 ? $" · {value.SelectedRows:N0} selected records" : ""));
                });
                LastHistoryResult = await _owner.DownloadJQuantsHistoryAsync(historyRequest, apiKey, cancellation.Token, progress);
                if (LastHistoryResult.HasData)
                    await _owner.ShowDownloadedDatasetAsync(LastHistoryResult.Dataset);
                SetStatus(LastHistoryResult.HasData
                    ? "History is ready and selected in the catalog."
                    : "No matching rows were returned. Check subscription coverage and the selected dates.");
            }
            else
            {
                LastResult = await _owner.DownloadJQuantsDailyAsync(request, apiKey, cancellation.Token);
                if (LastResult.HasData) await _owner.ShowDownloadedDatasetAsync(LastResult);
                SetStatus(LastResult.HasData
                    ? "Daily history is ready and selected in the catalog."
                    : "The provider returned no daily bars for this code and period. Check the date coverage and your subscription.");
            }
            // Only a result with data counts as completed; an empty result keeps the window open
            // and the key restored for another try.
            completed = HasDownloadedData;
        }
        catch (OperationCanceledException)
        {
            // A cancellation after a result with data means the dataset exists and only the
            // catalog display was interrupted, so a separate code is recorded.
            LastFailureCode = HasDownloadedData ? "catalog-refresh" : "cancelled";
            SetStatus(HasDownloadedData
                ? "The dataset was saved. Catalog refresh was cancelled; use Refresh catalog to view it."
                : "Download cancelled. No partial dataset was added.");
        }
        catch (JQuantsDownloadException ex)
        {
            // Provider failures carry their own code, which becomes LastFailureCode unchanged.
            LastFailureCode = ex.Code;
            ErrorPresentation.Show(_status, ex, ErrorContext.Download, "Download J-Quants history");
        }
        catch
        {
            // Any other failure is split the same way as cancellation: data already saved means
            // the catalog refresh failed, not the download.
            LastFailureCode = HasDownloadedData ? "catalog-refresh" : "unexpected";
            ErrorPresentation.ShowMessage(
                _status,
                HasDownloadedData ? "The dataset was saved, but the catalog could not refresh." : "The download could not complete.",
                HasDownloadedData ? "Use Refresh catalog to view the saved dataset. Do not download it again." : "Check your connection and workspace access, then try again.",
                ErrorContext.Download,
                "Download J-Quants history");
        }
        finally
        {
            apiKey = string.Empty;
            // Cleared before UpdateActions so the buttons, form and progress bar return to their
            // idle state.
            _cancellation = null;
            if (!_closed)
            {
                // Any unsuccessful outcome puts the retained key back into the masked box,
                // provided the window is still open and the box is empty.
                if (!completed) RestoreApiKeyForRetry();
                UpdateActions();
            }
        }
        // Closing happens after the finally block, once _cancellation is null, so OnClosing does
        // not refuse it.
        if (completed && !_closed) Close();
    }

    /// <summary>
    /// Validation order decides which message the user sees first; each failure throws
    /// ArgumentException, which DownloadCoreAsync shows as an invalid request.
    /// </summary>
    private JQuantsDailyRequest ReadRequest(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(CodeEditor.Text)) throw new ArgumentException("Enter a J-Quants stock code.");
        if (FromDatePicker.SelectedDate is not { } from || ThroughDatePicker.SelectedDate is not { } through)
            throw new ArgumentException("Choose both the From and Through dates.");
        if (from.Date > through.Date) throw new ArgumentException("The From date must be on or before the Through date.");
        // The limit counts inclusive calendar days: day 1 through day 31 is a difference of 30 and
        // passes, day 1 through day 32 is 31 and is rejected.
        if (SelectedHistoryKind == JQuantsHistoryKind.TradeTicks && (through.Date - from.Date).TotalDays > 30)
            throw new ArgumentException("Trade ticks use all-issue archives. Choose at most 31 inclusive calendar days.");
        if (PriceBasisSelector.SelectedItem is not PriceChoice priceChoice) throw new ArgumentException("Choose a historical price basis.");
        if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException("Enter your personal API V2 key, or reuse its protected saved value.");
        if (AccountAcknowledgement.IsChecked != true) throw new ArgumentException("Confirm that you are using your own eligible personal API V2 account.");
        if (TimestampAcknowledgement.IsChecked != true) throw new ArgumentException("Confirm the selected research timing, coverage and adjustment assumptions.");
        // AllowDecimalPoint alone admits no sign, thousands separator or surrounding spaces, so
        // "-1" and " 1" fail to parse, while "0" parses but fails the positive check.
        if (!decimal.TryParse(PriceTickSizeEditor.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var priceTick) || priceTick <= 0m)
            throw new ArgumentException("Enter a positive research price tick, using a decimal point.");
        if (!decimal.TryParse(QuantityStepEditor.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var quantityStep) || quantityStep <= 0m)
            throw new ArgumentException("Enter a positive research quantity step, using a decimal point.");
        // The two true arguments stand for the account and timing acknowledgements verified above;
        // history kinds always carry Raw price basis whatever the selector shows.
        return new JQuantsDailyRequest(CodeEditor.Text.Trim(), DateOnly.FromDateTime(from.Date), DateOnly.FromDateTime(through.Date),
            SelectedHistoryKind is null ? priceChoice.Value : PriceBasis.Raw,
            true, true, priceTick, quantityStep);
    }

    /// <summary>
    /// Does nothing when no download is active. The button is disabled at once so it cannot be
    /// pressed again while cancellation unwinds, and UpdateActions keeps it disabled because the
    /// token is already cancelled.
    /// </summary>
    public void CancelDownload()
    {
        Dispatcher.VerifyAccess();
        if (_cancellation is null) return;
        SetStatus("Cancelling the download and cleaning temporary files…");
        CancelDownloadButton.IsEnabled = false;
        _cancellation.Cancel();
    }

    /// <summary>
    /// After requesting cancellation, waits for the download task to settle and ignores any
    /// exception it ends with, so callers resume only after cleanup.
    /// </summary>
    public async Task CancelDownloadAsync()
    {
        CancelDownload();
        if (DownloadTask is { } task)
        {
            try { await task; } catch (Exception) { }
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        // Closing is refused while a download runs, so the window never disappears during a
        // transfer or before its cleanup finishes.
        if (IsDownloading)
        {
            args.Cancel = true;
            SetStatus(_cancellation?.IsCancellationRequested == true
                ? "Cancellation is in progress. Wait for cleanup before closing this window."
                : "A download is active. Use Cancel download and wait for cleanup before closing this window.");
            return;
        }
        // Wipes the key on every permitted close; the Closed handler repeats this.
        ApiKeyEditor.Clear();
        ClearPendingApiKey();
    }

    private void UpdateActions()
    {
        // All controls follow the single IsDownloading flag: the form, Download and Close are
        // disabled while it is true, and Cancel is enabled only until cancellation has been
        // requested.
        OwnedWindowCloseButton.Enable(this, !IsDownloading);
        _form.IsEnabled = !IsDownloading;
        DownloadButton.IsEnabled = CloseButton.IsEnabled = !IsDownloading;
        CancelDownloadButton.IsEnabled = IsDownloading && _cancellation?.IsCancellationRequested != true;
        CancelDownloadButton.Visibility = IsDownloading ? Visibility.Visible : Visibility.Collapsed;
        _progress.Visibility = IsDownloading ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyTheme(StudioThemeMode mode)
    {
        // Ignores theme changes that arrive after close.
        if (!_closed) StudioTheme.Apply(this, mode);
    }
    private void SetStatus(string value)
    {
        _status.Text = value;
        // The colour is rebound on every status update, so the text switches to the success colour
        // only once a result with data exists.
        StudioTheme.Bind(_status, TextBlock.ForegroundProperty, HasDownloadedData ? "Studio.Success" : "Studio.Muted");
    }
    private void InstallDatePickerStyle()
    {
        // Bases the inner date text box style on the window's TextBox style and removes its
        // border, since the picker draws one. Text and caret colours are bound dynamically so
        // theme switches recolour them.
        var style = new Style(typeof(DatePickerTextBox), (Style)Resources[typeof(TextBox)]);
        style.Setters.Add(new Setter(MinHeightProperty, 28d));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(6, 4, 6, 4)));
        style.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("Studio.Text")));
        style.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, new DynamicResourceExtension("Studio.Text")));
        Resources[typeof(DatePickerTextBox)] = style;
    }
    /// <summary>
    /// Gives each input the same minimum height, plus an automation id and name for UI automation.
    /// </summary>
    private static void ConfigureInput(Control control, string id, string name)
    {
        control.MinHeight = 34; control.VerticalContentAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(control, id); AutomationProperties.SetName(control, name);
    }
    private static void ConfigureButton(Button button, string text, string id, bool primary = false)
    {
        button.Content = text; button.Margin = new Thickness(0, 0, 8, 0); AutomationProperties.SetAutomationId(button, id);
        if (primary) StudioTheme.Primary(button);
    }
    private static void ConfigureCheck(CheckBox control, string text, string id)
    {
        // Wraps long acknowledgement text inside the checkbox and reuses that text as the
        // automation name.
        control.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(5, 0, 0, 0) };
        control.VerticalContentAlignment = VerticalAlignment.Top; AutomationProperties.SetAutomationId(control, id); AutomationProperties.SetName(control, text);
    }
    /// <summary>
    /// Stacks a small muted label above the control.
    /// </summary>
    private static StackPanel Field(string label, Control control)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text(label, 11, bold: true, role: "Studio.Muted", margin: new Thickness(0, 0, 0, 7)));
        panel.Children.Add(control);
        return panel;
    }
    private static TextBlock Text(string text, double size, bool bold = false, string role = "Studio.Text", Thickness? margin = null)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0, 0, 0, 8) };
        // Bold text with the default role becomes a section heading; for example "Your API access"
        // uses Studio.SectionHeading, while the header line passed Studio.Success keeps that role.
        StudioTheme.Bind(block, TextBlock.ForegroundProperty, bold && role == "Studio.Text" ? "Studio.SectionHeading" : role);
        return block;
    }
    private static Border Card(UIElement child)
    {
        // Framed, themed card used for each of the three form sections.
        var border = new Border { Child = child, Padding = new Thickness(16), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 12) };
        StudioTheme.Bind(border, Border.BackgroundProperty, "Studio.Surface"); StudioTheme.Bind(border, Border.BorderBrushProperty, "Studio.Border");
        return border;
    }
    private FrameworkElement BuildHistoryChoice()
    {
        ConfigureInput(HistoryKindSelector, "JQuantsHistoryKind", "J-Quants history type");
        // The first entry's null kind selects the daily path; the other four map to history kinds
        // passed to the owner's history download.
        HistoryKindSelector.ItemsSource = new[]
        {
            new HistoryChoice("Daily OHLC · existing daily connector", null),
            new HistoryChoice("1-minute bars · minute/tick add-on", JQuantsHistoryKind.MinuteBars),
            new HistoryChoice("Trade ticks · bulk CSV · minute/tick add-on", JQuantsHistoryKind.TradeTicks),
            new HistoryChoice("Fundamentals · disclosed financial summary", JQuantsHistoryKind.Fundamentals),
            new HistoryChoice("Financial statements · BS / PL / CF · Premium", JQuantsHistoryKind.FinancialStatements)
        };
        HistoryKindSelector.DisplayMemberPath = nameof(HistoryChoice.Label);
        HistoryKindSelector.SelectedIndex = 0;
        var field = Field("Historical dataset", HistoryKindSelector);
        ((FrameworkElement)field).Margin = new Thickness(0, 0, 0, 12);
        return field;
    }

    private FrameworkElement BuildHistoryTiming()
    {
        ConfigureInput(InformationTimingSelector, "JQuantsInformationTiming", "Financial information availability");
        // Item order matters: SelectedAvailability treats index 1 as publication approximation.
        InformationTimingSelector.ItemsSource = new[]
        {
            "Conservative · available at this download's capture time",
            "Historical approximation · available at the disclosed JST date and time"
        };
        InformationTimingSelector.SelectedIndex = 0;
        var panel = new StackPanel();
        panel.Children.Add(Field("Financial event availability", InformationTimingSelector));
        _historyExplanation.Margin = new Thickness(0, 8, 0, 12);
        StudioTheme.Bind(_historyExplanation, TextBlock.ForegroundProperty, "Studio.Muted");
        panel.Children.Add(_historyExplanation);
        return panel;
    }

    /// <summary>
    /// The Remember checkbox only controls saving and reading the stored key; removing it is
    /// separate, through the Forget button.
    /// </summary>
    private FrameworkElement BuildSavedKeyControls()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        ConfigureCheck(RememberApiKey, "Remember this key, encrypted for my Windows account.", "JQuantsRememberKey");
        RememberApiKey.ToolTip = "Unchecking does not remove a previously saved key. Use Forget saved API key to remove it.";
        panel.Children.Add(RememberApiKey);
        ConfigureButton(ForgetApiKeyButton, "Forget saved API key", "JQuantsForgetKey");
        ForgetApiKeyButton.HorizontalAlignment = HorizontalAlignment.Left;
        ForgetApiKeyButton.Margin = new Thickness(0, 9, 0, 0);
        ForgetApiKeyButton.Click += (_, _) =>
        {
            // The window's own copies are wiped before the store delete, so they are gone even if
            // deletion throws.
            ClearPendingApiKey();
            ApiKeyEditor.Clear();
            try
            {
                // With no key store the delete is skipped.
                _keyStore?.Delete(ProtectedKeyScope);
                SetStatus("Saved J-Quants key removed.");
            }
            catch
            {
                ErrorPresentation.ShowMessage(
                    _status,
                    "The protected key could not be removed.",
                    "Check your Windows profile access, then try Forget again.",
                    ErrorContext.Download,
                    "Forget provider credential");
            }
        };
        panel.Children.Add(ForgetApiKeyButton);
        return panel;
    }

    private void InitializeHistoryChoices()
    {
        // Subscribed after BuildContent has already set the initial selection, so
        // RefreshHistoryKind is called explicitly below to set up the first state.
        HistoryKindSelector.SelectionChanged += (_, _) => RefreshHistoryKind();
        if (_providedKeyStore is not null || _owner.UseProtectedProviderKeys)
        {
            // A supplied store takes precedence over the default provider-key store.
            _keyStore = _providedKeyStore ?? ProtectedSecretStore.ForProviderKeys();
            // Prefills the masked box with the saved key, or leaves it empty when nothing is
            // stored; a read failure only shows a message and the window stays usable.
            try { ApiKeyEditor.Password = _keyStore.Read(ProtectedKeyScope) ?? ""; }
            catch
            {
                ErrorPresentation.ShowMessage(
                    _status,
                    "The saved key could not be opened by this Windows account.",
                    "Enter a replacement or use Forget saved API key.",
                    ErrorContext.Download,
                    "Open provider credential");
            }
        }
        RefreshHistoryKind();
    }

    private void RefreshHistoryKind()
    {
        // Price basis applies only to daily data, and information timing only to the two
        // disclosure-based kinds.
        PriceBasisSelector.IsEnabled = SelectedHistoryKind is null;
        InformationTimingSelector.IsEnabled = SelectedHistoryKind is JQuantsHistoryKind.Fundamentals or JQuantsHistoryKind.FinancialStatements;
        DownloadButton.Content = SelectedHistoryKind is null ? "Download daily data" : "Download selected history";
        DownloadButton.ToolTip = DownloadButton.Content;
        // The explanation tracks the selected kind; the default arm covers the daily entry.
        _historyExplanation.Text = SelectedHistoryKind switch
        {
            JQuantsHistoryKind.MinuteBars => "Raw, unadjusted 1-minute OHLC. Provider JST start timestamps become UTC; a complete minute is available at start + 60 seconds. Missing minutes are not filled.",
            JQuantsHistoryKind.TradeTicks => "All-issue archives are streamed to disk; selected trades are sorted in bounded disk batches. Up to 31 selected days, 32 GiB per compressed file, 48 GiB compressed total, and 5 million selected rows. Provider files cannot be split by symbol; narrowing dates may still return the same physical archive. Temporary disk space is checked before transfer and publication. J-Quants documents a five-minute signed-download validity; connection speed still matters. Same-time/price executions may be aggregated; no quotes or order book are included.",
            JQuantsHistoryKind.Fundamentals or JQuantsHistoryKind.FinancialStatements => "Dates filter disclosure dates, not fiscal-period dates. Disclosure identity and time, corrections, missing values, and raw source are retained. Snapshot timing is conservative. Publication approximation enables historical event replay but cannot prove the provider's original availability or later corrections. Financial statement values retain their original reported units; some issuers report in currencies other than JPY.",
            _ => "Daily data continues to use the explicit TSE session convention below."
        };
    }

    /// <summary>
    /// Key precedence is a newly typed key first, then the retained protected copy from an earlier
    /// attempt, then the saved key if Remember is checked. If none applies it returns an empty
    /// string, which ReadRequest rejects.
    /// </summary>
    private string ReadSubmittedKey()
    {
        var typed = ApiKeyEditor.Password;
        // The box is emptied immediately so the plaintext does not stay in the control during the
        // download.
        ApiKeyEditor.Clear();
        if (typed.Length > 0)
        {
            ClearPendingApiKey();
            var submitted = System.Text.Encoding.UTF8.GetBytes(typed);
            // The UTF-8 bytes are zeroed whether or not protection succeeds; if Protect throws,
            // the exception reaches DownloadCoreAsync's first catch.
            try { _pendingApiKey = CurrentUserProtection.Protect(submitted); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(submitted); }
            return typed;
        }
        if (_pendingApiKey is not null)
        {
            // The unprotected bytes are zeroed right after the string is decoded from them.
            var bytes = CurrentUserProtection.Unprotect(_pendingApiKey);
            try { return System.Text.Encoding.UTF8.GetString(bytes); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }
        return ReadProtectedKey() ?? "";
    }
    private void ClearPendingApiKey()
    {
        if (_pendingApiKey is not null)
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(_pendingApiKey);
        _pendingApiKey = null;
    }
    /// <summary>
    /// Refills the masked box only when the window is open and the box is empty, so a key typed in
    /// the meantime is not overwritten; any failure is ignored and leaves the box empty.
    /// </summary>
    private void RestoreApiKeyForRetry()
    {
        if (_closed || ApiKeyEditor.Password.Length > 0) return;
        try { ApiKeyEditor.Password = ReadSubmittedKey(); }
        catch { }
    }

    private string? ReadProtectedKey()
    {
        // Unchecking Remember hides the stored key from this window without deleting it.
        if (RememberApiKey.IsChecked != true || _keyStore is null) return null;
        return _keyStore.Read(ProtectedKeyScope);
    }

    private void SaveProtectedKey(string key)
    {
        if (_keyStore is null || RememberApiKey.IsChecked != true) return;
        try
        {
            _keyStore.Write(ProtectedKeyScope, key);
        }
        catch
        {
            // Rethrown as ArgumentException so DownloadCoreAsync handles a storage failure like a
            // validation failure and keeps the key for retry.
            throw new ArgumentException("The API key could not be protected for this Windows account. Check profile access or uncheck Remember.");
        }
    }

    /// <summary>
    /// Pairs a display label with the price basis handed to the daily request.
    /// </summary>
    private sealed record PriceChoice(string Label, PriceBasis Value);

    /// <summary>
    /// A null Kind marks the daily connector entry.
    /// </summary>
    private sealed record HistoryChoice(string Label, JQuantsHistoryKind? Kind);
}
