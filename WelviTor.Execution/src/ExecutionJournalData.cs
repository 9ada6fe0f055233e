using System.Text.Json;

namespace WelviTor.Execution;

/// <summary>Versioned execution journal.</summary>
internal sealed record ExecutionJournalData(int SchemaVersion, ExecutionConnection Connection, ExecutionIntent[] Intents);
