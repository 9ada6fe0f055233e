/*
 * Identifies which kind of J-Quants history data is being handled.
 */
namespace WelviTor.Providers;

public enum JQuantsHistoryKind
{
  MinuteBars = 0,
  TradeTicks = 1,
  Fundamentals = 2,
  FinancialStatements = 3,
}
