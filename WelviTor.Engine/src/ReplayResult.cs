/*
 * Holds the outcome of one replay and renders it as canonical text for golden tests. Optional
 * extras such as the equity trace, trade history, excursions and the skipped-quote count are
 * dropped from JSON when null or default, and the text summary never emits them.
 * ToDeterministicSummary writes newline-separated key=value lines and pipe-delimited records. It
 * formats with invariant culture, uses UTC timestamps and sorts collections by ordinal key, so
 * equal results produce byte-identical text.
 */
using System.Text.Json.Serialization;

namespace WelviTor.Engine;

/// <summary>Deterministic replay summary. No wall-clock field is included to keep outputs reproducible.</summary>
public sealed record ReplayResult(
    long EventsProcessed,
    long Fills,
    DateTimeOffset? FirstEventTime,
    DateTimeOffset? LastEventTime,
    PortfolioSnapshot Portfolio,
    IReadOnlyList<PendingOrder> PendingOrders)
{
    /// <summary>Equity curve; null when not requested.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EquityTrace? EquityTrace { get; init; }

    /// <summary>Recorded fills; null when not requested. Not part of the deterministic summary.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecordedFill[]? TradeHistory { get; init; }

    /// <summary>Per-instrument position excursions; null when not requested. Not part of the deterministic summary.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PositionExcursion[]? PositionExcursions { get; init; }

    /// <summary>Number of quote valuations that were skipped.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long SkippedQuoteValuations { get; init; }

    /// <summary>Canonical plain-text summary with stable numeric/timestamp formatting for golden tests.</summary>
    public string ToDeterministicSummary()
    {
        // Formats with invariant culture and up to 29 significant digits, so the decimal text does
        // not depend on the host locale.
        static string Number(decimal value) => value.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);
        // An absent conversion rate prints as "none" instead of an empty field, so the field count
        // stays fixed.
        static string Rate(decimal? value) => value.HasValue ? Number(value.Value) : "none";
        // Converts to UTC before applying the round-trip "O" pattern, so the same instant stored
        // with different offsets prints identically; a null timestamp prints "none".
        static string Time(DateTimeOffset? value) => value?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "none";
        var builder = new System.Text.StringBuilder();
        // Appends a literal '\n' rather than the platform newline, so output matches across
        // operating systems.
        void Line(string value) => builder.Append(value).Append('\n');
        Line("order_model=2A");
        // The accounting label depends only on whether market rules are present, not on their
        // contents.
        Line(Portfolio.MarketRules is null ? "accounting_model=2B" : "accounting_model=5");
        Line("currency=" + Portfolio.Currency);
        Line("events=" + EventsProcessed.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Line("fills=" + Fills.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Line("first=" + Time(FirstEventTime));
        Line("last=" + Time(LastEventTime));
        Line("cash=" + Number(Portfolio.Cash));
        Line("realized_gross=" + Number(Portfolio.RealizedPnl));
        Line("commission=" + Number(Portfolio.Commission));
        Line("unrealized=" + Number(Portfolio.UnrealizedPnl));
        Line("equity=" + Number(Portfolio.Equity));
        var rules = Portfolio.MarketRules;
        if (rules != null)
        {
            // This line appears only when market rules exist, and the margin line below appears
            // only when the rules also carry margin data.
            Line($"market_rules=1|dividend_income={Number(rules.DividendIncome)}|dividend_receivable={Number(rules.DividendReceivable)}|credit_interest={Number(rules.CreditInterest)}|debit_interest={Number(rules.DebitInterest)}|short_borrow_fees={Number(rules.ShortBorrowFees)}");
            var margin = rules.Margin;
            if (margin != null)
            {
                Line($"margin=ExplicitGross|initial={Number(margin.InitialRequired)}|maintenance={Number(margin.MaintenanceRequired)}|initial_excess={Number(margin.InitialExcess)}|maintenance_excess={Number(margin.MaintenanceExcess)}|breached={(margin.MaintenanceBreached ? "true" : "false")}");
            }
        }
        // Balance order follows ordinal currency identity.
        foreach (var balance in Portfolio.CashBalances.OrderBy(b => b.Currency, StringComparer.Ordinal))
        {
            Line($"cash_balance={balance.Currency}|amount={Number(balance.Amount)}|conversion_rate={Rate(balance.ConversionRate)}|rate_timestamp={Time(balance.RateTimestamp)}|base_value={Number(balance.BaseValue)}");
        }
        // Position order follows ordinal symbol identity.
        foreach (var position in Portfolio.Positions.OrderBy(p => p.Symbol, StringComparer.Ordinal))
        {
            // The symbol is escaped because a '|' or newline in it would split a field or a line
            // and corrupt the record layout.
            Line($"position={Escape(position.Symbol)}|quantity={Number(position.Quantity)}|average_cost={Number(position.AverageCost)}|mark={(position.LastMark.HasValue ? Number(position.LastMark.Value) : "none")}|realized_gross={Number(position.RealizedPnl)}|commission={Number(position.Commission)}|unrealized={Number(position.UnrealizedPnl)}|currency={position.Currency}|contract_multiplier={Number(position.ContractMultiplier)}|accounting={position.Accounting}|notional_exposure={Number(position.NotionalExposure)}|conversion_rate={Rate(position.ConversionRate)}|market_value={Number(position.MarketValue)}");
        }
        // Sorting by Id makes the pending-order lines independent of the order of the input list.
        foreach (var order in PendingOrders.OrderBy(o => o.Id))
        {
            // Limit, stop and expiry print "none" when unset, and booleans are written as
            // lowercase literals, so each record always has the same fields.
            Line($"pending={order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)}|symbol={Escape(order.Symbol)}|side={order.Side}|quantity={Number(order.Quantity)}|type={order.Type}|submitted_after={order.SubmittedAfterEventOrdinal.ToString(System.Globalization.CultureInfo.InvariantCulture)}|filled={Number(order.FilledQuantity)}|remaining={Number(order.RemainingQuantity)}|limit={(order.LimitPrice.HasValue ? Number(order.LimitPrice.Value) : "none")}|stop={(order.StopPrice.HasValue ? Number(order.StopPrice.Value) : "none")}|tif={order.TimeInForce}|expires={Time(order.ExpiresAt)}|triggered={(order.IsTriggered ? "true" : "false")}|priority={order.PrioritySequence.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        }
        // The result ends with a newline after the last line, including when there are no
        // balances, positions or pending orders.
        return builder.ToString();
    }

    /// <summary>
    /// '%' is replaced first so the escapes added by later replacements are not escaped again;
    /// "A|B" becomes "A%7CB", while a literal "%7C" becomes "%257C", which keeps the encoding
    /// reversible.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("%", "%25", StringComparison.Ordinal)
        .Replace("|", "%7C", StringComparison.Ordinal)
        .Replace("\r", "%0D", StringComparison.Ordinal)
        .Replace("\n", "%0A", StringComparison.Ordinal);
}
