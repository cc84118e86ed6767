/*
 * Checks keyboard steps over a tree given as points with an id and two coordinates, without any
 * scene.
 */
using MelvoDex.Gui;
using Xunit;

namespace MelvoDex.Tests
{
    public class SkillTreeNavTests
    {
        [Fact]
        public void KeysMoveAlongTheTreeAndOffItsTopToTheTab()
        {
            // Root is at (0,100), above at (0,0) and beside at (100,100). W goes toward the
            // smaller second coordinate and D toward the larger first one. W past the top gives a
            // Tab step, and D with nothing further right gives Stay. With no current node the
            // third argument decides: S lands on it and A gives a TabRow step.
            var nav = new SkillTreeNav(new[] { new SkillTreeNavPoint("root", 0, 100), new SkillTreeNavPoint("above", 0, 0), new SkillTreeNavPoint("beside", 100, 100) });
            Assert.Equal("above", nav.Step("root", SkillTreeNavKey.W, null).NodeId);
            Assert.Equal("beside", nav.Step("root", SkillTreeNavKey.D, null).NodeId);
            Assert.Equal(SkillTreeNavStepKind.Tab, nav.Step("above", SkillTreeNavKey.W, null).Kind);
            Assert.Equal(SkillTreeNavStepKind.Stay, nav.Step("beside", SkillTreeNavKey.D, null).Kind);
            Assert.Equal("beside", nav.Step(null, SkillTreeNavKey.S, "beside").NodeId);
            Assert.Equal(SkillTreeNavStepKind.TabRow, nav.Step(null, SkillTreeNavKey.A, "beside").Kind);
        }
    }
}
