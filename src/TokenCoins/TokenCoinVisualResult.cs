/*
 * Carries a built coin's renderer and local bounds, which the registry turns into the pickup
 * collider's centre and size and the prop's main renderer.
 */
using UnityEngine;

namespace MelvoDex.TokenCoins;

/// <summary>
///     A built coin visual: its renderer and its bounds in the coin's local space.
/// </summary>
internal readonly struct TokenCoinVisualResult
{
	internal TokenCoinVisualResult(MeshRenderer renderer, Bounds localBounds)
	{
		Renderer = renderer;
		LocalBounds = localBounds;
	}

	internal MeshRenderer Renderer { get; }

	internal Bounds LocalBounds { get; }
}
