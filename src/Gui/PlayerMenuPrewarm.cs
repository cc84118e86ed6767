/*
 * A postfix on StartOfRound.Awake hands each new round to Start. Start cancels the previous
 * round's work, adds a Runner component to the round's game object and starts WarmWhenReady on it.
 * All state is static, and _running holds at most one coroutine; every path that starts one stops
 * the previous one first. The preparation build and the smaller Preview build share that slot.
 * WarmWhenReady stops once the build's Epoch differs from the one it began with.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using static MelvoDex.Plugin;

namespace MelvoDex.Gui;

// Prepares the player menu in the background once a round has started and
// the local player and HUD exist, spreading the build steps over frames.
// Opening the menu completes any remaining steps at once. Failure falls back
// to building the menu cold on the next open.
[HarmonyPatch]
internal static class PlayerMenuPrewarm
{
    private static StartOfRound _round;
    private static Runner _runner;
    private static Coroutine _running;
    /// <summary>
    /// Set when a preview rebuild is requested; it is replayed once preparation completes, and an
    /// interrupted preview makes CompleteForOpen report not prewarmed.
    /// </summary>
    private static bool _previewPending;
    private static bool _logged;
    /// <summary>
    /// Distinct frames that did preparation work, reported in the completion log; _lastFrame keeps
    /// a frame from counting twice.
    /// </summary>
    private static int _frames;
    private static int _lastFrame = -1;
    private static readonly PlayerMenuPreparation Preparation = new(
        PurchaseMenu.PreparationSteps, ReleaseObjects);
    private static readonly PlayerMenuBuild Preview = new();

    internal static bool Ready => Preparation.Ready && PurchaseMenu.HasPreparedShell;
    internal static bool ThemeDiffers()
        => Preparation.ThemeDiffers(Palette.Fingerprint);

    private sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Only the runner still registered cancels; a runner already replaced, or cleared by
        /// Cancel, does nothing here.
        /// </summary>
        private void OnDestroy() { if (ReferenceEquals(_runner, this)) Cancel(); }
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void AfterAwake(StartOfRound __instance) => Start(__instance);

    private static void Start(StartOfRound round)
    {
        // The same round, as passed again from CompleteForOpen, keeps its current work.
        if (round == null || ReferenceEquals(round, _round)) return;
        Cancel();
        _round = round;
        _logged = false;
        _frames = 0;
        _lastFrame = -1;
        PlayerMenuTiming.Reset();
        _runner = round.gameObject.AddComponent<Runner>();
        _running = _runner.StartCoroutine(WarmWhenReady(round));
    }

    private static IEnumerator WarmWhenReady(StartOfRound round)
    {
        // Waits one frame after Awake before checking for the player and HUD.
        yield return null;
        while (ReferenceEquals(round, _round) && round != null
               && (round.localPlayerController == null
                   || round.localPlayerController.thisPlayerModel == null
                   || HUDManager.Instance == null))
            yield return null;
        // Cancelled while waiting (StartOfRound replaced or destroyed).
        if (!ReferenceEquals(round, _round) || round == null) yield break;

        try
        {
            Preparation.Ensure(Palette.Fingerprint);
        }
        catch (Exception error)
        { LogFailure(error); yield break; }
        int epoch = Preparation.Build.Epoch;
        while (epoch == Preparation.Build.Epoch && !Preparation.Ready)
        {
            try
            {
                CountFrame();
                // A false result from Advance ends the coroutine without the completion log.
                if (!Preparation.Advance(epoch))
                    yield break;
            }
            catch (Exception error)
            { LogFailure(error); yield break; }
            yield return null;
        }
        if (epoch == Preparation.Build.Epoch && Preparation.Ready) LogCompleted();
        _running = null;
        if (_previewPending) InvalidatePreview();
    }

    // Stops the background work and finishes the remaining steps within the
    // frame that opens the menu.
    internal static bool CompleteForOpen(out bool prewarmed)
    {
        // Begins tracking the current round if it is new; the coroutine this starts is stopped on
        // the next line, and the build is finished below instead.
        Start(StartOfRound.Instance);
        StopCoroutine();
        // An interrupted preview is cancelled before the remaining steps run.
        bool previewPending = _previewPending;
        _previewPending = false;
        Preview.Cancel();
        if (!Preparation.Ready)
            CountFrame();
        bool ready = Preparation.CompleteForOpen(Palette.Fingerprint, out bool wasReady);
        prewarmed = wasReady && !previewPending;
        if (ready) LogCompleted();
        // Opening skips the background-only steps, the preview's among them, and cancels a
        // preview under way: the preview is then prepared over the next frames.
        if (ready && (previewPending || !wasReady && Preparation.Build.Executed < Preparation.Build.Completed)) InvalidatePreview();
        return ready;
    }

    private static void CountFrame()
    {
        // Several calls in one frame, such as an Advance and an open, count once.
        if (Time.frameCount == _lastFrame) return;
        _frames++;
        _lastFrame = Time.frameCount;
    }

    private static void LogCompleted()
    {
        // Logged at most once per round; Start clears the flag.
        if (_logged) return;
        _logged = true;
        CustomLogger?.LogInfo(FormattableString.Invariant(
            $"PlayerMenu prewarm: {Preparation.Build.Executed} steps, {Preparation.Build.Milliseconds:F2} ms over {_frames} frames"));
    }

    private static void LogFailure(Exception ex)
    {
        if (!PlayerMenuBundle.Failed)
            CustomLogger?.LogWarning($"[PlayerMenu] Preparation failed; the next open retries: {ex}");
    }

    // Discards everything prepared so far and starts preparing again.
    internal static void Invalidate()
    {
        StopCoroutine();
        _previewPending = false;
        Preview.Cancel();
        Preparation.Discard();
        // Preparation restarts only while a round and its runner exist.
        if (_round != null && _runner != null)
            _running = _runner.StartCoroutine(WarmWhenReady(_round));
    }

    // After the menu closes, preparation resumes for the next open.
    internal static void AfterClose()
    {
        // Nothing resumes while the menu is still open or no round is tracked.
        if (_round == null || _runner == null || MenuController.IsOpen) return;
        StopCoroutine();
        _running = _runner.StartCoroutine(WarmWhenReady(_round));
    }

    // Rebuilds the preview parts of a prepared menu; deferred until the
    // preparation is ready.
    internal static void InvalidatePreview()
    {
        if (!PurchaseMenu.HasPreparedShell || _runner == null)
            return;
        _previewPending = true;
        // Not ready yet: the pending flag makes WarmWhenReady start the preview once preparation
        // completes.
        if (!Ready)
            return;
        StopCoroutine();
        Preview.Begin(PurchaseMenu.PreviewPreparationSteps());
        _running = _runner.StartCoroutine(WarmPreview());
    }

    private static IEnumerator WarmPreview()
    {
        int epoch = Preview.Epoch;
        yield return null;
        // The preview advances once per frame and stops when preparation is no longer ready or
        // Advance returns false.
        while (Ready && Preview.Advance(epoch, true))
            yield return null;
        _previewPending = false;
        _running = null;
    }

    internal static void Forget()
    {
        StopCoroutine();
        _previewPending = false;
        Preview.Cancel();
        Preparation.Forget();
    }

    /// <summary>
    /// Drops the build and releases its objects but, unlike Cancel, keeps the round and runner.
    /// </summary>
    internal static void AbortOpen()
    {
        Forget();
        ReleaseObjects();
    }

    private static void StopCoroutine()
    {
        if (_runner != null && _running != null)
            _runner.StopCoroutine(_running);
        _running = null;
    }

    private static void ReleaseObjects()
    {
        PurchaseMenu.ReleasePreparedMenu();
        PurchaseMenu.ReleaseEmployeePreview();
        PlayerMenuBundle.CancelLoad();
    }

    internal static void Cancel()
    {
        Forget();
        ReleaseObjects();
        // The runner is cleared before Destroy, so its OnDestroy sees a different _runner and does
        // not call Cancel again.
        Runner runner = _runner;
        _round = null;
        _runner = null;
        if (runner != null)
            UnityEngine.Object.Destroy(runner);
    }
}
