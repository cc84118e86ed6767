/*
 * Drives the purchase menu end to end inside a lobby, with a separate save file name for each
 * test. Each test opens the menu with the P key, then clicks named buttons or presses keys and pad
 * buttons, and checks object names, texts, the wallet and saved progress. EngineLoop ticks between
 * steps let animations, fades and text refreshes catch up, so an assert placed before a tick
 * checks a different state of the same change than one placed after it. Tokens are set through
 * ProgressionApi before the menu opens. Purchases are read back from ProgressionApi,
 * PlayerLevelStore and the upgrade manager.
 */
using System.Linq;
using LethalCompanyInputUtils.Api;
using MelvoDex.Example;
using MelvoDex.Gui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static MelvoDex.Tests.MenuDriver;

namespace MelvoDex.Tests
{
    public class PurchaseMenuTests
    {
        [Fact]
        public void MenuKeyOpensTheFittedShellFadingInKeysAndPadMoveThroughItsSectionsHintsFollowTheDeviceAndTheKeyFadesItOut()
        {
            InLobby("LCSaveFile10", () =>
            {
                Press("p");
                Assert.True(MenuController.IsOpen);
                Transform panel = Object.FindObjectsOfType<RectTransform>().First(r => r.gameObject.name == "Panel");
                // Right after opening, the panel is still growing toward its sizing factor, so its
                // scale sits between 98% and 99.9% of it. Twelve ticks later it has settled on the
                // factor to four decimals, and the shell is fully opaque.
                Assert.InRange(panel.localScale.x, 0.98f * UITheme.OptionalPlayerMenuSizing.NormalFactor, 0.999f * UITheme.OptionalPlayerMenuSizing.NormalFactor);
                Ticks(12);
                Assert.Equal(UITheme.OptionalPlayerMenuSizing.NormalFactor, panel.localScale.x, 4);
                Assert.Equal(1f, panel.parent.GetComponent<CanvasGroup>().alpha);
                // Assert.Same requires the hint to use the very same terminal font object, not
                // just an equal font.
                Assert.Same(GameWorld.TerminalFont, Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.gameObject.name == "Hint").font);
                // The menu opens on the upgrades section.
                Assert.Equal("showUpgrades", PurchaseMenu.location);
                ButtonNamed("RailItem_upgrades").onClick.Invoke();
                // A mouse click switches the hint to the mouse layout, which starts with the
                // select prompt and ends with the close prompt.
                Assert.StartsWith("[LMB] SELECT", Text("Hint"));
                Assert.EndsWith("[ESC] CLOSE", Text("Hint"));
                // A pad shoulder press moves the menu from the upgrades section to the player
                // level section, and the hint leaves the mouse layout. The green suit card shown
                // here is used again below to check that closing removes the cards.
                Press("<Gamepad>/rightShoulder");
                Assert.Equal("showPlayerLevel", PurchaseMenu.location);
                Assert.StartsWith("[W/A/S/D] MOVE", Text("Hint"));
                Assert.Contains(Object.FindObjectsOfType<Button>(), b => b.gameObject.name == "CosCard_Suit_Green suit");
                ButtonNamed("RailItem_suits").onClick.Invoke();
                Assert.StartsWith("[LMB] SELECT", Text("Hint"));
                // Closing flips IsOpen at once, but the shell stays active for at least one tick
                // while its alpha drops below one. Ten ticks later its cards are gone.
                Press("p");
                Assert.False(MenuController.IsOpen);
                EngineLoop.Tick();
                Assert.True(panel.gameObject.activeInHierarchy && panel.parent.GetComponent<CanvasGroup>().alpha < 1f);
                Ticks(10);
                Assert.DoesNotContain(Object.FindObjectsOfType<Button>(), b => b.gameObject.name == "CosCard_Suit_Green suit");
            });
        }

        [Fact]
        public void SuitIsRefusedWithoutTokensThenBoughtAtItsPriceThenWorn()
        {
            InLobby("LCSaveFile11", () =>
            {
                Ticks(60);
                // Adding the difference sets the wallet to exactly 10 whatever the save held; for
                // example, a save holding 3 gives AddTokens(7).
                ProgressionApi.AddTokens(10 - ProgressionApi.AvailableTokens);
                Press("p");
                Assert.Equal("10 TOKENS", Text("Currency"));
                ButtonNamed("RailItem_suits").onClick.Invoke();
                ButtonNamed("CosCard_Suit_Green suit").onClick.Invoke();
                // At 10 tokens the green suit cannot be bought, so its action button is disabled.
                Assert.False(ButtonNamed("SuitAction").interactable);

                ProgressionApi.AddTokens(65);
                // One tick lets the currency label show the new balance: 10 + 65 = 75.
                EngineLoop.Tick();
                Assert.Equal("75 TOKENS", Text("Currency"));
                // Buying leaves 0 tokens, so the green suit costs exactly 75 here, and the
                // purchase is stored in the saved suit list.
                ButtonNamed("SuitAction").onClick.Invoke();
                Assert.Equal(0, ProgressionApi.AvailableTokens);
                Assert.Equal("0 TOKENS", Text("Currency"));
                Assert.Contains("Green suit", PlayerLevelStore.Get().suits);

                // Clicking the same button again, now for an owned suit, puts the suit on: the
                // local player ends up with suit id 1.
                ButtonNamed("SuitAction").onClick.Invoke();
                Assert.Equal(1, GameWorld.Local.currentSuitID);
            });
        }

        [Fact]
        public void UpgradeNodeShowsItsRankAndBuysTheNextRankThroughTheRules()
        {
            InLobby("LCSaveFile12", () =>
            {
                // 50 tokens are enough for the first pallbearer rank, so adrenaline_rush is
                // refused for its missing requirement and not for its price.
                ProgressionApi.AddTokens(50);
                Press("p");
                ButtonNamed("TreeTab_Enforcer").onClick.Invoke();
                ButtonNamed("TreeNode_adrenaline_rush").onClick.Invoke();
                Assert.Equal("adrenaline_rush", PurchaseMenu.currentSelection.Id);
                Assert.Equal("REQUIRES UPGRADES", Text("UpgradeInspectorMessage"));
                Assert.False(ButtonNamed("UpgradeAction").interactable);

                ButtonNamed("TreeNode_pallbearer").onClick.Invoke();
                int before = ProgressionApi.AvailableTokens;
                // Only a drop in the wallet is checked, not the exact price of the rank.
                ButtonNamed("UpgradeAction").onClick.Invoke();
                Assert.Equal(1, Upgrades.ZENRIRIXUpgradeManager.GetLevel("pallbearer"));
                Assert.True(ProgressionApi.AvailableTokens < before);
            });
        }

        [Fact]
        public void CosmeticIsListedBoughtAtItsPriceThenEquippedAndUnequipped()
        {
            InLobby("LCSaveFile13", () =>
            {
                // Sets the wallet to exactly the configured cosmetic price, so a single purchase
                // must empty it.
                ProgressionApi.AddTokens(Plugin.CosmeticPrice.Value - ProgressionApi.AvailableTokens);
                Press("p");
                ButtonNamed("RailItem_cosmetics").onClick.Invoke();
                // Cards are listed in this order, each as its name, two spaces and its slot in
                // brackets. Only Name texts whose parent is a CosCard_ object count.
                Assert.Equal(new[] { "Scarf  [Chest]", "Top Hat  [Hat]", "Wrist Watch  [Wrist]" },
                    Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => t.gameObject.name == "Name" && t.transform.parent.name.StartsWith("CosCard_")).Select(t => t.text));
                ButtonNamed("CosCard_top_hat").onClick.Invoke();
                ButtonNamed("CosmeticAction").onClick.Invoke();
                Assert.Equal(0, ProgressionApi.AvailableTokens);
                Assert.Contains("top_hat", PlayerLevelStore.Get().cosmetics);

                // Once the cosmetic is owned, the action button toggles it. The first click equips
                // it: the local selection holds only top_hat and the label reads UNEQUIP. The next
                // click clears the selection.
                ButtonNamed("CosmeticAction").onClick.Invoke();
                Assert.Equal(new[] { "top_hat" }, MoreCompany.Cosmetics.CosmeticRegistry.locallySelectedCosmetics);
                Assert.Equal("UNEQUIP", ButtonNamed("CosmeticAction").GetComponentInChildren<TextMeshProUGUI>().text);
                ButtonNamed("CosmeticAction").onClick.Invoke();
                Assert.Empty(MoreCompany.Cosmetics.CosmeticRegistry.locallySelectedCosmetics);
            });
        }

        /// <summary>
        /// Single fails the test unless exactly one renderer named EmployeePreviewModel exists. Its
        /// shared material's name is the suit shown in the preview.
        /// </summary>
        private static Material PreviewSuit() =>
            Object.FindObjectsOfType<SkinnedMeshRenderer>().Single(r => r.gameObject.name == "EmployeePreviewModel").sharedMaterial;

        [Fact]
        public void SuitCardsGetCachedPicturesAndThePreviewComparesTheInspectedSuitWithTheWornOne()
        {
            InLobby("LCSaveFile14", () =>
            {
                Press("p");
                ButtonNamed("RailItem_suits").onClick.Invoke();
                // After ten ticks, the suit card icons must contain exactly four distinct render
                // textures.
                Ticks(10);
                Texture[] pictures = Object.FindObjectsOfType<RawImage>().Where(i => i.gameObject.name == "Icon" && i.transform.parent.parent.name.StartsWith("CosCard_Suit_")).Select(i => i.texture).ToArray();
                Assert.Equal(4, pictures.Distinct().Count(t => t is RenderTexture));

                ButtonNamed("CosCard_Suit_Hazard suit").onClick.Invoke();
                EngineLoop.Tick();
                Assert.Equal("Hazard suit", PreviewSuit().name);
                Camera camera = Object.FindObjectsOfType<Camera>().Single(c => c.gameObject.name == "PreviewCamera");
                // The preview camera uses a 30 degree field of view and sits about six units back,
                // with z between -6.1 and -5.8.
                Assert.Equal(30f, camera.fieldOfView);
                Assert.InRange(camera.transform.localPosition.z, -6.1f, -5.8f);
                // While C is held, the preview shows the worn orange suit instead of the inspected
                // one and the action reads COMPARING. After release and one tick, the hazard suit
                // is back.
                LcInputActions.PressPath("<Keyboard>/c");
                EngineLoop.Tick();
                Assert.Equal("Orange suit", PreviewSuit().name);
                Assert.Equal("COMPARING", ButtonNamed("SuitAction").GetComponentInChildren<TextMeshProUGUI>().text);
                LcInputActions.PressPath("<Keyboard>/c", false);
                EngineLoop.Tick();
                Assert.Equal("Hazard suit", PreviewSuit().name);
                // Comparing the worn suit with itself leaves the label at EQUIPPED.
                ButtonNamed("CosCard_Suit_Orange suit").onClick.Invoke();
                LcInputActions.PressPath("<Keyboard>/c");
                EngineLoop.Tick();
                LcInputActions.PressPath("<Keyboard>/c", false);
                EngineLoop.Tick();
                Assert.Equal("EQUIPPED", ButtonNamed("SuitAction").GetComponentInChildren<TextMeshProUGUI>().text);

                // Leaving the suits section and coming back must give the same textures in the
                // same order, so the card pictures are reused rather than rendered again.
                ButtonNamed("RailItem_cosmetics").onClick.Invoke();
                ButtonNamed("RailItem_suits").onClick.Invoke();
                Assert.Equal(pictures, Object.FindObjectsOfType<RawImage>().Where(i => i.gameObject.name == "Icon" && i.transform.parent.parent.name.StartsWith("CosCard_Suit_")).Select(i => i.texture));
            });
        }

        [Fact]
        public void EscapeClosesTheMenuWithoutTheQuickMenuAndTheMenuStaysShutWhileTheQuickMenuIsOpen()
        {
            InLobby("LCSaveFile15", () =>
            {
                Press("p");
                EngineLoop.Tick();
                // The game's menu key closes the purchase menu and is used up by it, so the quick
                // menu does not open as well.
                GameWorld.Local.PressMenuKey();
                Assert.False(MenuController.IsOpen);
                Assert.False(GameWorld.Local.quickMenuManager.isMenuOpen);

                // A second press, with the purchase menu shut, opens the quick menu. While the
                // quick menu is open, pressing P leaves the purchase menu closed.
                GameWorld.Local.PressMenuKey();
                Assert.True(GameWorld.Local.quickMenuManager.isMenuOpen);
                Press("p");
                Assert.False(MenuController.IsOpen);
            });
        }
    }
}
