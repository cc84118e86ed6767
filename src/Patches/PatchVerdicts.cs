/*
 * The value kinds of the gesture, walkie and worklight rules: the host's verdict on a relayed
 * inspire gesture and on a gesture cancel, what keeps the walkie arm busy, and how observers see a
 * worklight throw.
 */
namespace MelvoDex.Patches
{
    internal enum InspireGestureVerdict { Relay, UnknownSender, SenderNotAlive, PlayerMismatch, NoInspire }

    internal enum GestureCancelVerdict { Relay, UnknownSender, PlayerMismatch }

    /// <summary>Free: nothing holds the arm; FirstPersonArms: a first-person arm session does; LeftHandOrBody: an item, tool or body animation does.</summary>
    internal enum WalkieArmUse { Free, FirstPersonArms, LeftHandOrBody }

    internal enum ObserverThrow { None, Vanilla, Authored }
}
