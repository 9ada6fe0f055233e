using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>
/// What a quantity review reads: the account's instruments, the symbols in use, the armed or
/// entered limits, and the latest session snapshot. The caps apply when no limits are given.
/// </summary>
public sealed record ExecutionQuantitySetupContext(
    ExecutionInstrument[] Instruments,
    string[] Symbols,
    ExecutionRiskLimits? Limits,
    string AccountCurrency,
    ExecutionSnapshot? Snapshot)
{
    public decimal? OrderQuantityCap { get; init; }
    public decimal? AbsolutePositionCap { get; init; }
    public int? OpenOrderCap { get; init; }
}
