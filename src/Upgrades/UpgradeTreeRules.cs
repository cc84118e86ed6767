/*
 * Turns catalog rows into a resolved upgrade tree in three passes that share one working list.
 * Each row gets a tier from its first-rank price. Listed requirements are filtered into same-tree
 * candidates, then accepted as edges only when they close no loop, and each row's panel row
 * becomes the highest tier along its prerequisite chain. When the layout measure says a class tree
 * overflows, rows move to General one at a time, with a full requalification after each move, and
 * the moves are cached per tree in static state under a lock. Gates come last, from the rank
 * supply below each tier, and chat notes are built from the recorded moves and dropped edges.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelvoDex.Gui;

namespace MelvoDex.Upgrades
{
    /// <summary>
    /// Static tree placement and prerequisite-edge resolution for the LGU upgrade catalog.
    /// </summary>
    /// <remarks>
    /// Each row's tier comes from its first-rank price, clamped to the four existing
    /// tiers. Listed requirements are cleaned separately as optional prerequisite
    /// edges, so clearing or keeping an optional "Requires" field never changes
    /// whether a row exists on the upgrades page. Tier 1 has no gate.
    /// </remarks>
    internal static class UpgradeTreeRules
    {
        /// <summary>
        /// Number of price tiers; TierForPrice, ClampTier and the gate arrays all work in
        /// 1..TierCount.
        /// </summary>
        internal const int TierCount = 4;
        /// <summary>
        /// Longest id TryParseRequires accepts, checked after lowercasing.
        /// </summary>
        internal const int MaxIdLength = 64;

        /// <summary>One class tree per non-General tree root.</summary>
        private const int ClassTreeCount = 4;

        /// <summary>
        /// Indexed by tier minus one: tier 1 is ungated, tier 2 defaults to 3 ranks, tier 3 to 7
        /// and tier 4 to 11, before ResolveRowsAndGates caps each by what a tree supplies.
        /// </summary>
        private static readonly int[] DefaultTierGates = { 0, 3, 7, 11 };
        /// <summary>
        /// Static, so one remembered overflow result per class tree survives across Resolve calls;
        /// each new result for a tree replaces the previous one.
        /// </summary>
        private static readonly OverflowMemo[] OverflowMemos = new OverflowMemo[ClassTreeCount];
        /// <summary>
        /// Guards every read and write of OverflowMemos.
        /// </summary>
        private static readonly object OverflowMemoLock = new object();

        /// <summary>The default gate that unlocks a 1-based tier.</summary>
        internal static int DefaultTierGate(int tier)
        {
            // The tier is clamped first, so tier 0 reads the tier 1 gate (0) and tier 9 reads the
            // tier 4 gate (11).
            return DefaultTierGates[ClampTier(tier) - 1];
        }

        /// <summary>
        /// The price-derived class tier for a row, from its first-rank price alone,
        /// clamped to the four existing tiers.
        /// </summary>
        internal static int TierForPrice(int firstRankPrice)
        {
            // The price value itself is clamped into 1..4: a price of 2 gives tier 2, 0 or any
            // negative gives tier 1, and 500 gives tier 4.
            return ClampTier(firstRankPrice);
        }

        /// <summary>Parses a tree name, case-insensitively.</summary>
        internal static bool TryParseTree(string raw, out UpgradeTree tree)
        {
            // Every failing path leaves the out value at General.
            tree = UpgradeTree.General;
            if (raw == null)
            {
                return false;
            }
            // Only surrounding whitespace is ignored; the rest must match the FormatTree name of
            // some value from 0 through Single, so " ghost " parses as Ghost.
            var trimmed = raw.Trim();
            for (int i = 0; i <= (int)UpgradeTree.Single; i++)
            {
                if (string.Equals(trimmed, FormatTree((UpgradeTree)i), StringComparison.OrdinalIgnoreCase))
                {
                    tree = (UpgradeTree)i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The canonical, unlocalised panel name for a tree.</summary>
        internal static string FormatTree(UpgradeTree tree)
        {
            switch (tree)
            {
                case UpgradeTree.Enforcer: return "ENFORCER";
                case UpgradeTree.Ghost: return "GHOST";
                case UpgradeTree.Technician: return "TECHNICIAN";
                case UpgradeTree.Foreman: return "FOREMAN";
                case UpgradeTree.General: return "GENERAL";
                case UpgradeTree.Single: return "SINGLE";
                // Values without a case fall back to the enum's own name in upper case.
                default: return tree.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Parses a comma-separated requires list into normalised ids. Empty input is
        /// an explicit empty listing, not an error.
        /// </summary>
        internal static bool TryParseRequires(string raw, out string[] ids)
        {
            // Set before any return, so a rejected list also leaves an empty array rather than
            // null.
            ids = Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }
            var parsed = new List<string>();
            foreach (var part in raw.Split(','))
            {
                var id = part.Trim();
                // Empty pieces from doubled or trailing commas are skipped rather than rejected,
                // so "a,,b," gives a and b.
                if (id.Length == 0)
                {
                    continue;
                }
                // Lowercasing comes before the form check, so "Foo_1" is accepted as foo_1, while
                // "foo-bar" or a token over 64 characters fails the whole list.
                id = id.ToLowerInvariant();
                if (id.Length > MaxIdLength || !IsIdForm(id))
                {
                    return false;
                }
                // Duplicates collapse after lowercasing and the first position wins: " Foo, bar
                // ,foo" yields foo, bar.
                if (!parsed.Contains(id))
                {
                    parsed.Add(id);
                }
            }
            ids = parsed.ToArray();
            return true;
        }

        /// <summary>Formats a requires list as the value of a <c>Requires</c> setting.</summary>
        internal static string FormatRequires(IReadOnlyList<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return string.Empty;
            }
            var parts = new string[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                parts[i] = ids[i];
            }
            // TryParseRequires trims the ", " separator away again, so a parsed list round-trips
            // unchanged.
            return string.Join(", ", parts);
        }

        /// <summary>Whether a trimmed token has the upgrade-id form: lowercase letters, digits, underscores.</summary>
        internal static bool IsIdForm(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            // Only ASCII a-z, 0-9 and underscore pass; uppercase and any non-ASCII character fail.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool lower = c >= 'a' && c <= 'z';
                bool digit = c >= '0' && c <= '9';
                if (!lower && !digit && c != '_')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The panel tree page that owns a class tree.</summary>
        internal static UpgradeTree FromClass(ZENRIRIXSkillTreeClass treeClass)
        {
            // A plain numeric cast, relying on the two enums sharing numeric values.
            return (UpgradeTree)treeClass;
        }

        /// <summary>The lock that applies to a row given cleaned edges and tree supply.</summary>
        internal static UpgradeLock Evaluate(
            int currentLevel,
            int gate,
            int treeRanks,
            IReadOnlyList<string> requires,
            Func<string, int> levelOf)
        {
            // A row already owned at level 1 or more is never locked, whatever its gate or
            // requirements.
            if (currentLevel > 0)
            {
                return UpgradeLock.None;
            }
            UpgradeLock lockFlags = UpgradeLock.None;
            // A gate of zero or less means no gate. The two lock flags are independent and can
            // both be set.
            if (gate > 0 && treeRanks < gate)
            {
                lockFlags |= UpgradeLock.Gate;
            }
            // A null requirement list or level lookup skips this check. Example: level 0, gate 3,
            // treeRanks 2 and requires ["a"]: with a at level 1 the result is Gate only; with a at
            // level 0 it is Gate and Requires.
            if (requires != null && levelOf != null)
            {
                for (int i = 0; i < requires.Count; i++)
                {
                    // One unowned prerequisite is enough, so the loop stops at the first.
                    if (levelOf(requires[i]) <= 0)
                    {
                        lockFlags |= UpgradeLock.Requires;
                        break;
                    }
                }
            }
            return lockFlags;
        }

        /// <summary>
        /// Resolves placement and prerequisite edges from the catalog's authored setting.
        /// </summary>
        /// <remarks>
        /// Rows of a class tree that does not fit the panel layout are moved to General
        /// one at a time until the tree fits; the moves are remembered per tree while
        /// that tree's content stays the same.
        /// </remarks>
        internal static UpgradeTreeResolution Resolve(
            IReadOnlyList<UpgradeRuleInput> rows,
            Func<string, bool> isCatalogId)
        {
            // Both lists fill across the passes. Ignored is cleared and rebuilt whenever an
            // overflow move requalifies rows, so the returned list reflects the final placement.
            var ignored = new List<IgnoredRequirement>();
            var moved = new List<UpgradeOverflowMove>();
            // Order matters: overflow measuring needs the cleaned edges from the first pass, and
            // gates need the tree membership left after overflow moves.
            var work = ResolveMembershipAndRequirements(rows, isCatalogId, ignored);
            ResolveOverflow(work, isCatalogId, ignored, moved);
            return ResolveRowsAndGates(work, ignored, moved);
        }

        private static void ResolveOverflow(
            List<RuleRow> work,
            Func<string, bool> isCatalogId,
            List<IgnoredRequirement> ignored,
            List<UpgradeOverflowMove> moved)
        {
            // Maps ids to the same RuleRow objects held in work, so setting Tree through it
            // changes the working list.
            var byId = new Dictionary<string, RuleRow>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < work.Count; i++)
            {
                byId[work[i].Id] = work[i];
            }
            // Rows must be assigned before the first LayoutNodes call, because each node carries
            // its row's panel row.
            AssignRows(work);

            // Trees are handled in index order, and a move from one tree requalifies the whole
            // catalog. A later tree's key is therefore taken from content already shaped by
            // earlier moves.
            for (int treeIndex = 0; treeIndex < ClassTreeCount; treeIndex++)
            {
                var tree = (UpgradeTree)treeIndex;
                var nodes = LayoutNodes(work, tree);
                if (nodes.Count == 0)
                {
                    continue;
                }
                // A tree whose content is unchanged reuses its remembered moves.
                string key = OverflowKey(work, tree);
                // On a hit, the stored moves are replayed without measuring again.
                var existing = RememberedOverflow(treeIndex, key);
                if (existing != null)
                {
                    for (int i = 0; i < existing.Length; i++)
                    {
                        byId[existing[i].UpgradeId].Tree = UpgradeTree.General;
                    }
                    // A remembered empty result moved nothing, so requalification is skipped.
                    if (existing.Length != 0)
                    {
                        RequalifyRows(work, byId, isCatalogId, ignored);
                    }
                    moved.AddRange(existing);
                    continue;
                }

                var localMoves = new List<UpgradeOverflowMove>();
                while (true)
                {
                    // Each pass measures the current nodes; the loop ends when the layout fits or
                    // the measure names no row to move.
                    var fit = SkillTreeLayout.Measure(nodes);
                    string representative = fit.OverflowCandidateId;
                    if (fit.Fits || representative == null)
                    {
                        break;
                    }
                    var row = byId[representative];
                    // Records the tree the row is leaving and the Need the measure reported,
                    // before Tree is overwritten.
                    localMoves.Add(new UpgradeOverflowMove(row.Id, tree, row.DisplayName, fit.Need));
                    row.Tree = UpgradeTree.General;
                    // A move changes which edges are legal: edges to a General row are dropped,
                    // and a General row drops its own listing. Candidates, edges and rows are all
                    // recomputed before the next measure.
                    RequalifyRows(work, byId, isCatalogId, ignored);
                    nodes = LayoutNodes(work, tree);
                }
                var localMoveArray = localMoves.ToArray();
                lock (OverflowMemoLock)
                {
                    // Stored under the key taken before any move, so the next Resolve that starts
                    // with the same content for this tree reuses these moves.
                    OverflowMemos[treeIndex] = new OverflowMemo(key, localMoveArray);
                }
                moved.AddRange(localMoveArray);
            }
        }

        private static void RequalifyRows(
            List<RuleRow> work,
            Dictionary<string, RuleRow> byId,
            Func<string, bool> isCatalogId,
            List<IgnoredRequirement> ignored)
        {
            // Every reason is recomputed over all rows, so entries recorded before the move are
            // discarded.
            ignored.Clear();
            // The order is needed because edges are accepted from candidates and rows are derived
            // from edges.
            FilterRequirements(work, byId, isCatalogId, ignored);
            AcceptRequirementEdges(work, ignored);
            AssignRows(work);
        }

        private static List<SkillTreeLayoutNode> LayoutNodes(List<RuleRow> work, UpgradeTree tree)
        {
            var nodes = new List<SkillTreeLayoutNode>();
            // The catalog index is the row's position in the de-duplicated working list, not in
            // the caller's input.
            for (int catalogIndex = 0; catalogIndex < work.Count; catalogIndex++)
            {
                var row = work[catalogIndex];
                if (row.OnTreePage && row.Tree == tree)
                {
                    // Only accepted edges become layout links; dropped candidates never reach the
                    // panel.
                    var requires = new string[row.Edges.Count];
                    for (int requireIndex = 0; requireIndex < requires.Length; requireIndex++)
                    {
                        requires[requireIndex] = row.Edges[requireIndex].Id;
                    }
                    nodes.Add(new SkillTreeLayoutNode(
                        row.Id, row.DisplayName, catalogIndex, row.Tier, row.Row, requires));
                }
            }
            return nodes;
        }

        private static string OverflowKey(List<RuleRow> work, UpgradeTree tree)
        {
            var key = new StringBuilder();
            for (int i = 0; i < work.Count; i++)
            {
                var row = work[i];
                if (!row.OnTreePage || row.Tree != tree)
                {
                    continue;
                }
                // Fields are separated by \x1 and rows by \x2. The key covers id, display name,
                // tier, panel row, accepted edges and candidates of every on-page row in the tree,
                // in catalog order, so changing any of them forces a fresh measure.
                key.Append(row.Id).Append('\x1')
                    .Append(row.DisplayName).Append('\x1')
                    .Append(row.Tier).Append('\x1')
                    .Append(row.Row).Append('\x1');
                AppendRowIds(key, row.Edges);
                key.Append('\x1');
                AppendRowIds(key, row.Candidates);
                key.Append('\x2');
            }
            return key.ToString();
        }

        private static void AppendRowIds(StringBuilder key, List<RuleRow> rows)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                key.Append(rows[i].Id).Append(',');
            }
        }

        private static UpgradeOverflowMove[] RememberedOverflow(int tree, string key)
        {
            lock (OverflowMemoLock)
            {
                var memo = OverflowMemos[tree];
                // The whole key must match ordinally; any difference returns null and the caller
                // measures again.
                return memo != null
                    && string.Equals(memo.Key, key, StringComparison.Ordinal)
                        ? memo.Moves
                        : null;
            }
        }

        /// <summary>
        /// One cached result: a tree's content key and the moves computed for it.
        /// </summary>
        private sealed class OverflowMemo
        {
            internal OverflowMemo(string key, UpgradeOverflowMove[] moves)
            {
                Key = key;
                Moves = moves;
            }

            internal string Key { get; }
            internal UpgradeOverflowMove[] Moves { get; }
        }

        /// <summary>
        /// The chat lines for a resolution: one per moved row, then one summary per
        /// homogeneous bad-edge run and one per remaining ignored edge. Empty when
        /// there is nothing to say, so unsurprising configs stay silent.
        /// </summary>
        internal static string[] FormatNotes(
            IReadOnlyList<UpgradeOverflowMove> moved, IReadOnlyList<IgnoredRequirement> ignored)
        {
            // Null move or ignore lists count as empty.
            int movedCount = moved != null ? moved.Count : 0;
            if (movedCount == 0 && (ignored == null || ignored.Count == 0))
            {
                // With nothing moved and nothing dropped, no lines are produced at all.
                return Array.Empty<string>();
            }
            var lines = new List<string>(movedCount + (ignored != null ? ignored.Count : 0));
            for (int i = 0; i < movedCount; i++)
            {
                // Move lines come first, then dropped-edge lines in the order they were recorded.
                lines.Add(moved[i].Line);
            }
            for (int i = 0; ignored != null && i < ignored.Count; i++)
            {
                var entry = ignored[i];
                if (entry.Reason == IgnoredRequirementReason.GeneralDropsAll)
                {
                    // A GENERAL row drops its whole listing, so collapse the consecutive
                    // General-reason edges of one row instead of repeating the same fact.
                    var collapsed = new List<string> { entry.RequirementId };
                    // Relies on FilterRequirements recording a General row's listed ids next to
                    // each other. Example: row x in GENERAL listing a and b gives the single line
                    // "[UpgradeTree] x is in GENERAL; its requirements are ignored: a, b."
                    while (i + 1 < ignored.Count
                        && ignored[i + 1].Reason == IgnoredRequirementReason.GeneralDropsAll
                        && string.Equals(ignored[i + 1].RowId, entry.RowId, StringComparison.Ordinal))
                    {
                        // Advances the outer index too, so the collapsed entries are not printed a
                        // second time.
                        collapsed.Add(ignored[++i].RequirementId);
                    }
                    lines.Add("[UpgradeTree] " + entry.RowId + " is in GENERAL; its requirements are ignored: "
                        + FormatRequires(collapsed) + ".");
                    continue;
                }
                lines.Add("[UpgradeTree] " + entry.RowId + ": requirement '" + entry.RequirementId
                    + "' ignored: " + DescribeReason(entry) + ".");
            }
            return lines.ToArray();
        }

        /// <summary>One sentence for why a requirement edge was dropped.</summary>
        private static string DescribeReason(IgnoredRequirement item)
        {
            switch (item.Reason)
            {
                case IgnoredRequirementReason.Self:
                    return "it is this upgrade";
                case IgnoredRequirementReason.Unknown:
                    return "no upgrade has that id";
                case IgnoredRequirementReason.NotActive:
                    return "that upgrade is not offered in this game (switched off, its mod is missing, or the LGU Upgrade Mode hides it)";
                case IgnoredRequirementReason.OtherTree:
                    return "it is in the " + FormatTree(item.RequirementTree) + " tree, not the " + FormatTree(item.RowTree) + " tree";
                case IgnoredRequirementReason.GeneralRow:
                    return "it is in GENERAL, not the " + FormatTree(item.RowTree) + " tree";
                case IgnoredRequirementReason.OffTreePage:
                    return "it is on the UPGRADES page, not in the " + FormatTree(item.RowTree) + " tree";
                case IgnoredRequirementReason.LoopEdge:
                    return "it would close a requirement loop";
                default:
                    // Reasons without a sentence fall back to the enum name.
                    return item.Reason.ToString();
            }
        }

        private static List<RuleRow> ResolveMembershipAndRequirements(
            IReadOnlyList<UpgradeRuleInput> rows,
            Func<string, bool> isCatalogId,
            List<IgnoredRequirement> ignored)
        {
            // Null input yields an empty working list.
            var work = new List<RuleRow>(rows != null ? rows.Count : 0);
            var byId = new Dictionary<string, RuleRow>(StringComparer.OrdinalIgnoreCase);
            if (rows != null)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    var input = rows[i];
                    // Rows with an empty id are skipped. For an id repeated case-insensitively,
                    // only the first row is kept.
                    if (input.Id.Length == 0 || byId.ContainsKey(input.Id))
                    {
                        continue;
                    }
                    var row = new RuleRow(input, TierForPrice(input.FirstRankPrice));
                    work.Add(row);
                    byId[row.Id] = row;
                }
            }

            // Filtering runs for every row before any edge is accepted, because loop checks walk
            // other rows' edges.
            FilterRequirements(work, byId, isCatalogId, ignored);
            AcceptRequirementEdges(work, ignored);
            return work;
        }

        private static void FilterRequirements(
            List<RuleRow> work,
            Dictionary<string, RuleRow> byId,
            Func<string, bool> isCatalogId,
            List<IgnoredRequirement> ignored)
        {
            for (int i = 0; i < work.Count; i++)
            {
                RuleRow row = work[i];
                // Cleared so each pass starts again from the row's raw listing.
                row.Candidates.Clear();
                // Rows off the tree page neither gain candidates nor report dropped requirements.
                if (!row.OnTreePage)
                {
                    continue;
                }
                for (int j = 0; j < row.Listed.Length; j++)
                {
                    string id = row.Listed[j];
                    RuleRow target = null;
                    if (id != null)
                    {
                        byId.TryGetValue(id, out target);
                    }
                    IgnoredRequirementReason reason;
                    // Checks run in this order and the first match gives the reason. A General row
                    // drops every listed id before any other test runs.
                    if (row.Tree == UpgradeTree.General)
                    {
                        reason = IgnoredRequirementReason.GeneralDropsAll;
                    }
                    else if (string.Equals(id, row.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        reason = IgnoredRequirementReason.Self;
                    }
                    else if (isCatalogId != null && !isCatalogId(id))
                    {
                        // Unknown means the id is not in the catalog at all. A null isCatalogId
                        // skips this test, so such ids fall through to NotActive.
                        reason = IgnoredRequirementReason.Unknown;
                    }
                    else if (target == null)
                    {
                        // NotActive means the id passed the catalog test but has no row in this
                        // resolution.
                        reason = IgnoredRequirementReason.NotActive;
                    }
                    else if (!target.OnTreePage)
                    {
                        reason = IgnoredRequirementReason.OffTreePage;
                    }
                    else if (target.Tree == UpgradeTree.General)
                    {
                        reason = IgnoredRequirementReason.GeneralRow;
                    }
                    else if (target.Tree != row.Tree)
                    {
                        reason = IgnoredRequirementReason.OtherTree;
                    }
                    else
                    {
                        // A repeated target is kept once. It stays only a candidate until the loop
                        // check accepts it.
                        if (!row.Candidates.Contains(target))
                        {
                            row.Candidates.Add(target);
                        }
                        continue;
                    }
                    // A missing target is recorded with General as its tree.
                    ignored.Add(new IgnoredRequirement(row.Id, row.Tree, id, target?.Tree ?? UpgradeTree.General, reason));
                }
            }
        }

        private static void AcceptRequirementEdges(List<RuleRow> work, List<IgnoredRequirement> ignored)
        {
            for (int i = 0; i < work.Count; i++)
            {
                // Every row is cleared first, so edges from an earlier pass take no part in loop
                // checks.
                work[i].Edges.Clear();
            }
            var seen = new HashSet<RuleRow>();
            var path = new Stack<RuleRow>();
            for (int i = 0; i < work.Count; i++)
            {
                RuleRow row = work[i];
                for (int j = 0; j < row.Candidates.Count; j++)
                {
                    RuleRow target = row.Candidates[j];
                    // An edge is refused when its target already reaches this row through accepted
                    // edges. This keeps the graph acyclic and lets RowOf's recursion end. Example:
                    // a lists b and b lists a. a->b is accepted first, then b->a is refused as
                    // LoopEdge because a reaches b, so catalog order decides which edge of a loop
                    // survives.
                    if (Reaches(target, row, seen, path))
                    {
                        ignored.Add(new IgnoredRequirement(row.Id, row.Tree, target.Id, target.Tree, IgnoredRequirementReason.LoopEdge));
                        continue;
                    }
                    row.Edges.Add(target);
                }
            }
        }

        private static bool Reaches(RuleRow from, RuleRow target, HashSet<RuleRow> visited, Stack<RuleRow> stack)
        {
            // The set and stack are the caller's shared buffers and are reset on each call.
            visited.Clear();
            stack.Clear();
            stack.Push(from);
            while (stack.Count > 0)
            {
                var row = stack.Pop();
                if (ReferenceEquals(row, target))
                {
                    return true;
                }
                // Rows already expanded are skipped, so shared prerequisites are walked once.
                if (!visited.Add(row))
                {
                    continue;
                }
                for (int i = 0; i < row.Edges.Count; i++)
                {
                    stack.Push(row.Edges[i]);
                }
            }
            return false;
        }

        private static UpgradeTreeResolution ResolveRowsAndGates(
            List<RuleRow> work,
            List<IgnoredRequirement> ignored,
            List<UpgradeOverflowMove> moved)
        {
            // Rows are reassigned because overflow moves may have changed edges since the last
            // assignment.
            AssignRows(work);
            // Indexed by a tree's numeric value: the four class trees plus two more slots. The
            // General slot keeps four zero gates.
            var gates = new int[ClassTreeCount + 2][];
            for (int treeIndex = 0; treeIndex < gates.Length; treeIndex++)
            {
                var classGates = new int[TierCount];
                if (treeIndex == (int)UpgradeTree.General)
                {
                    gates[treeIndex] = classGates;
                    continue;
                }
                // Tier 1 always gets 0, because every row's panel row is at least 1 and none lies
                // below it.
                for (int tier = 1; tier <= TierCount; tier++)
                {
                    int supply = 0;
                    for (int i = 0; i < work.Count; i++)
                    {
                        RuleRow row = work[i];
                        if (row.OnTreePage
                            && (int)row.Tree == treeIndex
                            && SuppliesGate(row, tier))
                        {
                            // Negative supplies count as zero.
                            supply += Math.Max(0, row.RankSupply);
                        }
                    }
                    // The default gate is capped by what the tree supplies. Example: tier 2
                    // defaults to 3, but if the rows in panel row 1 supply only 2 ranks, the gate
                    // is 2; with no supply it is 0.
                    classGates[tier - 1] = Math.Min(DefaultTierGate(tier), supply);
                }
                gates[treeIndex] = classGates;
            }

            var resolvedRows = new Dictionary<string, ResolvedUpgradeNode>(StringComparer.OrdinalIgnoreCase);
            bool anyGeneral = false;
            for (int i = 0; i < work.Count; i++)
            {
                RuleRow row = work[i];
                // Only on-page rows outside General get a gate; off-page and General rows get 0.
                bool classOwned = row.OnTreePage && row.Tree != UpgradeTree.General;
                if (row.OnTreePage && row.Tree == UpgradeTree.General)
                {
                    // True when any on-page row ended in General, including rows moved there by
                    // overflow.
                    anyGeneral = true;
                }
                // The bounds check keeps out-of-range tree values at gate 0. The gate is looked up
                // by the row's price tier, not its panel row.
                int gate = classOwned && (int)row.Tree < gates.Length
                    ? gates[(int)row.Tree][row.Tier - 1]
                    : 0;
                var requires = new string[row.Edges.Count];
                for (int edge = 0; edge < requires.Length; edge++)
                {
                    requires[edge] = row.Edges[edge].Id;
                }
                // Every working row is emitted, off-page rows included, keyed case-insensitively
                // like the working lookups.
                resolvedRows[row.Id] = new ResolvedUpgradeNode(
                    row.Id,
                    row.Tree,
                    row.OnTreePage,
                    row.Tier,
                    row.Row,
                    gate,
                    requires);
            }
            return new UpgradeTreeResolution(resolvedRows, gates, anyGeneral, ignored.ToArray(), moved.ToArray());
        }

        /// <summary>Whether a row counts toward the gate of a higher class tier.</summary>
        private static bool SuppliesGate(RuleRow row, int tier)
        {
            // A row supplies every tier above its panel row: a row in panel row 2 counts toward
            // the gates of tiers 3 and 4.
            return row.Row < tier;
        }

        private static int RowOf(RuleRow row)
        {
            // A positive value was already computed in this pass and is returned as is.
            if (row.Row > 0)
            {
                return row.Row;
            }
            // The panel row is the highest tier along the row's prerequisite chain. Example: a
            // tier 1 row requiring a tier 3 row sits in row 3.
            int rank = row.Tier;
            for (int i = 0; i < row.Edges.Count; i++)
            {
                rank = Math.Max(rank, RowOf(row.Edges[i]));
            }
            row.Row = rank;
            return rank;
        }

        private static void AssignRows(List<RuleRow> work)
        {
            for (int i = 0; i < work.Count; i++)
            {
                // Reset first, so RowOf does not reuse rows computed before an edge change.
                work[i].Row = 0;
            }
            for (int i = 0; i < work.Count; i++)
            {
                RowOf(work[i]);
            }
        }

        private static int ClampTier(int tier)
        {
            // Clamps into 1..TierCount.
            return Math.Max(1, Math.Min(TierCount, tier));
        }

        /// <summary>
        /// Mutable per-row working state. Rows are cleaned of impossible and cyclic
        /// edges across passes, and only then frozen into
        /// <see cref="ResolvedUpgradeNode"/> arrays.
        /// </summary>
        private sealed class RuleRow
        {
            /// <summary>
            /// Tree starts as the authored setting tree and may later be set to General by an
            /// overflow move.
            /// </summary>
            internal RuleRow(UpgradeRuleInput input, int tier)
            {
                Id = input.Id;
                DisplayName = input.DisplayName;
                Tree = input.SettingTree;
                OnTreePage = input.OnTreePage;
                Listed = input.Requires;
                Tier = tier;
                RankSupply = input.RankSupply;
            }

            internal string Id { get; }
            internal string DisplayName { get; }
            internal UpgradeTree Tree { get; set; }
            internal bool OnTreePage { get; }
            /// <summary>
            /// The raw ids from the input, never changed; each filtering pass starts from here.
            /// </summary>
            internal string[] Listed { get; }
            internal int Tier { get; }
            internal int RankSupply { get; }
            /// <summary>
            /// 0 means not yet assigned in the current pass.
            /// </summary>
            internal int Row { get; set; }
            /// <summary>
            /// Same-tree targets that passed filtering, before loop checks.
            /// </summary>
            internal List<RuleRow> Candidates { get; } = new List<RuleRow>();
            /// <summary>
            /// The accepted, acyclic subset of Candidates, in catalog order of acceptance.
            /// </summary>
            internal List<RuleRow> Edges { get; } = new List<RuleRow>();
        }
    }
}
