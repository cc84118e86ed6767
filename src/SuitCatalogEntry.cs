/*
 * One unlockable as the suit rules see it: its id, display name and the flags that make it a
 * wearable, owned suit.
 */
namespace MelvoDex;

internal readonly struct SuitCatalogEntry
{
    internal SuitCatalogEntry(int unlockableId, string? rawName, bool isSuit, bool hasMaterial, bool alreadyUnlocked, bool hasBeenUnlockedByPlayer)
    {
        UnlockableId = unlockableId;
        Name = FormatSuitName(rawName, unlockableId);
        IsSuit = isSuit;
        HasMaterial = hasMaterial;
        AlreadyUnlocked = alreadyUnlocked;
        HasBeenUnlockedByPlayer = hasBeenUnlockedByPlayer;
    }

    internal int UnlockableId { get; }
    internal string Name { get; }
    internal bool IsSuit { get; }
    internal bool HasMaterial { get; }
    internal bool AlreadyUnlocked { get; }
    internal bool HasBeenUnlockedByPlayer { get; }

    /// <summary>The trimmed unlockable name, or "Suit {id}" when it is blank.</summary>
    internal static string FormatSuitName(string? rawName, int unlockableId)
        => string.IsNullOrWhiteSpace(rawName) ? "Suit " + unlockableId : rawName!.Trim();
}
