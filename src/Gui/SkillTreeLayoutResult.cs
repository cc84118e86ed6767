/*
 * Immutable inputs and outputs of skill-tree layout. SkillTreeLayoutNode carries an entry's
 * catalog order, tier, row and required ids. The layout turns these into SkillTreeNodeBox
 * positions, SkillTreeLine connectors, navigation points and a SkillTreeFit that records the width
 * the tree needs. SkillTreeLayoutResult bundles all of these with a delegate that redraws the same
 * tree at another spread. LineLayers sorts connector pieces into lit and dim groups. Row centres,
 * name wrapping and name spacing come from the static SkillTreeLayout helpers.
 */
using System.Collections.Generic;
using UnityEngine;
using MelvoDex.UpgradeRuntime;

namespace MelvoDex.Gui;

public sealed class SkillTreeLayoutNode {
    public SkillTreeLayoutNode(
        string id,
        string name,
        int catalogOrder,
        int tier,
        int row,
        IReadOnlyList<string> requires
    ) {
        Id = id;
        // The name is upper-cased once here, so later wrapping works on upper-case text; a null
        // name throws.
        Name = name.ToUpperInvariant();
        CatalogOrder = catalogOrder;
        Tier = tier;
        Row = row;
        Requires = requires;
    }
    public string Id { get; }
    public string Name { get; }
    public int CatalogOrder { get; }
    public int Tier { get; }
    public int Row { get; }
    /// <summary>
    /// Ids of the nodes this one depends on; a SkillTreeLine pairs such an id as RequirementId with
    /// this node as DependentId.
    /// </summary>
    public IReadOnlyList<string> Requires { get; }
}

public readonly struct SkillTreeNodeBox {
    /// <summary>
    /// Auto-sized box. A width above 54 gives a large box 110 tall with wrapped name lines. For
    /// example, width 88 gives height 110, while width 54 exactly gives height 54 and no name
    /// lines.
    /// </summary>
    internal SkillTreeNodeBox(SkillTreeLayoutNode node, double x, double width) {
        Id = node.Id;
        X = x;
        Y = SkillTreeLayout.RowCentre(node.Row);
        Width = width;
        Height = width > 54 ? 110 : 54;
        Row = node.Row;
        NameLines = width > 54 ? SkillTreeLayout.NameLines(node.Name, width) : System.Array.Empty<string>();
        NameSpacings = new double[NameLines.Length];
        // Each wrapped line gets its own spacing, computed against the box width.
        for (int i = 0; i < NameLines.Length; i++) NameSpacings[i] = SkillTreeLayout.NameSpacing(NameLines[i], width);
    }
    /// <summary>
    /// Explicit box for callers that already know position, height and name lines. NameSpacings is
    /// left as zeros of matching length, and null names throw.
    /// </summary>
    internal SkillTreeNodeBox(
        SkillTreeLayoutNode node,
        double x,
        double y,
        double width,
        double height,
        string[] names
    ) {
        Id = node.Id;
        X = x;
        Y = y;
        Width = width;
        Height = height;
        Row = node.Row;
        NameLines = names;
        NameSpacings = new double[names.Length];
    }
    public string Id { get; }
    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }
    /// <summary>
    /// Uses the same threshold as the first constructor, so Large matches whether that constructor
    /// built name lines.
    /// </summary>
    public bool Large => Width > 54;
    public int Row { get; }
    public string[] NameLines { get; }
    public double[] NameSpacings { get; }
}

/// <summary>
/// Connector from a required node to its dependent, running from (X0, Y0) to (X1, Y1).
/// </summary>
public readonly struct SkillTreeLine {
    public SkillTreeLine(
        string requirementId,
        string dependentId,
        SkillTreeLineKind kind,
        double x0,
        double y0,
        double x1,
        double y1
    ) {
        RequirementId = requirementId;
        DependentId = dependentId;
        Kind = kind;
        X0 = x0;
        Y0 = y0;
        X1 = x1;
        Y1 = y1;
    }
    public string RequirementId { get; }
    public string DependentId { get; }
    public SkillTreeLineKind Kind { get; }
    public double X0 { get; }
    public double Y0 { get; }
    public double X1 { get; }
    public double Y1 { get; }
}

public sealed class SkillTreeFit {
    internal SkillTreeFit(
        double need,
        int order,
        IReadOnlyList<string> shrunk,
        string overflowCandidateId
    ) {
        Need = need;
        Order = order;
        Shrunk = shrunk;
        OverflowCandidateId = overflowCandidateId;
    }
    public double Need { get; }
    /// <summary>
    /// A need of up to 673.99 fits, so 673.5 fits and 674 does not.
    /// </summary>
    public bool Fits => Need <= 673.99;
    public int Order { get; }
    public IReadOnlyList<string> Shrunk { get; }
    public string OverflowCandidateId { get; }
}

public sealed class SkillTreeLayoutResult {
    /// <summary>
    /// Rebuilds the whole layout for a given spread. It is captured at construction so WithSpread
    /// can lay out again without the inputs being passed in a second time.
    /// </summary>
    private readonly System.Func<double, SkillTreeLayoutResult> draw;

    internal SkillTreeLayoutResult(
        SkillTreeNodeBox[] nodes,
        SkillTreeLine[] lines,
        SkillTreeNavPoint[] navPoints,
        SkillTreeFit fit,
        double outerWidth,
        double spread,
        System.Func<double, SkillTreeLayoutResult> draw
    ) {
        Nodes = nodes;
        Lines = lines;
        NavPoints = navPoints;
        Fit = fit;
        OuterWidth = outerWidth;
        Spread = spread;
        this.draw = draw;
    }
    public IReadOnlyList<SkillTreeNodeBox> Nodes { get; }
    public IReadOnlyList<SkillTreeLine> Lines { get; }
    public double Need => Fit.Need;
    public int Order => Fit.Order;
    public IReadOnlyList<string> Shrunk => Fit.Shrunk;
    public bool Fits => Fit.Fits;
    public double OuterWidth { get; }
    public IReadOnlyList<SkillTreeNavPoint> NavPoints { get; }
    public double Spread { get; }
    /// <summary>
    /// Need, Order, Shrunk and Fits all read through this private fit.
    /// </summary>
    private SkillTreeFit Fit { get; }
    /// <summary>
    /// Uses exact double equality: only an identical spread reuses this instance, and any other
    /// value, however close, runs a full redraw.
    /// </summary>
    public SkillTreeLayoutResult WithSpread(double spread) => spread == Spread ? this : draw(spread);
}

public readonly struct TagRect {
    public TagRect(double left, double top, double width, double height) {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }
    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }
}

/// <summary>
/// Lit and Dim hold rectangles, while LitExtra and DimExtra hold whole connector lines, each split
/// into lit and dim groups.
/// </summary>
public sealed class LineLayers {
    internal LineLayers(
        TagRect[] lit,
        TagRect[] dim,
        SkillTreeLine[] litExtra,
        SkillTreeLine[] dimExtra
    ) {
        Lit = lit;
        Dim = dim;
        LitExtra = litExtra;
        DimExtra = dimExtra;
    }
    public IReadOnlyList<TagRect> Lit { get; }
    public IReadOnlyList<TagRect> Dim { get; }
    public IReadOnlyList<SkillTreeLine> LitExtra { get; }
    public IReadOnlyList<SkillTreeLine> DimExtra { get; }
}
