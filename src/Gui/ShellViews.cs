/*
 * The views of the menu shell and of the parts the skill tree is drawn with, bound like the other
 * menu views by paths under their root: the shell's pages, scroll areas and line templates, a rail
 * item, a tree tab, a tree node (large plate or small pip node) and a tree line.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvoDex.Gui
{
    internal sealed class ShellView : PlayerMenuView
    {
        /// <summary>
        /// The trailing slash lets Body + "TreeTabs" resolve to
        /// "Panel/BodyShell/ListView/TreeTabs"; the ListView field itself spells its path in full
        /// because this prefix ends in a slash.
        /// </summary>
        private const string Body = "Panel/BodyShell/ListView/";

        internal readonly RectTransform TreeTabs;
        internal readonly RectTransform TreeArea;
        /// <summary>
        /// The two line templates are bound as bare Transforms through Node rather than Get, under
        /// LinesDim and LinesLit respectively; TreeLineView instances are made from these.
        /// </summary>
        internal readonly Transform DimLineTemplate;
        internal readonly Transform LitLineTemplate;
        internal readonly RectTransform UpgradesPage;
        internal readonly TextMeshProUGUI UpgradesHeadingText;
        internal readonly TextMeshProUGUI GeneralHeading;
        internal readonly RectTransform UpgradesContent;
        internal readonly Image UpgradesScrollTrack;
        internal readonly RectTransform UpgradesScrollHandle;
        internal readonly Image PlayerLevelView;
        internal readonly RectTransform CosmeticFilters;
        internal readonly RectTransform CosScrollContent;
        internal readonly RectTransform CardGrid;
        /// <summary>
        /// Holds one view per child of "Panel/RowPlates", in sibling order, so RowPlates[i] wraps
        /// the child at index i.
        /// </summary>
        internal readonly RowPlateView[] RowPlates;
        internal readonly RectTransform Panel;
        internal readonly RectTransform Rail;
        internal readonly TextMeshProUGUI Currency;
        internal readonly Button EmployeeFileButton;
        internal readonly TextMeshProUGUI FooterHint;
        internal readonly RectTransform ListView;
        internal readonly RectTransform DetailSlot;
        internal readonly ScrollRect PlayerLevelScroll;

        /// <summary>
        /// Binds every part through the base class's Resolver under the element name
        /// "PlayerMenuShell" with null as the third argument, whereas TreeLineView passes a
        /// template path there.
        /// </summary>
        internal ShellView(Transform root) : base(root, "PlayerMenuShell", null)
        {
            var r = Resolver;
            Panel = r.Get<RectTransform>("Panel");
            Rail = r.Get<RectTransform>("Panel/Rail");
            Currency = r.Get<TextMeshProUGUI>("Panel/Header/Currency");
            EmployeeFileButton = r.Get<Button>("Panel/Header/EmployeeFile");
            FooterHint = r.Get<TextMeshProUGUI>("Panel/Footer/Hint");
            ListView = r.Get<RectTransform>("Panel/BodyShell/ListView");
            DetailSlot = r.Get<RectTransform>("Panel/BodyShell/DetailSlot");
            // PlayerLevelScroll and PlayerLevelView below use the same path, so the ScrollRect and
            // the Image are two components of one object; moving that object means changing both
            // lines.
            PlayerLevelScroll = r.Get<ScrollRect>(Body + "PlayerLevelView");
            TreeTabs = r.Get<RectTransform>(Body + "TreeTabs");
            TreeArea = r.Get<RectTransform>(Body + "TreeArea");
            // Node yields the "Line_" transform under each lines group, not a component, since it
            // only serves as a source to copy lines from.
            DimLineTemplate = r.Node(Body + "TreeArea/LinesDim/Line_");
            LitLineTemplate = r.Node(Body + "TreeArea/LinesLit/Line_");
            UpgradesPage = r.Get<RectTransform>(Body + "UpgradesPage");
            UpgradesHeadingText = r.Get<TextMeshProUGUI>(Body + "UpgradesPage/Heading");
            GeneralHeading = r.Get<TextMeshProUGUI>(Body + "UpgradesPage/GeneralHeading");
            UpgradesContent = r.Get<RectTransform>(Body + "UpgradesPage/Viewport/Content");
            UpgradesScrollTrack = r.Get<Image>(Body + "UpgradesPage/ScrollTrack");
            UpgradesScrollHandle = r.Get<RectTransform>(Body + "UpgradesPage/ScrollTrack/Handle");
            PlayerLevelView = r.Get<Image>(Body + "PlayerLevelView");
            CosmeticFilters = r.Get<RectTransform>(Body + "PlayerLevelView/CosmeticFilters");
            CosScrollContent = r.Get<RectTransform>(Body + "PlayerLevelView/Viewport/Content");
            CardGrid = r.Get<RectTransform>(Body + "PlayerLevelView/Viewport/Content/CardGrid");
            // Node's result is checked for null: without a RowPlates node the array is empty and
            // the loop never calls GetChild on a null transform.
            Transform plates = r.Node("Panel/RowPlates");
            RowPlates = new RowPlateView[plates != null ? plates.childCount : 0];
            // Example: a RowPlates node with three children gives RowPlates[0] to RowPlates[2],
            // each bound to the child at that index.
            for (int i = 0; i < RowPlates.Length; i++) RowPlates[i] = new RowPlateView(plates.GetChild(i));
        }
    }

    /// <summary>
    /// A plate in the shell's row of plates; the root object is itself the plate image.
    /// </summary>
    internal sealed class RowPlateView : PlayerMenuView
    {
        internal readonly Image Plate;

        /// <summary>
        /// The "." path binds the Image on the root object itself, the same way the other views
        /// bind their Rect and RootButton.
        /// </summary>
        internal RowPlateView(Transform root) : base(root, "RowPlate", null) { Plate = Resolver.Get<Image>("."); }
    }

    internal sealed class RailItemView : PlayerMenuView
    {
        internal readonly RectTransform Rect;
        internal readonly Button RootButton;
        internal readonly TextMeshProUGUI Label;

        /// <summary>
        /// The root carries both the RectTransform and the Button, and its text sits on the child
        /// "Label".
        /// </summary>
        internal RailItemView(Transform root) : base(root, "RailItem", null)
        {
            var r = Resolver;
            Rect = r.Get<RectTransform>(".");
            RootButton = r.Get<Button>(".");
            Label = r.Get<TextMeshProUGUI>("Label");
        }
    }

    internal sealed class TreeTabView : PlayerMenuView
    {
        internal readonly RectTransform Rect;
        internal readonly Button RootButton;
        internal readonly TextMeshProUGUI Label;
        internal readonly Image RoundedBorder;

        /// <summary>
        /// Same shape as a rail item, plus the border image inside the child "KeyboardFocusRing".
        /// </summary>
        internal TreeTabView(Transform root) : base(root, "TreeTab", null)
        {
            var r = Resolver;
            Rect = r.Get<RectTransform>(".");
            RootButton = r.Get<Button>(".");
            Label = r.Get<TextMeshProUGUI>("Label");
            RoundedBorder = r.Get<Image>("KeyboardFocusRing/RoundedBorder");
        }
    }

    /// <summary>A tree node: plate, frame, icon, lock and link marks, price chip, check, rank pips and two name lines.</summary>
    internal abstract class TreeNodeView : PlayerMenuView
    {
        internal readonly RectTransform Rect;
        internal readonly Button RootButton;
        internal readonly CanvasGroup RootGroup;
        internal readonly Image Plate;
        internal readonly Image Frame;
        internal readonly RawImage Icon;
        internal readonly Image Lock;
        internal readonly Image Link;
        internal readonly TextMeshProUGUI Chip;
        internal readonly Image Check;
        internal readonly GameObject PipRow;
        internal readonly Image[] Pips;
        internal readonly TextMeshProUGUI NameLine1;
        internal readonly TextMeshProUGUI NameLine2;

        /// <summary>
        /// Shared binding for both node sizes; the subclasses supply only the element name,
        /// "TreeNodeLarge" or "TreeNodeSmall".
        /// </summary>
        protected TreeNodeView(Transform root, string element) : base(root, element, null)
        {
            var r = Resolver;
            Rect = r.Get<RectTransform>(".");
            RootButton = r.Get<Button>(".");
            RootGroup = r.Get<CanvasGroup>(".");
            Plate = r.Get<Image>("Plate");
            Frame = r.Get<Image>("Frame");
            Icon = r.Get<RawImage>("Icon");
            Lock = r.Get<Image>("Lock");
            Link = r.Get<Image>("Link");
            Chip = r.Get<TextMeshProUGUI>("Chip");
            Check = r.Get<Image>("Check");
            // Go returns the pip row's GameObject, which is null-checked on the next line before
            // its children are counted.
            PipRow = r.Go("PipRow");
            // The array is sized by how many children PipRow has, but each pip is looked up by the
            // name "Pip_" + i, not by child index. With four children the paths are PipRow/Pip_0
            // to PipRow/Pip_3, so pips must be named in that sequence; a child with another name
            // is not reached by these paths.
            Pips = new Image[PipRow != null ? PipRow.transform.childCount : 0];
            for (int i = 0; i < Pips.Length; i++) Pips[i] = r.Get<Image>("PipRow/Pip_" + i);
            NameLine1 = r.Get<TextMeshProUGUI>("NameLine1");
            NameLine2 = r.Get<TextMeshProUGUI>("NameLine2");
        }
    }

    internal sealed class TreeNodeLargeView : TreeNodeView
    {
        /// <summary>
        /// A large node binds nothing beyond the shared parts.
        /// </summary>
        internal TreeNodeLargeView(Transform root) : base(root, "TreeNodeLarge") { }
    }

    /// <summary>A small node also carries its badge: plate, frame, lock, check and price.</summary>
    internal sealed class TreeNodeSmallView : TreeNodeView
    {
        internal readonly GameObject Badge;
        internal readonly Image BadgePlate;
        internal readonly Image BadgeFrame;
        internal readonly Image BadgeLock;
        internal readonly Image BadgeCheck;
        internal readonly TextMeshProUGUI BadgePrice;

        /// <summary>
        /// The base constructor has already bound the shared parts, so only the badge and its
        /// children, all under the path "Badge/", are added here.
        /// </summary>
        internal TreeNodeSmallView(Transform root) : base(root, "TreeNodeSmall")
        {
            var r = Resolver;
            Badge = r.Go("Badge");
            BadgePlate = r.Get<Image>("Badge/Plate");
            BadgeFrame = r.Get<Image>("Badge/Frame");
            BadgeLock = r.Get<Image>("Badge/Lock");
            BadgeCheck = r.Get<Image>("Badge/Check");
            BadgePrice = r.Get<TextMeshProUGUI>("Badge/Price");
        }
    }

    /// <summary>One connector line, cloned from the shell's dim or lit line template.</summary>
    internal sealed class TreeLineView : PlayerMenuView
    {
        internal readonly RectTransform Rect;
        internal readonly Image Line;

        /// <summary>
        /// Uses the shell's element name "PlayerMenuShell" and hands the template path through to
        /// the base class, unlike the other views, which pass null.
        /// </summary>
        internal TreeLineView(Transform root, string templatePath) : base(root, "PlayerMenuShell", templatePath)
        {
            Rect = Resolver.Get<RectTransform>(".");
            // The line's RectTransform and Image are both on the root, so Rect places and sizes
            // the line and Line colours it.
            Line = Resolver.Get<Image>(".");
        }
    }
}
