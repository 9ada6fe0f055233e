namespace WelviTor.Data;

/// <summary>A source row rejected before it could become trusted store data.</summary>
/// <param name="SourceFile">File inside the profile-owned import root.</param>
/// <param name="Symbol">Requested instrument identity when readable.</param>
/// <param name="Row">One-based data row, excluding the source header. Zero means file-level rejection.</param>
/// <param name="Reason">Stable validation code.</param>
/// <param name="Columns">Header or universal schema labels relevant to the rejection.</param>
/// <param name="Values">Bounded copied source strings.</param>
public sealed record ImportRejectedRow(string SourceFile, string Symbol, long Row, string Reason, string[] Columns, string[] Values);
