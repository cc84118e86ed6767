/*
 * Checks the public rule helpers with fixed inputs. It covers clutch eligibility and kill claims,
 * sender slots and epochs, name tag preview and modes, reconciling LGU and sprint values with
 * other mods, and when a late joiner's personal round starts. The kill ledger, the epoch guard,
 * the preview state and the ref arguments carry state between calls.
 */
using System.Collections.Generic;
using Xunit;

namespace MelvoDex.Tests
{
    public class PublicRulesTests
    {
        [Fact]
        public void ClutchNeedsEveryOtherEntrantDeadAndKillsCountOncePerEnemy()
        {
            // The two counts must be equal and nonzero: 3 of 3 passes, while 3 of 2 and 0 of 0
            // fail.
            Assert.True(ClutchXpPolicy.IsEligible(true, true, 3, 3));
            Assert.False(ClutchXpPolicy.IsEligible(true, true, 3, 2));
            Assert.False(ClutchXpPolicy.IsEligible(true, true, 0, 0));

            var ledger = new EnemyKillLedger();
            ledger.RecordLocalHit(7, 10f);
            // Enemy 7, hit at 10, is claimed once at 10.8 and refused on a repeat. Enemy 8, with
            // no recorded hit, is refused.
            Assert.True(ledger.TryClaimKill(7, 10.8f, 0.2f));
            Assert.False(ledger.TryClaimKill(7, 10.9f, 0.2f));
            Assert.False(ledger.TryClaimKill(8, 11f, 5f));
        }

        [Fact]
        public void RankEnvelopesComeFromTheSendersOwnSlotAndEpochsOnlyMoveForward()
        {
            var clients = new Dictionary<ulong, int> { [5] = 2 };
            // Client 5 holds slot 2, so only slot 2 resolves. Even the refused call writes 2 to
            // slot.
            Assert.True(ProgressionRankSlotRules.TryResolveSenderSlot(clients, 5, 2, out ulong slot));
            Assert.False(ProgressionRankSlotRules.TryResolveSenderSlot(clients, 5, 3, out slot));
            Assert.Equal(2UL, slot);
            Assert.False(ProgressionRankSlotRules.IsOccupiedPlayerSlot(clients, 3));

            var epochs = new CctvStatisticsEpochGuard();
            // In round 11 the first epoch, 7, is accepted and a different one, 8, is refused.
            // Round 12 refuses 7, takes 8, and 8 becomes current.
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

        [Fact]
        public void LguBonusesSitOnTheOtherModsValues()
        {
            // With the flag set, 18 minus 5 gives 13, and a zero fourth value leaves 18. With the
            // flag clear, the first value 10 is kept.
            Assert.Equal(13f, LguEffectComposition.ReconcileBase(10f, 15f, 18f, 5f, true));
            Assert.Equal(10f, LguEffectComposition.ReconcileBase(10f, 15f, 18f, 5f, false));
            Assert.Equal(18f, LguEffectComposition.ReconcileBase(10f, 15f, 18f, 0f, true));
            Assert.True(LguEffectComposition.IsHealthRankSynchronized(false, 2, false, 0));
            Assert.False(LguEffectComposition.IsHealthRankSynchronized(true, 2, true, 1));
            Assert.True(LguEffectComposition.CanReadLiveEffects(true, true, true, false));
            Assert.False(LguEffectComposition.CanReadLiveEffects(true, false, true, false));
            Assert.False(LguEffectComposition.CanReadLiveEffects(false, false, true, true));
        }

        [Fact]
        public void SprintTimeScalesAndKeepsWhatOthersAdded()
        {
            // Multipliers clamp to the range 0.5 to 3, and NaN becomes 1.
            Assert.Equal(3f, BaseSprintStaminaRules.ClampMultiplier(5f));
            Assert.Equal(0.5f, BaseSprintStaminaRules.ClampMultiplier(0.2f));
            Assert.Equal(1d, BaseSprintStaminaRules.ClampMultiplier(double.NaN));
            bool initialized = false;
            float additive = 0f, written = 0f;
            // The three calls share initialized, additive and written by ref, so each result
            // depends on the last one. With a multiplier of 1.5, the inputs 13, 19.5 and 11 give
            // 18.5, 19.5 and 16.5.
            Assert.Equal(18.5f, BaseSprintStaminaRules.ReconcileSprintTime(ref initialized, ref additive, ref written, 13f, 1.5f));
            Assert.Equal(19.5f, BaseSprintStaminaRules.ReconcileSprintTime(ref initialized, ref additive, ref written, 19.5f, 1.5f));
            Assert.Equal(16.5f, BaseSprintStaminaRules.ReconcileSprintTime(ref initialized, ref additive, ref written, 11f, 1.5f));
            float sprint = 16.5f;
            BaseSprintStaminaRules.Reset(ref initialized, ref additive, ref written, ref sprint);
            Assert.Equal(11f, sprint);
            // A negative extra leaves 16.5 as it is, while a positive 3 is added.
            Assert.Equal(16.5f, BaseSprintStaminaRules.ComposeWithBiggerLungs(16.5f, -2f));
            Assert.Equal(19.5f, BaseSprintStaminaRules.ComposeWithBiggerLungs(16.5f, 3f));
        }

        [Fact]
        public void APersonalRoundStartsOnceOnALiveLandedRound()
        {
            Assert.True(CctvLateJoinLifecycle.ShouldInitializePersonalRound(false, true, true, true, true, false, false));
            Assert.False(CctvLateJoinLifecycle.ShouldInitializePersonalRound(true, true, true, true, true, false, false));
            // Either the first flag or the last one being set refuses the round.
            Assert.False(CctvLateJoinLifecycle.ShouldInitializePersonalRound(false, true, true, true, true, false, true));
        }

        [Fact]
        public void OrbitRankTagsDrawOnlyInOrbitWithTheirMode()
        {
            Assert.True(PlayerNameTagRules.ShowsOrbitRankTags(PlayerNameTagMode.OrbitRankAndHover, true));
            Assert.False(PlayerNameTagRules.ShowsOrbitRankTags(PlayerNameTagMode.OrbitRankAndHover, false));
            Assert.False(PlayerNameTagRules.ShowsOrbitRankTags(PlayerNameTagMode.VanillaHoverOnly, true));
            // The local rank is still published in Off mode when the flag is true.
            Assert.True(PlayerNameTagRules.PublishesLocalOrbitRank(PlayerNameTagMode.Off, true));
            Assert.False(PlayerNameTagRules.PublishesLocalOrbitRank(PlayerNameTagMode.OrbitRankAndHover, false));
            Assert.Equal(PlayerNameTagMode.VanillaHoverOnly, PlayerNameTagRules.MigrateLegacyBool(false));
            Assert.Equal(PlayerNameTagMode.OrbitRankAndHover, PlayerNameTagRules.MigrateLegacyBool(true));
        }
    }
}
