/*
 * Computes where upgrade nodes, tier centres, connectors and the lock barrier sit, from how many
 * purchases each tier has and needs. The constructor finds the first locked tier and sizes the
 * vertical space, counting locked tiers at three-quarter scale. It places tiers 1 to 4 at
 * decreasing Y and inserts the rail before the frontier tier. Connectors join only nodes whose
 * tiers are both open, and ConnectorsAt blends them from an earlier layout. The result carries a
 * factory that rebuilds the layout at another spread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui {
internal sealed class TierBarrierLayout {
    internal const double LockWidth=96, LockHeight=39, LockAboveRail=21, ClassWidth=100, ClassHeight=96;
    internal readonly SkillTreeLayoutResult Layout;
    internal readonly int Frontier, Have, Gate;
    internal readonly double RailY;
    internal readonly int[] Tiers;
    /// <summary>
    /// The lock box is centred on the spread node column at 857, and its top sits 21 above the
    /// rail.
    /// </summary>
    internal TagRect LockBounds => new TagRect(SkillTreeLayout.SpreadX(857,Layout.Spread)-48,RailY-LockAboveRail,LockWidth,LockHeight);
    internal static int NextLocked(Func<int,int> have,Func<int,int> gate){
        // Returns the first tier whose purchases are below its gate, or 0 when every gate is met.
        // With tier 1 at 3 of 3 and tier 2 at 1 of 2, it returns 2.
        for(int tier=1;tier<=4;tier++) if(have(tier)<gate(tier)) return tier;
        return 0;
    }
    internal readonly double[] TierCentres=new double[5];
    internal readonly bool[] Open=new bool[5];
    readonly List<(int Parent,int Child)> connections=new List<(int Parent,int Child)>();
    internal TierBarrierLayout(IReadOnlyList<SkillTreeLayoutNode> inputs,bool single,double spread,Func<int,int> have,Func<int,int> gate){
        Frontier=NextLocked(have,gate);Have=Frontier==0?0:have(Frontier);Gate=Frontier==0?0:gate(Frontier);
        var boxes=new SkillTreeNodeBox[inputs.Count];var points=new SkillTreeNavPoint[inputs.Count];Tiers=new int[inputs.Count];
        double nodeWidth=single?88.0:ClassWidth,nodeHeight=single?78.0:ClassHeight,titleY=single?(Frontier==4?903:900):876,topY=single?276.0:296.0,content=0;
        // Pre-sums the height of all tiers. Class trees use one row per six nodes with at least
        // one row, single trees use fixed row counts, and locked tiers count at 0.75 height.
        for(int tier=1;tier<=4;tier++){int rows=single?(tier<=2?2:1):Math.Max(1,(inputs.Count(n=>n.Tier==tier)+5)/6);content+=rows*nodeHeight*(have(tier)>=gate(tier)?1:.75f)+(rows-1)*8;}
        double gap=single?14:42,markerGap=88,rail=Frontier==0?0:(single?142:158);
        // Class trees push the first title down far enough to fit content and rail, but never past
        // 906.
        if(!single)titleY=Math.Min(906,Math.Max(titleY,topY+12+content+rail+(Frontier==0?24:16)));
        // Overflow comes first out of the frontier gap (up to 22), then out of the marker gap, and
        // all of it out of the rail. For example, topY 296, content 450 and rail 158 give over 16,
        // so gap becomes 26 and rail 142.
        if(!single&&Frontier!=0){double over=Math.Max(0,topY+2+content+rail+16-titleY);gap-=Math.Min(22,over);markerGap-=Math.Max(0,over-22);rail-=over;}
        // Leftover height is split into 2 or 3 spacings, at least 8 each. With the numbers above,
        // (906-298-450-142)/2 gives 8.
        double underTitle=Math.Max(8,Math.Min(single?14:42,(titleY-topY-(single?12:2)-content-rail)/(Frontier==0?3:2)));
        for(int tier=1;tier<=4;tier++){
            Open[tier]=have(tier)>=gate(tier);double scale=Open[tier]?1:.75f;
            int[] ids=Enumerable.Range(0,inputs.Count).Where(i=>inputs[i].Tier==tier).OrderBy(i=>inputs[i].CatalogOrder).ToArray();
            int rows=single?(tier<=2?2:1):Math.Max(1,(ids.Length+5)/6);
            // The rail sits just past the previous tier, and the frontier tier starts markerGap
            // beyond the rail.
            if(tier==Frontier){RailY=titleY-(single?40:28);titleY=RailY-markerGap;}
            // Each tier spans titleY-height to titleY, and TierCentres stores the midpoint of that
            // span.
            double height=rows*nodeHeight*scale+(rows-1)*8;double bottom=titleY-height,top=(bottom+titleY)/2;TierCentres[tier]=top;
            for(int at=0;at<ids.Length;at++){
                int i=ids[at];int row=at/6,col=at%6,visibleCols=Math.Min(6,ids.Length-row*6);
                // A partial row is centred on 857; with 8 nodes, the second row's two nodes sit at
                // 801 and 913.
                double x=857+(col-(visibleCols-1)/2.0)*112;
                // Single trees take row and column from the fixed tree table, with rows rebased
                // per tier and columns about 91.43 apart from 530.
                if(single&&SingleUpgradeTree.TryGet(inputs[i].Id,out var entry)){row=entry.Row-(tier==1?4:tier==2?2:tier==3?1:0);x=530+(91+3.0/7)*(entry.Column+.5);}
                // Row 0 lies at the smaller-Y edge. Boxes get the spread X, while navigation
                // points keep the unspread X.
                double y=bottom+nodeHeight*scale/2+row*(nodeHeight*scale+8);boxes[i]=new SkillTreeNodeBox(inputs[i],SkillTreeLayout.SpreadX(x,spread),y,nodeWidth,nodeHeight,SingleTreeLayout.NameLines(inputs[i].Name));points[i]=new SkillTreeNavPoint(inputs[i].Id,x,y);Tiers[i]=tier;
            }
            titleY=bottom-(tier+1==Frontier?gap:underTitle);
        }
        var index=Enumerable.Range(0,inputs.Count).ToDictionary(i=>inputs[i].Id,StringComparer.Ordinal);
        // Requirements naming ids outside this input list are skipped, and a link is kept only
        // when both tiers are open.
        for(int child=0;child<inputs.Count;child++)foreach(var required in inputs[child].Requires)if(index.TryGetValue(required,out int parent)&&ConnectorVisible(Open[Tiers[parent]],Open[Tiers[child]]))connections.Add((parent,child));
        Layout=new SkillTreeLayoutResult(boxes,Connectors(boxes,null,1),points,new SkillTreeFit(640,0,Array.Empty<string>(),null),640*spread,spread,next=>new TierBarrierLayout(inputs,single,next,have,gate).Layout);
    }
    internal SkillTreeLine[] ConnectorsAt(TierBarrierLayout before,double blend)=>Connectors(Layout.Nodes,before,blend);
    SkillTreeLine[] Connectors(IReadOnlyList<SkillTreeNodeBox> nodes,TierBarrierLayout before,double blend){
        // With an earlier layout, scale and Y are blended linearly, so blend 0.5 from 0.75 to 1
        // gives 0.875. X is not blended, and both layouts must list the same nodes in the same
        // order.
        var rects=new TagRect[nodes.Count];for(int i=0;i<nodes.Count;i++){var node=nodes[i];double ratio=before==null?Scale(i):before.Scale(i)+(Scale(i)-before.Scale(i))*blend;
            double y=before==null?node.Y:before.Layout.Nodes[i].Y+(node.Y-before.Layout.Nodes[i].Y)*blend;
            rects[i]=new TagRect(node.X-node.Width*ratio/2,y-node.Height*ratio/2,node.Width*ratio,node.Height*ratio);}
        var lines=new List<SkillTreeLine>();foreach(var pair in connections){var from=rects[pair.Parent];var to=rects[pair.Child];lines.Add(new SkillTreeLine(nodes[pair.Parent].Id,nodes[pair.Child].Id,SkillTreeLineKind.Extra,from.Left+from.Width/2,from.Top+from.Height/2,to.Left+to.Width/2,to.Top+to.Height/2));}
        return SkillTreeLayout.ClipLines(lines,rects);
    }
    internal const float SideNameWidth=232;
    internal bool HasSideRoom(int index,double measuredName,double measuredPrice){
        // Side labels need a full-size class node, a name up to 232 wide, a price up to 80, and
        // room from X-210 to X+306 within the spread bounds 520 and 1194.
        var box=Layout.Nodes[index];if(box.Width!=ClassWidth||measuredName<=0||measuredName>SideNameWidth||measuredPrice>80||box.X+74+SideNameWidth>SkillTreeLayout.SpreadX(1194,Layout.Spread)||box.X-210<SkillTreeLayout.SpreadX(520,Layout.Spread))return false;
        // A node in any other column rules side labels out, so they appear only in a single-column
        // tree.
        foreach(var other in Layout.Nodes)if(other.X!=box.X)return false;return true;}
    internal double Scale(int index)=>Open[Tiers[index]]?1:.75f;
    internal TagRect NodeBounds(int index,double focusMargin=4){
        // The focus margin is added on each side before scaling, so width 100, margin 4 and scale
        // 0.75 give 81.
        var node=Layout.Nodes[index];double width=(node.Width+focusMargin*2)*Scale(index),height=(node.Height+focusMargin*2)*Scale(index);
        return new TagRect(node.X-width/2,node.Y-height/2,width,height);
    }
    internal static bool ConnectorVisible(bool sourceTierOpen,bool destinationTierOpen)=>sourceTierOpen&&destinationTierOpen;
}
}
