/*
 * Maps local ExecutionException failures onto a fixed set of rule keys and plain-English
 * descriptions. Rule picks a key from the error code, refining Stale by message prefix and Risk by
 * the violated field or the exact message text. SafeCode and SafeRule let callers check membership
 * before using a value, and Describe looks up the text for a known rule.
 */
namespace WelviTor.Execution;

// Conservative local-only classification for contract violations that are
// not exchange messages. Rule and code vocabularies are closed.
internal static class ExecutionLocalDiagnostics {
    /// <summary>
    /// Must equal the risk error's message character for character, because Rule matches it with an
    /// exact string comparison to yield buying-power.
    /// </summary>
    private const string BuyingPowerMessage =
        "Broker buying power does not cover conservative gross order commitments " +
        "in account currency. Margin products reserve their full notional on both " +
        "sides.";
    /// <summary>
    /// Both collections use ordinal comparison, so lookups are case-sensitive: "stale" is not a
    /// safe code.
    /// </summary>
    private static readonly HashSet<string> Codes = new(StringComparer.Ordinal) {
        "State", "Stale", "Risk", "Activation", "Auth", "Expiry", "Instruments",
        "Order", "Unresolved", "Cancelled", "Disposed", "UnexpectedFailure",
        "TradingWindow" };
    private static readonly Dictionary<string, string> Rules = new(StringComparer.Ordinal) {
        ["account-freshness"] = "the broker account reconciliation is stale",
        ["market-readiness"] = "required market quotes or trading status are not ready or fresh",
        ["quantity-limit"] = "the maximum order quantity was exceeded",
        ["notional-limit"] = "the maximum order notional was exceeded",
        ["buying-power"] = "broker buying power does not cover the order commitments",
        ["command-rate"] = "the maximum commands per minute was exceeded",
        ["open-orders"] = "the maximum number of open orders was exceeded",
        ["position-limit"] = "the proposed position exposure exceeds the allowed bound",
        ["short-permission"] = "the proposed exposure requires short-selling permission",
        ["authorization"] = "current trading or licence authorization was not granted",
        ["trading-window"] = "the strategy trading window closed before dispatch",
        ["expired-order"] = "the order expired before dispatch",
        ["connection-state"] = "the execution session is not connected and armed for this action",
        ["contract-rule"] = "the order does not satisfy instrument or order requirements" };
    public static bool SafeCode(string code) => Codes.Contains(code);
    public static bool SafeRule(string rule) => Rules.ContainsKey(rule);
    /// <summary>
    /// Indexes the dictionary directly, so an unknown rule throws KeyNotFoundException; check
    /// SafeRule first.
    /// </summary>
    public static string Describe(string rule) => Rules[rule];
    /// <summary>
    /// Returns null for a null error and for codes with no mapping, such as Cancelled or
    /// UnexpectedFailure.
    /// </summary>
    public static string? Rule(ExecutionException error) => error?.Code switch {
        // Stale market readiness is not the account freshness contract.
        "Stale" => error.Message.StartsWith("Broker reconciliation is stale.", StringComparison.Ordinal)
            ? "account-freshness" : "market-readiness",
        "Activation" or "Auth" => "authorization",
        "Expiry" => "expired-order",
        "TradingWindow" => "trading-window",
        "State" => "connection-state",
        "Order" or "Instruments" => "contract-rule",
        "Risk" => error.RiskViolation?.Field switch {
            ExecutionRiskField.MaximumOpenOrders => "open-orders",
            ExecutionRiskField.MaximumAbsolutePosition => "position-limit",
            ExecutionRiskField.AllowShort => "short-permission",
            _ => error.Message switch {
            "Maximum order quantity exceeded." => "quantity-limit",
            "Maximum order notional in account currency exceeded." => "notional-limit",
            "Maximum commands per minute exceeded." => "command-rate",
            BuyingPowerMessage => "buying-power",
            _ => null } },
        _ => null };
}
