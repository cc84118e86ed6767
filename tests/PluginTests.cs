/*
 * Checks that loading reads SuitPrice from the written config while CosmeticPrice keeps 40, sets
 * up the log, and patches StartOfRound.Update. It also checks that the reserved key list is handed
 * out as a copy.
 */
using Xunit;

namespace MelvoDex.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingReadsSettingsFromTheConfigFile()
        {
            Host.Load();
            Assert.Equal(75, Plugin.SuitPrice.Value);
            Assert.Equal(40, Plugin.CosmeticPrice.Value);
            Assert.NotNull(Plugin.Log);
            var patches = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(StartOfRound), "Update"));
            Assert.Contains(Plugin.Guid, patches.Owners);
        }

        [Fact]
        public void OtherModsReadTheKeysTheKeybindsClaimAsACopy()
        {
            Host.Load();
            string[] keys = KeybindReservationApi.GetReservedKeyNames();
            Assert.Contains("P", keys);
            // The set's count equals the array length only if no key name repeats.
            Assert.Equal(keys.Length, new System.Collections.Generic.HashSet<string>(keys).Count);
            keys[0] = "changed";
            // Changing the returned array does not affect the next call's result.
            Assert.NotEqual("changed", KeybindReservationApi.GetReservedKeyNames()[0]);
        }
    }
}
