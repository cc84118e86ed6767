/*
 * The field operations tablet, as the walkie pose sees it: a raised tablet keeps the arm busy. The
 * tablet itself is not part of this build, so it is never raised.
 */
using GameNetcodeStuff;

namespace MelvoDex.Patches
{
    internal static class FieldOperationsTabletPatch
    {
        internal static bool IsTabletActiveForPlayer(PlayerControllerB player) => false;
    }
}
