/*
 * Checks the optimisation range suggested for a parameter row, using an instrument whose quantity
 * step is 5. An integer parameter gets a range around its value within its declared maximum, a
 * quantity gets values on the quantity step with fixed text winning over the default, and
 * tick-size and text parameters get no range.
 */
using WelviTor.Engine;
using WelviTor.Strategies;
using WelviTor.StrategyHost;
using WelviTor.Studio;

namespace WelviTor.Tests.Studio;

/// <summary>The optimisation range the desktop suggests for each parameter row.</summary>
public sealed class WorkflowParameterSuggestionsTests
{
    private static readonly InstrumentConfig Instrument = new("AAA", "USD", ExecutionFeedMode.Trade, 0.01m, 5m);

    [Fact]
    public void RangeSpansTheCurrentValueWithinDeclaredBoundsAndGrids()
    {
        // A default of 20 with a declared maximum of 30 gives 10 to 30 in steps of 5.
        var period = WorkflowParameterSuggestions.Range(new StrategyParameter("Period", ParameterKind.Int32, "20", Maximum: "30"), "", new Dictionary<string, string>(), Instrument);
        Assert.Equal(("10", "30", "5"), (period!.Minimum, period.Maximum, period.Step));

        // A quantity keeps to the instrument's quantity step; the fixed text wins over the default.
        var quantity = WorkflowParameterSuggestions.Range(new StrategyParameter("Quantity", ParameterKind.Decimal, "1"), "40", new Dictionary<string, string>(), Instrument);
        Assert.All(new[] { quantity!.Minimum, quantity.Maximum, quantity.Step }, value => Assert.Equal(0m, decimal.Parse(value) % 5m));

        // A TickSize parameter and a text parameter both get null instead of a range.
        Assert.Null(WorkflowParameterSuggestions.Range(new StrategyParameter("TickSize", ParameterKind.Decimal, "0.01"), "", new Dictionary<string, string>(), Instrument));
        Assert.Null(WorkflowParameterSuggestions.Range(new StrategyParameter("Mode", ParameterKind.Text, "a"), "a", new Dictionary<string, string>(), Instrument));
    }
}
