/*
 * Builds and redraws the menu's player-level page, where suits, cosmetics and emotes are offered
 * for purchase, and also marks skill perks and their prerequisites. showPlayerLevel snapshots
 * cosmetic state and clears the previous pass. It then checks the remembered category against what
 * is available, renders that category's inspector and binds pooled cards or rows. Last, it
 * rebuilds layout, restores scroll and commits focus targets. Click handlers only change static
 * selection, filter or expansion fields and then call showPlayerLevel again, so every change
 * redraws the whole page from that shared state. PreparationSteps returns an ordered list of named
 * build steps that prepares the menu's hidden shell, icons and preview.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MelvoDex.Upgrades;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        /// <summary>
        /// The focus edge toggles on every mark, but a collapsed mark returns right after it. Only
        /// an expanded mark also shows its cursor and name band and raises its name to full alpha;
        /// when unfocused, the name drops to 0.85 alpha. Setting havePropertiesChanged and dirtying
        /// the vertices makes TextMeshPro push the new colour into its mesh.
        /// </summary>
        private static void SetPerkFocus(PerkEmphasis mark, bool on)
        {
            mark.Edge.gameObject.SetActive(on);
            if (!mark.Expanded)
            {
                return;
            }

            mark.Cursor.gameObject.SetActive(on);
            mark.NameBand.gameObject.SetActive(on);
            TextMeshProUGUI focusName = mark.View.NameLine1;
            focusName.color = Palette.Alpha(Palette.RowButtonText, on ? 1f : 0.85f);
            focusName.havePropertiesChanged = true;
            focusName.SetVerticesDirty();
        }

        private static void HideTrace()
        {
            // The three trace pieces are assigned together in HighlightRequirements, so a null
            // spine means no connector has been drawn yet and there is nothing to hide.
            if (_traceSpine == null)
            {
                return;
            }

            _traceStart.gameObject.SetActive(false);
            _traceSpine.gameObject.SetActive(false);
            _traceEnd.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every mark is compared with every prerequisite id of the selected node, so any mark
        /// whose id matches gets its Required indicator, even if several share an id. A connector
        /// is drawn only when the selected node has exactly one prerequisite and both marks are
        /// expanded. Otherwise only the indicators light up.
        /// </summary>
        private static void HighlightRequirements(PerkEmphasis selected)
        {
            foreach (string prerequisite in selected.Node.PrerequisiteUpgradeIds)
            {
                foreach (PerkEmphasis required in PerkMarks)
                {
                    // Skipping the selected mark keeps a node that lists its own id from marking
                    // itself as required.
                    if (required.Node.UpgradeId != prerequisite || required == selected)
                    {
                        continue;
                    }

                    required.Required.gameObject.SetActive(true);
                    if (!selected.Expanded || !required.Expanded ||
                        selected.Node.PrerequisiteUpgradeIds.Count != 1)
                    {
                        continue;
                    }

                    // A straight required-to-selected connection.
                    Vector2 anchor = required.View.Rect.anchoredPosition;
                    Vector2 target = selected.View.Rect.anchoredPosition;
                    // The connector runs down a vertical lane 96 units left of the selected mark.
                    // For example, a target at x = 400 puts the lane at x = 304.
                    float laneX = target.x - 96f;
                    RectTransform canvas = _shell.TreeArea;
                    // The start stub runs at the required mark's height. Its width is 96 minus 50
                    // times the mark's x scale: a scale of 1 gives 46 units and 0.8 gives 56.
                    _traceStart = PerkInk(
                        canvas,
                        "PerkTraceStart",
                        laneX,
                        -anchor.y,
                        96f -
                            50f * required.View.Rect.localScale.x,
                        2f);
                    // The spine is 2 units wide and spans the vertical gap between the marks. For
                    // example, anchors at y = -100 and y = -300 give a height of 200.
                    _traceSpine = PerkInk(
                        canvas,
                        "PerkTraceSpine",
                        laneX,
                        -anchor.y,
                        2f,
                        Mathf.Abs(target.y - anchor.y));
                    _traceEnd = PerkInk(
                        canvas,
                        "PerkTraceEnd",
                        laneX,
                        -target.y,
                        96f -
                            50f * selected.View.Rect.localScale.x,
                        2f);
                    // When the selected mark sits higher than the required one, the spine is
                    // pivoted at its bottom-left and placed at the required mark's anchor, so it
                    // extends upward from there. Otherwise it keeps the placement PerkInk gave it.
                    if (target.y > anchor.y)
                    {
                        _traceSpine.rectTransform.pivot = Vector2.zero;
                        _traceSpine.rectTransform.anchoredPosition = new Vector2(laneX, anchor.y);
                    }

                    _traceStart.color =
                        _traceSpine.color =
                            _traceEnd.color = Palette.Accent;
                    _traceStart.gameObject.SetActive(true);
                    _traceSpine.gameObject.SetActive(true);
                    // Resets the timer tied to the newly drawn connector.
                    _traceTime = 0f;
                }
            }
        }

        /// <summary>
        /// This is the single redraw path for the page; every click handler below ends by calling
        /// it. The call does nothing until the shell has been built.
        /// </summary>
        public static void showPlayerLevel(bool freshOpen = false)
        {
            if (_shell == null)
            {
                return;
            }

            // The current scroll is kept only when no reset was asked for and the same category is
            // being drawn again. A category switch or an explicit reset uses 1f.
            float restoreScroll = !freshOpen && _renderedCosCategory == _activeCosCategory
                ? ScrollPosition(_cosScrollRect)
                : 1f;
            // A fresh snapshot is taken on every pass, so the owned and equipped checks in
            // BindCosmeticsSection see purchases made since the last redraw.
            _cosmeticState = CosmeticStateService.Capture(true);

            currentSelection = null;
            location = "showPlayerLevel";
            // The stored delegate omits freshOpen, so redraws made through it keep the scroll
            // position.
            _activeView = () => showPlayerLevel();
            ShowView(_playerLevelView);
            ClearFocusTargets();
            HideTooltip();

            // Tear down rows built by the previous pass so a category switch rebuilds in
            // place rather than duplicating.
            ClearPlayerLevelContent();

            // This runs before the emote collection count and the _emotesAvailable checks below
            // read their results.
            EnsureEmotesReflection();

            // Suits are always offered; cosmetics and emotes only when their collections have entries.
            List<string> categories = new List<string> { CosCatSuits };
            if (GetCosmeticCollectionCount().Item2 > 0)
            {
                categories.Add(CosCatCosmetics);
            }

            if (GetEmoteCollectionCount().Item2 > 0)
            {
                categories.Add(CosCatEmotes);
            }

            // A remembered category that is no longer offered, for example cosmetics after their
            // collection emptied, falls back to suits, which is always in the list.
            if (!categories.Contains(_activeCosCategory))
            {
                _activeCosCategory = CosCatSuits;
            }

            // Tabs are updated only after the active category has been checked, so they never
            // highlight a category that was just dropped.
            UpdateNavTabs(_playerLevelView);

            // Tier discovery runs before the inspector renders, so the emote inspector has tiers
            // to work with.
            if (_activeCosCategory == CosCatEmotes && _emotesAvailable)
            {
                EnsureEmoteTiersDiscovered();
            }

            // If emotes is active but _emotesAvailable is false, this chain falls through to the
            // suit inspector.
            if (_activeCosCategory == CosCatEmotes && _emotesAvailable)
            {
                RenderEmoteInspector();
            }
            else if (_activeCosCategory == CosCatCosmetics)
            {
                RenderCosmeticInspector();
            }
            else
            {
                RenderSuitInspector();
            }

            // The filter bar is shown only on the cosmetics page and is hidden for suits and
            // emotes.
            bool cosmetics = _activeCosCategory == CosCatCosmetics;
            _shell.CosmeticFilters.gameObject.SetActive(cosmetics);
            if (cosmetics)
            {
                BindCosmeticFilters();
            }

            if (_activeCosCategory == CosCatSuits)
            {
                BindSuitsSection();
            }
            else if (_activeCosCategory == CosCatCosmetics)
            {
                BindCosmeticsSection();
            }
            else if (_activeCosCategory == CosCatEmotes)
            {
                BindEmotesSection();
            }

            // Layout is forced on both the view and the scroll content before RestoreScroll, so
            // the normalized position applies to the final content height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_shell.PlayerLevelView.rectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_shell.CosScrollContent);
            RestoreScroll(_cosScrollRect, restoreScroll);
            // Recorded only after drawing; the next call compares it with the active category to
            // decide whether to keep scroll.
            _renderedCosCategory = _activeCosCategory;
            CommitFocusTargets();
            // Cosmetics and emotes map to their own footer pages; suits and any other value map to
            // the suits page.
            int footerPage = _activeCosCategory == CosCatCosmetics ? (int)PlayerMenuFooterPage.Cosmetics :
                _activeCosCategory == CosCatEmotes ? (int)PlayerMenuFooterPage.Emotes :
                (int)PlayerMenuFooterPage.Suits;
            SetFooterPage((PlayerMenuFooterPage)footerPage, _cosScrollRect);
        }

        /// <summary>
        /// Pooled rows and cards go back to their pools first. Next, suit picture slots are cleared
        /// and the card grid is hidden. Anything still parented, such as tier headers and
        /// filter-bar children, is then destroyed. The grid object itself is kept because the
        /// pooled cards live under it.
        /// </summary>
        private static void ClearPlayerLevelContent()
        {
            RectTransform content = _shell.CosScrollContent;
            _listRowPool.ReturnUnder(content);

            _cosmeticCardPool.ReturnAll();
            ClearSuitPictureSlots();
            _shell.CardGrid.gameObject.SetActive(false);

            // Clear the filter bar and every remaining non-pooled child except the card grid.
            DestroyPlayerLevelChildren(_shell.CosmeticFilters, null);
            DestroyPlayerLevelChildren(content, _shell.CardGrid);
        }

        /// <summary>
        /// Object.Destroy only takes effect at the end of the frame. Deactivating each child first
        /// keeps it out of the forced layout rebuild in showPlayerLevel and hides it straight away.
        /// A null keep destroys every child.
        /// </summary>
        private static void DestroyPlayerLevelChildren(Transform parent, Transform keep)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (child == keep)
                {
                    continue;
                }

                child.gameObject.SetActive(false);
                Object.Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// The stopwatch only times this binding for the log line at the end.
        /// </summary>
        private static void BindSuitsSection()
        {
            Stopwatch binding = Stopwatch.StartNew();
            StartOfRound round = StartOfRound.Instance;
            List<UnlockableItem> unlockables = round?.unlockablesList?.unlockables;

            // Convert Unity fields first; the shared selection primitive then runs without
            // touching Unity state.
            List<SuitCatalogEntry> entries = new List<SuitCatalogEntry>(unlockables?.Count ?? 0);
            // A null unlockable still gets an entry with a null name and all flags false, so each
            // entry's id stays equal to its index in the game's list.
            if (unlockables != null)
            {
                for (int i = 0; i < unlockables.Count; i++)
                {
                    UnlockableItem unlockable = unlockables[i];
                    entries.Add(unlockable == null
                        ? new SuitCatalogEntry(i, null, false, false, false, false)
                        : new SuitCatalogEntry(
                            i,
                            unlockable.unlockableName,
                            unlockable.unlockableType == 0,
                            unlockable.suitMaterial != null,
                            unlockable.alreadyUnlocked,
                            unlockable.hasBeenUnlockedByPlayer));
                }
            }

            // SuitCards decides which entries become cards; when none remain, a notice is shown
            // instead of the grid.
            List<SuitCatalogEntry> visible = PlayerMenuCards.SuitCards(entries);
            if (visible.Count == 0)
            {
                BindPlayerLevelNotice("NoSuits", "No suits found.", Palette.Dim);
                return;
            }

            PlayerLevelData data = PlayerLevelStore.Get();
            int suitPrice = ResolvePurchasePrice(Plugin.SuitPrice.Value);
            int suitWallet = SafeCurrency();
            string suitPriceLabel = FormatPurchasePrice(suitPrice);
            // With no local player, -1 is used, which matches no list index, so no card shows as
            // equipped.
            int equippedSuitId = round?.localPlayerController != null
                ? round.localPlayerController.currentSuitID
                : -1;
            _shell.CardGrid.gameObject.SetActive(true);
            List<CosmeticCardView> suitCards = new List<CosmeticCardView>(visible.Count);
            List<string> suitKeys = new List<string>(visible.Count);
            for (int i = 0; i < visible.Count; i++)
            {
                SuitCatalogEntry suit = visible[i];
                int unlockableId = suit.UnlockableId;
                bool suitEquipped = equippedSuitId == unlockableId;
                // An equipped suit counts as owned even when the ownership rules would say
                // otherwise.
                bool suitOwned = suitEquipped ||
                    ProgressionSuitRules.IsSuitOwned(suit.AlreadyUnlocked,
                        suit.HasBeenUnlockedByPlayer, data.suits, suit.Name);
                bool pictureReady = TryGetSuitPicture(unlockableId, out RenderTexture pictureTexture);
                // The fifth argument is "can buy": true when owned or when currency is not below
                // the price. For example, 150 against a price of 200 gives false for an unowned
                // suit, while 200 against 200 gives true.
                PlayerMenuCardFace face = PlayerMenuCards.Suit(
                    suit.Name,
                    suitOwned,
                    suitEquipped,
                    _selectedSuitId == unlockableId,
                    suitOwned || !(suitWallet < suitPrice),
                    suitPriceLabel,
                    pictureReady);
                // The lambda captures the loop-local unlockableId, so each card selects its own
                // suit.
                CosmeticCardView card = BindPlayerMenuCard(face, pictureTexture,
                    () => SelectSuitForInspection(unlockableId));
                // The slot pairs this card with its suit id so a picture can reach the card later;
                // ClearSuitPictureSlots empties these on the next pass.
                RegisterSuitPictureSlot(unlockableId, card);
                suitCards.Add(card);
                // Keys are prefixed so suit, cosmetic and emote focus keys never collide. They are
                // paired with cards by index in RegisterCardGridFocus.
                suitKeys.Add("suit:" + suit.Name);
            }
            RegisterCardGridFocus(suitCards, suitKeys);
            Plugin.ExtendedLogging(
                $"[PMenu/Suits] {suitCards.Count} suit cards bound in " +
                $"{binding.Elapsed.TotalMilliseconds:0.0} ms",
                LogLevel.Info);
        }

        /// <summary>
        /// Cosmetics are read by reflection from a static dictionary. A missing field and an empty
        /// dictionary each show a distinct notice. Entries with a non-string or empty key or a null
        /// value are skipped.
        /// </summary>
        private static void BindCosmeticsSection()
        {
            ResolveMCReflection();
            if (_mcInstancesField == null)
            {
                BindPlayerLevelNotice("NoCos", "MoreCompany not detected - cosmetics unavailable.",
                    Palette.Dim);
                return;
            }

            System.Collections.IDictionary instances =
                _mcInstancesField.GetValue(null) as System.Collections.IDictionary;
            if (instances == null || instances.Count == 0)
            {
                BindPlayerLevelNotice("NoCos", "No cosmetics loaded.", Palette.Dim);
                return;
            }

            int cosmeticPrice = ResolvePurchasePrice(Plugin.CosmeticPrice.Value);
            int cosmeticWallet = SafeCurrency();

            List<(string Id, string Label, string Type, Texture2D Icon, bool Owned, bool Equipped,
                  bool Selected)> rows =
                new List<(string, string, string, Texture2D, bool, bool, bool)>();
            foreach (System.Collections.DictionaryEntry de in instances)
            {
                if (!(de.Key is string cosId) || string.IsNullOrEmpty(cosId) || de.Value == null)
                {
                    continue;
                }

                string cosType = null;
                // Type and icon are read separately, and any exception is swallowed. A faulty
                // entry just loses its type or icon and still appears in the list.
                if (_mcCosmeticTypeField != null)
                {
                    try
                    {
                        object t = _mcCosmeticTypeField.GetValue(de.Value);
                        if (t != null)
                        {
                            cosType = t.ToString();
                        }
                    }
                    catch
                    {
                    }
                }

                Texture2D icon = null;
                if (_mcIconField != null)
                {
                    try
                    {
                        icon = _mcIconField.GetValue(de.Value) as Texture2D;
                    }
                    catch
                    {
                    }
                }

                bool owned = _cosmeticState.IsOwned(cosId);
                bool equipped = _cosmeticState.IsEquipped(cosId);

                // The filter values are compared ordinally and exactly. Any other filter value,
                // including null, shows every entry.
                if (string.Equals(_cosmeticFilter, "OWNED", StringComparison.Ordinal) && !owned)
                {
                    continue;
                }
                if (string.Equals(_cosmeticFilter, "EQUIPPED", StringComparison.Ordinal) && !equipped)
                {
                    continue;
                }

                string displayName = GetCosmeticDisplayName(
                    cosId, de.Value, icon, cosType, out bool hasCustomHint);
                string typePretty = HumanizeCosmeticType(cosType);
                // The humanized type is appended in brackets only when it is known, no custom hint
                // was returned and the name differs from it ignoring case. For example, "Top Hat"
                // with type "Hat" gives "Top Hat  [Hat]", while "hat" with type "Hat" stays "hat".
                string cardLabel = !string.IsNullOrEmpty(typePretty) && !hasCustomHint &&
                    !string.Equals(displayName, typePretty, StringComparison.OrdinalIgnoreCase)
                    ? displayName + "  [" + typePretty + "]"
                    : displayName;
                bool selected = string.Equals(_selectedCosmeticForPurchase, cosId,
                    StringComparison.OrdinalIgnoreCase);
                // The selection is matched ignoring case and is re-applied during binding, so the
                // inspector gets this pass's label and type for the selected id.
                if (selected)
                {
                    SelectCosmeticForInspection(cosId, cardLabel, typePretty);
                }

                rows.Add((cosId, cardLabel, typePretty, icon, owned, equipped, selected));
            }

            // Sorting happens after filtering, by label and ignoring case. An empty result gets
            // its own notice in body colour, which tells it apart from the "nothing loaded"
            // notice.
            rows = rows.OrderBy(x => x.Label, System.StringComparer.OrdinalIgnoreCase).ToList();
            if (rows.Count == 0)
            {
                BindPlayerLevelNotice("NoMatchingCosmetics", "No cosmetics in this filter.",
                    Palette.Body);
                return;
            }

            _shell.CardGrid.gameObject.SetActive(true);
            string cosPriceLabel = FormatPurchasePrice(cosmeticPrice);
            List<CosmeticCardView> cosmeticCards = new List<CosmeticCardView>(rows.Count);
            List<string> cosmeticKeys = new List<string>(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Per-iteration copies keep each card's click bound to its own row, not to the
                // last row in the list.
                string capturedId = row.Id;
                string capturedLabel = row.Label;
                string capturedType = row.Type;
                PlayerMenuCardFace face = PlayerMenuCards.Cosmetic(
                    row.Id,
                    row.Label,
                    row.Owned,
                    row.Equipped,
                    row.Selected,
                    row.Owned || !(cosmeticWallet < cosmeticPrice),
                    cosPriceLabel,
                    row.Icon != null);
                cosmeticCards.Add(BindPlayerMenuCard(face, row.Icon, () =>
                {
                    SelectCosmeticForInspection(
                        capturedId,
                        capturedLabel,
                        capturedType);
                    MenuAudio.PlayClick();
                    // Selecting a card redraws the whole page, and this rebinds every card with
                    // the new selection.
                    showPlayerLevel();
                }));
                cosmeticKeys.Add("cosmetic:" + row.Id);
            }
            RegisterCardGridFocus(cosmeticCards, cosmeticKeys);
        }

        /// <summary>
        /// Both lists must have the same length and order, because key i is registered for card i.
        /// Layout is forced first so each card has its final grid position.
        /// </summary>
        private static void RegisterCardGridFocus(
            List<CosmeticCardView> cards, List<string> focusKeys)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_shell.CosScrollContent);
            List<(float Left, float Top)> cells =
                new List<(float Left, float Top)>(cards.Count);
            for (int i = 0; i < cards.Count; i++)
            {
                RectTransform rect = cards[i].Rect;
                Vector3 position = rect.localPosition;
                Rect area = rect.rect;
                // Each cell is the card's top-left corner in content space. For example,
                // localPosition (120, -80) with rect xMin -60 and yMax 70 gives (60, -10).
                cells.Add((position.x + area.xMin, position.y + area.yMax));
            }
            // Each returned pair is passed as the row and column of the matching card's focus
            // target.
            var coordinates = MenuFocusGrid.Cells(cells, 4f);
            for (int i = 0; i < cards.Count; i++)
            {
                RegisterFocusTarget(
                    focusKeys[i],
                    cards[i].Rect,
                    cards[i].RootButton,
                    coordinates[i].Item1,
                    coordinates[i].Item2,
                    _cosScrollRect);
            }
        }

        /// <summary>
        /// Auto-sizing lets a long name shrink from the prefab's font size down to CardNameMinScale
        /// times it. For example, a scale of 0.75 would let a 20-point name shrink to 15.
        /// </summary>
        private static CosmeticCardView NewCosmeticCard(Transform root)
        {
            CosmeticCardView card = new CosmeticCardView(root);
            TMP_Text name = card.Name;
            name.fontSizeMax = name.fontSize;
            name.fontSizeMin = name.fontSize * CardNameMinScale;
            name.enableAutoSizing = true;
            return card;
        }

        /// <summary>
        /// Pooled cards keep their previous binding, so every visual field, the click listener and
        /// the hover callbacks are reset here. The plate is a pale gold shade when owned and a
        /// brighter one when equipped. Any other plate uses the input background, with alpha
        /// FillPlate when selected or FillBand otherwise.
        /// </summary>
        private static CosmeticCardView BindPlayerMenuCard(
            in PlayerMenuCardFace face, Texture picture, UnityAction onClick)
        {
            CosmeticCardView card = _cosmeticCardPool.Rent(_shell.CardGrid);
            card.Root.name = face.ObjectName;
            card.RootImage.color = face.Plate == PlayerMenuCardPlate.Owned
                ? Palette.Shade(Palette.Gold, 0.14f, 0.62f)
                : face.Plate == PlayerMenuCardPlate.Equipped
                    ? Palette.Shade(Palette.Gold, 0.22f, 0.78f)
                    : Palette.Alpha(Palette.BgInput, face.Selected ? FillPlate : FillBand);
            card.BorderFrame.color = face.BrightBorder
                ? Palette.Gold
                : Palette.Alpha(Palette.Accent, FillMuted);

            bool hasPicture = face.Picture == PlayerMenuCardPicture.Picture;
            // The texture is assigned only when the face asks for a picture, so a texture passed
            // with any other picture state is ignored.
            card.Icon.texture = hasPicture ? picture : null;
            card.Icon.color = Color.white;
            card.Icon.gameObject.SetActive(hasPicture);
            card.NoIcon.text = "NO ICON";
            card.NoIcon.gameObject.SetActive(face.Picture == PlayerMenuCardPicture.NoIconLabel);

            card.Name.text = face.Name;
            card.Name.color = Palette.Primary;
            card.Status.text = face.Status;
            card.Status.color = face.StatusTone == PlayerMenuCardTone.Gold
                ? Palette.Gold
                : face.StatusTone == PlayerMenuCardTone.Sale ? Palette.Sale : Palette.Warning;

            Button button = card.RootButton;
            button.interactable = true;
            // Removing old listeners before adding the new one keeps a reused card from firing
            // handlers from an earlier pass.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);

            // Hover callbacks from an earlier use are cleared, so a reused card carries none
            // forward.
            global::MelvoDex.Gui.PlayerMenuHoverRelay relay =
                card.Root.GetComponent<global::MelvoDex.Gui.PlayerMenuHoverRelay>();
            if (relay != null)
            {
                relay.Enter = null;
                relay.Exit = null;
            }

            return card;
        }

        /// <summary>
        /// Expanded headers use the header background at 0.88 alpha and a tier accent at 0.86;
        /// collapsed ones use the row background at 0.68 and an accent at 0.52.
        /// </summary>
        private static GroupHeaderView BindEmoteTierHeader(int rarity, string tierName, int itemCount, bool expanded)
        {
            Color tierColor = GetTierColorForRarity(rarity);
            Color rowColor = expanded
                ? new Color(Palette.BgHeader.r, Palette.BgHeader.g, Palette.BgHeader.b,
                    0.88f)
                : new Color(Palette.BgRow.r, Palette.BgRow.g, Palette.BgRow.b,
                    0.68f);
            GroupHeaderView header = PlayerMenuBinder.Instantiate<GroupHeaderView>(
                "GroupHeader", _shell.CosScrollContent, NewGroupHeaderView);
            header.Root.name = "EmoteTier_" + tierName;
            header.RootImage.color = rowColor;
            header.TierAccent.color = new Color(
                tierColor.r, tierColor.g, tierColor.b,
                expanded ? 0.86f : 0.52f);
            string disclosure = expanded ? "[-]" : "[+]";
            header.TierLabel.text = disclosure + "  " + tierName.ToUpperInvariant();
            header.TierLabel.color = tierColor;
            header.TierCount.text = itemCount.ToString() + " FILES";
            // The click toggles this rarity based on the expanded state captured at bind time. It
            // also makes the rarity the active tier and redraws, which rebinds the header with its
            // new state.
            header.RootButton.onClick.AddListener(() =>
            {
                MenuAudio.PlayClick();
                if (expanded)
                {
                    _expandedEmoteTiers.Remove(rarity);
                }
                else
                {
                    _expandedEmoteTiers.Add(rarity);
                }
                _activeEmoteTier = rarity;
                showPlayerLevel();
            });
            return header;
        }

        /// <summary>
        /// A null emote list returns without any notice, while an empty list shows one.
        /// </summary>
        private static void BindEmotesSection()
        {
            if (!_emotesAvailable)
            {
                return;
            }

            EnsureEmoteTiersDiscovered();

            List<TooManyEmotesEntry> allItems = GetAllPurchasableEmotes();
            if (allItems == null)
            {
                return;
            }
            if (allItems.Count == 0)
            {
                BindPlayerLevelNotice("NoEmotes", "No emotes available.", Palette.Dim);
                return;
            }

            int wallet = SafeCurrency();

            int focusRow = 0;
            // Discovered tiers are preferred. Otherwise tiers come from the distinct rarity and
            // name pairs in the items, ordered by rarity. Two names sharing one rarity give two
            // headers that each list every item of that rarity.
            List<(int, string)> emoteTiers = _discoveredTiers != null && _discoveredTiers.Count > 0
                ? _discoveredTiers
                : allItems
                    .Select(e => (e.rarity, e.rarityName))
                    .Distinct()
                    .OrderBy(e => e.rarity)
                    .ToList();
            for (int t = 0; t < emoteTiers.Count; t++)
            {
                var tier = emoteTiers[t];
                List<TooManyEmotesEntry> tierEntries = allItems
                    .Where(e => e.rarity == tier.Item1)
                    .OrderBy(e => Humanize(e.displayName), System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
                bool tierExpanded = _expandedEmoteTiers.Contains(tier.Item1);
                GroupHeaderView tierHeader = BindEmoteTierHeader(
                    tier.Item1, tier.Item2, tierEntries.Count, tierExpanded);
                // Focus rows are numbered consecutively in a single column across headers and
                // visible rows. For example, expanded tier A with two emotes followed by tier B
                // gives A = 0, its emotes 1 and 2, and B = 3.
                RegisterFocusTarget(
                    "emoteTier:" + tier.Item1,
                    tierHeader.Rect,
                    tierHeader.RootButton,
                    focusRow++,
                    0,
                    _cosScrollRect);
                // A collapsed tier keeps its header and focus row but adds no emote rows.
                if (!tierExpanded)
                {
                    continue;
                }

                for (int i = 0; i < tierEntries.Count; i++)
                {
                    object emoteObj = tierEntries[i].obj;
                    string displayName = Humanize(tierEntries[i].displayName);
                    string emoteName = tierEntries[i].emoteName;
                    int price = GetEmotePriceForRarity(tierEntries[i].rarity);
                    Color rarityColor = tierEntries[i].rarityColor;

                    bool owned = TmeIsEmoteUnlocked(emoteObj);
                    // Selection uses reference equality on the emote object.
                    bool isSelected = _selectedEmoteForPurchase != null
                                       && _selectedEmoteForPurchase == emoteObj;

                    string right = "[OWNED]";
                    ListRowView purchaseRow = BindOwnableRow(
                        "Emote_" + emoteName,
                        displayName,
                        right,
                        price,
                        owned,
                        wallet,
                        () =>
                        {
                            // Clicking selects the emote for purchase and as the preview. It keeps
                            // its tier active, starts the preview and redraws the page.
                            MenuAudio.PlayClick();
                            _selectedEmoteForPurchase = emoteObj;
                            _previewingEmote = emoteObj;
                            _activeEmoteTier = tier.Item1;
                            PlayEmotePreview(emoteObj);
                            showPlayerLevel();
                        },
                        selected: isSelected);
                    // Unowned emote names take their rarity colour, overriding the primary colour
                    // BindOwnableRow set; owned ones stay primary.
                    if (!owned)
                    {
                        purchaseRow.Name.color = rarityColor;
                    }
                    RegisterFocusTarget(
                        "emote:" + emoteName,
                        purchaseRow.Rect,
                        purchaseRow.RootButton,
                        focusRow++,
                        0,
                        _cosScrollRect);
                }
            }
        }

        // A purchasable row - name left, a gold "[OWNED]" or the price right. Used by the
        // Emotes section; Suits and Cosmetics use cards.
        private static ListRowView BindOwnableRow(string name, string nameLabel,
            string ownedRight, int price, bool owned, int wallet, UnityAction onClick,
            bool selected)
        {
            ListRowView row = RentPlayerLevelRow(name);

            // A row counts as buyable when it is owned or the currency is not below the price. For
            // example, 300 against 300 is buyable, but 299 is not.
            bool canBuy = owned || !(wallet < price);

            Color rowColor;
            Color whiteColor;
            Color rightColor;
            string right;
            if (owned)
            {
                rowColor = Palette.Shade(Palette.Gold, 0.14f, 0.66f);
                whiteColor = Palette.Primary;
                rightColor = Palette.Gold;
                right = ownedRight;
            }
            else
            {
                rowColor = Palette.Alpha(Palette.BgInput, FillBand);
                whiteColor = Palette.Primary;
                rightColor = canBuy ? Palette.Sale : Palette.Warning;
                right = FormatPurchasePrice(price);
            }

            row.RootImage.color = rowColor;
            // A selected row gets FillSoft depth and the accent rail; an unselected one gets 0.24
            // depth and no rail.
            row.RowDepth.color = new Color(0f, 0f, 0f, selected ? FillSoft : 0.24f);
            row.RowSelectedRail.gameObject.SetActive(selected);
            if (selected)
            {
                row.RowSelectedRail.color = Palette.Alpha(Palette.Accent, FillPlate);
            }
            row.Name.text = nameLabel;
            row.Name.color = whiteColor;
            row.Right.gameObject.SetActive(true);
            row.Right.text = right;
            row.Right.color = rightColor;
            row.RootButton.interactable = true;
            // RentPlayerLevelRow already removed earlier listeners, so this one is the only
            // handler.
            row.RootButton.onClick.AddListener(onClick);
            return row;
        }

        // A centred message row for empty / unavailable states.
        private static void BindPlayerLevelNotice(string name, string message, Color color)
        {
            // The row stays non-interactable and gets no listener, so pressing it does nothing.
            ListRowView row = RentPlayerLevelRow(name);

            row.RootImage.color = Palette.Transparent;
            row.RowDepth.color = Palette.Transparent;
            row.RowSelectedRail.gameObject.SetActive(false);
            row.Name.text = message;
            row.Name.color = color;
            row.Right.gameObject.SetActive(false);
            row.RootButton.interactable = false;
        }

        // Rent the shared list row and strip its stats-row decorations (pips, selected-state
        // underline, discard button) and empty its click handler, ready for this layout to
        // configure.
        private static ListRowView RentPlayerLevelRow(string name)
        {
            // The pool hands back rows still configured from an earlier use, so everything this
            // layout does not set is hidden and listeners are cleared.
            ListRowView row = _listRowPool.Rent(_shell.CosScrollContent);
            row.Root.name = name;
            row.RowSelectedFill.gameObject.SetActive(false);
            row.RowSelectedOutline.gameObject.SetActive(false);
            row.ProgressPips.SetActive(false);
            row.SendBtn.gameObject.SetActive(false);
            row.RootButton.onClick.RemoveAllListeners();
            return row;
        }

        /// <summary>
        /// True only when both the menu root and the hidden prewarm root exist.
        /// </summary>
        internal static bool HasPreparedShell => _root != null && _prewarmRoot != null;

        /// <summary>
        /// Steps run in list order, so the bundle, font, context and shell come before the parts
        /// that bind into the shell. Parking the hidden shell comes last, after its content, layout
        /// and preview are prepared. Icon steps are added only when background is true.
        /// </summary>
        internal static List<PlayerMenuBuildStep> PreparationSteps(bool background)
        {
            List<PlayerMenuBuildStep> steps = new List<PlayerMenuBuildStep>();
            PlayerMenuBundle.AddLoadSteps(steps);
            steps.Add(new PlayerMenuBuildStep("font", () => UI.GetTerminalFont(), false));
            steps.Add(new PlayerMenuBuildStep("context", PrepareMenuContext, false));
            steps.Add(new PlayerMenuBuildStep("shell", BuildShell, false));
            steps.Add(new PlayerMenuBuildStep("header", () => BindHeader(_shell), false));
            steps.Add(new PlayerMenuBuildStep("inspector", BuildInspector, false));
            steps.Add(new PlayerMenuBuildStep("employee page", BuildEmployeeFile, false));
            steps.Add(new PlayerMenuBuildStep("pools", BuildPools, false));
            steps.Add(new PlayerMenuBuildStep("hidden rail", BuildModeRail, true));
            if (background)
            {
                // The set removes duplicate icon keys across stat clusters and skill nodes, so
                // each key gets one load step; null and empty keys get none.
                HashSet<string> icons = new HashSet<string>();
                PerformanceCluster[] clusters = BuildPerformanceClusters(EmployeeStatistics.CurrentSnapshot);
                for (int c = 0; c < clusters.Length; c++)
                {
                    PerformanceStat[] stats = clusters[c].Stats;
                    for (int i = 0; i < stats.Length; i++)
                    {
                        icons.Add(stats[i].IconKey);
                    }
                }
                foreach (ZENRIRIXSkillTreeNodeDefinition node in ZENRIRIXUpgradeManager.GetSkillTreeNodes())
                {
                    icons.Add(node.IconKey);
                }
                foreach (string icon in icons)
                {
                    if (!string.IsNullOrEmpty(icon))
                    {
                        // A foreach variable is scoped to each iteration in C#, so each step's
                        // lambda loads its own icon.
                        steps.Add(new PlayerMenuBuildStep(
                            "icon " + icon,
                            () => UpgradeIconLoader.LoadUpgradeIconTexture(icon),
                            true));
                    }
                }
            }
            // Content is bound into the hidden shell first, and then ForceUpdateCanvases lays it
            // out while it is still active.
            steps.Add(new PlayerMenuBuildStep("employee content", showEmployeeFile, true));
            steps.Add(new PlayerMenuBuildStep(
                "hidden layout", Canvas.ForceUpdateCanvases, true));
            steps.AddRange(PreviewPreparationSteps());
            steps.Add(new PlayerMenuBuildStep("park hidden shell", () => _prewarmRoot.SetActive(false), true));
            return steps;
        }

        /// <summary>
        /// The rig, model and render steps run in that order, and each one goes through
        /// GuardEmployeePreview.
        /// </summary>
        internal static PlayerMenuBuildStep[] PreviewPreparationSteps()
        {
            return new[]
            {
                new PlayerMenuBuildStep(
                    "preview rig",
                    () => GuardEmployeePreview(PrepareEmployeePreviewRig),
                    true),
                new PlayerMenuBuildStep(
                    "preview model",
                    () => GuardEmployeePreview(() => RefreshEmployeePreviewModel()),
                    true),
                new PlayerMenuBuildStep(
                    "preview render",
                    () => GuardEmployeePreview(WarmEmployeePreviewRender),
                    true),
            };
        }
    }
}
