using System.Collections.Generic;
using Xunit;

namespace MelvoDex.Tests
{
    public class PublicRulesTests
    {
        [Fact]
        public void ClutchNeedsEveryOtherEntrantDeadAndKillsCountOncePerEnemy()
        {
            Assert.True(ClutchXpPolicy.IsEligible(true, true, 3, 3));
            Assert.False(ClutchXpPolicy.IsEligible(true, true, 3, 2));
            Assert.False(ClutchXpPolicy.IsEligible(true, true, 0, 0));

            var ledger = new EnemyKillLedger();
            ledger.RecordLocalHit(7, 10f);
            Assert.True(ledger.TryClaimKill(7, 10.8f, 0.2f));
            Assert.False(ledger.TryClaimKill(7, 10.9f, 0.2f));
            Assert.False(ledger.TryClaimKill(8, 11f, 5f));
        }

        [Fact]
        public void RankEnvelopesComeFromTheSendersOwnSlotAndEpochsOnlyMoveForward()
        {
            var clients = new Dictionary<ulong, int> { [5] = 2 };
            Assert.True(ProgressionRankSlotRules.TryResolveSenderSlot(clients, 5, 2, out ulong slot));
            Assert.False(ProgressionRankSlotRules.TryResolveSenderSlot(clients, 5, 3, out slot));
            Assert.Equal(2UL, slot);
            Assert.False(ProgressionRankSlotRules.IsOccupiedPlayerSlot(clients, 3));

            var epochs = new CctvStatisticsEpochGuard();
            epochs.BeginRound(11);
            Assert.True(epochs.TryAcceptHostEpoch(7, 11));
            Assert.False(epochs.TryAcceptHostEpoch(8, 11));
            epochs.BeginRound(12);
            Assert.False(epochs.TryAcceptHostEpoch(7, 12));
            Assert.True(epochs.TryAcceptHostEpoch(8, 12));
            Assert.True(epochs.IsCurrent(8, 12));
        }

        [Fact]
        public void NameTagPreviewOverridesTheSavedModeUntilCleared()
        {
            var preview = new PlayerNameTagPreviewState();
            preview.SetPreview(7, PlayerNameTagMode.Off);
            Assert.Equal(PlayerNameTagMode.OrbitRankAndHover, preview.Effective(PlayerNameTagMode.Off));
            preview.SetPreview(2, PlayerNameTagMode.Off);
            Assert.False(preview.HasPreview);
            Assert.True(PlayerNameTagRules.SuppressesAllVanillaBillboards(PlayerNameTagMode.Off));
        }
    }
}
