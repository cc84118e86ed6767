using Xunit;

namespace MelvoDex.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingReadsSettingsFromTheConfigFile()
        {
            Host.Load();
            Assert.Equal(75, Plugin.SuitPrice.Value);
            Assert.Equal(40, Plugin.CosmeticPrice.Value);
            Assert.NotNull(Plugin.Log);
        }
    }
}
