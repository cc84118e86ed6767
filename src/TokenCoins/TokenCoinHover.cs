/*
 * Animates a child transform of a coin. After the coin is spawned, has reached its floor target
 * and 0.5 s have passed, it computes the hover centre height and moves the parent's BoxCollider
 * centre and the scan node there. It then eases from the resting pose up onto the coin's edge over
 * 0.6 s, and from then on each Update sets the local pose directly to a 60°/s spin with a 2.6 s,
 * 0.02 bob.
 */
using UnityEngine;

namespace MelvoDex.TokenCoins;

/// <summary>
/// Once settled, a token coin rises onto its edge, spins and bobs. The
/// resting centre height is also applied to the grab box and scan node.
/// </summary>
internal sealed class TokenCoinHover : MonoBehaviour
{
    internal const float HoverGap = 0.3f;
    internal const float BobAmplitude = 0.02f;

    private const float BobSeconds = 2.6f;
    private const float SpinDegreesPerSecond = 60f;
    private const float SettleSeconds = 0.5f;
    private const float RiseSeconds = 0.6f;

    private static readonly Quaternion OnEdge = Quaternion.Euler(-90f, 0f, 0f);

    /// <summary>
    /// Read only when the rise starts, so later changes have no effect on the height.
    /// </summary>
    public float Radius;
    private Transform _transform;
    private GrabbableObject _grabbable;
    private BoxCollider _grabBox;
    private Transform _scanNode;
    private Vector3 _restPosition;
    private float _phase;
    private float _spawnedAt = -1f;
    private float _riseStartedAt = -1f;
    private float _centreHeight;
    private bool _risen;

    private void Awake()
    {
        _transform = transform;
        // The local position at Awake is the starting point the rise eases from.
        _restPosition = _transform.localPosition;
        _grabbable = GetComponentInParent<GrabbableObject>();
        _grabBox = GetComponentInParent<BoxCollider>();
        var scanNode = _grabbable != null ? _grabbable.GetComponentInChildren<ScanNodeProperties>() : null;
        _scanNode = scanNode != null ? scanNode.transform : null;
        // Instance-ID time offset from 0 to 255 × 0.37 = 94.35 s, so coins spawned together do not
        // spin and bob in step.
        _phase = (GetInstanceID() & 255) * 0.37f;
    }

    private void Update()
    {
        // Until the rise starts, TryStartRise gates every frame; a true return animates on that
        // same frame.
        if (_riseStartedAt < 0f && !TryStartRise()) return;

        float time = Time.time + _phase;
        // The sine argument advances 2π every BobSeconds, keeping the centre within ±0.02 of its
        // height.
        float bob = BobAmplitude * Mathf.Sin(time * (2f * Mathf.PI / BobSeconds));
        Vector3 target = new Vector3(0f, _centreHeight + bob, 0f);
        Quaternion orientation = Quaternion.AngleAxis(time * SpinDegreesPerSecond, Vector3.up) * OnEdge;
        if (!_risen)
        {
            // Example: 0.3 s into the rise t is 0.5, and SmoothStep keeps it at 0.5, so the coin
            // is halfway up while already spinning.
            float t = (Time.time - _riseStartedAt) / RiseSeconds;
            if (t >= 1f) _risen = true;
            else
            {
                t = Mathf.SmoothStep(0f, 1f, t);
                target = Vector3.Lerp(_restPosition, target, t);
                orientation = Quaternion.Slerp(Quaternion.identity, orientation, t);
            }
        }
        _transform.SetLocalPositionAndRotation(target, orientation);
    }

    /// <summary>
    /// Waits until the coin is spawned and has settled on the floor, then sets
    /// the centre height and starts the rise.
    /// </summary>
    private bool TryStartRise()
    {
        if (_grabbable == null)
        {
            // no coin to follow: back to the origin and stop
            _transform.localPosition = Vector3.zero;
            enabled = false;
            return false;
        }
        if (!_grabbable.IsSpawned) return false;
        // The settle timer starts on the first frame the coin is seen spawned, not when it lands.
        if (_spawnedAt < 0f) _spawnedAt = Time.time;
        if (!_grabbable.reachedFloorTarget || Time.time - _spawnedAt < SettleSeconds) return false;

        // Example: HoverGap 0.3, Radius 0.1 and verticalOffset 0.05 give a centre 0.35 above the
        // pivot.
        _centreHeight = HoverGap + Radius - _grabbable.itemProperties.verticalOffset;
        Vector3 restingCentre = new Vector3(0f, _centreHeight, 0f);
        if (_grabBox != null) _grabBox.center = restingCentre;
        if (_scanNode != null) _scanNode.localPosition = restingCentre;
        _riseStartedAt = Time.time;
        return true;
    }
}
