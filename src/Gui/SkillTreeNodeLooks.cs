/*
 * Turns a node's owned ranks, max ranks, wallet, price, requirement flag and rank-gate flag into
 * one SkillTreeNodeLook. Classify picks a single state in priority order and derives every tint,
 * alpha and mark from that state. TierTree then takes a Classify result and rewrites frame, icon,
 * alpha and marks for tier plates, keeping state, fill, pips and chip role.
 */
namespace MelvoDex.Gui;

/// <summary>
/// Decides every node's look for the grid; the tier tree reworks a few marks of
/// that answer for its own plates.
/// </summary>
internal static class SkillTreeNodeLooks
{
    /// <summary>
    /// Node alpha for the locked states and for CannotAfford; every other state draws at 1.
    /// </summary>
    public const float DimNodeAlpha = 0.55f;

    /// <summary>
    /// The tier tree's reading of a grid look: an unowned rank-gated node reads
    /// bright, an unowned node missing a requirement draws the lock and chain
    /// marks, and no small badge is drawn.
    /// </summary>
    internal static SkillTreeNodeLook TierTree(in SkillTreeNodeLookInput input, in SkillTreeNodeLook look)
    {
        // Reads the raw input flags, not the grid-filtered ones Classify uses, and treats a node
        // as started only when OwnedRanks is nonzero.
        bool chain = input.RequirementMissing && input.OwnedRanks == 0;
        bool owned = input.OwnedRanks >= input.MaxRanks;
        bool gated = input.RankGated && input.OwnedRanks == 0;
        // The tier plate shows the chip unless the node is full or draws the chain. A rank-gated
        // node with no missing requirement therefore shows a price here, while Classify hides it.
        return new SkillTreeNodeLook(
            look.State,
            look.PlateFill,
            gated ? new LookTint(LookRole.Accent, 0.95f) : look.Frame,
            gated ? 1f : look.NodeAlpha,
            gated ? new LookTint(LookRole.Accent, 1f) : look.Icon,
            true,
            true,
            look.GoldPips,
            owned,
            chain,
            chain,
            !owned && !chain,
            look.ChipRole,
            SkillTreeSmallBadge.None);
    }

    public static SkillTreeNodeLook Classify(in SkillTreeNodeLookInput input)
    {
        int max = input.MaxRanks;
        // Negative owned ranks count as zero. With MaxRanks 0 every node reads Owned.
        int owned = input.OwnedRanks < 0 ? 0 : input.OwnedRanks;
        bool hasWallet = input.Wallet >= input.NextRankPrice;
        // Grid tiles ignore requirements and rank gates, so a grid tile only reaches Owned, Part,
        // CanBuy or CannotAfford.
        bool requirementMissing = !input.GridTile && input.RequirementMissing;
        bool rankGated = !input.GridTile && input.RankGated;

        SkillTreeNodeState state;
        // First match wins. Ownership outranks every lock, so a partly owned node reads Part even
        // when a requirement is missing.
        if (owned >= max)
        {
            state = SkillTreeNodeState.Owned;
        }
        else if (owned > 0)
        {
            state = SkillTreeNodeState.Part;
        }
        else if (rankGated && requirementMissing)
        {
            state = SkillTreeNodeState.Both;
        }
        else if (rankGated)
        {
            state = SkillTreeNodeState.RankGate;
        }
        else if (requirementMissing)
        {
            state = SkillTreeNodeState.NeedsUpgrade;
        }
        else
        {
            state = hasWallet ? SkillTreeNodeState.CanBuy : SkillTreeNodeState.CannotAfford;
        }

        // locked covers the three gate and requirement states, blocked the two with a rank gate,
        // and chained the two with a missing requirement. lockMarked adds CannotAfford for
        // dimming.
        bool locked = state == SkillTreeNodeState.NeedsUpgrade
            || state == SkillTreeNodeState.RankGate
            || state == SkillTreeNodeState.Both;
        bool blocked = state == SkillTreeNodeState.RankGate || state == SkillTreeNodeState.Both;
        bool chained = state == SkillTreeNodeState.NeedsUpgrade || state == SkillTreeNodeState.Both;
        bool lockMarked = locked || state == SkillTreeNodeState.CannotAfford;

        // The price chip hides once the node is owned or rank-gated. A grid tile
        // always shows it; a plate shows it where the price differs from its
        // clamped row. A small plate missing a requirement shows none.
        bool chipVisible;
        if (blocked || state == SkillTreeNodeState.Owned)
        {
            chipVisible = false;
        }
        else if (input.GridTile)
        {
            chipVisible = true;
        }
        else
        {
            // Plate rows clamp to 1..4, and the chip hides when the price equals the clamped row.
            // Row 2 with price 2 hides it and price 3 shows it; Row 0 clamps to 1, so price 1
            // hides it.
            int row = input.Row < 1 ? 1 : input.Row > 4 ? 4 : input.Row;
            chipVisible = input.NextRankPrice != row || (input.Row == 4 && input.NextRankPrice > 4);
        }
        // Small plates missing a requirement drop the chip after the row test, which also keeps
        // their badge from becoming Price.
        if (!input.Large && !input.GridTile && state == SkillTreeNodeState.NeedsUpgrade)
        {
            chipVisible = false;
        }

        LookShade plateFill = state switch
        {
            SkillTreeNodeState.Part => new LookShade(LookRole.Accent, 0.12f, 0.96f),
            SkillTreeNodeState.Owned => new LookShade(LookRole.Accent, 0.2f, 0.96f),
            _ => new LookShade(LookRole.BgInput, 0.45f, 0.94f)
        };

        LookTint frame = state == SkillTreeNodeState.CannotAfford
            ? new LookTint(LookRole.Accent, 0.45f)
            : locked
                ? new LookTint(LookRole.Locked, 0.5f)
                : new LookTint(LookRole.Accent, 0.95f);

        // Owned is matched before the locked guard, so a full node's icon is gold.
        LookTint icon = state switch
        {
            SkillTreeNodeState.Owned => new LookTint(LookRole.Gold, 1f),
            _ when locked => new LookTint(LookRole.Locked, 0.5f),
            _ => new LookTint(LookRole.Accent, 1f)
        };

        SkillTreeSmallBadge badge = SkillTreeSmallBadge.None;
        // Only small non-grid plates carry a badge, chosen as check, then lock, then price. Large
        // plates and grid tiles get None.
        if (!input.Large && !input.GridTile)
        {
            if (owned >= max)
            {
                badge = SkillTreeSmallBadge.Check;
            }
            else if (blocked)
            {
                badge = SkillTreeSmallBadge.Lock;
            }
            else if (chipVisible)
            {
                badge = SkillTreeSmallBadge.Price;
            }
        }

        // Gold pips cap at max ranks, and name and pips hide only in the rank-gated states.
        return new SkillTreeNodeLook(
            state,
            plateFill,
            frame,
            lockMarked ? DimNodeAlpha : 1f,
            icon,
            !blocked,
            !blocked,
            owned > max ? max : owned,
            owned >= max,
            blocked,
            chained,
            chipVisible,
            hasWallet ? LookRole.Accent : LookRole.Locked,
            badge);
    }
}
