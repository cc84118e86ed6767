/*
 * Sizes and frames the inspector's character preview using plain arithmetic over small structs and
 * no Unity types. PlanLayout gives height specs for the preview, description and EmployeeFile
 * scroll regions, and SolveVerticalStack divides a container among such specs.
 * InspectorPreviewResizeState blends the preview height over ResizeSeconds through ResizeHeight,
 * then settles on its stored target plan. SolveRenderTarget picks a supersampled, quantized
 * texture size, and ShouldRecreateRenderTexture decides whether a new size is worth a new texture.
 * Renderer bounds are merged by TryCombineRendererBounds or EnvelopeBounds and passed to
 * SolveCameraFrame, which places the camera, look target and spotlight so the figure fills a set
 * share of the view.
 */
using System;
using System.Collections.Generic;

namespace MelvoDex.Gui;

/// <summary>
/// Height rules for one child of a vertical stack, read by SolveVerticalStack. A child gets at
/// least MinHeight and grows toward PreferredHeight as room allows. It then shares any surplus
/// beyond the preferred total in proportion to FlexibleHeight, so a zero FlexibleHeight never grows
/// past preferred.
/// </summary>
internal readonly struct LayoutBoxSpec
{
    internal readonly float MinHeight;
    internal readonly float PreferredHeight;
    internal readonly float FlexibleHeight;

    internal LayoutBoxSpec(float minHeight, float preferredHeight, float flexibleHeight)
    {
        MinHeight = minHeight;
        PreferredHeight = preferredHeight;
        FlexibleHeight = flexibleHeight;
    }
}

/// <summary>
/// One LayoutBoxSpec per inspector region. PlanLayout builds it as a resting target, and
/// InspectorPreviewResizeState.At rebuilds it each time it is called while the preview height
/// blends.
/// </summary>
internal readonly struct InspectorPreviewLayoutPlan
{
    internal readonly LayoutBoxSpec Preview;
    internal readonly LayoutBoxSpec DescScroll;
    internal readonly LayoutBoxSpec EmployeeFileScroll;

    internal InspectorPreviewLayoutPlan(
        LayoutBoxSpec preview,
        LayoutBoxSpec descScroll,
        LayoutBoxSpec employeeFileScroll)
    {
        Preview = preview;
        DescScroll = descScroll;
        EmployeeFileScroll = employeeFileScroll;
    }
}

/// <summary>
/// Keeps the last target plan and mode between calls. Call Begin whenever a new target plan is
/// chosen, then At with the same start and target until Running turns false.
/// </summary>
internal sealed class InspectorPreviewResizeState
{
    private bool _laidOut;
    private InspectorLayoutMode _mode;
    private InspectorPreviewLayoutPlan _plan;

    internal bool Running { get; private set; }

    internal void Begin(
        InspectorLayoutMode mode,
        InspectorPreviewLayoutPlan plan,
        float start,
        float target,
        bool reduceMotion)
    {
        // Animates only when all of these hold: a plan was laid out before (so the very first
        // Begin snaps), motion is allowed, the height moves by more than 0.5, and the switch is
        // not from UpgradeSplit to UpgradeSplit. _mode is read before it is overwritten below, so
        // the old mode is compared with the new one.
        Running = _laidOut
            && !reduceMotion
            && Math.Abs(target - start) > 0.5f
            && !(_mode == InspectorLayoutMode.UpgradeSplit && mode == InspectorLayoutMode.UpgradeSplit);
        _laidOut = true;
        _mode = mode;
        _plan = plan;
    }

    /// <summary>
    /// Ends any animation and returns the plan stored by the last Begin. Before any Begin, this is
    /// a plan whose specs are all zero.
    /// </summary>
    internal InspectorPreviewLayoutPlan Stop()
    {
        Running = false;
        return _plan;
    }

    internal InspectorPreviewLayoutPlan At(
        float start,
        float target,
        float elapsed,
        bool reduceMotion,
        float availableHeight)
    {
        // Every stop condition returns the stored target plan, so turning on reduced motion or
        // passing 0.2 s lands exactly on the target rather than on the last blended value.
        if (!Running || reduceMotion || elapsed >= PlayerPreviewFraming.ResizeSeconds)
        {
            return Stop();
        }

        // reduceMotion was already handled above, so false is passed. The blended value is then
        // kept within 0 and availableHeight. Example: start 256, target 356 and elapsed 0.1 give
        // 306, or 280 if only 280 is available.
        float raw = PlayerPreviewFraming.ResizeHeight(start, target, elapsed, false);
        float previewHeight = Math.Max(0f, Math.Min(availableHeight, raw));
        // During the blend the preview is pinned (min and preferred both equal the blended height,
        // with no flex). The description's minimum drops to 0, so SolveVerticalStack can squeeze
        // the description below its 224 floor to make room. The EmployeeFile scroll keeps its
        // target spec.
        return new InspectorPreviewLayoutPlan(
            new LayoutBoxSpec(previewHeight, previewHeight, 0f),
            new LayoutBoxSpec(0f, _plan.DescScroll.PreferredHeight, _plan.DescScroll.FlexibleHeight),
            _plan.EmployeeFileScroll);
    }
}

/// <summary>
/// Texture size in pixels, plus the clamped rect aspect for the camera. Width and Height are
/// quantized, so they may not match that aspect exactly: for example 672 by 624 against 446/414 ≈
/// 1.077.
/// </summary>
internal readonly struct PreviewRenderTargetSpec
{
    internal readonly int Width;
    internal readonly int Height;
    internal readonly float CameraAspect;

    internal PreviewRenderTargetSpec(int width, int height, float cameraAspect)
    {
        Width = width;
        Height = height;
        CameraAspect = cameraAspect;
    }
}

/// <summary>
/// Axis-aligned box in the preview's local space, stored as center and size. IsValidBounds rejects
/// it if any value is non-finite, if the Y size is at or below 0.001, or if X and Z are both at or
/// below 0.0001.
/// </summary>
internal readonly struct PreviewLocalBounds
{
    internal readonly float CenterX;
    internal readonly float CenterY;
    internal readonly float CenterZ;
    internal readonly float SizeX;
    internal readonly float SizeY;
    internal readonly float SizeZ;

    internal PreviewLocalBounds(
        float centerX,
        float centerY,
        float centerZ,
        float sizeX,
        float sizeY,
        float sizeZ)
    {
        CenterX = centerX;
        CenterY = centerY;
        CenterZ = centerZ;
        SizeX = sizeX;
        SizeY = sizeY;
        SizeZ = sizeZ;
    }

    internal float MinX => CenterX - (SizeX * 0.5f);
    internal float MaxX => CenterX + (SizeX * 0.5f);
    internal float MinY => CenterY - (SizeY * 0.5f);
    internal float MaxY => CenterY + (SizeY * 0.5f);
    internal float MinZ => CenterZ - (SizeZ * 0.5f);
    internal float MaxZ => CenterZ + (SizeZ * 0.5f);

    /// <summary>
    /// Corner order is not checked, so a max below its min gives a negative size, which
    /// IsValidBounds then rejects if it falls on Y.
    /// </summary>
    internal static PreviewLocalBounds FromMinMax(
        float minX,
        float minY,
        float minZ,
        float maxX,
        float maxY,
        float maxZ)
    {
        return new PreviewLocalBounds(
            (minX + maxX) * 0.5f,
            (minY + maxY) * 0.5f,
            (minZ + maxZ) * 0.5f,
            maxX - minX,
            maxY - minY,
            maxZ - minZ);
    }

    /// <summary>
    /// Fallback whenever no valid measured bounds exists: a box 0.78 wide, 2.4 tall and 0.44 deep
    /// standing on y = 0, with the same numbers as the Default* constants.
    /// </summary>
    internal static PreviewLocalBounds Default => new(0f, 1.2f, 0f, 0.78f, 2.4f, 0.44f);
}

// The computed camera frame. It is pure data.
internal readonly struct PreviewCameraFrame
{
    internal readonly float FieldOfView;
    internal readonly float Aspect;
    internal readonly float Distance;
    internal readonly float NearClip;
    internal readonly float FarClip;
    internal readonly float TargetX;
    internal readonly float TargetY;
    internal readonly float TargetZ;
    internal readonly float CameraX;
    internal readonly float CameraY;
    internal readonly float CameraZ;
    internal readonly float SpotlightX;
    internal readonly float SpotlightY;
    internal readonly float SpotlightZ;
    /// <summary>
    /// Share of the view height the figure covers at the target's depth, and share of the view
    /// width its bounding radius covers at its nearest point. With the default box and aspect 1,
    /// these come to about 0.75 and 0.30.
    /// </summary>
    internal readonly float CenterPlaneHeightFill;
    internal readonly float FrontHorizontalFill;

    internal PreviewCameraFrame(
        float fieldOfView,
        float aspect,
        float distance,
        float nearClip,
        float farClip,
        float targetX,
        float targetY,
        float targetZ,
        float cameraX,
        float cameraY,
        float cameraZ,
        float spotlightX,
        float spotlightY,
        float spotlightZ,
        float centerPlaneHeightFill,
        float frontHorizontalFill)
    {
        FieldOfView = fieldOfView;
        Aspect = aspect;
        Distance = distance;
        NearClip = nearClip;
        FarClip = farClip;
        TargetX = targetX;
        TargetY = targetY;
        TargetZ = targetZ;
        CameraX = cameraX;
        CameraY = cameraY;
        CameraZ = cameraZ;
        SpotlightX = spotlightX;
        SpotlightY = spotlightY;
        SpotlightZ = spotlightZ;
        CenterPlaneHeightFill = centerPlaneHeightFill;
        FrontHorizontalFill = frontHorizontalFill;
    }
}

internal static class PlayerPreviewFraming
{
    internal const float DetailViewHeight = 676f;
    internal const int InspectorPad = 14;
    internal const float InspectorSpacing = 10f;
    /// <summary>
    /// Length of the preview height blend. It sets both the t fraction in ResizeHeight and the
    /// cutoff in At.
    /// </summary>
    internal const float ResizeSeconds = 0.2f;

    // Inspector sizing contract for the preview, description and
    // EmployeeFile scroll regions.
    internal const float PreviewMinHeight = 220f;
    internal const float PreviewPreferredHeight = 256f;
    internal const float PreviewFlexibleHeight = 1f;

    internal const float UpgradeDescMinHeight = 224f;
    internal const float UpgradeDescPreferredHeight = 260f;
    internal const float UpgradeDescFlexibleHeight = 1f;

    /// <summary>
    /// Used when the content height is unknown or not positive, and in every mode other than
    /// EmployeeFile.
    /// </summary>
    internal const float EmployeeFileScrollFallbackHeight = 120f;
    internal const float EmployeeFileScrollMaxHeight = 264f;

    // The design viewport stands in for the preview rect whenever no usable
    // rect is reported, and the aspect clamp below bounds the extremes.
    internal const float DefaultViewportWidth = 446f;
    internal const float DefaultViewportHeight = 414f;

    // Resolution contract: compose the target from the panel rect and UI
    // pixel scale times the supersample, floor the short edge at 480 px on
    // small panels, quantize to 16 px, hold a ceiling of 1536 on the long
    // edge, and carry the rect's aspect through to the camera.
    internal const float SupersampleFactor = 1.5f;
    internal const int MinDimensionPx = 256;
    internal const int MinShortEdgePx = 480;
    internal const int MaxLongEdgePx = 1536;
    internal const int QuantizeStepPx = 16;
    /// <summary>
    /// ShouldRecreateRenderTexture recreates on any of three changes: 32 px or more on either side,
    /// 6% or more of either side, or an aspect shift of 0.04 or more.
    /// </summary>
    internal const int RecreateDimensionThresholdPx = 32;
    internal const float RecreateRelativeThreshold = 0.06f;
    internal const float RecreateAspectThreshold = 0.04f;
    internal const float MinAspect = 0.25f;
    internal const float MaxAspect = 4f;

    // Placement contract: verticalFill is a projected vertical coverage
    // fraction, the default headroom is a fraction of measured height, and
    // the bounding radius is capped at MaxHorizontalFill of the projected
    // width. A bounds axis beyond MaxValidRendererSpan is a corrupt extent
    // and is excluded while a coherent bounds remains.
    internal const float PortraitFovDegrees = 30f;
    internal const float TargetVerticalFill = 0.825f;
    internal const float MaxVerticalFrontFill = 0.9f;
    internal const float HeadroomFraction = 0.05f;
    internal const float MaxHorizontalFill = 0.86f;
    internal const float MinCharacterHeight = 0.35f;
    internal const float MinCharacterHorizontalAxis = 0.1f;
    /// <summary>
    /// Any axis, height included, above 6.5 marks a bounds as corrupt for TryCombineRendererBounds.
    /// </summary>
    internal const float MaxValidRendererSpan = 6.5f;

    internal const float SpotlightDistance = 3f;
    internal const float MaxFrontFillCeiling = 0.995f;

    // Side bounds for the suit card picture.
    internal const float SuitCardVerticalFill = 0.95f;
    internal const float SuitCardDefaultIconHeight = 138f;
    internal const int SuitCardMinSidePx = 64;
    internal const int SuitCardMaxSidePx = 384;

    internal const float DefaultHeight = 2.4f;
    internal const float DefaultWidth = 0.78f;
    internal const float DefaultDepth = 0.44f;
    internal const float DefaultCenterY = 1.2f;

    /// <summary>
    /// Smoothstep ease from start to target: t is elapsed over 0.2 s, clamped to 0..1 and shaped by
    /// 3t²−2t³, so speed is zero at both ends. Elapsed 0.1 gives t = 0.5 and the halfway height.
    /// reduceMotion jumps straight to the target.
    /// </summary>
    internal static float ResizeHeight(float start, float target, float elapsed, bool reduceMotion)
    {
        float t = reduceMotion ? 1f : Clamp(elapsed / ResizeSeconds, 0f, 1f);
        float smooth = t * t * (3f - (2f * t));
        return start + ((target - start) * smooth);
    }

    // Returns the 0..1 fraction of the action footprint that is revealed.
    internal static float ActionReveal(float previewHeight, float room, float actionHeight)
    {
        // A non-positive action height counts as fully revealed. Example: preview 300, room 250
        // and action 100 give (250+100−300)/100 = 0.5. The result reaches 0 once the preview takes
        // all of room plus action.
        if (actionHeight <= 0f) return 1f;
        return Clamp((room + actionHeight - previewHeight) / actionHeight, 0f, 1f);
    }

    /// <summary>
    /// The preview spec is the same in every mode; only the description's flex and the EmployeeFile
    /// scroll differ. EmployeeFile mode sizes the scroll to its content and holds the description
    /// at preferred, UpgradeSplit lets the description take the surplus, and any other mode fixes
    /// both. employeeFileContentHeight affects only EmployeeFile mode.
    /// </summary>
    internal static InspectorPreviewLayoutPlan PlanLayout(
        InspectorLayoutMode mode,
        float employeeFileContentHeight = 0f)
    {
        var preview = new LayoutBoxSpec(
            PreviewMinHeight,
            PreviewPreferredHeight,
            PreviewFlexibleHeight);
        float employeeFileScrollHeight = SolveEmployeeFileScrollHeight(employeeFileContentHeight);

        return mode switch
        {
            InspectorLayoutMode.EmployeeFile => new InspectorPreviewLayoutPlan(
                preview,
                new LayoutBoxSpec(
                    UpgradeDescMinHeight,
                    UpgradeDescPreferredHeight,
                    0f),
                new LayoutBoxSpec(
                    employeeFileScrollHeight,
                    employeeFileScrollHeight,
                    0f)),
            InspectorLayoutMode.UpgradeSplit => new InspectorPreviewLayoutPlan(
                preview,
                new LayoutBoxSpec(
                    UpgradeDescMinHeight,
                    UpgradeDescPreferredHeight,
                    UpgradeDescFlexibleHeight),
                new LayoutBoxSpec(
                    EmployeeFileScrollFallbackHeight,
                    EmployeeFileScrollFallbackHeight,
                    0f)),
            _ => new InspectorPreviewLayoutPlan(
                preview,
                new LayoutBoxSpec(
                    UpgradeDescMinHeight,
                    UpgradeDescPreferredHeight,
                    0f),
                new LayoutBoxSpec(
                    EmployeeFileScrollFallbackHeight,
                    EmployeeFileScrollFallbackHeight,
                    0f)),
        };
    }

    /// <summary>
    /// Rounds content up to a whole unit and caps it at 264, so 150.2 gives 151 and 400 gives 264.
    /// NaN, infinities, zero and negative values give the 120 fallback.
    /// </summary>
    internal static float SolveEmployeeFileScrollHeight(float contentHeight)
    {
        if (!float.IsFinite(contentHeight) || contentHeight <= 0f)
            return EmployeeFileScrollFallbackHeight;

        return Math.Min(
            (float)Math.Ceiling(contentHeight),
            EmployeeFileScrollMaxHeight);
    }

    /// <summary>
    /// Two phases: every child first moves from min toward preferred by one shared fraction, then
    /// any height beyond the preferred total goes out by flex weight. Null or empty input gives an
    /// empty array, and heights come back in input order.
    /// </summary>
    internal static float[] SolveVerticalStack(
        float containerHeight,
        int verticalPadding,
        float spacing,
        IReadOnlyList<LayoutBoxSpec> activeChildren)
    {
        if (activeChildren == null || activeChildren.Count == 0)
            return Array.Empty<float>();

        int count = activeChildren.Count;
        float[] heights = new float[count];
        // Padding is added once and spacing once per gap, into both the minimum and the preferred
        // totals.
        float minimum = verticalPadding + (spacing * Math.Max(0, count - 1));
        float preferred = minimum;
        float flexible = 0f;
        for (int index = 0; index < count; index++)
        {
            LayoutBoxSpec child = activeChildren[index];
            float min = Math.Max(0f, child.MinHeight);
            // Both loops normalize the same way: negative min and flex become 0, and preferred is
            // raised to at least min, so the totals and per-child heights agree.
            float pref = Math.Max(min, child.PreferredHeight);
            float flex = Math.Max(0f, child.FlexibleHeight);
            minimum += min;
            preferred += pref;
            flexible += flex;
        }

        float preferredFill = 0f;
        // If every child's min equals its preferred, the fraction stays 0. Example: padding 28,
        // spacing 10 and children 220/256/1 and 224/260/1 give totals 482 and 554, so a container
        // of 518 gives fraction 0.5 and heights 238 and 242.
        if (minimum != preferred)
            preferredFill = Clamp((containerHeight - minimum) / (preferred - minimum), 0f, 1f);

        float extraHeight = 0f;
        // Surplus exists only above the preferred total: a container of 600 leaves 46 over 2 flex
        // units, 23 each, giving 279 and 283. A container below the minimum total still gets min
        // heights, which then exceed it.
        if (containerHeight > preferred && flexible > 0f)
            extraHeight = (containerHeight - preferred) / flexible;

        for (int index = 0; index < count; index++)
        {
            LayoutBoxSpec child = activeChildren[index];
            float min = Math.Max(0f, child.MinHeight);
            float pref = Math.Max(min, child.PreferredHeight);
            float flex = Math.Max(0f, child.FlexibleHeight);
            float height = min + ((pref - min) * preferredFill);
            height += flex * extraHeight;
            heights[index] = height;
        }

        return heights;
    }

    /// <summary>
    /// Width comes from the quantized height times the clamped aspect rather than from
    /// desiredWidth, so both sides follow one rounding.
    /// </summary>
    internal static PreviewRenderTargetSpec SolveRenderTarget(
        float rectWidth,
        float rectHeight,
        float pixelScale)
    {
        // A non-finite rect side, or one of 1 or less, falls back to the 446 by 414 design
        // viewport.
        if (!float.IsFinite(rectWidth)
            || !float.IsFinite(rectHeight)
            || rectWidth <= 1f
            || rectHeight <= 1f)
        {
            rectWidth = DefaultViewportWidth;
            rectHeight = DefaultViewportHeight;
        }

        // A pixel scale that is not finite or is at or below 0.05 becomes 1.
        if (!float.IsFinite(pixelScale) || pixelScale <= HeadroomFraction)
            pixelScale = 1f;

        // With the aspect held within 0.25..4, an extreme rect yields at most a 4:1 texture.
        float aspect = Clamp(rectWidth / rectHeight, MinAspect, MaxAspect);

        // UI pixels times the supersample.
        float desiredWidth = rectWidth * pixelScale * SupersampleFactor;
        // Example: the 446 by 414 viewport at scale 1 wants 669 by 621.
        float desiredHeight = rectHeight * pixelScale * SupersampleFactor;

        // Small panels floor the short edge, preserving aspect.
        float shortEdge = Math.Min(desiredWidth, desiredHeight);
        // A 200 by 100 rect at scale 1 wants 300 by 150; the short edge 150 is scaled by 3.2,
        // giving 960 by 480.
        if (shortEdge < MinShortEdgePx && shortEdge > 0f)
        {
            float floorScale = MinShortEdgePx / shortEdge;
            desiredWidth *= floorScale;
            desiredHeight *= floorScale;
        }

        // Hold the portable ceiling on the long edge, preserving aspect.
        float longEdge = Math.Max(desiredWidth, desiredHeight);
        // A 2000 by 1000 rect wants 3000 by 1500 and is scaled by 0.512 to 1536 by 768. This runs
        // after the floor, so the ceiling wins when both apply.
        if (longEdge > MaxLongEdgePx && longEdge > 0f)
        {
            float ceilingScale = MaxLongEdgePx / longEdge;
            desiredWidth *= ceilingScale;
            desiredHeight *= ceilingScale;
        }

        // Height 621 rounds to 624 (39 steps of 16), and width 624 × 1.077 ≈ 672.2 rounds to 672.
        // Each side is then held within 256..1536.
        int height = ClampInt(Quantize(desiredHeight, QuantizeStepPx), MinDimensionPx, MaxLongEdgePx);
        int width = ClampInt(Quantize(height * aspect, QuantizeStepPx), MinDimensionPx, MaxLongEdgePx);
        return new PreviewRenderTargetSpec(width, height, aspect);
    }

    // The suit card picture side: the icon height times the UI pixel scale
    // times the supersample factor, quantized to 16 px and clamped to
    // [SuitCardMinSidePx, SuitCardMaxSidePx].
    internal static int SuitCardPictureSide(float iconRectHeight, float pixelScale)
    {
        if (!float.IsFinite(iconRectHeight) || iconRectHeight <= 1f)
            iconRectHeight = SuitCardDefaultIconHeight;
        if (!float.IsFinite(pixelScale) || pixelScale <= HeadroomFraction)
            pixelScale = 1f;

        // Example: the default 138 at scale 1 gives 207, which rounds to 208 (13 steps of 16).
        float side = iconRectHeight * pixelScale * SupersampleFactor;
        return ClampInt(Quantize(side, QuantizeStepPx), SuitCardMinSidePx, SuitCardMaxSidePx);
    }

    /// <summary>
    /// Premultiplies the color by alpha in linear space and returns it in sRGB with alpha 0. A
    /// hidden part or a zero, negative or NaN alpha gives fully transparent black.
    /// </summary>
    internal static (float R, float G, float B, float A) BackdropClearColor(
        bool partShown,
        float r,
        float g,
        float b,
        float alpha)
    {
        if (!partShown || !(alpha > 0f))
            return (0f, 0f, 0f, 0f);

        // Alpha above 1 is capped. Example: white at alpha 0.5 becomes linear 0.5, about 0.735 per
        // channel in sRGB, brighter than a plain 0.5 multiply.
        float composite = Math.Min(alpha, 1f);
        return (
            LinearToSrgb(composite * SrgbToLinear(r)),
            LinearToSrgb(composite * SrgbToLinear(g)),
            LinearToSrgb(composite * SrgbToLinear(b)),
            0f);
    }

    /// <summary>
    /// Standard sRGB transfer curve: a linear segment below the knee and a 2.4 power above it;
    /// LinearToSrgb is its inverse.
    /// </summary>
    private static float SrgbToLinear(float c)
    {
        return c <= 0.04045f
            ? c / 12.92f
            : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4);
    }

    private static float LinearToSrgb(float c)
    {
        return c <= 0.0031308f
            ? c * 12.92f
            : (1.055f * (float)Math.Pow(c, 1.0 / 2.4)) - 0.055f;
    }

    /// <summary>
    /// A non-positive current side always forces recreation, even while resizing. Otherwise,
    /// resizing keeps the texture, an invalid desired size never recreates, and identical sizes are
    /// kept.
    /// </summary>
    internal static bool ShouldRecreateRenderTexture(
        int currentWidth,
        int currentHeight,
        PreviewRenderTargetSpec desired,
        bool resizing = false)
    {
        if (currentWidth <= 0 || currentHeight <= 0)
            return true;

        // While resizing, the current texture is kept.
        if (resizing)
            return false;

        if (desired.Width <= 0 || desired.Height <= 0)
            return false;

        int dx = Math.Abs(desired.Width - currentWidth);
        int dy = Math.Abs(desired.Height - currentHeight);
        if (dx == 0 && dy == 0)
            return false;

        // An aspect shift beyond the threshold recreates; otherwise only a
        // large enough dimension change does.
        float currentAspect = (float)currentWidth / currentHeight;
        // Example: going from 672 by 624 to 688 by 624 shifts the aspect by about 0.026 and the
        // width by 16 px (2.4%), so the texture is kept. 704 by 624 shifts the aspect by about
        // 0.051, so it is recreated.
        float aspectDelta = Math.Abs(
            ((float)desired.Width / desired.Height) - currentAspect);
        if (aspectDelta >= RecreateAspectThreshold)
            return true;

        return dx >= RecreateDimensionThresholdPx
            || dy >= RecreateDimensionThresholdPx
            || ((float)dx / currentWidth) >= RecreateRelativeThreshold
            || ((float)dy / currentHeight) >= RecreateRelativeThreshold;
    }

    // Unions the valid renderer bounds. A bounds whose widest axis exceeds
    // MaxValidRendererSpan is excluded while at least one coherent bounds
    // remains. Returns false when no row is a valid bounds, so the fixed
    // preview constants remain the fallback.
    internal static bool TryCombineRendererBounds(
        IReadOnlyList<PreviewLocalBounds> rendererBounds,
        out PreviewLocalBounds combined)
    {
        combined = PreviewLocalBounds.Default;
        if (rendererBounds == null || rendererBounds.Count == 0)
            return false;

        // The first pass only asks whether any valid bounds stays within 6.5 on every axis. Only
        // then does the second pass drop oversized ones, so a set made only of oversized bounds is
        // still unioned whole.
        bool haveCoherent = false;
        for (int index = 0; index < rendererBounds.Count; index++)
        {
            PreviewLocalBounds bounds = rendererBounds[index];
            if (IsValidBounds(bounds) && MaxAxis(bounds) <= MaxValidRendererSpan)
            {
                haveCoherent = true;
                break;
            }
        }

        bool any = false;
        float minimumX = 0f;
        float minimumY = 0f;
        float minimumZ = 0f;
        float maximumX = 0f;
        float maximumY = 0f;
        float maximumZ = 0f;
        for (int index = 0; index < rendererBounds.Count; index++)
        {
            PreviewLocalBounds bounds = rendererBounds[index];
            if (!IsValidBounds(bounds))
                continue;
            if (haveCoherent && MaxAxis(bounds) > MaxValidRendererSpan)
                continue;

            // The union starts from the first kept bounds, not from zeros, so a figure away from
            // the origin is not stretched back to it.
            if (!any)
            {
                minimumX = bounds.MinX;
                minimumY = bounds.MinY;
                minimumZ = bounds.MinZ;
                maximumX = bounds.MaxX;
                maximumY = bounds.MaxY;
                maximumZ = bounds.MaxZ;
                any = true;
            }
            else
            {
                minimumX = Math.Min(minimumX, bounds.MinX);
                minimumY = Math.Min(minimumY, bounds.MinY);
                minimumZ = Math.Min(minimumZ, bounds.MinZ);
                maximumX = Math.Max(maximumX, bounds.MaxX);
                maximumY = Math.Max(maximumY, bounds.MaxY);
                maximumZ = Math.Max(maximumZ, bounds.MaxZ);
            }
        }

        if (!any)
            return false;

        combined = PreviewLocalBounds.FromMinMax(
            minimumX,
            minimumY,
            minimumZ,
            maximumX,
            maximumY,
            maximumZ);
        return true;
    }

    // Unions two bounds axis by axis, so the envelope is never smaller than
    // either side. An invalid side falls back to the other, or to the
    // default when neither is valid.
    internal static PreviewLocalBounds EnvelopeBounds(
        PreviewLocalBounds primary,
        PreviewLocalBounds secondary)
    {
        bool primaryValid = IsValidBounds(primary);
        bool secondaryValid = IsValidBounds(secondary);
        if (!primaryValid)
            return secondaryValid ? secondary : PreviewLocalBounds.Default;
        if (!secondaryValid)
            return primary;

        return PreviewLocalBounds.FromMinMax(
            Math.Min(primary.MinX, secondary.MinX),
            Math.Min(primary.MinY, secondary.MinY),
            Math.Min(primary.MinZ, secondary.MinZ),
            Math.Max(primary.MaxX, secondary.MaxX),
            Math.Max(primary.MaxY, secondary.MaxY),
            Math.Max(primary.MaxZ, secondary.MaxZ));
    }

    // Distance is the largest of three fits: the vertical fill, the front
    // fill beyond the nearest half-axis, and the horizontal fill of the
    // bounding radius. verticalFill defaults to TargetVerticalFill;
    // headroomFraction adds air over the measured height as a fraction of it.
    internal static PreviewCameraFrame SolveCameraFrame(
        PreviewLocalBounds bounds,
        float aspect,
        float yawDegrees = 180f,
        float verticalFill = TargetVerticalFill,
        float headroomFraction = HeadroomFraction)
    {
        // Invalid bounds take the default box. Each axis then has a floor (0.35 tall, 0.1 wide and
        // deep), so a flat or tiny renderer still gives a finite distance.
        if (!IsValidBounds(bounds))
            bounds = PreviewLocalBounds.Default;

        float width = Math.Max(bounds.SizeX, MinCharacterHorizontalAxis);
        float height = Math.Max(bounds.SizeY, MinCharacterHeight);
        float depth = Math.Max(bounds.SizeZ, MinCharacterHorizontalAxis);
        // A non-finite aspect, or one at or below 0.05, becomes 1 before the 0.25..4 clamp.
        float safeAspect = Clamp(
            float.IsFinite(aspect) && aspect > HeadroomFraction ? aspect : 1f,
            MinAspect,
            MaxAspect);

        // Tangent of half the 30° field of view, about 0.268; horizontalTangent is that value
        // times the aspect.
        float tangent = (float)Math.Tan(PortraitFovDegrees * Math.PI / 360d);
        float horizontalTangent = safeAspect * tangent;
        float halfHeight = height * 0.5f;
        float headroom = height * Math.Max(0f, headroomFraction);
        // The vertical half-extent the view must cover: half the height plus headroom, so 1.2 +
        // 0.12 = 1.32 for the default box.
        float targetY = halfHeight + headroom;

        float halfX = width * 0.5f;
        float halfZ = depth * 0.5f;
        float centerRadius = (float)Math.Sqrt(halfX * halfX + halfZ * halfZ);

        float smallestMeasuredDimension = Math.Min(halfX, halfZ);

        // Callers that request above TargetVerticalFill also extend the
        // front-fill ceiling by the same delta (capped by the absolute
        // MaxFrontFillCeiling). Default calls change nothing.
        float resolvedFill = float.IsFinite(verticalFill) && verticalFill > HeadroomFraction
            ? Math.Min(verticalFill, MaxFrontFillCeiling)
            : TargetVerticalFill;
        // Example: verticalFill 0.9 is 0.075 above the default, so the front-fill limit rises from
        // 0.9 to 0.975. Any request above 0.995 is held at 0.995.
        float maxFrontFill = Math.Min(
            MaxFrontFillCeiling,
            MaxVerticalFrontFill + (resolvedFill - TargetVerticalFill));

        // Default box at aspect 1: the vertical fit is 1.32 / (0.825 × 0.268) ≈ 5.97, the front
        // fit 0.22 + 1.32 / (0.9 × 0.268) ≈ 5.69, and the side fit 0.448 + 0.448 / (0.86 × 0.268)
        // ≈ 2.39. So the distance is about 5.97 and the vertical fit decides.
        float distanceFromVertical = targetY / (resolvedFill * tangent);
        float distanceFromFront = smallestMeasuredDimension + (targetY / (maxFrontFill * tangent));
        float distanceFromSide = centerRadius + (centerRadius / (MaxHorizontalFill * horizontalTangent));
        float distance = Math.Max(
            distanceFromVertical,
            Math.Max(
                distanceFromFront,
                distanceFromSide));

        // The bounds center is rotated about Y by the yaw; the default 180 maps (x, z) to (−x,
        // −z). A non-finite yaw falls back to 180.
        float radians = (float.IsFinite(yawDegrees) ? yawDegrees : 180f) * (float)(Math.PI / 180d);
        float sin = (float)Math.Sin(radians);
        float cos = (float)Math.Cos(radians);

        float centerOffsetX = (bounds.CenterX * cos) + (bounds.CenterZ * sin);
        float centerY = bounds.CenterY + headroom;
        float centerOffsetZ = -bounds.CenterX * sin + bounds.CenterZ * cos;

        // The near clip sits 2.5 radii in front of the target, held within 0.05..0.5, so the
        // default box gets 0.5. The far clip is never below 20.
        float nearClip = Clamp(distance - (centerRadius * 2.5f), HeadroomFraction, 0.5f);
        float farClip = Math.Max(
            20f,
            distance + centerRadius * 4f + 4f);

        // Distance from the camera to the nearest edge of the bounding radius, never below the
        // near clip.
        float depthForWidth = Math.Max(nearClip, distance - centerRadius);
        float centerPlaneHeightFill = height / (2f * distance * tangent);
        float frontHorizontalFill = centerRadius / (depthForWidth * horizontalTangent);

        // Camera, target and spotlight share X and Y and differ only in Z: the camera sits
        // distance units, and the spotlight 3 units, toward negative Z from the target.
        return new PreviewCameraFrame(
            PortraitFovDegrees,
            safeAspect,
            distance,
            nearClip,
            farClip,
            centerOffsetX,
            centerY,
            centerOffsetZ,
            centerOffsetX,
            centerY,
            centerOffsetZ - distance,
            centerOffsetX,
            centerY,
            centerOffsetZ - SpotlightDistance,
            centerPlaneHeightFill,
            frontHorizontalFill);
    }

    private static bool IsValidBounds(PreviewLocalBounds b)
    {
        // Y must be clearly positive while one horizontal axis may be flat, so a zero-depth plane
        // still counts.
        return float.IsFinite(b.CenterX)
            && float.IsFinite(b.CenterY)
            && float.IsFinite(b.CenterZ)
            && float.IsFinite(b.SizeX)
            && float.IsFinite(b.SizeY)
            && float.IsFinite(b.SizeZ)
            && b.SizeY > 0.001f
            && (b.SizeX > 0.0001f || b.SizeZ > 0.0001f);
    }

    // The widest measured axis.
    private static float MaxAxis(PreviewLocalBounds b)
    {
        return Math.Max(b.SizeY, Math.Max(b.SizeX, b.SizeZ));
    }

    private static int Quantize(float value, int step)
    {
        if (step <= 1)
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        // Rounds to the nearest multiple of step, with halves going away from zero: with step 16,
        // 8 gives 16 and 7.9 gives 0. A step of 1 or less does plain rounding.
        return (int)Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
    }

    private static float Clamp(float value, float min, float max)
    {
        return value < min ? min : (value > max ? max : value);
    }

    private static int ClampInt(int value, int min, int max)
    {
        return value < min ? min : (value > max ? max : value);
    }
}
