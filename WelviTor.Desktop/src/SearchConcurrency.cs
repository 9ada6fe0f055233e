using System.Globalization;

namespace WelviTor.Desktop;

/// <summary>Parallel candidate runs: a number from 1 to 64, or Auto (blank) for one less than the processor count.</summary>
public static class SearchConcurrency
{
    public const int Maximum = 64;

    public static int Automatic => Math.Clamp(Environment.ProcessorCount - 1, 1, Maximum);

    public static bool IsAutomatic(string? text) =>
        string.IsNullOrWhiteSpace(text) || text.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase);

    public static int Resolve(string? text)
    {
        if (IsAutomatic(text)) return Automatic;
        if (int.TryParse(text!.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value is >= 1 and <= Maximum)
            return value;
        throw new FormatException($"MaximumConcurrency: enter Auto or a whole number from 1 to {Maximum}.");
    }
}
