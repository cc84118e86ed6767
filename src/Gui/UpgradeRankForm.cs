/*
 * Decides how per-rank effect sentences are shown. One or no rank gives Single. Sentences that
 * split into the same labelled numeric clauses at every rank give Number, with one stat per
 * clause. Anything else gives Mixed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelvoDex.Gui
{
    /// <summary>
    /// One labelled clause of a rank effect with its value at each rank.
    /// <see cref="UpgradeRankFormKind.Number"/>: every rank has the same labelled
    /// clauses, so the numbers stack in a rank-aligned table.
    /// <see cref="UpgradeRankFormKind.Mixed"/>: the clauses differ between ranks
    /// or one has no leading number.
    /// </summary>
    internal sealed class UpgradeRankStat
    {
        internal readonly string Label;
        /// <summary>
        /// Holds one value per rank, in rank order, as the matched text with its unit.
        /// </summary>
        internal readonly string[] Values;

        internal UpgradeRankStat(string label, string[] values)
        {
            Label = label;
            Values = values;
        }
    }

    internal static class UpgradeRankForm
    {
        internal const int NumberIndent = 22;

        internal static UpgradeRankFormKind Classify(
            IReadOnlyList<string> rankEffects, out IReadOnlyList<UpgradeRankStat> stats)
        {
            // Stats stay empty on every return except Number, so Single and Mixed never hand back
            // a partial table.
            stats = Array.Empty<UpgradeRankStat>();
            if(rankEffects == null || rankEffects.Count <= 1) return UpgradeRankFormKind.Single;

            string[] labels = null;
            var values = new List<string[]>();
            for(var r = 0;r < rankEffects.Count;r++)
            {
                // Split the sentence into its labelled clauses.
                var clauses = (rankEffects[r] ?? "").Trim().TrimEnd('.').Split(ClauseSeparators, StringSplitOptions.None);
                if(labels == null)
                {
                    labels = new string[clauses.Length];
                    for(var c = 0;c < clauses.Length;c++) values.Add(new string[rankEffects.Count]);
                }
                else if(clauses.Length != labels.Length) return UpgradeRankFormKind.Mixed;

                for(var c = 0;c < clauses.Length;c++)
                {
                    var match = Clause.Match(clauses[c].Trim());
                    if(!match.Success) return UpgradeRankFormKind.Mixed;
                    var label = match.Groups["label"].Value.Trim();
                    // Labels keep the first rank's spelling, and later ranks only have to match it
                    // ignoring case. For example, "+10% speed, 2s cooldown" then "+20% Speed, 1.5s
                    // cooldown" give speed [+10%, +20%] and cooldown [2s, 1.5s].
                    if(r == 0) labels[c] = label;
                    else if(!string.Equals(labels[c], label, StringComparison.OrdinalIgnoreCase))
                        return UpgradeRankFormKind.Mixed;
                    values[c][r] = match.Groups["value"].Value;
                }
            }

            var built = new UpgradeRankStat[labels.Length];
            for(var c = 0;c < labels.Length;c++) built[c] = new UpgradeRankStat(labels[c], values[c]);
            stats = built;
            return UpgradeRankFormKind.Number;
        }

        /// <summary>
        /// A whole clause must be an optionally signed, optionally decimal number with at most one
        /// unit, then whitespace, then a label that does not start with a digit.
        /// </summary>
        private static readonly Regex Clause = new Regex(
            @"^(?<value>[+-]?\d+(?:\.\d+)?(?:%|s|m|x)?)\s+(?<label>[^\d].*)$",
            RegexOptions.CultureInvariant);
        private static readonly string[] ClauseSeparators = { ", ", "; " };
    }
}
