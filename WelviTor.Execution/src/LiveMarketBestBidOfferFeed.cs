/*
 * Immutable records for live market data: a quote with bid, ask, optional sizes, timestamps and
 * sequence; a trade with price and size; and a record pairing them under an ordinal. As records,
 * they compare by value and copy through with expressions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace WelviTor.Execution;

public sealed record LiveMarketQuote(
    LiveMarketProvenance Source,
    decimal Bid,
    decimal Ask,
    decimal? BidSize,
    decimal? AskSize,
    DateTimeOffset ObservedUtc,
    DateTimeOffset ReceivedUtc,
    ulong EventNanoseconds,
    ulong ReceiveNanoseconds,
    ulong SendNanoseconds,
    uint Sequence,
    byte Flags,
    bool? IsTrading,
    bool IsDelayed = false)
{
    /// <summary>
    /// A quote counts as a snapshot when bit value 32 of Flags is set; Flags 33 gives true, Flags 1
    /// gives false.
    /// </summary>
    public bool IsSnapshot => (Flags & 32) != 0;
}

public sealed record LiveMarketTrade(
    LiveMarketProvenance Source,
    decimal Price,
    decimal Size,
    DateTimeOffset ObservedUtc,
    DateTimeOffset ReceivedUtc,
    ulong EventNanoseconds,
    ulong ReceiveNanoseconds,
    ulong SendNanoseconds,
    uint Sequence,
    byte Flags,
    bool? IsTrading = null);

/// <summary>
/// A record carries a quote, a trade or both; the symbol fields stay null unless set.
/// </summary>
public sealed record LiveMarketRecord(
    long Ordinal,
    LiveMarketQuote? Quote,
    LiveMarketTrade? Trade = null,
    string? InvalidatedSymbol = null)
{
    /// <summary>
    /// This property sits outside the positional constructor, so it is set only through an object
    /// initializer or a with expression.
    /// </summary>
    public string? SkippedObservationSymbol { get; init; }
}
