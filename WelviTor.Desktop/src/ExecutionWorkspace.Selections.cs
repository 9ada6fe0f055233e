namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace
{
    /// <summary>
    /// The symbol choices of every strategy instance except instanceId, as one canonical text, so
    /// a dialog can tell whether another instance changed its selection while it was open.
    /// </summary>
    internal string ExecutionPeerInstrumentSelections(string instanceId) => string.Join("\n",
        _executionInstances.Where(draft => draft.Id != instanceId).OrderBy(draft => draft.Id, StringComparer.Ordinal)
            .Select(draft => draft.Id + "=" + string.Join(",", draft.Symbols.Order(StringComparer.Ordinal))));

    /// <summary>
    /// The quote symbols the account needs: every instance's symbols, with instanceId's own
    /// selection replaced by symbols when given. Sorted ordinally and distinct.
    /// </summary>
    internal string[] SelectedExecutionQuoteSymbols(string? instanceId, IEnumerable<string>? symbols) =>
        _executionInstances.SelectMany(draft => instanceId is not null && draft.Id == instanceId ? symbols ?? [] : draft.Symbols)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
}
