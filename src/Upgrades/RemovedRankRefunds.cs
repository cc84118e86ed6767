/*
 * Works out token refunds for upgrade ranks that no longer exist in the tree, and moves Field
 * Mechanic's stored unique rank into its normal level. The two static tables of removed ranks
 * drive Plan. Plan reads the save's level and unique-level dictionaries without changing them and
 * returns one Grant per refunded rank. CarryOverFieldMechanicUniqueRank instead edits both
 * dictionaries in place. Plan prices each rank with the tier-plus-owned-ranks rule that
 * SingleUpgradeTree.RankPrice also uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelvoDex.Upgrades;

/// <summary>
/// Token refunds for the ranks 2.0.0 removed from the shipped tree.
/// </summary>
internal static class RemovedRankRefunds
{
    /// <summary>Field Mechanic's upgrade id.</summary>
    private const string FieldMechanicId = "turret_hacker";

    /// <summary>The level Field Mechanic carries over to for one unique rank, and for two or more.</summary>
    private static readonly int[] FieldMechanicUniqueMilestones = { 2, 3 };

    /// <summary>
    /// Drops Field Mechanic's unique rank from the save and, when one was owned, raises its level to
    /// the matching milestone unless the save already holds that level or more.
    /// </summary>
    internal static bool CarryOverFieldMechanicUniqueRank(
        IDictionary<string, int> levels,
        IDictionary<string, int> uniqueLevels)
    {
        // False means nothing changed: either dictionary is null, or the save holds no unique
        // entry for Field Mechanic.
        if (levels == null || uniqueLevels == null || !uniqueLevels.TryGetValue(FieldMechanicId, out int owned))
        {
            return false;
        }

        // The removed unique rank's storage is retired entirely instead of left as bank metadata.
        uniqueLevels.Remove(FieldMechanicId);
        // The entry is removed even for a zero or negative count, so the method reports a change
        // while granting no level.
        if (owned <= 0)
        {
            return true;
        }

        // One unique rank carries over as level 2; two or more as level 3.
        int carryRank = FieldMechanicUniqueMilestones[Math.Min(owned, FieldMechanicUniqueMilestones.Length) - 1];
        // A save that already has this level or a higher one keeps it, so the carry-over can only
        // raise the level.
        if (!levels.TryGetValue(FieldMechanicId, out int existing) || existing < carryRank)
        {
            levels[FieldMechanicId] = carryRank;
        }
        return true;
    }

    /// <summary>One removed upgrade and the range of its ranks that are refunded.</summary>
    private sealed class RemovedFullRanks
    {
        internal RemovedFullRanks(string id, string displayName, int tier, int firstRank, int lastRank) =>
            (Id, DisplayName, Tier, FirstRank, LastRank) = (id, displayName, tier, firstRank, lastRank);

        internal string Id { get; }
        internal string DisplayName { get; }
        internal int Tier { get; }
        internal int FirstRank { get; }
        internal int LastRank { get; }
    }

    /// <summary>
    /// Each row refunds ranks FirstRank through LastRank, but only those the save's level reached.
    /// Field Mechanic refunds only rank 3, which is the same key and level the carry-over above can
    /// set.
    /// </summary>
    private static readonly RemovedFullRanks[] FullRanks =
    {
        new("back_muscles", "Transporter", 1, 1, 3),
        new("protein_powder", "Pumping Iron", 2, 1, 3),
        new("thick_skin", "Resilience", 2, 1, 3),
        new("physical_conditioning", "Sprinter", 3, 1, 3),
        new("surefooted", "Surefooted", 3, 1, 3),
        new("better_scanner", "Field Optics", 1, 1, 3),
        new("quick_hands", "Quick Hands", 1, 1, 3),
        new("quota_guard", "Veteran", 4, 1, 3),
        new("shadow_step", "Shadow Step", 4, 2, 3),
        new("ping", "Ping", 2, 3, 3),
        new("turret_hacker", "Field Mechanic", 1, 3, 3),
    };

    /// <summary>One removed unique variant, refunded milestone by milestone.</summary>
    private sealed class RemovedVariant
    {
        internal RemovedVariant(string id, string displayName, string variantName, int tier, int[] milestones) =>
            (Id, DisplayName, VariantName, Tier, Milestones) = (id, displayName, variantName, tier, milestones);

        internal string Id { get; }
        internal string DisplayName { get; }
        internal string VariantName { get; }
        internal int Tier { get; }
        internal int[] Milestones { get; }
    }

    /// <summary>
    /// Milestones are cumulative rank counts. The n-th unique rank refunds the steps from the
    /// previous milestone (0 before the first) up to its own. A milestone not above the one before
    /// it gives zero tokens, and Plan skips it.
    /// </summary>
    private static readonly RemovedVariant[] UniqueRanks =
    {
        new("protein_powder", "Pumping Iron", "Stagger", 2, new[] { 2 }),
        new("surefooted", "Surefooted", "Firm Footing", 3, new[] { 1 }),
        new("better_scanner", "Field Optics", "Field Lighting", 1, new[] { 1, 2, 3 }),
    };

    /// <summary>One token grant.</summary>
    internal sealed class Grant
    {
        internal Grant(string grantId, int tokens, string upgradeId, string displayName, string detail) =>
            (GrantId, Tokens, UpgradeId, DisplayName, Detail) = (grantId, tokens, upgradeId, displayName, detail);

        internal string GrantId { get; }
        internal int Tokens { get; }
        internal string UpgradeId { get; }
        internal string DisplayName { get; }
        internal string Detail { get; }
    }

    /// <summary>What removed ranks the save's current levels built.</summary>
    internal static IReadOnlyList<Grant> Plan(IReadOnlyDictionary<string, int> levels, IReadOnlyDictionary<string, int> uniqueLevels)
    {
        // The list is created only when the first grant is added; with nothing to refund, the
        // method returns an empty array instead.
        List<Grant> plan = null;

        foreach (RemovedFullRanks full in FullRanks)
        {
            int owned = LevelOf(levels, full.Id);
            // Rank r costs StepPrice(tier, r - 1), the price paid when r - 1 ranks were owned.
            // Transporter (tier 1) at level 3 yields grants of 1, 2 and 3 tokens, and Shadow Step
            // (tier 4, ranks 2 to 3) at level 3 yields 5 and 6.
            for (int rank = full.FirstRank; rank <= full.LastRank && rank <= owned; rank++)
            {
                (plan ??= new()).Add(new Grant(
                    full.Id + "_tier" + Format(rank) + "_refund",
                    StepPrice(full.Tier, rank - 1),
                    full.Id,
                    full.DisplayName,
                    "level " + Format(rank)));
            }
        }

        foreach (RemovedVariant variant in UniqueRanks)
        {
            int owned = LevelOf(uniqueLevels, variant.Id);
            for (int rank = 1; rank <= variant.Milestones.Length && rank <= owned; rank++)
            {
                // Field Optics (tier 1, milestones 1, 2, 3) refunds 1, 2 and 3 tokens for unique
                // ranks 1 to 3. Pumping Iron (tier 2, milestone 2) refunds steps 0 and 1, which is
                // 2 + 3 = 5 tokens.
                int from = rank == 1 ? 0 : variant.Milestones[rank - 2];
                int tokens = 0;
                for (int step = from; step < variant.Milestones[rank - 1]; step++)
                {
                    tokens += StepPrice(variant.Tier, step);
                }

                if (tokens <= 0)
                {
                    continue;
                }

                (plan ??= new()).Add(new Grant(
                    variant.Id + "_unique" + Format(rank) + "_refund",
                    tokens,
                    variant.Id,
                    variant.DisplayName,
                    variant.VariantName + " level " + Format(rank)));
            }
        }

        return plan ?? (IReadOnlyList<Grant>)Array.Empty<Grant>();
    }

    private static int StepPrice(int tier, int fromRank) => tier + fromRank;

    /// <summary>
    /// A null dictionary, a missing id and a zero or negative level all count as nothing owned.
    /// </summary>
    private static int LevelOf(IReadOnlyDictionary<string, int> ranks, string id) =>
        ranks != null && ranks.TryGetValue(id, out int level) && level > 0 ? level : 0;

    /// <summary>
    /// Invariant formatting keeps grant ids and detail text identical under any current culture.
    /// </summary>
    private static string Format(int value) => value.ToString(CultureInfo.InvariantCulture);
}
