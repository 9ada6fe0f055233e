/*
 * Reduces broker rejection text to a short single-line message. It decodes HTML entities and masks
 * the given account, then strips tags and control characters. Links, account-like ids, email
 * addresses and credential pairs are replaced with placeholders, whitespace is collapsed and the
 * length is capped. Returns null when nothing is left.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace WelviTor.Execution;

internal static class IbkrRejectionReason
{
    internal static string? Sanitize(string? value, string? account = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Caps the input at 8192 characters before the decode loop and regex passes run.
        value = value.Length > 8192 ? value[..8192] : value;
        // Decodes repeatedly until stable, so double-encoded text such as "&amp;lt;" also becomes
        // "<" before tags are stripped.
        while (true)
        {
            string decoded = WebUtility.HtmlDecode(value);
            if (decoded is null || decoded == value)
            {
                break;
            }
            value = decoded;
        }
        if (!string.IsNullOrEmpty(account))
        {
            // The supplied account is masked case-insensitively first; the generic pattern below
            // then catches other account-like ids.
            value = value.Replace(account, "[account]", StringComparison.OrdinalIgnoreCase);
        }
        value = Regex.Replace(
            value,
            @"<[^>]*>",
            " ",
            RegexOptions.NonBacktracking);
        // Removes stray angle brackets left unpaired after tag stripping.
        value = value.Replace("<", " ").Replace(">", " ");
        value = new string(value
            .Where(character =>
                (!char.IsControl(character) &&
                 CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.Format) ||
                character is '\t' or '\n' or '\r')
            .ToArray());
        value = Regex.Replace(
            value,
            @"(?i)\b(?:https?://|wss?://)\S+",
            "[link]",
            RegexOptions.NonBacktracking);
        value = Regex.Replace(
            value,
            @"(?i)\b(?:DU|U|F|I)\d{5,}\b",
            "[account]",
            RegexOptions.NonBacktracking);
        value = Regex.Replace(
            value,
            @"[\w.+-]+@[\w.-]+\.\w+",
            "[email]",
            RegexOptions.NonBacktracking);
        value = Regex.Replace(
            value,
            @"(?i)\b(?:password|token|secret|authorization|api[_ -]?key)\s*[:=]\s*\S+",
            "[credential]",
            RegexOptions.NonBacktracking);
        value = Regex.Replace(
            value,
            @"\s+",
            " ",
            RegexOptions.NonBacktracking).Trim();
        // Keeping 1021 characters plus "..." bounds the result at exactly 1024 characters.
        if (value.Length > 1024)
        {
            value = value[..1021] + "...";
        }
        return value.Length == 0 ? null : value;
    }
}
