/*
 * The panic slide's body animation, as other effects see it. The slide itself is not part of this
 * build, so no player is ever mid-slide and the first-person view never shows the local body for it.
 */
using GameNetcodeStuff;

namespace MelvoDex.Effects
{
    internal static class SlideAnimationBridge
    {
        internal static bool IsActive(PlayerControllerB player) => false;

        internal static bool IsFirstPersonViewLocalBodyShown() => false;
    }
}
