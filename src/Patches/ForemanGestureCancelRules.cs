/*
 * Whether a vanilla emote press will really start the emote, and so must cancel a running gesture
 * first: the press is performed, by the player who controls this body, the game allows an emote
 * now, and the last emote began long enough ago.
 */
namespace MelvoDex.Patches
{
    internal static class ForemanGestureCancelRules
    {
        /// <summary>The vanilla gap between two emote starts.</summary>
        internal const float EmoteRestartSeconds = 0.5f;

        internal static bool CancelsForVanillaEmote(bool performed, bool locallyControlled, bool emoteConditionsMet, float timeSinceStartingEmote)
        {
            return performed && locallyControlled && emoteConditionsMet && timeSinceStartingEmote >= EmoteRestartSeconds;
        }
    }
}
