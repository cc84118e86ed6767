/*
 * K maps a panel width to a factor k between 1 and 1.25, because widths are clamped to 1500 to
 * 1875: 1800 gives k = 1.2, and 2400 gives 1.25. Each helper multiplies an authored distance by k,
 * and a few add a fixed part that does not scale.
 */
using System;

namespace MelvoDex.Gui;

// Width-dependent geometry for the menu. Values scale with k, the ratio of
// the layout width to the authored 1500-unit width; at k = 1 they equal the
// authored layout.
internal static class PlayerMenuReflow
{
    internal const string Marker = "WidthReflow";
    internal const float AuthoredWidth = 1500f;
    internal const float WidestWidth = 1875f;
    internal const float BodyPad = 18f;
    internal const float RailWidth = 192f;
    internal const float InspectorWidth = 480f;
    internal const float ColumnGap = 10f;
    internal const float CentreWidth = 772f;
    internal const float HeadingInset = 16f;
    internal const float HeaderSpacing = 14f;
    internal const float HeaderControl = 48f;
    internal const float ControlGap = 8f;
    internal const float CellGap = 16f;
    internal const float CardWidth = 230f;
    internal const float CardSpacing = 12f;
    internal const float CardContentPad = 16f;
    internal const int CardColumns = 3;
    // Clamped between the authored and the widest width; a non-finite width
    // falls back to the authored one.
    internal static float LayoutWidth(float panelWidth)
        => float.IsFinite(panelWidth) ? Math.Min(Math.Max(panelWidth, AuthoredWidth),
                                                 WidestWidth) : AuthoredWidth;
    internal static float K(float panelWidth) => LayoutWidth(panelWidth) / AuthoredWidth;
    // Pane edges: the left rail, the centre pane and the inspector column.
    internal static float Pad(float k) => BodyPad * k;
    /// <summary>
    /// The edges follow from the constants. 210 is BodyPad 18 plus RailWidth 192, and 220 adds
    /// ColumnGap 10. -498 is -(InspectorWidth 480 + BodyPad 18), and -508 adds another gap, leaving
    /// 1500 - 220 - 508 = 772 = CentreWidth.
    /// </summary>
    internal static float RailRight(float k) => 210f * k;
    internal static float CentreLeft(float k) => 220f * k;
    internal static float CentreRight(float k) => -508f * k;
    internal static float InspectorLeft(float k) => -498f * k;
    internal static int HeaderPadLeft(float k) => Round(BodyPad * k);
    /// <summary>
    /// Only the 42 part scales: at k = 1.25 this is 52.5 + 96 = 148.5, rounded to 149.
    /// </summary>
    internal static int HeaderPadRight(float k)
        => Round(42f * k + 96f);
    internal static float HeaderSpacingAt(float k) => HeaderSpacing * k;
    internal static float ThemeX(float k)
        => -(26f * k + HeaderControl);
    internal static float CentreWidthAt(float k) => CentreWidth * k;
    internal static float HeadingX(float k) => HeadingInset * k;
    internal static float HeadingWidth(float k)
        => (CentreWidth - 2 * HeadingInset) * k;

    internal static float RowPlateX(float k)
        => (float)(SkillTreeLayout.SpreadX(438d, k) - 430d);

    // As many cards as fit the centre pane, at least the base three.
    internal static int CardColumnsAt(float k)
        => Math.Max(CardColumns, (int)Math.Floor(
               (CentreWidthAt(k) - HeadingInset + CardSpacing) / (CardWidth + CardSpacing)));
    // While only the base columns fit, the gap grows with the pane width;
    // with extra columns it stays at the base spacing.
    internal static float CardSpacingAt(float k)
    {
        // At k = 1.25 the gap widens to 12 * (965 - 690) / (772 - 690), about 40.2; at k = 1 it is
        // 12.
        if (CardColumnsAt(k) <= CardColumns) return CardSpacing
            * (CentreWidthAt(k) - CardColumns * CardWidth)
            / (CentreWidth - CardColumns * CardWidth);
        return CardSpacing;
    }

    /// <summary>
    /// Halves round away from zero, so 22.5 (BodyPad at k = 1.25) becomes 23.
    /// </summary>
    static int Round(float value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);
}
