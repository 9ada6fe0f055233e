namespace WelviTor.Data;

/// <summary>Inspected timestamp-format evidence from profile creation or headless fingerprinting.</summary>
public sealed record TimestampFormatInference(TimestampTextFormat? Format, bool? HasExplicitOffset, bool? DateOnly, string? Issue = null);
