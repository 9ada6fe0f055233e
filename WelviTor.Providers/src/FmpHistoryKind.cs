/*
 * Identifies which kind of FMP history data is being handled.
 */
namespace WelviTor.Providers;

public enum FmpHistoryKind
{
  DailyPrices = 0,
  IncomeStatement = 1,
  BalanceSheet = 2,
  CashFlow = 3,
}
