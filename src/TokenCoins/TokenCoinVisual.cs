/*
 * The coin's look and its assets. The coin is a flat disc mesh of the denomination's metal colour,
 * built in code, with a TokenCoinHover on it; its inventory icon is a disc of the same colour.
 * TryLoadAssets needs the package's Assets/TokenCoins folder and loads the pickup sounds from it;
 * a sound that cannot be used is reported and that coin stays silent.
 */
using System.Collections.Generic;
using System.IO;
using MelvoDex.Gui;
using UnityEngine;

namespace MelvoDex.TokenCoins;

internal static class TokenCoinVisual
{
	internal const float Radius = 0.12f;
	internal const float Thickness = 0.02f;
	private const int Segments = 24;
	private const int IconSize = 64;

	private static readonly Color[] Metals = { new Color(0.72f, 0.45f, 0.2f), new Color(0.78f, 0.8f, 0.83f), new Color(1f, 0.8f, 0.2f) };

	internal static string AssetFolder => Path.Combine(UpgradeIconLoader.PluginFolder, "Assets", "TokenCoins");

	internal static bool TryLoadAssets(out string problem)
	{
		problem = null;
		if (!Directory.Exists(AssetFolder))
		{
			problem = AssetFolder + " is missing";
			return false;
		}
		var problems = new List<string>();
		TokenCoinSound.Load(AssetFolder, problems);
		if (problems.Count > 0)
			Plugin.Log?.LogWarning("[MelvoDex.TokenCoins] Coin sounds: " + string.Join("; ", problems) + "; those coins pick up silently.");
		return true;
	}

	internal static TokenCoinVisualResult Build(GameObject root, TokenCoinDenomination denomination)
	{
		var coin = new GameObject("CoinVisual");
		coin.transform.SetParent(root.transform, false);
		coin.layer = root.layer;
		var vertices = new Vector3[Segments * 2];
		for (var i = 0; i < Segments; i++)
		{
			var angle = i * Mathf.PI * 2f / Segments;
			var rim = new Vector3(Mathf.Cos(angle) * Radius, 0f, Mathf.Sin(angle) * Radius);
			vertices[i] = rim + Vector3.up * (Thickness / 2f);
			vertices[Segments + i] = rim - Vector3.up * (Thickness / 2f);
		}
		var mesh = new Mesh { name = "ZENRIRIX_" + denomination.Id + "_Mesh", vertices = vertices };
		mesh.RecalculateBounds();
		coin.AddComponent<MeshFilter>().sharedMesh = mesh;
		var renderer = coin.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = denomination.Id, color = MetalOf(denomination) };
		renderer.localBounds = mesh.bounds;
		coin.AddComponent<TokenCoinHover>().Radius = Radius;
		return new TokenCoinVisualResult(renderer, mesh.bounds);
	}

	internal static Sprite Icon(TokenCoinDenomination denomination)
	{
		var texture = new Texture2D(IconSize, IconSize) { name = denomination.Id + "_Icon" };
		var metal = MetalOf(denomination);
		var half = IconSize / 2f;
		for (var y = 0; y < IconSize; y++)
		for (var x = 0; x < IconSize; x++)
		{
			var inside = (x + 0.5f - half) * (x + 0.5f - half) + (y + 0.5f - half) * (y + 0.5f - half) <= half * half;
			texture.SetPixel(x, y, inside ? metal : Color.clear);
		}
		texture.Apply();
		return Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f));
	}

	private static Color MetalOf(TokenCoinDenomination denomination)
	{
		for (var i = 0; i < TokenCoinRules.Denominations.Length; i++)
			if (TokenCoinRules.Denominations[i].Id == denomination.Id) return Metals[i % Metals.Length];
		return Metals[0];
	}
}
