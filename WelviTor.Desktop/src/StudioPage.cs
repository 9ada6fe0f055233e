namespace WelviTor.Desktop;

/// <summary>
/// Members take the values 0 to 9 in declaration order. Reordering them changes any numeric value
/// that is stored or compared.
/// </summary>
public enum StudioPage
{
    Dashboard,
    Data,
    Strategies,
    Backtest,
    Optimize,
    Research,
    Results,
    Execution,
    Settings,
    Activation
}
