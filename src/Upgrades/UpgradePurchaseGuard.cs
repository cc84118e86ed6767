/*
 * Checks, in a fixed order, whether a purchase must be refused: an unknown id first, then a
 * pending provider family, then waiting on the host, then the current save.
 */
namespace MelvoDex.Upgrades;

using System;

/// <summary>What refuses a purchase before anything is read or written, in the order the refusal is reported.</summary>
internal static class UpgradePurchaseGuard
{
    /// <summary>The refusal to make, or <c>null</c> when the purchase may proceed.</summary>
    internal static ZENRIRIXUpgradePurchaseResult? Refusal(
        bool known,
        string upgradeId,
        Func<string, bool> isFamilyPending,
        Func<bool> waitingForHost,
        Func<bool> switchToCurrentSave)
    {
        if (!known)
        {
            return ZENRIRIXUpgradePurchaseResult.UnknownUpgrade;
        }

        if (isFamilyPending(upgradeId))
        {
            return ZENRIRIXUpgradePurchaseResult.ProviderUnavailable;
        }

        if (waitingForHost())
        {
            return ZENRIRIXUpgradePurchaseResult.RulesPending;
        }

        // The save delegate is called only after every earlier check passes; false refuses with
        // SaveUnavailable, and true returns null.
        return switchToCurrentSave()
            ? (ZENRIRIXUpgradePurchaseResult?)null
            : ZENRIRIXUpgradePurchaseResult.SaveUnavailable;
    }
}
