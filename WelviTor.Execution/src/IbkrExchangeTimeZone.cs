/*
 * Turns a time zone name reported by IBKR into a TimeZoneInfo, or throws an ExecutionException
 * when it cannot. The name is trimmed and mapped through a case-insensitive alias table to an IANA
 * id. That id is looked up directly and, failing that, through its Windows equivalent. Lookup
 * exceptions of the listed kinds are swallowed, so every failure ends in the same error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviTor.Execution;

internal static class IbkrExchangeTimeZone
{
    /// <summary>
    /// Keys match case-insensitively and map legacy or abbreviated names to IANA ids, so "cet" and
    /// "MET" both become Europe/Berlin.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Aliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["MET"] = "Europe/Berlin",
            ["CET"] = "Europe/Berlin",
            ["Japan"] = "Asia/Tokyo",
            ["JST"] = "Asia/Tokyo",
            ["US/Eastern"] = "America/New_York",
            ["EST"] = "America/New_York",
            ["US/Central"] = "America/Chicago",
            ["CST"] = "America/Chicago",
            ["US/Pacific"] = "America/Los_Angeles",
            ["GB-Eire"] = "Europe/London",
            ["GB"] = "Europe/London",
            ["Australia/NSW"] = "Australia/Sydney",
            ["Hongkong"] = "Asia/Hong_Kong",
            ["Israel"] = "Asia/Jerusalem",
            ["Asia/Calcutta"] = "Asia/Kolkata",
            ["GMT"] = "UTC",
            ["Etc/GMT"] = "UTC",
            ["Etc/UTC"] = "UTC"
        };

    public static TimeZoneInfo Resolve(string? value)
    {
        string trimmed = value?.Trim() ?? "";
        // Empty, over-long or control-character input skips lookup entirely and goes straight to
        // the error.
        if (trimmed.Length > 0 &&
            trimmed.Length <= 128 &&
            !trimmed.Any(char.IsControl))
        {
            string canonical = Aliases.GetValueOrDefault(trimmed) ?? trimmed;
            try
            {
                if (TimeZoneInfo.TryFindSystemTimeZoneById(canonical, out TimeZoneInfo? zone))
                {
                    return zone;
                }
                // Second attempt: converts the IANA id to a Windows id and looks that one up
                // instead.
                if (TimeZoneInfo.TryConvertIanaIdToWindowsId(canonical, out string? windowsId) &&
                    TimeZoneInfo.TryFindSystemTimeZoneById(windowsId, out zone))
                {
                    return zone;
                }
            }
            catch (Exception exception) when (
                exception is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
            {
            }
        }
        // The rejected name is echoed in the message only when it passed the same length and
        // control-character checks; otherwise it is left out.
        string display = trimmed.Length > 0 &&
                         trimmed.Length <= 128 &&
                         !trimmed.Any(char.IsControl)
            ? $" '{trimmed}'"
            : "";
        throw new ExecutionException(
            "InstrumentTimeZone",
            $"IBKR returned an unsupported exchange time zone{display}. Resolve the contract again after updating Studio and the gateway. If this persists, report the contract and time zone shown here.");
    }
}
