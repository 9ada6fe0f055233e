/*
 * Records describing what an import inference found about a source file, plus a collector that
 * tallies rejected rows during import and reports them as quality evidence.
 */
namespace WelviTor.Data;

public sealed record ImportInferenceField(string Field, ImportInferenceConfidence Confidence, string Evidence);
public sealed record ImportInferenceResult(string SourcePath, long SourceLength, DateTimeOffset SourceLastWriteUtc,
    int SampledBytes, int SampledRows, string SampleSha256, string[] Columns,
    IReadOnlyDictionary<string, string> Mapping, string? Symbol, string? Currency, DataKind? Kind,
    string? Vendor, TimestampRule? Time, TimestampFormatInference? TimestampFormat, long? BarIntervalTicks, BarStamp? BarStamp, char? Delimiter,
    ImportInferenceField[] Fields, string[] Issues)
{ public Dictionary<string, string>? SourceIdentifiers { get; init; } }
public sealed record ImportRowIssue(long Row, string Reason);
public sealed record ImportQualityEvidence(long DroppedRows, ImportRowIssue[] Examples);
internal sealed class ImportQualityCollector
{
    private readonly List<ImportRowIssue> examples = new();
    private long dropped;
    /// <summary>
    /// Every issue raises the count, but only the first 20 are kept as examples, so 25 issues give
    /// 25 dropped rows and 20 examples.
    /// </summary>
    public void Add(ImportRowIssue issue) { dropped++; if (examples.Count < 20) examples.Add(issue); }
    /// <summary>
    /// Null when nothing was dropped; otherwise the examples are copied to a new array.
    /// </summary>
    public ImportQualityEvidence? Evidence => dropped == 0 ? null : new(dropped, examples.ToArray());
}
