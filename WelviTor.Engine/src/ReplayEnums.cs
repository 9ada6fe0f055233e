/*
 * Declares plain enums for order side, type and time in force, information timing and category,
 * execution feed, liquidity, fill, session, accounting and margin choices.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviTor.Engine;

/// <summary>
/// Members count up from zero, so a default-initialized OrderSide reads as Buy.
/// </summary>
public enum OrderSide { Buy, Sell }
public enum OrderType { Market, Limit, Stop, StopLimit }
public enum TimeInForce { Gtc, Day, Ioc, Gtd, OpeningAuction }

public enum InformationTimingBasis
{
    SnapshotFetched,
    PublicationApproximation
}

public enum InformationCategory { Financial, News }

public enum ExecutionFeedMode { Trade, Quote, BarOpen, JpxAuction }

public enum LiquidityModel { Unbounded, EventVolume }

public enum JpxLimitFillModel { QueueEstimate, Through, Touch }

public enum OutsideSessionPolicy { ObserveOnly, Reject }

public enum InstrumentAccounting { CashEquity, Futures }

public enum MarginModel { ResearchLedger, RegT, PortfolioMargin, ExplicitGross }
