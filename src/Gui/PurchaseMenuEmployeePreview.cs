/*
 * The purchase menu's employee preview: a change to the local player's suit or cosmetics marks the
 * preview model stale, so the next preview refresh rebuilds it.
 */
namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        private static bool _employeePreviewModelStale = true;

        internal static void InvalidateEmployeePreviewModel() => _employeePreviewModelStale = true;
    }
}
