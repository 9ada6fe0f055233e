/*
 * Turns a complete broker snapshot into display rows for open positions. Project uses broker
 * history legs when they add up exactly to the net position. Failing that, it uses fill-derived
 * legs for some providers, or else a single net row. WithPnl attaches PnL from the broker mark,
 * and the rows are then sorted by entry time. MarkQuotes can later re-price the same rows from a
 * live streaming quote. Each pricing step returns a copy made with "with", or the original row
 * when a check fails or the arithmetic overflows.
 */
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed record ExecutionPositionLegRow(string Id,
                                             string Symbol,
                                             decimal Quantity,
                                             DateTimeOffset? EntryTimeUtc,
                                             decimal? OpenPrice,
                                             string Evidence)
{
    /// <summary>
    /// Only a strictly positive quantity is Long, so a zero-quantity row reads as Short.
    /// </summary>
    public string Side => Quantity > decimal.Zero ? "Long" : "Short";
    public decimal? Pnl { get; init; }
    /// <summary>
    /// Rounds to two places, away from zero at the midpoint: 12.345 gives 12.35 and -12.345 gives
    /// -12.35.
    /// </summary>
    public decimal? RoundedPnl => Pnl is decimal value ? decimal.Round(value, 2, MidpointRounding.AwayFromZero) : null;
    public string? PnlCurrency { get; init; }
    public string PnlBasis { get; init; } = "PnL unavailable";
    /// <summary>
    /// Compares only the constructor fields and ignores Pnl, PnlCurrency and PnlBasis, so a row
    /// counts as the same position whether or not it has been priced.
    /// </summary>
    public bool SamePosition(ExecutionPositionLegRow other) =>
        Id == other.Id
        && Symbol == other.Symbol
        && Quantity == other.Quantity
        && OpenPrice == other.OpenPrice
        && EntryTimeUtc == other.EntryTimeUtc
        && Evidence == other.Evidence;

    public static ExecutionPositionLegRow[] MarkQuotes(ExecutionPositionLegRow[] rows,
                                                       LiveMarketSnapshot? feed,
                                                       IReadOnlyList<ExecutionInstrument>? instruments,
                                                       DateTimeOffset now,
                                                       int maximumAgeMilliseconds = 60000) =>
        rows.Select(row =>
        {
            // SingleOrDefault throws if two instruments, or two quotes, share the row's symbol.
            var instrument = instruments?.SingleOrDefault(i => i.Symbol == row.Symbol);
            var quote = feed?.Quotes.SingleOrDefault(q => q.Source.Symbol == row.Symbol);
            // Any failed guard returns the row unchanged. With the default age of 60000 ms, a
            // quote observed 61 s before now is rejected, and so is a timestamp later than now.
            if (feed?.State is not LiveMarketState.Streaming
                || quote is null
                || instrument is null
                || row.OpenPrice is not > decimal.Zero
                || instrument.ContractMultiplier <= decimal.Zero
                || quote.Source.Currency != instrument.Currency
                || !ExecutionDisplayInstrument.Matches(feed, quote.Source, instrument)
                || quote.IsDelayed
                || quote.IsSnapshot
                || quote.Bid <= decimal.Zero
                || quote.Ask < quote.Bid
                || now < quote.ObservedUtc
                || now < quote.ReceivedUtc
                || (now - quote.ObservedUtc).TotalMilliseconds > maximumAgeMilliseconds
                || (now - quote.ReceivedUtc).TotalMilliseconds > maximumAgeMilliseconds)
                return row;

            try
            {
                // A long leg would be closed at the bid and a short leg at the ask. For example, a
                // long of 10 opened at 100 with bid 101 and multiplier 1 gives 10. A short of -10
                // opened at 100 with ask 101 gives (101-100)*-10 = -10.
                var liquidationPrice = row.Quantity > decimal.Zero ? quote.Bid : quote.Ask;
                return row with
                {
                    Pnl = (liquidationPrice - row.OpenPrice.Value) * row.Quantity * instrument.ContractMultiplier,
                    PnlCurrency = instrument.Currency,
                    PnlBasis = "Estimated at current bid for long / ask for short, in instrument currency; excludes fees and financing"
                };
            }
            catch (OverflowException)
            {
                // Decimal overflow leaves this single row unpriced instead of failing the whole
                // array.
                return row;
            }
        }).ToArray();

    public static ExecutionPositionLegRow[] Project(BrokerSnapshot snapshot,
                                                    BrokerPositionHistory? history,
                                                    BrokerProvider? provider = null,
                                                    IReadOnlyList<ExecutionInstrument>? instruments = null)
    {
        // An incomplete or missing snapshot produces no rows at all.
        if (snapshot is null || !snapshot.Complete) return Array.Empty<ExecutionPositionLegRow>();
        // Execution-derived history is dropped, so exact legs come only from other history.
        if (history?.IsExecutionDerived == true) history = null;
        var rows = new List<ExecutionPositionLegRow>();
        // History symbols are added only when the history belongs to the same account as the
        // snapshot, with symbols compared ordinally.
        var symbols = snapshot.Positions.Select(p => p.Symbol)
            .Union(history?.AccountKey == snapshot.Account.AccountKey
                    ? history.OpenPositions.Select(p => p.Symbol)
                    : Array.Empty<string>(),
                StringComparer.Ordinal);
        foreach (var symbol in symbols)
        {
            // A symbol found only in history gets a zero-quantity placeholder, so its legs must
            // sum to zero to count as exact.
            var net = snapshot.Positions.SingleOrDefault(p => p.Symbol == symbol)
                ?? new BrokerPosition(symbol, decimal.Zero, null, null, null, null, null, null);
            var entries = history?.AccountKey == snapshot.Account.AccountKey
                ? history.OpenPositions.Where(p => p.Symbol == net.Symbol).ToArray()
                : Array.Empty<BrokerPositionEntry>();
            // Legs are exact only if each has an id, an entry time no later than the capture time,
            // and a nonzero quantity. The ids must also be distinct, and no fill for the symbol
            // may be at or after the capture time.
            var exact = entries.Length > 0
                        && entries.All(p => !string.IsNullOrEmpty(p.Id)
                            && p.EntryTimeUtc is { } time
                            && time <= history!.CapturedUtc
                            && p.Quantity != decimal.Zero)
                        && entries.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() == entries.Length
                        && !snapshot.Fills.Any(f => f.Symbol == net.Symbol && f.TimestampUtc >= history!.CapturedUtc);
            try
            {
                // Legs of 5 and 3 reconcile with a net of 8. Against a net of 7 they fall through
                // to the fallbacks below.
                exact &= entries.Sum(p => p.Quantity) == net.Quantity;
            }
            catch (OverflowException)
            {
                exact = false;
            }
            if (exact)
                rows.AddRange(entries.Select(p => new ExecutionPositionLegRow(p.Id, p.Symbol, p.Quantity,
                    p.EntryTimeUtc, p.OpenPrice, "Broker position leg")));
            else if ((provider is BrokerProvider.InteractiveBrokers || provider?.ToString() == "Alpaca")
                     && ExecutionFillPositionPresentation.Project(snapshot, net, provider.Value) is { } derived)
            {
                // Fill-derived legs are used only for Interactive Brokers or Alpaca, and only when
                // that projection returns a result.
                rows.AddRange(derived);
            }
            else if (net.Quantity != decimal.Zero)
                rows.Add(new ExecutionPositionLegRow("net:" + net.Symbol, net.Symbol, net.Quantity, null,
                    net.AveragePrice, "Net position · individual open legs unavailable"));
        }
        // Rows without an entry time sort after the dated ones, and dated rows sort in ascending
        // time.
        var dated = rows.Select(row => WithPnl(row, snapshot, instruments, provider))
            .OrderBy(p => !p.EntryTimeUtc.HasValue).ThenBy(p => p.EntryTimeUtc);
        if (provider?.ToString() == "Alpaca")
        {
            // Maps "fill:" plus the fill id to the first index where that fill appears in the
            // snapshot. A row with no match gets int.MaxValue and sorts last among ties.
            var arrival = snapshot.Fills.Select((fill, index) => (fill.FillId, index))
                .GroupBy(f => "fill:" + f.FillId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().index, StringComparer.Ordinal);
            return dated.ThenBy(p => arrival.GetValueOrDefault(p.Id, int.MaxValue)).ToArray();
        }
        // For other providers, ties are broken by ordinal Id so the order does not depend on input
        // order.
        return dated.ThenBy(p => p.Id, StringComparer.Ordinal).ToArray();
    }

    private static ExecutionPositionLegRow WithPnl(ExecutionPositionLegRow row,
                                                   BrokerSnapshot snapshot,
                                                   IReadOnlyList<ExecutionInstrument>? instruments,
                                                   BrokerProvider? provider)
    {
        var current = snapshot.Positions.SingleOrDefault(p => p.Symbol == row.Symbol);
        // A net row whose position is still in the snapshot takes the broker's own unrealized PnL.
        // The currency comes from the position for Interactive Brokers and from the account
        // otherwise.
        if (row.Id == "net:" + row.Symbol && current is not null)
            return row with {
                Pnl = current.UnrealizedPnl,
                PnlCurrency = provider == BrokerProvider.InteractiveBrokers ? current.Currency : snapshot.Account.Currency,
                PnlBasis = "Broker-reported unrealized PnL"
            };
        var instrument = instruments?.SingleOrDefault(i => i.Symbol == row.Symbol);
        // Other rows need a positive open price, a positive mark, a matching instrument with a
        // positive multiplier, and a non-blank currency. Without all of these the row stays
        // unpriced.
        if (row.OpenPrice is not > decimal.Zero
            || current?.Mark is not > decimal.Zero
            || instrument is null
            || instrument.ContractMultiplier <= decimal.Zero
            || string.IsNullOrWhiteSpace(instrument.Currency))
            return row;
        try
        {
            // Uses the same formula as MarkQuotes, but priced at the broker mark instead of the
            // bid or ask.
            return row with
            {
                Pnl = (current.Mark.Value - row.OpenPrice.Value) * row.Quantity * instrument.ContractMultiplier,
                PnlCurrency = instrument.Currency,
                PnlBasis = "Estimated from broker mark and remaining quantity, in instrument currency; excludes fees and financing"
            };
        }
        catch (OverflowException) { return row; }
    }
}
