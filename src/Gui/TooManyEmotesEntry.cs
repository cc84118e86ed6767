/*
 * Holds one emote entry's names, rarity value, rarity name and color, and an untyped object.
 */
using UnityEngine;

namespace MelvoDex.Gui {
internal sealed class TooManyEmotesEntry {
    internal string emoteName, displayName;
    internal object obj;
    internal int rarity;
    internal string rarityName;
    internal UnityEngine.Color rarityColor;
}
}
