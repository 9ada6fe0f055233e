/*
 * Collects a research run's status, hash, fold results, optional out-of-sample net profit and
 * error.
 */
namespace WelviTor.Research;

public sealed record ResearchResult(
    string Status,
    string ResearchSha256,
    FoldResult[] Folds,
    decimal? IndependentOutOfSampleNetProfit,
    string? Error);
