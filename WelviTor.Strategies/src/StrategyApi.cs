namespace WelviTor.Strategies;
/// <summary>
/// Kinds of market data feed.
/// </summary>
[Flags]
public enum MarketDataKinds
{
    /// <summary>
    /// Flag values are powers of two so kinds can be combined; None is the empty set.
    /// </summary>
    None = 0,
    Quote = 1,
    Trade = 2,
    /// <summary>A time bar.</summary>
    Bar = 4,
    /// <summary>Japan's auction publication.</summary>
    JpxAuction = 8,
}

/// <summary>The type of a declared user parameter.</summary>
public enum ParameterKind
{
    /// <summary>
    /// Declaration order fixes the underlying values, so new kinds belong at the end.
    /// </summary>
    Int32,
    Decimal,
    Boolean,
    Text,
}

/// <summary>
/// Versioning anchor for the strategy authoring surface.
/// </summary>
public static class StrategyApi
{
    /// <summary>The current authoring-surface version.</summary>
    public const string Version = "1";
}
