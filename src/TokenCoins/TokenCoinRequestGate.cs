/*
 * Holds at most one outstanding request, from TryBegin until a matching Complete or the pending
 * timeout. TryBegin numbers each request and records its coin, save key and start time. Clear
 * resets everything between sessions.
 */
using System;

namespace MelvoDex.TokenCoins;

/// <summary>
///     Client-side latch for coin requests: ordinary clicks are debounced, and an answer must come
///     from this exact pending request while the same save is still in front.
/// </summary>
internal sealed class TokenCoinRequestGate
{
	private float _lastStartedAt = float.NegativeInfinity;
	private bool _pending;
	private ulong _pendingCoinId;
	private uint _pendingRequest;
	private string _pendingSaveKey;
	private float _pendingSince;
	private uint _lastRequest;

	internal TokenCoinBegin TryBegin(ulong coinId, string saveKey, float now, out uint request)
	{
		request = 0;
		// _lastStartedAt moves only when a request starts. Clicks within 0.2 s of that start are
		// Debounced but do not extend the window.
		if (now - _lastStartedAt < TokenCoinRules.DebounceSeconds) return TokenCoinBegin.Debounced;
		// A lost answer must not strand the latch: the timeout frees it for the next attempt.
		if (_pending && now - _pendingSince < TokenCoinRules.PendingTimeoutSeconds) return TokenCoinBegin.Busy;
		// Numbers count up, so a late answer to request 1 cannot complete request 2 for the same
		// coin.
		request = ++_lastRequest;
		_pending = true;
		_pendingCoinId = coinId;
		_pendingRequest = request;
		_pendingSaveKey = saveKey;
		_pendingSince = now;
		_lastStartedAt = now;
		return TokenCoinBegin.Started;
	}

	internal TokenCoinAnswerMatch Complete(ulong coinId, uint request, string currentSaveKey)
	{
		// A mismatched answer leaves the latch held. A matching answer releases it even if the
		// save has changed.
		if (!_pending || _pendingCoinId != coinId || _pendingRequest != request) return TokenCoinAnswerMatch.NotPending;
		_pending = false;
		// An empty or different save key (case ignored) gives SaveChanged, and Pays refuses
		// anything but Pending.
		if (string.IsNullOrEmpty(currentSaveKey) ||
		    !string.Equals(_pendingSaveKey, currentSaveKey, StringComparison.OrdinalIgnoreCase))
			return TokenCoinAnswerMatch.SaveChanged;
		return TokenCoinAnswerMatch.Pending;
	}

	internal void Clear()
	{
		_pending = false;
		_pendingCoinId = 0;
		_pendingRequest = 0;
		_pendingSaveKey = null;
		_pendingSince = 0f;
		// Restarting a session must not inherit the previous run's debounce window.
		_lastStartedAt = float.NegativeInfinity;
	}
}
