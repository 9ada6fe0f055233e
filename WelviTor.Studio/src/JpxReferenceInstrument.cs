/*
 * Pairs a symbol with JPX tick periods, an optional security type and a trading unit.
 */
using WelviTor.Engine;

namespace WelviTor.Studio;

public sealed record JpxReferenceInstrument(string Symbol,JpxTickPeriod[] Periods,string SecurityType="",decimal TradingUnit=0m);
