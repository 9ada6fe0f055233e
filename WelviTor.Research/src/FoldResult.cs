/*
 * Holds one fold's input slices, training search, validation trials, selected and out-of-sample
 * trials, status and error.
 */
namespace WelviTor.Research;

public sealed record FoldResult(
    string Id,
    string Status,
    SliceDescriptor TrainingInput,
    SliceDescriptor ValidationInput,
    SliceDescriptor OutOfSampleInput,
    SearchResult? Training,
    TrialRecord[] Validation,
    TrialRecord? Selected,
    TrialRecord? OutOfSample,
    string? Error);
