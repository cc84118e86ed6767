/*
 * Builds the skill-tree placement in one pass. Facts about policy, providers, disabled ids and
 * bridged ids filter the fixed catalog into registered rows, each with a level count. The caller's
 * settings callback then sees those rows, and the single-tree layout narrows them further. Each
 * kept row becomes a rule input carrying its tree, requirements, unlock price and gate supply, and
 * the tree rules resolve those inputs into a placement. The result bundles the rows, settings,
 * layout flag, inputs and resolution so that later steps read one snapshot.
 */
namespace MelvoDex.Upgrades;

using System;
using System.Collections.Generic;

/// <summary>What the catalog pass decides from: what is around, and the settings that were read first.</summary>
internal sealed class UpgradeTreePassFacts
{
    internal UpgradeTreePassFacts(
        NativeUpgradePolicy policy,
        OptionalUpgradeProvider installedProviders,
        bool fieldMechanicProviders,
        ISet<string> disabled,
        Func<string, bool> isBridged,
        Func<string, bool> isSuppressed,
        UpgradeTreePassLevels bridgedLevels)
    {
        // Only the policy is required; a missing disabled set, missing predicates and a missing
        // level source fall back to an empty set, always-false checks and no level counts, so the
        // pass can run with little more than a policy.
        Policy = policy ?? throw new ArgumentNullException(nameof(policy));
        InstalledProviders = installedProviders;
        FieldMechanicProviders = fieldMechanicProviders;
        // The fallback set ignores case, matching the level maps built in this pass.
        Disabled = disabled ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IsBridged = isBridged ?? (_ => false);
        IsSuppressed = isSuppressed ?? (_ => false);
        BridgedLevels = bridgedLevels ?? NoLevels;
    }

    internal NativeUpgradePolicy Policy { get; }
    internal OptionalUpgradeProvider InstalledProviders { get; }
    internal bool FieldMechanicProviders { get; }
    internal ISet<string> Disabled { get; }
    internal Func<string, bool> IsBridged { get; }

    /// <summary>Ids that get no card at all.</summary>
    internal Func<string, bool> IsSuppressed { get; }

    /// <summary>The level count of a bridged id, when the bridge reports one.</summary>
    internal UpgradeTreePassLevels BridgedLevels { get; }

    /// <summary>Used when no level source is given: no bridged id reports a level count.</summary>
    private static bool NoLevels(string upgradeId, out int levels)
    {
        levels = 0;
        // Returning false makes RegisterRows drop every bridged row when no level source is given.
        return false;
    }
}

/// <summary>What the catalog pass registered, and from where; level counts are read once per row.</summary>
internal sealed class UpgradeTreePassRows
{
    private readonly Dictionary<string, int> _levels;

    internal UpgradeTreePassRows(
        IReadOnlyList<UpgradeCatalogTable.Entry> registered,
        Dictionary<string, int> levels)
    {
        Registered = registered;
        _levels = levels;
    }

    internal IReadOnlyList<UpgradeCatalogTable.Entry> Registered { get; }

    /// <summary>
    /// Registration is checked against the level map, not the list; this pass fills both together,
    /// so they agree.
    /// </summary>
    internal bool IsRegistered(string upgradeId) =>
        upgradeId != null && _levels.ContainsKey(upgradeId);

    /// <summary>
    /// Unknown or null ids read as zero levels.
    /// </summary>
    internal int LevelsOf(string upgradeId) =>
        upgradeId != null && _levels.TryGetValue(upgradeId, out int levels) ? levels : 0;
}

/// <summary>What the configured rows resolve to, with the settings that were used.</summary>
internal sealed class UpgradeTreePassResult
{
    internal UpgradeTreePassResult(
        UpgradeTreePassRows rows,
        UpgradeTreeSettings settings,
        bool separate,
        IReadOnlyList<UpgradeRuleInput> inputs,
        UpgradeTreeResolution resolution)
    {
        Rows = rows;
        Settings = settings;
        Separate = separate;
        Inputs = inputs;
        Resolution = resolution;
    }

    internal UpgradeTreePassRows Rows { get; }
    internal UpgradeTreeSettings Settings { get; }
    internal bool Separate { get; }
    internal IReadOnlyList<UpgradeRuleInput> Inputs { get; }
    internal UpgradeTreeResolution Resolution { get; }
}

/// <summary>
/// The single-owner pass: which upgrades are around, which settings place them, and how the configured rows
/// resolve. Settings are read once and injected as <see cref="UpgradeTreeSettings"/>; nothing below reads the
/// config file again.
/// </summary>
internal static class UpgradeTreePass
{
    private static readonly Func<string, bool> IsCatalogId =
        id => UpgradeCatalogTable.TryGet(id, out _);

    internal static UpgradeTreePassResult Run(
        UpgradeTreePassFacts facts,
        Func<UpgradeTreePassRows, UpgradeTreeSettings> selectSettings)
    {
        if (facts == null)
        {
            throw new ArgumentNullException(nameof(facts));
        }

        if (selectSettings == null)
        {
            throw new ArgumentNullException(nameof(selectSettings));
        }

        // Rows are filtered before settings are chosen, so the callback can base its choice on
        // which upgrades registered.
        UpgradeTreePassRows rows = RegisterRows(facts);

        // Settings are read only now, after the catalog says which upgrades are around.
        UpgradeTreeSettings settings = selectSettings(rows)
                                       ?? throw new InvalidOperationException(
                                           "The catalog pass got no skill-tree settings.");

        if (settings.Layout == Gui.LguUpgradeLayout.SingleTree)
        {
            // Only the rows the single tree places go on.
            var kept = new List<UpgradeCatalogTable.Entry>();
            // Level counts are copied from the registered rows rather than resolved again, which
            // keeps bridge queries to one per row.
            var levels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (UpgradeCatalogTable.Entry entry in rows.Registered)
            {
                if (SingleUpgradeTree.TryGet(entry.Id, out _))
                {
                    kept.Add(entry);
                    levels.Add(entry.Id, rows.LevelsOf(entry.Id));
                }
            }

            rows = new UpgradeTreePassRows(kept, levels);
        }

        // The flat-catalog decision depends on the layout and on whether the native catalog is
        // hidden; it feeds both tree-page membership and gate supply below.
        bool separate = Gui.LguCatalogLayout.UsesFlatCatalog(settings.Layout, facts.Policy.NativeCatalogHidden);

        var inputs = new List<UpgradeRuleInput>(rows.Registered.Count);
        for (int i = 0; i < rows.Registered.Count; i++)
        {
            UpgradeCatalogTable.Entry entry = rows.Registered[i];
            UpgradeRowSettings row = RowFor(entry, settings);
            // A row stays on the tree page unless the catalog is separate and the row is bridged:
            // a bridged row under a flat catalog gets false, while the same row under a tree
            // layout gets true.
            inputs.Add(new UpgradeRuleInput(
                entry.Id,
                entry.DisplayName,
                row.Tree,
                !separate || !facts.IsBridged(entry.Id),
                row.Requires,
                row.UnlockPrice,
                GateSupply(entry, facts, separate, rows)));
        }

        // The rules get a predicate that reports whether an id exists in the catalog table.
        UpgradeTreeResolution resolution = UpgradeTreeRules.Resolve(inputs, IsCatalogId);
        return new UpgradeTreePassResult(rows, settings, separate, inputs, resolution);
    }

    /// <summary>
    /// Builds a row from the entry's own defaults: tree, requirements, cost and tier prices.
    /// </summary>
    internal static UpgradeRowSettings DefaultRow(UpgradeCatalogTable.Entry entry) =>
        new UpgradeRowSettings(entry.DefaultTree, entry.DefaultRequires, entry.DefaultCost, entry.TierPrices);

    /// <summary>
    /// The row a registered upgrade is placed by. The single-tree layout places its rows from its own table;
    /// otherwise the configured row is used, or the default when there is none.
    /// </summary>
    internal static UpgradeRowSettings RowFor(UpgradeCatalogTable.Entry entry, UpgradeTreeSettings settings)
    {
        // The single-tree table wins over any configured row, and its settings are built with the
        // entry's maximum tier.
        if (settings.Layout == Gui.LguUpgradeLayout.SingleTree && SingleUpgradeTree.TryGet(entry.Id, out SingleUpgradeTree.Entry row))
        {
            return SingleUpgradeTree.Settings(row, entry.MaxTier);
        }

        // A configured row that is present but null counts as missing and falls back to the
        // entry's defaults.
        return settings.Rows.TryGetValue(entry.Id, out UpgradeRowSettings custom) && custom != null
            ? custom
            : DefaultRow(entry);
    }

    /// <summary>Fixed catalogue in its fixed order; each suppressed, hidden, unavailable or disabled row is left out.</summary>
    private static UpgradeTreePassRows RegisterRows(UpgradeTreePassFacts facts)
    {
        IReadOnlyList<UpgradeCatalogTable.Entry> catalog = UpgradeCatalogTable.All;
        var registered = new List<UpgradeCatalogTable.Entry>(catalog.Count);
        var levels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < catalog.Count; i++)
        {
            UpgradeCatalogTable.Entry entry = catalog[i];
            // The checks short-circuit left to right, so the level count is resolved only for rows
            // that pass every other filter, and a bridged row with no reported count is dropped.
            if (!facts.IsSuppressed(entry.Id) &&
                facts.Policy.ModeOf(entry.Id) != NativeFamilyMode.Hidden &&
                entry.IsAvailable(facts.InstalledProviders) &&
                !facts.Disabled.Contains(entry.Id) &&
                TryResolveLevelCount(entry, facts, out int levelCount))
            {
                levels[entry.Id] = levelCount;
                registered.Add(entry);
            }
        }

        return new UpgradeTreePassRows(registered, levels);
    }

    /// <summary>
    /// A native id: its full tier count, or its unique variant's rank count when the family is unique-only.
    /// A bridged id: whatever level count the bridge reports, if any.
    /// </summary>
    private static bool TryResolveLevelCount(
        UpgradeCatalogTable.Entry entry,
        UpgradeTreePassFacts facts,
        out int levels)
    {
        // Native ids always succeed: a unique-only family with a unique variant uses that
        // variant's rank count, for example three ranks rather than a maximum tier of five, and
        // any other native row uses the maximum tier.
        if (!facts.IsBridged(entry.Id))
        {
            levels = facts.Policy.ModeOf(entry.Id) == NativeFamilyMode.UniqueOnly &&
                     NativeUpgradeFamilies.TryGet(entry.Id, out NativeUpgradeFamily family) && family.UniqueVariant != null
                ? family.UniqueVariant.RankCount
                : entry.MaxTier;
            return true;
        }

        // Bridged ids succeed only when the level source reports a count.
        return facts.BridgedLevels(entry.Id, out levels);
    }

    /// <summary>The supply a row contributes towards the gates; none when the row is disabled.</summary>
    private static int GateSupply(
        UpgradeCatalogTable.Entry entry,
        UpgradeTreePassFacts facts,
        bool separate,
        UpgradeTreePassRows rows)
    {
        if (facts.Disabled.Contains(entry.Id))
        {
            return 0;
        }

        // Supply depends on the family mode, the field-mechanic provider flag, whether the catalog
        // sits on trees rather than separately, and the level count registered in this pass.
        return UpgradeCatalogTable.GateSupply(
            entry,
            facts.Policy.ModeOf(entry.Id),
            facts.FieldMechanicProviders,
            !separate,
            rows.LevelsOf(entry.Id));
    }
}
