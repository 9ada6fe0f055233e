/*
 * Groups eight strings about one workflow run into a record that compares by value.
 */
namespace WelviTor.Desktop;

public sealed record WorkflowRunSummary(
    string Authority,
    string Strategy,
    string Data,
    string Window,
    string Account,
    string Execution,
    string Parameters,
    string Warnings);
