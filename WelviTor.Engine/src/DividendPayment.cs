/*
 * Defines a market event that carries a dividend action identifier, checked against a
 * 256-character text limit before it is stored.
 */
namespace WelviTor.Engine;

public sealed record DividendPayment : MarketEvent
{
    public DividendPayment(DateTimeOffset timestamp, string symbol, long sequence, string actionId) : base(timestamp, symbol, sequence)
    {
        MarketRuleValidation.Text(actionId, 256, nameof(actionId));
        ActionId = actionId;
    }

    public string ActionId { get; }
}
