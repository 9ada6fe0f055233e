/*
 * Keeps a replayed trading account in memory: per-symbol positions with average cost, last marks,
 * per-currency cash, and the latest FX quote for each configured foreign currency. Fills, futures
 * settlements, splits and dividend events build their next states before writing any back. Where a
 * rate is known, they first multiply those states by it, so a decimal overflow throws while the
 * ledger is still unchanged. Snapshot and EquityValue translate every currency at rates judged
 * fresh against the replay clock that AdvanceClock moves. With market rules configured, advancing
 * the clock also accrues interest and borrow fees, and snapshots gain dividend, funding and margin
 * totals, which MarginPermitsFill checks by trying a fill on a copy.
 */
using System.Buffers;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviTor.Engine;

internal sealed class PortfolioLedger
{
    private readonly ReplayConfiguration _configuration;
    /// <summary>
    /// Currencies of configured instruments other than the account currency; ObserveFx accepts
    /// quotes only for these.
    /// </summary>
    private readonly HashSet<string> _foreignCurrencies;
    /// <summary>
    /// Entries are added or replaced but never removed in this class, so a closed position stays at
    /// quantity zero and keeps its realized PnL and commission.
    /// </summary>
    private readonly Dictionary<string, PositionState> _positions = new(StringComparer.Ordinal);
    /// <summary>
    /// Last known price per symbol; ApplyFill seeds it with the first fill price when none exists,
    /// so every position has a mark for Snapshot to index.
    /// </summary>
    private readonly Dictionary<string, decimal> _marks = new(StringComparer.Ordinal);
    /// <summary>
    /// Cash per currency; only the account currency is seeded, with initial cash, in the
    /// constructor.
    /// </summary>
    private readonly Dictionary<string, CurrencyState> _balances = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest direct quote per foreign currency, giving the account-currency value of one unit.
    /// </summary>
    private readonly Dictionary<string, FxRate> _rates = new(StringComparer.Ordinal);
    /// <summary>
    /// Sorted key caches used only by EquityValue; empty until first used.
    /// </summary>
    private string[] equityPositionKeys = [];
    private string[] equityBalanceKeys = [];
    /// <summary>
    /// Replay clock in UTC ticks; GetConversion measures quote age against it and funding accrues
    /// from it.
    /// </summary>
    private long _clockTicks;
    /// <summary>
    /// False until the first AdvanceClock under funding rules, which only starts the funding clock.
    /// </summary>
    private bool _hasFundingClock;
    /// <summary>
    /// Cumulative dividend, receivable, interest and borrow totals per currency, kept apart from
    /// balances for reporting and for separating funding from principal.
    /// </summary>
    private readonly Dictionary<string, Adjustments> _adjustments = new(StringComparer.Ordinal);
    /// <summary>
    /// Corporate-action identities already applied; splits store null, and dividend entitlements
    /// store their state so PayDividend can find them and mark them paid.
    /// </summary>
    private readonly Dictionary<(string Symbol, string ActionId), DividendState?> _actions = new();

    internal PortfolioLedger(ReplayConfiguration configuration)
    {
        _configuration = configuration;
        // Foreign balances appear only when a fill, dividend payment or funding accrual first
        // writes them.
        _balances.Add(configuration.Currency, new(configuration.InitialCash, 0, 0));
        _foreignCurrencies = new(
            configuration.Instruments.Select(instrument => instrument.Currency)
                .Where(currency => !string.Equals(currency, configuration.Currency, StringComparison.Ordinal)),
            StringComparer.Ordinal);
    }

    internal void AdvanceClock(DateTimeOffset timestamp)
    {
        // Funding accrues over the interval since the previous clock, so it must run before
        // _clockTicks moves to the new timestamp.
        if (_configuration.MarketRules?.FundingRates is not null) AccrueFunding(timestamp.UtcTicks);
        _clockTicks = timestamp.UtcTicks;
    }

    internal void ObserveFx(FxRate observation)
    {
        // Direct account-currency pairs only; inverse or triangular quotes are invalid inputs.
        if (!string.Equals(observation.BaseCurrency, _configuration.Currency, StringComparison.Ordinal) ||
            !_foreignCurrencies.Contains(observation.Currency))
            throw new ArgumentException(
                $"FX pair '{observation.Currency}/{observation.BaseCurrency}' is not a configured direct foreign-to-account pair.",
                nameof(observation));
        // Replaces any earlier quote for the currency; staleness is judged later against the
        // replay clock, not here.
        _rates[observation.Currency] = observation;
    }

    internal void Mark(string symbol, decimal mark)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
        // Marks are stored for any symbol, with or without a position, and are read later by
        // fills, settlements, splits and snapshots.
        _marks[symbol] = mark;
    }

    internal decimal ApplyFill(
        InstrumentDefinition instrument,
        OrderSide side,
        decimal quantity,
        decimal price,
        decimal commission)
    {
        Validation.Price(quantity, nameof(quantity));
        ArgumentOutOfRangeException.ThrowIfNegative(commission);
        // Buys add and sells subtract quantity; the sign picks one of the three average-cost cases
        // below.
        var signedQuantity = side switch
        {
            OrderSide.Buy => quantity,
            OrderSide.Sell => -quantity,
            _ => throw new ArgumentOutOfRangeException(nameof(side))
        };
        // Convert before mutating so either all balances advance or none do.
        var transaction = GetConversion(instrument.Currency, required: true);
        // Missing entries come back as default structs, so a new symbol starts at quantity zero
        // and a currency with no balance at zero cash.
        _positions.TryGetValue(instrument.Symbol, out var priorPosition);
        _balances.TryGetValue(instrument.Currency, out var priorBalance);
        var nextQuantity = priorPosition.Quantity + signedQuantity;

        decimal realized = 0, nextAverageCost;
        if (priorPosition.Quantity == 0)
        {
            // Opening from flat takes the fill price as the cost.
            nextAverageCost = price;
        }
        else if (Math.Sign(priorPosition.Quantity) == Math.Sign(signedQuantity))
        {
            // Adding in the same direction gives the quantity-weighted average: long 10 at 100
            // plus a buy of 5 at 106 gives (1000 + 530) / 15 = 102.
            nextAverageCost = (Math.Abs(priorPosition.Quantity) * priorPosition.AverageCost + quantity * price) /
                Math.Abs(nextQuantity);
        }
        else
        {
            // Opposite direction: only the overlap with the existing position closes, realizing
            // PnL signed by the prior side. Long 10 at 100 selling 15 at 110 with multiplier 1
            // closes 10, realizes 10 × 10 × 1 = 100 and leaves short 5.
            var closedQuantity = Math.Min(Math.Abs(priorPosition.Quantity), quantity);
            realized = closedQuantity * (price - priorPosition.AverageCost) * Math.Sign(priorPosition.Quantity) *
                instrument.ContractMultiplier;
            // A flat result has no cost, a flip past zero opens the remainder at the fill price
            // (short 5 at 110 in the example), and a partial reduction keeps the old cost.
            nextAverageCost = nextQuantity == 0 ? 0 :
                quantity > Math.Abs(priorPosition.Quantity) ? price : priorPosition.AverageCost;
        }

        // Cash equity pays or receives full notional on every fill, while other accounting moves
        // only realized PnL into cash; commission is always deducted. Selling 15 at 110 above
        // credits 1650 minus commission.
        var nextBalance = instrument.Accounting == InstrumentAccounting.CashEquity
            ? priorBalance.Amount - signedQuantity * price * instrument.ContractMultiplier - commission
            : priorBalance.Amount + realized - commission;
        var nextBalanceState = new CurrencyState(
            nextBalance,
            priorBalance.RealizedPnl + realized,
            priorBalance.Commission + commission);
        var nextPosition = new PositionState(
            instrument,
            nextQuantity,
            nextAverageCost,
            priorPosition.RealizedPnl + realized,
            priorPosition.Commission + commission);
        // Validation values the position at the existing mark when there is one, since snapshots
        // will use that mark; the fill price is only the fallback.
        var valuationMark = _marks.TryGetValue(instrument.Symbol, out var suppliedMark)
            ? suppliedMark
            : price;
        // Rate is non-null here because GetConversion with required set either returns a rate or
        // throws.
        ValidateAffectedValuation(nextPosition, nextBalanceState, valuationMark, transaction.Rate!.Value);
        _positions[instrument.Symbol] = nextPosition;
        _balances[instrument.Currency] = nextBalanceState;
        // TryAdd keeps an existing mark, so a fill never overwrites a market mark.
        _marks.TryAdd(instrument.Symbol, price);
        return realized;
    }

    internal void Settle(InstrumentDefinition instrument, FuturesSettlement settlement)
    {
        if (instrument.Accounting != InstrumentAccounting.Futures)
            throw new ArgumentException($"Instrument '{instrument.Symbol}' does not use Futures accounting.", nameof(settlement));
        // With no open position, the settlement only updates the mark.
        if (!_positions.TryGetValue(instrument.Symbol, out var position) || position.Quantity == 0)
        {
            _marks[instrument.Symbol] = settlement.Price;
            return;
        }

        var transaction = GetConversion(instrument.Currency, required: true);
        var balance = _balances[instrument.Currency];
        // Variation margin: 2 contracts at cost 100 settling at 103 with multiplier 50 gives 2 × 3
        // × 50 = 300 into both cash and realized PnL.
        var delta = position.Quantity * (settlement.Price - position.AverageCost) * instrument.ContractMultiplier;
        // Resetting the cost to the settlement price makes unrealized PnL zero at that price, so
        // the next settlement pays only the further move.
        var nextPosition = position with
        {
            AverageCost = settlement.Price,
            RealizedPnl = position.RealizedPnl + delta
        };
        var nextBalance = balance with
        {
            Amount = balance.Amount + delta,
            RealizedPnl = balance.RealizedPnl + delta
        };
        ValidateAffectedValuation(
            nextPosition,
            nextBalance,
            settlement.Price,
            transaction.Rate!.Value);
        _positions[instrument.Symbol] = nextPosition;
        _balances[instrument.Currency] = nextBalance;
        _marks[instrument.Symbol] = settlement.Price;
    }

    internal PortfolioSnapshot Snapshot()
    {
        // Both loops sort by ordinal key, so snapshot order does not depend on dictionary order.
        var positions = new PositionSnapshot[_positions.Count];
        decimal equity = 0, unrealized = 0, realized = 0;
        var index = 0;
        foreach (var position in _positions.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            var pos = position.Value;
            var instrument = pos.Instrument;
            var mark = _marks[position.Key];
            PositionValues(pos, mark, out var exposure, out var positionUnrealized,
                out var positionEquity);
            // A rate is required only when the position carries a non-zero figure; an untouched
            // flat position with a missing or stale rate gets a null rate and contributes zero.
            var conversion = GetConversion(instrument.Currency, pos.Quantity != 0 || pos.RealizedPnl != 0 ||
                pos.Commission != 0);
            positions[index++] = new(position.Key, pos.Quantity, pos.AverageCost, mark, pos.RealizedPnl,
                pos.Commission, positionUnrealized, positionEquity)
            {
                Currency = instrument.Currency,
                ContractMultiplier = instrument.ContractMultiplier,
                Accounting = instrument.Accounting,
                NotionalExposure = exposure,
                ConversionRate = conversion.Rate
            };
            // Cash-equity positions add notional, since their cost already left cash; other
            // accounting adds unrealized PnL, since realized PnL is already in cash.
            equity += Translate(positionEquity, conversion.Rate);
            unrealized += Translate(positionUnrealized, conversion.Rate);
        }

        var balances = new CurrencyBalanceSnapshot[_balances.Count];
        decimal cash = 0, currencyRealized = 0, currencyCommission = 0;
        index = 0;
        foreach (var entry in _balances.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            var state = entry.Value;
            // A currency whose amount and totals are all zero may lack a usable rate.
            var required = state.Amount != 0 || state.RealizedPnl != 0 || state.Commission != 0;
            var conversion = GetConversion(entry.Key, required);
            var translatedCash = Translate(state.Amount, conversion.Rate);
            balances[index++] = new(entry.Key, state.Amount, conversion.Rate, conversion.Timestamp,
                translatedCash);
            cash += translatedCash;
            currencyRealized += Translate(state.RealizedPnl, conversion.Rate);
            currencyCommission += Translate(state.Commission, conversion.Rate);
        }

        // Total equity is translated cash plus translated position contributions.
        var baseSnapshot = new PortfolioSnapshot(_configuration.Currency, cash, currencyRealized,
            currencyCommission, unrealized, cash + equity,
            Array.AsReadOnly(positions)) { CashBalances = Array.AsReadOnly(balances) };
        // With market rules, the base snapshot is extended with receivables, funding totals and
        // margin.
        return _configuration.MarketRules is null ? baseSnapshot : AttachMarketRules(baseSnapshot);
    }

    /// <summary>
    /// Rate is null when no usable quote exists and none was required; Timestamp is also null for
    /// the account currency.
    /// </summary>
    private readonly record struct Conversion(decimal? Rate, DateTimeOffset? Timestamp);

    private Conversion GetConversion(string currency, bool required)
    {
        // The account currency converts at 1 regardless of the clock.
        if (string.Equals(currency, _configuration.Currency, StringComparison.Ordinal))
            return new(1, null);
        if (_rates.TryGetValue(currency, out var rate))
        {
            // A quote counts only if it is not after the replay clock and no older than
            // FxMaximumAge. With the clock at 10:05 and a 10-minute limit, a 10:00 quote is used
            // but a 10:06 one is not. FxMaximumAge must be set once foreign quotes exist.
            var age = _clockTicks - rate.Timestamp.UtcTicks;
            if (age >= 0 && age <= _configuration.FxMaximumAge!.Value.Ticks)
                return new(rate.Rate, rate.Timestamp);
            if (required) throw new InvalidOperationException(
                $"FX rate for '{currency}/{_configuration.Currency}' is stale at the current replay clock.");
        }
        else if (required)
        {
            throw new InvalidOperationException(
                $"No processed FX rate exists for '{currency}/{_configuration.Currency}'.");
        }
        // Not required: a missing or stale quote yields a null rate.
        return default;
    }

    /// <summary>
    /// A zero amount translates to zero without reading the rate, which is what lets all-zero
    /// states carry a null rate.
    /// </summary>
    private static decimal Translate(decimal amount, decimal? rate)
        => amount == 0 ? 0 : amount * rate!.Value;

    /// <summary>
    /// contribution is what the position adds to equity: notional for cash equity, unrealized PnL
    /// otherwise.
    /// </summary>
    private static void PositionValues(PositionState position, decimal mark, out decimal notional,
        out decimal unrealized, out decimal contribution)
    {
        var instrument = position.Instrument;
        notional = position.Quantity * mark * instrument.ContractMultiplier;
        unrealized = position.Quantity * (mark - position.AverageCost) * instrument.ContractMultiplier;
        contribution = instrument.Accounting == InstrumentAccounting.CashEquity
            ? notional
            : unrealized;
    }

    private static void ValidateAffectedValuation(
        PositionState position,
        CurrencyState balance,
        decimal mark,
        decimal rate)
    {
        // Decimal multiplication throws OverflowException when the result is out of range. Forming
        // every product a snapshot will compute surfaces that failure before the caller writes any
        // state. In the account currency the rate is 1 and no product can overflow, but
        // PositionValues still runs so its own overflow is caught.
        PositionValues(position, mark, out _, out var unrealized, out var contribution);
        if (rate == 1)
            return;

        _ = unrealized * rate;
        _ = contribution * rate;
        _ = position.RealizedPnl * rate;
        _ = position.Commission * rate;
        _ = balance.Amount * rate;
        _ = balance.RealizedPnl * rate;
        _ = balance.Commission * rate;
    }

    /// <summary>EquityValue without PositionSnapshot/CashBalances construction.
    /// Iterates sorted key caches that are rebuilt when the key counts change.</summary>
    internal decimal EquityValue()
    {
        // Market-rule equity includes receivables, so it goes through the full snapshot.
        if (_configuration.MarketRules is not null) return Snapshot().Equity;
        // Keys are only ever added in this class, so a changed count is enough to show the cached
        // key list is out of date.
        if (equityPositionKeys.Length != _positions.Count)
            equityPositionKeys = _positions.Keys.Order(StringComparer.Ordinal).ToArray();
        if (equityBalanceKeys.Length != _balances.Count)
            equityBalanceKeys = _balances.Keys.Order(StringComparer.Ordinal).ToArray();

        decimal equity = 0, unrealized = 0, cash = 0, currencyRealized = 0, currencyCommission = 0;
        // Mirrors the Snapshot totals in the same key order without building snapshot objects;
        // only cash plus equity is returned.
        foreach (var symbol in equityPositionKeys)
        {
            var position = _positions[symbol];
            PositionValues(position, _marks[symbol], out _, out var positionUnrealized, out var positionEquity);
            var conversion = GetConversion(position.Instrument.Currency,
                position.Quantity != 0 || position.RealizedPnl != 0 || position.Commission != 0);
            equity += Translate(positionEquity, conversion.Rate);
            unrealized += Translate(positionUnrealized, conversion.Rate);
        }
        foreach (var currency in equityBalanceKeys)
        {
            var balance = _balances[currency];
            var conversion = GetConversion(currency,
                balance.Amount != 0 || balance.RealizedPnl != 0 || balance.Commission != 0);
            var translatedCash = Translate(balance.Amount, conversion.Rate);
            cash += translatedCash;
            currencyRealized += Translate(balance.RealizedPnl, conversion.Rate);
            currencyCommission += Translate(balance.Commission, conversion.Rate);
        }
        return cash + equity;
    }

    /// <summary>
    /// Unknown symbols report as flat with zero cost.
    /// </summary>
    internal (decimal Quantity, decimal AverageCost) LifecyclePosition(string symbol)
        => _positions.TryGetValue(symbol, out var position)
            ? (position.Quantity, position.AverageCost)
            : (0m, 0m);

    private void AccrueFunding(long nextClock)
    {
        // The first call only starts the funding clock, since no interval has elapsed to accrue
        // over.
        if (!_hasFundingClock) { _hasFundingClock = true; return; }
        // checked makes the tick subtraction throw on overflow instead of wrapping.
        var elapsed = checked(nextClock - _clockTicks);
        if (elapsed < 0) throw new InvalidDataException("Funding clock cannot move backwards.");
        if (elapsed == 0) return;
        var updates = new List<(string Currency, CurrencyState Balance, Adjustments Adjustment)>();
        foreach (var rule in _configuration.MarketRules!.FundingRates!)
        {
            _balances.TryGetValue(rule.Currency, out var balance);
            _adjustments.TryGetValue(rule.Currency, out var adjustment);
            // Funding already credited or charged is removed from the balance, so interest accrues
            // on the underlying amount without compounding. A balance of 1000 that includes 10 of
            // credited interest accrues on 990.
            var nonFundingAmount = balance.Amount - (adjustment.CreditInterest - adjustment.DebitInterest -
                adjustment.ShortBorrowFees);
            var credit = nonFundingAmount > 0
                ? Accrual(nonFundingAmount, rule.CreditAnnualRate, elapsed)
                : 0m;
            var debit = nonFundingAmount < 0
                ? Accrual(-nonFundingAmount, rule.DebitAnnualRate, elapsed)
                : 0m;
            decimal shortValue = 0;
            // Borrow fees accrue on the current market value of short cash-equity positions in the
            // rule's currency, at their stored marks.
            foreach (var position in _positions)
            {
                var instrument = position.Value.Instrument;
                if (position.Value.Quantity < 0 && instrument.Accounting == InstrumentAccounting.CashEquity &&
                    instrument.Currency == rule.Currency)
                    shortValue += -position.Value.Quantity * _marks[position.Key] * instrument.ContractMultiplier;
            }
            var borrow = Accrual(shortValue, rule.ShortBorrowAnnualRate, elapsed);
            // Rules with nothing to accrue write nothing, so no balance or adjustment entry is
            // created for them.
            if (credit == 0 && debit == 0 && borrow == 0) continue;
            updates.Add((rule.Currency,
                balance with { Amount = balance.Amount + credit - debit - borrow },
                adjustment with
                {
                    CreditInterest = adjustment.CreditInterest + credit,
                    DebitInterest = adjustment.DebitInterest + debit,
                    ShortBorrowFees = adjustment.ShortBorrowFees + borrow
                }));
        }
        // Updates are gathered first and written afterwards, so an exception from a later rule
        // leaves every balance as it was.
        foreach (var update in updates)
        {
            _balances[update.Currency] = update.Balance;
            _adjustments[update.Currency] = update.Adjustment;
        }
    }

    /// <summary>
    /// Simple interest on a 365-day year measured in ticks: 1000 at 0.05 for one day gives 1000 ×
    /// 0.05 / 365 ≈ 0.137.
    /// </summary>
    private static decimal Accrual(decimal principal, decimal annualRate, long elapsedTicks)
        => principal * annualRate * elapsedTicks / (365m * TimeSpan.TicksPerDay);

    private void RequireCorporate(InstrumentDefinition instrument)
    {
        // Only an explicit true enables corporate actions; null or false rejects them.
        if (_configuration.MarketRules?.CorporateActions != true)
            throw new NotSupportedException("Corporate actions require explicit versioned market-rules opt-in.");
        if (instrument.Accounting != InstrumentAccounting.CashEquity)
            throw new NotSupportedException("Stock splits and dividends require CashEquity accounting.");
    }

    internal void Split(InstrumentDefinition instrument, StockSplit split)
    {
        RequireCorporate(instrument);
        var key = (split.Symbol, split.ActionId);
        // Each symbol and action id pair is applied at most once, across splits and dividends
        // alike.
        if (_actions.ContainsKey(key)) throw new InvalidDataException("Duplicate corporate-action identity.");
        _positions.TryGetValue(split.Symbol, out var pos);
        // A ratio of 2 turns 100 shares at cost 50 into 200 at 25, and a mark of 60 into 30,
        // leaving position value unchanged.
        var quantity = pos.Quantity * split.Ratio;
        // With a quantity step, the new quantity must land on the grid: 3 shares at ratio 0.5 give
        // 1.5, which a step of 1 rejects.
        if (instrument.QuantityStep is { } step && quantity % step != 0)
            throw new NotSupportedException(
                "Split produces fractional quantity outside the supplied quantity grid; cash-in-lieu is not modeled.");
        var nextPosition = pos with
        {
            Quantity = quantity,
            AverageCost = quantity == 0 ? 0 : pos.AverageCost / split.Ratio
        };
        // Decimal division can round a tiny cost or quantity to zero; such results are rejected
        // instead of stored.
        if (pos.Quantity != 0 && (quantity == 0 || nextPosition.AverageCost <= 0))
            throw new InvalidDataException("Split quantity or cost underflowed.");
        decimal? nextMark =
            _marks.TryGetValue(split.Symbol, out var mark) ? mark / split.Ratio : null;
        if (nextMark is <= 0)
            throw new InvalidDataException("Split mark underflowed.");
        // A null Instrument means the symbol has no position entry, so only the mark, if any, is
        // adjusted.
        if (pos.Instrument is not null)
        {
            var conversion = GetConversion(instrument.Currency,
                pos.Quantity != 0 || pos.RealizedPnl != 0 || pos.Commission != 0);
            _balances.TryGetValue(instrument.Currency, out var state);
            // The overflow check runs only when both a mark and a rate are available.
            if (nextMark is not null && conversion.Rate is not null)
                ValidateAffectedValuation(nextPosition, state, nextMark.Value, conversion.Rate.Value);
        }
        if (pos.Instrument is not null) _positions[split.Symbol] = nextPosition;
        if (nextMark is not null) _marks[split.Symbol] = nextMark.Value;
        // null records the split as applied; it carries no state for later actions.
        _actions.Add(key, null);
    }

    internal void Entitle(InstrumentDefinition instrument, DividendEntitlement entitlement)
    {
        RequireCorporate(instrument);
        var key = (entitlement.Symbol, entitlement.ActionId);
        if (_actions.ContainsKey(key)) throw new InvalidDataException("Duplicate corporate-action identity.");
        _positions.TryGetValue(entitlement.Symbol, out var pos);
        // 100 shares at 0.50 per unit with multiplier 1 add 50 to dividend income and 50 to
        // receivable; cash moves only at payment.
        var amount = pos.Quantity * entitlement.AmountPerUnit * instrument.ContractMultiplier;
        var conversion = GetConversion(instrument.Currency, amount != 0);
        _adjustments.TryGetValue(instrument.Currency, out var adjustment);
        var nextAdjustment = adjustment with
        {
            DividendIncome = adjustment.DividendIncome + amount,
            Receivable = adjustment.Receivable + amount
        };
        // The rate may be null for a zero amount; otherwise the products check for decimal
        // overflow before writing.
        if (conversion.Rate is { } rate)
        {
            _ = nextAdjustment.DividendIncome * rate;
            _ = nextAdjustment.Receivable * rate;
        }
        _adjustments[instrument.Currency] = nextAdjustment;
        // The entitlement is recorded even for a zero amount, so a later payment for the same
        // action still finds it.
        _actions.Add(key, new(amount, instrument.Currency, entitlement.PayableAtUtc, false));
    }

    internal void PayDividend(InstrumentDefinition instrument, DividendPayment payment)
    {
        RequireCorporate(instrument);
        var key = (payment.Symbol, payment.ActionId);
        // A split under the same identity stores null, so a payment naming it is rejected like a
        // missing entitlement.
        if (!_actions.TryGetValue(key, out var entitlement) || entitlement is null || entitlement.Paid)
            throw new InvalidDataException(
                "Dividend payment requires one unpaid prior entitlement for this symbol.");
        if (payment.Timestamp < entitlement.PayableAt)
            throw new InvalidDataException("Dividend payment precedes its declared payable timestamp.");
        var conversion = GetConversion(instrument.Currency, entitlement.Amount != 0);
        _balances.TryGetValue(instrument.Currency, out var balance);
        _adjustments.TryGetValue(instrument.Currency, out var adjustment);
        // Payment moves the entitled amount from receivable into cash; the income was already
        // recognised at entitlement.
        var nextBalance = balance with { Amount = balance.Amount + entitlement.Amount };
        var nextAdjustment = adjustment with { Receivable = adjustment.Receivable - entitlement.Amount };
        if (conversion.Rate is { } rate)
        {
            _ = nextBalance.Amount * rate;
            _ = nextAdjustment.Receivable * rate;
        }
        _balances[instrument.Currency] = nextBalance;
        _adjustments[instrument.Currency] = nextAdjustment;
        // Marking the entitlement paid makes a second payment for the same action fail.
        _actions[key] = entitlement with { Paid = true };
    }

    private PortfolioSnapshot AttachMarketRules(PortfolioSnapshot snapshot)
    {
        decimal dividend = 0, receivable = 0, credit = 0, debit = 0, borrow = 0;
        foreach (var currency in _adjustments)
        {
            var adjustment = currency.Value;
            // A currency whose adjustments are all zero may lack a usable rate.
            var conversion = GetConversion(currency.Key, adjustment != default);
            dividend += Translate(adjustment.DividendIncome, conversion.Rate);
            receivable += Translate(adjustment.Receivable, conversion.Rate);
            credit += Translate(adjustment.CreditInterest, conversion.Rate);
            debit += Translate(adjustment.DebitInterest, conversion.Rate);
            borrow += Translate(adjustment.ShortBorrowFees, conversion.Rate);
        }
        // Receivables count toward equity until paid, because cash does not yet include them.
        var equity = snapshot.Equity + receivable;
        MarginSnapshot? margin = null;
        if (_configuration.MarketRules!.Margin is { } marginRule)
        {
            decimal initial = 0, maintenance = 0;
            foreach (var position in snapshot.Positions)
            {
                // Exposure is absolute notional in account currency; a position without a rate
                // counts as zero.
                var exposure = Math.Abs(position.NotionalExposure) * position.ConversionRate.GetValueOrDefault();
                var instrument = _configuration.GetInstrument(position.Symbol);
                // Futures use futures rates on either side; other accounting uses short rates for
                // negative quantity and long rates otherwise. Long 100 at mark 50 with LongInitial
                // 0.5 needs 2500 initial margin.
                var initialRate = instrument.Accounting == InstrumentAccounting.Futures
                    ? marginRule.FuturesInitial : position.Quantity < 0
                    ? marginRule.ShortInitial : marginRule.LongInitial;
                var maintenanceRate = instrument.Accounting == InstrumentAccounting.Futures
                    ? marginRule.FuturesMaintenance : position.Quantity < 0
                    ? marginRule.ShortMaintenance : marginRule.LongMaintenance;
                initial += exposure * initialRate;
                maintenance += exposure * maintenanceRate;
            }
            // Excesses are equity minus each requirement; the breach flag is set when equity is
            // below maintenance margin.
            margin = new(initial, maintenance, equity, equity - initial, equity - maintenance,
                equity < maintenance);
        }
        // The returned equity replaces the base figure with the receivable-inclusive one.
        return snapshot with
        {
            Equity = equity,
            MarketRules = new(1, dividend, receivable, credit, debit, borrow, margin)
        };
    }

    internal bool MarginPermitsFill(InstrumentDefinition instrument, OrderSide side, decimal quantity,
        decimal price, decimal commission)
    {
        if (_configuration.MarketRules?.Margin is null) return true;
        _positions.TryGetValue(instrument.Symbol, out var prior);
        var next = prior.Quantity + (side == OrderSide.Buy ? quantity : -quantity);
        // A fill reduces only when it shrinks an existing position without crossing zero: long 10
        // selling 4 reduces, while selling 15 flips to short 5 and does not.
        var reducing = prior.Quantity != 0 && (next == 0 || Math.Sign(next) == Math.Sign(prior.Quantity)) &&
            Math.Abs(next) < Math.Abs(prior.Quantity);
        var before = Snapshot().MarketRules!.Margin!;
        // The trial fill runs on a copy, so the real ledger changes only through a later
        // ApplyFill; exceptions from the trial fill reach the caller.
        var clone = CloneForMargin();
        clone.ApplyFill(instrument, side, quantity, price, commission);
        var after = clone.Snapshot().MarketRules!.Margin!;
        // Reducing fills are always allowed; otherwise the account must not already breach
        // maintenance and must still cover initial margin after the fill.
        var preservesProtectedState = reducing ||
            (!before.MaintenanceBreached && after.InitialExcess >= 0);
        return preservesProtectedState;
    }

    private PortfolioLedger CloneForMargin()
    {
        var clone = new PortfolioLedger(_configuration)
        {
            _clockTicks = _clockTicks,
            _hasFundingClock = _hasFundingClock
        };
        // The constructor seeds the account currency with initial cash; clearing first lets the
        // current balance be copied without a duplicate key.
        clone._balances.Clear();
        foreach (var item in _balances) clone._balances.Add(item.Key, item.Value);
        // Entries are immutable records and structs, so the copy can change without touching this
        // ledger; its sorted key caches start empty and rebuild on first use.
        foreach (var item in _positions) clone._positions.Add(item.Key, item.Value);
        foreach (var item in _marks) clone._marks.Add(item.Key, item.Value);
        foreach (var item in _rates) clone._rates.Add(item.Key, item.Value);
        foreach (var item in _adjustments) clone._adjustments.Add(item.Key, item.Value);
        foreach (var item in _actions) clone._actions.Add(item.Key, item.Value);
        return clone;
    }

    private readonly record struct CurrencyState(decimal Amount, decimal RealizedPnl, decimal Commission);
    /// <summary>
    /// A class rather than a struct, so _actions can hold null for splits.
    /// </summary>
    private sealed record DividendState(
        decimal Amount,
        string Currency,
        DateTimeOffset PayableAt,
        bool Paid);

    internal decimal PositionUnrealizedPnl(string symbol, decimal? markOverride = null)
    {
        // Flat or unknown positions report zero; markOverride prices the position at a given mark
        // instead of the stored one.
        if (!_positions.TryGetValue(symbol, out var pos) || pos.Quantity == 0) return 0m;
        return pos.Quantity * ((markOverride ?? _marks[symbol]) - pos.AverageCost) * pos.Instrument.ContractMultiplier;
    }

    /// <summary>
    /// The default value, with a null Instrument, stands for a symbol that has no entry.
    /// </summary>
    private readonly record struct PositionState(
        InstrumentDefinition Instrument,
        decimal Quantity,
        decimal AverageCost,
        decimal RealizedPnl,
        decimal Commission);

    /// <summary>
    /// Running totals per currency; the default value means nothing has been recorded.
    /// </summary>
    private readonly record struct Adjustments(
        decimal DividendIncome,
        decimal Receivable,
        decimal CreditInterest,
        decimal DebitInterest,
        decimal ShortBorrowFees);
}
