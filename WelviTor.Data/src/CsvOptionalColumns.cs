using System.IO.Compression;
using WelviTor.Engine;

namespace WelviTor.Data;

internal static class CsvOptionalColumns
{
    private static string Normalize(string value)
        => new([.. value.Where(char.IsAsciiLetterOrDigit).Select(char.ToLowerInvariant)]);

    // Builds the critical dispatch's `optionalColumns` argument from a header line
    // this adapter has already read. Done here rather than in the engine: the
    // vocabulary is a connector's business, and CsvSchema stays a plain record.
    internal static bool[] FromHeader(string[] header)
    {
        // Header names are compared with case and punctuation removed, so "Bid_Size" and "bid
        // size" both match "bidsize".
        var names = header.Select(Normalize).ToArray();
        bool Has(params string[] aliases) => names.Any(aliases.Contains);
        var quote = Has("bid", "bidprice", "bidpx00") && Has("ask", "askprice", "askpx00");
        var trade = !quote && Has("price", "tradeprice", "lastprice", "last")
            // TradingView's canonical export carries both a scalar price column and
            // open/high/low/close. Size-bearing bars are richer evidence than a
            // trade, so never let a contradictory scalar claim override them.
            && !Has("open", "openprice", "high", "highprice",
                "low", "lowprice", "close", "closeprice");
        // One flag per header column: quotes mark bid and ask size columns optional, trades mark
        // volume columns, and anything else marks none.
        return names.Select(name => quote
            ? name is "bidsize" or "bidvolume" or "bidsz00" or "asksize" or "askvolume" or "asksz00"
            : trade
                && name is "volume" or "vol" or "tickvolume" or "tickvol" or "quantity" or "size" or "v")
            .ToArray();
    }

    // A quote or trade may carry more fields than the engine has slots, so its
    // trailing size fields may be dropped.
    internal static bool IsOptional(DataKind kind, string key) => kind switch
    {
        DataKind.Quote => key is "bidSize" or "askSize",
        DataKind.Trade => key == "volume",
        _ => false,
    };

    // A row narrower than the header is still compatible if every missing
    // trailing column is an optional one.
    internal static bool CompatibleWidth(int fieldCount, bool[] optional)
    {
        // Zero fields, or more fields than the header has, never count as compatible.
        if (fieldCount > optional.Length || fieldCount <= 0) return false;
        // For a header of five columns with the last two optional, a three-field row passes while
        // a two-field row fails.
        for (var c = fieldCount; c < optional.Length; c++)
            if (!optional[c]) return false;
        return true;
    }
}
