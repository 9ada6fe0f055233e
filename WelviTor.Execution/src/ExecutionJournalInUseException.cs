/*
 * IOException subtype thrown when another running Studio session owns the execution journal; its
 * fixed message tells the user how to recover.
 */
namespace WelviTor.Execution;

/// <summary>Another running Studio session owns the journal.</summary>
public sealed class ExecutionJournalInUseException : System.IO.IOException
{
    public ExecutionJournalInUseException() : base(
        "Another Studio session is using this execution tab's journal. Close the older " +
        "Studio window normally, then retry Connect in this window. The existing journal " +
        "has not been changed.") {}
}
