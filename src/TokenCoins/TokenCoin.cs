/*
 * Keeps a static list of every enabled coin, filled in OnEnable and emptied in OnDisable, which
 * FindAimedAt scans for the coin closest to the camera's aim line. When a coin is destroyed while
 * the local player's grab of it is still animating and not yet validated, that grab is unwound:
 * the grab coroutine is stopped, the animator flags are set, carry weight is reduced and the grab
 * fields are reset.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.TokenCoins;

/// <summary>
/// The runtime marker on the spawned coin prefab.
/// </summary>
internal sealed class TokenCoin : MonoBehaviour
{
    public string DenominationId;

    /// <summary>
    /// NonSerialized keeps this runtime flag out of Unity serialization, so instantiated copies
    /// start with it false.
    /// </summary>
    [System.NonSerialized]
    internal bool Claimed;

    private GrabbableObject _grabbable;
    private Collider _collider;

    internal GrabbableObject Grabbable => _grabbable;

    private void Awake()
    {
        _grabbable = GetComponent<GrabbableObject>();
        _collider = GetComponent<Collider>();
    }

    private void OnEnable()
    {
        Live.Add(this);
    }

    private void OnDisable()
    {
        Live.Remove(this);
    }

    /// <summary>Closest live coin on the camera aim line within reach. Null if none.</summary>
    internal static TokenCoin FindAimedAt(PlayerControllerB player)
    {
        // Without a gameplay camera the player's body transform is used, so the aim then follows
        // the body's facing.
        Transform viewpoint = player.gameplayCamera != null
            ? player.gameplayCamera.transform
            : player.transform;
        Vector3 origin = viewpoint.position;
        Vector3 forward = viewpoint.forward;
        float limit = TokenCoinRules.ReachLimit(player.grabDistance);

        TokenCoin best = null;
        float bestSide = float.PositiveInfinity;
        for (int i = 0; i < Live.Count; i++)
        {
            TokenCoin coin = Live[i];
            // Coins not yet network-spawned or without a collider are skipped; the point aimed at
            // is the collider's bounds centre.
            if (coin._grabbable == null || !coin._grabbable.IsSpawned || coin._collider == null)
                continue;
            Vector3 toCoin = coin._collider.bounds.center - origin;
            float along = Vector3.Dot(forward, toCoin);
            // along <= 0 drops coins behind or level with the view; reach is tested on squared
            // lengths, so no square root is taken.
            if (along <= 0f || toCoin.sqrMagnitude > limit * limit)
                continue;
            // Squared distance from the aim line: with forward (0,0,1) and a coin at (0.3,0,2),
            // along is 2 and side is 0.09; the smallest side wins, so a coin near the line beats a
            // nearer one off to the side.
            float side = (toCoin - forward * along).sqrMagnitude;
            if (side < bestSide)
            {
                bestSide = side;
                best = coin;
            }
        }
        return best;
    }

    internal static bool Is(GrabbableObject item)
    {
        return item != null && item.TryGetComponent(out TokenCoin _);
    }

    private void OnDestroy()
    {
        try { EndLocalGrabOfThisCoin(); }
        catch (Exception ex)
        {
            if (LogGate.Once("MelvoDex.TokenCoins.grab-end", LogScope.Round))
                Plugin.Log?.LogWarning("[MelvoDex.TokenCoins] Ending a grab on a despawned coin failed: " + ex.Message + "; the local player may stay in the grab pose; check other mods that grab items.");
        }
    }

    // a coin despawned while the local player is still in its grab animation
    // would leave the player mid-grab; the grab is undone as an invalidated one
    private void EndLocalGrabOfThisCoin()
    {
        GrabbableObject item = _grabbable;
        PlayerControllerB player = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;
        // ReferenceEquals tests the reference itself rather than Unity's destroyed-object
        // equality, so the match still holds while this coin is torn down; a grab already
        // validated is left untouched.
        if (player == null || ReferenceEquals(item, null)
            || !ReferenceEquals(player.currentlyGrabbingObject, item)
            || !player.isGrabbingObjectAnimation || player.grabbedObjectValidated)
            return;

        if (player.grabObjectCoroutine != null)
        {
            // The grab coroutine is stopped first so it cannot go on running for an item that is
            // being destroyed.
            player.StopCoroutine(player.grabObjectCoroutine);
            player.grabObjectCoroutine = null;
        }
        player.twoHanded = false;
        player.SetSpecialGrabAnimationBool(false, item);
        if (player.currentlyHeldObjectServer != null)
            player.playerBodyAnimator.SetBool("Grab", true);
        player.playerBodyAnimator.SetBool("GrabInvalidated", true);
        // Subtracts the item's weight above 1, clamped to 1..10: carry weight 1.3 with an item
        // weight of 1.2 becomes 1.1.
        player.carryWeight = Mathf.Clamp(player.carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
        if (StartOfRound.Instance != null)
            StartOfRound.Instance.SendChangedWeightEvent();
        player.isGrabbingObjectAnimation = false;
        player.currentlyGrabbingObject = null;
        player.queueDiscardObject = false;
    }

    /// <summary>
    /// Only enabled coins are listed, so a disabled or destroyed coin is never returned by
    /// FindAimedAt.
    /// </summary>
    private static readonly List<TokenCoin> Live = new List<TokenCoin>();
}
