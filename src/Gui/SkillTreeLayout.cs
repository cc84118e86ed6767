/*
 * Lays out a four-row upgrade tree from the bottom up. A solver turns cards and their requirements
 * into per-row elements and difference constraints between element centres. The elements are
 * cards, cells pinned under raised roots, and thin lane cells where a link skips rows. Measure and
 * Compute both build the solver and call Select, which tries root orders until one packs within
 * the panel width, shrinking lone roots if none does. Measure only reports that fit; Compute also
 * solves smoothed positions, centres narrow trees and draws cards and lines at spread 1, in a
 * result that can redraw itself at other spreads. The other public helpers wrap and size card
 * titles, clip lines around cards, merge line strips into rectangles and place the focus tag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelvoDex.Gui;

public static class SkillTreeLayout
{
    /// <summary>
    /// Panel coordinates in pixels with y growing downward; row 1 is the bottom row, as RowCentre
    /// shows.
    /// </summary>
    public const double TreeLeft = 430d;
    public const double TreeRight = 1202d;
    public const double TreeTop = 236d;
    public const double TreeBottom = 912d;
    public const double TreeWidth = TreeRight - TreeLeft;
    public const double ContentTop = TreeTop + 60d;
    public const double NodeLeft = TreeLeft + 90d;
    public const double NodeRight = TreeRight - 8d;
    public const double NodeBottom = TreeBottom - 8d;
    /// <summary>
    /// Equals NodeRight - NodeLeft (1194 - 520), the horizontal span cards may occupy.
    /// </summary>
    public const double AvailableWidth = 674d;
    public const double GutterLeft = 438d;
    public const double GutterWidth = 76d;
    public const double GutterHeight = 110d;
    public const double LargeWidth = 112d;
    public const double LargeHeight = 110d;
    public const double SmallSize = 54d;
    public const double RowPitch = 150.5;
    public const double LineWidth = 3d;
    public const double TagHeight = 36d;

    /// <summary>
    /// Horizontal gaps between neighbours in a row: Gap between cards, LinkGap before a same-row
    /// child of its left neighbour, LaneGap next to a lane cell.
    /// </summary>
    private const double Gap = 8d;
    private const double LinkGap = 24d;
    private const double LaneWidth = 3d;
    private const double LaneGap = 5d;
    /// <summary>
    /// A measured width fits when it is at most FitLimit, just under AvailableWidth.
    /// </summary>
    private const double FitLimit = 673.99;
    /// <summary>
    /// 857, the point narrow trees are centred on and the point Draw scales about when a spread
    /// exceeds the widest allowed.
    /// </summary>
    private const double NodeMiddle = (NodeLeft + NodeRight) / 2d;

    /// <summary>
    /// Row centres step up by RowPitch from the bottom: row 1 is 904 - 75.25 = 828.75, row 4 is 904
    /// - 526.75 = 377.25.
    /// </summary>
    public static double RowCentre(int row) => NodeBottom - (row - 0.5) * RowPitch;

    /// <summary>
    /// Scales an x's distance from TreeLeft: spread 1 leaves x unchanged, spread 1.5 moves 530 to
    /// 580.
    /// </summary>
    public static double SpreadX(double x, double spread) => TreeLeft + (x - TreeLeft) * spread;

    /// <summary>
    /// Greedily packs words, joining a word to the previous line while the joined text fits in
    /// width - 10 at spacing -1, that is 10n + 1 px for n characters. At width 112 a line holds up
    /// to 10 characters including spaces. A word longer than the limit still gets its own unbroken
    /// line.
    /// </summary>
    public static string[] NameLines(string name, double width)
    {
        List<string> lines = [];
        // A null separator array splits on whitespace, and RemoveEmptyEntries drops runs of it; an
        // empty or blank name gives no lines.
        foreach (var word in name.Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries))
        {
            int last = lines.Count - 1;
            if (last >= 0
                && LineWidthAt(lines[last].Length + 1 + word.Length, -1d) <= width - 10d)
            {
                lines[last] += " " + word;
            }
            else
            {
                lines.Add(word);
            }
        }
        return [.. lines];
    }

    /// <summary>
    /// Letter spacing for drawing one line: 0 when 11 px per character fits in width - 10,
    /// otherwise the negative spacing that closes the gap, never below -1. For 10 characters at
    /// width 112 that is (102 - 110) / 9 ≈ -0.89; 11 characters would need -1.9 and get -1.
    /// </summary>
    public static double NameSpacing(string line, double width)
    {
        double natural = LineWidthAt(line.Length, 0d);
        return natural <= width - 10d
            ? 0d
            : System.Math.Max(-1d, (width - 10d - natural) / System.Math.Max(1, line.Length - 1));
    }

    /// <summary>
    /// Estimated width of length characters at 11 px each, plus the spacing between each adjacent
    /// pair.
    /// </summary>
    private static double LineWidthAt(int length, double spacing) => 11 * length + spacing * (length - 1);

    /// <summary>
    /// Smallest large-card width at which the name packs into at most two lines that each fit at
    /// spacing -1, searched from 112 upward in 2 px steps. A 12-character word needs 10 × 12 + 1 =
    /// 121 ≤ width - 10, so the result is 132; an empty name returns 112.
    /// </summary>
    public static double LargeWidthForName(string name)
    {
        string[] words = name.Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries);
        double width = LargeWidth;
        // The loop ends because a wide enough width puts every word on one line that fits.
        while (true)
        {
            int lines = 0;
            int length = 0;
            bool spreads = true;
            foreach (var word in words)
            {
                // Same joining rule as NameLines, tracking only the current line's length.
                if (lines > 0 && LineWidthAt(length + 1 + word.Length, -1d) <= width - 10d)
                {
                    length += 1 + word.Length;
                }
                else
                {
                    lines++;
                    length = word.Length;
                }
                // Checked after every word, so one overlong word alone forces another widening.
                if (LineWidthAt(length, -1d) > width - 10d)
                {
                    spreads = false;
                }
            }
            if (lines <= 2 && spreads)
            {
                return width;
            }
            width += 2d;
        }
    }

    /// <summary>
    /// Only picks the root order and reports it; no positions are solved.
    /// </summary>
    public static SkillTreeFit Measure(IReadOnlyList<SkillTreeLayoutNode> nodes)
    {
        Solver solver = new(nodes);
        solver.Select();
        return solver.Fit();
    }

    public static string FormatOverflowLog(string treeName, double need, string movedName)
    {
        // Rounds half-to-even, so a need of 674.5 reads 674 and 675.5 reads 676.
        string rounded =
            System.Math.Round(need, 0, System.MidpointRounding.ToEven).ToString("0", CultureInfo.InvariantCulture);
        return $"Perks tree {treeName.ToUpperInvariant()} is {rounded} px wide, "
             + $"{AvailableWidth:0} px fit; {movedName.ToUpperInvariant()} moved to GENERAL.";
    }

    /// <summary>
    /// Runs the same selection as Measure, then solves positions; Positions throws
    /// InvalidOperationException when the constraints cannot all hold within the bounds.
    /// </summary>
    public static SkillTreeLayoutResult Compute(IReadOnlyList<SkillTreeLayoutNode> nodes)
    {
        Solver solver = new(nodes);
        solver.Select();
        return solver.Geometry();
    }

    // Cuts the lines that run through cards down to the gaps left between them, so no amber line sits
    // where the UI overlays it.
    internal static SkillTreeLine[] ClipLines(
        IReadOnlyList<SkillTreeLine> lines, IReadOnlyList<TagRect> cards)
    {
        List<SkillTreeLine> result = [];
        List<(double Start, double End)> hidden = [];
        foreach (var line in lines)
        {
            hidden.Clear();
            double dx = line.X1 - line.X0;
            double dy = line.Y1 - line.Y0;
            foreach (var card in cards)
            {
                // Each card hides a parameter range [start, end] of the line, with 0 at (X0, Y0)
                // and 1 at (X1, Y1), narrowed by both axes in turn against the card grown by 1.5
                // px on each side.
                double start = 0d, end = 1d;
                const double degree = 1.5;
                bool crosses =
                    ClipAxis(line.X0, dx, card.Left - degree, card.Left + card.Width + degree, ref start, ref end)
                    && ClipAxis(line.Y0, dy, card.Top - degree, card.Top + card.Height + degree, ref start, ref end);
                if (crosses)
                {
                    hidden.Add((start, end));
                }
            }
            // Sorting by start lets one cursor walk the line once; hidden ranges may overlap, so
            // the cursor only moves forward through Max.
            hidden.Sort((a, b) => a.Start.CompareTo(b.Start));

            double cursor = 0d;
            // Drops pieces of 1e-6 or less, which includes the reversed range produced when a
            // hidden range starts before the cursor.
            void Emit(double start, double end)
            {
                if (end - start <= 1e-06)
                {
                    return;
                }
                result.Add(new SkillTreeLine(line.RequirementId, line.DependentId, line.Kind,
                    line.X0 + dx * start, line.Y0 + dy * start,
                    line.X0 + dx * end, line.Y0 + dy * end));
            }
            // Example: a horizontal line from x 0 to 100 across a card spanning 40..60 hides
            // 0.385..0.615, leaving pieces 0..38.5 and 61.5..100.
            foreach (var (start, end) in hidden)
            {
                Emit(cursor, start);
                cursor = System.Math.Max(cursor, end);
            }
            Emit(cursor, 1d);
        }
        return [.. result];
    }

    // Slab clipping: narrows [start, end] to the part of the segment inside one axis range.
    private static bool ClipAxis(
        double origin, double delta, double low, double high, ref double start, ref double end)
    {
        // A line parallel to this axis is inside only if its fixed coordinate lies strictly within
        // the range; start and end are left as they are.
        if (System.Math.Abs(delta) < 1e-06)
        {
            return origin > low && origin < high;
        }
        // first and second are where the line meets low and high; a negative delta reverses them,
        // hence the Min and Max below.
        double first = (low - origin) / delta;
        double second = (high - origin) / delta;
        start = System.Math.Max(start, System.Math.Min(first, second));
        end = System.Math.Min(end, System.Math.Max(first, second));
        return start < end;
    }

    // Splits the lines into lit and unlit strips by whether their requirement is owned and merges each
    // set into rectangles; extra lines stay lines.
    public static LineLayers LineRects(SkillTreeLayoutResult layout, System.Func<string, bool> requirementOwned,
        double width = 3d)
    {
        List<TagRect> lit = [];
        List<TagRect> unlit = [];
        List<SkillTreeLine> litExtras = [];
        List<SkillTreeLine> unlitExtras = [];
        foreach (var line in layout.Lines)
        {
            // requirementOwned is called once per line, Extra lines included.
            bool owned = requirementOwned(line.RequirementId);
            if (line.Kind == SkillTreeLineKind.Extra)
            {
                (owned ? litExtras : unlitExtras).Add(line);
                continue;
            }
            // Only exactly vertical lines become tall strips; any other line is taken as
            // horizontal at Y0 and becomes a strip width px tall, centred on it.
            TagRect rect = line.X0 == line.X1
                ? new TagRect(line.X0 - width / 2d, System.Math.Min(line.Y0, line.Y1), width,
                    System.Math.Abs(line.Y1 - line.Y0))
                : new TagRect(System.Math.Min(line.X0, line.X1), line.Y0 - width / 2d,
                    System.Math.Abs(line.X1 - line.X0), width);
            // A zero-length line gives an empty strip and is skipped, so UnionRects sees only real
            // area.
            if (rect.Width <= 0d || rect.Height <= 0d)
            {
                continue;
            }
            (owned ? lit : unlit).Add(rect);
        }
        return new LineLayers(UnionRects(lit), UnionRects(unlit), [.. litExtras], [.. unlitExtras]);
    }

    // Merges strips into rectangles: within each horizontal band overlapping spans join, and a span that
    // continues the same extent from the band above extends that rectangle.
    private static TagRect[] UnionRects(List<TagRect> input)
    {
        // Every strip top and bottom is a band edge; between two consecutive edges the set of
        // strips covering the band does not change.
        List<double> edges = new(input.Count * 2);
        foreach (var rect in input)
        {
            edges.Add(rect.Top);
            edges.Add(rect.Top + rect.Height);
        }
        edges.Sort();
        List<TagRect> output = [];
        List<TagRect> slice = new(input.Count);
        // The horizontal extent -> index of the growing rectangle carrying it this slice.
        Dictionary<(double Left, double Right), int> growing = [];
        Dictionary<(double Left, double Right), int> next = [];
        for (int band = 1; band < edges.Count; band++)
        {
            double top = edges[band - 1];
            double bottom = edges[band];
            // Equal edges from strips sharing a top or bottom give empty bands.
            if (top == bottom)
            {
                continue;
            }
            slice.Clear();
            foreach (var rect in input)
            {
                // Takes strips overlapping the band's open interval; one ending exactly at top is
                // excluded.
                if (rect.Top < bottom && rect.Top + rect.Height > top)
                {
                    slice.Add(rect);
                }
            }
            // Sorting by left lets overlapping or touching strips merge in a single pass.
            slice.Sort((a, b) => a.Left.CompareTo(b.Left));
            next.Clear();
            for (int i = 0; i < slice.Count; i++)
            {
                double left = slice[i].Left;
                double right = left + slice[i].Width;
                // Join every rectangle whose span starts inside or against the one in hand.
                while (i + 1 < slice.Count && slice[i + 1].Left <= right)
                {
                    i++;
                    right = System.Math.Max(right, slice[i].Left + slice[i].Width);
                }
                var key = (left, right);
                // A merged span with exactly the same left and right as one in the band just above
                // extends that rectangle down. Strips (10, 0, 3, 50) and (10, 50, 3, 30) give
                // bands 0..50 and 50..80, both with span 10..13, so they become one rectangle (10,
                // 0, 3, 80).
                if (growing.TryGetValue(key, out int index) && output[index].Top + output[index].Height == top)
                {
                    var rect = output[index];
                    output[index] = new TagRect(left, rect.Top, right - left, bottom - rect.Top);
                }
                else
                {
                    // Any change of span, such as a horizontal strip joining in, starts a new
                    // rectangle for this band; spans are disjoint within a band and bands are
                    // disjoint, so output rectangles do not overlap.
                    index = output.Count;
                    output.Add(new TagRect(left, top, right - left, bottom - top));
                }
                // Merged spans in one band are disjoint, so keys never repeat here; after the
                // band, next becomes growing, so only rectangles reaching this band's bottom can
                // be extended.
                next.Add(key, index);
            }
            (growing, next) = (next, growing);
        }
        return [.. output];
    }

    // Places the focus tag beside its card: of the spots above, below and to either side of it, the one
    // that covers the fewest other cards wins, and among those the one nearest the card.
    public static TagRect PlaceFocusTag(SkillTreeLayoutResult layout, string focusId, double tagWidth)
    {
        SkillTreeNodeBox focus = default;
        bool found = false;
        foreach (var node in layout.Nodes)
        {
            if (node.Id == focusId)
            {
                focus = node;
                found = true;
                break;
            }
        }
        if (!found)
        {
            // Throws when focusId is not the Id of any card in the layout.
            throw new System.ArgumentException("Focus is not a node in this layout.", nameof(focusId));
        }
        // Horizontal limits follow the spread, from the spread NodeLeft to 6 px short of the
        // spread TreeRight; vertically only ContentTop bounds the tag.
        double minLeft = SpreadX(NodeLeft, layout.Spread);
        double maxRight = SpreadX(TreeRight, layout.Spread) - 6d;

        // Above and below the card the tag slides in six-pixel steps across the card's width, nearest the
        // centre first.
        int slotSpan = (int)(tagWidth + focus.Width);
        int slotFirst = -(slotSpan + 1) / 2;
        int slotCount = slotSpan / 2 >= slotFirst ? (slotSpan / 2 - slotFirst) / 6 + 1 : 0;
        // Counts the offsets below zero, ceil(-slotFirst / 6), capped at slotCount.
        int slotNegatives = slotFirst >= 0 ? 0 : System.Math.Min(slotCount, (-slotFirst + 5) / 6);

        TagRect best = default;
        int bestHidden = int.MaxValue;
        double bestDistance = double.PositiveInfinity;

        // Scores one position: candidates outside the limits are ignored; for the rest it counts
        // other cards whose boxes overlap the tag grown by 2 px (Gap / 4) on each side.
        void Consider(double left, double top)
        {
            if (left < minLeft || left + tagWidth > maxRight || top < ContentTop)
            {
                return;
            }
            int hidden = 0;
            foreach (var node in layout.Nodes)
            {
                if (node.Id == focusId)
                {
                    continue;
                }
                bool inLateral = node.X - node.Width / 2d < left + tagWidth + Gap / 4
                    && node.X + node.Width / 2d > left - Gap / 4;
                bool inVertical = node.Y - node.Height / 2d < top + TagHeight + Gap / 4
                    && node.Y + node.Height / 2d > top - Gap / 4;
                if (inLateral && inVertical)
                {
                    hidden++;
                }
            }
            // Manhattan distance from the tag centre to the card centre.
            double distance = System.Math.Abs(left + tagWidth / 2d - focus.X)
                + System.Math.Abs(top + TagHeight / 2d - focus.Y);
            // A candidate equal in both hidden count and distance keeps the earlier one, so call
            // order breaks ties: above, then below, then right, then left.
            if (hidden > bestHidden || (hidden == bestHidden && distance >= bestDistance))
            {
                return;
            }
            bestHidden = hidden;
            bestDistance = distance;
            best = new TagRect(left, top, tagWidth, TagHeight);
        }

        // Visits offsets from the nearest to zero outwards, taking the negative one when both are
        // equally near; for the slots above the order is 2, -4, 8, -10, 14 and so on.
        void ConsiderSlides(double top)
        {
            int negatives = slotNegatives - 1, positives = slotNegatives;
            while (negatives >= 0 || positives < slotCount)
            {
                int slot;
                if (negatives >= 0 && (positives >= slotCount
                    || -(slotFirst + 6 * negatives) <= slotFirst + 6 * positives))
                {
                    slot = slotFirst + 6 * negatives--;
                }
                else
                {
                    slot = slotFirst + 6 * positives++;
                }
                Consider(focus.X - tagWidth / 2d + slot, top);
            }
        }

        // Above the card the tag's bottom sits 7 px over the card's top edge; below, its top sits
        // 7 px under the bottom edge.
        ConsiderSlides(focus.Y - focus.Height / 2d - TagHeight - 7d);
        ConsiderSlides(focus.Y + focus.Height / 2d + 7d);

        // Right then left of the card, 7 px from its side and centred on its height.
        Consider(focus.X + focus.Width / 2d + 7d, focus.Y - TagHeight / 2d);
        Consider(focus.X - focus.Width / 2d - 7d - tagWidth, focus.Y - TagHeight / 2d);
        // No candidate passed the limits, for instance when the tag is wider than the room on
        // every side.
        if (bestHidden == int.MaxValue)
        {
            throw new System.ArgumentOutOfRangeException(nameof(tagWidth),
                "No A9 focus-tag candidate fits the content bounds.");
        }
        // The chosen left is clamped again to the same horizontal limits; bottom - TagHeight gives
        // back best.Top.
        double left = System.Math.Min(System.Math.Max(
            best.Left + tagWidth / 2d - tagWidth / 2d, minLeft), maxRight - tagWidth);
        double bottom = best.Top + (TagHeight + 7d) - 7d;
        return new TagRect(left, bottom - TagHeight, tagWidth, TagHeight);
    }

    /// <summary>
    /// A difference constraint x[J] - x[I] &gt;= C between element centres: a positive C is a
    /// minimum distance, a negative C allows at most that much slack the other way.
    /// </summary>
    private readonly struct Constraint
    {
        internal readonly int I;
        internal readonly int J;
        internal readonly double C;

        internal Constraint(int i, int j, double c)
        {
            I = i;
            J = j;
            C = c;
        }
    }

    /// <summary>
    /// A connection between two elements; Build turns only pinned links into a pair of zero
    /// constraints, making both centres equal.
    /// </summary>
    private readonly struct Link
    {
        internal readonly int A;
        internal readonly int B;
        internal readonly bool Pin;

        internal Link(int a, int b, bool pin)
        {
            A = a;
            B = b;
            Pin = pin;
        }
    }

    // Assigns cards and lane connectors to rows and solves their horizontal positions.
    private sealed class Solver
    {
        /// <summary>
        /// Indexes nodes by Id, chooses a parent for each node among its requirements, and sorts
        /// children and roots. Ids are compared ordinally, so a duplicate Id throws from Add, and a
        /// requirement naming an unknown Id throws from the lookup.
        /// </summary>
        public Solver(IReadOnlyList<SkillTreeLayoutNode> nodes)
        {
            this.nodes = nodes;
            int nodeCount = nodes.Count;
            // Elements past the cards are cells. A root in row r adds r - 1 pinned cells and a
            // child adds at most two lane cells, so 4 × nodeCount covers all of them; work has one
            // more slot for Feasible's origin.
            int capacity = nodeCount * 4;
            ids = new Dictionary<string, int>(nodeCount, System.StringComparer.Ordinal);
            parent = new int[nodeCount];
            dependents = new int[nodeCount];
            kids = new List<int>[nodeCount];
            fullWidths = new double[nodeCount];
            lonely = new bool[nodeCount];
            above = new List<int>[capacity];
            below = new int[capacity];
            beside = new int[capacity];
            lane = new bool[capacity];
            widths = new double[capacity];
            work = new double[capacity + 1];
            for (int i = 0; i < nodeCount; i++)
            {
                ids.Add(nodes[i].Id, i);
                kids[i] = [];
                parent[i] = -1;
                if (nodes[i].Row < 1 || nodes[i].Row > 4)
                {
                    throw new System.ArgumentOutOfRangeException(nameof(nodes), "Resolved rows must be in 1..4.");
                }
            }
            for (int i = 0; i < nodeCount; i++)
            {
                foreach (var dependency in nodes[i].Requires)
                {
                    int provider = ids[dependency];
                    dependents[provider]++;
                    int claimed = parent[i];
                    // The parent is the requirement in the highest row, ties going to the lower
                    // CatalogOrder and exact ties to the one listed first; every requirement still
                    // counts towards the provider's dependents.
                    if (claimed < 0
                        || nodes[provider].Row > nodes[claimed].Row
                        || (nodes[provider].Row == nodes[claimed].Row
                            && nodes[provider].CatalogOrder < nodes[claimed].CatalogOrder))
                    {
                        parent[i] = provider;
                    }
                }
                if (parent[i] >= 0)
                {
                    kids[parent[i]].Add(i);
                }
            }
            List<int> outermost = [];
            for (int i = 0; i < nodeCount; i++)
            {
                kids[i].Sort(CompareNodes);
                if (parent[i] < 0)
                {
                    outermost.Add(i);
                }
                // A card is large when anything depends on it, when it is a root, or when its Tier
                // is at least 4; only large cards are sized to their name.
                bool large = dependents[i] > 0 || parent[i] < 0 || nodes[i].Tier >= 4;
                fullWidths[i] = large ? LargeWidthForName(nodes[i].Name) : SmallSize;
                // lonely marks roots that no card depends on, the only cards Select may shrink to
                // SmallSize.
                lonely[i] = parent[i] < 0 && dependents[i] == 0 && large;
            }
            outermost.Sort(CompareNodes);
            roots = [.. outermost];
        }

        /// <summary>
        /// Orders by row, then CatalogOrder, then index, so no two nodes compare equal and sorts
        /// are repeatable.
        /// </summary>
        private int CompareNodes(int a, int b)
        {
            int order = nodes[a].Row.CompareTo(nodes[b].Row);
            if (order == 0)
            {
                order = nodes[a].CatalogOrder.CompareTo(nodes[b].CatalogOrder);
            }
            return order != 0 ? order : a.CompareTo(b);
        }

        // Looks for a root order that fits; failing that, shrinks the lonely roots and searches again.
        public void Select()
        {
            if (nodes.Count == 0)
            {
                return;
            }
            if (Search())
            {
                return;
            }
            // With no lonely root, the narrowest full-width order from the first Search stands;
            // otherwise a second Search at shrunk widths replaces it, whether or not it fits.
            for (int i = 0; i < roots.Length; i++)
            {
                if (lonely[roots[i]])
                {
                    shrink = true;
                    Search();
                    return;
                }
            }
        }

        /// <summary>
        /// Walks root orders lexicographically, building and measuring each, and stops at the first
        /// whose width is at most FitLimit. At most 5041 orders are tried, every one when there are
        /// seven roots or fewer. If none fits, it rebuilds the narrowest, earliest on ties, and
        /// stores its width in need and its index in order.
        /// </summary>
        private bool Search()
        {
            int[] permutation = new int[roots.Length];
            int[] best = new int[roots.Length];
            for (int i = 0; i < permutation.Length; i++)
            {
                permutation[i] = i;
            }
            double narrowest = double.PositiveInfinity;
            int index = 0;
            for (int n = 0; n <= 5040; n++)
            {
                Build(permutation);
                double width = MinWidth();
                if (width <= FitLimit)
                {
                    need = width;
                    order = n;
                    return true;
                }
                // n == 0 takes the first order even if its width is infinite, so best always holds
                // a real order.
                if (n == 0 || width < narrowest)
                {
                    narrowest = width;
                    index = n;
                    System.Array.Copy(permutation, best, permutation.Length);
                }
                if (!NextPermutation(permutation))
                {
                    break;
                }
            }
            // Rebuilding is needed because the solver state still holds the last order tried.
            Build(best);
            need = narrowest;
            order = index;
            return false;
        }

        /// <summary>
        /// Next lexicographic permutation: find the rightmost ascent, swap it with the rightmost
        /// larger value, then reverse the tail, so [0, 2, 1] becomes [1, 0, 2]. On the last,
        /// descending order it returns false and leaves the values as they are.
        /// </summary>
        private static bool NextPermutation(int[] values)
        {
            int i = values.Length - 2;
            while (i >= 0 && values[i] >= values[i + 1]) i--;
            if (i < 0)
            {
                return false;
            }
            int j = values.Length - 1;
            while (values[j] <= values[i]) j--;
            (values[i], values[j]) = (values[j], values[i]);
            System.Array.Reverse(values, i + 1, values.Length - i - 1);
            return true;
        }

        /// <summary>
        /// Rebuilds rows, cells and constraints for one root order from scratch; indices below
        /// nodes.Count are cards, and cells are numbered from count upward.
        /// </summary>
        private void Build(int[] permutation)
        {
            foreach (var cells in rows)
            {
                cells.Clear();
            }
            foreach (int provider in aboveOrder)
            {
                above[provider].Clear();
            }
            aboveOrder.Clear();
            elems.Clear();
            links.Clear();
            cons.Clear();
            count = nodes.Count;
            System.Array.Fill(below, -1);
            System.Array.Fill(beside, -1);
            System.Array.Clear(lane, 0, lane.Length);
            for (int i = 0; i < nodes.Count; i++)
            {
                widths[i] = shrink && lonely[i] ? SmallSize : fullWidths[i];
            }
            foreach (int chosen in permutation)
            {
                int root = roots[chosen];
                // A root above row 1 gets a cell of its own width in each row below it, pinned to
                // its x, so its neighbours in those rows keep clear of the space under it.
                for (int bend = 1; bend < nodes[root].Row; bend++)
                {
                    int cell = count++;
                    rows[bend - 1].Add(cell);
                    widths[cell] = widths[root];
                    links.Add(new Link(cell, root, pin: true));
                }
                // Visit order fixes the left-to-right order within every row.
                Visit(root);
            }
            foreach (var cells in rows)
            {
                elems.AddRange(cells);
                for (int c = 1; c < cells.Count; c++)
                {
                    int a = cells[c - 1];
                    int b = cells[c];
                    // Neighbours stay apart by half of each width plus a gap: 5 px next to a lane,
                    // 8 px between cards, 24 px when b is a same-row child of a. Two 112 px cards
                    // need centres 120 apart.
                    double gap = lane[a] || lane[b] ? LaneGap : Gap;
                    if (beside[b] == a)
                    {
                        gap = LinkGap;
                    }
                    cons.Add(new Constraint(a, b, widths[a] / 2d + widths[b] / 2d + gap));
                }
            }
            // Keeps lower elements near the ups they carry. A card's centre stays within Reach of
            // the span from its first to its last up; a lane cell stays within Reach of its single
            // up, and lies exactly on it when that up is another lane.
            foreach (int provider in aboveOrder)
            {
                List<int> ups = above[provider];
                if (lane[provider])
                {
                    int middle = ups[0];
                    double two = Reach(middle);
                    cons.Add(new Constraint(provider, middle, -two));
                    cons.Add(new Constraint(middle, provider, -two));
                }
                else
                {
                    double outer = Reach(provider);
                    cons.Add(new Constraint(provider, ups[ups.Count - 1], -outer));
                    cons.Add(new Constraint(ups[0], provider, -outer));
                }
            }
            // Pinned links hold both centres equal through two opposite zero constraints.
            foreach (var link in links)
            {
                if (link.Pin)
                {
                    cons.Add(new Constraint(link.A, link.B, 0d));
                    cons.Add(new Constraint(link.B, link.A, 0d));
                }
            }
        }

        /// <summary>
        /// Depth-first placement. The node goes into its row, then children in other rows get a
        /// vertical chain of lane cells through the skipped rows. Children in the node's own row
        /// come after, each linked and marked beside it.
        /// </summary>
        private void Visit(int node)
        {
            int row = nodes[node].Row;
            rows[row - 1].Add(node);
            foreach (int below in kids[node])
            {
                if (nodes[below].Row == row)
                {
                    continue;
                }
                int upper = node;
                // A child two rows up gets one lane cell in the row between; each Join puts the
                // lower element under the upper one.
                for (int bend = row + 1; bend < nodes[below].Row; bend++)
                {
                    int cell = count++;
                    rows[bend - 1].Add(cell);
                    widths[cell] = LaneWidth;
                    lane[cell] = true;
                    Join(upper, cell);
                    upper = cell;
                }
                Join(upper, below);
                Visit(below);
            }
            foreach (int best in kids[node])
            {
                if (nodes[best].Row == row)
                {
                    links.Add(new Link(node, best, pin: false));
                    beside[best] = node;
                    Visit(best);
                }
            }
        }

        /// <summary>
        /// Records upper above lower and lower below upper. above lists are created on first use
        /// and then reused, and aboveOrder lists each element with ups once, in order of its first
        /// Join, so Build can clear them.
        /// </summary>
        private void Join(int lower, int upper)
        {
            above[lower] ??= [];
            if (above[lower].Count == 0)
            {
                aboveOrder.Add(lower);
            }
            above[lower].Add(upper);
            below[upper] = lower;
        }

        /// <summary>
        /// How far a card's centre may sit beyond its outermost up: half its width less 10 px for
        /// widths of 100 or more, less 8 px otherwise (112 gives 46, 54 gives 19); lanes get 0.
        /// </summary>
        private double Reach(int element) => lane[element] ? 0d : widths[element] / 2d - (widths[element] >= 100d ? 10 : 8);

        // Pushes elements right from the left edge until every constraint holds; +inf if that does not
        // settle.
        private double MinWidth()
        {
            // Every element starts as far left as it can sit.
            foreach (int i in elems)
            {
                work[i] = NodeLeft + widths[i] / 2d;
            }
            // Each pass only raises positions; a consistent system settles within elems.Count + 2
            // passes, while contradicting constraints, such as a cycle of positive distances, keep
            // positions rising.
            for (int cycle = 0; cycle < elems.Count + 2; cycle++)
            {
                bool moved = false;
                foreach (var relation in cons)
                {
                    if (work[relation.I] + relation.C - work[relation.J] > 1e-9)
                    {
                        work[relation.J] = work[relation.I] + relation.C;
                        moved = true;
                    }
                }
                if (!moved)
                {
                    double widest = double.NegativeInfinity;
                    foreach (int i in elems)
                    {
                        widest = System.Math.Max(widest, work[i] + widths[i] / 2d);
                    }
                    // Width is the rightmost right edge minus NodeLeft; the right boundary plays
                    // no part here.
                    return widest - NodeLeft;
                }
            }
            return double.PositiveInfinity;
        }

        /// <summary>
        /// Reports the search result: the lonely roots that were shrunk, if shrinking happened,
        /// and, when the tree is still too wide, one card to move elsewhere.
        /// </summary>
        public SkillTreeFit Fit()
        {
            List<string> dropped = [];
            if (shrink)
            {
                foreach (int i in roots)
                {
                    if (lonely[i])
                    {
                        dropped.Add(nodes[i].Id);
                    }
                }
            }
            string? moved = null;
            // The card comes from the row with the largest summed widths and gaps among rows
            // holding a card with no dependents; within that row it is the highest CatalogOrder
            // such card. The sum counts only the 8 and 5 px gaps, and ties keep the lower row.
            if (need > FitLimit)
            {
                double greatest = double.NegativeInfinity;
                foreach (var cells in rows)
                {
                    double span = 0d, gaps = 0d;
                    int none = -1;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        int cell = cells[i];
                        span += widths[cell];
                        if (i > 0)
                        {
                            gaps += lane[cells[i - 1]] || lane[cell] ? LaneGap : Gap;
                        }
                        // Indices from nodes.Count up are cells, which have no node or dependents.
                        if (cell < nodes.Count && dependents[cell] == 0)
                        {
                            if (none < 0 || nodes[cell].CatalogOrder > nodes[none].CatalogOrder)
                            {
                                none = cell;
                            }
                        }
                    }
                    span += gaps;
                    if (none >= 0 && span > greatest)
                    {
                        greatest = span;
                        moved = nodes[none].Id;
                    }
                }
            }
            return new SkillTreeFit(need, order, [.. dropped], moved);
        }

        // Bellman-Ford over the difference constraints, with an extra origin node carrying the lower and
        // upper bounds; false when they cannot all hold.
        private bool Feasible(double[] lo, double[] hi, double[] result)
        {
            // The origin takes the slot after every element; work is shared with MinWidth.
            int origin = count;
            foreach (int i in elems)
            {
                work[i] = double.PositiveInfinity;
            }
            work[origin] = 0d;
            for (int cycle = 0; cycle < elems.Count + 1; cycle++)
            {
                bool changed = false;
                foreach (var relation in cons)
                {
                    changed |= Relax(relation.J, relation.I, -relation.C);
                }
                foreach (int i in elems)
                {
                    changed |= Relax(i, origin, -lo[i]);
                }
                foreach (int i in elems)
                {
                    changed |= Relax(origin, i, hi[i]);
                }
                if (!changed)
                {
                    foreach (int i in elems)
                    {
                        // Offsetting by the origin's distance puts the origin at 0; shortest paths
                        // give each element the largest value the constraints and bounds allow.
                        result[i] = work[i] - work[origin];
                    }
                    return true;
                }
            }
            // Still changing after elems.Count + 1 passes means a negative cycle: the constraints
            // and bounds contradict each other.
            return false;
        }

        /// <summary>
        /// Lowers work[to] to work[from] + weight; improvements of 1e-9 or less do not count as
        /// changes.
        /// </summary>
        private bool Relax(int from, int to, double weight)
        {
            if (work[from] + weight >= work[to] - 1e-9)
            {
                return false;
            }
            work[to] = work[from] + weight;
            return true;
        }

        // Pulls each element towards its neighbours while projecting back onto the constraints; if a
        // violation remains, solves exactly within a growing radius of the result.
        private double[] Positions()
        {
            // When the search found a fit, cards may reach NodeRight; otherwise the bound widens
            // to the measured width plus 1 px.
            double right = need <= FitLimit ? NodeRight : NodeLeft + need + 1d;
            double[] lo = new double[count], hi = new double[count], x = new double[count], target = new double[count];
            foreach (int i in elems)
            {
                lo[i] = NodeLeft + widths[i] / 2d;
                hi[i] = right - widths[i] / 2d;
            }
            // The start point is the shortest-path solution, which packs every element as far
            // right as it can go.
            if (!Feasible(lo, hi, x))
            {
                throw new System.InvalidOperationException("The supplied tree has no feasible bottom-up layout.");
            }
            // Each of 300 rounds moves every element a quarter of the way to a target: the average
            // of up to three pulls. These are centring over its first and last up, sitting on its
            // below element, and sitting LinkGap past its same-row parent's edge.
            for (int iteration = 0; iteration < 300; iteration++)
            {
                foreach (int i in elems)
                {
                    double sum = 0d;
                    int taken = 0;
                    List<int>? ups = above[i];
                    if (ups is { Count: > 0 })
                    {
                        sum += (x[ups[0]] + x[ups[ups.Count - 1]]) / 2d;
                        taken++;
                    }
                    if (below[i] >= 0)
                    {
                        sum += x[below[i]];
                        taken++;
                    }
                    if (beside[i] >= 0)
                    {
                        int parent = beside[i];
                        sum += x[parent] + widths[parent] / 2d + widths[i] / 2d + LinkGap;
                        taken++;
                    }
                    // An element with none of these pulls keeps its place.
                    target[i] = taken > 0 ? sum / taken : x[i];
                }
                foreach (int i in elems)
                {
                    x[i] += 0.25 * (target[i] - x[i]);
                }
                // Up to 30 sweeps split each shortfall evenly between the two ends, then clamp to
                // the bounds; clamping can break a constraint again, which is why the sweeps
                // repeat.
                for (int projection = 0; projection < 30; projection++)
                {
                    bool violated = false;
                    foreach (var relation in cons)
                    {
                        double move = relation.C - (x[relation.J] - x[relation.I]);
                        if (move > 1e-6)
                        {
                            x[relation.I] -= move / 2d;
                            x[relation.J] += move / 2d;
                            violated = true;
                        }
                    }
                    foreach (int i in elems)
                    {
                        if (x[i] < lo[i])
                        {
                            x[i] = lo[i];
                            violated = true;
                        }
                        else if (x[i] > hi[i])
                        {
                            x[i] = hi[i];
                            violated = true;
                        }
                    }
                    if (!violated)
                    {
                        break;
                    }
                }
            }
            // floor is the largest remaining shortfall, 0 when every constraint holds.
            double floor = 0d;
            foreach (var relation in cons)
            {
                floor = System.Math.Max(floor, relation.C - (x[relation.J] - x[relation.I]));
            }
            // Past 0.5 px the exact solver runs within a box around the smoothed positions,
            // growing from 2 px until it succeeds. At a radius of 1e9 the box is the whole [lo,
            // hi] range the first Feasible call already solved.
            if (floor > 0.5)
            {
                double[] lower = new double[count], upper = new double[count];
                foreach (double radius in new[] { 2d, 5d, 10d, 20d, 40d, 80d, 160d, 1e9 })
                {
                    foreach (int i in elems)
                    {
                        upper[i] = System.Math.Min(hi[i], x[i] + radius);
                        // Min with upper keeps lower from passing upper when x lies beyond hi.
                        lower[i] = System.Math.Max(lo[i], System.Math.Min(x[i] - radius, upper[i]));
                    }
                    if (Feasible(lower, upper, x))
                    {
                        break;
                    }
                }
            }
            return x;
        }

        // Solves the positions, centres a tree narrower than the available width and draws it at spread 1.
        public SkillTreeLayoutResult Geometry()
        {
            // Fit runs first, so the result carries the same report Measure gives.
            SkillTreeFit fit = Fit();
            if (nodes.Count == 0)
            {
                // An empty tree draws with no positions, no spread limit and zero width.
                return Draw(System.Array.Empty<double>(), double.PositiveInfinity, fit, 0d, 1d);
            }
            double[] solved = Positions();
            double left = double.PositiveInfinity;
            double right = double.NegativeInfinity;
            foreach (int i in elems)
            {
                left = System.Math.Min(left, solved[i] - widths[i] / 2d);
                right = System.Math.Max(right, solved[i] + widths[i] / 2d);
            }
            // A tree spanning 520..820 has its middle at 670, so every element shifts by 187 to
            // 707..1007; trees at least AvailableWidth wide stay where they are.
            double shift = right - left < AvailableWidth ? NodeMiddle - (left + right) / 2d : 0d;
            foreach (int i in elems)
            {
                solved[i] += shift;
            }
            // outerWidth is the solved extent, which the shift does not change.
            return Draw(solved, WidestSpread(solved), fit, right - left, 1d);
        }

        private readonly IReadOnlyList<SkillTreeLayoutNode> nodes;
        private readonly Dictionary<string, int> ids;
        /// <summary>
        /// Chosen parent of each node, -1 for roots.
        /// </summary>
        private readonly int[] parent;
        /// <summary>
        /// Number of requirement entries naming each node.
        /// </summary>
        private readonly int[] dependents;
        private readonly int[] roots;
        /// <summary>
        /// Children of each node in CompareNodes order, which Visit follows.
        /// </summary>
        private readonly List<int>[] kids;
        /// <summary>
        /// Elements per row, at index row - 1, left to right in the order Visit appends them.
        /// </summary>
        private readonly List<int>[] rows = [[], [], [], []];
        /// <summary>
        /// Elements directly above each element, children or lane cells, left to right; null until
        /// the element's first Join.
        /// </summary>
        private readonly List<int>[] above;
        /// <summary>
        /// The element directly under each element, -1 if none.
        /// </summary>
        private readonly int[] below;
        /// <summary>
        /// Same-row parent of each card, -1 if none.
        /// </summary>
        private readonly int[] beside;
        private readonly bool[] lane;
        /// <summary>
        /// Widths of every element for the current build; cells copy their root's width or
        /// LaneWidth.
        /// </summary>
        private readonly double[] widths;
        private readonly double[] fullWidths;
        private readonly bool[] lonely;
        /// <summary>
        /// Elements with ups, in first-Join order, so Build can clear just those lists.
        /// </summary>
        private readonly List<int> aboveOrder = [];
        /// <summary>
        /// Every element of the current build in row order; the loops over elements use this list.
        /// </summary>
        private readonly List<int> elems = [];
        private readonly List<Link> links = [];
        private readonly List<Constraint> cons = [];
        /// <summary>
        /// Scratch positions shared by MinWidth and Feasible, with one extra slot for the origin.
        /// </summary>
        private readonly double[] work;
        /// <summary>
        /// Next free element index while building, then the element count and Feasible's origin
        /// index.
        /// </summary>
        private int count;
        private int order;
        /// <summary>
        /// Width measured for the chosen order, compared with FitLimit by Fit and Positions.
        /// </summary>
        private double need;
        /// <summary>
        /// Set by Select once lonely roots are drawn at SmallSize.
        /// </summary>
        private bool shrink;

        // Builds the boxes and lines at the given spread; the result can redraw itself at another spread.
        private SkillTreeLayoutResult Draw(double[] solved, double widest, SkillTreeFit fit, double outerWidth, double spread)
        {
            // Navigation points use the solved x before any spread, with the row centre.
            SkillTreeNavPoint[] navigation = new SkillTreeNavPoint[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                navigation[i] = new SkillTreeNavPoint(nodes[i].Id, solved[i], SkillTreeLayout.RowCentre(nodes[i].Row));
            }
            double[] x = new double[solved.Length];
            // Distances between elements scale by min(spread, widest), so stems keep meeting their
            // cards. At spread 1 with widest 0.8, x = 600 becomes 857 - 257 × 0.8 = 651.4.
            double dealt = System.Math.Min(spread, widest);
            foreach (int i in elems)
            {
                x[i] = SkillTreeLayout.SpreadX(solved[i], spread) - (solved[i] - NodeMiddle) * (spread - dealt);
            }
            SkillTreeNodeBox[] boxes = new SkillTreeNodeBox[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                boxes[i] = new SkillTreeNodeBox(nodes[i], x[i], widths[i]);
            }
            List<SkillTreeLine> lines = [];
            for (int i = 0; i < nodes.Count; i++)
            {
                if (kids[i].Count == 0)
                {
                    continue;
                }
                var box = boxes[i];
                // The bus runs halfway between the top of a 110 px card in this row (centre - 55)
                // and the bottom of one in the row above (centre + 55); for row 1 that is (773.75
                // + 733.25) / 2 = 753.5.
                double bus = (SkillTreeLayout.RowCentre(box.Row) - 55d + (SkillTreeLayout.RowCentre(box.Row + 1) + 55d)) / 2d;
                List<int>? ups = above[i];
                if (ups is { Count: > 0 })
                {
                    double stem = Stem(x, i, ups, out int under);
                    // The stem stays 1.5 px inside the parent card and, when an up sits exactly on
                    // it, inside that up's card too.
                    stem = Hold(stem, box, under < 0 ? box : boxes[Reached(ups[under])]);
                    // The bus runs from the outermost drop to the outermost drop, half a line width past each.
                    double driftLow = stem, driftHigh = stem;
                    for (int u = 0; u < ups.Count; u++)
                    {
                        double at = u == under ? stem : Hold(x[ups[u]], boxes[Reached(ups[u])], boxes[Reached(ups[u])]);
                        driftLow = System.Math.Min(driftLow, at);
                        driftHigh = System.Math.Max(driftHigh, at);
                    }
                    // The stem rises from the card's top edge to the bus.
                    lines.Add(new SkillTreeLine(box.Id, null, SkillTreeLineKind.Stem,
                        stem, box.Y - box.Height / 2d, stem, bus));
                    // A bus is drawn only when the drops spread more than 1 px apart.
                    if (driftHigh - driftLow > 1d)
                    {
                        lines.Add(new SkillTreeLine(box.Id, null, SkillTreeLineKind.Bus, driftLow - 1.5, bus, driftHigh + 1.5, bus));
                    }
                    // Each drop runs from the bus to the bottom edge of the card its up leads to,
                    // passing any lane cells.
                    for (int u = 0; u < ups.Count; u++)
                    {
                        var reached = boxes[Reached(ups[u])];
                        lines.Add(new SkillTreeLine(box.Id, reached.Id, SkillTreeLineKind.Drop,
                            u == under ? stem : Hold(x[ups[u]], reached, reached), bus,
                            u == under ? stem : Hold(x[ups[u]], reached, reached), reached.Y + reached.Height / 2d));
                    }
                }
                // Same-row children connect from the parent's right edge to the child's left edge
                // at centre height.
                foreach (int child in kids[i])
                {
                    if (nodes[child].Row == box.Row)
                    {
                        lines.Add(new SkillTreeLine(box.Id, boxes[child].Id, SkillTreeLineKind.SameRow, box.X + box.Width / 2d, box.Y, boxes[child].X - boxes[child].Width / 2d, box.Y));
                    }
                }
            }
            // Requirements other than the chosen parent become Extra lines drawn centre to centre.
            for (int i = 0; i < nodes.Count; i++)
            {
                foreach (var dependency in nodes[i].Requires)
                {
                    int provider = ids[dependency];
                    if (provider != parent[i])
                    {
                        lines.Add(new SkillTreeLine(dependency, nodes[i].Id, SkillTreeLineKind.Extra, boxes[provider].X, boxes[provider].Y, boxes[i].X, boxes[i].Y));
                    }
                }
            }
            // The redraw delegate captures solved, widest and fit, so another spread reuses this
            // solution without solving again.
            return new SkillTreeLayoutResult(boxes, [.. lines], navigation, fit, outerWidth, spread,
                next => Draw(solved, widest, fit, outerWidth, next));
        }

        // The widest spread at which every stem still meets the card it reaches.
        private double WidestSpread(double[] solved)
        {
            double widest = double.PositiveInfinity;
            for (int i = 0; i < nodes.Count; i++)
            {
                List<int>? ups = above[i];
                if (kids[i].Count == 0 || ups is null || ups.Count == 0)
                {
                    continue;
                }
                // Only a stem lying exactly under an up limits the spread; its run is the
                // horizontal distance between the parent and the card that up leads to.
                Stem(solved, i, ups, out int sightline);
                if (sightline < 0)
                {
                    continue;
                }
                int up = Reached(ups[sightline]);
                double run = System.Math.Abs(solved[up] - solved[i]);
                if (run > 0d)
                {
                    // Spread multiplies the run, and the stem meets both cards while the run stays
                    // under their half-widths less 1.5 px each. A 112 px parent and a 54 px card
                    // 40 px apart give (54.5 + 25.5) / 40 = 2.
                    widest = System.Math.Min(widest, (widths[i] / 2d - 1.5 + widths[up] / 2d - 1.5 - 1e-9) / run);
                }
            }
            return widest;
        }

        // The stem's x: the parent's centre clamped between its first and last up; `under` is the first up
        // sitting exactly on it, or -1.
        private double Stem(double[] at, int p, List<int> ups, out int under)
        {
            // Example: a parent at 600 with ups at 650 and 700 gives 650, and under is 0; a parent
            // at 670 stays at 670 and under is -1.
            double stem = System.Math.Min(System.Math.Max(at[p], at[ups[0]]), at[ups[ups.Count - 1]]);
            under = -1;
            for (int u = 0; u < ups.Count && under < 0; u++)
            {
                if (at[ups[u]] == stem)
                {
                    under = u;
                }
            }
            return stem;
        }

        // Follows lane elements up to the card they lead to.
        private int Reached(int element)
        {
            // Each lane cell has one up and cards have no lane flag, so the loop stops at the
            // first card.
            while (lane[element])
            {
                element = above[element][0];
            }
            return element;
        }

        // Clamps x to where both cards overlap, keeping 1.5 px inside each.
        private static double Hold(double x, SkillTreeNodeBox first, SkillTreeNodeBox second)
        {
            // If the cards do not overlap, left exceeds right and the result is right.
            double left = System.Math.Max(first.X - (first.Width / 2d - 1.5), second.X - (second.Width / 2d - 1.5));
            double right = System.Math.Min(first.X + (first.Width / 2d - 1.5), second.X + (second.Width / 2d - 1.5));
            return System.Math.Min(System.Math.Max(x, left), right);
        }
    }
}
