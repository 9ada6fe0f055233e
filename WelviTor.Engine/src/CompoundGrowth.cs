using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace WelviTor.Engine;

public static class CompoundGrowth
{
    /// <summary>
    /// Annualised compound growth from start to end timestamps.
    /// Returns null when the calculation is undefined (no time has passed, zero or negative start, bad timestamps).
    /// Returns -100 when finalEquity is zero (full loss, not undefined).
    /// </summary>
    public static double? Percent(decimal initialCash, decimal finalEquity,
        DateTimeOffset? first, DateTimeOffset? last)
    {
        if (initialCash <= 0m || finalEquity < 0m || first is null || last is null || last <= first)
            return null;
        if (finalEquity == 0m)
            return -100d; // full loss is a real outcome, not undefined
        double years = (last.Value - first.Value).TotalDays / 365.25d;
        // Growth is taken in log space, so 100 growing to 121 over two years gives exp(ln(1.21)/2)
        // - 1 = 10 percent a year.
        double value = (Math.Exp((Math.Log((double)finalEquity) - Math.Log((double)initialCash)) / years) - 1d) * 100d;
        // Very short spans can overflow the exponent to infinity, and that is reported as
        // undefined rather than as a number.
        return double.IsFinite(value) ? value : null;
    }
}
