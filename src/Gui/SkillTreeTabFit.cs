/*
 * Lays out the tab row from fixed pixel constants: equal-width tabs across a 772-pixel span with
 * 6-pixel gaps, and one label size chosen for all of them.
 */
using System;

namespace MelvoDex.Gui;

/// <summary>
/// The tab row's layout: fixed span, equal gaps, and a label size that falls
/// back to the smaller one when the larger does not fit a tab.
/// </summary>
internal static class SkillTreeTabFit
{
    /// <summary>The tab row's full span; every tab width derives from it.</summary>
    internal const float ListWidth = 772f;

    internal const float RowPadding = 8f;
    internal const float TabSpacing = 6f;

    /// <summary>Left edge of the first tab.</summary>
    internal const float FirstTabLeft = 434f;

    /// <summary>Tab band top edge.</summary>
    internal const float TabTop = 240f;

    internal const float TabBottom = 288f;

    internal const float LargeLabelSize = 26f;
    internal const float SmallLabelSize = 24f;
    internal const float LabelMargin = 10f;

    internal static float TabWidth(int tabCount, float k = 1f)
    {
        int count = Math.Max(1, tabCount);
        // Padding and gaps come off the span before dividing. Four tabs give (772 - 8 - 18) / 4 =
        // 186.5 each. A count of zero or less is treated as one, and k scales the result.
        return k * (ListWidth - RowPadding - TabSpacing * (count - 1)) / count;
    }

    internal static float TabLeft(int tabCount, int index)
    {
        // With four tabs, tab 1 starts at 434 + 192.5 = 626.5. The unscaled width is used whatever
        // k the caller passes elsewhere.
        return FirstTabLeft + index * (TabWidth(tabCount) + TabSpacing);
    }

    /// <summary>26px only where it fits the equal slot; the fold is the same for every tab.</summary>
    internal static float LabelSize(int tabCount, float widthAt26, float k = 1f)
    {
        // With four tabs, a label measuring under 176.5 pixels at size 26 keeps 26; otherwise it
        // drops to 24.
        return widthAt26 < TabWidth(tabCount, k) - LabelMargin ? LargeLabelSize : SmallLabelSize;
    }
}
