namespace WelviTor.Desktop;

/// <summary>Saved broker connection profiles, keyed by ExecutionProfile.ScopeId.</summary>
public interface IExecutionProfileStore
{
    string? LastScopeId { get; }
    ExecutionProfileSummary[] List();
    ExecutionProfile? Load(string scopeId);
    void Save(ExecutionProfile profile);
    void Forget(string scopeId);
}
