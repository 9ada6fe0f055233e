/*
 * Declares the binding contract between a strategy and a ReplayContext, plus per-order options
 * with validation and optional send and response timestamps. Only BindContext must be implemented;
 * BeginRun and UnbindContext default to no-ops.
 */
namespace WelviTor.Engine;

public interface IStrategyContextAware
{
    void BindContext(ReplayContext context);

    public void BeginRun()
    {
    }

    public void UnbindContext()
    {
    }
}

public sealed record StrategyOrderOptions(
    string? Label = null,
    string? Comment = null,
    decimal? StopLossPips = null,
    decimal? TakeProfitPips = null)
{
    /// <summary>
    /// A null Label or Comment skips its checks. A Label of "" fails the length check, and " abc"
    /// fails the trim check; a Comment may be empty.
    /// </summary>
    public void Validate()
    {
        if (Label is not null && (Label.Length is 0 or > 128 || Label != Label.Trim() || Label.Any(char.IsControl)))
        {
            throw new ArgumentException("Label must be nonempty, trimmed, at most 128 characters, and contain no control characters.", nameof(Label));
        }

        if (Comment is not null && (Comment.Length > 1024 || Comment.Any(char.IsControl)))
        {
            throw new ArgumentException("Comment must contain at most 1024 characters and no control characters.", nameof(Comment));
        }

        ValidatePips(StopLossPips, nameof(StopLossPips));
        ValidatePips(TakeProfitPips, nameof(TakeProfitPips));
    }

    /// <summary>
    /// For example, 0m or -5m throws, while null or 0.1m passes; null means no protection.
    /// </summary>
    public static void ValidatePips(decimal? value, string name)
    {
        if (value.HasValue && value.Value <= 0m)
        {
            throw new ArgumentOutOfRangeException(name, "Protection pips must be strictly positive; null removes or omits protection.");
        }
    }
}

/// <summary>
/// Each timestamp is optional and defaults to null.
/// </summary>
public sealed record StrategyOrderTiming(
    DateTimeOffset? SendStartedUtc = null,
    DateTimeOffset? SendCompletedUtc = null,
    DateTimeOffset? ResponseReceivedUtc = null);
