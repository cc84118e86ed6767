/*
 * Registers one animation pack from a manifest file in the plugin assembly's directory. Each
 * instance tracks its own pack. TryEnsure finds and reads the manifest, wraps it in a
 * single-interaction pack definition with the plugin version, and passes it to the animation API.
 * Attempts are spaced by a real-time throttle. Success, or an already registered pack, is cached
 * until Reset clears the state.
 */
using System;
using System.IO;
using Y4NGZInteractions.InteractionAnimationApi;

namespace MelvoDex.Patches;

/// <summary>
/// Registers one interaction pack from its sidecar manifest.
///
/// The manifest ships beside the plugin DLL. A missing or refused registration is retried at
/// a bounded cadence rather than cached forever.
/// </summary>
internal sealed class WorklightPackRegistration
{
    /// <summary>
    /// Minimum real-time gap between attempts.
    /// </summary>
    private const float RetrySeconds = 2f;

    private readonly string _packId;
    private readonly string _interactionId;
    private readonly string _manifestFileName;
    private readonly string _label;
    private readonly InteractionAnimationPresentationKind _kind;

    /// <summary>
    /// Once true, TryEnsure returns true without touching the file system.
    /// </summary>
    private bool _registered;
    /// <summary>
    /// Limits the missing-manifest warning to once until a success or a Reset.
    /// </summary>
    private bool _missingManifestLogged;
    private float _nextAttemptAt;

    internal WorklightPackRegistration(
        string packId,
        string interactionId,
        string manifestFileName,
        InteractionAnimationPresentationKind kind,
        string label)
    {
        _packId = packId;
        _interactionId = interactionId;
        _manifestFileName = manifestFileName;
        _kind = kind;
        _label = label;
    }

    /// True once the pack is accepted (or already was). Throttled to one attempt per
    /// <see cref="RetrySeconds"/>.
    internal bool TryEnsure()
    {
        if (_registered)
            return true;
        if (UnityEngine.Time.realtimeSinceStartup < _nextAttemptAt)
            return false;
        // The next allowed time is set before trying, so every failure kind is throttled. A
        // failure at 5.0 blocks calls until 7.0.
        _nextAttemptAt = UnityEngine.Time.realtimeSinceStartup + RetrySeconds;

        string deployDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        // If the directory is null, the path becomes just the file name.
        string manifestPath = Path.Combine(deployDir ?? string.Empty, _manifestFileName);
        if (!File.Exists(manifestPath))
        {
            if (!_missingManifestLogged)
            {
                _missingManifestLogged = true;
                Plugin.Log?.LogWarning($"[WorklightBeacon] {_label} manifest not found: {manifestPath}");
            }
            return false;
        }

        string manifestJson;
        try
        {
            manifestJson = File.ReadAllText(manifestPath);
        }
        catch (Exception ex)
        {
            // Read failures are logged on every throttled attempt, unlike a missing file.
            Plugin.Log?.LogWarning($"[WorklightBeacon] {_label} manifest read failed: {ex.Message}");
            return false;
        }

        InteractionAnimationPackDefinition pack = new()
        {
            PackId = _packId,
            Version = Plugin.Version,
            AssetRootPath = deployDir ?? string.Empty,
            Interactions = new[]
            {
                new InteractionAnimationDefinition
                {
                    InteractionId = _interactionId,
                    PresentationKind = _kind,
                    ManifestJson = manifestJson,
                },
            },
        };

        if (!LCInteractionAnimationAPI.TryRegisterInteractionPack(pack, out string reason))
        {
            if (string.Equals(reason, "pack_already_registered", StringComparison.OrdinalIgnoreCase))
            {
                // The pack survived a previous attempt; treat as registered rather than
                // retrying forever.
                _registered = true;
                return true;
            }
            Plugin.Log?.LogWarning($"[WorklightBeacon] {_label} pack registration failed: {reason}");
            return false;
        }

        _registered = true;
        // Cleared so that a manifest that later goes missing warns again.
        _missingManifestLogged = false;
        Plugin.Log?.LogInfo($"[WorklightBeacon] registered {_label} animation pack.");
        return true;
    }

    /// Forget the cached registration so the next call retries.
    internal void Reset()
    {
        _registered = false;
        _missingManifestLogged = false;
        // Zeroing the deadline lets the next TryEnsure try immediately, without waiting for the
        // throttle.
        _nextAttemptAt = 0f;
    }
}
