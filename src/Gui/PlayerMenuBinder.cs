/*
 * Creates the player menu from bundled prefabs and prepares each instance the same way. Every
 * prepared instance has its plain ScrollRects replaced with MenuScrollRects that copy their
 * settings, gets the terminal font on all of its texts, and, when an address is given, goes
 * through PlayerMenuTint. The shell also gets its own top-level overlay canvas. The same class
 * drives the menu animators by cached trigger and bool hashes, and each driver does nothing unless
 * CanDrive passes. Static scratch lists are shared between calls and cleared after each use.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelvoDex.UITheme;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;

namespace MelvoDex.Gui;

//  Instantiates the bundled prefabs and applies the ONE terminal font: every TMP_Text is rebound to the
//  terminal font and its material.
internal static class PlayerMenuBinder
{
    //  Kept stable for log readers: this instance is the shell, whichever prefab built it.
    internal const string ShellName = "ZENRIRIXMenu";
    //  Animator trigger names are shared by all animators.
    private static readonly int OpenHash = Animator.StringToHash( "Open" );
    /// <summary>
    /// Hashes are computed once, so firing a trigger never hashes a string again.
    /// </summary>
    private static readonly int CloseHash = Animator.StringToHash( "Close" );
    private static readonly int SectionSwitchHash = Animator.StringToHash( "SectionSwitch" );
    private static readonly int ReduceMotionHash = Animator.StringToHash( "ReduceMotion" );
    private static readonly int FocusHash = Animator.StringToHash( "Focus" );  // shell focus bool
    private static readonly int PurchasedHash = Animator.StringToHash( "Purchased" );  // buy trigger

    /// <summary>
    /// Set after the first missing-font warning and never cleared here, so that warning is logged
    /// at most once per process.
    /// </summary>
    private static bool _warnedNoFont;

    //  Reused scratch buffers so per-instance work does not allocate.
    private static readonly List<TMP_Text> TextBuffer = new();
    /// <summary>
    /// Cleared after each pass so the shared lists hold no references to components between calls.
    /// </summary>
    private static readonly List<ScrollRect> ScrollBuffer = new();

    internal static ShellView InstantiateShell( Transform parent )
    {
        // Passing worldPositionStays as false keeps the prefab's local layout under the new
        // parent; RequirePrefab throws before anything is created if the prefab is not loaded.
        GameObject go = Object.Instantiate( RequirePrefab( "PlayerMenuShell" ), parent, false );
        go.name = ShellName;
        //  Binder-imposed outermost canvas.
        Canvas terminalCanvas = go.AddComponent<Canvas>();
        terminalCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 200 draws this overlay above overlay canvases with lower orders.
        terminalCanvas.sortingOrder = 200;
        terminalCanvas.pixelPerfect = true;
        CanvasScaler scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2( 1920f, 1080f );
        // A match of 1 scales by height alone: at 2560x1440 the scale factor is 1440 / 1080 ≈
        // 1.33, whatever the width.
        scaler.matchWidthOrHeight = 1f;
        scaler.referencePixelsPerUnit = 100f;
        scaler.dynamicPixelsPerUnit = 100f;
        // Without a GraphicRaycaster, controls on this new canvas would get no pointer events.
        go.AddComponent<GraphicRaycaster>();
        // Runs after the canvas is added, with the shell address, so the tint pass applies to the
        // shell as well.
        Prepare( go, "PlayerMenuShell" );
        return new ShellView( go.transform );
    }


    //  Instantiates an asset-loaded prefab under `parent` and hands it to a stateless view constructor.
    internal static T Instantiate<T>( string address, Transform parent, Func<Transform, T> view )
    {
        // The view delegate gets the new instance's transform only after Prepare has finished with
        // it.
        GameObject go = Object.Instantiate( RequirePrefab( address ), parent, false );
        Prepare( go, address );
        return view( go.transform );
    }

    //  Per-instance prep common to every bundle prefab: scroll-region promotion, the terminal font, and
    //  the color pass when an address is given.
    internal static void Prepare( GameObject instance, string address )
    {
        // A null instance is skipped quietly, and a null address skips only the tint pass; the
        // scroll swap always runs before the font pass.
        if ( instance == null )
            return;
        SwapScrollRects( instance );
        ApplyRuntimeFont( instance );
        if ( address != null )
            PlayerMenuTint.Apply( instance.transform, address );
    }

    //  Rebinds every TMP_Text under root (disabled instances included) to the terminal material.
    internal static void ApplyRuntimeFont( GameObject root )
    {
        if ( root == null )
            return;
        TMP_FontAsset font = UI.GetTerminalFont();
        // With no font loaded, every text keeps its current font, and calls after the first return
        // without logging.
        if ( font == null )
        {
            if ( !_warnedNoFont )
            {
                _warnedNoFont = true;
                Plugin.CustomLogger?.LogWarning( "[PlayerMenu] No terminal font is loaded; labels keep the placeholder font." );
            }
            return;
        }
        Material mat = font.material;
        // The true argument includes texts on inactive objects, so panels that are enabled later
        // already have the font.
        root.GetComponentsInChildren( true, TextBuffer );
        for ( int i = 0; i < TextBuffer.Count; i++ )
        {
            TMP_Text text = TextBuffer[ i ];
            text.font = font;
            // A font with no material still has its font set, but each text keeps its current
            // shared material.
            if ( mat != null )
                text.fontSharedMaterial = mat;
        }
        TextBuffer.Clear();
    }

    //  Bool focus driver.
    internal static void SetFocus( Animator animator, bool focused )
    {
        // When CanDrive fails, the bool is not set, and it is not stored for later either.
        if ( CanDrive( animator ) )
            animator.SetBool( FocusHash, focused );
    }

    //  Fired once per successful purchase.
    internal static void FirePurchased( Animator animator )
    {
        // Called on an animator that cannot be driven, the trigger is dropped, not queued.
        if ( CanDrive( animator ) )
            animator.SetTrigger( PurchasedHash );
    }

    internal static void FireOpen( Animator animator )
    {
        if ( !CanDrive( animator ) )
            return;
        animator.ResetTrigger( CloseHash );   //  a reopen mid-close must not fold into a close
        animator.SetTrigger( OpenHash );
    }

    internal static void FireClose( Animator animator )
    {
        if ( !CanDrive( animator ) )
            return;
        animator.ResetTrigger( OpenHash );    //  likewise a close mid-open
        animator.SetTrigger( CloseHash );
    }

    internal static void FireSectionSwitch( Animator animator )
    {
        // The same gating applies: no active animator with a controller, no trigger.
        if ( CanDrive( animator ) )
            animator.SetTrigger( SectionSwitchHash );
    }

    internal static void SetReduceMotion( Animator animator, bool reduce )
    {
        if ( CanDrive( animator ) )
            animator.SetBool( ReduceMotionHash, reduce );
    }

    //  A driver fire is only observable on an active animator with a controller.
    internal static bool CanDrive( Animator animator )
        => animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null;

    //  Missing bundled data fails loud here; there is never a hardcoded runtime fallback.
    private static GameObject RequirePrefab( string address )
    {
        // A null result becomes an exception, so callers never receive a null prefab.
        GameObject prefab = PlayerMenuBundle.Prefab( address );
        if ( prefab == null )
            throw new InvalidOperationException( $"[PlayerMenu] Prefab '{address}' is not loaded; the bundle load steps must succeed first." );
        return prefab;
    }

    //  Per-instance scroll promotion: every plain ScrollRect is replaced by a MenuScrollRect carrying the
    //  same settings.
    private static void SwapScrollRects( GameObject instance )
    {
        instance.GetComponentsInChildren( true, ScrollBuffer );
        for ( int i = 0; i < ScrollBuffer.Count; i++ )
        {
            ScrollRect rect = ScrollBuffer[ i ];
            // The exact-type check skips subclasses, MenuScrollRect included, so preparing the
            // same instance twice swaps nothing the second time.
            if ( rect == null || rect.GetType() != typeof( ScrollRect ) )
                continue;

            // Every setting is read into a local first, because the component is destroyed before
            // the replacement exists.
            GameObject go = rect.gameObject;
            RectTransform content = rect.content;
            RectTransform viewport = rect.viewport;
            bool horizontal = rect.horizontal;
            bool vertical = rect.vertical;
            ScrollRect.MovementType movementType = rect.movementType;
            float elasticity = rect.elasticity;
            bool inertia = rect.inertia;
            float decelerationRate = rect.decelerationRate;
            float scrollSensitivity = rect.scrollSensitivity;
            Scrollbar horizontalScrollbar = rect.horizontalScrollbar;
            Scrollbar verticalScrollbar = rect.verticalScrollbar;
            ScrollRect.ScrollbarVisibility horizontalVisibility = rect.horizontalScrollbarVisibility;
            ScrollRect.ScrollbarVisibility verticalVisibility = rect.verticalScrollbarVisibility;
            float horizontalSpacing = rect.horizontalScrollbarSpacing;
            float verticalSpacing = rect.verticalScrollbarSpacing;
            bool enabled = rect.enabled;

            // DestroyImmediate removes the component now, not at the end of the frame, so the old
            // and new scroll rects are never on the object together.
            Object.DestroyImmediate( rect );

            MenuScrollRect menuScroll = go.AddComponent<MenuScrollRect>();
            menuScroll.horizontal = horizontal;
            menuScroll.vertical = vertical;
            menuScroll.movementType = movementType;
            menuScroll.elasticity = elasticity;
            menuScroll.inertia = inertia;
            menuScroll.decelerationRate = decelerationRate;
            menuScroll.scrollSensitivity = scrollSensitivity;
            menuScroll.viewport = viewport;
            menuScroll.content = content;
            menuScroll.horizontalScrollbar = horizontalScrollbar;
            menuScroll.verticalScrollbar = verticalScrollbar;
            menuScroll.horizontalScrollbarVisibility = horizontalVisibility;
            menuScroll.verticalScrollbarVisibility = verticalVisibility;
            menuScroll.horizontalScrollbarSpacing = horizontalSpacing;
            menuScroll.verticalScrollbarSpacing = verticalSpacing;
            // The enabled state is copied last, after every reference and setting is in place.
            menuScroll.enabled = enabled;
            // Called only after all fields, scrollbars included, are assigned.
            menuScroll.ObserveScrollbar();
        }
        ScrollBuffer.Clear();
    }
}
