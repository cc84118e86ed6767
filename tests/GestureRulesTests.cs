/*
 * Checks the pure rule functions behind gestures. It covers the host's verdicts on relayed inspire
 * and cancel messages, the ping blend value, when a vanilla emote cancels a gesture, when the
 * walkie pose yields to a busy arm, and how observers choose a beacon throw animation.
 */
using MelvoDex.Patches;
using Xunit;

namespace MelvoDex.Tests
{
    public class GestureRulesTests
    {
        [Fact]
        public void HostRelaysOnlyAGesturesOwnPlayerAndInspireNeedsTheUpgrade()
        {
            // Checks run in order. An unknown sender comes first, then mismatched ids (even with
            // level 3), then a zero inspire level. Only matching ids with level 1 relay.
            Assert.Equal(InspireGestureVerdict.UnknownSender, ForemanGestureRelayRules.EvaluateHostInspireGesture(false, false, 1, 2, 0));
            Assert.Equal(InspireGestureVerdict.PlayerMismatch, ForemanGestureRelayRules.EvaluateHostInspireGesture(true, true, 1, 2, 3));
            Assert.Equal(InspireGestureVerdict.NoInspire, ForemanGestureRelayRules.EvaluateHostInspireGesture(true, true, 1, 1, 0));
            Assert.Equal(InspireGestureVerdict.Relay, ForemanGestureRelayRules.EvaluateHostInspireGesture(true, true, 1, 1, 1));
            Assert.Equal(GestureCancelVerdict.Relay, ForemanGestureRelayRules.EvaluateHostGestureCancel(true, 4, 4));
            Assert.Equal(0.5f, ForemanPingGestureMath.Evaluate(0f, 1f, 0.5f, 1f), 3);
            // The emote cancels only with all three flags set and a value of at least 0.5. At 0.4
            // it is too early, and a false second flag refuses even at 2.
            Assert.False(ForemanGestureCancelRules.CancelsForVanillaEmote(true, true, true, 0.4f));
            Assert.False(ForemanGestureCancelRules.CancelsForVanillaEmote(true, false, true, 2f));
            Assert.True(ForemanGestureCancelRules.CancelsForVanillaEmote(true, true, true, 0.5f));
        }

        [Fact]
        public void WalkiePoseYieldsToABusyArmAndTheThrowFallsBackToVanilla()
        {
            // The one true flag among the first fourteen, together with the last, marks the arm as
            // busy. That makes the body pose yield, while FirstPersonArms still lets the body
            // raise.
            WalkieArmUse busy = SupervisorWalkiePoseRules.ArmUse(false, false, false, false, true, false, false, false, false, false, false, false, false, false, true);
            Assert.Equal(WalkieArmUse.LeftHandOrBody, busy);
            Assert.False(SupervisorWalkiePoseRules.BodyRaises(true, true, busy));
            Assert.True(SupervisorWalkiePoseRules.BodyRaises(true, true, WalkieArmUse.FirstPersonArms));
            Assert.False(SupervisorWalkiePoseRules.FirstPersonRaises(true, true, true, false, WalkieArmUse.FirstPersonArms));
            Assert.Equal(0.5f, SupervisorWalkiePoseRules.Weight(0.15f), 3);

            Assert.Equal(ObserverThrow.None, WorklightBeaconThrowRules.Select(true, true, true));
            Assert.Equal(ObserverThrow.Authored, WorklightBeaconThrowRules.Select(true, false, true));
            Assert.Equal(ObserverThrow.Vanilla, WorklightBeaconThrowRules.AfterAuthoredStartRefused(false));
        }
    }
}
