namespace WelviTor.Desktop;

/// <summary>
/// Names the settings area a quantity issue points at: account risk caps or a strategy parameter.
/// </summary>
public enum ExecutionQuantityFieldTarget
{
    AccountLimit,
    Parameter
}
