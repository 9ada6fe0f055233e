namespace WelviTor.Execution;

using System.Text.Json.Serialization;

/// <summary>
/// Broker-neutral snapshot of broker-held account facts an OMS must see before
/// it allows or rejects strategy entry requests.
/// </summary>
public sealed record BrokerAccount(
    string AccountKey,
    string Currency,
    decimal Cash,
    decimal Equity,
    decimal? BuyingPower,
    decimal? RealizedPnl = null,
    decimal? Commission = null,
    decimal? UnrealizedPnl = null)
{
    /// <summary>
    /// One backing flag serves both CashIsKnown and CashIsUnknown, so the two can never disagree;
    /// its default of false means an account is treated as having known cash unless told otherwise.
    /// </summary>
    private readonly bool cashIsUnknown;

    /// <summary>Inverse of <see cref="CashIsUnknown"/>.</summary>
    [JsonIgnore]
    public bool CashIsKnown
    {
        // Only CashIsUnknown is serialized; this inverse view is ignored by JSON so the flag is
        // written once.
        get => !cashIsUnknown;
        init => cashIsUnknown = !value;
    }

    /// <summary>
    /// True when the broker cannot report cash for this account.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CashIsUnknown
    {
        // Written only when true, so known cash adds no field.
        get => cashIsUnknown;
        init => cashIsUnknown = value;
    }

    /// <summary>Settled cash, when the broker separately reports it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? SettledFunds { get; init; }

    /// <summary>Unsettled proceeds. Unsettled funds are not free-to-trade cash.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? UnsettledFunds { get; init; }
}
