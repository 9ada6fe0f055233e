/*
 * Immutable initial and maintenance margin values for long, short and futures positions.
 */
namespace WelviTor.Engine;

public sealed record GrossMarginPolicy(
    decimal LongInitial,
    decimal LongMaintenance,
    decimal ShortInitial,
    decimal ShortMaintenance,
    decimal FuturesInitial,
    decimal FuturesMaintenance);
