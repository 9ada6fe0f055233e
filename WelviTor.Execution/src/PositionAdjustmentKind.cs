/*
 * Lists five ways a position adjustment can act on an existing position.
 */
namespace WelviTor.Execution;

public enum PositionAdjustmentKind { Close, Reduce, Increase, Reverse, CloseLeg }
