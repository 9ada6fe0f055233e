namespace WelviTor.Desktop;

/// <summary>The public settings of a Saxo PKCE sign-in profile; tokens are never saved.</summary>
public sealed record SaxoSignInSettings(string AccountId, string ApplicationKey, string RedirectUri)
{
    public void Validate()
    {
        // Only null is rejected here, so an empty AccountId passes, while ApplicationKey must be
        // non-blank and contain no whitespace at all.
        if (AccountId is null || AccountId.Length > 256 || AccountId.Any(char.IsControl))
            throw new ArgumentException("Enter the Saxo account ID shown after sign-in.");
        if (string.IsNullOrWhiteSpace(ApplicationKey) || ApplicationKey.Length > 256 || ApplicationKey.Any(char.IsWhiteSpace))
            throw new ArgumentException("Enter the Saxo native application's public AppKey.");
        // Only plain http on a loopback host is accepted. An https URI, a named non-loopback host,
        // or any query, fragment or user info is rejected.
        if (!Uri.TryCreate(RedirectUri, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
            throw new ArgumentException("Use the registered HTTP loopback callback, without query, fragment or user information.");
    }
}
