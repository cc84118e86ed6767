/*
 * Command Net, as the walkie pose sees it: each frame every player speaking on the walkie channel
 * is transmitting, and the pose raises a walkie for those who do it without a walkie in hand. A
 * player speaking into a held walkie is on a real walkie, whose own animation owns the arm.
 */
using GameNetcodeStuff;

namespace MelvoDex.Patches
{
    internal static class CommandNetPatch
    {
        private static bool[] _transmitting = new bool[0];

        internal static bool IsTransmittingOnRealWalkie(PlayerControllerB player) =>
            player != null && player.speakingToWalkieTalkie && player.holdingWalkieTalkie;

        internal static void Tick(StartOfRound round)
        {
            if (round == null) return;
            var players = round.allPlayerScripts;
            if (_transmitting.Length != players.Length) _transmitting = new bool[players.Length];
            var count = 0;
            for (var i = 0; i < players.Length; i++)
            {
                _transmitting[i] = players[i] != null && players[i].speakingToWalkieTalkie;
                if (_transmitting[i]) count++;
            }
            SupervisorWalkiePose.Update(players, _transmitting, count);
        }
    }
}
