using System;
using WelviTor.Engine;

namespace WelviTor.Strategies;

/// <summary>Marks a strategy whose construction-time configuration changes its execution symbols.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class RequiresExecutionFeedAttribute : Attribute
{
    /// <summary>Creates metadata declaring the execution-feed policy required by <c>TargetSymbols</c>.</summary>
    /// <param name="mode">How execution-time bars and levels are supplied.</param>
    public RequiresExecutionFeedAttribute(ExecutionFeedMode mode)
    {
        // Enum.IsDefined rejects casts such as (ExecutionFeedMode)99 that compile but name no
        // mode. This runs when reflection builds the attribute, so a bad value throws at that
        // point.
        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(nameof(mode));
        Mode = mode;
    }

    /// <summary>Execution-feed policy required by effective constructor configuration.</summary>
    public ExecutionFeedMode Mode { get; }
}
