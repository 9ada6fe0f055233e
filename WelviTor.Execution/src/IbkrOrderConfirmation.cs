/*
 * Holds a reply's client reference and id, plus its messages and message ids.
 */
namespace WelviTor.Execution;

public sealed record IbkrOrderConfirmation(
    string? ClientReference,
    string? ReplyId,
    string[] Messages,
    string[] MessageIds);
