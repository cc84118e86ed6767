using System.Linq;
using LethalCompanyInputUtils.Api;
using MelvoDex.Example;
using MelvoDex.Gui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MelvoDex.Tests
{
    public class SkillTreeMenuTests
    {
        private static Button ButtonNamed(string name) => Object.FindObjectsOfType<Button>().First(b => b.gameObject.name == name);

        private static string Text(string name) => Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.gameObject.name == name).text;

        private static void Press(string key)
        {
            LcInputActions.PressPath("<Keyboard>/" + key);
            EngineLoop.Tick();
            LcInputActions.PressPath("<Keyboard>/" + key, false);
        }

        private static void Ticks(int frames) { for (int i = 0; i < frames; i++) EngineLoop.Tick(); }

        [Fact]
        public void BuyingTheGateOpensTheTierBarrierGrowsItsNodesAndLightsTheirLine()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile20");
            try
            {
                EngineLoop.Tick();
                ProgressionApi.AddTokens(500);
                Press("p");
                ButtonNamed("TreeTab_Enforcer").onClick.Invoke();
                ButtonNamed("TreeNode_pallbearer").onClick.Invoke();
                Assert.Equal("0/3", Text("TierBarrierCount"));
                Assert.Equal(0.75f, ButtonNamed("TreeNode_extra_inventory_slot").transform.localScale.x);
                for (int rank = 0; rank < 3; rank++) ButtonNamed("UpgradeAction").onClick.Invoke();

                Assert.Equal("2/3", Text("TierBarrierCount"));
                Assert.Equal(0.75f, ButtonNamed("TreeNode_extra_inventory_slot").transform.localScale.x);
                Image line = Object.FindObjectsOfType<Image>().Single(i => i.transform.parent.name == "LinesLit");
                Assert.Equal(0f, line.color.a);
                Ticks(70);
                Assert.Equal("3/7", Text("TierBarrierCount"));
                Assert.Equal(1f, ButtonNamed("TreeNode_extra_inventory_slot").transform.localScale.x);
                Assert.Equal(1f, line.color.a);
                Assert.Equal(1f, Object.FindObjectsOfType<CanvasGroup>().Single(g => g.gameObject.name == "TierBarrierLock").alpha);
            }
            finally { if (MenuController.IsOpen) MenuController.Close(); GameWorld.Stop(); }
        }

        [Fact]
        public void MenuKeysWalkUpTheTreeToItsTabAndAcrossToTheNextTree()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile21");
            try
            {
                EngineLoop.Tick();
                Press("p");
                ButtonNamed("TreeTab_Enforcer").onClick.Invoke();
                ButtonNamed("TreeNode_pallbearer").onClick.Invoke();
                Press("w");
                Press("enter");
                Assert.Equal("deathbound", PurchaseMenu.currentSelection.Id);
                Press("w");
                Press("enter");
                Assert.Equal("adrenaline_rush", PurchaseMenu.currentSelection.Id);
                Press("w");
                Press("d");
                Press("enter");
                Assert.Contains(Object.FindObjectsOfType<Button>(), b => b.gameObject.name == "TreeNode_sixth_sense");
                Assert.DoesNotContain(Object.FindObjectsOfType<Button>(), b => b.gameObject.name == "TreeNode_pallbearer");
            }
            finally { if (MenuController.IsOpen) MenuController.Close(); GameWorld.Stop(); }
        }

        private static string[] Marks(string node) =>
            Enumerable.Range(0, ButtonNamed(node).transform.childCount).Select(i => ButtonNamed(node).transform.GetChild(i))
                .Where(t => t.gameObject.activeSelf).Select(t => t.name + (t.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text && t.name == "Chip" ? " " + text.text : "")).ToArray();

        [Fact]
        public void EachNodeShowsItsStateMarksAndPriceAsRanksAreBought()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile22");
            try
            {
                EngineLoop.Tick();
                ProgressionApi.AddTokens(500);
                Press("p");
                ButtonNamed("TreeTab_Enforcer").onClick.Invoke();
                Assert.Contains("Chip 1", Marks("TreeNode_pallbearer"));
                Assert.Contains("Lock", Marks("TreeNode_adrenaline_rush"));
                Assert.Contains("Link", Marks("TreeNode_adrenaline_rush"));
                Assert.DoesNotContain("Check", Marks("TreeNode_pallbearer"));

                ButtonNamed("TreeNode_pallbearer").onClick.Invoke();
                ButtonNamed("UpgradeAction").onClick.Invoke();
                Assert.Contains("Chip 2", Marks("TreeNode_pallbearer"));
                ButtonNamed("UpgradeAction").onClick.Invoke();
                ButtonNamed("UpgradeAction").onClick.Invoke();
                Assert.Contains("Check", Marks("TreeNode_pallbearer"));
                Assert.DoesNotContain(Marks("TreeNode_pallbearer"), m => m.StartsWith("Chip"));
                Assert.Equal("MAXED", ButtonNamed("UpgradeAction").GetComponentInChildren<TextMeshProUGUI>().text);
            }
            finally { if (MenuController.IsOpen) MenuController.Close(); GameWorld.Stop(); }
        }
    }
}
