namespace WelviTor.Desktop;

/// <summary>Error codes the execution tab raises itself, named as the recovery guidance reads them.</summary>
public enum ExecutionErrorCode
{
    ConnectionCleanup,
    Journal,
    StrategyQuantity
}
