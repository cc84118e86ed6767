/*
 * Holds the key names shown in the footer hints and builds the combined strings the footer uses.
 * Each label is trimmed, and a null or blank one falls back to its default key. This happens in
 * the constructor and again in every combined property, so a default-valued struct with null
 * fields still gives the default keys. Pair merges two labels into one when they match ignoring
 * case.
 */
namespace MelvoDex.Gui
{
    /// <summary>Visible key symbols for the footer hints.</summary>
    internal readonly struct PlayerMenuKeyLabels
    {
        /// <summary>
        /// Default uses the same keys as the fallbacks, so the footer reads the same with or
        /// without custom labels.
        /// </summary>
        internal static readonly PlayerMenuKeyLabels Default =
            new PlayerMenuKeyLabels("W", "S", "A", "D", "Q", "E", "ENTER", "TAB", "ESC");

        internal readonly string Up;
        internal readonly string Down;
        internal readonly string Left;
        internal readonly string Right;
        internal readonly string PreviousSection;
        internal readonly string NextSection;
        internal readonly string Select;
        internal readonly string Inspector;
        internal readonly string Close;

        internal PlayerMenuKeyLabels(string up, string down, string left, string right,
            string previousSection, string nextSection, string select, string inspector, string close)
        {
            Up = Normalize(up, "W");
            Down = Normalize(down, "S");
            Left = Normalize(left, "A");
            Right = Normalize(right, "D");
            PreviousSection = Normalize(previousSection, "Q");
            NextSection = Normalize(nextSection, "E");
            Select = Normalize(select, "ENTER");
            Inspector = Normalize(inspector, "TAB");
            Close = Normalize(close, "ESC");
        }

        internal string VerticalMove
        {
            get { return Pair(Up, "W", Down, "S"); }
        }

        internal string FourWayMove
        {
            // With the default labels this gives "W/A/S/D".
            get { return Normalize(Up, "W") + "/" + Normalize(Left, "A") + "/" +
                    Normalize(Down, "S") + "/" + Normalize(Right, "D"); }
        }

        internal string SectionPair
        {
            get { return Pair(PreviousSection, "Q", NextSection, "E"); }
        }

        internal string SelectKey { get { return Normalize(Select, "ENTER"); } }
        internal string InspectorKey { get { return Normalize(Inspector, "TAB"); } }
        internal string CloseKey { get { return Normalize(Close, "ESC"); } }

        private static string Normalize(string raw, string fallback)
        {
            // " Q " becomes "Q", and an all-blank value becomes the fallback.
            return string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
        }

        private static string Pair(string first, string firstFallback,
            string second, string secondFallback)
        {
            string a = Normalize(first, firstFallback);
            string b = Normalize(second, secondFallback);
            // Up "W" and down "w" give just "W", while "W" and "S" give "W/S".
            return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase) ? a : a + "/" + b;
        }
    }
}
