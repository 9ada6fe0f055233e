/*
 * Lazily splits a journal stream into newline-terminated byte records, reading in BufferSize
 * chunks and carrying a partial line across reads; each record is capped at 2097152 bytes, and a
 * stream ending mid-record is rejected.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using WelviTor.Engine;

namespace WelviTor.Data;

public sealed partial class DataCatalog
{
    private static IEnumerable<byte[]> ReadJournalRecords(Stream input, CancellationToken token)
    {
        byte[] buffer = new byte[BufferSize];
        using MemoryStream line = new();
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
        {
            token.ThrowIfCancellationRequested();
            for (int start = 0; start < read; )
            {
                int newline = Array.IndexOf(buffer, (byte)'\n', start, read - start);
                int length = (newline < 0 ? read : newline) - start;
                // Checked before writing, so with 2097150 bytes held, 3 more throws.
                if (line.Length + length > 2097152)
                {
                    throw new InvalidDataException("Catalogue change record exceeds its bound.");
                }
                line.Write(buffer, start, length);
                if (newline < 0)
                {
                    // No newline remains in this chunk; the tail waits in line for the next read.
                    break;
                }
                // Consecutive newlines produce empty lines, which are skipped.
                if (line.Length > 0)
                {
                    yield return line.ToArray();
                }
                line.SetLength(0);
                start = newline + 1;
            }
        }
        // Bytes after the last newline form an unterminated record.
        if (line.Length != 0)
        {
            throw new InvalidDataException("Catalogue change journal has an incomplete final record.");
        }
    }
}

public sealed record CatalogIndexStatistics(int ReusedManifests, int ReadManifests, bool Persisted);
