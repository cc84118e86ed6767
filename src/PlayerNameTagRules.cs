/*
 * Defines three name-tag display modes and the rules that turn a mode and an in-orbit flag into
 * what is drawn or published. Raw integers, from settings or menu indexes, pass through Normalize,
 * which maps anything outside 0 to 2 to the default mode. The preview class lays an unsaved menu
 * choice over the saved mode. It keeps the choice only when it differs from the saved mode, so
 * Effective falls back to the saved mode once they match.
 */
namespace MelvoDex
{
    internal enum PlayerNameTagMode
    {
        /// <summary>Orbit rank tags plus vanilla hover.</summary>
        OrbitRankAndHover = 0,

        /// <summary>Only the vanilla hover name.</summary>
        VanillaHoverOnly = 1,

        /// <summary>No name info; vanilla billboards suppressed.</summary>
        Off = 2,
    }

    internal static class PlayerNameTagRules
    {
        internal const PlayerNameTagMode Default = PlayerNameTagMode.OrbitRankAndHover;

        internal static PlayerNameTagMode Normalize(int raw)
        {
            // Example: 3 or -1 become OrbitRankAndHover, and 1 stays VanillaHoverOnly.
            if (raw < (int)PlayerNameTagMode.OrbitRankAndHover ||
                raw > (int)PlayerNameTagMode.Off)
            {
                return PlayerNameTagMode.OrbitRankAndHover;
            }

            return (PlayerNameTagMode)raw;
        }

        /// <summary>
        /// Maps the older on/off orbit-tag setting onto a mode: false becomes hover only, never
        /// Off.
        /// </summary>
        internal static PlayerNameTagMode MigrateLegacyBool(bool showOrbitNameTags) =>
            showOrbitNameTags
                ? PlayerNameTagMode.OrbitRankAndHover
                : PlayerNameTagMode.VanillaHoverOnly;

        /// <summary>Orbit rank tags draw only in orbit with OrbitRankAndHover.</summary>
        internal static bool ShowsOrbitRankTags(PlayerNameTagMode mode, bool inOrbit) =>
            inOrbit && mode == PlayerNameTagMode.OrbitRankAndHover;

        /// <summary>Off suppresses all vanilla billboards.</summary>
        internal static bool SuppressesAllVanillaBillboards(PlayerNameTagMode mode) =>
            mode == PlayerNameTagMode.Off;

        /// <summary>The local orbit rank is published whenever in orbit.</summary>
        internal static bool PublishesLocalOrbitRank(PlayerNameTagMode mode, bool inOrbit) =>
            inOrbit;

        /// <summary>
        /// Labels follow the enum values in order, so a list index given to Normalize or SetPreview
        /// selects the matching mode.
        /// </summary>
        internal static readonly System.Collections.Generic.IReadOnlyList<string> Options = new[]
        {
            "Orbit Rank + Hover",
            "Vanilla Hover Only",
            "Off",
        };
    }

    /// <summary>Unsaved preview of a name-tag mode over the saved one.</summary>
    internal sealed class PlayerNameTagPreviewState
    {
        /// <summary>
        /// Null means no pending preview.
        /// </summary>
        private PlayerNameTagMode? _preview;

        internal bool HasPreview => _preview.HasValue;

        /// <summary>
        /// The saved value is normalized too, so an out-of-range stored mode reads as the default.
        /// </summary>
        internal PlayerNameTagMode Effective(PlayerNameTagMode saved) =>
            _preview ?? PlayerNameTagRules.Normalize((int)saved);

        internal void SetPreview(int index, PlayerNameTagMode saved)
        {
            PlayerNameTagMode savedNormalized = PlayerNameTagRules.Normalize((int)saved);
            PlayerNameTagMode candidate = PlayerNameTagRules.Normalize(index);
            // Example: with Off saved, index 2 clears the preview. Index 7 normalizes to
            // OrbitRankAndHover, which differs from Off, so it is stored and HasPreview becomes
            // true.
            _preview = candidate == savedNormalized ? (PlayerNameTagMode?)null : candidate;
        }

        internal void Clear() => _preview = null;
    }
}
