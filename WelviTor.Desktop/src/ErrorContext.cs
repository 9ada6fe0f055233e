/*
 * Names the area of the app an error came from, passed to ErrorPresentation; General is the
 * default value zero.
 */
namespace WelviTor.Desktop;

public enum ErrorContext
{
    General,
    Activation,
    Backtest,
    Chart,
    Connection,
    Credentials,
    DataCatalog,
    Download,
    Execution,
    Import,
    InstrumentDiscovery,
    MarketData,
    OptimizationInput,
    Optimize,
    Research,
    Results,
    Risk,
    Settings,
    Strategy,
    Update,
    ValidationInput
}
