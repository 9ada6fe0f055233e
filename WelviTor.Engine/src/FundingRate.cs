/*
 * Immutable per-currency record of credit, debit and short-borrow annual rates.
 */
namespace WelviTor.Engine;

public sealed record FundingRate(string Currency, decimal CreditAnnualRate, decimal DebitAnnualRate, decimal ShortBorrowAnnualRate);
