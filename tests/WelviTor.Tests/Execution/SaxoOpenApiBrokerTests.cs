/*
 * Checks the Saxo broker adapter end to end against a fake HTTP gateway that answers each method
 * and path with canned JSON. Each test connects first, because the adapter learns its client and
 * account from the gateway before it can trade. Request bodies are parsed and kept in order, so
 * the tests can check the JSON the adapter built for each order command. A POST whose Amount is
 * above 1000 is refused with a 400 and broker error details, which lets one gateway serve both the
 * accepted and the rejected path.
 */
using System.Text.Json.Nodes;
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Tests.Execution;

public sealed class SaxoOpenApiBrokerTests
{
    /// <summary>
    /// Account A1, client C1 and currency USD match the gateway's account reply, and Uic 211
    /// matches the infoprices reply, so connecting and quoting line up with the canned data.
    /// </summary>
    private static readonly ExecutionConnection Connection = new(BrokerProvider.Saxo, BrokerEnvironment.Simulation, "A1", "C1", "USD",
        [new ExecutionInstrument("AAPL", 211, "Stock", 0.01m, 1m, 1m)]);

    /// <summary>The test's stand-in for Saxo's OpenAPI gateway: one client C1 with account A1.</summary>
    private static FakeHttp Gateway(List<JsonObject> bodies) => new((request, body) =>
    {
        // The body is stored before the route is chosen, so the order guard's bodies[^1] reads the
        // request now being answered; GETs and the DELETE carry no body and are not stored.
        if (body is not null) bodies.Add(JsonNode.Parse(body)!.AsObject());
        // Dropping the simulation prefix lets the routes be written relative to the gateway root,
        // while Sent still records the full path with its query.
        var path = request.RequestUri!.AbsolutePath.Replace("/sim/openapi/", "");
        // The triple-dollar raw string in the infoprices branch keeps JSON braces literal, and
        // LastUpdated is one second old so the quote reads as current.
        return (request.Method.Method, path) switch
        {
            ("GET", "port/v1/clients/me") => (200, """{"ClientKey":"C1"}"""),
            ("GET", "port/v1/accounts") => (200, """{"Data":[{"AccountKey":"A1","ClientKey":"C1","AccountId":"9001","Currency":"USD"}]}"""),
            ("POST", "trade/v2/orders") when (decimal)bodies[^1]["Amount"]! > 1000 =>
                (400, """{"ErrorInfo":{"ErrorCode":"InsufficientCash","Message":"Not enough cash for this order"}}"""),
            ("POST" or "PATCH", "trade/v2/orders") => (200, """{"OrderId":"5001"}"""),
            ("DELETE", "trade/v2/orders/5001") => (200, """{"Orders":[{"OrderId":"5001"}]}"""),
            ("GET", "port/v1/balances") => (200, """{"Currency":"USD","CalculationReliability":"Ok","CashBalance":10000,"TotalValue":10000,"CashAvailableForTrading":10000}"""),
            ("GET", "port/v1/orders" or "port/v1/netpositions" or "ens/v1/activities") => (200, """{"Data":[]}"""),
            ("GET", "trade/v1/infoprices") => (200, $$$"""{"Uic":211,"AssetType":"Stock","LastUpdated":"{{{DateTimeOffset.UtcNow.AddSeconds(-1):O}}}","DisplayAndFormat":{"Currency":"USD"},"Quote":{"Bid":180,"Ask":180.1,"ErrorCode":"None","PriceTypeBid":"Tradable","PriceTypeAsk":"Tradable","DelayedByMinutes":0},"InstrumentPriceDetails":{"IsMarketOpen":true}}"""),
            _ => (404, "{}")
        };
    });

    [Fact]
    public async Task ConnectPlaceAmendAndCancelAnOrder()
    {
        var bodies = new List<JsonObject>();
        var http = Gateway(bodies);
        await using var broker = new SaxoOpenApiBroker(http);
        await broker.ConnectAsync(Connection, "tok-123");
        // Quote values trace to the infoprices reply: DelayedByMinutes 0 gives IsDelayed false,
        // and InstrumentPriceDetails gives IsMarketOpen true.
        var quote = Assert.Single((await broker.ReconcileAsync(["AAPL"])).Quotes);
        Assert.Equal((180m, 180.1m, false, true), (quote.Bid, quote.Ask, quote.IsDelayed, quote.IsMarketOpen));
        var order = new ExecutionOrder("AAPL", OrderSide.Buy, 10, OrderType.Limit, 180.5m);
        // Amount 10 is under the gateway's 1000 limit, so the POST gets 200 with OrderId 5001.
        var placed = await broker.ExecuteAsync(new("e1", ExecutionCommandKind.Submit, order) { IsManual = true });
        Assert.Equal((true, "5001"), (placed.Accepted, placed.BrokerOrderId));
        // bodies[0] is the submit, the first request with a body; ExternalReference carries the
        // command id e1.
        Assert.Equal(("Buy", "Limit", 180.5m, "e1"), ((string)bodies[0]["BuySell"]!, (string)bodies[0]["OrderType"]!, (decimal)bodies[0]["OrderPrice"]!, (string)bodies[0]["ExternalReference"]!));
        var amended = await broker.ExecuteAsync(new("e2", ExecutionCommandKind.Replace, order with { LimitPrice = 180.6m }, "5001"));
        Assert.True(amended.Accepted);
        // The replace is the second stored body, and it names the existing order 5001 with the new
        // price.
        Assert.Equal(("5001", 180.6m), ((string)bodies[1]["OrderId"]!, (decimal)bodies[1]["OrderPrice"]!));
        var cancelled = await broker.ExecuteAsync(new("e3", ExecutionCommandKind.Cancel, order, "5001"));
        Assert.True(cancelled.Accepted);
        // The cancel puts the order id in the path and the account key in the query string rather
        // than in a body.
        Assert.Contains(http.Sent, s => s.Method == HttpMethod.Delete && s.Path == "/sim/openapi/trade/v2/orders/5001?AccountKey=A1");
    }

    [Fact]
    public async Task RejectionCarriesItsCommandDiagnostic()
    {
        await using var broker = new SaxoOpenApiBroker(Gateway([]));
        await broker.ConnectAsync(Connection, "tok-123");
        // Amount 5000 exceeds the 1000 limit in the fake gateway, so this submit meets the 400
        // InsufficientCash reply.
        var result = await broker.ExecuteAsync(new("e1", ExecutionCommandKind.Submit, new("AAPL", OrderSide.Buy, 5000, OrderType.Limit, 180.5m)));
        // A 400 with ErrorInfo counts as a definite rejection, so Unknown stays false.
        Assert.Equal((false, false, "BrokerRejected"), (result.Accepted, result.Unknown, result.ErrorCode));
        var diagnostic = result.CommandDiagnostic!;
        Assert.Equal((ExecutionCommandFailureReason.BrokerRejected, 400, "InsufficientCash", "Not enough cash for this order"),
            (diagnostic.Reason, diagnostic.HttpStatusCode, diagnostic.BrokerErrorCode, diagnostic.BrokerRejectionReason));
        Assert.Contains("Broker code: InsufficientCash", diagnostic.Description);
    }
}
