/*
 * Holds a file's SHA-256 string and optional event and warm-up counts.
 */
namespace WelviTor.StrategyHost;
public sealed record PreparedFileInfo(string Sha256, long Events = 0, long WarmupEvents = 0);
