/*
 * Builds the one-line coverage summary for a saved run. It counts the evaluated trials against
 * every possible parameter combination and adds genetic-search limits when that method was used.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Win32;
using WelviTor.Charting;
using WelviTor.Activation;
using WelviTor.Engine;
using WelviTor.Distribution;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.Strategies;
using WelviTor.Studio;
using WelviTor.Workspace;

namespace WelviTor.Desktop;

public static class SearchCoverage
{
    public static string Describe(VerifiedRun saved)
    {
        var result = saved.Outcome.Search;
        // Without search results it returns the research hint, or an empty string when there is no
        // research either.
        if (result is null)
            return saved.Outcome.Research is not null
                ? "Each training, validation and OOS row is a separate replay. Select a row to inspect that phase."
                : "";
        // Multiplies the value counts of all domains; domains with 3, 4 and 5 values give 60.
        // BigInteger avoids overflow, and no domains gives 1.
        var possible = saved.Request.Domains.Aggregate(System.Numerics.BigInteger.One, (n, domain) => n * domain.Values.Length);
        var options = saved.Request.Options;
        // Counts use invariant grouping, for example "1,234 / 60 possible combinations evaluated".
        var description = $"{result.Trials.Length.ToString("N0", CultureInfo.InvariantCulture)} / {possible.ToString("N0", CultureInfo.InvariantCulture)} possible combinations evaluated · {options.Method}";
        if (options.Method == SearchMethod.Genetic)
            description += $" · population {options.PopulationSize}, generations {result.Generations.Length}/{options.Generations}, evaluation limit {options.MaximumEvaluations:N0}. Genetic samples a subset; reused candidates appear only once. Choose Grid to test every combination.";
        if (result.BudgetExhausted) description += " Evaluation limit reached.";
        return description;
    }
}
