/*
 * Enumerations for chart bar periods, simulation versus live broker environments, and the price
 * basis for historical data.
 */
namespace WelviTor.Execution;

public enum BrokerChartPeriod {
    Minute1 = 0,
    Minute5 = 1,
    Minute15 = 2,
    Minute30 = 3,
    Hour1 = 4,
    Daily = 5,
    Weekly = 6,
    Monthly = 7,
}

public enum BrokerEnvironment {
    Simulation = 0,
    Live = 1,
}

public enum BrokerHistoricalPriceBasis {
    Bid = 0,
    LastTraded = 1,
}
