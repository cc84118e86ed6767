/*
 * Builds, once per tree, a table from each node and each of four movement keys to the node that
 * key reaches, then answers key presses from that table. The constructor scores every other node
 * against each direction. Next reads one table cell, Step puts the tab row above the tree on top
 * of Next, and Reachable walks the table's edges. Ids are matched ordinally and the table never
 * changes after construction, so a changed tree needs a new navigator.
 */
using System;
using System.Collections.Generic;

namespace MelvoDex.Gui;

/// <summary>
/// One node of the tree as the navigator sees it: a stable id and a position.
/// Immutable, so the cached map can be handed out freely.
/// </summary>
public readonly struct SkillTreeNavPoint
{
    public string Id { get; }
    public double X { get; }
    public double Y { get; }

    public SkillTreeNavPoint(string id, double x, double y)
    {
        Id = id;
        X = x;
        Y = y;
    }
}

/// <summary>Where one movement key press lands.</summary>
public readonly struct SkillTreeNavStep
{
    public SkillTreeNavStepKind Kind { get; }

    /// <summary>The node focus should land on. null when focus goes to or stays on the tab row.</summary>
    public string NodeId { get; }

    internal SkillTreeNavStep(SkillTreeNavStepKind kind, string nodeId)
    {
        Kind = kind;
        NodeId = nodeId;
    }
}

/// <summary>
/// Keyboard navigation around the tree. For each node and movement key the
/// destination is the node lying that way with the lowest score, where the
/// sideways offset counts more than the distance along the key's direction.
/// </summary>
public sealed class SkillTreeNav
{
    /// <summary>Movement keys indexed by <see cref="SkillTreeNavKey"/>.</summary>
    private const string Keys = "WASD";

    private readonly Dictionary<string, int> indices;
    private readonly string[] ids;
    /// <summary>
    /// Columns follow the order of Keys, which the constructor matches against the SkillTreeNavKey
    /// values.
    /// </summary>
    private readonly int[,] next; // node index, or -1 where there is no node that way

    /// <summary>
    /// Precomputes every node's destination for each direction, once per tree.
    /// Pressing a movement key is then a dictionary hit and an array read.
    /// </summary>
    public SkillTreeNav(IReadOnlyList<SkillTreeNavPoint> points)
    {
        indices = new Dictionary<string, int>(points.Count, StringComparer.Ordinal);
        ids = new string[points.Count];
        next = new int[points.Count, 4];
        for (int i = 0; i < points.Count; i++)
        {
            ids[i] = points[i].Id;
            // Dictionary.Add throws on a repeated id, so every point needs a distinct id.
            indices.Add(ids[i], i);
            for (int key = 0; key < 4; key++)
            {
                // Unit direction of the key: A and D move along X, W and S along Y, with W toward
                // smaller Y.
                int dc = key == (int)SkillTreeNavKey.A ? -1 : key == (int)SkillTreeNavKey.D ? 1 : 0;
                int dl = key == (int)SkillTreeNavKey.W ? -1 : key == (int)SkillTreeNavKey.S ? 1 : 0;
                int best = -1;
                double bestScore = 1e9;
                for (int j = 0; j < points.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }
                    // along is the offset projected on the key's direction; crossed is the size of
                    // the offset perpendicular to it.
                    double dlo = points[j].X - points[i].X;
                    double dco = points[j].Y - points[i].Y;
                    double along = dlo * dc + dco * dl;
                    double crossed = Math.Abs(dlo * dl - dco * dc);
                    // A candidate must lie more than 8 units ahead and inside a cone whose
                    // sideways offset is at most twice the forward one. Pressing D from (0,0), a
                    // node at (20,50) is dropped because 50 > 40.
                    if (along <= 8 || crossed > along * 2)
                    {
                        continue;
                    }
                    // Sideways drift costs 2.2 times as much as forward distance. Pressing D from
                    // (0,0), (100,10) scores 122 and (40,30) scores 106, so the nearer but more
                    // offset node wins.
                    double score = along + 2.2 * crossed;
                    // Strict comparison, so on a tie the lower index found first keeps the slot. A
                    // node with no candidate that way keeps -1.
                    if (score < bestScore)
                    {
                        best = j;
                        bestScore = score;
                    }
                }
                next[i, key] = best;
            }
        }
    }

    /// <summary>
    /// Where movement key <paramref name="key"/> leads from a node, or null at an
    /// edge, for a key that is not a movement key, or for an unknown node.
    /// </summary>
    public string Next(string id, char key)
    {
        // Case-insensitive: 'w' and 'W' map to the same column, and any other character gives -1
        // and so null.
        int direction = Keys.IndexOf(char.ToUpperInvariant(key));
        if (direction < 0 || !indices.TryGetValue(id, out int from))
        {
            return null;
        }
        int hit = next[from, direction];
        return hit < 0 ? null : ids[hit];
    }

    /// <summary>
    /// Where one key press from here lands.
    /// <para><paramref name="fromNodeIdOrNullForTab"/>: null while focus is on the
    /// tab row, a node id otherwise.</para>
    /// </summary>
    public SkillTreeNavStep Step(string fromNodeIdOrNullForTab, SkillTreeNavKey key, string returnNodeId)
    {
        // On the tab row only S leaves it. It returns to returnNodeId if the tree still holds it,
        // else to the first point. With an empty tree the result is Tab with no node.
        if (fromNodeIdOrNullForTab == null)
        {
            if (key != SkillTreeNavKey.S)
            {
                return new SkillTreeNavStep(SkillTreeNavStepKind.TabRow, null);
            }
            string back = returnNodeId != null && indices.ContainsKey(returnNodeId)
                ? returnNodeId
                : ids.Length > 0 ? ids[0] : null;
            return new SkillTreeNavStep(back == null ? SkillTreeNavStepKind.Tab : SkillTreeNavStepKind.Node, back);
        }
        // A key value outside the four columns yields no node and falls through to Stay.
        string node = (int)key >= 0 && (int)key <= 3 ? Next(fromNodeIdOrNullForTab, Keys[(int)key]) : null;
        if (node != null)
        {
            return new SkillTreeNavStep(SkillTreeNavStepKind.Node, node);
        }
        // W at the top edge of the tree lifts focus to the tab row; at any other edge focus stays
        // put.
        if (key == SkillTreeNavKey.W)
        {
            return new SkillTreeNavStep(SkillTreeNavStepKind.Tab, null);
        }
        return new SkillTreeNavStep(SkillTreeNavStepKind.Stay, fromNodeIdOrNullForTab);
    }

    /// <summary>Every node reachable from <paramref name="startId"/> by movement keys, the start included; empty for an unknown id.</summary>
    public IReadOnlyCollection<string> Reachable(string startId)
    {
        // Depth-first walk over the precomputed edges. Edges are one-way, so B being reachable
        // from A does not imply A is reachable from B.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (!indices.TryGetValue(startId, out int start))
        {
            return seen;
        }
        var stack = new Stack<int>();
        seen.Add(startId);
        stack.Push(start);
        while (stack.Count > 0)
        {
            int current = stack.Pop();
            for (int key = 0; key < 4; key++)
            {
                int hit = next[current, key];
                // HashSet.Add returns false for a visited id, which both skips revisits and ends
                // cycles.
                if (hit >= 0 && seen.Add(ids[hit]))
                {
                    stack.Push(hit);
                }
            }
        }
        return seen;
    }
}
