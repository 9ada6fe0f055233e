/*
 * Immutable, versioned calendar pairing a coverage start and end with its trading sessions.
 */
namespace WelviTor.Engine;

public sealed record SessionCalendar(
    int SchemaVersion,
    string CalendarId,
    DateTimeOffset CoverageStartUtc,
    DateTimeOffset CoverageEndUtc,
    IReadOnlyList<TradingSession> Sessions);
