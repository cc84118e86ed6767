/*
 * Picks a terminal-style TextMeshPro font from the font assets already loaded and derives a
 * shadowed text material for it. TerminalFontChoice holds the selection and scaling rules on plain
 * values. TerminalFontLookup reads each loaded asset into a TerminalFontCandidate, lets Choose
 * pick an index into a parallel asset list, and caches the result per active scene handle.
 * HudMaterial copies a font's material and turns on the shader underlay, using values from a
 * second font's material rescaled by ShadowScale. Messages go through the Info and Warn delegates,
 * at most once per chosen font or per scene.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace MelvoDex.Gui;

// A plain description of a loaded font asset, judged by the pure selection rules below.
internal readonly struct TerminalFontCandidate
{
    public TerminalFontCandidate(string name, string renderMode, bool hasAtlas, bool coversProbe)
    {
        Name = name;
        RenderMode = renderMode;
        HasAtlas = hasAtlas;
        CoversProbe = coversProbe;
    }

    public string Name { get; }
    public string RenderMode { get; }
    public bool HasAtlas { get; }
    public bool CoversProbe { get; }
}

internal static class TerminalFontChoice
{
    /// <summary>
    /// Matched as a case-sensitive substring of the asset name.
    /// </summary>
    public const string FamilyToken = "3270";
    /// <summary>
    /// Every character here must be present for a font to count as covering the probe; Resolve
    /// checks each one.
    /// </summary>
    public const string ProbeText = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 $/%+-:()";

    public static bool IsFamily(string name)
    {
        return name != null && name.IndexOf(FamilyToken, StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Compares the enum name as text, case-sensitively; null and any other mode give false.
    /// </summary>
    public static bool IsDistanceField(string renderMode)
    {
        return renderMode == "SDF"
            || renderMode == "SDF8"
            || renderMode == "SDF16"
            || renderMode == "SDF32"
            || renderMode == "SDFAA"
            || renderMode == "SDFAA_HINTED";
    }

    // Of the family's distance-field members with an atlas, the one whose probe glyphs are all
    // present wins; otherwise the first family distance-field member with an atlas is the partial
    // fallback, which the caller logs as partial.  Negative when none qualifies.
    public static int Choose(IReadOnlyList<TerminalFontCandidate> candidates)
    {
        if (candidates == null)
            return -1;
        var partial = -1;
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (!IsFamily(candidate.Name) || !IsDistanceField(candidate.RenderMode) || !candidate.HasAtlas)
                continue;
            // The first full-coverage candidate in list order wins, so the order in which loaded
            // assets are scanned breaks ties.
            if (candidate.CoversProbe)
                return i;
            if (partial < 0)
                partial = i;
        }
        return partial;
    }

    // A shadow copied across two built assets keeps its world size only when the gradient scale
    // is divided out and the target point size is applied; invalid inputs give 1.
    public static float ShadowScale(
        float sourceGradientScale,
        float sourcePointSize,
        float targetGradientScale,
        float targetPointSize)
    {
        // NaN fails the positive test, so it also yields 1. Example: source gradient 5 at point
        // size 90 onto gradient 10 at point size 45 gives 0.5 × 0.5 = 0.25.
        if (!IsPositiveFinite(sourceGradientScale)
            || !IsPositiveFinite(sourcePointSize)
            || !IsPositiveFinite(targetGradientScale)
            || !IsPositiveFinite(targetPointSize))
            return 1f;
        return (sourceGradientScale / targetGradientScale) * (targetPointSize / sourcePointSize);
    }

    private static bool IsPositiveFinite(float value)
    {
        return value > 0f && !float.IsInfinity(value);
    }
}

// Finds a loaded 3270 distance-field font, caching the result per scene; a scene change reruns
// the search.
internal static class TerminalFontLookup
{
    /// <summary>
    /// Added to the rescaled underlay dilation, so the shadow spreads further on this font.
    /// </summary>
    private const float SdfUnderlayDilate = 0.5f;

    /// <summary>
    /// _resolvedHasFont separates a cached miss from a cached hit; a miss stays cached until the
    /// scene handle changes.
    /// </summary>
    private static bool _resolved;
    private static int _resolvedSceneHandle;
    private static bool _resolvedHasFont;
    private static TMP_FontAsset _resolvedFont;

    /// <summary>
    /// The last logged font and the last warned scene, so each message repeats only when these
    /// change.
    /// </summary>
    private static bool _hasLoggedFont;
    private static int _loggedFontId;
    private static bool _hasWarnedScene;
    private static int _warnedSceneHandle;

    /// <summary>
    /// Set by the caller; while one is null, its messages are skipped. A null MissingFontFallback
    /// adds nothing to the warning text.
    /// </summary>
    internal static Action<string> Info;
    internal static Action<string> Warn;
    internal static string MissingFontFallback;

    internal static TMP_FontAsset ResolveDistanceField()
    {
        var scene = SceneManager.GetActiveScene();
        var sceneHandle = scene.handle;
        if (_resolved && sceneHandle == _resolvedSceneHandle)
        {
            if (!_resolvedHasFont)
                return null;
            // A cached font that has been destroyed compares equal to null under Unity's equality,
            // so the scan runs again.
            if (_resolvedFont != null)
                return _resolvedFont;
        }

        // A null result is cached as well, so a scene without the font is scanned only once while
        // its handle stays active.
        var font = Resolve(scene);
        _resolved = true;
        _resolvedSceneHandle = sceneHandle;
        _resolvedFont = font;
        _resolvedHasFont = font != null;
        return font;
    }

    // A copy of the font's own material with the shader's underlay enabled, its colour, offset,
    // dilation and softness taken from the shadow font's material.  Cached per font and shadow
    // material; the plain material is used when the shadow has no underlay.
    internal static Material HudMaterial(TMP_FontAsset font, TMP_FontAsset shadowFont)
    {
        // A null font, or a font without a material, gives null.
        if (font == null || font.material == null)
            return font == null ? null : font.material;
        var plain = font.material;
        if (shadowFont == null || shadowFont == font)
            return plain;
        var shadow = shadowFont.material;
        // Without the underlay keyword on the shadow material there is nothing to copy.
        if (shadow == null || !shadow.IsKeywordEnabled(ShaderUtilities.Keyword_Underlay))
            return plain;
        var fontId = font.GetInstanceID();
        var shadowId = shadow.GetInstanceID();
        // Only one built material is cached. A different font or shadow destroys it and builds a
        // new one, so a material returned earlier stops being usable.
        if (_hudMaterial != null && _hudFontId == fontId && _hudShadowId == shadowId)
            return _hudMaterial;
        if (_hudMaterial != null)
            UnityEngine.Object.Destroy(_hudMaterial);
        _hudMaterial = BuildHudMaterial(font, shadowFont, plain, shadow);
        _hudFontId = fontId;
        _hudShadowId = shadowId;
        return _hudMaterial;
    }

    private const string HudMaterialName = "ZENRIRIX HUD 3270 SDF";
    private static Material _hudMaterial;
    private static int _hudFontId;
    private static int _hudShadowId;

    private static Material BuildHudMaterial(TMP_FontAsset font, TMP_FontAsset shadowFont, Material plain, Material shadow)
    {
        // Fills the ShaderUtilities property ID fields read below.
        ShaderUtilities.GetShaderPropertyIDs();
        // Starts from a copy of the plain material's shader and properties, so the font's own
        // texture and settings carry over.
        var result = new Material(plain) { name = HudMaterialName };
        var shader = "kept";
        // The shadow's shader is adopted only when it is a different object with the same name;
        // otherwise the plain one stays, and the log records which.
        if (shadow.shader != null && plain.shader != null && shadow.shader != plain.shader
            && shadow.shader.name == plain.shader.name)
        {
            result.shader = shadow.shader;
            shader = "from clock";
        }

        result.EnableKeyword(ShaderUtilities.Keyword_Underlay);
        // The colour is copied as is; only the distances below are rescaled.
        if (shadow.HasProperty(ShaderUtilities.ID_UnderlayColor) && result.HasProperty(ShaderUtilities.ID_UnderlayColor))
            result.SetColor(ShaderUtilities.ID_UnderlayColor, shadow.GetColor(ShaderUtilities.ID_UnderlayColor));

        // The shadow's values are rescaled by gradient scale and point size so the underlay keeps
        // its world size on this font; the dilation is then pushed outward by SdfUnderlayDilate.
        var sourceGradientScale = shadow.HasProperty(ShaderUtilities.ID_GradientScale)
            ? shadow.GetFloat(ShaderUtilities.ID_GradientScale) : 0f;
        // A missing gradient scale reads as 0, which makes ShadowScale return 1 and leaves the
        // shadow's values unscaled.
        var targetGradientScale = result.HasProperty(ShaderUtilities.ID_GradientScale)
            ? result.GetFloat(ShaderUtilities.ID_GradientScale) : 0f;
        var scale = TerminalFontChoice.ShadowScale(
            sourceGradientScale,
            shadowFont.faceInfo.pointSize,
            targetGradientScale,
            font.faceInfo.pointSize);
        var offsetX = CopyScaled(shadow, result, ShaderUtilities.ID_UnderlayOffsetX, scale, -1f, 1f);
        var offsetY = CopyScaled(shadow, result, ShaderUtilities.ID_UnderlayOffsetY, scale, -1f, 1f);
        // Example: a shadow dilation of 0.2 at scale 0.25 becomes 0.05, then 0.55 after
        // SdfUnderlayDilate, and this second write replaces the one CopyScaled made. When either
        // material lacks the property, CopyScaled gives 0, so the result is 0.5, written only if
        // the copy has the property.
        var dilate = CopyScaled(shadow, result, ShaderUtilities.ID_UnderlayDilate, scale, -1f, 1f);
        dilate = Mathf.Clamp(dilate + SdfUnderlayDilate, -1f, 1f);
        if (result.HasProperty(ShaderUtilities.ID_UnderlayDilate))
            result.SetFloat(ShaderUtilities.ID_UnderlayDilate, dilate);
        var softness = CopyScaled(shadow, result, ShaderUtilities.ID_UnderlaySoftness, scale, 0f, 1f);
        // Numbers use the invariant culture, so the log reads the same in any locale.
        Info?.Invoke(
            "HUD material 'ZENRIRIX HUD 3270 SDF': underlay from '"
            + shadowFont.name
            + "' x "
            + offsetX.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
            + " y "
            + offsetY.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
            + " dilate "
            + dilate.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
            + " softness "
            + softness.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
            + " (scale "
            + scale.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
            + ") shader "
            + shader);
        return result;
    }

    private static float CopyScaled(Material from, Material to, int property, float scale, float min, float max)
    {
        // Writes nothing and reports 0 when either material lacks the property.
        if (!from.HasProperty(property) || !to.HasProperty(property))
            return 0f;
        var value = Mathf.Clamp(from.GetFloat(property) * scale, min, max);
        to.SetFloat(property, value);
        return value;
    }

    private static TMP_FontAsset Resolve(Scene scene)
    {
        // Covers every loaded font asset, not only those the scene uses; the scene itself serves
        // only the warning.
        var loadedAssets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        // candidates and assets grow together, so an index from Choose is also an index into
        // assets.
        var candidates = new List<TerminalFontCandidate>();
        var assets = new List<TMP_FontAsset>();
        for (var i = 0; i < loadedAssets.Length; i++)
        {
            var asset = loadedAssets[i];
            if (asset == null)
                continue;
            try
            {
                var name = asset.name;
                if (!TerminalFontChoice.IsFamily(name))
                    continue;
                var renderMode = asset.atlasRenderMode.ToString();
                var textures = asset.atlasTextures;
                // An atlas counts only with a non-null first texture and a non-empty glyph table.
                var hasAtlas = textures != null && textures.Length > 0
                    && textures[0] != null && asset.glyphTable != null && asset.glyphTable.Count > 0;
                var coversProbe = false;
                if (hasAtlas && TerminalFontChoice.IsDistanceField(renderMode))
                {
                    // For a non-static asset with a source font file, HasCharacter may add a
                    // missing glyph instead of reporting it absent. Fallback fonts are not
                    // searched, so coverage is the asset's own.
                    var hasDynamicSource = asset.atlasPopulationMode != AtlasPopulationMode.Static
                        && asset.sourceFontFile != null;
                    coversProbe = true;
                    foreach (var probeCharacter in TerminalFontChoice.ProbeText)
                    {
                        if (!asset.HasCharacter(probeCharacter, false, hasDynamicSource))
                        {
                            coversProbe = false;
                            break;
                        }
                    }
                }

                // Both adds come after every read, so an exception leaves neither list changed.
                candidates.Add(new TerminalFontCandidate(name, renderMode, hasAtlas, coversProbe));
                assets.Add(asset);
            }
            catch (Exception)
            {
                // A half-loaded asset is not chosen.
            }
        }

        var chosen = TerminalFontChoice.Choose(candidates);
        if (chosen < 0)
        {
            WarnMissing(scene);
            return null;
        }

        var font = assets[chosen];
        LogChoice(font, candidates[chosen].CoversProbe);
        return font;
    }

    private static void LogChoice(TMP_FontAsset font, bool coversProbe)
    {
        var fontId = font.GetInstanceID();
        // Logs again only when a different font instance is chosen.
        if (_hasLoggedFont && _loggedFontId == fontId)
            return;
        _hasLoggedFont = true;
        _loggedFontId = fontId;
        Info?.Invoke(
            $"Terminal font: '{font.name}' id {fontId}, render {font.atlasRenderMode}, "
            + $"population {font.atlasPopulationMode}, {font.glyphTable.Count} glyphs, "
            + "probe " + (coversProbe ? "covered" : "partial"));
    }

    private static void WarnMissing(Scene scene)
    {
        // Warns once per scene handle.
        if (_hasWarnedScene && _warnedSceneHandle == scene.handle)
            return;
        _hasWarnedScene = true;
        _warnedSceneHandle = scene.handle;
        Warn?.Invoke(
            "No vanilla 3270 distance-field font is loaded in scene '"
            + scene.name + "'; " + MissingFontFallback);
    }
}
