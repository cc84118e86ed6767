/*
 * Passes upgrade queries and purchases through to ZENRIRIXUpgradeManager, turning a null node into
 * UnknownUpgrade and logging every purchase that does not come back Purchased.
 */
using System.Collections.Generic;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui;

internal static class UpgradeApi
{
    public static IReadOnlyList<ZENRIRIXUpgradeNode> GetUpgradeNodes()
        => ZENRIRIXUpgradeManager.GetUpgradeNodes();

    /// <summary>
    /// quotedPrice is passed to Purchase unchanged, with -1 when the caller gives none.
    /// </summary>
    public static ZENRIRIXUpgradePurchaseResult TriggerUpgradeRankup( ZENRIRIXUpgradeNode node, int quotedPrice = -1 )
    {
        if ( node == null )
            return ZENRIRIXUpgradePurchaseResult.UnknownUpgrade;

        ZENRIRIXUpgradePurchaseResult result = ZENRIRIXUpgradeManager.Purchase( node.Id, quotedPrice );
        if ( result != ZENRIRIXUpgradePurchaseResult.Purchased )
            Plugin.CustomLogger?.LogWarning( $"[ZENRIRIXMenu] Purchase of '{node.Name}' returned {result}." );

        return result;
    }
}
