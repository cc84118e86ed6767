/*
 * Builds small object trees to check two things. Menu views bind child components by path and
 * record a message for each missing part. ValidateAll appends prefab and part errors to a list
 * that already has entries.
 */
using MelvoDex.Gui;
using TMPro;
using UnityEngine;
using Xunit;

namespace MelvoDex.Tests
{
    public class PlayerMenuViewTests
    {
        [Fact]
        public void AViewBindsItsPartsByPathAndNamesEachOneThatIsMissing()
        {
            var root = new GameObject("GroupHeader");
            var label = new GameObject("TierLabel");
            label.transform.SetParent(root.transform);
            label.AddComponent<TextMeshProUGUI>().text = "TIER 1";
            try
            {
                var view = new GroupHeaderView(root.transform);
                Assert.Equal("TIER 1", view.TierLabel.text);
                // A missing part leaves its property null instead of throwing. The message names
                // the view, the part and the component type.
                Assert.Null(view.TierCount);
                Assert.Contains("GroupHeader: TierCount (TextMeshProUGUI) is missing", view.Missing);
                Assert.DoesNotContain(view.Missing, m => m.Contains("TierLabel"));
            }
            finally { Object.Destroy(root); }
        }

        [Fact]
        public void ValidationReportsEveryMissingPrefabAndPartInOnePass()
        {
            var tab = new GameObject("TreeTab");
            try
            {
                var errors = new System.Collections.Generic.List<string> { "earlier" };
                // The loader returns an object only for TreeTab, so every other prefab is reported
                // missing. TreeTab's own missing label is found in the same pass.
                PlayerMenuViews.ValidateAll(address => address == "TreeTab" ? tab : null, errors);
                Assert.Equal("earlier", errors[0]);
                Assert.Contains("PlayerMenuShell: prefab missing", errors);
                Assert.Contains("TreeTab: Label (TextMeshProUGUI) is missing", errors);
                Assert.DoesNotContain("TreeTab: prefab missing", errors);
            }
            finally { Object.Destroy(tab); }
        }
    }
}
