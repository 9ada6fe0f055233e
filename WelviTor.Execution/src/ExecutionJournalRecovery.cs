/*
 * Carries a recovered connection and an unresolved-intents flag, and can narrow that connection to
 * the referenced symbols.
 */
using System;
using System.Linq;
namespace WelviTor.Execution;

public sealed record ExecutionJournalRecovery(
    ExecutionConnection Connection, bool HasUnresolvedIntents)
{
    /// <summary>
    /// Null symbols or connection return Connection unchanged; otherwise only instruments whose
    /// symbol matches exactly (case-sensitive) are kept, and QuoteSymbols is cleared.
    /// </summary>
    public ExecutionConnection RequiredConnection =>
        ReferencedSymbols is null || Connection is null
            ? Connection
            : Connection with { Instruments = Connection.Instruments.Where(
                i => ReferencedSymbols.Contains(i.Symbol, StringComparer.Ordinal)).ToArray(),
              QuoteSymbols = [] };
    public string[]? ReferencedSymbols { get; init; }
}
