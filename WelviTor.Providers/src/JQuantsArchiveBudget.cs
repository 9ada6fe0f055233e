namespace WelviTor.Providers;

using System.Linq;

/// <summary>
/// Accounts compressed trade-archive bytes, decompressed CSV bytes, selected
/// rows and the free disk space needed to capture and publish them. No more
/// than 5,000,000 selected rows are accepted; this bounds the selected output
/// and must not be mistaken for a physical whole-archive size limit.
/// </summary>
public static class JQuantsArchiveBudget
{
    /// <summary>
    /// Kept back on top of every computed requirement so a capture never fills the volume
    /// completely; 256 MiB equals 268,435,456 bytes.
    /// </summary>
    public const long DiskReserveBytes = 256L * 1024 * 1024;

    /// <summary>Counts an additional selected row with an overflow-proof bound.</summary>
    public static long CountSelectedRow(long previous)
    {
        // A negative count or one already at the cap is rejected before incrementing, so the
        // returned value never exceeds MaximumRows and never overflows.
        if (previous is < 0 or >= JQuantsHistoryProtocol.MaximumSelectedRows)
        {
            throw JQuantsProtocol.Error("Limit", "More than five million selected trade rows; narrow the selected dates. The physical all-issue archive may remain the same size.");
        }
        return previous + 1;
    }

    /// <summary>Requires disk space for raw bytes, decoded bytes and all capture/catalog copies.</summary>
    public static void CheckAvailableBytes(long available, long required)
    {
        if (available < 0 || required < 0 || available < required)
        {
            throw JQuantsProtocol.Error("Storage", "Insufficient free disk space for the complete J-Quants capture and catalog copies. Free space on the workspace volume and retry.");
        }
    }

    /// <summary>Counts decompressed bytes in one provider file against its explicit limit.</summary>
    public static long CountExpandedBytes(long prior, int read)
    {
        // The limit is compared as prior > max - read rather than prior + read > max, so the check
        // itself cannot overflow a long.
        if (prior < 0 || read < 0 || prior > JQuantsProtocol.MaximumTotalExpandedBytes - read)
        {
            throw JQuantsProtocol.Error("Limit", "All-issue trade CSV expansion exceeds the local 256-GiB UTF-8 byte budget. Select fewer provider archive periods.");
        }
        return prior + read;
    }

    /// <summary>Admits one listed archive before its catalog or data URL is returned.</summary>
    /// <returns>Compressed-file byte total after the file is admitted.</returns>
    public static long AdmitFile(long listedBytes, long priorTotal)
    {
        if (listedBytes <= 0)
        {
            throw JQuantsProtocol.Error("Response", "A trade archive has an invalid listed size.");
        }
        if (listedBytes > JQuantsProtocol.MaximumArchiveBytes)
        {
            throw JQuantsProtocol.Error("Limit", "A trade archive exceeds the local 32-GiB compressed-file limit. J-Quants files contain every issue; this is not an entitlement error.");
        }
        // Same subtraction form as the expanded-byte check; listedBytes is already known positive
        // and at most the per-file limit, so max - listedBytes cannot underflow.
        if (priorTotal is < 0 || priorTotal > JQuantsProtocol.MaximumCompressedBytes - listedBytes)
        {
            throw JQuantsProtocol.Error("Limit", "Trade archives exceed the local 48-GiB compressed-request limit. Choose fewer provider archive periods.");
        }
        return priorTotal + listedBytes;
    }

    /// <summary>Conservative minimum before the first file is captured.</summary>
    public static long InitialSpaceBytes(long compressedTotal)
    {
        if (compressedTotal is < 0 or > JQuantsProtocol.MaximumCompressedBytes)
        {
            throw JQuantsProtocol.Error("Limit", "Invalid compressed archive total.");
        }
        // Complete compressed captures, the expanded raw file reservation and the disk reserve.
        return checked(compressedTotal * 3 +
            480_000_000L + DiskReserveBytes);
    }

    /// <summary>Upper-bound additional space needed after raw audit and after selected-output NDJSON publication.</summary>
    public static long PublicationSpaceBytes(
        long rawBytes, long csvBytes, long selectedRows)
    {
        // Each input is range-checked first so the checked arithmetic below cannot overflow from a
        // negative or huge argument; the raw limit is 48 GiB plus the 256 MiB reserve.
        if (rawBytes is < 0 or > JQuantsProtocol.MaximumCompressedBytes + DiskReserveBytes ||
            csvBytes is < 0 or > JQuantsHistoryProtocol.MaximumCsvBytes ||
            selectedRows is < 0 or > JQuantsHistoryProtocol.MaximumSelectedRows)
        {
            throw JQuantsProtocol.Error("Limit", "Invalid publication storage bounds.");
        }
        // Once the actual expanded raw file is audited, each remaining copy is counted once.
        return checked(
            2 * (rawBytes + csvBytes) + csvBytes +
            selectedRows * 2048 + 16 * 1024 * 1024 + DiskReserveBytes);
    }

    internal static void RequireSpace(string path, long additionalBytes)
    {
        try
        {
            // The full path is resolved first so relative paths match a drive root name.
            var full = Path.GetFullPath(path);
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The longest matching drive name wins, so a nested mount point is preferred over its
            // parent volume; matching is case-insensitive only on Windows.
            var root = DriveInfo.GetDrives()
                .Where(value => full.StartsWith(value.Name, comparison))
                .OrderByDescending(value => value.Name.Length)
                .FirstOrDefault();
            if (root is null || !root.IsReady)
            {
                throw JQuantsProtocol.Error("Storage", "Cannot verify available space on the capture volume.");
            }
            CheckAvailableBytes(root.AvailableFreeSpace, additionalBytes);
        }
        catch (JQuantsDownloadException)
        {
            throw;
        }
        catch (Exception)
        {
            throw JQuantsProtocol.Error("Storage", "Cannot verify free disk space for the J-Quants capture.");
        }
    }
}
