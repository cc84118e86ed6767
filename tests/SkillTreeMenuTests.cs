/*
 * Exercises the skill tree view of the purchase menu in a lobby: buying ranks with the action
 * button, walking the tree with menu keys, and reading the marks each node shows. Marks are read
 * as the names of a node's active children, with Chip children carrying their text. This lets a
 * test check lock, link, check and rank chip marks without knowing where they are laid out.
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
    public class SkillTreeMenuTests
    {
        [Fact]
        public void BuyingTheGateOpensTheTierBarrierGrowsItsNodesAndLightsTheirLine()
        {
            InLobby("LCSaveFile20", () =>
            {
                // 500 tokens cover the three pallbearer ranks bought below.
                ProgressionApi.AddTokens(500);
                Press("p");
                ButtonNamed("TreeTab_Enforcer").onClick.Invoke();
                ButtonNamed("TreeNode_pallbearer").onClick.Invoke();
                // Before any rank is bought, the barrier counter reads 0/3 and the node beyond the
                // barrier is drawn at 75% scale.
                Assert.Equal("0/3", Text("TierBarrierCount"));
                Assert.Equal(0.75f, ButtonNamed("TreeNode_extra_inventory_slot").transform.localScale.x);
                // Three clicks buy three ranks of the selected pallbearer node.
                for (int rank = 0; rank < 3; rank++) ButtonNamed("UpgradeAction").onClick.Invoke();

                // Right after the third purchase the counter still reads 2/3, the node stays
                // shrunk and the lit line is transparent. After 70 ticks the counter reads 3/7,
                // the node is full size, the line is opaque and the barrier lock's alpha lies
                // between 0.72 and 1.
                Assert.Equal("2/3", Text("TierBarrierCount"));
                Assert.Equal(0.75f, ButtonNamed("TreeNode_extra_inventory_slot").transform.localScale.x);
                Image line = Object.FindObjectsOfType<Image>().Single(i => i.transform.parent.name == "LinesLit");
                Assert.Equal(0f, line.color.a);
                Ticks(70);
                Assert.Equal("3/7", Text("TierBarrierCount"));
                Assert.Equal(1f, ButtonNamed("TreeNode_extra_inventory_slot").transform.localScale.x);
                Assert.Equal(1f, line.color.a);
                Assert.InRange(Object.FindObjectsOfType<CanvasGroup>().Single(g => g.gameObject.name == "TierBarrierLock").alpha, 0.72f, 1f);
                // Switching to another tree removes every TierNodeInk component from the scene.
                ButtonNamed("TreeTab_Ghost").onClick.Invoke();
                Assert.Empty(Object.FindObjectsOfType<TierNodeInk>());
            });
        }

        [Fact]
        public void MenuKeysWalkUpTheTreeMarkingFocusAndRequirementsToItsTabAndAcrossToTheNextTree()
        {
            InLobby("LCSaveFile21", () =>
            {
                Press("p");
                ButtonNamed("TreeTab_Enforcer").onClick.Invoke();
                ButtonNamed("TreeNode_pallbearer").onClick.Invoke();
                // Each W followed by Enter selects the node above: pallbearer, then deathbound,
                // then adrenaline_rush.
                Press("w");
                Press("enter");
                Assert.Equal("deathbound", PurchaseMenu.currentSelection.Id);
                Press("w");
                Press("enter");
                Assert.Equal("adrenaline_rush", PurchaseMenu.currentSelection.Id);
                // Only the selected node carries PerkEdge, and lethal_hands_training carries
                // PerkRequired.
                Assert.Contains("PerkEdge", Marks("TreeNode_adrenaline_rush"));
                Assert.DoesNotContain("PerkEdge", Marks("TreeNode_deathbound"));
                Assert.Contains("PerkRequired", Marks("TreeNode_lethal_hands_training"));
                // W, D and Enter from here open a different tree: sixth_sense is listed and
                // pallbearer no longer is.
                Press("w");
                Press("d");
                Press("enter");
                Assert.Contains(Object.FindObjectsOfType<Button>(), b => b.gameObject.name == "TreeNode_sixth_sense");
                Assert.DoesNotContain(Object.FindObjectsOfType<Button>(), b => b.gameObject.name == "TreeNode_pallbearer");
            });
        }

        /// <summary>
        /// Lists the names of the node's active children; a child named Chip that has a text gets
        /// its text appended, as in "Chip 1".
        /// </summary>
        private static string[] Marks(string node) =>
            Enumerable.Range(0, ButtonNamed(node).transform.childCount).Select(i => ButtonNamed(node).transform.GetChild(i))
                .Where(t => t.gameObject.activeSelf).Select(t => t.name + (t.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text && t.name == "Chip" ? " " + text.text : "")).ToArray();

        [Fact]
        public void EachNodeShowsItsStateMarksAndPriceAsRanksAreBought()
        {
            InLobby("LCSaveFile22", () =>
            {
                ProgressionApi.AddTokens(500);
                Press("p");
                ButtonNamed("TreeTab_Enforcer").onClick.Invoke();
                // Before any purchase, pallbearer shows chip 1 and no check, while adrenaline_rush
                // shows both a lock and a link.
                Assert.Contains("Chip 1", Marks("TreeNode_pallbearer"));
                Assert.Contains("Lock", Marks("TreeNode_adrenaline_rush"));
                Assert.Contains("Link", Marks("TreeNode_adrenaline_rush"));
                Assert.DoesNotContain("Check", Marks("TreeNode_pallbearer"));

                ButtonNamed("TreeNode_pallbearer").onClick.Invoke();
                ButtonNamed("UpgradeAction").onClick.Invoke();
                // Each bought rank raises the chip. Once the third rank is bought, the chip is
                // replaced by a check and the action button reads MAXED.
                Assert.Contains("Chip 2", Marks("TreeNode_pallbearer"));
                ButtonNamed("UpgradeAction").onClick.Invoke();
                ButtonNamed("UpgradeAction").onClick.Invoke();
                Assert.Contains("Check", Marks("TreeNode_pallbearer"));
                Assert.DoesNotContain(Marks("TreeNode_pallbearer"), m => m.StartsWith("Chip"));
                Assert.Equal("MAXED", ButtonNamed("UpgradeAction").GetComponentInChildren<TextMeshProUGUI>().text);
            });
        }
    }
}
