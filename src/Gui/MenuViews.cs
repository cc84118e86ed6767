/*
 * Binds sealed view classes to named child nodes of a menu element. Each constructor passes its
 * root Transform, an element name and an optional template path to the PlayerMenuView base, then
 * reads the base's Resolver and stores each part it needs in a readonly field, looked up by a path
 * relative to that root. Resolver.Get<T> fetches a component, Go fetches a GameObject and Node
 * fetches a Transform. Top-level views pass null as the third argument. Row and pip views instead
 * pass a path that equals, string for string, a template node their parent view stores:
 * InspectorView for requirement, rank, level, collection and ammo rows, EmployeeFileView for
 * record sections and performance rows, and ThemePickerView for theme rows. Because every field is
 * readonly and set only in a constructor, binding again means building a new view object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvoDex.Gui
{
    // ---- List surface -------------------------------------------------------

    internal sealed class ListRowView : PlayerMenuView
    {
        internal RectTransform Rect => Root != null ? Root.GetComponent<RectTransform>() : null;
        /// <summary>
        /// The row's own node carries a Button, an Image and an Animator together. Each is resolved
        /// separately from the "." path, which these constructors use for the view's root node.
        /// </summary>
        internal readonly Button RootButton;
        internal readonly Image RootImage;
        internal readonly Animator RootAnimator;
        /// <summary>
        /// RowDepth and the three RowSelected images are resolved by bare child names, so each sits
        /// directly under the row.
        /// </summary>
        internal readonly Image RowDepth;
        internal readonly Image RowSelectedFill;
        internal readonly Image RowSelectedRail;
        internal readonly Image RowSelectedOutline;
        internal readonly TextMeshProUGUI Name;
        internal readonly TextMeshProUGUI Right;
        /// <summary>
        /// ProgressPips is held as the GameObject returned by Go, while its children are bound one
        /// by one as Images into Pips.
        /// </summary>
        internal readonly GameObject ProgressPips;
        internal readonly Image[] Pips;
        /// <summary>
        /// The send button repeats the root pattern one level down: its Button, Image and Animator
        /// all come from the same SendBtn node, and its label and its own focus ring border sit
        /// beneath it.
        /// </summary>
        internal readonly Button SendBtn;
        internal readonly Image SendBtnImage;
        internal readonly Animator SendBtnAnimator;
        internal readonly TextMeshProUGUI SendBtnLabel;
        /// <summary>
        /// There are two focus ring borders: this one under SendBtn, and
        /// KeyboardFocusRingRoundedBorder directly under the row. The SendBtn prefix marks the
        /// nested one.
        /// </summary>
        internal readonly Image SendBtnKeyboardFocusRingRoundedBorder;
        internal readonly Image KeyboardFocusRingRoundedBorder;
        internal readonly Image PurchaseFlash;

        /// <summary>
        /// Passes "ListRow" as the element name and null as the template path, as every top-level
        /// view here does.
        /// </summary>
        internal ListRowView(Transform root) : base(root, "ListRow", null)
        {
            // r is a local alias for the base Resolver, and every lookup below is a path relative
            // to root.
            var r = Resolver;
            RootButton = r.Get<Button>(".");
            RootImage = r.Get<Image>(".");
            RootAnimator = r.Get<Animator>(".");
            RowDepth = r.Get<Image>("RowDepth");
            RowSelectedFill = r.Get<Image>("RowSelectedFill");
            RowSelectedRail = r.Get<Image>("RowSelectedRail");
            RowSelectedOutline = r.Get<Image>("RowSelectedOutline");
            Name = r.Get<TextMeshProUGUI>("Name");
            Right = r.Get<TextMeshProUGUI>("Right");
            ProgressPips = r.Go("ProgressPips");
            // Eight fixed lookups, Pip_0 through Pip_7, in index order, so Pips[3] is the child
            // Pip_3. A ninth pip in the hierarchy would not be bound, and code indexing Pips must
            // stay within 0 to 7.
            Pips = new[] { r.Get<Image>("ProgressPips/Pip_0"), r.Get<Image>("ProgressPips/Pip_1"), r.Get<Image>("ProgressPips/Pip_2"), r.Get<Image>("ProgressPips/Pip_3"), r.Get<Image>("ProgressPips/Pip_4"), r.Get<Image>("ProgressPips/Pip_5"), r.Get<Image>("ProgressPips/Pip_6"), r.Get<Image>("ProgressPips/Pip_7") };
            SendBtn = r.Get<Button>("SendBtn");
            SendBtnImage = r.Get<Image>("SendBtn");
            SendBtnAnimator = r.Get<Animator>("SendBtn");
            SendBtnLabel = r.Get<TextMeshProUGUI>("SendBtn/Label");
            SendBtnKeyboardFocusRingRoundedBorder = r.Get<Image>("SendBtn/KeyboardFocusRing/RoundedBorder");
            KeyboardFocusRingRoundedBorder = r.Get<Image>("KeyboardFocusRing/RoundedBorder");
            PurchaseFlash = r.Get<Image>("PurchaseFlash");
        }
    }

    /// <summary>
    /// Binds a tier group header: a clickable root with Button, Image and Animator on one node,
    /// accent and depth images, label and count text, and a focus ring border.
    /// </summary>
    internal sealed class GroupHeaderView : PlayerMenuView
    {
        internal RectTransform Rect => Root != null ? Root.GetComponent<RectTransform>() : null;
        internal readonly Button RootButton;
        internal readonly Image RootImage;
        internal readonly Animator RootAnimator;
        internal readonly Image TierAccent;
        internal readonly Image TierDepth;
        internal readonly TextMeshProUGUI TierLabel;
        internal readonly TextMeshProUGUI TierCount;
        /// <summary>
        /// The field is named plainly RoundedBorder but is resolved from
        /// KeyboardFocusRing/RoundedBorder, the same relative path ListRowView stores as
        /// KeyboardFocusRingRoundedBorder.
        /// </summary>
        internal readonly Image RoundedBorder;

        internal GroupHeaderView(Transform root) : base(root, "GroupHeader", null)
        {
            var r = Resolver;
            RootButton = r.Get<Button>(".");
            RootImage = r.Get<Image>(".");
            RootAnimator = r.Get<Animator>(".");
            TierAccent = r.Get<Image>("TierAccent");
            TierDepth = r.Get<Image>("TierDepth");
            TierLabel = r.Get<TextMeshProUGUI>("TierLabel");
            TierCount = r.Get<TextMeshProUGUI>("TierCount");
            RoundedBorder = r.Get<Image>("KeyboardFocusRing/RoundedBorder");
        }
    }

    /// <summary>
    /// Binds a cosmetic card with the same clickable root as the list rows. It adds a frame, an
    /// icon pane holding both an icon and a NoIcon text, name and status text, a focus ring border
    /// and a purchase flash image.
    /// </summary>
    internal sealed class CosmeticCardView : PlayerMenuView
    {
        internal RectTransform Rect => Root != null ? Root.GetComponent<RectTransform>() : null;
        internal readonly Button RootButton;
        internal readonly Image RootImage;
        internal readonly Animator RootAnimator;
        internal readonly Image BorderFrame;
        internal readonly Image IconPane;
        /// <summary>
        /// This is a RawImage rather than an Image, so the icon is set from a Texture instead of a
        /// Sprite.
        /// </summary>
        internal readonly RawImage Icon;
        /// <summary>
        /// NoIcon and Icon are siblings under IconPane, so both occupy the same pane.
        /// </summary>
        internal readonly TextMeshProUGUI NoIcon;
        internal readonly TextMeshProUGUI Name;
        internal readonly TextMeshProUGUI Status;
        internal readonly Image RoundedBorder;
        internal readonly Image PurchaseFlash;

        internal CosmeticCardView(Transform root) : base(root, "CosmeticCard", null)
        {
            var r = Resolver;
            RootButton = r.Get<Button>(".");
            RootImage = r.Get<Image>(".");
            RootAnimator = r.Get<Animator>(".");
            BorderFrame = r.Get<Image>("BorderFrame");
            IconPane = r.Get<Image>("IconPane");
            Icon = r.Get<RawImage>("IconPane/Icon");
            NoIcon = r.Get<TextMeshProUGUI>("IconPane/NoIcon");
            Name = r.Get<TextMeshProUGUI>("Name");
            Status = r.Get<TextMeshProUGUI>("Status");
            RoundedBorder = r.Get<Image>("KeyboardFocusRing/RoundedBorder");
            PurchaseFlash = r.Get<Image>("PurchaseFlash");
        }
    }

    // ---- Detail surface: inspector -----------------------------------------

    internal sealed class InspectorView : PlayerMenuView
    {
        internal RectTransform Rect => Root != null ? Root.GetComponent<RectTransform>() : null;
        /// <summary>
        /// The inspector binds four regions: the player preview, the name and status header, two
        /// scroll areas (DescScroll and EmployeeFileScroll), and the purchase button with its
        /// notice. It also binds five row templates that its row views match.
        /// </summary>
        internal readonly Image PlayerPreview;
        /// <summary>
        /// PlayerPreview, DescScroll and EmployeeFileScroll each get a LayoutElement from the same
        /// node as their main component. This gives callers the preferred and flexible sizes that a
        /// Unity layout group reads for that node.
        /// </summary>
        internal readonly LayoutElement PlayerPreviewLayout;
        internal readonly Image PreviewSurface;
        internal readonly RawImage PlayerPreviewTexture;
        /// <summary>
        /// The preview texture node holds both a RawImage and an AspectRatioFitter. The fitter is
        /// Unity UI's component that resizes a rect to keep a set aspect ratio.
        /// </summary>
        internal readonly AspectRatioFitter PlayerPreviewTextureFitter;
        /// <summary>
        /// PreviewOffline is a sibling of the preview texture inside PreviewSurface.
        /// </summary>
        internal readonly TextMeshProUGUI PreviewOffline;
        internal readonly Image NameHdr;
        internal readonly Image NameAccent;
        internal readonly TextMeshProUGUI Name;
        internal readonly Image StatusBand;
        internal readonly TextMeshProUGUI MetricLine;
        internal readonly TextMeshProUGUI InspectorMessage;
        /// <summary>
        /// Everything bound from Summary through LevelRows lives under DescScroll/Viewport/Content.
        /// </summary>
        internal readonly ScrollRect DescScroll;
        internal readonly LayoutElement DescScrollLayout;
        internal readonly TextMeshProUGUI Summary;
        /// <summary>
        /// RequiresBlock, RankLine and LevelRows are bound as RectTransforms. They are the
        /// containers whose row templates are fetched at the end of the constructor.
        /// </summary>
        internal readonly RectTransform RequiresBlock;
        internal readonly TextMeshProUGUI AbilityStatus;
        internal readonly TextMeshProUGUI AbilityControls;
        internal readonly TextMeshProUGUI DescriptionFootnote;
        internal readonly RectTransform RankLine;
        internal readonly TextMeshProUGUI RankLabel;
        internal readonly RectTransform LevelRows;
        /// <summary>
        /// Each scroll area binds its vertical scrollbar image and the handle found under
        /// SlidingArea inside that scrollbar.
        /// </summary>
        internal readonly Image DescScrollVScrollbar;
        internal readonly Image DescScrollHandle;
        internal readonly ScrollRect EmployeeFileScroll;
        internal readonly LayoutElement EmployeeFileScrollLayout;
        /// <summary>
        /// The collection and ammunition panels each pair a panel image with a BorderFrame child.
        /// The collection title and total sit one level deeper under CollectionHead, while the
        /// ammunition title sits directly in its panel.
        /// </summary>
        internal readonly Image CollectionPanel;
        internal readonly Image CollectionPanelBorderFrame;
        internal readonly TextMeshProUGUI CollectionTitle;
        internal readonly TextMeshProUGUI CollectionTotal;
        internal readonly Image AmmunitionPanel;
        internal readonly Image AmmunitionPanelBorderFrame;
        internal readonly TextMeshProUGUI AmmunitionTitle;
        internal readonly Image EmployeeFileScrollVScrollbar;
        internal readonly Image EmployeeFileScrollHandle;
        /// <summary>
        /// PurchaseBtn follows the pattern of Button, Image and Animator on one node.
        /// </summary>
        internal readonly Button PurchaseBtn;
        internal readonly Image PurchaseBtnImage;
        internal readonly Animator PurchaseBtnAnimator;
        /// <summary>
        /// There are two borders under the purchase button: PurchaseBtnRoundedBorder directly under
        /// it, and KeyboardFocusRingRoundedBorder under its KeyboardFocusRing child. The second
        /// field's name has no PurchaseBtn prefix, but its path is still inside the button.
        /// </summary>
        internal readonly Image PurchaseBtnRoundedBorder;
        internal readonly TextMeshProUGUI PurchaseBtnLabel;
        internal readonly Image KeyboardFocusRingRoundedBorder;
        internal readonly TextMeshProUGUI PurchaseNotice;
        /// <summary>
        /// Templates are Transforms from Node, not components. Each path ends in an underscore and
        /// equals the template path that one row view passes to its base: LevelRowView,
        /// RankPipView, CollectionRowView, AmmoSummaryRowView and RequiresRowView. Changing one
        /// string without the other breaks that match.
        /// </summary>
        internal readonly Transform LevelRowTemplate;
        internal readonly Transform RankPipTemplate;
        internal readonly Transform CollectionRowTemplate;
        internal readonly Transform AmmoSummaryRowTemplate;
        internal readonly Transform RequiresRowTemplate;

        /// <summary>
        /// "InspectorPanel" is also the element name that the five inspector row views below pass
        /// to their base.
        /// </summary>
        internal InspectorView(Transform root) : base(root, "InspectorPanel", null)
        {
            var r = Resolver;
            PlayerPreview = r.Get<Image>("PlayerPreview");
            PlayerPreviewLayout = r.Get<LayoutElement>("PlayerPreview");
            PreviewSurface = r.Get<Image>("PlayerPreview/PreviewSurface");
            PlayerPreviewTexture = r.Get<RawImage>("PlayerPreview/PreviewSurface/PlayerPreviewTexture");
            PlayerPreviewTextureFitter = r.Get<AspectRatioFitter>("PlayerPreview/PreviewSurface/PlayerPreviewTexture");
            PreviewOffline = r.Get<TextMeshProUGUI>("PlayerPreview/PreviewSurface/PreviewOffline");
            NameHdr = r.Get<Image>("NameHdr");
            NameAccent = r.Get<Image>("NameHdr/NameAccent");
            Name = r.Get<TextMeshProUGUI>("NameHdr/Name");
            StatusBand = r.Get<Image>("StatusBand");
            MetricLine = r.Get<TextMeshProUGUI>("StatusBand/MetricLine");
            InspectorMessage = r.Get<TextMeshProUGUI>("InspectorMessage");
            DescScroll = r.Get<ScrollRect>("DescScroll");
            DescScrollLayout = r.Get<LayoutElement>("DescScroll");
            Summary = r.Get<TextMeshProUGUI>("DescScroll/Viewport/Content/Summary");
            RequiresBlock = r.Get<RectTransform>("DescScroll/Viewport/Content/RequiresBlock");
            AbilityStatus = r.Get<TextMeshProUGUI>("DescScroll/Viewport/Content/AbilityStatus");
            AbilityControls = r.Get<TextMeshProUGUI>("DescScroll/Viewport/Content/AbilityControls");
            DescriptionFootnote = r.Get<TextMeshProUGUI>("DescScroll/Viewport/Content/DescriptionFootnote");
            RankLine = r.Get<RectTransform>("DescScroll/Viewport/Content/RankLine");
            RankLabel = r.Get<TextMeshProUGUI>("DescScroll/Viewport/Content/RankLine/RankLabel");
            LevelRows = r.Get<RectTransform>("DescScroll/Viewport/Content/LevelRows");
            DescScrollVScrollbar = r.Get<Image>("DescScroll/VScrollbar");
            DescScrollHandle = r.Get<Image>("DescScroll/VScrollbar/SlidingArea/Handle");
            EmployeeFileScroll = r.Get<ScrollRect>("EmployeeFileScroll");
            EmployeeFileScrollLayout = r.Get<LayoutElement>("EmployeeFileScroll");
            CollectionPanel = r.Get<Image>("EmployeeFileScroll/Viewport/Content/CollectionPanel");
            CollectionPanelBorderFrame = r.Get<Image>("EmployeeFileScroll/Viewport/Content/CollectionPanel/BorderFrame");
            CollectionTitle = r.Get<TextMeshProUGUI>("EmployeeFileScroll/Viewport/Content/CollectionPanel/CollectionHead/CollectionTitle");
            CollectionTotal = r.Get<TextMeshProUGUI>("EmployeeFileScroll/Viewport/Content/CollectionPanel/CollectionHead/CollectionTotal");
            AmmunitionPanel = r.Get<Image>("EmployeeFileScroll/Viewport/Content/AmmunitionPanel");
            AmmunitionPanelBorderFrame = r.Get<Image>("EmployeeFileScroll/Viewport/Content/AmmunitionPanel/BorderFrame");
            AmmunitionTitle = r.Get<TextMeshProUGUI>("EmployeeFileScroll/Viewport/Content/AmmunitionPanel/AmmunitionTitle");
            EmployeeFileScrollVScrollbar = r.Get<Image>("EmployeeFileScroll/VScrollbar");
            EmployeeFileScrollHandle = r.Get<Image>("EmployeeFileScroll/VScrollbar/SlidingArea/Handle");
            PurchaseBtn = r.Get<Button>("PurchaseBtn");
            PurchaseBtnImage = r.Get<Image>("PurchaseBtn");
            PurchaseBtnAnimator = r.Get<Animator>("PurchaseBtn");
            PurchaseBtnRoundedBorder = r.Get<Image>("PurchaseBtn/RoundedBorder");
            PurchaseBtnLabel = r.Get<TextMeshProUGUI>("PurchaseBtn/Label");
            KeyboardFocusRingRoundedBorder = r.Get<Image>("PurchaseBtn/KeyboardFocusRing/RoundedBorder");
            PurchaseNotice = r.Get<TextMeshProUGUI>("PurchaseNotice");
            LevelRowTemplate = r.Node("DescScroll/Viewport/Content/LevelRows/LevelRow_");
            // Rank pips sit under RankLine/RankPips, a node this view binds only through this
            // template path.
            RankPipTemplate = r.Node("DescScroll/Viewport/Content/RankLine/RankPips/Pip_");
            CollectionRowTemplate = r.Node("EmployeeFileScroll/Viewport/Content/CollectionPanel/CollectionRow_");
            AmmoSummaryRowTemplate = r.Node("EmployeeFileScroll/Viewport/Content/AmmunitionPanel/AmmoSummaryRow_");
            RequiresRowTemplate = r.Node("DescScroll/Viewport/Content/RequiresBlock/RequiresRow_");
        }
    }

    /// <summary>
    /// Binds one requirement row, given the RequiresRow_ template path, as a diamond image and a
    /// name text relative to the row's root.
    /// </summary>
    internal sealed class RequiresRowView : PlayerMenuView
    {
        internal readonly Image Diamond;
        internal readonly TextMeshProUGUI Name;
        /// <summary>
        /// The third argument equals the string InspectorView passes to Node for
        /// RequiresRowTemplate.
        /// </summary>
        internal RequiresRowView(Transform root) : base(root, "InspectorPanel", "DescScroll/Viewport/Content/RequiresBlock/RequiresRow_")
        { var r = Resolver; Diamond = r.Get<Image>("Diamond"); Name = r.Get<TextMeshProUGUI>("Name"); }
    }

    /// <summary>
    /// Binds one rank pip as its root Image alone.
    /// </summary>
    internal sealed class RankPipView : PlayerMenuView
    {
        internal readonly Image RootImage;
        /// <summary>
        /// With a single lookup there is no alias variable, and Resolver is used directly with the
        /// "." root path.
        /// </summary>
        internal RankPipView(Transform root) : base(root, "InspectorPanel", "DescScroll/Viewport/Content/RankLine/RankPips/Pip_")
        { RootImage = Resolver.Get<Image>("."); }
    }

    /// <summary>
    /// Binds one level row: a root image, four texts for effect, value, next and cost, and a tick
    /// image, all direct children of the row.
    /// </summary>
    internal sealed class LevelRowView : PlayerMenuView
    {
        internal readonly Image RootImage;
        internal readonly TextMeshProUGUI LevelEffect;
        internal readonly TextMeshProUGUI LevelValue;
        internal readonly TextMeshProUGUI LevelNext;
        internal readonly TextMeshProUGUI LevelCost;
        internal readonly Image LevelTick;

        /// <summary>
        /// The third argument equals the path InspectorView uses for LevelRowTemplate.
        /// </summary>
        internal LevelRowView(Transform root) : base(root, "InspectorPanel", "DescScroll/Viewport/Content/LevelRows/LevelRow_")
        {
            var r = Resolver;
            RootImage = r.Get<Image>(".");
            LevelEffect = r.Get<TextMeshProUGUI>("LevelEffect");
            LevelValue = r.Get<TextMeshProUGUI>("LevelValue");
            LevelNext = r.Get<TextMeshProUGUI>("LevelNext");
            LevelCost = r.Get<TextMeshProUGUI>("LevelCost");
            LevelTick = r.Get<Image>("LevelTick");
        }
    }

    /// <summary>
    /// Binds one collection row: a label, a count, and a bar whose fill image is nested inside it.
    /// </summary>
    internal sealed class CollectionRowView : PlayerMenuView
    {
        internal readonly TextMeshProUGUI Label;
        internal readonly TextMeshProUGUI Count;
        internal readonly Image CollectionBar;
        internal readonly Image CollectionFill;

        internal CollectionRowView(Transform root) : base(root, "InspectorPanel", "EmployeeFileScroll/Viewport/Content/CollectionPanel/CollectionRow_")
        {
            var r = Resolver;
            Label = r.Get<TextMeshProUGUI>("Label");
            Count = r.Get<TextMeshProUGUI>("Count");
            CollectionBar = r.Get<Image>("CollectionBar");
            // CollectionFill is a child of CollectionBar, so its RectTransform is laid out
            // relative to the bar's rect.
            CollectionFill = r.Get<Image>("CollectionBar/CollectionFill");
        }
    }

    /// <summary>
    /// Binds one ammunition summary row: a bullet image, a label and an amount text.
    /// </summary>
    internal sealed class AmmoSummaryRowView : PlayerMenuView
    {
        internal readonly Image Bullet;
        internal readonly TextMeshProUGUI Label;
        internal readonly TextMeshProUGUI Amount;
        internal AmmoSummaryRowView(Transform root) : base(root, "InspectorPanel", "EmployeeFileScroll/Viewport/Content/AmmunitionPanel/AmmoSummaryRow_")
        {
            var r = Resolver;
            Bullet = r.Get<Image>("Bullet");
            Label = r.Get<TextMeshProUGUI>("Label");
            Amount = r.Get<TextMeshProUGUI>("Amount");
        }
    }

    // ---- Detail surface: employee file -------------------------------------

    internal sealed class EmployeeFileView : PlayerMenuView
    {
        /// <summary>
        /// Binds the employee file: a header with frame, title and round summary, plus a
        /// PerformanceScroll with its Content container, scrollbar image and handle, and two row
        /// templates.
        /// </summary>
        internal readonly Image PerformanceHeader;
        internal readonly Image BorderFrame;
        internal readonly TextMeshProUGUI PerformanceTitle;
        internal readonly TextMeshProUGUI PerformanceRoundSummary;
        internal readonly ScrollRect PerformanceScroll;
        /// <summary>
        /// Content is the parent node of both templates below.
        /// </summary>
        internal readonly RectTransform Content;
        internal readonly Image VScrollbar;
        internal readonly Image Handle;
        /// <summary>
        /// Unlike the inspector's templates, these two share one parent, so record sections and
        /// performance rows are siblings under the same Content node.
        /// </summary>
        internal readonly Transform RecordSectionTemplate;
        internal readonly Transform PerformanceRowTemplate;

        internal EmployeeFileView(Transform root) : base(root, "EmployeeFile", null)
        {
            var r = Resolver;
            PerformanceHeader = r.Get<Image>("PerformanceHeader");
            BorderFrame = r.Get<Image>("PerformanceHeader/BorderFrame");
            PerformanceTitle = r.Get<TextMeshProUGUI>("PerformanceHeader/PerformanceTitle");
            PerformanceRoundSummary = r.Get<TextMeshProUGUI>("PerformanceHeader/PerformanceRoundSummary");
            PerformanceScroll = r.Get<ScrollRect>("PerformanceScroll");
            Content = r.Get<RectTransform>("PerformanceScroll/Viewport/Content");
            VScrollbar = r.Get<Image>("PerformanceScroll/VScrollbar");
            Handle = r.Get<Image>("PerformanceScroll/VScrollbar/SlidingArea/Handle");
            RecordSectionTemplate = r.Node("PerformanceScroll/Viewport/Content/RecordSection_");
            PerformanceRowTemplate = r.Node("PerformanceScroll/Viewport/Content/PerformanceRow_");
        }
    }

    /// <summary>
    /// Binds one record section header: a clickable root, a Chevron holding Base and Side images,
    /// label and stat count texts, an underline and a focus ring border.
    /// </summary>
    internal sealed class RecordSectionView : PlayerMenuView
    {
        internal readonly Button RootButton;
        internal readonly Image RootImage;
        internal readonly Animator RootAnimator;
        /// <summary>
        /// Chevron is bound as a RectTransform, which gives access to its own transform apart from
        /// the two images it holds.
        /// </summary>
        internal readonly RectTransform Chevron;
        internal readonly Image Base;
        internal readonly Image Side;
        internal readonly TextMeshProUGUI Label;
        internal readonly TextMeshProUGUI StatCount;
        internal readonly Image Underline;
        internal readonly Image RoundedBorder;

        /// <summary>
        /// "EmployeeFile" and the RecordSection_ path match the element name and
        /// RecordSectionTemplate path that EmployeeFileView uses.
        /// </summary>
        internal RecordSectionView(Transform root) : base(root, "EmployeeFile", "PerformanceScroll/Viewport/Content/RecordSection_")
        {
            var r = Resolver;
            RootButton = r.Get<Button>(".");
            RootImage = r.Get<Image>(".");
            RootAnimator = r.Get<Animator>(".");
            Chevron = r.Get<RectTransform>("Chevron");
            Base = r.Get<Image>("Chevron/Base");
            Side = r.Get<Image>("Chevron/Side");
            Label = r.Get<TextMeshProUGUI>("Label");
            StatCount = r.Get<TextMeshProUGUI>("StatCount");
            Underline = r.Get<Image>("Underline");
            RoundedBorder = r.Get<Image>("KeyboardFocusRing/RoundedBorder");
        }
    }

    /// <summary>
    /// Binds one performance row: root and rail images, an icon pane with a RawImage icon and an
    /// IconMarker text, and label, context, value and leader texts.
    /// </summary>
    internal sealed class PerformanceRowView : PlayerMenuView
    {
        internal readonly Image RootImage;
        internal readonly Image RecordRail;
        internal readonly Image IconPane;
        /// <summary>
        /// This is the same icon layout as CosmeticCardView, with a RawImage and a text sharing the
        /// IconPane parent.
        /// </summary>
        internal readonly RawImage Icon;
        internal readonly TextMeshProUGUI IconMarker;
        internal readonly TextMeshProUGUI Label;
        internal readonly TextMeshProUGUI Context;
        internal readonly TextMeshProUGUI Value;
        internal readonly TextMeshProUGUI Leader;

        /// <summary>
        /// The third argument equals the path EmployeeFileView uses for PerformanceRowTemplate.
        /// </summary>
        internal PerformanceRowView(Transform root) : base(root, "EmployeeFile", "PerformanceScroll/Viewport/Content/PerformanceRow_")
        {
            var r = Resolver;
            RootImage = r.Get<Image>(".");
            RecordRail = r.Get<Image>("RecordRail");
            IconPane = r.Get<Image>("IconPane");
            Icon = r.Get<RawImage>("IconPane/Icon");
            IconMarker = r.Get<TextMeshProUGUI>("IconPane/IconMarker");
            Label = r.Get<TextMeshProUGUI>("Label");
            Context = r.Get<TextMeshProUGUI>("Context");
            Value = r.Get<TextMeshProUGUI>("Value");
            Leader = r.Get<TextMeshProUGUI>("Leader");
        }
    }

    // ---- Popup + tooltip ----------------------------------------------------

    internal sealed class PopupView : PlayerMenuView
    {
        /// <summary>
        /// A CanvasGroup on the popup root is Unity's component for setting alpha, interactability
        /// and raycast blocking on a whole subtree at once.
        /// </summary>
        internal readonly CanvasGroup RootGroup;
        /// <summary>
        /// Dismiss has a Button and an Image on one node, and sits beside Card rather than inside
        /// it.
        /// </summary>
        internal readonly Button Dismiss;
        internal readonly Image DismissImage;
        internal readonly Image Card;
        internal readonly Image BorderFrame;
        internal readonly Image AccentBar;
        internal readonly TextMeshProUGUI Title;
        internal readonly TextMeshProUGUI Body;
        /// <summary>
        /// Buttons is the GameObject from Go that contains OkBtn. OkBtn itself gets its Button,
        /// Image, Animator, label and focus ring border.
        /// </summary>
        internal readonly GameObject Buttons;
        internal readonly Button OkBtn;
        internal readonly Image OkBtnImage;
        internal readonly Animator OkBtnAnimator;
        internal readonly TextMeshProUGUI OkBtnLabel;
        /// <summary>
        /// This RoundedBorder is OkBtn's focus ring border, not a border of the card; the card's
        /// frame is BorderFrame.
        /// </summary>
        internal readonly Image RoundedBorder;

        internal PopupView(Transform root) : base(root, "Popup", null)
        {
            var r = Resolver;
            RootGroup = r.Get<CanvasGroup>(".");
            Dismiss = r.Get<Button>("Dismiss");
            DismissImage = r.Get<Image>("Dismiss");
            Card = r.Get<Image>("Card");
            BorderFrame = r.Get<Image>("Card/BorderFrame");
            AccentBar = r.Get<Image>("Card/AccentBar");
            Title = r.Get<TextMeshProUGUI>("Card/Title");
            Body = r.Get<TextMeshProUGUI>("Card/Body");
            Buttons = r.Go("Card/Buttons");
            OkBtn = r.Get<Button>("Card/Buttons/OkBtn");
            OkBtnImage = r.Get<Image>("Card/Buttons/OkBtn");
            OkBtnAnimator = r.Get<Animator>("Card/Buttons/OkBtn");
            OkBtnLabel = r.Get<TextMeshProUGUI>("Card/Buttons/OkBtn/Label");
            RoundedBorder = r.Get<Image>("Card/Buttons/OkBtn/KeyboardFocusRing/RoundedBorder");
        }
    }

    /// <summary>
    /// Binds the tooltip: a root image with a BorderFrame child, plus title and body text.
    /// </summary>
    internal sealed class TooltipView : PlayerMenuView
    {
        internal readonly Image RootImage;
        internal readonly Image BorderFrame;
        internal readonly TextMeshProUGUI Title;
        internal readonly TextMeshProUGUI Body;

        internal TooltipView(Transform root) : base(root, "Tooltip", null)
        {
            var r = Resolver;
            RootImage = r.Get<Image>(".");
            BorderFrame = r.Get<Image>("BorderFrame");
            Title = r.Get<TextMeshProUGUI>("Title");
            Body = r.Get<TextMeshProUGUI>("Body");
        }
    }

    // ---- Theme picker -------------------------------------------------------

    internal sealed class ThemePickerView : PlayerMenuView
    {
        /// <summary>
        /// The theme picker binds a ThemeDismiss button beside a ThemeDropdown image. The dropdown
        /// holds the frame, the caption and the ThemeRow_ template.
        /// </summary>
        internal readonly Button ThemeDismiss;
        internal readonly Image ThemeDropdown;
        internal readonly Image BorderFrame;
        internal readonly TextMeshProUGUI ThemeCaption;
        internal readonly Transform ThemeRowTemplate;

        internal ThemePickerView(Transform root) : base(root, "ThemePicker", null)
        {
            var r = Resolver;
            ThemeDismiss = r.Get<Button>("ThemeDismiss");
            ThemeDropdown = r.Get<Image>("ThemeDropdown");
            BorderFrame = r.Get<Image>("ThemeDropdown/BorderFrame");
            ThemeCaption = r.Get<TextMeshProUGUI>("ThemeDropdown/ThemeCaption");
            // This path is the one ThemeRowView passes to its base.
            ThemeRowTemplate = r.Node("ThemeDropdown/ThemeRow_");
        }
    }

    /// <summary>
    /// Binds one theme row: a clickable root with Button, Image and Animator on one node, a frame,
    /// a Swatch image, a label, a ThemeCurrent image and a focus ring border.
    /// </summary>
    internal sealed class ThemeRowView : PlayerMenuView
    {
        internal readonly Button RootButton;
        internal readonly Image RootImage;
        internal readonly Animator RootAnimator;
        internal readonly Image BorderFrame;
        internal readonly Image Swatch;
        internal readonly TextMeshProUGUI Label;
        internal readonly Image ThemeCurrent;
        internal readonly Image RoundedBorder;

        /// <summary>
        /// Passes "ThemePicker" and the ThemeRow_ path, matching the element name and template path
        /// ThemePickerView uses.
        /// </summary>
        internal ThemeRowView(Transform root) : base(root, "ThemePicker", "ThemeDropdown/ThemeRow_")
        {
            var r = Resolver;
            RootButton = r.Get<Button>(".");
            RootImage = r.Get<Image>(".");
            RootAnimator = r.Get<Animator>(".");
            BorderFrame = r.Get<Image>("BorderFrame");
            Swatch = r.Get<Image>("Swatch");
            Label = r.Get<TextMeshProUGUI>("Label");
            ThemeCurrent = r.Get<Image>("ThemeCurrent");
            RoundedBorder = r.Get<Image>("KeyboardFocusRing/RoundedBorder");
        }
    }
}
