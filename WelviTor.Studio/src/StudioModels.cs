using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WelviTor.Data;
using WelviTor.Execution;
using WelviTor.Providers;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Studio;

/// <summary>Current Roslyn result and isolated inspection result for one editor snapshot.</summary>
public sealed record StrategyValidation(CompilationResult Compilation, WorkerOutcome Inspection, bool IsCurrent);

/// <summary>A user workflow run requested from the desktop.</summary>
public sealed record StudioRunRequest(WorkflowOperation Operation, string[] DatasetIds, ReplayConfig Configuration, Dictionary<string, string> Parameters, ParameterDomain[] Domains, SearchOptions Options, FoldPlan[] Folds, TimeWindow? Window = null, int ValidationShortlist = 2, int TimeoutMilliseconds = -1);
/// <summary>Observable table filters and aggregate shown by the Catalog view.</summary>
public sealed record CatalogFilter(string Search = "", CatalogGrouping GroupBy = CatalogGrouping.None, string? Folder = null, DateTimeOffset? FromUtc = null, DateTimeOffset? ThroughUtc = null, bool ConsolidateDaily = false, string DisplayTimeZoneId = "UTC");
/// <summary>Counted aggregate or first-segment folder label for the current filter.</summary>
public sealed record CatalogGroup(string Name, int Count);
/// <summary>Sorted table page together with all matching count and full-filter aggregates.</summary>
public sealed record CatalogQueryResult(CatalogRow[] Rows, CatalogGroup[] Groups, int TotalCount);
