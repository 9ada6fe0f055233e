namespace WelviTor.Activation;

/// <summary>What this PC keeps between runs: its licence key and the server's activation id.</summary>
public sealed record SavedDeviceState(string? LicenseKey, string? ActivationId);
