/*
 * The courier drone's hold on the local input. While a drone is flown, the keys steer it and
 * vanilla actions such as emotes do not belong to the player. The courier drone itself is not part
 * of this build, so no drone is ever flown and the input is never captured by one.
 */
using GameNetcodeStuff;

namespace MelvoDex.Integrations
{
    internal static class CourierDronePatch
    {
        internal static bool IsLocalInputCapturedFor(PlayerControllerB player) => false;
    }
}
