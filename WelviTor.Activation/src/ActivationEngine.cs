/*
 * Declares the licence states and the phases of online activation as plain enums, with no
 * behaviour.
 */
using System.Security.Cryptography;

namespace WelviTor.Activation;

public enum ActivationState { Preview, Licensed, Expired, NotYetValid, Invalid, NotActivated }

public enum OnlineActivationPhase
{
    Checking, NotActivated, Active, Reconnecting, Expired, RecoveryRequired, StorageUnavailable
}
