/*
 * Validates a market-rules configuration and returns a copy in which the calendar, funding rates
 * and margin policy are rechecked and replaced by fresh record instances. The symbol map and
 * currency set are built from the supplied instruments first, because sessions must name a
 * configured symbol and funding must cover exactly the configured currencies. Sessions are sorted
 * by symbol and open time before the per-symbol overlap and contiguity pass, which relies on that
 * order.
 */
namespace WelviTor.Engine;

public sealed record MarketRulesConfiguration(
    int SchemaVersion,
    SessionCalendar? Calendar = null,
    OutsideSessionPolicy OutsideSessionPolicy = OutsideSessionPolicy.ObserveOnly,
    IReadOnlyList<FundingRate>? FundingRates = null,
    GrossMarginPolicy? Margin = null,
    bool CorporateActions = false)
{
    public MarketRulesConfiguration Snapshot(
        IEnumerable<InstrumentDefinition> instruments,
        string currency)
    {
        ArgumentNullException.ThrowIfNull(instruments);
        if (SchemaVersion != 1)
        {
            throw new ArgumentException("Market rules schema must be 1.");
        }

        if (!Enum.IsDefined(OutsideSessionPolicy))
        {
            throw new ArgumentException("Unknown outside-session policy.");
        }

        // ToDictionary throws if two instruments share a symbol, so symbols are unique under
        // ordinal comparison from here on.
        var configured = instruments.ToDictionary(
            value => value.Symbol,
            StringComparer.Ordinal);
        // The set holds every instrument currency plus the caller's currency; duplicates collapse,
        // so three USD instruments with base EUR give two entries.
        var currencies = configured.Values.Select(value => value.Currency)
            .Append(currency)
            .ToHashSet(StringComparer.Ordinal);
        static void Pair(decimal initial, decimal maintenance)
        {
            // For example initial 0.5 with maintenance 0.25 passes, while maintenance 0.6 above
            // initial 0.5, or initial 0, throws.
            if (initial <= 0m || maintenance < 0m || maintenance > initial)
            {
                throw new ArgumentException("Margin requires initial > 0 and 0 <= maintenance <= initial.");
            }
        }

        SessionCalendar? snapshot = null;
        if (Calendar is { } source)
        {
            if (source.SchemaVersion != 1)
            {
                throw new ArgumentException("Calendar schema must be 1.");
            }

            MarketRuleValidation.Text(source.CalendarId, 256, "calendar ID");
            MarketRuleValidation.Utc(source.CoverageStartUtc, "coverage start");
            MarketRuleValidation.Utc(source.CoverageEndUtc, "coverage end");
            if (source.CoverageEndUtc <= source.CoverageStartUtc)
            {
                throw new ArgumentException("Calendar coverage must have positive duration.");
            }

            ArgumentNullException.ThrowIfNull(source.Sessions);
            if (source.Sessions.Count > 200_000)
            {
                throw new ArgumentException("Calendar is limited to 200000 supplied intervals.");
            }

            // The Select is lazy; its per-session checks run when the collection expression
            // enumerates it through the sort.
            TradingSession[] sessions = [.. source.Sessions
                .Select(value =>
                {
                    ArgumentNullException.ThrowIfNull(value);
                    if (!configured.ContainsKey(value.Symbol))
                    {
                        throw new ArgumentException("Calendar contains an unconfigured symbol.");
                    }

                    MarketRuleValidation.Text(value.SessionId, 128, "session ID");
                    MarketRuleValidation.Utc(value.OpenUtc, "session open");
                    MarketRuleValidation.Utc(value.CloseUtc, "session close");
                    if (value.CloseUtc <= value.OpenUtc
                        || value.OpenUtc < source.CoverageStartUtc
                        || value.CloseUtc > source.CoverageEndUtc)
                    {
                        throw new ArgumentException("Session interval is empty or outside calendar coverage.");
                    }

                    return value with { };
                })
                .OrderBy(value => value.Symbol, StringComparer.Ordinal)
                .ThenBy(value => value.OpenUtc)];
            foreach (IGrouping<string, TradingSession> symbol in sessions.GroupBy(
                value => value.Symbol,
                StringComparer.Ordinal))
            {
                TradingSession? previous = null;
                var closed = new HashSet<string>(StringComparer.Ordinal);
                foreach (TradingSession value in symbol)
                {
                    if (previous is not null)
                    {
                        // Touching intervals, where one opens exactly at the previous close, are
                        // accepted; only a strict overlap throws.
                        if (value.OpenUtc < previous.CloseUtc)
                        {
                            throw new ArgumentException("Supplied sessions overlap for one symbol.");
                        }

                        // When the ID changes, the previous ID is closed, and a later interval
                        // reusing it throws below; with IDs A, A, B, A in open order, the last A
                        // finds A in the closed set.
                        if (value.SessionId != previous.SessionId)
                        {
                            closed.Add(previous.SessionId);
                        }
                    }

                    if (closed.Contains(value.SessionId))
                    {
                        throw new ArgumentException("Intervals for a session ID must be contiguous in calendar order.");
                    }

                    previous = value;
                }
            }

            // The calendar copy takes the sorted array wrapped read-only, so sessions come back in
            // symbol, then open-time order.
            snapshot = source with { Sessions = Array.AsReadOnly(sessions) };
        }
        else if (OutsideSessionPolicy != OutsideSessionPolicy.ObserveOnly)
        {
            throw new ArgumentException("Outside-session rejection requires an explicit calendar.");
        }

        FundingRate[]? rates = null;
        if (FundingRates is not null)
        {
            // Each currency may appear once, so more rates than configured currencies must include
            // a duplicate or unconfigured one; this rejects the list before any rate is examined.
            if (FundingRates.Count > currencies.Count)
            {
                throw new ArgumentException("Funding has duplicate or unconfigured currencies.");
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            rates = [.. FundingRates.Select(rate =>
                {
                    ArgumentNullException.ThrowIfNull(rate);
                    Validation.Currency(rate.Currency);
                    if (!currencies.Contains(rate.Currency) || !seen.Add(rate.Currency))
                    {
                        throw new ArgumentException("Funding currency is duplicate or unconfigured.");
                    }

                    if (rate.CreditAnnualRate < 0m || rate.DebitAnnualRate < 0m || rate.ShortBorrowAnnualRate < 0m)
                    {
                        throw new ArgumentException("Version 1 funding rates must be nonnegative.");
                    }

                    return rate with { };
                }).OrderBy(rate => rate.Currency, StringComparer.Ordinal)];
            // seen is filled only while the array above is built, so this check must follow it; it
            // catches a missing currency, such as rates for USD alone when EUR is also configured.
            if (!currencies.SetEquals(seen))
            {
                throw new ArgumentException("Funding requires an explicit rate (including zero) for every configured currency.");
            }
        }

        GrossMarginPolicy? margin = Margin;
        if (margin is not null)
        {
            Pair(margin.LongInitial, margin.LongMaintenance);
            Pair(margin.ShortInitial, margin.ShortMaintenance);
            Pair(margin.FuturesInitial, margin.FuturesMaintenance);
        }

        // Every other property, including SchemaVersion and CorporateActions, carries over
        // unchanged; only the three validated members are replaced, and a null funding list or
        // margin stays null.
        return this with
        {
            Calendar = snapshot,
            FundingRates = rates is null ? null : Array.AsReadOnly(rates),
            Margin = margin is null ? null : margin with { }
        };
    }
}

/// <summary>
/// Carries margin figures as supplied; the record computes nothing and does not check that the
/// excess fields or the breach flag agree with the required amounts and equity.
/// </summary>
public sealed record MarginSnapshot(
    decimal InitialRequired,
    decimal MaintenanceRequired,
    decimal Equity,
    decimal InitialExcess,
    decimal MaintenanceExcess,
    bool MaintenanceBreached);

public sealed record MarketRulesSnapshot(
    int SchemaVersion,
    decimal DividendIncome,
    decimal DividendReceivable,
    decimal CreditInterest,
    decimal DebitInterest,
    decimal ShortBorrowFees,
    MarginSnapshot? Margin);
