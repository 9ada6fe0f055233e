/*
 * Tests IbkrSocketBroker against FakeSocketApi, which answers each call with callbacks raised
 * through its Message event. Objects are plain dictionaries, and the broker builds and reads them
 * only through Create, Get, Copy and Set, so the fake decides their shape. Callbacks fire
 * synchronously inside Call, before it returns, so the broker must have its handlers and request
 * state ready before it calls. Connected supplies a connected broker for both tests.
 */
using WelviTor.Engine;
using WelviTor.Execution;

namespace WelviTor.Tests.Execution;

public sealed class IbkrSocketBrokerTests
{
    /// <summary>
    /// The test's stand-in for TWS/IB Gateway behind the socket API: objects are dictionaries and
    /// each request answers with the callbacks the gateway would send.
    /// </summary>
    private sealed class FakeSocketApi : IIbkrSocketApi
    {
        /// <summary>
        /// Raised with a callback name and its arguments; every answer goes through it.
        /// </summary>
        public event Action<string, object?[]>? Message;
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Holds every call in order with its arguments, so tests can check what was sent.
        /// </summary>
        public readonly List<(string Method, object?[] Args)> Calls = [];
        /// <summary>
        /// When set, placeOrder answers with an error callback carrying code 201 instead of order
        /// callbacks.
        /// </summary>
        public string? RejectWith;

        /// <summary>
        /// Connecting announces 7 as the next valid order id and DU1 as the only managed account,
        /// before the task completes.
        /// </summary>
        public Task ConnectAsync(IbkrSocketOptions options, CancellationToken token)
        {
            IsConnected = true;
            Message?.Invoke("nextValidId", [7]);
            Message?.Invoke("managedAccounts", ["DU1"]);
            return Task.CompletedTask;
        }
        /// <summary>
        /// The type name is ignored; the object is a dictionary of the given fields.
        /// </summary>
        public object Create(string type, params (string Name, object? Value)[] fields) => fields.ToDictionary(f => f.Name, f => f.Value);
        public object? Get(object value, string name) => ((Dictionary<string, object?>)value).GetValueOrDefault(name);
        /// <summary>
        /// The copy is shallow, so nested objects are shared.
        /// </summary>
        public object Copy(object value) => new Dictionary<string, object?>((Dictionary<string, object?>)value);
        public void Set(object value, string name, object? field) => ((Dictionary<string, object?>)value)[name] = field;
        public void Disconnect() => IsConnected = false;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public void Call(string method, params object?[] args)
        {
            Calls.Add((method, args));
            switch (method)
            {
                // Answers the request id in args[0] with one AAPL detail and then an end marker.
                case "reqContractDetails":
                    var detail = Create("ContractDetails", ("Contract", Create("Contract", ("ConId", 265598), ("SecType", "STK"), ("Symbol", "AAPL"), ("Currency", "USD"), ("Exchange", "SMART"))),
                        ("MinTick", 0.01), ("SizeIncrement", 1m), ("MinSize", 1m), ("TimeZoneId", "US/Eastern"), ("LongName", "APPLE INC"));
                    Message?.Invoke("contractDetails", [args[0], detail]);
                    Message?.Invoke("contractDetailsEnd", [args[0]]);
                    break;
                // Only a call with true answers; any other reqAccountUpdates call is just
                // recorded.
                case "reqAccountUpdates" when args[0] is true:
                    foreach (var (key, value, currency) in new[] { ("Currency", "USD", "BASE"), ("NetLiquidation", "100000", "USD"), ("TotalCashBalance", "100000", "USD") })
                        Message?.Invoke("updateAccountValue", [key, value, currency, "DU1"]);
                    Message?.Invoke("accountDownloadEnd", ["DU1"]);
                    break;
                case "placeOrder":
                    // Sets ClientId 3 on the broker's own ticket, so the dictionary the test reads
                    // later has changed too.
                    var order = (Dictionary<string, object?>)args[2]!; order["ClientId"] = 3;
                    // The error names the request id from args[0] and carries code 201 with the
                    // reason text.
                    if (RejectWith is { } reason) { Message?.Invoke("error", [args[0], 0L, 201, reason, ""]); break; }
                    Message?.Invoke("openOrder", [args[0], args[1], order, Create("OrderState", ("Status", "Submitted"))]);
                    Message?.Invoke("orderStatus", [args[0], "Submitted", 0m, args[1], 0, 0, 0, 0, 3]);
                    break;
                case "cancelOrder":
                    // The cancel is confirmed by a status callback for the same id.
                    Message?.Invoke("orderStatus", [args[0], "Cancelled", 0m, 0, 0, 0, 0, 0, 3]);
                    break;
            }
        }
    }

    private static async Task<(IbkrSocketBroker Broker, FakeSocketApi Api)> Connected()
    {
        var api = new FakeSocketApi();
        // The options name simulation and account DU1, matching the account the fake reports.
        var broker = new IbkrSocketBroker(new IbkrSocketOptions("127.0.0.1", 4002, 3, BrokerEnvironment.Simulation, "DU1"), api);
        // Uses id 265598, the same id the fake's contract details return.
        var aapl = new ExecutionInstrument("AAPL", 265598, "Stock", 0.01m, 1m, 1m, "America/New_York") { Currency = "USD" };
        await broker.ConnectAsync(new(BrokerProvider.InteractiveBrokers, BrokerEnvironment.Simulation, "DU1", "DU1", "USD", [aapl]), "");
        return (broker, api);
    }

    [Fact]
    public async Task PlaceAndCancelThroughTheSocketApi()
    {
        var (broker, api) = await Connected();
        var order = new ExecutionOrder("AAPL", OrderSide.Buy, 5, OrderType.Limit, 150.25m);
        var placed = await broker.ExecuteAsync(new("s1", ExecutionCommandKind.Submit, order));
        Assert.True(placed.Accepted);
        // The broker id joins client id 3 and order id 7 from nextValidId.
        Assert.Equal("3:7", placed.BrokerOrderId);
        var ticket = (Dictionary<string, object?>)api.Calls.Single(c => c.Method == "placeOrder").Args[2]!;
        // The command key s1 is carried on the ticket as OrderRef.
        Assert.Equal(("BUY", "LMT", 150.25m, "s1"), ((string)ticket["Action"]!, (string)ticket["OrderType"]!, (decimal)ticket["LmtPrice"]!, (string)ticket["OrderRef"]!));
        var cancelled = await broker.ExecuteAsync(new("s2", ExecutionCommandKind.Cancel, order, placed.BrokerOrderId));
        Assert.True(cancelled.Accepted);
        // Cancelling sends the bare order id 7, not the combined broker id.
        Assert.Equal(7, api.Calls.Single(c => c.Method == "cancelOrder").Args[0]);
    }

    [Fact]
    public async Task GatewayErrorForTheOrderIsARejectionWithItsCode()
    {
        var (broker, api) = await Connected();
        api.RejectWith = "Order rejected - reason: insufficient margin";
        var result = await broker.ExecuteAsync(new("s1", ExecutionCommandKind.Submit, new("AAPL", OrderSide.Buy, 5)));
        Assert.False(result.Accepted);
        Assert.False(result.Unknown);
        // The gateway's error code is kept on the diagnostic, and an error for the order counts as
        // definite, so Unknown is false.
        Assert.Equal(201, result.CommandDiagnostic!.BrokerApiErrorCode);
    }
}
