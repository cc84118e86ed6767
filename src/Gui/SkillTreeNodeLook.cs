/*
 * Holds the answer the node-look rules compute for one node: colour roles, alphas and mark flags
 * that drawing code reads. It also holds the fixed mark rects of a tier-tree plate. Every struct
 * here is read-only, and a look is built whole through its constructor.
 */
namespace MelvoDex.Gui;

/// <summary>
/// A colour role paired with the alpha to draw it at.
/// </summary>
internal readonly struct LookTint
{
    public readonly LookRole Role;
    public readonly float Alpha;

    public LookTint(LookRole role, float alpha)
    {
        Role = role;
        Alpha = alpha;
    }
}

/// <summary>
/// A colour role with a strength and an alpha; the plate fill uses it.
/// </summary>
internal readonly struct LookShade
{
    public readonly LookRole Role;
    public readonly float Strength;
    public readonly float Alpha;

    public LookShade(LookRole role, float strength, float alpha)
    {
        Role = role;
        Strength = strength;
        Alpha = alpha;
    }
}

/// <summary>
/// How a node reads once its owned ranks, the wallet and each requirement are
/// weighed. Grid rects and tier-tree plates each draw from this one answer.
/// </summary>
internal readonly struct SkillTreeNodeLook
{
    public SkillTreeNodeState State { get; }

    /// <summary>The plate art's own tint.</summary>
    public LookShade PlateFill { get; }

    public LookTint Frame { get; }
    public float NodeAlpha { get; }
    public LookTint Icon { get; }
    public bool ShowName { get; }
    public bool ShowPips { get; }
    public int GoldPips { get; }
    public bool ShowCheck { get; }
    public bool ShowLock { get; }
    public bool ShowChainMark { get; }

    /// <summary>The next-rank price chip, hidden once the node is owned or rank-gated.</summary>
    public bool ChipVisible { get; }

    /// <summary>Frame role of that chip; Locked unless the wallet covers the price.</summary>
    public LookRole ChipRole { get; }

    /// <summary>The small ownership/requirement mark.</summary>
    public SkillTreeSmallBadge Badge { get; }
    public LookRole BadgeFrameRole { get; }

    public SkillTreeNodeLook(
        SkillTreeNodeState state,
        LookShade plateFill,
        LookTint frame,
        float nodeAlpha,
        LookTint icon,
        bool showName,
        bool showPips,
        int goldPips,
        bool showCheck,
        bool showLock,
        bool showChainMark,
        bool chipVisible,
        LookRole chipRole,
        SkillTreeSmallBadge badge)
    {
        State = state;
        PlateFill = plateFill;
        Frame = frame;
        NodeAlpha = nodeAlpha;
        Icon = icon;
        ShowName = showName;
        ShowPips = showPips;
        GoldPips = goldPips;
        ShowCheck = showCheck;
        ShowLock = showLock;
        ShowChainMark = showChainMark;
        ChipVisible = chipVisible;
        ChipRole = chipRole;
        Badge = badge;
        // The badge frame reuses the chip's role, so a small badge reads Accent or Locked by the
        // same wallet test as the price chip.
        BadgeFrameRole = chipRole;
    }
}

/// <summary>Rects of the tier-tree plate marks for a plate of the given width.</summary>
internal readonly struct TierTreeMarks
{
    internal readonly TagRect Chip;
    internal readonly TagRect Check;
    internal readonly TagRect Lock;
    internal readonly TagRect Link;

    /// <summary>
    /// Every rect is offset from the plate's horizontal centre, width / 2. For a 120-wide plate the
    /// chip starts at 76, the check at 82, the lock at 85, and the link mark at 18, left of centre.
    /// </summary>
    internal TierTreeMarks(float width)
    {
        Chip = new TagRect(width / 2f + 16f, 0d, 20d, 21d);
        Check = new TagRect(width / 2f + 22f, 3d, 14d, 14d);
        Lock = new TagRect(width / 2f + 25f, 2d, 11d, 16d);
        Link = new TagRect(width / 2f - 42f, 5d, 12d, 12d);
    }
}
