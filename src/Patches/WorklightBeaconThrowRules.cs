/*
 * Holds the fixed timing, identity and hand-seat values for the beacon throw, plus pure decision
 * functions that take plain flags and clock values and return a choice with no side effects.
 * Select and AfterAuthoredStartRefused choose how observers see the throw. HarnessFull and
 * RefundsCharge decide whether a charge comes back. HostAcceptsThrow runs the host-side cooldown.
 * WorklightFadeIn is a separate value type holding the warmup light ramp's start time.
 */
using System;

namespace MelvoDex.Patches
{
    internal static class WorklightBeaconThrowRules
    {
        internal const float ThrowCooldownSeconds = 1.0f;
        /// <summary>
        /// How far ahead of the cooldown deadline the host still accepts a throw, so small timing
        /// differences between clients do not cause a rejection.
        /// </summary>
        internal const float HostThrowToleranceSeconds = 0.5f;
        internal const float FadeInSeconds = 0.4f;

        internal const int ThrowFrameRate = 30;
        internal const int ReleaseFrame = 8;
        /// <summary>
        /// Frame 8 at 30 frames per second gives about 0.267 seconds from the start of the throw to
        /// the release.
        /// </summary>
        internal const float ReleaseDelaySeconds = ReleaseFrame / (float)ThrowFrameRate;

        internal const string PackId = "y4ngz.upgrades.worklight_beacon.thirdperson";
        internal const string InteractionId = "y4ngz.worklight_beacon.throw.thirdperson";
        internal const string ManifestFileName = "y4ngz-interactions-worklightbeacon-thirdperson.manifest.json";

        // Seat of the lamp in the body's right hand, in the hand's local frame.
        internal const float HandSeatPositionX = -0.005746f;
        internal const float HandSeatPositionY = 0.071921f;
        internal const float HandSeatPositionZ = 0.060656f;
        internal const float HandSeatEulerX = 0.0f;
        internal const float HandSeatEulerY = 0.0f;
        internal const float HandSeatEulerZ = 4.56789f;

        /// <summary>
        /// Choose how third-person observers see the throw.
        ///
        /// <paramref name="hasBodyAnimator"/> false means there is no body to animate; like an
        /// externally owned body, nothing is played then.
        /// </summary>
        internal static ObserverThrow Select(bool hasBodyAnimator, bool bodyOwnedExternally, bool authoredPackReady)
        {
            // A missing animator or an externally owned body wins over pack readiness, so a ready
            // pack still yields None in those cases.
            if (!hasBodyAnimator || bodyOwnedExternally)
                return ObserverThrow.None;

            return authoredPackReady ? ObserverThrow.Authored : ObserverThrow.Vanilla;
        }

        /// <summary>
        /// The decision once an authored start has been refused. Readiness is not asked again:
        /// if someone else owns the body, nothing is played; otherwise the vanilla throw is.
        /// </summary>
        internal static ObserverThrow AfterAuthoredStartRefused(bool bodyOwnedExternally)
        {
            return bodyOwnedExternally ? ObserverThrow.None : ObserverThrow.Vanilla;
        }

        /// <summary>
        /// A harness with no battery, or one that already holds its full battery, counts as full.
        /// </summary>
        internal static bool HarnessFull(int chargesRemaining, int maxCharges)
        {
            // With maxCharges of 0 or less the harness counts as full, so RefundsCharge never
            // returns a charge for it.
            return maxCharges <= 0 || chargesRemaining >= maxCharges;
        }

        /// <summary>
        /// A hurled beacon that found nothing to light returns its charge, but only on the
        /// thrower's own client, and only when the harness is not already full.
        /// </summary>
        internal static bool RefundsCharge(bool removedLiveBeacon, bool localIsThrower, int chargesRemaining, int maxCharges)
        {
            // All three conditions must hold. With 2 of 3 charges left it refunds, and with 3 of 3
            // it does not.
            return removedLiveBeacon && localIsThrower && !HarnessFull(chargesRemaining, maxCharges);
        }

        /// <summary>
        /// Whether the host serves a throw it just heard. A throw arriving up to
        /// <see cref="HostThrowToleranceSeconds"/> before the cooldown ends is still served, and
        /// the next one is scheduled from the host's own clock. <c>nextDueAt</c> is the new
        /// deadline. Returns false when the throw arrives earlier than that.
        /// </summary>
        internal static bool HostAcceptsThrow(float now, float dueAt, out float nextDueAt)
        {
            // With dueAt 10 and a throw at 9.4, the throw is more than the 0.5 second tolerance
            // early, so it is refused and the deadline stays at 10.
            if (now < dueAt - HostThrowToleranceSeconds)
            {
                nextDueAt = dueAt;
                return false;
            }

            // A throw at 9.6 is served and the next deadline becomes 10 + 1 = 11. A late throw at
            // 12 gives 13, so the cooldown never starts before the deadline that was due.
            nextDueAt = Math.Max(now, dueAt) + ThrowCooldownSeconds;
            return true;
        }

        /// <summary>
        /// A second throw cannot start while its previous coroutine is still waiting for the
        /// release frame.
        /// </summary>
        internal static bool ThrowWaitsForPreviousThrow(bool hasPreviousThrow, bool previousThrowActive)
        {
            return hasPreviousThrow && previousThrowActive;
        }
    }

    /// <summary>
    /// The warmup light ramp. It starts when the warmup begins and lasts
    /// <see cref="WorklightBeaconThrowRules.FadeInSeconds"/>.
    /// </summary>
    internal struct WorklightFadeIn
    {
        /// <summary>
        /// Only meaningful once _started is true. A default struct is an unstarted, dark ramp.
        /// </summary>
        private float _startedAt;
        private bool _started;

        /// <summary>
        /// Idempotent: first call only. Later calls do not restart the ramp.
        /// </summary>
        internal void Start(float now)
        {
            if (_started)
                return;
            _started = true;
            _startedAt = now;
        }

        /// <summary>
        /// <c>smoothstep</c>, not linear: a zero gradient at both ends so it neither pops on nor
        /// pops off. An unstarted ramp is dark and returns <c>0</c>.
        /// </summary>
        internal float Level(float now)
        {
            if (!_started)
                return 0f;
            if (IsFinished(now))
                return 1f;

            // Halfway through, at 0.2 of 0.4 seconds, t is 0.5 and the level is 0.5 × 0.5 × (3 −
            // 1) = 0.5.
            float t = (now - _startedAt) / WorklightBeaconThrowRules.FadeInSeconds;
            // A clock reading earlier than the start time gives a negative t, which is clamped to
            // dark.
            if (t <= 0f)
                return 0f;
            return t * t * (3f - 2f * t);
        }

        internal bool IsFinished(float now)
        {
            // An unstarted ramp never reports finished, so Level keeps returning 0 for it.
            return _started && now - _startedAt >= WorklightBeaconThrowRules.FadeInSeconds;
        }
    }
}
