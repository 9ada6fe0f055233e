/*
 * Holds the single-use state of a PKCE sign-in and the token set it produces, and keeps a live
 * session that hands out access tokens. An authorization request can be consumed once within ten
 * minutes, and a token set's refresh grant can be consumed once. SaxoOAuthSession holds the
 * current token set and serializes renewals through a one-slot semaphore. When the access token is
 * within 60 seconds of expiry, it replaces the set with the result of
 * SaxoOAuthClient.RefreshAsync. A failed renewal or disposal clears the tokens, after which every
 * call fails until a new session is created.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelviTor.Execution;

public sealed class SaxoAuthorizationRequest {
    int _used;
    internal SaxoAuthorizationRequest(BrokerEnvironment environment, string appKey, Uri redirect, string state,
        string verifier, Uri authorizationUri) {
        Environment = environment;
        AppKey = appKey;
        RedirectUri = redirect;
        State = state;
        Verifier = verifier;
        AuthorizationUri = authorizationUri;
    }
    public Uri AuthorizationUri { get; }
    /// <summary>
    /// Set at construction to ten minutes ahead on the system clock, not on any injected
    /// TimeProvider.
    /// </summary>
    public DateTimeOffset ExpiresUtc { get; } = DateTimeOffset.UtcNow.AddMinutes(10);
    internal BrokerEnvironment Environment { get; }
    internal string AppKey { get; }
    internal Uri RedirectUri { get; }
    internal string State { get; }
    internal string Verifier { get; }
    /// <summary>
    /// Fails if the request has expired or was already consumed. Interlocked.Exchange keeps it
    /// single-use even under concurrent calls, and an expired request is never marked as used.
    /// </summary>
    internal void Consume() {
        if (DateTimeOffset.UtcNow > ExpiresUtc || Interlocked.Exchange(ref _used, 1) != 0)
            throw new InvalidOperationException(
                "Saxo authorization request expired or was already exchanged. Begin a new sign-in.");
    }
    /// <summary>
    /// Fixed text keeps the verifier and state out of logs and debugger displays.
    /// </summary>
    public override string ToString() => "Saxo PKCE authorization request (session-only)";
}

public sealed class SaxoOAuthTokens {
    int _refreshUsed;
    internal SaxoOAuthTokens(BrokerEnvironment environment, string appKey, string redirect, string verifier,
        string access, string refresh, DateTimeOffset expires, DateTimeOffset? refreshExpires) {
        Environment = environment;
        AppKey = appKey;
        RedirectUri = redirect;
        Verifier = verifier;
        AccessToken = access;
        RefreshToken = refresh;
        ExpiresUtc = expires;
        RefreshExpiresUtc = refreshExpires;
    }
    internal BrokerEnvironment Environment { get; }
    internal string AppKey { get; }
    internal string RedirectUri { get; }
    internal string Verifier { get; }
    internal string AccessToken { get; }
    internal string RefreshToken { get; }
    public DateTimeOffset ExpiresUtc { get; }
    public DateTimeOffset? RefreshExpiresUtc { get; }
    internal void ConsumeRefresh() {
        // Refuses an empty refresh token or verifier, a refresh expiry that has passed (a missing
        // expiry never lapses here), or a second use. The exchange runs only after the other
        // checks pass, so a token set is marked used at most once.
        if (RefreshToken.Length == 0 || Verifier.Length == 0 || RefreshExpiresUtc is { } expiry && expiry <= DateTimeOffset.UtcNow ||
              Interlocked.Exchange(ref _refreshUsed, 1) != 0)
            throw new InvalidOperationException(
                "Saxo refresh credentials are unavailable, expired or already used. Sign in again.");
    }
    public override string ToString() => "Saxo OAuth tokens (session-only; values hidden)";
}

public sealed class SaxoAuthenticationException : Exception {
    public SaxoAuthenticationException(string message) : base(message) { }
}

/// <summary>Live Saxo token session that renews its access token through <see cref="SaxoOAuthClient"/>.
/// It keeps PKCE verifiers and refresh grants only in memory.</summary>
public sealed class SaxoOAuthSession : IDisposable {
    readonly SaxoOAuthClient client;
    readonly SemaphoreSlim gate = new(1, 1);
    readonly CancellationTokenSource lifetime = new();
    readonly CancellationToken lifetimeToken;
    readonly TimeProvider clock;
    /// <summary>
    /// Volatile so that CurrentAccessToken, which reads without the gate, sees the latest set or
    /// null.
    /// </summary>
    volatile SaxoOAuthTokens? tokens;
    volatile bool disposed;
    public BrokerEnvironment Environment { get; }
    public DateTimeOffset? ExpiresUtc => tokens?.ExpiresUtc;
    public SaxoOAuthSession(SaxoOAuthClient client, SaxoOAuthTokens tokens, TimeProvider? clock = null) {
        this.client = client;
        this.tokens = tokens;
        this.clock = clock ?? TimeProvider.System;
        Environment = tokens.Environment;
        lifetimeToken = lifetime.Token;
    }
    [System.Text.Json.Serialization.JsonIgnore]
    public string CurrentAccessToken {
        // Returns the stored token without checking expiry or renewing; GetAccessTokenAsync is the
        // path that renews.
        get {
            var t = disposed ? null : tokens;
            return (t ?? throw new ExecutionException("Auth", "The Saxo sign-in session is unavailable. Disconnect and sign in again.")).AccessToken;
        }
    }
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) {
        // Linked with the session lifetime so that Dispose cancels a call that is waiting or
        // renewing.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetimeToken);
        await gate.WaitAsync(operation.Token).ConfigureAwait(false);
        try {
            var current = disposed ? null : tokens;
            if (current is null)
                throw new ExecutionException("Auth", "The Saxo sign-in session is unavailable. Disconnect and sign in again.");
            // Renews once 60 seconds or less remain, so a token returned here has more than 60
            // seconds left on this clock.
            if (current.ExpiresUtc > clock.GetUtcNow().AddSeconds(60)) return current.AccessToken;
            try {
                var refreshed = await client.RefreshAsync(current, operation.Token).ConfigureAwait(false);
                operation.Token.ThrowIfCancellationRequested();
                // Checked again after the await so that a session disposed mid-renewal does not
                // store the new tokens.
                if (disposed) throw new OperationCanceledException(operation.Token);
                tokens = refreshed;
                return refreshed.AccessToken;
            } catch {
                tokens = null;
                throw new ExecutionException("Auth", "Saxo session renewal could not complete. Disconnect and sign in again. No trading request was retried.");
            }
        } finally { gate.Release(); }
    }
    /// <summary>
    /// Repeated calls do nothing. Cancelling the lifetime aborts any GetAccessTokenAsync call that
    /// is in progress.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        tokens = null;
        lifetime.Cancel();
    }
    public override string ToString() => "Saxo PKCE session (credentials hidden)";
}
