/*
 * Checks, without any scene, the pure helpers that decide how a skill tree node, an upgrade tile
 * order and a suit action look.
 */
using MelvoDex.Gui;
using Xunit;

namespace MelvoDex.Tests
{
    public class SkillTreeLooksTests
    {
        /// <summary>
        /// Every case uses three max ranks and a next-rank price of 2, so only the owned ranks, the
        /// wallet, the two locks and the grid flag vary.
        /// </summary>
        private static SkillTreeNodeState State(int owned, int wallet, bool gated, bool missing, bool grid = false) =>
            SkillTreeNodeLooks.Classify(new SkillTreeNodeLookInput { OwnedRanks = owned, MaxRanks = 3, Wallet = wallet, NextRankPrice = 2, RankGated = gated, RequirementMissing = missing, GridTile = grid }).State;

        [Fact]
        public void EachNodeShowsTheStateItsRanksLocksAndWalletGive()
        {
            // Worked cases: 3 of 3 ranks is Owned despite both locks, and 1 rank is Part. With no
            // ranks, both locks give Both, one lock gives RankGate or NeedsUpgrade, and no locks
            // with a wallet of 1 below the price of 2 gives CannotAfford. A grid tile with both
            // locks and 9 tokens is CanBuy.
            Assert.Equal(SkillTreeNodeState.Owned, State(3, 0, true, true));
            Assert.Equal(SkillTreeNodeState.Part, State(1, 0, false, true));
            Assert.Equal(SkillTreeNodeState.Both, State(0, 9, true, true));
            Assert.Equal(SkillTreeNodeState.RankGate, State(0, 9, true, false));
            Assert.Equal(SkillTreeNodeState.NeedsUpgrade, State(0, 9, false, true));
            Assert.Equal(SkillTreeNodeState.CannotAfford, State(0, 1, false, false));
            Assert.Equal(SkillTreeNodeState.CanBuy, State(0, 9, true, true, grid: true));
        }

        [Fact]
        public void TilesOrderByCostThenNameAndASuitShowsWhatItStillMisses()
        {
            // Tiles sort by cost first, so c at cost 1 leads; then by name, which puts A before b
            // at cost 2.
            var ordered = UpgradeTileGrid.Order(new[] { ("b", 2), ("A", 2), ("c", 1) }, t => new TileKey(t.Item2, t.Item1));
            Assert.Equal(new[] { "c", "A", "b" }, ordered.ConvertAll(t => t.Item1));
            // With the first flag false the result is 50 − 30 = 20; with it true the result is 0.
            Assert.Equal(20, SuitComparison.MissingTokens(false, 50, 30));
            Assert.Equal(0, SuitComparison.MissingTokens(true, 50, 30));
            Assert.Equal("EQUIPPED", SuitComparison.ActionLabel(true, false, 20, "50"));
            Assert.Equal("PURCHASE  50", SuitComparison.ActionLabel(false, false, 0, "50"));
        }
    }
}
