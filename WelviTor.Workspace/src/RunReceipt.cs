/*
 * Serializable records for a run receipt holding SHA-256 hashes of request and outcome files, an
 * equity-capture flag whose two JSON properties are both required, and a receipt-plus-payload
 * bundle.
 */
using System.Text.Json.Serialization;

namespace WelviTor.Workspace;

public sealed record RunReceipt(int SchemaVersion, string RunId, string RequestFileSha256, string OutcomeFileSha256)
{
    /// <summary>
    /// When null, the worker index hash is left out of written JSON entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WorkerIndexSha256 { get; init; }
}

public sealed record WorkflowEquityCapture([property: JsonRequired] int SchemaVersion, [property: JsonRequired] bool Enabled);

public sealed record VerifiedRun(RunReceipt Receipt, WorkspaceRequest Request, WorkspaceOutcome Outcome);
