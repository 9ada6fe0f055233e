namespace WelviTor.Strategies.Legacy;

/// <summary>The price a managed stop is evaluated against; Quote uses the live bid/ask.</summary>
public enum ManagedStopBasis { Quote }
