namespace WelviTor.Execution;

/// <summary>
/// A Lightspeed command was held back at dispatch because its quote was no longer fresh; the
/// strategy pauses for a new quote instead of stopping.
/// </summary>
public sealed class LightspeedQuotePreflightException(string message, Exception? innerException = null)
    : Exception(message, innerException);
