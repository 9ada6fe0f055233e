/*
 * Decides whether an Unknown submit intent may be manually reviewed for non-acceptance, and
 * explains why when it may not. UnavailableReason runs its checks in a fixed order and ends with
 * CanReview, which calls IsLocalIbkrIdentity when the intent already carries a broker order id.
 */
namespace WelviTor.Execution;

using System.Globalization;

public static class ExecutionRecoveryReview
{
    /// <summary>
    /// Reviewable only when no broker order id was recorded, or when that id has the form this
    /// connection's own Interactive Brokers client key produces.
    /// </summary>
    public static bool CanReview(ExecutionIntent intent, ExecutionConnection connection)
        => intent.Kind == ExecutionCommandKind.Submit
            && intent.Status == ExecutionIntentStatus.Unknown
            && intent.Resolution is null
            && (intent.BrokerOrderId is null || IsLocalIbkrIdentity(intent, connection));

    /// <summary>
    /// Returns null when review is allowed, otherwise the first failing check's message, so
    /// StateRecovered gets its own wording ahead of the generic non-Unknown message.
    /// </summary>
    public static string? UnavailableReason(
        ExecutionIntent intent,
        ExecutionConnection? connection)
    {
        if (intent is null)
            return "Select an Unknown submission to review independently confirmed non-acceptance.";
        if (intent.Status == ExecutionIntentStatus.StateRecovered)
            return
                "Current broker state has already released this hold automatically. "
                + "The original request and its recorded status remain in the audit record.";
        if (intent.Status != ExecutionIntentStatus.Unknown)
            return "Only an Unknown submission can be reviewed for non-acceptance.";
        if (intent.Kind != ExecutionCommandKind.Submit)
            return
                $"Manual non-acceptance review is unavailable for "
                + $"{intent.Kind} requests on existing orders. Studio needs the broker's "
                + "exact request result or verified final order state; selecting Unknown "
                + "does not establish either.";
        if (!CanReview(intent, connection!))
            return
                "This submission already has a broker order identity and requires "
                + "broker-confirmed order evidence.";
        return null;
    }

    internal static bool IsLocalIbkrIdentity(
        ExecutionIntent intent,
        ExecutionConnection connection)
    {
        // Example: ClientKey "7" with identity "7:42" passes, while "8:42", "7:-1", or a zero or
        // non-numeric key fail; a null connection also yields false, and NumberStyles.None rejects
        // signs and whitespace.
        if (connection?.Provider != BrokerProvider.InteractiveBrokers
            || intent.BrokerOrderId is not { } identity
            || !int.TryParse(
                connection.ClientKey,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var client) ||
            client <= 0)
            return false;
        var parts = identity.Split(':');
        // The round-trip compare rejects non-canonical numbers: "7:042" parses to 42, but "42"
        // differs from "042".
        return parts.Length == 2
            && parts[0] == client.ToString(CultureInfo.InvariantCulture)
            && int.TryParse(
                parts[1],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var order)
            && order >= 0
            && parts[1] == order.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The broker id comparison applies only when the intent has an id; otherwise only the
    /// idempotency key can match.
    /// </summary>
    internal static bool Matches(ExecutionIntent intent, BrokerOrder order)
        => order.ClientReference == intent.IdempotencyKey
            || (intent.BrokerOrderId is not null
                && order.BrokerOrderId == intent.BrokerOrderId);
}
