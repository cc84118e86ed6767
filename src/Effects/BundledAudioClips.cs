/*
 * Loads named sound clips on demand from an asset bundle file next to the executing assembly and
 * caches each clip that loads. Each clip name and the bundle have their own retry time on unscaled
 * time, so a failing load is retried at most every RetrySeconds, even while the game is paused.
 * Warnings pass through LogGate once per key for the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MelvoDex.Effects;

internal sealed class BundledAudioClips
{
    private const float RetrySeconds = 2f;

    private readonly string _bundleName;
    private readonly string _logTag;
    private readonly Dictionary<string, AudioClip> _clips = new();
    private readonly Dictionary<string, float> _nextClipRetry = new();

    private AssetBundle _bundle;
    private float _nextBundleRetry;

    internal BundledAudioClips(string bundleName, string logTag)
    {
        _bundleName = bundleName;
        _logTag = logTag;
    }

    internal AudioClip Get(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        // Unity's bool test also rejects a cached clip that has been destroyed, which is then
        // loaded again.
        if (_clips.TryGetValue(name, out var cached) && cached)
            return cached;

        if (_nextClipRetry.TryGetValue(name, out var retryAt) && Time.unscaledTime < retryAt)
            return null;

        // Set before the attempt, so any failure below, including a bundle that did not load,
        // waits RetrySeconds; success removes it.
        _nextClipRetry[name] = Time.unscaledTime + RetrySeconds;
        EnsureBundleLoaded();
        if (!_bundle)
            return null;

        try
        {
            var clip = _bundle.LoadAsset<AudioClip>(name);
            if (clip)
            {
                _clips[name] = clip;
                _nextClipRetry.Remove(name);
                return clip;
            }

            WarnOnce(name, $"Clip '{name}' is missing from {_bundleName}; that sound stays silent and loading will retry; check that {_bundleName} beside MelvoDex.dll is the one shipped with this version.");
        }
        catch (Exception ex)
        {
            WarnOnce(name, $"Could not load clip '{name}' from {_bundleName}: {ex.Message}; that sound stays silent and loading will retry; check that {_bundleName} beside MelvoDex.dll is the one shipped with this version.");
        }

        return null;
    }

    /// <summary>
    /// The bundle is kept, so the next Get loads again from it without waiting.
    /// </summary>
    internal void ClearClips()
    {
        _clips.Clear();
        _nextClipRetry.Clear();
    }

    private void EnsureBundleLoaded()
    {
        if (_bundle || Time.unscaledTime < _nextBundleRetry)
            return;

        // Stamped before trying, so a throw or a failed load also waits RetrySeconds.
        _nextBundleRetry = Time.unscaledTime + RetrySeconds;
        try
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            BundleFiles.FindOrLoad(Path.Combine(dir, _bundleName), out _bundle);
            if (!_bundle)
                WarnOnce(_bundleName, $"Could not load {_bundleName} beside the Upgrades DLL; its sounds stay silent and loading will retry; check that {_bundleName} sits beside MelvoDex.dll in the plugin folder.");
        }
        catch (Exception ex)
        {
            WarnOnce(_bundleName, $"Could not load {_bundleName}: {ex.Message}; its sounds stay silent and loading will retry; check that {_bundleName} sits beside MelvoDex.dll in the plugin folder and is not damaged.");
        }
    }

    private void WarnOnce(string key, string message)
    {
        // The key includes the bundle name, so each bundle name and each failing clip warns
        // separately. With Plugin.Log null, nothing is written.
        if (LogGate.Once($"MelvoDex.BundledAudio.{_bundleName}.{key}", LogScope.Session))
            Plugin.Log?.LogWarning($"[{_logTag}] {message}");
    }
}
