/*
 * Describes an inspected DBN file: its versions and SHA-256 hashes, dataset, schema, a UTC start
 * with an optional end, and its symbols.
 */
using System.Text.Json;

namespace WelviTor.Data;

public sealed record DbnSymbol(string Symbol, uint InstrumentId);

public sealed record DbnInspection(
    int SchemaVersion,
    string BridgeVersion,
    string BridgeSha256,
    string SourceSha256,
    Dictionary<string, string> Versions,
    string Dataset,
    string Schema,
    DateTimeOffset StartUtc,
    DateTimeOffset? EndUtc,
    DbnSymbol[] Symbols);
