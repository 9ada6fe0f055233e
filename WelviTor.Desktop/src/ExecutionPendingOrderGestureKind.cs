/*
 * Two gestures on a working order: cancel it or modify it.
 */
namespace WelviTor.Desktop;

public enum ExecutionPendingOrderGestureKind
{
    Cancel,
    Modify
}
