/*
 * Builds a text key from RGBA colours. Each channel is printed with the round-trip "R" format and
 * invariant culture, so equal floats give equal text on any locale. Channels end in commas and
 * colours in semicolons, so (1, 0.5, 0, 1) gives "1,0.5,0,1;" and no colours give an empty string.
 */
using System.Globalization;
using System.Text;

namespace MelvoDex.Gui
{
    internal static class PlayerMenuPaletteFingerprint
    {
        internal static string Create(params (float R, float G, float B, float A)[] colors)
        {
            StringBuilder result = new();
            foreach ((float R, float G, float B, float A) color in colors)
            {
                result.Append(color.R.ToString("R", CultureInfo.InvariantCulture)).Append(',');
                result.Append(color.G.ToString("R", CultureInfo.InvariantCulture)).Append(',');
                result.Append(color.B.ToString("R", CultureInfo.InvariantCulture)).Append(',');
                result.Append(color.A.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            }
            return result.ToString();
        }
    }
}
