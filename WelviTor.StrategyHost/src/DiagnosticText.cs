/*
 * Masks secrets in diagnostic text before it is shown. Input is capped at 32768 characters and
 * loses every control character except newline, carriage return and tab. It then goes through a
 * fixed chain of regex replacements: private keys, cookie headers, URLs, Bearer or Basic
 * credentials, key–value assignments, then JWT-shaped tokens. Every regex has a 100 ms match
 * timeout, and any timeout replaces the whole result with a fixed message.
 */
using System.Text.RegularExpressions;

namespace WelviTor.StrategyHost;

public static class DiagnosticText
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Regex PrivateKey = new(@"-----BEGIN[^\r\n]*PRIVATE KEY-----[\s\S]*?(?:-----END[^\r\n]*PRIVATE KEY-----|$)", Options, TimeSpan.FromMilliseconds(100));
    private static readonly Regex Url = new(@"(?:https?|wss?)://[^\s<>\""']+", Options, TimeSpan.FromMilliseconds(100));
    private static readonly Regex CookieHeaders = new(@"(?m)^(?<key>\s*(?:Cookie|Set-Cookie)\s*:)\s*[^\r\n]*", Options, TimeSpan.FromMilliseconds(100));
    private static readonly Regex Assignments = new(@"(?<key>[""']?(?:api[ _-]?key|access[ _-]?token|refresh[ _-]?token|token|password|passwd|secret|client[ _-]?secret|account[ _-]?key|authorization|cookie|set-cookie|signature|csrf)[""']?\s*[:=]\s*)(?:""(?:\\.|[^""\\])*(?:""|$)|'(?:\\.|[^'\\])*(?:'|$)|[^\s,;]+)", Options, TimeSpan.FromMilliseconds(100));
    private static readonly Regex Bearer = new(@"\b(?:Bearer|Basic)\s+[A-Za-z0-9+/_.=~-]+", Options, TimeSpan.FromMilliseconds(100));
    private static readonly Regex Jwt = new(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\b", Options, TimeSpan.FromMilliseconds(100));

    public static string Sanitize(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Longer input keeps its first 32768 characters plus a marker, which bounds the regex
        // work.
        var bounded = value.Length > 32 * 1024 ? value[..(32 * 1024)] + "\n[Diagnostic truncated]" : value;
        var prepared = new string(bounded.Where(character => !char.IsControl(character) || character is '\n' or '\r' or '\t').ToArray());
        try
        {
            // Without multiline mode, `$` is the end of the string, so an unterminated key block
            // is masked through to the end.
            prepared = PrivateKey.Replace(prepared, "[private key redacted]");
            prepared = CookieHeaders.Replace(prepared, "${key} [redacted]");
            prepared = Url.Replace(prepared, match => Uri.TryCreate(match.Value, UriKind.Absolute, out var uri) ? uri.Scheme + "://" + uri.IdnHost + (uri.IsDefaultPort ? "" : ":" + uri.Port) + "/[redacted]" : "[URL redacted]");
            prepared = Bearer.Replace(prepared, "[authorization redacted]");
            // The key and separator stay. Quoted values may contain escaped quotes, so password="a
            // \" b" becomes password=[redacted].
            prepared = Assignments.Replace(prepared, "${key}[redacted]");
            return Jwt.Replace(prepared, "[token redacted]").Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            return "Diagnostic text could not be safely displayed. The error code and recovery guidance remain available.";
        }
    }
}
