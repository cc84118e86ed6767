/*
 * Turns an upgrade's flags into a purchase state, then into the button label for the inspector
 * panel, and builds the prerequisite rows a class-tree upgrade shows. PurchaseState picks the
 * state and PurchaseLabel turns it into text. Rows is independent of both and lists each named
 * prerequisite plus an optional lower-tier rank gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelvoDex.Gui
{
    /// <summary>
    /// Null names become empty, so Rows can upper-case Name without a null check.
    /// </summary>
    internal readonly struct InspectorRequirement
    {
        internal readonly string Name;
        internal readonly int OwnedRanks;

        internal InspectorRequirement(string name, int ownedRanks)
        {
            Name = name ?? string.Empty;
            OwnedRanks = ownedRanks;
        }
    }

    /// <summary>
    /// Met decides whether the panel shows the row as satisfied.
    /// </summary>
    internal readonly struct InspectorRequirementRow
    {
        internal readonly string Name;
        internal readonly bool Met;

        internal InspectorRequirementRow(string name, bool met)
        {
            Name = name;
            Met = met;
        }
    }

    internal static class InspectorRequirements
    {
        internal const string OwnedLabel = "MAXED";
        internal const string WaitingLabel = "WAITING FOR HOST SETTINGS";

        /// <summary>
        /// Checks run in priority order: maxed beats waiting for host, which beats locked, which
        /// beats a token shortfall.
        /// </summary>
        internal static InspectorPurchaseState PurchaseState(bool maxed, bool waitingForHost, bool gateLocked,
            bool requirementLocked, bool hasTreeNode, int missingTokens = 0)
        {
            if (maxed) return InspectorPurchaseState.Owned;
            if (waitingForHost) return InspectorPurchaseState.WaitingForHost;
            // A gate or requirement lock counts only when hasTreeNode is true; otherwise the
            // upgrade falls through to shortfall or buy.
            if ((gateLocked || requirementLocked) && hasTreeNode) return InspectorPurchaseState.Locked;
            return missingTokens > 0 ? InspectorPurchaseState.Shortfall : InspectorPurchaseState.Buy;
        }

        internal static string PurchaseLabel(InspectorPurchaseState state, int nextRank, string price,
            int missingTokens = 0, string requirement = null)
        {
            switch (state)
            {
                case InspectorPurchaseState.Owned:
                    return OwnedLabel;
                case InspectorPurchaseState.WaitingForHost:
                    return WaitingLabel;
                case InspectorPurchaseState.Locked:
                    // Requirement text is shown only if non-blank and at most 28 characters;
                    // longer or blank text gets the generic label.
                    return !string.IsNullOrWhiteSpace(requirement) && requirement.Length <= 28
                        ? requirement
                        : "CHECK REQUIREMENTS";
                case InspectorPurchaseState.Shortfall:
                    return "NEED " + missingTokens.ToString(CultureInfo.InvariantCulture) +
                           (missingTokens == 1 ? " MORE TOKEN" : " MORE TOKENS");
                default:
                    // For example, a FREE price gives "UNLOCK FREE" at rank 1 and "RANK 3 - FREE"
                    // at rank 3, while price "150" at rank 2 gives "BUY RANK 2 - 150".
                    return price == "FREE"
                        ? (nextRank == 1 ? "UNLOCK FREE" : "RANK " + nextRank + " - FREE")
                        : "BUY RANK " + nextRank + " - " + price;
            }
        }

        internal static IReadOnlyList<InspectorRequirementRow> Rows(InspectorNodeKind kind,
            IReadOnlyList<InspectorRequirement> requirements, int gateRequirement = 0,
            int lowerTierRanks = 0, bool combinedTree = true)
        {
            var rows = new List<InspectorRequirementRow>();
            // Any kind other than ClassTree gets an empty list, not null.
            if (kind != InspectorNodeKind.ClassTree) return rows;

            // A prerequisite counts as met once at least one rank of it is owned.
            if (requirements != null)
                for (int i = 0; i < requirements.Count; i++)
                    rows.Add(new InspectorRequirementRow(
                        "NEEDS " + requirements[i].Name.ToUpperInvariant(),
                        requirements[i].OwnedRanks > 0));
            // The gate row appears only while unmet, so its Met is always false; with gate 5 and 2
            // ranks it reads "NEEDS 5 RANKS IN LOWER TIERS (2/5)" or "CLASS RANKS 2/5".
            if (gateRequirement > lowerTierRanks)
            {
                string progress = lowerTierRanks.ToString(CultureInfo.InvariantCulture) + "/" +
                                  gateRequirement.ToString(CultureInfo.InvariantCulture);
                rows.Add(new InspectorRequirementRow(combinedTree
                    ? "NEEDS " + gateRequirement + " RANKS IN LOWER TIERS (" + progress + ")"
                    : "CLASS RANKS " + progress, false));
            }
            return rows;
        }
    }
}
