/*
 * Names two grounds, price amendment or acknowledged submission, for recovering execution state.
 */
namespace WelviTor.Execution;

public enum ExecutionStateRecoveryBasis
{
    PriceAmendment,
    AcknowledgedSubmission,
}
