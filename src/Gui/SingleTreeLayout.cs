/*
 * Fixed sizes and offsets for drawing a single skill tree, plus a helper that breaks a node name
 * into at most two upper-case lines.
 */
using System;

namespace MelvoDex.Gui;

internal static class SingleTreeLayout {
    internal const string RowPlatePrefix = "RowPlate_Single_";
    internal const string NoteName = "SingleTreeNote";
    internal const double ColumnWidth = 91.42857142857143;
    internal const double NodeWidth = 88;
    internal const double NodeHeight = 78;
    internal const float IconSize = 42f;
    internal const float NameTop = 49f;
    internal const float NameLine1Top = 42f;
    internal const float NameLine2Top = 55f;
    internal const float NameLineHeight = 15f;
    internal const float NameFontSize = 13f;
    internal const float FrameMultiplier = 1.5f;
    internal const float FrameStroke = 2f;
    internal const float PipTop = 68f;
    internal const float PipSize = 6f;
    internal const string Note = "TIERS OPEN AT 3, 7 AND 11 RANKS IN LOWER TIERS";

    internal static string[] NameLines(string name) {
        name = name.ToUpperInvariant();
        // A name stays on one line if it has no space or is at most nine characters long (9 × 9 =
        // 81 ≤ 82). "SPRINT SPEED" (12 × 9 = 108) splits at its last space into "SPRINT" and
        // "SPEED". Only one split is made, so "MAX HEALTH BOOST" gives "MAX HEALTH" and "BOOST".
        if (name.Length * 9 <= 82 || name.IndexOf(' ') < 0) return new[] { name };
        int split = name.LastIndexOf(' ');
        return new[] { name.Substring(0, split), name.Substring(split + 1) };
    }
}
