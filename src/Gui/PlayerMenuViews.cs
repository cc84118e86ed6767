/*
 * Checks a fixed set of menu prefabs, fetched by address through a caller-supplied lookup, and
 * adds one message per problem to a shared error list. ValidateAll drives the pass. TryRoot turns
 * each lookup into a root transform or a "prefab missing" entry, and each found root is wrapped in
 * its matching view, whose Missing entries are copied over. Prefabs that expose row or line
 * templates get a second level of checks on those templates. Absent parts throw nothing, so one
 * call reports every problem, in the order the addresses are tried.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Gui;

internal static class PlayerMenuViews
{
    /// <summary>
    /// The caller owns errors and may pass a list that already holds entries; this method only
    /// appends to it. A null lookup or list throws before any lookup runs. Each address is tried on
    /// its own, so a missing shell does not stop the later checks.
    /// </summary>
    internal static void ValidateAll(Func<string, GameObject> prefab, List<string> errors)
    {
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        if (errors == null) throw new ArgumentNullException(nameof(errors));

        Transform root;

        // The shell is checked at three levels: itself, each row plate it exposes, and the dim and
        // lit line templates, each passed with its path prefix. A null template is skipped here
        // without a message of its own.
        if (TryRoot(prefab, "PlayerMenuShell", errors, out root))
        {
            var shell = new ShellView(root);
            errors.AddRange(shell.Missing);
            foreach (RowPlateView plate in shell.RowPlates) errors.AddRange(plate.Missing);
            if (shell.DimLineTemplate != null)
                errors.AddRange(new TreeLineView(shell.DimLineTemplate, "Panel/BodyShell/ListView/TreeArea/LinesDim/Line_").Missing);
            if (shell.LitLineTemplate != null)
                errors.AddRange(new TreeLineView(shell.LitLineTemplate, "Panel/BodyShell/ListView/TreeArea/LinesLit/Line_").Missing);
        }

        if (TryRoot(prefab, "RailItem", errors, out root))
            errors.AddRange(new RailItemView(root).Missing);
        if (TryRoot(prefab, "TreeTab", errors, out root))
            errors.AddRange(new TreeTabView(root).Missing);
        if (TryRoot(prefab, "TreeNodeLarge", errors, out root))
            errors.AddRange(new TreeNodeLargeView(root).Missing);
        if (TryRoot(prefab, "TreeNodeSmall", errors, out root))
            errors.AddRange(new TreeNodeSmallView(root).Missing);
        if (TryRoot(prefab, "RowPlate", errors, out root))
            errors.AddRange(new RowPlateView(root).Missing);
        if (TryRoot(prefab, "ListRow", errors, out root))
            errors.AddRange(new ListRowView(root).Missing);
        if (TryRoot(prefab, "GroupHeader", errors, out root))
            errors.AddRange(new GroupHeaderView(root).Missing);
        if (TryRoot(prefab, "CosmeticCard", errors, out root))
            errors.AddRange(new CosmeticCardView(root).Missing);

        // Same pattern as the shell: the panel's own gaps come first, then each template the panel
        // found.
        if (TryRoot(prefab, "InspectorPanel", errors, out root))
        {
            var inspector = new InspectorView(root);
            errors.AddRange(inspector.Missing);
            if (inspector.LevelRowTemplate != null)
                errors.AddRange(new LevelRowView(inspector.LevelRowTemplate).Missing);
            if (inspector.RankPipTemplate != null)
                errors.AddRange(new RankPipView(inspector.RankPipTemplate).Missing);
            if (inspector.RequiresRowTemplate != null)
                errors.AddRange(new RequiresRowView(inspector.RequiresRowTemplate).Missing);
            if (inspector.CollectionRowTemplate != null)
                errors.AddRange(new CollectionRowView(inspector.CollectionRowTemplate).Missing);
            if (inspector.AmmoSummaryRowTemplate != null)
                errors.AddRange(new AmmoSummaryRowView(inspector.AmmoSummaryRowTemplate).Missing);
        }

        if (TryRoot(prefab, "EmployeeFile", errors, out root))
        {
            var file = new EmployeeFileView(root);
            errors.AddRange(file.Missing);
            if (file.RecordSectionTemplate != null)
                errors.AddRange(new RecordSectionView(file.RecordSectionTemplate).Missing);
            if (file.PerformanceRowTemplate != null)
                errors.AddRange(new PerformanceRowView(file.PerformanceRowTemplate).Missing);
        }

        if (TryRoot(prefab, "Popup", errors, out root))
            errors.AddRange(new PopupView(root).Missing);
        if (TryRoot(prefab, "Tooltip", errors, out root))
            errors.AddRange(new TooltipView(root).Missing);

        if (TryRoot(prefab, "ThemePicker", errors, out root))
        {
            var picker = new ThemePickerView(root);
            errors.AddRange(picker.Missing);
            if (picker.ThemeRowTemplate != null)
                errors.AddRange(new ThemeRowView(picker.ThemeRowTemplate).Missing);
        }
    }

    /// <summary>
    /// A null lookup result records "&lt;address&gt;: prefab missing", sets root to null and
    /// returns false, so the caller skips every view check for that prefab. Unity's overloaded ==
    /// also treats a destroyed object as missing.
    /// </summary>
    private static bool TryRoot(
        Func<string, GameObject> prefab,
        string address,
        List<string> errors,
        out Transform root)
    {
        GameObject gameObject = prefab(address);
        if (gameObject == null)
        {
            errors.Add($"{address}: prefab missing");
            root = null;
            return false;
        }
        root = gameObject.transform;
        return true;
    }
}
