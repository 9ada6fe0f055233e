using System.Security.Cryptography;

namespace WelviTor.Data;

/// <summary>Supported public file containers.</summary>
public enum DataFormat {
    /// <summary>RFC 4180 CSV text.</summary>
    Csv,
    /// <summary>Gzip-compressed CSV.</summary>
    CsvGzip,
    /// <summary>A ZIP archive containing a CSV member.</summary>
    ZipCsv,
    /// <summary>Apache Parquet.</summary>
    Parquet,
    /// <summary>Databento DBN with Zstandard compression.</summary>
    DbnZstd
}
/// <summary>Semantic categories of imported data.</summary>
public enum DataKind { Trade, Quote, Bar, FxRate, FuturesSettlement, Information, StockSplit, DividendEntitlement, DividendPayment, JpxAuction }
/// <summary>What a timestamp denotes after import.</summary>
public enum BarStamp { Open, Close, ExplicitOpenClose }
/// <summary>Observed or supplied price convention.</summary>
public enum PriceBasis { Unspecified, Raw, SplitAdjusted, TotalReturnAdjusted, ProviderAdjusted }
/// <summary>How a timestamp's UTC offset is determined.</summary>
public enum TimestampMode { ExplicitOffset, Utc, FixedOffset, TimeZone }
/// <summary>Confidence assigned to an observational import suggestion.</summary>
public enum ImportInferenceConfidence { Certain, Suggested, Ambiguous, Missing }
/// <summary>Supported timestamp text formats.</summary>
public enum TimestampTextFormat { Auto, YearMonthDay, DayMonthYear, MonthDayYear, UnixSeconds, UnixMilliseconds, UnixMicroseconds, UnixNanoseconds }
/// <summary>Typed timestamp interpretation failures.</summary>
public enum TimestampInputProblem { TextFormat, DateOrder, Offset, TimeZone, DateOnly, Precision, EpochUnit }
