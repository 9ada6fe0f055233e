namespace WelviTor.Desktop;

/// <summary>Ordered as the download window's provider selector: the first four equal FmpHistoryKind.</summary>
public enum HistoryDownloadKind
{
    FmpDailyPrices = 0,
    FmpIncomeStatement = 1,
    FmpBalanceSheet = 2,
    FmpCashFlow = 3,
    NewsArticles = 4
}
