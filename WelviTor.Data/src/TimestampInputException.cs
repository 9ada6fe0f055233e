namespace WelviTor.Data;

/// <summary>Actionable timestamp interpretation failure accepted by first-time import.</summary>
public sealed class TimestampInputException : FormatException
{
    /// <summary>
    /// Callers read Problem to tell which timestamp input failed.
    /// </summary>
    public TimestampInputException(TimestampInputProblem problem, string message, Exception? inner = null) : base(message, inner) => Problem = problem;

    public TimestampInputProblem Problem { get; }
}
