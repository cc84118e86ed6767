/*
 * Stateless helpers that decide how this add-on's bonuses sit on top of values owned by the other
 * upgrade add-on, taking only flags and numbers.
 */
using MelvoDex.Patches;

namespace MelvoDex
{
    /// <summary>
    /// Pure helpers for composing Upgrades' effects with LGU's own values.
    /// </summary>
    internal static class LguEffectComposition
    {
        /// <summary>
        /// Returns the base to add the bonus to. Example: storedBase 10, lastWritten 15,
        /// currentValue 18, bonus 5, reconciling on: delta 3 gives base 13; reconciling off keeps
        /// 10.
        /// </summary>
        internal static float ReconcileBase(float storedBase, float lastWritten, float currentValue,
                                            float appliedBonus, bool reconcileExternalWrites)
        {
            if (appliedBonus == 0f) return currentValue; // not holding a bonus: track LGU directly
            if (!reconcileExternalWrites) return storedBase;
            float externalDelta = currentValue - lastWritten; // external writer moved LGU's value
            return externalDelta != 0f ? storedBase + externalDelta : storedBase;
        }

        /// <summary>
        /// An active effect is synchronized when its published level matches the local level;
        /// an inactive one when nothing is published.
        /// </summary>
        internal static bool IsHealthRankSynchronized(bool active, int localLevel,
                                                      bool published, int publishedLevel)
        {
            if (!active) return !published;
            return published && localLevel == publishedLevel;
        }

        /// <summary>
        /// With the other add-on absent, nothing is readable; otherwise an integrated setup depends
        /// only on bridgeReady and a standalone one only on lguRuntimeLive.
        /// </summary>
        internal static bool CanReadLiveEffects(bool lguPresent, bool integrated,
                                                bool bridgeReady, bool lguRuntimeLive)
        {
            if (!lguPresent) return false;
            return integrated ? bridgeReady : lguRuntimeLive;
        }
    }
}
