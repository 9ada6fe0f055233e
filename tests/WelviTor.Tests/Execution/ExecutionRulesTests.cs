/*
 * Checks two execution rules that need no trading. The first is the price grid that
 * LightspeedStockPriceRules resolves for a USD stock, enforced when ExecutionProtocol builds an
 * order. The second is the single-owner lock on an execution journal directory.
 */
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Tests.Execution;

public sealed class ExecutionRulesTests
{
    [Theory]
    [InlineData(0.5123, true)]
    [InlineData(1.00, true)]
    [InlineData(1.0001, false)]
    [InlineData(12.345, false)]
    public void LightspeedSubDollarBandEndsBelowOneDollar(double price, bool valid)
    {
        // Per the rows, four decimals are accepted up to 1.00, while 1.0001 and 12.345 are
        // refused; any exception counts as a refusal.
        var stock = LightspeedStockPriceRules.Resolve(new ExecutionInstrument("MSFT", 0, "Stock", 0.01m, 1m, 1m) { Currency = "USD" });
        var connection = new ExecutionConnection(BrokerProvider.Lightspeed, BrokerEnvironment.Simulation, "LS1", "LSCO", "USD", [stock]);
        var order = new ExecutionOrder("MSFT", OrderSide.Buy, 1, OrderType.Limit, (decimal)price);
        var error = Record.Exception(() => ExecutionProtocol.Order(order, connection));
        Assert.Equal(valid, error is null);
    }

    [Fact]
    public void SecondSessionOnTheSameJournalIsRefused()
    {
        var root = Directory.CreateTempSubdirectory("execution-").FullName;
        try
        {
            var broker = new IbkrGateway(new TestClock(DateTimeOffset.UtcNow)).Broker();
            using var first = new ExecutionJournalHolder(new ExecutionSession(root, broker));
            Assert.Throws<ExecutionJournalInUseException>(() => new ExecutionSession(root, broker));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Lets a using statement hold the session and release the journal by blocking on DisposeAsync.
    /// </summary>
    private sealed class ExecutionJournalHolder(ExecutionSession session) : IDisposable
    {
        public void Dispose() => session.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
