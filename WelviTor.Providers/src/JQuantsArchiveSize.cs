namespace WelviTor.Providers;

using System.Numerics;
using System.Text.Json;

/// <summary>
/// Verifies a listed archive's byte size against its response Content-Length
/// and the bytes actually streamed. When both sizes are present they must agree
/// exactly so a materially larger HTTP body cannot bypass storage admission.
/// A missing Content-Length is permitted; the streamed bytes remain bounded.
/// </summary>
public static class JQuantsArchiveSize
{
    /// <summary>Reads one listed archive entry's byte size from the provider catalog.</summary>
    public static long? ReadListed(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object)
        {
            throw JQuantsProtocol.Error("Response", "A trade archive listing entry is not an object. Retry with a fresh provider listing.");
        }
        // A missing or null Size returns null, leaving Reconcile to fall back to the
        // Content-Length.
        if (!entry.TryGetProperty("Size", out var sizeElement) ||
            sizeElement.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Some JSON writers encode large byte counts in exact scientific
        // notation, e.g. 196E+5 = 19,600,000. Accept only finite positive
        // numbers with a nonnegative integer mathematical value; no rounding,
        // truncation, sign, fraction or precision loss. Exponent syntax and
        // every provider/body byte remain separately bounded.
        long size;
        if (sizeElement.ValueKind != JsonValueKind.Number ||
            !TryIntegerNumber(sizeElement.GetRawText(), out size))
        {
            // A provider may expose the exact byte count as a JSON string.
            // Still require a canonical positive 64-bit ASCII decimal; never
            // trim, infer units or infer from a rounded double.
            if (sizeElement.ValueKind == JsonValueKind.String &&
                sizeElement.GetString() is { } textSize &&
                textSize.Length is > 0 and <= 19 &&
                textSize.All(c => c is >= '0' and <= '9') &&
                long.TryParse(
                    textSize,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out size) &&
                size > 0)
            {
                // 64-bit-expressible provider metadata; body still capped below.
            }
            else
            {
                throw JQuantsProtocol.Error("Response", "The provider listing contains an invalid Size value. Retry with a fresh listing; this is a metadata error, not a subscription-plan error.");
            }
        }
        // Admitted with a prior total of zero, so a single oversized or non-positive listing fails
        // here before any download starts.
        JQuantsArchiveBudget.AdmitFile(size, 0);
        return size;
    }

    /// <summary>
    /// Parses only exact JSON number syntax (with optional exponent) and accepts
    /// a value only when the mathematical number is at least one and an integer.
    /// </summary>
    /// <remarks>Fractional or zero provider values are proof errors, not byte counts.</remarks>
    private static bool TryIntegerNumber(string raw, out long bytes)
    {
        bytes = 0;
        // Length is capped at 64 so the later BigInteger work stays small; a leading minus is
        // refused outright.
        if (raw.Length > 64 || raw.StartsWith('-'))
        {
            return false;
        }
        var parts = raw.Split(['e', 'E']);
        int exponent = 0;
        // More than one exponent marker, an unparsable exponent or one beyond ±64 is rejected,
        // which bounds the power of ten computed below.
        if (parts.Length > 2 || (parts.Length == 2 &&
            (!int.TryParse(parts[1], System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out exponent) ||
             Math.Abs((long)exponent) > 64)))
        {
            return false;
        }
        var decimalForm = parts[0];
        var point = decimalForm.IndexOf('.', StringComparison.Ordinal);
        var fractionDigits = point < 0 ? 0 : decimalForm.Length - point - 1;
        // Fraction digits shift the scale down. For 1.96E+7 the digits 196 get scale 7 - 2 = 5,
        // giving 19,600,000.
        var scale = exponent - fractionDigits;
        if (!BigInteger.TryParse(decimalForm.Replace(".", "", StringComparison.Ordinal),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }
        if (scale >= 0)
        {
            value *= BigInteger.Pow(10, scale);
        }
        else
        {
            // A nonzero remainder means the number has a fractional part, such as 1.5E0, so it is
            // refused rather than truncated.
            value = BigInteger.DivRem(value, BigInteger.Pow(10, -scale), out var remainder);
            if (remainder != BigInteger.Zero)
            {
                return false;
            }
        }
        if (value <= 0 || value > long.MaxValue)
        {
            return false;
        }
        bytes = (long)value;
        return true;
    }

    /// <summary>
    /// Resolves and admits one archive's byte size. When both the listed and body
    /// Content-Length sizes are present they must agree exactly, because only
    /// the body is streamed: a larger body under a benign listing could bypass
    /// archive-size, storage and throughput checks.
    /// </summary>
    /// <param name="listed">The listing Size, when present.</param>
    /// <returns>The listed size, else the body Content-Length.</returns>
    public static long? Reconcile(
        long? listed, long? contentLength, long reservedBytes)
    {
        if (listed is { } proof)
        {
            // Both sizes are admitted against the reserved total before comparison, so each one
            // must fit the per-file and per-request limits on its own.
            JQuantsArchiveBudget.AdmitFile(proof, reservedBytes);
        }
        if (contentLength is { } declared)
        {
            JQuantsArchiveBudget.AdmitFile(declared, reservedBytes);
        }
        if (listed is { } p && contentLength is { } d && p != d)
        {
            throw JQuantsProtocol.Error("Response", "The archive Content-Length disagrees with its listed Size. Retry with a fresh listing; no partial dataset was published.");
        }
        // The listed size is preferred; null is returned only when neither size is known.
        return listed ?? contentLength;
    }

    /// <summary>
    /// Counts body bytes read so far, enforcing the 32-GiB per-archive limit at
    /// every chunk so a provider cannot transmit or store more than the
    /// request was sized for. Compared only with the already-admitted size.
    /// </summary>
    public static long CountBytes(long current, int read, long reservedBytes, long? expected)
    {
        // The per-file cap is checked before the add, so the running total never overflows.
        if (current < 0 || read < 0 ||
            current > JQuantsProtocol.MaximumArchiveBytes - read)
        {
            throw JQuantsProtocol.Error("Limit", "A trade archive exceeds the local 32-GiB compressed-file limit. This is not an entitlement error.");
        }
        var total = current + read;
        // Bytes from other archives plus this body must stay within the 48-GiB request total.
        if (reservedBytes < 0 ||
            reservedBytes > JQuantsProtocol.MaximumCompressedBytes - total)
        {
            throw JQuantsProtocol.Error("Limit", "Trade archives exceed the local 48-GiB compressed-request limit. Choose fewer provider archive periods.");
        }
        // Checked for every body chunk, not only after the response is complete.
        if (expected is { } promisedSize && total > promisedSize)
        {
            throw JQuantsProtocol.Error("Limit", "The archive exceeded its declared byte size. Retry with a fresh provider listing.");
        }
        return total;
    }

    /// <summary>
    /// Conservative disk space still needed while an archive body is streamed:
    /// captured bytes count twice, the rest of the current file and the future
    /// listed files three times, plus the expanded raw reservation and the usual reserve.
    /// </summary>
    public static long StreamingSpaceBytes(
        long priorCaptured, long current, long? expected, long futureListed)
    {
        // A zero-byte read re-validates current and the combined reserve without advancing the
        // count.
        CountBytes(current, 0, checked(priorCaptured + futureListed), expected);
        if (expected is { } size)
        {
            Reconcile(size, null, checked(priorCaptured + futureListed));
        }
        // With no expected size, 67,108,864 bytes (64 MiB) stands in for the rest of the current
        // file.
        var currentFile = expected is { } knownSize ? knownSize - current : 67108864;
        // Example: 1 GiB already captured, 0 current, 2 GiB expected and nothing future gives 3 ×
        // 2,147,483,648 + 480,000,000 + 268,435,456 = 7,190,886,400 bytes.
        return checked(
            2L * (priorCaptured + current) +
            3L * (currentFile + futureListed) +
            // Include the one pre-transcode expanded raw copy.
            480_000_000L +
            JQuantsArchiveBudget.DiskReserveBytes);
    }
}
