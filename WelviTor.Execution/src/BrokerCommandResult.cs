/*
 * Three enums classify an execution command by kind and, for a failure, by the stage it reached
 * and the reason it stopped.
 */
namespace WelviTor.Execution;

public enum ExecutionCommandKind
{
    Submit,
    Replace,
    Cancel,
}

public enum ExecutionCommandFailureStage
{
    BeforeRequest,
    Request,
    Response,
}

public enum ExecutionCommandFailureReason
{
    LocalValidation,
    Timeout,
    Cancelled,
    Transport,
    Http,
    Redirect,
    InvalidResponse,
    ResponseTooLarge,
    SecretEcho,
    InvalidModelState,
    BrokerRejected,
    Pending,
    ConflictingResponse,
    UnexpectedFailure,
}
