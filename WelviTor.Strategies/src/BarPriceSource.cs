namespace WelviTor.Strategies;

/// <summary>
/// The price source from which bars are built.
/// </summary>
public enum BarPriceSource
{
    /// <summary>
    /// Numeric values are explicit, so reordering members keeps the values already stored or
    /// exchanged.
    /// </summary>
    Automatic = 0,
    Bid = 1,
    Ask = 2,
    Midpoint = 3,
    Trade = 4,
    /// <summary>Closed source-native bars.</summary>
    NativeBars = 5,
}
