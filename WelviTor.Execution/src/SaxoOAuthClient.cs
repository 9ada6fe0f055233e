/*
 * Runs an OAuth authorization-code sign-in with a PKCE S256 challenge. CreateAuthorizationRequest
 * builds the authorize URL with a random state and verifier. ValidateCallback checks the loopback
 * redirect and extracts the code. ExchangeRedirectAsync and RefreshAsync both post through
 * Exchange, which validates the token response into SaxoOAuthTokens. GetAccountsAsync lists
 * accounts with the session's bearer token, and ResolveAccountAsync picks one by exact ID. All
 * calls share one HttpClient that the instance owns and disposes. Every JSON response is
 * depth-limited and rejected if any object repeats a property name.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelviTor.Execution;

/// <summary>
/// Account identity kept from one accepted row of the account list; DisplayName stays null when the
/// row's name is missing or fails validation.
/// </summary>
public sealed record SaxoAuthenticatedAccount(string AccountId, string AccountKey, string ClientKey, string Currency)
{
    public string? DisplayName { get; init; }
}

public sealed class SaxoOAuthClient : IDisposable
{
    /// <summary>
    /// Owns the handler passed in; it has a 30-second timeout and a 1 MiB response buffer cap.
    /// </summary>
    private readonly HttpClient _http;

    public async Task<SaxoAuthenticatedAccount> ResolveAccountAsync(SaxoOAuthSession session, string exactAccountId,
        CancellationToken cancellationToken = default)
    {
        // Applies the same ID rule as the row filter in GetAccountsAsync, so an ID that could
        // never match fails before any network call.
        if (exactAccountId.Length is < 1 or > 256 || exactAccountId.Any(char.IsControl))
            throw new ArgumentException("Enter the exact Saxo account ID shown in your trading account.");
        var accounts = await GetAccountsAsync(session, cancellationToken).ConfigureAwait(false);
        // GetAccountsAsync keeps only the first row per AccountId, so at most one account can
        // match; no match throws.
        return accounts.SingleOrDefault(account => account.AccountId == exactAccountId)
            ?? throw new SaxoAuthenticationException("Saxo did not return that exact account ID for this sign-in. Choose an account returned by Saxo.");
    }

    public async Task<SaxoAuthenticatedAccount[]> GetAccountsAsync(SaxoOAuthSession session,
        CancellationToken cancellationToken = default)
    {
        // Requests a single page of at most 25 accounts.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(SaxoEndpoints.Api(session.Environment), "port/v1/accounts/me?$inlinecount=allpages&$top=25"));
        // A fresh access token is obtained from the session on every call.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await session.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false));
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Drops the bearer token from the request object once the response has arrived.
        request.Headers.Authorization = null;
        // On a failed status the body is never read, and the message carries neither status nor
        // content.
        if (!response.IsSuccessStatusCode)
        {
            response.Content.Headers.ContentLength = null;
            response.Content.Headers.ContentRange = null;
            throw new SaxoAuthenticationException("Saxo account lookup failed. If the account list is large, find your exact account ID in Saxo and enter it; no request or account is logged.");
        }
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Measures the decoded string in UTF-8 bytes against an 8 MiB limit.
        if (Encoding.UTF8.GetByteCount(raw) > 8 * 1024 * 1024)
            throw new SaxoAuthenticationException("Saxo account response is too large. Enter the exact account ID from Saxo instead; no account information is logged.");
        // Deeper than 32 levels or a repeated property name throws JsonException, which propagates
        // from here unwrapped.
        using var document = JsonDocument.Parse(raw, new() { MaxDepth = 32 });
        RejectDuplicateProperties(document.RootElement);
        // Accepts either an object with a Data array or a bare array; any other shape makes
        // EnumerateArray throw InvalidOperationException.
        var rows = document.RootElement.TryGetProperty("Data", out var dataNode)
            ? dataNode.EnumerateArray()
            : document.RootElement.EnumerateArray();
        var accounts = new List<SaxoAuthenticatedAccount>();
        foreach (var row in rows)
        {
            // Silently skips group rows and rows with invalid fields. The ID must be 1–256
            // characters and each key 1–512, none with control characters. Currency must be
            // exactly three ASCII capitals: "EUR" passes, "eur" or "EURO" is skipped. A
            // non-string, non-null field makes GetString throw.
            if (row.TryGetProperty("AccountGroupKey", out _) || row.TryGetProperty("HasAccountGroupAccess", out _)
                || !row.TryGetProperty("AccountId", out var accountIdNode) || accountIdNode.GetString() is not { } id || id.Length is < 1 or > 256 || id.Any(char.IsControl)
                || !row.TryGetProperty("AccountKey", out var key) || key.GetString() is not { } authenticatedKey || authenticatedKey.Length is < 1 or > 512 || authenticatedKey.Any(char.IsControl)
                || !row.TryGetProperty("ClientKey", out var client) || client.GetString() is not { } clientKey
                || clientKey.Length is < 1 or > 512 || clientKey.Any(char.IsControl)
                || !row.TryGetProperty("Currency", out var currency) || currency.GetString() is not { } code || code.Length != 3 || !code.All(c => c is >= 'A' and <= 'Z'))
                continue;
            var account = new SaxoAuthenticatedAccount(id, authenticatedKey, clientKey, code)
            {
                DisplayName = ReadAccountDisplayName(row)
            };
            // Adds the account only if both its ID and key differ from every earlier account. A
            // later row sharing either value is dropped, so the first row wins.
            if (accounts.All(item => item.AccountId != account.AccountId && item.AccountKey != account.AccountKey))
                accounts.Add(account);
        }
        return [.. accounts];
    }

    private static string? ReadAccountDisplayName(JsonElement row)
    {
        // A missing or non-string name yields null rather than an error, so the account is still
        // kept.
        if (!row.TryGetProperty("DisplayName", out var node) || node.ValueKind != JsonValueKind.String)
            return null;
        var value = node.GetString()!.Trim();
        // The trimmed name must be 1–256 characters with no control or format characters, such as
        // zero-width marks; otherwise it is null.
        return value is not { Length: > 0 and <= 256 } || value.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format)
            ? null : value;
    }

    public SaxoOAuthClient()
        : this(BrokerHttpTransport.CreateHandler(true))
    {
    }

    public SaxoOAuthClient(HttpMessageHandler handler)
    {
        // disposeHandler: true hands the handler's lifetime to the client, so Dispose releases
        // both.
        _http = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = 1024 * 1024
        };
    }

    /// <summary>
    /// Works offline; the returned request carries the state and verifier that the callback check
    /// and the code exchange need later.
    /// </summary>
    public static SaxoAuthorizationRequest CreateAuthorizationRequest(
        BrokerEnvironment environment, string appKey, string redirectUri)
    {
        // The key goes into the URL query, so whitespace and blanks are refused up front.
        if (string.IsNullOrWhiteSpace(appKey) || appKey.Length > 256 || appKey.Any(char.IsWhiteSpace))
            throw new ArgumentException("Enter the Saxo native application's public AppKey.");
        var redirect = ValidateRedirect(redirectUri);
        // 32 random bytes encode to 44 base64 characters with one '=' pad, which is trimmed to 43
        // characters. The same length results for the verifier and for the 32-byte SHA-256
        // challenge.
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var fields = new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = appKey, ["redirect_uri"] = redirect.AbsoluteUri,
            ["state"] = state, ["code_challenge"] = challenge, ["code_challenge_method"] = "S256"
        };
        // Percent-encodes every key and value, so the key or redirect cannot inject extra
        // parameters.
        var query = string.Join("&", fields.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)));
        return new(environment, appKey, redirect, state, verifier,
            new Uri(SaxoEndpoints.Authentication(environment), "authorize?" + query));
    }

    public async Task<SaxoOAuthTokens> ExchangeRedirectAsync(
        SaxoAuthorizationRequest request, string callbackUri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before Consume: a bad callback throws ArgumentException, and a denial
        // returns "" and throws here, both leaving the request unconsumed.
        var code = ValidateCallback(request, callbackUri);
        if (code.Length == 0)
            throw new SaxoAuthenticationException("Saxo sign-in was denied or cancelled. Begin a new sign-in if desired.");
        // Checked before Consume, so an already-cancelled token leaves the request unconsumed.
        cancellationToken.ThrowIfCancellationRequested();
        request.Consume();
        // Environment, key, redirect and verifier are passed through into the tokens so that
        // RefreshAsync can reuse them.
        return await Exchange(request.Environment, request.AppKey, request.RedirectUri.AbsoluteUri, request.Verifier,
            new() { ["grant_type"] = "authorization_code", ["client_id"] = request.AppKey, ["code"] = code, ["redirect_uri"] = request.RedirectUri.AbsoluteUri, ["code_verifier"] = request.Verifier },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<SaxoOAuthTokens> RefreshAsync(SaxoOAuthTokens tokens, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        cancellationToken.ThrowIfCancellationRequested();
        // ConsumeRefresh runs before the post, so it has already taken effect even if the exchange
        // then fails.
        tokens.ConsumeRefresh();
        // The refresh form sends no client_id or redirect_uri, only the refresh token and the
        // original verifier.
        return await Exchange(tokens.Environment, tokens.AppKey, tokens.RedirectUri, tokens.Verifier,
            new() { ["grant_type"] = "refresh_token", ["refresh_token"] = tokens.RefreshToken, ["code_verifier"] = tokens.Verifier },
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<SaxoOAuthTokens> Exchange(BrokerEnvironment environment, string appKey, string redirect,
        string verifier, Dictionary<string, string> fields, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(SaxoEndpoints.Authentication(environment), "token"))
            { Content = new FormUrlEncodedContent(fields) };
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new SaxoAuthenticationException("Saxo authentication failed (HTTP " + (int)response.StatusCode + "). Sign in again; no credential response was logged.");
            // If the handler followed a redirect, the final URI differs from the one sent and the
            // result is refused.
            if (response.RequestMessage?.RequestUri is { } final && final != request.RequestUri)
                throw new SaxoAuthenticationException("Saxo token redirects are not accepted.");
            var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var root = ParseResponse(raw);
            // ReadString gives "" for absent or non-string values. A missing access token fails
            // the length check below, but an absent refresh token is accepted as "".
            var access = ReadString(root, "access_token");
            var refresh = ReadString(root, "refresh_token");
            // expires_in must be an integer from 1 to 2,592,000 (30 days): 1200 gives an expiry 20
            // minutes from now. A non-number makes TryGetInt32 throw InvalidOperationException,
            // which maps to the generic message below.
            if (!ReadString(root, "token_type").Equals("Bearer", StringComparison.OrdinalIgnoreCase)
                || access.Length == 0 || !root.TryGetProperty("expires_in", out var expires) || !expires.TryGetInt32(out var seconds) || seconds <= 0 || seconds > 30 * 24 * 60 * 60)
                throw new SaxoAuthenticationException("Saxo returned an incomplete token response. Sign in again.");
            DateTimeOffset? refreshExpiry = null;
            // Optional refresh lifetime: when absent the expiry is null; when present it must be 1
            // to 31,536,000 seconds (365 days).
            if (root.TryGetProperty("refresh_token_expires_in", out var refreshLifetime))
            {
                if (!refreshLifetime.TryGetInt32(out var refreshSeconds) || refreshSeconds <= 0 || refreshSeconds > 365 * 24 * 60 * 60)
                    throw new SaxoAuthenticationException("Saxo returned an invalid refresh-token lifetime.");
                refreshExpiry = DateTimeOffset.UtcNow.AddSeconds(refreshSeconds);
            }
            // Tokens of up to 16 KiB characters, with no whitespace, are accepted.
            if (access.Length > 16 * 1024 || refresh.Length > 16 * 1024 || access.Any(char.IsWhiteSpace) || refresh.Any(char.IsWhiteSpace))
                throw new SaxoAuthenticationException("Saxo returned invalid token characters.");
            return new SaxoOAuthTokens(environment, appKey, redirect, verifier, access, refresh,
                DateTimeOffset.UtcNow.AddSeconds(seconds), refreshExpiry);
        }
        catch (SaxoAuthenticationException) { throw; }
        catch (OperationCanceledException)
        {
            // Covers HttpClient's 30-second timeout too. The post may already have reached the
            // server, so the outcome is reported as uncertain.
            throw new SaxoAuthenticationException("Saxo token exchange was cancelled or timed out. Its result is uncertain; begin a new sign-in. No token exchange is retried.");
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or InvalidOperationException or FormatException)
        {
            // These exception types share one generic message, while the messages thrown above
            // pass through unchanged. Other exception types propagate as they are.
            throw new SaxoAuthenticationException("Saxo token exchange could not be completed. Begin a new sign-in; no request or token response was logged.");
        }
    }

    public static string ValidateCallback(SaxoAuthorizationRequest request, string callbackUri)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Allows at most 16 KiB of characters, with no control characters.
        if (callbackUri.Length > 16 * 1024 || callbackUri.Any(char.IsControl))
            throw new ArgumentException("Invalid Saxo callback.");
        // Scheme, host, port and path must equal the registered redirect exactly. User info or a
        // fragment is refused, since parameters travel only in the query.
        if (!Uri.TryCreate(callbackUri, UriKind.Absolute, out var uri)
            || uri.Scheme != request.RedirectUri.Scheme || uri.Host != request.RedirectUri.Host || uri.Port != request.RedirectUri.Port
            || uri.AbsolutePath != request.RedirectUri.AbsolutePath || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException("The callback does not match this sign-in's exact loopback address and path.");
        var values = ParseQuery(uri.Query);
        // State is checked first, so even an error callback with a wrong or missing state throws
        // instead of returning "".
        if (!values.TryGetValue("state", out var state) || !Equal(state, request.State))
            throw new ArgumentException("Saxo callback state does not match this sign-in. Do not exchange it.");
        if (values.ContainsKey("error")) return ""; // Saxo-controlled error text is intentionally never echoed.
        // The code must be non-blank, at most 8 KiB, and free of control characters.
        if (!values.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code)
            || code.Length > 8 * 1024 || code.Any(char.IsControl))
            throw new ArgumentException("Saxo callback did not contain a valid authorization code.");
        return code;
    }

    internal static bool IsLoopbackHost(string host) => host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address));

    private static JsonElement ParseResponse(string raw)
    {
        using var document = JsonDocument.Parse(raw, new() { MaxDepth = 32 });
        RejectDuplicateProperties(document.RootElement);
        // The clone outlives the document disposed on return, so callers can still read the
        // element.
        return document.RootElement.Clone();
    }

    private static Uri ValidateRedirect(string value)
    {
        // Requires plain http on a loopback host; any port and path are allowed, but query,
        // fragment and user info are not.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp || !IsLoopbackHost(uri.Host)
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
            throw new ArgumentException("Use the registered HTTP loopback callback host/path, with the local callback port. Queries, fragments and user information are not allowed.");
        return uri;
    }

    private static string Base64Url(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static bool Equal(string left, string right)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty segments are dropped, and a key without '=' gets "". '+' becomes a space before
        // percent-decoding, so "%2B" stays '+': "?a=1+2&b" gives a="1 2", b="".
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((separator < 0 ? pair : pair[..separator]).Replace('+', ' '));
            var value = Uri.UnescapeDataString((separator < 0 ? "" : pair[(separator + 1)..]).Replace('+', ' '));
            // Duplicates are detected after decoding, so "state" and "st%61te" count as the same
            // key.
            if (!result.TryAdd(key, value)) throw new ArgumentException("Duplicate Saxo callback parameters are not accepted.");
        }
        return result;
    }

    private static string ReadString(JsonElement value, string name)
        => value.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.String ? node.GetString()! : "";

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Walks every object at any depth, bounded by the parse MaxDepth of 32. Names compare
    /// ordinally, so "a" and "A" are distinct. The thrown JsonException is mapped inside Exchange
    /// but reaches GetAccountsAsync callers directly.
    /// </summary>
    internal static void RejectDuplicateProperties(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in node.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new JsonException();
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in node.EnumerateArray())
                RejectDuplicateProperties(item);
        }
    }
}
