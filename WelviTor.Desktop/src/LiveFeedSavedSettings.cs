namespace WelviTor.Desktop;

/// <summary>A bounded non-secret desktop live-feed profile.</summary>
public sealed record LiveFeedSavedSettings(
    string Dataset,
    LiveFeedSavedMapping[] Mappings,
    bool SubscribeTradingStatus = false);

/// <summary>One provider venue symbol mapped to one canonical strategy instrument.</summary>
public sealed record LiveFeedSavedMapping(string ProviderSymbol, string StrategySymbol, string Currency);
