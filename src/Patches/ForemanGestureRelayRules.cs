/*
 * Pure verdict functions over facts about a gesture message's sender. The checks run in a fixed
 * order and the first failure decides, so an unknown sender gets UnknownSender even if the player
 * ids also differ.
 */
namespace MelvoDex.Patches {
    internal static class ForemanGestureRelayRules {
        internal static InspireGestureVerdict EvaluateHostInspireGesture(
            bool senderFound,
            bool senderAliveAndControlled,
            int senderPlayerId,
            int gesturePlayerId,
            int senderInspireTier) {
            if (!senderFound) return InspireGestureVerdict.UnknownSender;
            if (!senderAliveAndControlled) return InspireGestureVerdict.SenderNotAlive;
            if (senderPlayerId != gesturePlayerId) return InspireGestureVerdict.PlayerMismatch;
            // A tier of 1 or more relays, and tier 0 or below gives NoInspire; the cancel check
            // below needs neither an alive sender nor a tier.
            return senderInspireTier >= 1 ? InspireGestureVerdict.Relay : InspireGestureVerdict.NoInspire;
        }

        internal static GestureCancelVerdict EvaluateHostGestureCancel(
            bool senderFound,
            int senderPlayerId,
            int gesturePlayerId) {
            if (!senderFound) return GestureCancelVerdict.UnknownSender;
            return senderPlayerId == gesturePlayerId
                ? GestureCancelVerdict.Relay
                : GestureCancelVerdict.PlayerMismatch;
        }
    }
}
