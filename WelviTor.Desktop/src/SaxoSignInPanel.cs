/*
 * A WPF panel that runs a browser-based OAuth sign-in against Saxo and lets the user pick one of
 * the returned accounts. SignInAsync starts RunSignInAsync, which does the whole flow. It binds a
 * loopback listener on a free port, builds the authorization request with that port, and opens the
 * browser. ReceiveLoopbackCallbackAsync, ReceiveCallbackAsync and ReadCallbackAsync then wait for
 * the browser's redirect. The flow exchanges the callback for tokens, loads the accounts and fills
 * the selector. The fields pending, request, Session and availableAccounts are shared with
 * Refresh, which derives every button state from them. Invalidate resets that state on cancel,
 * edit or dispose, and the selectingAccount flag stops the panel's own edits from triggering it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>
/// Desktop-only Saxo browser sign-in. The application key is PKCE and the tokens stay on this device;
/// callbacks bind only to local loopback, and flows time out.
/// </summary>
public sealed class SaxoSignInPanel : StackPanel, IDisposable
{
    /// <summary>
    /// Disposed by Dispose, including when a caller supplied it.
    /// </summary>
    private readonly SaxoOAuthClient client;
    /// <summary>
    /// Read once when a sign-in starts, and read again after the accounts load to detect that the
    /// environment changed meanwhile.
    /// </summary>
    private readonly Func<BrokerEnvironment> environment;
    private readonly Action<Uri> openBrowser;
    /// <summary>
    /// Non-null only while RunSignInAsync runs. IsBusy derives from it, and Invalidate cancels the
    /// running flow through it.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Set only between creating the authorization request and the end of the flow; while set, the
    /// copy-link button is enabled.
    /// </summary>
    private SaxoAuthorizationRequest? request;
    private bool disposed;
    /// <summary>
    /// Raised while the panel itself changes editor text or selector items. This keeps
    /// Account_TextChanged and AccountSelector_SelectionChanged from treating those changes as user
    /// edits, which would invalidate the new session.
    /// </summary>
    private bool selectingAccount;
    /// <summary>
    /// Accounts from the latest successful sign-in; the selection handler accepts only items whose
    /// Tag is one of these.
    /// </summary>
    private SaxoAuthenticatedAccount[] availableAccounts = [];
    private readonly StackPanel accountChoice = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock status = new()
    {
        Text = "Sign in, choose the returned account, then Connect.",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>
    /// The environment is read when a sign-in starts. The system browser opens the authorization
    /// page unless another opener is given; the client defaults to Saxo's OAuth endpoints.
    /// </summary>
    public SaxoSignInPanel(Func<BrokerEnvironment> environment, SaxoOAuthClient? client = null, Action<Uri>? openBrowser = null)
    {
        this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
        this.client = client ?? new SaxoOAuthClient();
        // The default opener shell-executes the URL and disposes the returned process handle;
        // RunSignInAsync catches any failure here.
        this.openBrowser = openBrowser ?? (uri => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose());
        AccountIdEditor = new TextBox();
        ApplicationKeyEditor = new TextBox();
        RedirectEditor = new TextBox { Text = "http://localhost/callback" };
        SignInButton = new Button { Content = "Sign in with Saxo", Margin = new Thickness(0, 8, 8, 0) };
        CopyLinkButton = new Button { Content = "Copy sign-in link", Margin = new Thickness(0, 8, 8, 0) };
        CancelButton = new Button { Content = "Cancel sign-in", Margin = new Thickness(0, 8, 8, 0) };
        AccountSelector = new ComboBox { MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
        ConnectAccountButton = new Button { Content = "Connect", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
        IntegrationControls.Identify(SignInButton, "SaxoSignIn", null);
        IntegrationControls.Identify(CopyLinkButton, "SaxoCopySignInLink", null);
        IntegrationControls.Identify(CancelButton, "SaxoCancelSignIn", null);
        IntegrationControls.Identify(AccountSelector, "SaxoAccountSelector", null);
        var fields = new WrapPanel();
        AddField(fields, "Saxo account ID (optional before sign-in)", AccountIdEditor, "SaxoAccountId", 220);
        AddField(fields, "Application key (AppKey)", ApplicationKeyEditor, "SaxoApplicationKey", 300);
        AddField(fields, "Redirect URI (loopback)", RedirectEditor, "SaxoRedirectUri", 260);
        Children.Add(fields);
        var actions = new WrapPanel();
        actions.Children.Add(SignInButton);
        actions.Children.Add(CopyLinkButton);
        actions.Children.Add(CancelButton);
        Children.Add(actions);
        accountChoice.Children.Add(new TextBlock { Text = "Account returned by Saxo", Margin = new Thickness(0, 0, 0, 6) });
        accountChoice.Children.Add(AccountSelector);
        accountChoice.Children.Add(ConnectAccountButton);
        Children.Add(accountChoice);
        Children.Add(status);
        SignInButton.Click += SignIn_Click;
        CopyLinkButton.Click += CopyLink_Click;
        CancelButton.Click += Cancel_Click;
        AccountSelector.SelectionChanged += AccountSelector_SelectionChanged;
        // Any edit to these inputs drops the session, because the settings captured at sign-in
        // would no longer describe it.
        foreach (var editor in new[] { AccountIdEditor, ApplicationKeyEditor, RedirectEditor }) editor.TextChanged += Account_TextChanged;
        Refresh();
    }

    public ComboBox AccountSelector { get; }
    public Button ConnectAccountButton { get; }
    public event Action? ConnectRequested
    {
        add
        {
        }

        remove
        {
        }
    }
    public TextBox AccountIdEditor { get; }
    public TextBox ApplicationKeyEditor { get; }
    public TextBox RedirectEditor { get; }
    public Button SignInButton { get; }
    public Button CopyLinkButton { get; }
    public Button CancelButton { get; }
    public string StatusText => status.Text;
    public bool IsBusy => pending is not null;
    /// <summary>
    /// Completes after any cancellation and captured-input precondition is resolved. It neither
    /// rethrows nor changes the visible Success, Cancelled, Timed out or ordinary Failed state.
    /// </summary>
    public Task? OperationTask { get; private set; }
    /// <summary>
    /// Owned by the panel from the moment RunSignInAsync assigns it; Invalidate disposes it.
    /// </summary>
    public SaxoOAuthSession? Session { get; private set; }
    public SaxoAuthenticatedAccount? Account { get; private set; }
    public event Action? Changed;
    public event Action<SaxoAuthenticatedAccount>? Authenticated;

    /// <summary>
    /// Rebuilt from the trimmed editor text on every read. RunSignInAsync compares it with the
    /// snapshot it took at start.
    /// </summary>
    public SaxoSignInSettings Settings => new(AccountIdEditor.Text.Trim(), ApplicationKeyEditor.Text.Trim(),
        RedirectEditor.Text.Trim());

    /// <summary>
    /// Wraps a label and an editor in a fixed-width column and tags the editor with the given
    /// identifier.
    /// </summary>
    private static void AddField(Panel parent, string label, TextBox editor, string id, double width)
    {
        var field = new StackPanel { Width = width, Margin = new Thickness(0, 8, 12, 0) };
        field.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 7) });
        IntegrationControls.Identify(editor, id, null);
        field.Children.Add(editor);
        parent.Children.Add(field);
    }

    /// <summary>
    /// Clears any session first. A null settings value leaves both IDs empty and restores the
    /// default loopback redirect.
    /// </summary>
    public void Restore(SaxoSignInSettings? settings)
    {
        Invalidate();
        AccountIdEditor.Text = settings?.AccountId ?? string.Empty;
        ApplicationKeyEditor.Text = settings?.ApplicationKey ?? string.Empty;
        RedirectEditor.Text = settings?.RedirectUri ?? "http://localhost/callback";
    }

    /// <summary>
    /// Cancels a running flow but does not clear pending. IsBusy stays true until that flow's
    /// finally block observes the cancellation. Items.Clear runs under selectingAccount, so the
    /// selection event it raises is ignored.
    /// </summary>
    public void Invalidate()
    {
        pending?.Cancel();
        Session?.Dispose();
        Session = null;
        Account = null;
        availableAccounts = [];
        selectingAccount = true;
        try { AccountSelector.Items.Clear(); }
        finally { selectingAccount = false; }
        status.Text = "Sign in, choose the returned account, then Connect.";
        Refresh();
    }

    // All cancellation, local listener, request and sign-in state is cleared synchronously. No
    // click handler blocks, waits for the previous task, or recursively invokes the click handler.
    public Task? SignInAsync()
    {
        // Only one flow runs at a time. A second call while busy, or any call after Dispose,
        // returns the existing task instead of starting another.
        if (disposed || IsBusy) return OperationTask;
        return OperationTask = RunSignInAsync();
    }

    private async Task RunSignInAsync()
    {
        // Drops any previous session before the new flow takes ownership of the state.
        Invalidate();
        // Three minutes for the browser step; the using declaration disposes the source when the
        // flow ends.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // pending is set before Refresh so the inputs lock and Cancel enables immediately.
        pending = cancellation; Refresh();
        TcpListener? listener = null;
        TcpListener? listener6 = null;
        SaxoOAuthSession? candidate = null;
        try
        {
            var settings = Settings;
            // A validation failure falls into one of the catch blocks below and becomes a status
            // message.
            settings.Validate();
            var selectedEnvironment = environment();
            var configuredRedirect = new Uri(settings.RedirectUri);
            var host = IPAddress.TryParse(configuredRedirect.Host.Trim('[', ']'), out var address)
                ? address : IPAddress.Loopback;
            // Port 0 lets the operating system pick a free port.
            listener = new TcpListener(host, 0);
            listener.Start(backlog: 8);
            // Only the default development loopback name needs both equivalent loopback address
            // families. A configured numeric IPv4/IPv6 loopback address remains a single listener.
            if (configuredRedirect.Host == "localhost" && Socket.OSSupportsIPv6)
            {
                // Binds IPv6 loopback on the same port number. If that port is taken there, the
                // flow continues IPv4-only.
                listener6 = new TcpListener(IPAddress.IPv6Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                try { listener6.Start(backlog: 8); }
                catch (SocketException) { listener6.Stop(); listener6 = null; }
            }
            var actualRedirect = new UriBuilder(configuredRedirect)
            {
                Port = ((IPEndPoint)listener.LocalEndpoint).Port
            }.Uri;

            // The redirect registered with the request uses the port actually bound above.
            request = SaxoOAuthClient.CreateAuthorizationRequest(selectedEnvironment, settings.ApplicationKey,
                actualRedirect.AbsoluteUri);
            status.Text = "Complete Saxo sign-in in your browser. Waiting for the local callback…";
            Refresh();
            // A failure to open the browser does not stop the flow. request is already set, so the
            // user can still copy the link.
            try { openBrowser(request.AuthorizationUri); }
            catch { status.Text = "The browser could not be opened. Copy the sign-in link and open it in your browser."; }

            // Cancellation from the timeout or from Invalidate surfaces here as
            // OperationCanceledException.
            var callback = await ReceiveLoopbackCallbackAsync(listener, listener6, request, cancellation.Token);
            // Once the browser has returned, give the token exchange and account query
            // a fresh bounded window instead of the remainder of the first 3 minutes.
            cancellation.CancelAfter(TimeSpan.FromMinutes(2));
            status.Text = "Sign-in response received. Verifying with Saxo…";
            Refresh();
            var tokens = await client.ExchangeRedirectAsync(request, callback!, cancellation.Token);
            // Kept in a local until every later step succeeds, so the finally block disposes it on
            // any failure.
            candidate = new SaxoOAuthSession(client, tokens);
            status.Text = "Signed in. Loading your Saxo accounts…";
            Refresh();
            var accounts = await client.GetAccountsAsync(candidate, cancellation.Token);
            // Invalidate, Dispose or an edit during the awaits makes the result stale. Treating it
            // as cancellation keeps a session from being installed for inputs the user no longer
            // shows.
            cancellation.Token.ThrowIfCancellationRequested();
            if (disposed || settings != Settings || selectedEnvironment != environment())
                throw new OperationCanceledException();
            // Ownership moves to Session; nulling candidate keeps the finally block from disposing
            // it.
            Session = candidate; candidate = null;
            availableAccounts = accounts;
            // Filling the selector and writing the matched ID run under the guard, so neither
            // invalidates the new session.
            selectingAccount = true;
            try
            {
                foreach (var available in accounts)
                    AccountSelector.Items.Add(SaxoAccountPresentation.CreateItem(available, selectedEnvironment));
                // More than one account with the entered ID makes SingleOrDefault throw
                // InvalidOperationException, which the general catch reports.
                var matching = accounts.SingleOrDefault(account => account.AccountId == settings.AccountId);
                if (matching is not null)
                {
                    // Items were added in the same order as accounts, so the array index is also
                    // the selector index.
                    AccountSelector.SelectedIndex = Array.IndexOf(accounts, matching);
                    SelectAccount(matching);
                }
                else
                {
                    // The three messages cover no accounts returned, no ID entered, and an entered
                    // ID that Saxo did not return.
                    status.Text = accounts.Length == 0
                        ? "Signed in, but Saxo returned no active accounts for this environment. Check account access with Saxo."
                        : settings.AccountId.Length == 0
                            ? "Signed in. Choose your account below, then Connect."
                            : "Signed in. Saxo did not return the entered account ID. Choose the correct account below, then Connect.";
                }
            }
            finally { selectingAccount = false; }
        }
        catch (OperationCanceledException) { status.Text = "Sign-in cancelled or timed out. Open a new sign-in when ready."; }
        catch (SaxoAuthenticationException error) { status.Text = error.Message; }
        catch (Exception)
        {
            status.Text = "Sign-in could not be completed. Check the exact account ID, environment, native PKCE app key and registered loopback redirect, then start a new sign-in.";
        }
        finally
        {
            // Runs on every exit. It disposes an unclaimed session, releases both ports, clears
            // the request and busy state, and refreshes the buttons.
            candidate?.Dispose(); listener?.Stop();
            listener6?.Stop();
            request = null; pending = null; Refresh();
        }
    }

    /// <summary>
    /// Writing the editor under the guard records the chosen ID without invalidating. Authenticated
    /// is raised before Refresh.
    /// </summary>
    private void SelectAccount(SaxoAuthenticatedAccount account)
    {
        selectingAccount = true;
        try { Account = account; AccountIdEditor.Text = account.AccountId; }
        finally { selectingAccount = false; }
        status.Text = $"Signed in · {account.AccountId} · {account.Currency}. Choose Connect below to finish the connection. Account reconciliation runs automatically after connecting.";
        Authenticated?.Invoke(account);
        Refresh();
    }

    /// <summary>
    /// With a single listener it waits on that listener directly; otherwise it races both address
    /// families.
    /// </summary>
    private static async Task<string?> ReceiveLoopbackCallbackAsync(
        TcpListener listener, TcpListener? listener6, SaxoAuthorizationRequest request,
        CancellationToken token)
    {
        if (listener6 is null)
            return await ReceiveCallbackAsync(listener, request, token);
        // Dual-stack browsers may contact either loopback family. Ignore undesired or stalled
        // connections and return the first complete, authenticated request. Cancel and drain
        // the loser before this session is observably cleared or disposed.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        var pending = new[]
        {
            ReceiveCallbackAsync(listener, request, lifetime.Token),
            ReceiveCallbackAsync(listener6, request, lifetime.Token)
        };
        // The inner await yields the first finished task; the outer await returns its URL or
        // rethrows its exception.
        try { return await await Task.WhenAny(pending); }
        finally
        {
            // Cancelling the linked source stops the slower listener. Waiting for it ensures no
            // accept or read outlives this call and touches a stopped listener.
            lifetime.Cancel();
            try { await Task.WhenAll(pending); } catch (OperationCanceledException) { }
        }
    }

    // Keep a small bounded number of concurrent, time-limited connections. An unexpected or
    // unrelated request neither consumes the single-shot callback nor blocks a valid one.
    private static async Task<string?> ReceiveCallbackAsync(
        TcpListener listener, SaxoAuthorizationRequest request, CancellationToken token)
    {
        // Recovers the redirect URI from the request's query string. The [13..] slice skips the 13
        // characters of "redirect_uri=". Single throws if the parameter is absent or repeated.
        var callback = request.AuthorizationUri.Query.TrimStart('?').Split('&')
            .Single(x => x.StartsWith("redirect_uri=", StringComparison.Ordinal));
        var redirect = new Uri(Uri.UnescapeDataString(callback[13..]));
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Reads in flight on accepted connections, each resolving to an accepted URL or null.
        var requests = new List<Task<string?>>();
        Task<TcpClient>? accepting = null;
        try
        {
            while (true)
            {
                // Keeps exactly one accept outstanding; ??= starts a new one after the previous
                // connection was taken.
                accepting ??= listener.AcceptTcpClientAsync(lifetime.Token).AsTask();
                var completed = await Task.WhenAny(requests.Cast<Task>().Append(accepting));
                if (completed == accepting)
                {
                    var connection = await accepting;
                    accepting = null;
                    // At most 8 connections are read at once; a further connection is closed
                    // unread.
                    if (requests.Count >= 8) connection.Dispose();
                    else requests.Add(ReadCallbackAsync(connection, request, redirect, lifetime.Token));
                }
                else
                {
                    var finished = (Task<string?>)completed;
                    requests.Remove(finished);
                    // A null result means that connection was rejected or timed out, so the loop
                    // keeps listening.
                    var accepted = await finished;
                    if (accepted is not null) return accepted;
                }
            }
        }
        finally
        {
            // Cancels outstanding reads and the pending accept. A client accepted just before
            // cancellation is disposed. ReadCallbackAsync converts cancellation to null, so
            // WhenAll here only waits.
            lifetime.Cancel();
            if (accepting is not null) try { (await accepting).Dispose(); } catch (OperationCanceledException) { }
            await Task.WhenAll(requests);
        }
    }

    private static async Task<string?> ReadCallbackAsync(
        TcpClient connection, SaxoAuthorizationRequest request, Uri redirect, CancellationToken token)
    {
        // The connection is disposed on every exit path.
        using var _ = connection;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        var endpoint = connection.Client.RemoteEndPoint as IPEndPoint;
        if (endpoint is null) return null;
        var remote = endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
        if (!IPAddress.IsLoopback(remote)) return null;
        // Each connection gets 8 seconds for reading and replying; the outer token can still end
        // it sooner.
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using var stream = connection.GetStream();
        try
        {
            // Read only a bounded HTTP request head. The redirect is authenticated structurally,
            // without parsing POST bodies or reflecting request data in the response.
            var header = new List<byte>();
            var buffer = new byte[512];
            var complete = false;
            // The loop stops on the blank line that ends the head, on end of stream, or once more
            // than 8192 bytes arrive. A read starting at 8190 bytes can reach 8702, and the size
            // check below then rejects it.
            while (header.Count <= 8192)
            {
                var read = await stream.ReadAsync(buffer, timeout.Token);
                if (read == 0) break;
                header.AddRange(buffer.AsSpan(0, read));
                if (Encoding.ASCII.GetString(header.ToArray()).Contains("\r\n\r\n", StringComparison.Ordinal))
                {
                    complete = true;
                    break;
                }
            }
            var lines = Encoding.ASCII.GetString(header.ToArray()).Split("\r\n");
            // The request line splits into method, target and version, for example "GET
            // /callback?code=x&state=y HTTP/1.1".
            var words = lines[0].Split(' ');
            string? accepted = null;
            // Requires a complete head within the size limit and a GET for an origin-form path.
            // The path must start with exactly one slash, because a target like "//host/..." would
            // change the authority once appended below.
            if (complete && header.Count <= 8192 && words.Length == 3 && words[0] == "GET"
                && words[1].StartsWith('/') && !words[1].StartsWith("//", StringComparison.Ordinal)
                && words[2] is "HTTP/1.0" or "HTTP/1.1")
            {
                var candidate = redirect.GetLeftPart(UriPartial.Authority) + words[1];
                try { SaxoOAuthClient.ValidateCallback(request, candidate); accepted = candidate; }
                catch (ArgumentException) { }
            }
            // The page text is fixed and never echoes request data.
            var title = accepted is null ? "Sign-in link not accepted" : "Saxo sign-in response received";
            var message = accepted is null
                ? "Return to WelviTorer Studio and use the current sign-in link."
                : "Return to WelviTorer Studio to choose your account and connect.";
            var body = Encoding.UTF8.GetBytes($$"""<!doctype html><html lang="en"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>Saxo sign-in · WelviTorer Studio</title><style>body{margin:0;background:#101923;color:#edf3fa;font:20px/1.6 system-ui,sans-serif;display:grid;min-height:100vh;place-items:center}main{max-width:680px;margin:24px;padding:36px;border:1px solid #34475c;border-radius:18px;background:#192636}h1{font-size:32px;line-height:1.25;margin:0 0 20px;color:#43d0df}p{margin:12px 0}.detail{color:#b9c9db;font-size:17px}</style><main><h1>{{title}}</h1><p>{{message}}</p><p class="detail">Studio shows the final result after verifying the response. You can close this browser tab.</p></main></html>""");
            // A rejected request gets 400 and an accepted one 200; Content-Length counts the UTF-8
            // body bytes.
            var responseHeader = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {(accepted is null ? "400 Bad Request" : "200 OK")}\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\nContent-Length: {body.Length}\r\n\r\n");
            // Reply failures are ignored, including the per-connection timeout, but not
            // cancellation of the outer token.
            try { await stream.WriteAsync(responseHeader, timeout.Token); await stream.WriteAsync(body, timeout.Token); }
            catch (IOException) { }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            // After outer cancellation a read returns null even if it accepted a URL, so a losing
            // or cancelled race never yields a callback.
            token.ThrowIfCancellationRequested();
            return accepted;
        }
        catch (OperationCanceledException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// The Connect button is always hidden and disabled here, with the reason as its tooltip. The
    /// status changes only when an account is chosen and no flow is running.
    /// </summary>
    internal void SetConnectionState(bool connected, string? unavailableReason)
    {
        ConnectAccountButton.Visibility = Visibility.Collapsed;
        ConnectAccountButton.IsEnabled = false;
        ConnectAccountButton.ToolTip = unavailableReason;
        ToolTipService.SetShowOnDisabled(ConnectAccountButton, true);
        var account = Account;
        if (account is not null && !IsBusy)
            status.Text = connected
                ? $"Connected · {account.AccountId} · {account.Currency}. Account reconciliation follows the connection."
                : $"Signed in · {account.AccountId} · {account.Currency}. " + (unavailableReason ?? "Choose Connect below. Account reconciliation runs automatically after connecting.");
    }

    /// <summary>
    /// Derives every control state from disposed, IsBusy, request, Session and availableAccounts,
    /// then raises Changed on every call.
    /// </summary>
    private void Refresh()
    {
        SignInButton.IsEnabled = !disposed && !IsBusy;
        CopyLinkButton.IsEnabled = !disposed && request is not null;
        CancelButton.IsEnabled = !disposed && IsBusy;
        foreach (var input in new[] { AccountIdEditor, ApplicationKeyEditor, RedirectEditor }) input.IsEnabled = !IsBusy;
        accountChoice.Visibility = Visibility.Visible;
        // The selector is usable only with a live session that returned at least one account.
        AccountSelector.IsEnabled = !disposed && !IsBusy && Session is not null && availableAccounts.Length > 0;
        AccountSelector.ToolTip = IsBusy ? status.Text
            : availableAccounts.Length == 0 ? "Sign in to load your accounts from Saxo."
            : "Choose the account to connect.";
        ConnectAccountButton.IsEnabled = false;
        Changed?.Invoke();
    }

    // Cancels any pending authentication, disposes the signed-in session and the client with its
    // tokens, and suppresses stale task completion/changes.
    // It always returns after cancellation; never waits for the old callback, browser or HTTP task.
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        // disposed is set before Invalidate so its Refresh disables the buttons; the client is
        // disposed after the session that uses it.
        disposed = true; Invalidate(); client.Dispose();
    }

    private void AccountSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes the panel makes itself and any change without a session.
        if (selectingAccount || Session is null) return;
        // Accepts only items tagged with an account from the current sign-in.
        if (AccountSelector.SelectedItem is ComboBoxItem { Tag: SaxoAuthenticatedAccount account }
            && availableAccounts.Contains(account))
            SelectAccount(account);
    }

    private void Account_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only user edits invalidate; the panel's own writes run under the guard.
        if (!selectingAccount) Invalidate();
    }

    /// <summary>
    /// The returned task is discarded; RunSignInAsync catches its own exceptions.
    /// </summary>
    private void SignIn_Click(object sender, RoutedEventArgs e) => SignInAsync();

    /// <summary>
    /// Cancelling also discards any finished session, since it goes through Invalidate.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Invalidate();

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        if (request is not null)
        {
            // Any clipboard exception is reported in the status instead of propagating.
            try { Clipboard.SetText(request.AuthorizationUri.AbsoluteUri); }
            catch { status.Text = "Clipboard unavailable. Try again."; }
        }
    }
}
