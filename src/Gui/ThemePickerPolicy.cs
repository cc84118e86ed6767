/*
 * Offers the theme picker only when a preset can be picked and its owner assembly's name differs,
 * by ordinal comparison, from ZenririxUiAssemblyName; a null owner name still offers it.
 */
using System;

namespace MelvoDex.Gui;

/// <summary>
/// Whether the settings body offers the theme picker: only when a preset can be
/// picked and the preset is not owned by the Y4NGZUI library.
/// </summary>
internal static class ThemePickerPolicy
{
    internal const string ZenririxUiAssemblyName = "Y4NGZUI";

    internal static bool Offered(bool canPickPreset, string presetOwnerAssemblyName)
    {
        return canPickPreset && !string.Equals(presetOwnerAssemblyName, ZenririxUiAssemblyName, StringComparison.Ordinal);
    }
}
