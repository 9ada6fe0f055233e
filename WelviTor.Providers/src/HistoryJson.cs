/*
 * Parses provider history JSON bytes and reads typed fields from it under strict checks. Parse
 * decodes the bytes as strict UTF-8 and rejects any raw or URL-escaped copy of the secret. It then
 * parses with a depth limit of 64 and walks the whole tree, rejecting duplicate property names and
 * secret echoes, and disposes the document if that walk throws. The field readers throw
 * HistoryProtocol errors on missing or mistyped values instead of coercing them. Decimal rebuilds
 * an exact plain-notation string from the raw number token.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelviTor.Data;

namespace WelviTor.Providers;

internal static class HistoryJson {
 internal static JsonDocument Parse(byte[] bytes, string? secret, CancellationToken token) {
  // The decoder throws on invalid UTF-8, so malformed bytes fail before parsing starts.
  CheckSecret(new UTF8Encoding(false, true).GetString(bytes), secret);
  JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
  // On success the caller owns the returned document and must dispose it.
  try { CheckTree(document.RootElement, secret, token); return document; }
  catch { document.Dispose(); throw; } }
 /// <summary>
 /// A null secret turns the check off. The escaped form is matched ignoring case because
 /// percent-encoded hex digits may be upper or lower case.
 /// </summary>
 internal static void CheckSecret(string text, string? secret) { if (secret is not null && (text.Contains(secret, StringComparison.Ordinal) || text.Contains(Uri.EscapeDataString(secret), StringComparison.OrdinalIgnoreCase))) throw HistoryProtocol.Error("SecretEcho", "A credential appeared in public request or response material; no capture was published."); }
 /// <summary>
 /// Names and strings are checked after JSON unescaping, which catches secrets written with escape
 /// sequences that the raw-text check in Parse misses. Cancellation is checked at every node.
 /// </summary>
 static void CheckTree(JsonElement value, string? secret, CancellationToken token) { token.ThrowIfCancellationRequested(); if (value.ValueKind == JsonValueKind.Object) { HashSet<string> names = new(StringComparer.Ordinal); foreach (JsonProperty property in value.EnumerateObject()) { if (!names.Add(property.Name)) throw HistoryProtocol.Error("Response", "Duplicate JSON property names are not permitted."); CheckSecret(property.Name, secret); CheckTree(property.Value, secret, token); } } else if (value.ValueKind == JsonValueKind.Array) foreach (JsonElement item in value.EnumerateArray()) CheckTree(item, secret, token); else if (value.ValueKind == JsonValueKind.String) CheckSecret(value.GetString()!, secret); }
 internal static JsonElement Required(JsonElement parent, string name) { if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement value)) throw HistoryProtocol.Error("Response", "A required provider field is missing."); return value; }
 /// <summary>
 /// The maximum counts UTF-16 characters.
 /// </summary>
 internal static string String(JsonElement parent, string name, int maximum) { JsonElement value = Required(parent, name); if (value.ValueKind != JsonValueKind.String) throw HistoryProtocol.Error("Response", "A provider text field is not a string."); string text = value.GetString()!; if (string.IsNullOrWhiteSpace(text) || text.Length > maximum || text.Any(char.IsControl)) throw HistoryProtocol.Error("Response", "A provider text field is empty, too long or contains controls."); return text; }
 internal static int Integer(JsonElement parent, string name) { JsonElement value = Required(parent, name); if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result)) throw HistoryProtocol.Error("Response", "Pagination metadata must contain bounded integers."); return result; }
 /// <summary>
 /// A limit of 10 characters matches the exact length of yyyy-MM-dd.
 /// </summary>
 internal static DateOnly Date(JsonElement parent, string name) { if (!DateOnly.TryParseExact(String(parent, name, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date)) throw HistoryProtocol.Error("Response", "A provider date is not an ISO calendar date."); return date; }
 internal static DateTimeOffset UtcTimestamp(string text) { DateTimeOffset value = DataProtocol.Timestamp(text, new TimestampRule(TimestampMode.ExplicitOffset, null, null)); return value.ToUniversalTime(); }
 internal static decimal Decimal(JsonElement parent, string name) => Decimal(Required(parent, name));
 /// <summary>
 /// Example: "-0.0120" becomes scale 4 and digits "120", then "12" with scale 3 after the trailing
 /// zero is trimmed, then "0012" after padding, giving "-0.012". For "12e3" the scale is -3, so
 /// zeros are appended to give "12000". A scale above 28, the largest decimal scale, is rejected.
 /// </summary>
 internal static decimal Decimal(JsonElement value) { if (value.ValueKind != JsonValueKind.Number) throw HistoryProtocol.Error("Response", "Selected numeric data must be JSON numbers, without string coercion."); string text = value.GetRawText(); if (text.Length > 128) throw HistoryProtocol.Error("Response", "An exact decimal token exceeds 128 characters."); int exponent = 0; int split = text.IndexOfAny(['e', 'E']); if (split >= 0) { if (!int.TryParse(text.AsSpan(split + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent) || exponent < -100 || exponent > 100) throw HistoryProtocol.Error("Response", "An exact decimal exponent is outside the supported range."); text = text[..split]; } bool negative = text.StartsWith('-'); if (negative) text = text[1..]; int dot = text.IndexOf('.'); int scale = (dot < 0 ? 0 : text.Length - dot - 1) - exponent; text = text.Replace(".", "", StringComparison.Ordinal).TrimStart('0'); if (text.Length == 0) return 0m; while (scale > 0 && text.EndsWith('0')) { text = text[..^1]; scale--; } if (scale > 28) throw HistoryProtocol.Error("Response", "A numeric value cannot be represented exactly as decimal."); if (scale < 0) text += new string('0', -scale); else if (scale > 0) { if (text.Length <= scale) text = new string('0', scale + 1 - text.Length) + text; text = text.Insert(text.Length - scale, "."); } return DataProtocol.ExactDecimal((negative ? "-" : "") + text); }
}
