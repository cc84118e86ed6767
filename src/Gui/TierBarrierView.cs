/*
 * Builds the lock barrier drawn across a tier tree and makes node graphics fade toward their plate
 * color as a node shrinks. The TierBarrierView constructor creates the rail, glow, lock and count
 * objects once. Place then moves them from a layout rail Y plus fall, tilt and shackle offsets.
 * Bind attaches TierNodeInk to each node graphic. It recolors plain meshes in ModifyMesh and
 * TextMeshPro text through the text's pre-render hook, and both paths read the node's current
 * scale.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvoDex.Gui {
internal sealed class TierBarrierView {
    internal readonly RectTransform Root;
    internal readonly RectTransform RailAnchor;
    internal readonly RectTransform LockAnchor;
    internal readonly RectTransform Shackle;
    internal readonly CanvasGroup RailGroup, LockGroup, GlowGroup;
    internal readonly TMP_Text Count;
    internal readonly Image Glow;
    internal readonly float Left, Width;
    internal TierBarrierView(RectTransform parent, Color ink, float spread) {
        Root = Rect("TierBarrier", parent, 0, 0, parent.rect.width, parent.rect.height);
        // Moving the new root to the "Nodes" child's index pushes Nodes one slot later, so the
        // barrier renders beneath the nodes. A parent with no "Nodes" child makes Find return
        // null, and this line throws.
        Root.SetSiblingIndex(parent.Find("Nodes").GetSiblingIndex());
        // The rail starts 430 left of the spread tree edge at 520 and widens with spread; at
        // spread 1 it is 674 wide.
        Left = (float)(SkillTreeLayout.SpreadX(520, spread) - 430); Width = (float)(674 * spread);
        RailAnchor = Rect("TierBarrierRailAnchor", Root, Left, 0, Width, 1);
        RailGroup = RailAnchor.gameObject.AddComponent<CanvasGroup>();
        // Each rail half is Width/2-54 long, which leaves a 108-wide gap for the lock. At Width
        // 674 the halves span 0–283 and 391–674. A y of -1.5 with height 3 centres the line on the
        // anchor.
        float side=Width/2-54; Image("TierBarrierRail",RailAnchor,0,-1.5f,side,3f,ink); Image("TierBarrierRail",RailAnchor,Width/2+54,-1.5f,side,3f,ink);
        var glow=Rect("TierBarrierGlowAnchor",RailAnchor,0,0,Width,16); GlowGroup=glow.gameObject.AddComponent<CanvasGroup>();
        // Each glow image is enabled only when its sprite loads. Glow keeps the left image, and
        // the right one is reachable only through the hierarchy.
        Glow = Image("TierBarrierGlow",glow,0,-8,side,16,ink); var left=Glow; var right=Image("TierBarrierGlow",glow,Width/2+54,-8,side,16,ink); Glow.sprite=right.sprite=UpgradeIconLoader.LoadTierBarrierSprite("glow"); Glow.enabled=right.enabled=Glow.sprite!=null;
        // Both glow halves start fully transparent, so nothing shows until their alpha is raised.
        Color transparent=new Color(ink.r,ink.g,ink.b,0); left.color=right.color=transparent;
        // The pivot is moved to the centre after positioning, so the anchored point becomes the
        // lock's centre and tilt rotates the lock about its middle.
        LockAnchor=Rect("TierBarrierLock",Root,Left+Width/2,0,68,86); LockAnchor.pivot=new Vector2(.5f,.5f); LockGroup=LockAnchor.gameObject.AddComponent<CanvasGroup>();
        var body=Image("TierBarrierBody",LockAnchor,-11,22,31,39,ink); body.sprite=UpgradeIconLoader.LoadTierBarrierSprite("body"); body.enabled=body.sprite!=null;
        // The shackle shares the body's rect, so the two sprites overlap exactly at rest; only
        // Place offsets the shackle.
        var shackle=Image("TierBarrierShackle",LockAnchor,-11,22,31,39,ink); shackle.sprite=UpgradeIconLoader.LoadTierBarrierSprite("shackle"); shackle.enabled=shackle.sprite!=null; Shackle=shackle.rectTransform;
        var count=Rect("TierBarrierCount",LockAnchor,22,31,60,26); Count=count.gameObject.AddComponent<TextMeshProUGUI>(); Count.fontSize=20; Count.alignment=TextAlignmentOptions.Center; Count.color=ink; Count.raycastTarget=false; Count.enableWordWrapping=false;
        PlayerMenuBinder.ApplyRuntimeFont(Root.gameObject);
    }
    internal void Place(double railY,float fall=0,float tilt=0,float shackle=0) {
        // Layout Y is shifted by 236 and negated because anchored Y grows upward, so railY 736
        // puts the rail at anchored Y -500. A positive fall lowers only the lock.
        float y=(float)(railY-236); RailAnchor.anchoredPosition=new Vector2(Left,-y); LockAnchor.anchoredPosition=new Vector2(Left+Width/2,-(y+fall)); LockAnchor.localRotation=Quaternion.Euler(0,0,tilt);
        // At shackle 1 the shackle sits 2 further left and 4 higher than at 0, and values in
        // between move it linearly.
        Shackle.anchoredPosition=new Vector2(-11-2*shackle,-22+4*shackle);
    }
    internal static RectTransform Rect(string name,Transform parent,float x,float y,float width,float height) {
        // Anchors and pivot sit at the parent's top-left, and y is given downward and negated, so
        // callers pass top-down page offsets.
        var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent,false); r.pivot=r.anchorMin=r.anchorMax=new Vector2(0,1); r.anchoredPosition=new Vector2(x,-y); r.sizeDelta=new Vector2(width,height); return r;
    }
    static Image Image(string name,Transform parent,float x,float y,float width,float height,Color color) { var image=Rect(name,parent,x,y,width,height).gameObject.AddComponent<Image>(); image.color=color;image.raycastTarget=false;return image; }
}
internal sealed class TierNodeInk:BaseMeshEffect {
    [SerializeField] private Transform node; [SerializeField] private Color plate; private TMP_Text text;
    /// <summary>
    /// Every Graphic under the node, inactive ones included, gets one ink effect, reusing an
    /// existing one. The plate and children of a KeyboardFocusRing are excluded and keep their own
    /// colors.
    /// </summary>
    internal static void Bind(TreeNodeView view,Color background){foreach(var g in view.Root.GetComponentsInChildren<Graphic>(true))if(g!=view.Plate&&g.transform.parent.name!="KeyboardFocusRing"){var ink=g.GetComponent<TierNodeInk>()??g.gameObject.AddComponent<TierNodeInk>();ink.node=view.Root.transform;ink.plate=background;}}
    /// <summary>
    /// Blends from the plate color toward the graphic's own color by the contrast the node's x
    /// scale maps to, and keeps the original alpha. A contrast of 0 paints the plate color, and 1
    /// leaves the color unchanged.
    /// </summary>
    Color32 Ink(Color32 original) { float contrast=TierBarrierAnimation.ContrastAtScale(node.localScale.x); Color color=Color.Lerp(plate,original,contrast); color.a=original.a/255f; return color; }
    /// <summary>
    /// Graphics carrying TMP text are skipped here because InkText recolors their vertices instead;
    /// a themed HUD surface turns recoloring off.
    /// </summary>
    public override void ModifyMesh(VertexHelper mesh) { if(!IsActive()||node==null||PurchaseMenu.IsHudSurfaceThemed||text!=null)return;UIVertex vertex=new UIVertex();for(int i=0;i<mesh.currentVertCount;i++){mesh.PopulateUIVertex(ref vertex,i);vertex.color=Ink(vertex.color);mesh.SetUIVertex(vertex,i);}}
    /// <summary>
    /// Text whose x offset lies beyond the node's width keeps its colors. Otherwise every vertex
    /// color in every sub-mesh is inked.
    /// </summary>
    void InkText(TMP_TextInfo info) { if(node==null||PurchaseMenu.IsHudSurfaceThemed)return; var layout=node as RectTransform; if(layout!=null&&text.rectTransform.anchoredPosition.x>layout.rect.width)return; for(int meshIndex=0;meshIndex<info.meshInfo.Length;meshIndex++)for(int vertex=0;vertex<info.meshInfo[meshIndex].vertexCount;vertex++)info.meshInfo[meshIndex].colors32[vertex]=Ink(info.meshInfo[meshIndex].colors32[vertex]); }
    /// <summary>
    /// Removing the handler before adding it keeps a single subscription when the component is
    /// enabled more than once.
    /// </summary>
    protected override void OnEnable(){base.OnEnable();text=GetComponent<TMP_Text>();if(text!=null){text.OnPreRenderText-=InkText;text.OnPreRenderText+=InkText;}}
    protected override void OnDestroy(){if(text!=null)text.OnPreRenderText-=InkText;base.OnDestroy();}
}
}
