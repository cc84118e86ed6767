/*
 * Tracks whether a held key or pointer should swap the outfitter's preview to the worn suit. From
 * that it derives the cell's action label, caption, enabled state and watched wallet. Update must
 * run each frame before the other instance members read ShowWorn. As a mutable struct it must be
 * updated in place, since a copy keeps its own flag.
 */
using System;

namespace MelvoDex.Gui;

/// <summary>
/// The outfitter's comparison cell: whether the worn suit is shown in place of
/// the selected one while the key or pointer is held, and the labels and wallet
/// that follow from it.
/// </summary>
internal struct SuitComparison
{
    /// <summary>
    /// Set when the key was already down while the comparison was unavailable; cleared as soon as
    /// the key is up.
    /// </summary>
    private bool _waitForRelease;

    /// <summary>
    /// The tokens still missing before the suit can be bought. An owned suit
    /// misses nothing, and the result is never negative.
    /// </summary>
    internal static int MissingTokens(bool owned, int price, int wallet)
    {
        // A negative wallet counts as zero. Price 50 with wallet 30 misses 20; with wallet -5 it
        // misses 50.
        return owned ? 0 : Math.Max(0, price - Math.Max(0, wallet));
    }

    /// <summary>
    /// The action lane's label.
    /// </summary>
    internal static string ActionLabel(bool equipped, bool owned, int missing, string price)
    {
        // Equipped is checked first, then ownership; an owned suit that is not worn reads EQUIP.
        if (equipped)
        {
            return "EQUIPPED";
        }
        if (!owned)
        {
            return missing > 0
                ? InspectorRequirements.PurchaseLabel(
                    InspectorPurchaseState.Shortfall,
                    0,
                    null,
                    missing)
                : "PURCHASE  " + price;
        }
        return "EQUIP";
    }

    /// <summary>
    /// The caption: the worn-suit hint while the worn suit is shown, the idle text otherwise.
    /// </summary>
    internal string Hint(string idle)
    {
        return ShowWorn ? "WORN SUIT  RELEASE TO RETURN" : idle;
    }

    /// <summary>
    /// May the action lane act? Never while the worn suit is shown.
    /// </summary>
    internal bool CanAct(bool enabled)
    {
        return !ShowWorn && enabled;
    }

    /// <summary>
    /// The wallet the cell may watch: none while the worn suit is shown.
    /// </summary>
    internal int? WatchedWallet(int? quote)
    {
        return ShowWorn ? (int?)null : quote;
    }

    /// <summary>True while the held key or pointer is showing the worn pose.</summary>
    internal bool ShowWorn { get; private set; }

    /// <summary>
    /// Updates <see cref="ShowWorn"/> from the input; true when it changed. A key
    /// held while the comparison was unavailable must be released before it
    /// counts again.
    /// </summary>
    internal bool Update(bool available, bool keyDown = false, bool pointerDown = false)
    {
        if (!available || !keyDown)
        {
            // Runs while unavailable or while the key is up. The flag therefore stays true only
            // for a key held since before the comparison became available.
            _waitForRelease = keyDown;
        }

        // The pointer ignores the release wait; only the key is held back by it.
        bool requested = available && (pointerDown || (keyDown && !_waitForRelease));
        if (requested == ShowWorn)
        {
            return false;
        }
        ShowWorn = requested;
        return true;
    }
}
