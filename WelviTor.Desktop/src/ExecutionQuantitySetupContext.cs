using WelviTor.Execution;

namespace WelviTor.Desktop;

/// <summary>
/// What a quantity review reads: the account's instruments, the symbols in use, the given limits
/// (else the armed ones), and the latest session snapshot. The entered caps apply when neither is set.
/// </summary>
public sealed record ExecutionQuantitySetupContext(
    ExecutionInstrument[] Instruments,
    string[] Symbols,
    ExecutionRiskLimits? Limits,
    string AccountCurrency,
    ExecutionSnapshot? Snapshot)
{
    public ExecutionRiskLimits? Limits { get; init; } = Limits ?? Snapshot?.Risk;
    public decimal? OrderQuantityCap { get; init; }
    public decimal? AbsolutePositionCap { get; init; }
    public int? OpenOrderCap { get; init; }
}
