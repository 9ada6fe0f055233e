namespace WelviTor.Desktop;

/// <summary>Broker command error codes the desktop explains; the brokers record them by these names.</summary>
public enum ExecutionCommandErrorCode
{
    OrderTerminal
}
