/*
 * Holds one fold's identifier and the start and end of its training, validation and out-of-sample
 * periods, all as strings defaulting to empty.
 */
namespace WelviTor.Desktop;

public sealed class WorkflowFoldRow
{
    public string Id { get; set; } = "";
    public string TrainStart { get; set; } = "";
    public string TrainEnd { get; set; } = "";
    public string ValidationStart { get; set; } = "";
    public string ValidationEnd { get; set; } = "";
    public string OutOfSampleStart { get; set; } = "";
    public string OutOfSampleEnd { get; set; } = "";
}
