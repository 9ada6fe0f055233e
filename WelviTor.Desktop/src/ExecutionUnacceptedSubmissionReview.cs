/*
 * Operator-entered reference, evidence and two confirmations for an unaccepted submission.
 */
namespace WelviTor.Desktop;

internal sealed record ExecutionUnacceptedSubmissionReview(
    string TypedRequestReference,
    string OperatorEvidence,
    bool BrokerNotAcceptedConfirmed,
    bool NoPendingCommandConfirmed);
