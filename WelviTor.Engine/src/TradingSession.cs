/*
 * Immutable record of one symbol's trading session with its open and close instants.
 */
namespace WelviTor.Engine;

public sealed record TradingSession(
    string Symbol,
    string SessionId,
    DateTimeOffset OpenUtc,
    DateTimeOffset CloseUtc);
