/*
 * Turns an exception raised while running strategy code into a two-line report: the callback, the
 * location in the strategy's own source file and the failing method, then the exception type and a
 * length-capped message.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WelviTor.StrategyHost;

public static class StrategyFailureDiagnostic
{
    public static string Describe(Exception error, Assembly strategyAssembly, string logicalName, string callback)
    {
        // Reflection-based invocation wraps the strategy's exception, so every nested layer is
        // unwrapped to report the real error.
        while (error is TargetInvocationException invocation && invocation.InnerException is not null)
            error = invocation.InnerException;
        var frames = new StackTrace(error, fNeedFileInfo: true).GetFrames()
            .Where(frame => frame.GetMethod()?.DeclaringType?.Assembly == strategyAssembly).ToArray();
        var frame = frames.FirstOrDefault(frame => frame.GetFileLineNumber() > 0
            && Path.GetFileName(frame.GetFileName()?.Replace('\\', '/')) == logicalName) ?? frames.FirstOrDefault();
        // A fallback frame may lie in another file, so its line is dropped unless its file name
        // equals logicalName.
        var line = Path.GetFileName(frame?.GetFileName()?.Replace('\\', '/')) == logicalName ? frame?.GetFileLineNumber() ?? 0 : 0;
        var callbackName = frame?.GetMethod()?.Name ?? callback;
        var location = line > 0 ? $"{logicalName}:line {line}" : logicalName + " (source line unavailable; validate this source again)";
        var message = DiagnosticText.Sanitize(error.Message);
        if (message.Length > 2048)
            message = message[..2048] + " [truncated]";
        return DiagnosticText.Sanitize($"{callback} · {location} · {callbackName}\n{error.GetType().Name}: {message}");
    }
}
