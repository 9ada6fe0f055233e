namespace WelviTor.Providers;

/// <summary>One host-constructed provider HTTP request.</summary>
internal sealed record HistoryHttpRequest(
    string Method, string Uri, string? Json,
    DateOnly? From = null, DateOnly? Through = null);
