/*
 * Turns a coin drop-off into an entry in the HUD's scrap pop-up queue plus a tally sound. Show
 * builds a disabled PhysicsProp carrying the denomination's display Item, appends it through
 * vanilla's AddNewScrapFoundToDisplay, and tracks it in Owned only if the queue really grew by it.
 * A prefix and postfix around DisplayNewScrapFound detect when one of these entries was the one
 * just shown, rewrite that box's header to the token count, blank its value text, and destroy
 * entries that have left the queue. Clear, which also runs when a different HUD instance appears,
 * strips them from the old queue and destroys them; TokenCoinDropOffQueue holds the list logic.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace MelvoDex.TokenCoins;

/// <summary>
/// Token coins are worth nothing, so a dropped-off one must not show the
/// generic money tally. This adds a pop-up in the scrap queue and plays the
/// token tally cue directly. The queue entry is a stand-in: its hold, its fade
/// and its bar are vanilla's code, and its header is the count of tokens paid.
/// </summary>
[HarmonyPatch]
internal static class TokenCoinDropOff
{
    // one stand-in item per denomination, named "<coin item name>_DropOff"
    private static readonly Item[] DisplayItems = new Item[TokenCoinRules.Denominations.Length];
    /// <summary>
    /// Parallel to DisplayItems and TokenCoinRules.Denominations: slot i holds the header for
    /// denomination i, written by AddDisplayItem.
    /// </summary>
    private static readonly string[] Headers = new string[TokenCoinRules.Denominations.Length];

    // the stand-ins queued by us, matched by reference
    private static readonly List<GrabbableObject> Owned = new List<GrabbableObject>();
    /// <summary>
    /// Scratch list of entries due for destruction; DestroyReleased empties it after every use.
    /// </summary>
    private static readonly List<GrabbableObject> Released = new List<GrabbableObject>();
    /// <summary>
    /// One delegate instance over IsOwnedStandIn, reused for every queue call instead of being
    /// built per call.
    /// </summary>
    private static readonly Predicate<GrabbableObject> IsOwned = IsOwnedStandIn;

    /// <summary>
    /// The HUD whose queue holds our current entries; a different HUD seen in QueuePopUp triggers
    /// Clear.
    /// </summary>
    private static HUDManager _queueHud;
    /// <summary>
    /// Created lazily by Holder, inactive and kept across scene loads, so every entry parented
    /// under it stays inactive.
    /// </summary>
    private static GameObject _holder;

    /// <summary>
    /// Runs once per denomination before Show can queue it; tokens must match an entry in
    /// TokenCoinRules.Denominations because the returned index addresses both arrays, and a second
    /// call for the same count replaces the earlier Item.
    /// </summary>
    internal static void AddDisplayItem(int tokens, Item coinItem)
    {
        int index = IndexOf(tokens);
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = coinItem.name + "_DropOff";
        item.itemName = TokenCoinRules.DropOffItemName(tokens);
        item.spawnPrefab = coinItem.spawnPrefab;
        item.restingRotation = DisplayRestingRotation;
        item.twoHanded = false;
        item.isScrap = false;
        // HideAndDontSave keeps this runtime-created Item out of the hierarchy and out of scene
        // saving and unloading.
        item.hideFlags = HideFlags.HideAndDontSave;
        DisplayItems[index] = item;
        Headers[index] = TokenCoinRules.DropOffHeader(tokens);
    }

    internal static void Show(int tokens)
    {
        try { QueuePopUp(tokens); }
        catch (Exception ex)
        {
            if (LogGate.Once("MelvoDex.TokenCoins.popup-queue", LogScope.Round))
                Plugin.Log?.LogWarning("[MelvoDex.TokenCoins] Coin pop-up not queued: " + ex.Message + "; the tokens are paid without it; check other mods that change the scrap pop-up.");
        }
        // The cue plays after the try block, so a failed pop-up never silences the tally sound.
        TokenCoinSound.PlayForPicker(tokens);
    }

    internal static void Clear()
    {
        // The HUD is forgotten even when nothing is owned, so the next QueuePopUp adopts whatever
        // HUD it finds.
        HUDManager previousHud = _queueHud;
        _queueHud = null;
        // nothing of ours to release
        if (Owned.Count == 0) return;

        // Entries are pulled from the old queue only if that HUD and its list still exist; either
        // way they are destroyed below.
        if (previousHud != null && previousHud.itemsToBeDisplayed != null)
            TokenCoinDropOffQueue.RemoveOwned(previousHud.itemsToBeDisplayed, IsOwned);
        Released.AddRange(Owned);
        Owned.Clear();
        DestroyReleased();
    }

    private static void QueuePopUp(int tokens)
    {
        HUDManager hud = HUDManager.Instance;
        // Returns silently before the denomination lookup, so no warning is logged while no HUD
        // exists.
        if (hud == null || hud.itemsToBeDisplayed == null) return;
        int index = IndexOf(tokens);
        // An unknown token count gives index -1 and a denomination whose AddDisplayItem never ran
        // gives a null slot; both take the warning path.
        Item display = index >= 0 ? DisplayItems[index] : null;
        if (display == null)
        {
            if (LogGate.Once("MelvoDex.TokenCoins.popup-item", LogScope.Round))
                Plugin.Log?.LogWarning(string.Format("[MelvoDex.TokenCoins] No pop-up for a {0}-token coin; its display item was not built; ", tokens) + "check the coin registration lines at startup.");
            return;
        }

        // a different HUD means a new session: release what the old one held
        if (hud != _queueHud)
        {
            Clear();
            _queueHud = hud;
        }

        GrabbableObject standIn = CreateStandIn(display, tokens);
        // The count before the append lets Admitted tell whether vanilla actually took the entry,
        // e.g. 4 before and 5 after with ours last.
        int before = hud.itemsToBeDisplayed.Count;
        hud.AddNewScrapFoundToDisplay(standIn);
        if (TokenCoinDropOffQueue.Admitted(hud.itemsToBeDisplayed, before, standIn)) Owned.Add(standIn);
        else
        {
            // queue over its cap: no pop-up, and the stand-in is freed at once
            UnityEngine.Object.Destroy(standIn.gameObject);
            Plugin.Log?.LogInfo(string.Format("[MelvoDex.TokenCoins] Scrap pop-up queue full; this {0}-token coin shows no pop-up; its tokens are paid.", tokens));
        }
    }

    // A disabled PhysicsProp parented to the hidden holder, never spawned on the network.
    private static GrabbableObject CreateStandIn(Item display, int tokens)
    {
        var go = new GameObject("ZENRIRIX_TokenCoinDropOff") { hideFlags = HideFlags.HideAndDontSave };
        // Deactivated before AddComponent, so the PhysicsProp's Awake and Start do not run for an
        // object that is never network-spawned.
        go.SetActive(false);
        go.transform.SetParent(Holder(), false);
        var standIn = go.AddComponent<PhysicsProp>();
        standIn.hideFlags = HideFlags.HideAndDontSave;
        standIn.itemProperties = display;
        standIn.scrapValue = TokenCoinRules.DropOffNumber(tokens);
        return standIn;
    }

    private static Transform Holder()
    {
        if (_holder == null)
        {
            _holder = new GameObject("ZENRIRIX_TokenCoinDropOffHolder") { hideFlags = HideFlags.HideAndDontSave };
            _holder.SetActive(false);
            // DontDestroyOnLoad keeps the holder and every entry under it alive across scene
            // changes until Clear or the postfix destroys them.
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }
        return _holder.transform;
    }

    // Records the queue head and box index before vanilla services the queue.
    [HarmonyPatch(typeof(HUDManager), "DisplayNewScrapFound")]
    [HarmonyPrefix]
    private static void DisplayNewScrapFound_Prefix(HUDManager __instance, int ___nextBoxIndex)
    {
        List<GrabbableObject> queue = __instance.itemsToBeDisplayed;
        // The head is recorded only while we own entries; a null head makes the postfix test fail
        // at once.
        _callHead = Owned.Count > 0 && queue != null && queue.Count > 0 ? queue[0] : null;
        // ___nextBoxIndex is Harmony's injection of the private nextBoxIndex; its value before the
        // call is the box the postfix rewrites.
        _callBoxIndex = ___nextBoxIndex;
    }

    private static GrabbableObject _callHead;
    private static int _callBoxIndex;

    // With an owned stand-in at the head of the queue the box was ours: its
    // valueText says 'collected!', so the displayed box is rewritten. The head
    // test works because the queue is only ever serviced from its head: a
    // stand-in there after the call was not serviced. A box change is required
    // on top: a call that returns before anything is serviced leaves the box
    // index as it was.
    [HarmonyPatch(typeof(HUDManager), "DisplayNewScrapFound")]
    [HarmonyPostfix]
    private static void DisplayNewScrapFound_Postfix(HUDManager __instance, int ___nextBoxIndex)
    {
        GrabbableObject before = _callHead;
        // Cleared at once so a later call cannot act on a stale head.
        _callHead = null;
        List<GrabbableObject> queue = __instance.itemsToBeDisplayed;
        if (Owned.Count == 0 || queue == null) return;
        try
        {
            // Example: the head was ours, the box index went from 0 to 1 and queue[0] is now
            // another entry, so box 0 is rewritten from the head's Item.
            if (TokenCoinDropOffQueue.ServicedOwnedHead(queue, before, IsOwned, _callBoxIndex, ___nextBoxIndex))
                RewriteBox(__instance.ScrapItemBoxes, _callBoxIndex, before.itemProperties);
            // stand-ins no longer queued are released and destroyed
            TokenCoinDropOffQueue.TakeUnqueued(Owned, queue, Released);
            DestroyReleased();
        }
        catch (Exception ex)
        {
            if (LogGate.Once("MelvoDex.TokenCoins.popup-show", LogScope.Round))
                Plugin.Log?.LogWarning("[MelvoDex.TokenCoins] Coin pop-up box not rewritten: " + ex.Message + "; it may read vanilla's 'collected!' text; check other mods that change the scrap pop-up.");
        }
    }

    private static void RewriteBox(ScrapItemHUDDisplay[] boxes, int boxIndex, Item display)
    {
        // The box's Item is matched back to its denomination slot by reference; an Item not in
        // DisplayItems leaves the box as vanilla drew it.
        int index = Array.IndexOf(DisplayItems, display);
        if (index < 0 || boxes == null || boxIndex < 0 || boxIndex >= boxes.Length
            || ReferenceEquals(boxes[boxIndex], null)) return;
        ScrapItemHUDDisplay box = boxes[boxIndex];
        if (box.headerText != null) box.headerText.text = Headers[index];
        // Blanking the value text leaves only the token header, with no money figure under it.
        if (box.valueText != null) box.valueText.text = string.Empty;
    }

    private static void DestroyReleased()
    {
        // The null test uses Unity equality, so entries already destroyed elsewhere are skipped;
        // the list is emptied either way.
        for (int i = 0; i < Released.Count; i++)
            if (Released[i] != null) UnityEngine.Object.Destroy(Released[i].gameObject);
        Released.Clear();
    }

    private static bool IsOwnedStandIn(GrabbableObject item)
    {
        for (int i = 0; i < Owned.Count; i++)
            if (ReferenceEquals(Owned[i], item)) return true;
        return false;
    }

    private static int IndexOf(int tokens)
    {
        for (int i = 0; i < TokenCoinRules.Denominations.Length; i++)
            if (TokenCoinRules.Denominations[i].Tokens == tokens) return i;
        return -1;
    }

    private static readonly Vector3 DisplayRestingRotation = new Vector3(-70f, 0f, 0f);
}

/// <summary>
/// Queue bookkeeping for the drop-off pop-ups, kept generic over plain lists.
/// </summary>
internal static class TokenCoinDropOffQueue
{
    /// <summary>True when the append grew the queue by exactly this one entry at its end.</summary>
    internal static bool Admitted<T>(IList<T> queue, int countBefore, T entry) where T : class
    {
        // Count and last-element identity must both match: a queue that dropped its oldest entry
        // while adding ours stays at the same count and fails.
        return queue.Count == countBefore + 1 && ReferenceEquals(queue[queue.Count - 1], entry);
    }

    /// <summary>True when an owned head has left the head of the queue and the box index moved.</summary>
    internal static bool ServicedOwnedHead<T>(IList<T> queueAfter, T head, Predicate<T> owned, int boxIndexBefore, int boxIndexAfter) where T : class
    {
        // An empty queue after the call counts as the head having left; an unmoved box index alone
        // rejects the case.
        return head != null && owned(head) && boxIndexBefore != boxIndexAfter
            && (queueAfter.Count == 0 || !ReferenceEquals(queueAfter[0], head));
    }

    /// <summary>Owned entries the queue no longer holds move to the released list, to be destroyed.</summary>
    internal static void TakeUnqueued<T>(List<T> owned, IList<T> queue, List<T> released) where T : class
    {
        // released is cleared first, so the caller gets only this pass's entries.
        released.Clear();
        // Walks backwards so RemoveAt never shifts entries not yet visited; released therefore
        // fills in reverse order.
        for (int i = owned.Count - 1; i >= 0; i--)
        {
            if (!Holds(queue, owned[i]))
            {
                released.Add(owned[i]);
                owned.RemoveAt(i);
            }
        }
    }

    /// <summary>Removes owned entries from the queue by reference and returns how many were removed.</summary>
    internal static int RemoveOwned<T>(IList<T> queue, Predicate<T> owned) where T : class
    {
        var removed = 0;
        // Backwards for the same reason; null entries are never passed to the predicate.
        for (int i = queue.Count - 1; i >= 0; i--)
        {
            T entry = queue[i];
            if (entry != null && owned(entry))
            {
                queue.RemoveAt(i);
                removed++;
            }
        }
        return removed;
    }

    private static bool Holds<T>(IList<T> queue, T entry) where T : class
    {
        // Linear by-reference search, so TakeUnqueued costs owned × queue comparisons.
        for (int i = 0; i < queue.Count; i++)
            if (ReferenceEquals(queue[i], entry)) return true;
        return false;
    }
}
