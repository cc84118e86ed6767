/*
 * Tests suit restore and validity against a four-entry catalog that includes a padded name, an
 * empty name and an unwearable entry.
 */
using Xunit;

namespace MelvoDex.Tests
{
    public class ProgressionSuitRulesTests
    {
        private static readonly SuitCatalogEntry[] Catalog =
        {
            new SuitCatalogEntry(0, "Orange", true, true, true, false),
            new SuitCatalogEntry(1, " Green ", true, true, false, false),
            new SuitCatalogEntry(2, "", true, true, false, false),
            new SuitCatalogEntry(3, "Horn", false, false, false, false),
        };

        [Fact]
        public void SavedSuitIsRestoredOnlyWhileOwned()
        {
            // Names match regardless of case and padding, so the owned saved Green gives 1 over
            // the current 0. With nothing owned the result is 0, not the current 1.
            Assert.Equal(1, ProgressionSuitRules.ResolveAutoRestoreSuitId(Catalog, new[] { "green" }, "GREEN", 0));
            Assert.Equal(0, ProgressionSuitRules.ResolveAutoRestoreSuitId(Catalog, new string[0], "Green", 1));
            // The empty-named entry at id 2 answers to the name Suit 2.
            Assert.Equal(2, ProgressionSuitRules.ResolveAutoRestoreSuitId(Catalog, new[] { "Suit 2" }, "Suit 2", 0));
        }

        [Fact]
        public void OnlyWearableSuitIdsAreValid()
        {
            Assert.True(ProgressionSuitRules.IsValidSuitId(Catalog, 1));
            Assert.False(ProgressionSuitRules.IsValidSuitId(Catalog, 3));
            // Id 4 is outside the catalog and is refused, just like the unwearable id 3.
            Assert.False(ProgressionSuitRules.IsValidSuitId(Catalog, 4));
        }
    }
}
