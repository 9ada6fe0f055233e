/*
 * Records for catalog load progress and for timestamp rules; a rule's text format and date-only
 * flag are left out of JSON when null.
 */
using System.Text.Json.Serialization;

namespace WelviTor.Data;

public sealed record CatalogLoadProgress(int Completed, int Total, string? Phase = null);
public sealed record TimestampRule(TimestampMode Mode, string? ZoneId = null, int? OffsetMinutes = null){[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public TimestampTextFormat? TextFormat {get;init;} [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? AllowDateOnly {get;init;}}
