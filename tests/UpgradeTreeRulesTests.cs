/*
 * Checks the upgrade tree rules with no game world: encoding and decoding the settings snapshot,
 * when class trees are offered, and how requirements are resolved and locks evaluated.
 */
using MelvoDex.Gui;
using MelvoDex.Upgrades;
using Xunit;

namespace MelvoDex.Tests
{
    public class UpgradeTreeRulesTests
    {
        [Fact]
        public void SettingsSnapshotRoundTripsAndRefusesBadPackets()
        {
            var settings = new UpgradeTreeSettings(LguUpgradeLayout.SingleTree, new[]
            {
                new System.Collections.Generic.KeyValuePair<string, UpgradeRowSettings>("ping", new UpgradeRowSettings(UpgradeTree.Single, new[] { "buddy_system" }, 2, new[] { 3 })),
            });
            // A round trip through Encode and TryDecode must give back equal content.
            byte[] packet = settings.Encode();
            Assert.True(UpgradeTreeSettings.TryDecode(packet, out UpgradeTreeSettings decoded, out _));
            Assert.True(decoded.ContentEquals(settings));

            // Setting the first byte to 9 makes decoding fail with an error that mentions the
            // version. A packet one byte short fails too.
            packet[0] = 9;
            Assert.False(UpgradeTreeSettings.TryDecode(packet, out _, out string error));
            Assert.Contains("version", error);
            Assert.False(UpgradeTreeSettings.TryDecode(settings.Encode()[..^1], out _, out _));
        }

        [Fact]
        public void PerksShowUnderEveryLayoutUnlessTheNativeUpgradesAreHidden()
        {
            // Class trees are available under the single tree layout when the first flag is false,
            // and not available under the class tree layout when it is true.
            Assert.True(LguCatalogLayout.ClassTreesAvailable(false, LguUpgradeLayout.SingleTree));
            Assert.False(LguCatalogLayout.ClassTreesAvailable(true, LguUpgradeLayout.ClassTrees));
        }

        [Fact]
        public void RequirementsAcrossTreesOrInLoopsAreDroppedWithANote()
        {
            // a and b require each other inside Ghost, forming a loop. c in Enforcer requires a,
            // which is in another tree, and nope, which the predicate reports as unknown.
            UpgradeTreeResolution resolution = UpgradeTreeRules.Resolve(new[]
            {
                new UpgradeRuleInput("a", "A", UpgradeTree.Ghost, true, new[] { "b" }, 1, 1),
                new UpgradeRuleInput("b", "B", UpgradeTree.Ghost, true, new[] { "a" }, 2, 1),
                new UpgradeRuleInput("c", "C", UpgradeTree.Enforcer, true, new[] { "a", "nope" }, 2, 1),
            }, id => id != "nope");
            // The cross-tree requirement is dropped as OtherTree, at least one loop edge is
            // dropped, and notes are produced.
            Assert.Contains(resolution.Ignored, i => i.RowId == "c" && i.RequirementId == "a" && i.Reason == IgnoredRequirementReason.OtherTree);
            Assert.Contains(resolution.Ignored, i => i.Reason == IgnoredRequirementReason.LoopEdge);
            Assert.NotEmpty(resolution.Notes);
            // Evaluate(0, 3, 2, …) with a at level 0 gives both Gate and Requires; Evaluate(1, 3,
            // 0, …) gives None.
            Assert.Equal(UpgradeLock.Gate | UpgradeLock.Requires, UpgradeTreeRules.Evaluate(0, 3, 2, new[] { "a" }, _ => 0));
            Assert.Equal(UpgradeLock.None, UpgradeTreeRules.Evaluate(1, 3, 0, new[] { "a" }, _ => 0));
        }
    }
}
