/*
 * Turns the optimizer's text inputs into exact candidate value lists for one strategy parameter.
 * Range parses Min, Max and Step, then expands them into evenly spaced values using integer
 * arithmetic on decimal coefficients, so no binary rounding creeps in. Every list, expanded or
 * typed by the user, goes through Validate, which returns the values as ParameterSpace holds them.
 * Parts and Text convert decimals to and from an integer coefficient with a power-of-ten scale.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelviTor.Execution;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.StrategyHost;

namespace WelviTor.Desktop;

/// <summary>Converts optimizer text to exact validated values. Text is never an authority for ranges.</summary>
public static class OptimizationParameterValues
{
    public static string[] Range(StrategyParameter definition, string minimum, string maximum, string step)
    {
        if (definition.Kind is not (ParameterKind.Int32 or ParameterKind.Decimal)) throw new ArgumentException("Only numeric parameters have a range.");
        decimal min = Number(minimum, definition.Kind), max = Number(maximum, definition.Kind), increment = Number(step, definition.Kind);
        if (increment <= 0) throw new ArgumentException($"{definition.Name}: Step must be greater than zero.");
        if (max < min) throw new ArgumentException($"{definition.Name}: Max must be at least Min.");
        // Built and discarded with Max as the base value and the definition's Step cleared. Only
        // the exception, if any, matters.
        _ = new ParameterSpace([definition with { Step = null }], new Dictionary<string, string>(StringComparer.Ordinal) { [definition.Name] = max.ToString(CultureInfo.InvariantCulture) }, Array.Empty<ParameterDomain>());
        (BigInteger a, int sa) = Parts(min); (BigInteger b, int sb) = Parts(max); (BigInteger c, int sc) = Parts(increment);
        // Brings all three numbers to a common scale. For Min 1.5, Max 2 and Step 0.25, the scale
        // is 2, giving a=150, b=200 and c=25.
        int scale = Math.Max(Math.Max(sa, sb), sc); a *= BigInteger.Pow(10, scale - sa); b *= BigInteger.Pow(10, scale - sb); c *= BigInteger.Pow(10, scale - sc);
        // Integer division truncates, so the last value never exceeds Max: 50/25+1 gives 3 values
        // (1.5, 1.75, 2), while Step 0.3 would give 1.5 and 1.8.
        BigInteger count = (b - a) / c + 1; if (count > 10_000) throw new ArgumentException($"{definition.Name}: A range may contain at most 10,000 values. Increase Step or reduce Min / Max.");
        string[] values = new string[(int)count];
        for (int i = 0; i < values.Length; i++) values[i] = Text(a + i * c, scale);
        return Validate(definition, values);
    }

    public static string[] Validate(StrategyParameter definition, string[] values)
    {
        ParameterSpace space = new([definition], new Dictionary<string, string>(), [new ParameterDomain(definition.Name, values)]);
        return space.Domains[0].Values;
    }

    /// <summary>
    /// After trimming, Int32 text allows only an optional leading sign and digits. Decimal text is
    /// normalized through a probe space and then parsed back from its stored form.
    /// </summary>
    private static decimal Number(string text, ParameterKind kind)
    {
        text = text.Trim();
        if (kind == ParameterKind.Int32)
        {
            if (int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n)) return n;
            throw new ArgumentException("Enter a whole number within the Int32 range.");
        }
        // Reuse strict decimal rules by validating as a one-item exact decimal parameter.
        ParameterSpace probe = new([new("Value", ParameterKind.Decimal, "0", null, null, null)], new Dictionary<string, string>(StringComparer.Ordinal) { ["Value"] = text }, Array.Empty<ParameterDomain>());
        return decimal.Parse(probe.BaseParameters["Value"], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The decimal's bit layout holds a 96-bit magnitude in the first three ints, with the sign in
    /// bit 31 and the scale in bits 16–23 of the fourth.
    /// </summary>
    private static (BigInteger Coefficient, int Scale) Parts(decimal value)
    {
        int[] bits = decimal.GetBits(value);
        BigInteger magnitude = (uint)bits[0] | ((BigInteger)(uint)bits[1] << 32) | ((BigInteger)(uint)bits[2] << 64);
        return ((bits[3] & int.MinValue) == 0 ? magnitude : -magnitude, (bits[3] >> 16) & 0xff);
    }

    private static string Text(BigInteger coefficient, int scale)
    {
        // Padding to scale+1 digits keeps a leading zero, so coefficient 5 at scale 2 becomes
        // "005" and then "0.05". Trailing zeros and a bare point are trimmed, turning "2.00" into
        // "2".
        string digits = BigInteger.Abs(coefficient).ToString(CultureInfo.InvariantCulture).PadLeft(scale + 1, '0');
        if (scale > 0) digits = digits.Insert(digits.Length - scale, ".").TrimEnd('0').TrimEnd('.');
        return (coefficient.Sign < 0 ? "-" : "") + digits;
    }
}
