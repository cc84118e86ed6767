/*
 * The purchase menu's prices and wallet: a configured price is never below zero, an upgrade's
 * effective price is that of its next rank (int.MaxValue, "no price", once every rank is owned),
 * a zero price reads FREE, and the wallet and its spending go through CurrencyManager, a failure
 * reading as an empty wallet or a refused payment.
 */
using System;
using System.Globalization;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        internal static int ResolvePurchasePrice(int configuredPrice) => Math.Max(0, configuredPrice);

        internal static int ComputeEffectivePrice(ZENRIRIXUpgradeNode upgrade)
        {
            int price = upgrade.NextRankPrice(upgrade.GetCurrentLevel());
            return price < 0 ? int.MaxValue : ResolvePurchasePrice(price);
        }

        internal static string FormatPurchasePrice(int price) =>
            price <= 0 ? "FREE" : price.ToString(CultureInfo.InvariantCulture);

        internal static int SafeCurrency()
        {
            try { return CurrencyManager.Instance.CurrencyAmount; }
            catch (Exception ex)
            {
                if (LogGate.Once("MelvoDex.PurchaseMenu.wallet", LogScope.Round))
                    Plugin.Log?.LogWarning("[PurchaseMenu] the token balance could not be read: " + ex.Message);
                return 0;
            }
        }

        internal static bool TryDeductCurrency(int price)
        {
            try { return CurrencyManager.Instance.TrySpend(price); }
            catch (Exception ex)
            {
                if (LogGate.Once("MelvoDex.PurchaseMenu.spend", LogScope.Round))
                    Plugin.Log?.LogWarning("[PurchaseMenu] the tokens could not be spent: " + ex.Message);
                return false;
            }
        }
    }
}
