/*
 * Seeds and validates a manual order ticket. InitialSide infers Buy or Sell from where the click
 * falls relative to a fresh quote. InitialVolume picks a default size per asset type, rounded up
 * to the quantity step. InitialLimit snaps the clicked price to the tick that applies at that
 * price. Create rejects invalid final choices before building an ExecutionOrder. LimitStep is
 * shared by InitialLimit and Create, so both agree on the price increment.
 */
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Desktop;

internal sealed record ExecutionManualOrderContext(
    ExecutionSession Session,
    string ConnectionIdentity,
    string Symbol);

internal sealed record ExecutionManualOrderReview(
    ExecutionManualOrderContext Context,
    ExecutionOrder Order,
    string RequestReference);

internal static class ExecutionManualOrderRules
{
    internal static OrderSide InitialSide(
        decimal clickedPrice,
        string symbol,
        LiveMarketSnapshot feed,
        DateTimeOffset now,
        int? maximumAgeMilliseconds)
    {
        // Exactly one quote must match the symbol, and it must pass the freshness check. A
        // missing, duplicate or stale quote, or a non-positive click, defaults to Buy.
        LiveMarketQuote[] matching = [.. feed.Quotes.Where(quote => quote.Source.Symbol == symbol)];
        if (clickedPrice <= 0
            || matching.Length != 1
            || !ExecutionQuoteFreshnessPresentation.Assess(
                feed, matching[0], now, maximumAgeMilliseconds).IsUsable)
        {
            return OrderSide.Buy;
        }
        // A click below the bid gives Buy and a click above the ask gives Sell; a click inside the
        // spread gives Buy. For example, with bid 1.1000 and ask 1.1002, a click at 1.1010 gives
        // Sell.
        if (clickedPrice < matching[0].Bid)
        {
            return OrderSide.Buy;
        }
        if (clickedPrice > matching[0].Ask)
        {
            return OrderSide.Sell;
        }

        return OrderSide.Buy;
    }

    internal static decimal InitialVolume(ExecutionInstrument instrument)
    {
        // MinimumQuantity is nullable, and `is <= 0` is false for null, so a missing minimum is
        // allowed while a non-positive one is rejected.
        if (instrument.QuantityStep <= 0 || instrument.MinimumQuantity is <= 0)
        {
            throw new ArgumentException("The broker quantity rules are unavailable.");
        }

        decimal fallback = instrument.AssetType switch
        {
            "FxSpot" => 1_000m,
            "Stock" => 100m,
            "ContractFutures" => 1m,
            _ => instrument.MinimumQuantity ?? instrument.QuantityStep
        };
        decimal minimum = instrument.MinimumQuantity ?? instrument.QuantityStep;
        decimal initial = Math.Max(fallback, minimum);
        // Rounds up to a whole number of steps. For example, with fallback 100, minimum 150 and
        // step 40, the maximum is 150; 150/40 is 3.75, which rounds up to 4, giving 160.
        return Math.Ceiling(initial / instrument.QuantityStep) * instrument.QuantityStep;
    }

    internal static decimal LimitStep(ExecutionInstrument instrument, decimal price)
    {
        // Precedence is a dedicated limit tick, then the first band that contains the price, then
        // the general tick. Null bands or no matching band fall through.
        return instrument.LimitPriceTickSize
            ?? instrument.PriceTickBands
                ?.FirstOrDefault(band => band.Contains(price))?.TickSize
            ?? instrument.PriceTickSize;
    }

    internal static decimal InitialLimit(ExecutionInstrument instrument, decimal clickedPrice)
    {
        if (clickedPrice <= 0)
        {
            throw new ArgumentException("Choose a positive price.");
        }

        decimal candidate = clickedPrice;
        // Snapping can move the price into a band with a different tick, so the loop re-snaps
        // until the candidate is a multiple of its own band's tick. A click below half a tick
        // rounds to zero, stays zero on every attempt and ends in the exception.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            decimal step = LimitStep(instrument, candidate);
            if (step <= 0)
            {
                throw new ArgumentException("The broker price increment is unavailable.");
            }

            candidate = decimal.Round(candidate / step, 0, MidpointRounding.AwayFromZero) * step;
            if (candidate <= 0)
            {
                continue;
            }
            decimal candidateStep = LimitStep(instrument, candidate);
            if (candidateStep > 0 && candidate % candidateStep == 0)
            {
                return candidate;
            }
        }

        throw new ArgumentException(
            "The selected price cannot be matched to a broker price increment. Enter a valid limit price.");
    }

    internal static ExecutionOrder Create(
        ExecutionInstrument instrument,
        OrderSide side,
        OrderType type,
        decimal volume,
        decimal? limit)
    {
        // Enum.IsDefined rejects numeric side values that are out of range, since the enum itself
        // does not prevent them.
        if (!Enum.IsDefined(side)
            || type is not OrderType.Market and not OrderType.Limit)
        {
            throw new ArgumentException("Choose Buy or Sell and a Limit or Market order.");
        }
        if (volume <= 0)
        {
            throw new ArgumentException(
                "Enter a positive volume. The broker validates minimum quantity and lot size.");
        }

        // `limit is not > 0` is also true for null, so a Limit order without a price is rejected
        // here.
        if (type == OrderType.Limit
            && (limit is not > 0
                || LimitStep(instrument, limit.Value) <= 0
                || limit.Value % LimitStep(instrument, limit.Value) != 0))
        {
            throw new ArgumentException("Enter a positive limit price matching the broker price increment.");
        }
        if (type == OrderType.Market && limit is not null)
        {
            throw new ArgumentException("A Market order does not have a limit price.");
        }

        return new ExecutionOrder(
            instrument.Symbol,
            side,
            volume,
            type,
            limit);
    }
}
