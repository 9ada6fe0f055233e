namespace WelviTor.Activation;

/// <summary>A licence, activation or protocol check refused; the message is safe to show.</summary>
public sealed class ActivationException(string message) : Exception(message);
