/*
 * Immutable record pairing a status string with the DatasetRetirementReceipt it carries.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using WelviTor.Engine;
using WelviTor.StrategyHost;

namespace WelviTor.Data;

public sealed record DatasetRetirementResult(string Status, DatasetRetirementReceipt Receipt);
