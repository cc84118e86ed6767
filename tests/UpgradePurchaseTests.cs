/*
 * Tests three things in a hosted world: buying upgrade ranks through the upgrade API and the
 * menu's price helpers, a joined client waiting for the host's tree rules, and ranks in a save
 * being turned back into tokens on load. Nodes are looked up by id in the manager's node list,
 * cast to a List, whose Find gives null for an unknown id.
 */
using System.IO;
using MelvoDex.Example;
using MelvoDex.Gui;
using MelvoDex.Upgrades;
using Unity.Netcode;
using Xunit;

namespace MelvoDex.Tests
{
    public class UpgradePurchaseTests
    {
        private static ZENRIRIXUpgradeNode Node(string id) =>
            ((System.Collections.Generic.List<ZENRIRIXUpgradeNode>)ZENRIRIXUpgradeManager.GetUpgradeNodes()).Find(n => n.Id == id);

        [Fact]
        public void BuyingARankPaysItsPriceAndARefusalSaysWhy()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile5");
            try
            {
                // Grants 4 tokens to the connected players before buying.
                ExternalTokenGrantApi.TryGrantConnectedPlayers(new ExternalTokenGrantRequest(4, "test", "upgrades", null));
                int wallet = ProgressionApi.AvailableTokens;
                // An expected price of 7 that differs from the rank's price is refused as
                // PriceChanged. Without an expected price, the first sixth_sense rank is bought
                // for 1 token.
                Assert.Equal(ZENRIRIXUpgradePurchaseResult.PriceChanged, UpgradeApi.TriggerUpgradeRankup(Node("sixth_sense"), 7));
                Assert.Equal(ZENRIRIXUpgradePurchaseResult.Purchased, UpgradeApi.TriggerUpgradeRankup(Node("sixth_sense")));
                Assert.Equal(1, Node("sixth_sense").GetCurrentLevel());
                Assert.Equal(wallet - 1, ProgressionApi.AvailableTokens);
                // Each refusal names its cause: a locked node, a null node, and an empty wallet
                // once light_feet ranks have been bought for as long as the wallet covered the
                // next one.
                Assert.Equal(ZENRIRIXUpgradePurchaseResult.Locked, UpgradeApi.TriggerUpgradeRankup(Node("lone_wolf")));
                Assert.Equal(ZENRIRIXUpgradePurchaseResult.UnknownUpgrade, UpgradeApi.TriggerUpgradeRankup(null));
                // lgu_stimpack is not in the node list at all.
                Assert.Null(Node("lgu_stimpack"));
                while (ProgressionApi.AvailableTokens >= Node("light_feet").NextRankPrice(Node("light_feet").GetCurrentLevel()))
                    UpgradeApi.TriggerUpgradeRankup(Node("light_feet"));
                Assert.Equal(ZENRIRIXUpgradePurchaseResult.NotEnoughTokens, UpgradeApi.TriggerUpgradeRankup(Node("light_feet")));
            }
            finally { GameWorld.Stop(); }
        }

        [Fact]
        public void TheMenuPricesTheNextRankAndShowsNoPriceOnceMaxed()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile10");
            try
            {
                ExternalTokenGrantApi.TryGrantConnectedPlayers(new ExternalTokenGrantRequest(20, "test", "pricing", null));
                ZENRIRIXUpgradeNode node = Node("chameleon");
                // The first chameleon rank costs 1, and deducting one token more than the
                // spendable balance fails.
                Assert.Equal(1, PurchaseMenu.ComputeEffectivePrice(node));
                Assert.False(PurchaseMenu.TryDeductCurrency(PurchaseMenu.SafeCurrency() + 1));
                // The loop runs MaxUpgrade + 1 times, for example three purchases for a MaxUpgrade
                // of 2, each passing the current price as the expected one. Afterwards the price
                // is int.MaxValue and a further rankup reports MaxLevel.
                for (int rank = 0; rank <= node.MaxUpgrade; rank++)
                    Assert.Equal(ZENRIRIXUpgradePurchaseResult.Purchased, UpgradeApi.TriggerUpgradeRankup(Node("chameleon"), PurchaseMenu.ComputeEffectivePrice(Node("chameleon"))));
                Assert.Equal(int.MaxValue, PurchaseMenu.ComputeEffectivePrice(Node("chameleon")));
                Assert.Equal(ZENRIRIXUpgradePurchaseResult.MaxLevel, UpgradeApi.TriggerUpgradeRankup(Node("chameleon")));
                // A price of 0 is shown as FREE.
                Assert.Equal("FREE", PurchaseMenu.FormatPurchasePrice(0));
            }
            finally { GameWorld.Stop(); }
        }

        [Fact]
        public void AJoinedClientWaitsForTheHostsRulesBeforeBuying()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile5");
            // Captures the host's rules as bytes before the world restarts as client 3.
            byte[] hostRules = UpgradeTreeSettingsSource.Select(ZENRIRIXUpgradeCatalog.Capture()).Encode();
            GameWorld.Start(host: false, clientId: 3);
            try
            {
                // A client without the host's rules refuses purchases as RulesPending.
                Assert.Equal(ZENRIRIXUpgradePurchaseResult.RulesPending, ZENRIRIXUpgradeManager.Purchase("sixth_sense"));
                UnityEngine.EngineLoop.Tick();
                using var writer = new FastBufferWriter(hostRules.Length + 4, Unity.Collections.Allocator.Temp);
                // The packet is an int length followed by that many bytes, which is why the buffer
                // has 4 extra bytes. This one leaves out the last rule byte and states the shorter
                // length, so the client keeps waiting.
                writer.WriteValueSafe(hostRules.Length - 1);
                for (int i = 0; i < hostRules.Length - 1; i++) writer.WriteValueSafe(hostRules[i]);
                GameWorld.Receive("MelvoDex.UpgradeTreeSync.SnapshotClientRpc", 0, writer.ToArray());
                Assert.True(UpgradeTreeSettingsSource.PurchasesWaitingForHost);

                using var whole = new FastBufferWriter(hostRules.Length + 4, Unity.Collections.Allocator.Temp);
                // The full snapshot switches the rules source to Host. The purchase then fails on
                // the save rather than on the rules.
                whole.WriteValueSafe(hostRules.Length);
                foreach (byte b in hostRules) whole.WriteValueSafe(b);
                GameWorld.Receive("MelvoDex.UpgradeTreeSync.SnapshotClientRpc", 0, whole.ToArray());
                Assert.Equal(UpgradeRulesSource.Host, UpgradeTreeSettingsSource.Source);
                Assert.Equal(ZENRIRIXUpgradePurchaseResult.SaveUnavailable, ZENRIRIXUpgradeManager.Purchase("sixth_sense"));
            }
            finally { GameWorld.Stop(); }
            // Stopping the world puts the rules source back to Local.
            Assert.Equal(UpgradeRulesSource.Local, UpgradeTreeSettingsSource.Source);
        }

        [Fact]
        public void RemovedRanksAreRefundedOnceWhenTheSaveLoads()
        {
            Host.Load();
            Directory.CreateDirectory(PlayerLevelStore.FolderPath);
            // The save holds zero tokens and mixes names with spaces and capitals with snake_case
            // ids, under both level= and unique= lines.
            File.WriteAllLines(Path.Combine(PlayerLevelStore.FolderPath, "LCSaveFile6.txt"),
                new[] { "tokens=0", "level=Shadow Step=3", "level=quota_guard=2", "level=Field Mechanic=1", "unique=turret_hacker=2", "unique=better_scanner=1" });
            GameWorld.Start(saveFile: "LCSaveFile6");
            try
            {
                // Every token in the wallet therefore comes from refunded ranks, summing to 24.
                // shadow_step keeps one rank, turret_hacker keeps two but leaves the unique
                // levels, and quota_guard drops to none.
                Assert.Equal(11 + 9 + 3 + 1, ProgressionApi.AvailableTokens);
                Assert.Equal(1, ZENRIRIXUpgradeManager.GetLevel("shadow_step"));
                Assert.Equal(2, ZENRIRIXUpgradeManager.GetLevel("turret_hacker"));
                Assert.False(PlayerLevelStore.Get().uniqueLevels.ContainsKey("turret_hacker"));
                Assert.Equal(0, ZENRIRIXUpgradeManager.GetLevel("quota_guard"));
            }
            finally { GameWorld.Stop(); }
        }
    }
}
