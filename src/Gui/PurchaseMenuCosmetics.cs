/*
 * The purchase menu's cosmetic and emote sides. Cosmetics come from the optional cosmetics mod
 * (reached by reflection in PurchaseMenu.cs): the inspector buys one at Plugin.CosmeticPrice into
 * the save and equips or unequips an owned one. Emotes need the optional emotes mod; this build
 * binds none of its members, so with or without it the emotes section stays hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        /// <summary>
        /// Stays false in this build: EnsureEmotesReflection sets it to false whether or not the
        /// emotes assembly is found.
        /// </summary>
        private static bool _emotesAvailable;
        /// <summary>
        /// Makes the assembly scan in EnsureEmotesReflection run only once for the life of the
        /// static state, so the "emotes mod is loaded" line is logged at most once.
        /// </summary>
        private static bool _emotesResolved;

        /// <summary>
        /// CosmeticStateService.Capture reads the equipped list through this when it is asked to
        /// include equipped cosmetics.
        /// </summary>
        internal static List<string> EquippedCosmetics() => GetMoreCompanySelectedCosmeticsSnapshot();

        /// <summary>Owned and total cosmetics the cosmetics mod offers; (0, 0) without it.</summary>
        private static (int, int) GetCosmeticCollectionCount()
        {
            // Reflection is resolved before the field is read; if the field is unresolved or its
            // value is not a dictionary, the result is (0, 0).
            ResolveMCReflection();
            if (!(_mcInstancesField?.GetValue(null) is IDictionary instances)) return (0, 0);
            // The cached snapshot is used when there is one; otherwise a fresh snapshot is
            // captured with equipped cosmetics included.
            CosmeticStateSnapshot state = _cosmeticState ?? CosmeticStateService.Capture(true);
            int owned = 0;
            // Only string keys the snapshot reports as owned are counted, but the total counts
            // every key. For example, five instances with two owned give (2, 5).
            foreach (object key in instances.Keys)
                if (key is string id && state.IsOwned(id)) owned++;
            return (owned, instances.Count);
        }

        private static string GetCosmeticDisplayName(string cosmeticId, object instance, Texture2D icon, string cosmeticType, out bool hasCustomHint)
        {
            // The name comes only from the humanized id, and this path never reports a custom
            // hint.
            hasCustomHint = false;
            return Humanize(cosmeticId);
        }

        /// <summary>
        /// Null or empty gives an empty string; other types are lower-cased before they are
        /// humanized.
        /// </summary>
        private static string HumanizeCosmeticType(string cosmeticType) =>
            string.IsNullOrEmpty(cosmeticType) ? string.Empty : Humanize(cosmeticType.ToLowerInvariant());

        private static void SelectCosmeticForInspection(string cosmeticId, string label, string typeLabel)
        {
            // The preview model is marked stale only when the selection really changes. The
            // comparison ignores case, so reselecting "Hat" as "hat" keeps the model, while the
            // label fields below are still replaced.
            if (!string.Equals(_selectedCosmeticForPurchase, cosmeticId, StringComparison.OrdinalIgnoreCase)) InvalidateEmployeePreviewModel();
            _selectedCosmeticForPurchase = cosmeticId;
            _selectedCosmeticLabel = label;
            _selectedCosmeticTypeLabel = typeLabel;
        }

        private static void RenderCosmeticInspector()
        {
            RefreshCurrencyDisplay();
            string id = _selectedCosmeticForPurchase;
            // With nothing selected, the placeholder is drawn. It resets the inspector itself, so
            // the reset below is not reached.
            if (string.IsNullOrEmpty(id))
            {
                RenderInspectorPlaceholder(CosCatCosmetics, "Select a cosmetic to inspect it.");
                return;
            }
            ResetInspector();
            CosmeticStateSnapshot state = _cosmeticState ?? CosmeticStateService.Capture(true);
            bool owned = state.IsOwned(id);
            bool equipped = state.IsEquipped(id);
            int price = ResolvePurchasePrice(Plugin.CosmeticPrice.Value);
            // Everything below checks missing only against zero: zero lets the action run and
            // colours the cost gold, and a positive value becomes the "NEED n MORE" label.
            int missing = SuitComparison.MissingTokens(owned, price, SafeCurrency());
            // The save scope is captured now. The click handler compares it with the scope at
            // click time, so a click after the save key changed is refused.
            bool signedIn = SaveKey.TryGetCurrent(out string commandScope);
            bool canAct = signedIn && missing == 0;

            BindPlayerPreview();
            SetInspectorName(_selectedCosmeticLabel ?? id);
            BeginInspectorMetrics("CosmeticStatusBand");
            AddInspectorMetric("TYPE", string.IsNullOrEmpty(_selectedCosmeticTypeLabel) ? "COSMETIC" : _selectedCosmeticTypeLabel.ToUpperInvariant(), Palette.Body, fixedWidth: true);
            AddInspectorMetric("STATUS", equipped ? "EQUIPPED" : owned ? "OWNED" : "LOCKED", equipped || owned ? Palette.Gold : Palette.Body);
            AddInspectorMetric("COST", owned ? "COMPLETE" : FormatInspectorCost(price), missing == 0 ? Palette.Gold : Palette.Warning, fixedWidth: true);
            SetInspectorMessage("CosmeticInspectorMessage", equipped ? "EQUIPPED" : owned ? "OWNED" : "AVAILABLE TO PURCHASE", equipped || owned ? Palette.Gold : Palette.Body);
            // The label is chosen in order: equipped gives UNEQUIP, owned gives EQUIP, a shortfall
            // gives for example "NEED 30 MORE" when missing is 30, and otherwise it is BUY with
            // the price.
            string action = equipped ? "UNEQUIP" : owned ? "EQUIP" : missing > 0 ? "NEED " + missing.ToString(CultureInfo.InvariantCulture) + " MORE" : "BUY - " + FormatPurchasePrice(price);
            // canAct, price and commandScope are captured when the inspector is drawn. The handler
            // re-checks them rather than trusting the button's interactable state.
            BindInspectorAction("CosmeticAction", action, missing == 0 ? Palette.Accent : Palette.Warning, PurchaseButtonBg(canAct), canAct, "cosmetic", delegate
            {
                if (!canAct || !SaveKey.TryGetCurrent(out string scope) || scope != commandScope)
                {
                    MenuAudio.PlayDeny();
                    return;
                }
                PlayerLevelData level = PlayerLevelStore.Get();
                // Ownership is re-read from the save with a case-insensitive match. An unowned
                // cosmetic is bought, and an owned one has its equipped state toggled instead.
                if (!level.cosmetics.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    // The price is resolved again and compared with the drawn price before any
                    // tokens are deducted. A changed price or a failed deduction is refused
                    // without touching the save.
                    if (ResolvePurchasePrice(Plugin.CosmeticPrice.Value) != price || !TryDeductCurrency(price))
                    {
                        MenuAudio.PlayDeny();
                        return;
                    }
                    // The id is added and saved only after the deduction succeeded.
                    level.cosmetics.Add(id);
                    PlayerLevelStore.Save();
                    MenuAudio.PlayPurchase();
                }
                else
                {
                    ToggleMoreCompanyCosmeticSelection(id);
                    MenuAudio.PlayClick();
                }
                // Both the buy path and the toggle path end here, so the snapshot, preview and
                // page reflect the change.
                RefreshPlayerLevelAfterCosmeticChange();
            });
            FinalizeInspectorLayout(InspectorLayoutMode.ExpandPreview);
        }

        /// <summary>Redraws the page and the preview after a suit or cosmetic changed hands.</summary>
        private static void RefreshPlayerLevelAfterCosmeticChange()
        {
            // The cached snapshot is replaced so later renders and counts see the new ownership or
            // equipped state.
            _cosmeticState = CosmeticStateService.Capture(true);
            InvalidateEmployeePreviewModel();
            RefreshCurrencyDisplay();
            showPlayerLevel(false);
        }

        /// <summary>Puts the local player in an owned suit and tells the other players.</summary>
        private static void TrySwitchSuit(int suitId)
        {
            ProgressionSuitSync.EquipLocalSuit(suitId, true, true);
            // The preview is marked stale after the suit changes, so the next preview refresh
            // rebuilds it in the new suit.
            InvalidateEmployeePreviewModel();
        }

        /// <summary>
        /// Null for a null dictionary or an empty key. An exact key lookup is tried first; only
        /// then are entries scanned ignoring case, so "Hat_Top" still finds "hat_top".
        /// </summary>
        private static object FindMoreCompanyCosmeticInstance(IDictionary instances, string key)
        {
            if (instances == null || string.IsNullOrEmpty(key)) return null;
            if (instances.Contains(key)) return instances[key];
            foreach (DictionaryEntry entry in instances)
                if (entry.Key is string id && string.Equals(id, key, StringComparison.OrdinalIgnoreCase)) return entry.Value;
            return null;
        }

        /// <summary>The player rig bone a cosmetic of the given type sits on.</summary>
        private static string MapCosmeticTypeToLcBone(string cosmeticType)
        {
            // The type is upper-cased, and null becomes empty. WRIST and R_LOWER_ARM share the
            // lower right arm, and any unknown or missing type falls back to "spine.003", the same
            // bone as CHEST.
            switch ((cosmeticType ?? string.Empty).ToUpperInvariant())
            {
                case "HAT": return "spine.004";
                case "CHEST": return "spine.003";
                case "HIP": return "spine";
                case "WRIST": case "R_LOWER_ARM": return "arm.R_lower";
                case "L_SHIN": return "shin.L";
                case "R_SHIN": return "shin.R";
                default: return "spine.003";
            }
        }

        // ---------------------------------------------------------------- emotes

        private static void EnsureEmotesReflection()
        {
            // The flag is set before the scan, so even a scan that finds nothing is never
            // repeated.
            if (_emotesResolved) return;
            _emotesResolved = true;
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only an assembly named exactly "TooManyEmotes" is noticed, and finding it only
                // logs; nothing from it is bound.
                if (assembly.GetName().Name != "TooManyEmotes") continue;
                Plugin.Log?.LogInfo("[PlayerMenu] the emotes mod is loaded, but this build offers no emotes for it.");
                break;
            }
            _emotesAvailable = false;
        }

        private static (int, int) GetEmoteCollectionCount()
        {
            // The scan runs for its log line only; the count is (0, 0) either way.
            EnsureEmotesReflection();
            return (0, 0);
        }

        /// <summary>
        /// An empty tier list is created only when none exists, and an existing list is kept as is.
        /// </summary>
        private static void EnsureEmoteTiersDiscovered() => _discoveredTiers ??= new List<(int, string)>();

        private static List<TooManyEmotesEntry> GetAllPurchasableEmotes() => new List<TooManyEmotesEntry>();

        /// <summary>
        /// A rarity with its own price config uses that value; any other rarity falls back to the
        /// cosmetic price. Both pass through ResolvePurchasePrice.
        /// </summary>
        private static int GetEmotePriceForRarity(int rarity) =>
            _tierPriceConfigs.TryGetValue(rarity, out var price) ? ResolvePurchasePrice(price.Value) : ResolvePurchasePrice(Plugin.CosmeticPrice.Value);

        /// <summary>
        /// Rarity 0 or below maps to Body, 1 to Accent, 2 to Gold, and 3 or above to Warning.
        /// </summary>
        private static Color GetTierColorForRarity(int rarity) =>
            rarity <= 0 ? Palette.Body : rarity == 1 ? Palette.Accent : rarity == 2 ? Palette.Gold : Palette.Warning;

        /// <summary>
        /// No emote ever counts as unlocked here.
        /// </summary>
        private static bool TmeIsEmoteUnlocked(object emote) => false;

        /// <summary>
        /// Previewing only records the emote in _previewingEmote; StopEmotePreview clears it.
        /// </summary>
        private static void PlayEmotePreview(object emote) => _previewingEmote = emote;

        private static void StopEmotePreview() => _previewingEmote = null;

        private static void RenderEmoteInspector() => RenderInspectorPlaceholder(CosCatEmotes, "Select an emote to inspect it.");
    }

    /// <summary>The local player's cosmetics: owned ones from the save, equipped ones from the cosmetics mod.</summary>
    internal static class CosmeticStateService
    {
        /// <summary>
        /// With includeEquipped false, the equipped list is passed as null, and only save ownership
        /// is captured.
        /// </summary>
        internal static CosmeticStateSnapshot Capture(bool includeEquipped) =>
            new CosmeticStateSnapshot(PlayerLevelStore.Get().cosmetics, includeEquipped ? PurchaseMenu.EquippedCosmetics() : null);
    }
}
