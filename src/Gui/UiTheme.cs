/*
 * The menu's identity colours: the panel, the accent and the dim, danger, warning and muted
 * colours that Palette derives every surface from. They are the menu's own terminal look; nothing
 * here follows another mod's theme.
 */
using UnityEngine;

namespace MelvoDex.Gui
{
    internal static class UiTheme
    {
        internal static Color Panel => new Color(0.04f, 0.05f, 0.05f, 1f);
        internal static Color Accent => new Color(1f, 0.42f, 0.09f, 1f);
        internal static Color Dim => new Color(0.42f, 0.4f, 0.38f, 1f);
        internal static Color Danger => new Color(0.9f, 0.18f, 0.14f, 1f);
        internal static Color Warning => new Color(1f, 0.74f, 0.18f, 1f);
        internal static Color Muted => new Color(0.62f, 0.6f, 0.58f, 1f);
    }
}
