namespace WelviTor.Studio;

/// <summary>
/// Property by which the workspace catalog groups its assets.
/// </summary>
public enum CatalogGrouping
{
    /// <summary>
    /// Zero means the catalog is not grouped at all.
    /// </summary>
    None = 0,
    Kind = 1,
    Format = 2,
    Vendor = 3,
    TimeZone = 4,
    Symbol = 5,
    Folders = 6
}
