namespace WelviTor.Desktop;

/// <summary>Status is "unconfigured", "current", "available", "invalid" or "unavailable".</summary>
public sealed record UpdateCheckResult(string Status, string Message, string? ReleaseNotesUrl = null, string? PublisherKeyFingerprint = null);
