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
                LcInputActions.PressPath("<Keyboard>/p");
                EngineLoop.Tick();
                LcInputActions.PressPath("<Keyboard>/p", false);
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
    }
}
