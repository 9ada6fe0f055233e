/*
 * Accepts a reported account currency only when it is three uppercase ASCII letters other than
 * BASE, and turns any other value into an ExecutionException.
 */
namespace WelviTor.Execution;

// Validates the account evidence supplied by the gateway.
internal static class AccountCurrencyEvidence {
    internal static bool IsCurrency(string? value) =>
        value is { Length: 3 } && value.All(c => c is >= 'A' and <= 'Z') &&
        value != "BASE";

    /// <summary>
    /// A valid value is returned unchanged; null or invalid input throws.
    /// </summary>
    internal static string Require(string? value) =>
        IsCurrency(value) ? value! : throw new ExecutionException(
            "IbkrAccountCurrency",
            "IBKR did not report an unambiguous base currency for the selected account. " +
            "Check the gateway account and reconnect.");
}
