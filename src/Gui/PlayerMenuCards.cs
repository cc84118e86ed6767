/*
 * Decides, without touching Unity objects, what a cosmetic or suit card shows: object name, label,
 * status text and tone, plate style, selection, border highlight and picture state. Owned items
 * show an equipped or owned status, and unowned ones show their price. The tone is gold when the
 * item is owned and otherwise depends on whether it is affordable. SuitCards reduces a catalog to
 * the entries that are suits and have a material.
 */
using System.Collections.Generic;

namespace MelvoDex.Gui
{
    /// <summary>Non-Unity decisions for cosmetic and suit tiles.</summary>
    internal readonly struct PlayerMenuCardFace
    {
        internal readonly string ObjectName;
        internal readonly string Name;
        internal readonly string Status;
        internal readonly PlayerMenuCardTone StatusTone;
        internal readonly PlayerMenuCardPlate Plate;
        internal readonly bool Selected;
        internal readonly bool BrightBorder;
        internal readonly PlayerMenuCardPicture Picture;

        internal PlayerMenuCardFace(string objectName, string name, string status,
            PlayerMenuCardTone statusTone, PlayerMenuCardPlate plate, bool selected,
            bool brightBorder, PlayerMenuCardPicture picture)
        {
            ObjectName = objectName;
            Name = name;
            Status = status;
            StatusTone = statusTone;
            Plate = plate;
            Selected = selected;
            BrightBorder = brightBorder;
            Picture = picture;
        }
    }

    internal static class PlayerMenuCards
    {
        internal const string ObjectPrefix = "CosCard_";
        internal const string SuitObjectPrefix = "CosCard_Suit_";

        internal static PlayerMenuCardFace Cosmetic(string cosmeticId, string label,
            bool owned, bool equipped, bool selected, bool canAfford, string priceText, bool hasIcon)
        {
            // An owned item that is not equipped gives "OWNED"; an unowned item shows priceText
            // exactly as passed.
            string status = owned ? (equipped ? "EQUIPPED" : "OWNED") : priceText;
            return new PlayerMenuCardFace(ObjectPrefix + cosmeticId, label, status, Tone(owned, canAfford),
                Plate(owned, equipped), selected, equipped || selected,
                hasIcon ? PlayerMenuCardPicture.Icon : PlayerMenuCardPicture.Missing);
        }

        internal static PlayerMenuCardFace Suit(string suitName, bool owned, bool equipped,
            bool selected, bool canAfford, string priceText, bool pictureReady)
        {
            // Only the label is upper-cased, with null becoming empty; the object name uses the
            // raw name. A suit without its picture is Pending, while a cosmetic without an icon is
            // Missing.
            return new PlayerMenuCardFace(SuitObjectPrefix + suitName,
                (suitName ?? string.Empty).ToUpperInvariant(),
                owned ? (equipped ? "[EQUIPPED]" : "[OWNED]") : priceText, Tone(owned, canAfford),
                Plate(owned, equipped), selected, selected,
                pictureReady ? PlayerMenuCardPicture.Icon : PlayerMenuCardPicture.Pending);
        }

        internal static List<SuitCatalogEntry> SuitCards(IReadOnlyList<SuitCatalogEntry> catalog)
        {
            var cards = new List<SuitCatalogEntry>();
            // A null catalog gives an empty list rather than null.
            if (catalog == null) return cards;
            for (int i = 0; i < catalog.Count; i++)
            {
                if (catalog[i].IsSuit && catalog[i].HasMaterial) cards.Add(catalog[i]);
            }
            return cards;
        }

        private static PlayerMenuCardTone Tone(bool owned, bool canAfford)
        {
            // An unowned item that cannot be afforded gets Warning, whatever its equipped flag is.
            return owned
                ? PlayerMenuCardTone.Gold
                : canAfford ? PlayerMenuCardTone.Sale : PlayerMenuCardTone.Warning;
        }

        private static PlayerMenuCardPlate Plate(bool owned, bool equipped)
        {
            return owned
                ? (equipped ? PlayerMenuCardPlate.Equipped : PlayerMenuCardPlate.Owned)
                : PlayerMenuCardPlate.ForSale;
        }
    }
}
