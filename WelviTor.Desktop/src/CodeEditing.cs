/*
 * Provides the text logic behind a C# editor: highlight tokens, bracket matching, indenting,
 * auto-indenting newlines, toggling line comments and keyword completion. Every method is static
 * and pure. Each takes the full text plus a caret or selection and returns tokens, an offset, a
 * word list, or a CodeEdit that holds the entire new text and the selection to restore. Line
 * handling looks only for '\n', which Normalize makes the sole line break. MatchBracket reuses
 * Tokenize to skip brackets inside strings and comments.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace WelviTor.Desktop;

public readonly record struct CodeToken(int Start, int Length, CodeTokenKind Kind);
/// <summary>
/// Carries the whole replacement text, not a diff, plus the selection to apply; a length of 0 means
/// a bare caret.
/// </summary>
public readonly record struct CodeEdit(string Text, int SelectionStart, int SelectionLength);

public static class CodeEditing
{
    public static readonly string[] Keywords = "abstract as async await base bool break byte case catch char checked class const continue decimal default delegate do double else enum event explicit extern false finally fixed float for foreach get global goto if implicit in init int interface internal is lock long namespace new not null object operator or out override params partial private protected public readonly record ref required return sbyte sealed set short sizeof stackalloc static string struct switch this throw true try typeof uint ulong unchecked unsafe ushort using value var virtual void volatile when where while with yield".Split(' ');
    private static readonly HashSet<string> KeywordSet = new(Keywords, StringComparer.Ordinal);
    /// <summary>
    /// Matching is case-sensitive, so String here and the keyword string are distinct entries.
    /// </summary>
    private static readonly HashSet<string> Types = new(new[] { "ResearchStrategy", "ReplayContext", "MarketEvent", "StrategyParameter", "ParameterKind", "OrderSide", "OrderType", "TimeInForce", "BarOpen", "BarClose", "Trade", "Quote", "DateTime", "DateTimeOffset", "TimeSpan", "Math", "List", "Dictionary", "IReadOnlyList", "String", "Decimal" }, StringComparer.Ordinal);
    public static string Normalize(string text) => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    /// <summary>
    /// Emits non-overlapping tokens in text order, only for comments, strings, directives, numbers,
    /// keywords and listed types. Plain identifiers, operators and whitespace get no token, so gaps
    /// are ordinary text. Unterminated comments and strings run to the end of the text.
    /// </summary>
    public static IReadOnlyList<CodeToken> Tokenize(string text)
    {
        var tokens = new List<CodeToken>();
        int index = 0;
        while (index < text.Length)
        {
            var start = index;
            var ch = text[index];
            if (ch == '/' && index + 1 < text.Length && text[index + 1] == '/')
            {
                index = text.IndexOf('\n', index); if (index < 0) index = text.Length;
                tokens.Add(new(start, index - start, CodeTokenKind.Comment));
                continue;
            }
            if (ch == '/' && index + 1 < text.Length && text[index + 1] == '*')
            {
                index = text.IndexOf("*/", index + 2, StringComparison.Ordinal);
                index = index < 0 ? text.Length : index + 2;
                tokens.Add(new(start, index - start, CodeTokenKind.Comment));
                continue;
            }
            var isString = ch is '"' or '\'';
            // A $ or @ starts a string only when a quote follows within two characters; otherwise
            // the character is skipped as punctuation.
            if (!isString && ch is '$' or '@' && index + 1 < text.Length)
                isString = text[index + 1] == '"' || (index + 2 < text.Length && text[index + 1] is '$' or '@' && text[index + 2] == '"');
            if (isString)
            {
                // Only an @ prefix makes a string verbatim, where backslashes are literal and a
                // doubled delimiter is an escaped quote.
                var verbatim = ch == '@' || (ch == '$' && index + 1 < text.Length && text[index + 1] == '@');
                var delimiter = ch is '"' or '\'' ? ch : '"';
                while (index < text.Length && text[index] is '$' or '@') index++;
                index++;
                // Three or more opening quotes mark a raw string. For """abc""" the count reaches
                // 3, the closing """ is found at 6 and the token ends at 9.
                if (delimiter == '"' && index + 1 < text.Length && text[index] == '"' && text[index + 1] == '"')
                {
                    var quotes = 1; while (index < text.Length && text[index] == '"') { quotes++; index++; }
                    var close = new string('"', quotes);
                    var found = text.IndexOf(close, index, StringComparison.Ordinal);
                    index = found < 0 ? text.Length : found + quotes;
                }
                else while (index < text.Length)
                {
                    // A backslash consumes the next character too, clamped to the text end, so \"
                    // does not close the string.
                    if (!verbatim && text[index] == '\\') index = Math.Min(text.Length, index + 2);
                    else if (text[index++] == delimiter) { if (verbatim && index < text.Length && text[index] == delimiter) index++; else break; }
                }
                tokens.Add(new(start, index - start, CodeTokenKind.String)); continue;
            }
            if (ch == '#')
            {
                // A # is a directive only when just whitespace precedes it on its line; on the
                // first line, LastIndexOf returns -1, giving 0.
                var beforeDirective = start == 0 ? 0 : text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
                if (string.IsNullOrWhiteSpace(text[beforeDirective..start]))
                {
                    index = text.IndexOf('\n', index); if (index < 0) index = text.Length;
                    tokens.Add(new(start, index - start, CodeTokenKind.Directive)); continue;
                }
            }
            if (char.IsDigit(ch))
            {
                // Letters and dots are kept, so forms like 1.5m or 0xFF stay one token.
                index++;
                while (index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] is '.' or '_')) index++;
                tokens.Add(new(start, index - start, CodeTokenKind.Number)); continue;
            }
            if (char.IsLetter(ch) || ch == '_')
            {
                index++;
                while (index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] == '_')) index++;
                var word = text[start..index];
                if (KeywordSet.Contains(word)) tokens.Add(new(start, index - start, CodeTokenKind.Keyword));
                else if (Types.Contains(word)) tokens.Add(new(start, index - start, CodeTokenKind.Type));
                continue;
            }
            index++;
        }
        return tokens;
    }

    /// <summary>
    /// Takes the bracket just before the caret, else the one at it, and returns its partner's
    /// offset. It returns -1 when there is no bracket, the bracket is in a string or comment, or no
    /// partner exists. Only brackets of the same kind change depth. The caret must lie within
    /// 0..text.Length.
    /// </summary>
    public static int MatchBracket(string text, int caret)
    {
        int index = caret > 0 && "()[]{}".Contains(text[caret - 1]) ? caret - 1
            : caret < text.Length && "()[]{}".Contains(text[caret]) ? caret : -1;
        if (index < 0) return -1;
        // The whole text is re-tokenized on each call, and Skip scans these spans for every
        // character examined.
        var ignored = Tokenize(text).Where(t => t.Kind is CodeTokenKind.String or CodeTokenKind.Comment).ToArray();
        bool Skip(int item) => ignored.Any(t => item >= t.Start && item < t.Start + t.Length);
        if (Skip(index)) return -1;
        var direction = "([{".Contains(text[index]) ? 1 : -1;
        var target = direction > 0 ? ")]}"["([{".IndexOf(text[index])] : "([{"[")]}".IndexOf(text[index])];
        int depth = 0;
        for (var candidate = index + direction; candidate >= 0 && candidate < text.Length; candidate += direction)
        {
            if (Skip(candidate)) continue;
            if (text[candidate] == text[index]) depth++;
            // Post-decrement makes a partner found at depth 0 the match. In "(a(b))" from index 0,
            // the inner ( raises depth to 1, the ) at 4 lowers it to 0, and 5 is returned.
            if (text[candidate] == target && depth-- == 0) return candidate;
        }
        return -1;
    }

    public static CodeEdit Indent(string text, int start, int length, bool unindent)
    {
        start = Math.Clamp(start, 0, text.Length); length = Math.Clamp(length, 0, text.Length - start);
        if (length == 0 && !unindent)
        {
            // Tabs count as one column. At column 6, 4 - 6 % 4 = 2 spaces reach column 8.
            var column = start - (start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1);
            var padding = new string(' ', 4 - column % 4);
            return new(text.Insert(start, padding), start + padding.Length, 0);
        }
        var first = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        // A selection ending just after a newline does not pull in the following line.
        var end = start + length; if (length > 0 && end > first && text[end - 1] == '\n') end--;
        var last = text.IndexOf('\n', end); if (last < 0) last = text.Length;
        var lines = text[first..last].Split('\n'); int firstDelta = 0, delta = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            // Unindenting removes one leading tab or up to four spaces; indenting prefixes four
            // spaces, even on empty lines.
            int remove = unindent ? (lines[i].StartsWith('\t') ? 1 : lines[i].TakeWhile(c => c == ' ').Take(4).Count()) : 0;
            lines[i] = unindent ? lines[i][remove..] : "    " + lines[i];
            var change = unindent ? -remove : 4; if (i == 0) firstDelta = change; delta += change;
        }
        var replacement = string.Join("\n", lines);
        // A bare caret moves by the first line's change but never before that line's start, so
        // caret 2 on a line losing 4 spaces lands at the line start.
        return length == 0
            ? new(text[..first] + replacement + text[last..], Math.Max(first, start + firstDelta), 0)
            : new(text[..first] + replacement + text[last..], first, replacement.Length);
    }

    /// <summary>
    /// Copies the leading tabs and spaces found before the caret on its line, adding four spaces
    /// after a trailing {. Start and length are not clamped.
    /// </summary>
    public static CodeEdit NewLine(string text, int start, int length)
    {
        var first = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        var current = text[first..start]; var indent = new string(current.TakeWhile(c => c is '\t' or ' ').ToArray());
        var opens = current.TrimEnd().EndsWith('{');
        var insert = "\n" + indent + (opens ? "    " : "");
        var after = text[(start + length)..]; var cursor = start + insert.Length;
        // A } directly after the selection goes to its own line at the original indent, while the
        // caret stays on the indented blank line.
        if (opens && after.StartsWith('}')) { insert += "\n" + indent; }
        return new(text[..start] + insert + after, cursor, 0);
    }

    public static CodeEdit ToggleComment(string text, int start, int length)
    {
        var first = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        var end = start + length; if (length > 0 && end > first && text[end - 1] == '\n') end--;
        var last = text.IndexOf('\n', end); if (last < 0) last = text.Length;
        var lines = text[first..last].Split('\n');
        // All() is true when every line is blank, but the loop then skips every line, leaving the
        // text unchanged.
        var uncomment = lines.Where(line => !string.IsNullOrWhiteSpace(line)).All(line => line.TrimStart().StartsWith("//", StringComparison.Ordinal));
        for (int i = 0; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var indent = lines[i].Length - lines[i].TrimStart().Length;
            // The marker goes after each line's own indent, not at a shared column, and either "//
            // " or "//" is removed.
            lines[i] = uncomment ? lines[i].Remove(indent, lines[i].AsSpan(indent).StartsWith("// ") ? 3 : 2) : lines[i].Insert(indent, "// ");
        }
        var replacement = string.Join("\n", lines);
        return new(text[..first] + replacement + text[last..], first, replacement.Length);
    }

    /// <summary>
    /// An empty fragment matches every entry. Ordinal sorting puts capitalized type names before
    /// lowercase keywords, and an exact case-sensitive match is excluded.
    /// </summary>
    public static string[] Completions(string text, int caret)
    {
        var wordStart = caret; while (wordStart > 0 && (char.IsLetterOrDigit(text[wordStart - 1]) || text[wordStart - 1] == '_')) wordStart--;
        var prefix = text[wordStart..caret];
        return Keywords.Concat(Types).Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && k != prefix)
            .Order(StringComparer.Ordinal).Take(20).ToArray();
    }
}
