/*
 * Worker stage progress; Percent clamps to 0–100 and is null unless Total exceeds zero.
 */
namespace WelviTor.StrategyHost;

public sealed record WorkerProgress(string Stage, long Completed = 0, long? Total = null, string? Detail = null)
{
    public double? Percent => Total is > 0 ? Math.Clamp(100d * Completed / Total.Value, 0, 100) : null;
}
