/*
 * Writes two plain-text reports about a CAD-to-PDF conversion, dumps entity and hatch properties
 * to a stream through reflection, decides which entities count as printable, and can shrink the
 * drawing bounds when a few points lie far from the rest. The counters in Stats (Seen, Rendered,
 * Unsupported, Warnings) are only read here. IsOutputEntity filters the point walk in
 * CollectRenderablePoints, and ComputeRobustRenderableBounds uses that walk to trim the bounds it
 * is given. Nested entities are reached through TryGetNested in both the point walk and the
 * coverage walk.
 */
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace MinoLix.CADtoPDF
{
static partial class Program
{
    /// <summary>
    /// Writes the report beside the output, replacing its extension, so "out/plan.pdf" becomes
    /// "out/plan.report.txt". The selected-layout and bounds lines are written only when those
    /// arguments are non-null, and each counter section is sorted by type name.
    /// </summary>
    static void WriteReport(string input,string output,string mode,LayoutInfo selected,List<LayoutInfo> layouts,Stats s,Bounds full=null,Bounds used=null)
    {
        var sb=new System.Text.StringBuilder();
        sb.AppendLine("MinoLix CAD Converter Test 1.1 - rapporto conversione");
        sb.AppendLine($"Input: {input}");
        sb.AppendLine($"Output: {output}");
        sb.AppendLine($"Modalita: {mode}");
        if(selected!=null)sb.AppendLine($"Layout selezionato: {selected.Name}");
        if(used!=null)sb.AppendLine($"Bounds usati: {used.MinX:0.###},{used.MinY:0.###} -> {used.MaxX:0.###},{used.MaxY:0.###}");
        if(full!=null)sb.AppendLine($"Bounds completi: {full.MinX:0.###},{full.MinY:0.###} -> {full.MaxX:0.###},{full.MaxY:0.###}");
        sb.AppendLine();
        sb.AppendLine("LAYOUT RILEVATI:");
        if(layouts.Count==0) sb.AppendLine("  nessuno esposto dal parser");
        foreach(var l in layouts)
        {
            // Counts the entities that IsViewport accepts; a missing paper width or height prints
            // as "?".
            int vp=l.Entities.Count(IsViewport);
            sb.AppendLine($"  {l.Name} | model={l.IsModel} | entita={l.Entities.Count} | viewport={vp} | carta={(l.PaperWidthMm?.ToString("0.##") ?? "?")}x{(l.PaperHeightMm?.ToString("0.##") ?? "?")} mm");
        }
        sb.AppendLine();
        sb.AppendLine("ENTITA LETTE:");
        foreach(var k in s.Seen.OrderBy(k=>k.Key)) sb.AppendLine($"  {k.Key}: {k.Value}");
        sb.AppendLine();
        sb.AppendLine("ENTITA RENDERIZZATE:");
        foreach(var k in s.Rendered.OrderBy(k=>k.Key)) sb.AppendLine($"  {k.Key}: {k.Value}");
        sb.AppendLine();
        sb.AppendLine("ENTITA NON SUPPORTATE / NON RENDERIZZATE:");
        // Only this section prints "nessuna" when it is empty; an empty Seen or Rendered leaves
        // its heading with nothing under it.
        if(s.Unsupported.Count==0) sb.AppendLine("  nessuna"); else foreach(var k in s.Unsupported.OrderBy(k=>k.Key)) sb.AppendLine($"  {k.Key}: {k.Value}");
        // The warnings section appears only when there are warnings, listed in the order they were
        // added.
        if(s.Warnings.Count>0) { sb.AppendLine(); sb.AppendLine("AVVISI:"); foreach(var w in s.Warnings) sb.AppendLine("  - "+w); }
        // Overwrites any existing report; Encoding.UTF8 makes File.WriteAllText emit a byte-order
        // mark.
        File.WriteAllText(Path.ChangeExtension(output,".report.txt"), sb.ToString(), System.Text.Encoding.UTF8);
    }
    /// <summary>
    /// Probes a fixed list of property names by reflection and silently skips those the type lacks.
    /// For each non-null value it probes one more level of component names, so a colour object
    /// prints its index or RGB parts. Every failure is swallowed per property, so one throwing
    /// getter does not stop the rest.
    /// </summary>
    static void DumpGraphicsProperties(object entity,StreamWriter sw)
    {
        if(entity==null) return;
        var t=entity.GetType();
        sw.WriteLine("ENTITY "+t.FullName);
        foreach(var name in new[] {"Color","TrueColor","LineWeight","Layer","Transparency","Pattern","PatternName","IsSolid","SolidFill","FillColor"})
        {
            try
            {
                var p=t.GetProperty(name);
                if(p==null) continue;
                var value=p.GetValue(entity);
                sw.WriteLine("  "+name+" = "+(value==null?"<null>":value.ToString()));
                if(value!=null)
                {
                    var vt=value.GetType();
                    foreach(var nested in new[] {"Index","R","G","B","Red","Green","Blue","Name","Value"})
                    {
                        try
                        {
                            var np=vt.GetProperty(nested);
                            if(np!=null) sw.WriteLine("    ."+nested+" = "+(np.GetValue(value)?.ToString()??"<null>"));
                        } catch {}
                    }
                }
            } catch {}
        }
    }
    static void DumpHatchDetails(object entity,StreamWriter sw)
    {
        if(entity==null) return;
        var t=entity.GetType();
        // Only types whose name contains "Hatch", in any case, are dumped; other types return
        // without writing anything.
        if(t.Name.IndexOf("Hatch",System.StringComparison.OrdinalIgnoreCase)<0) return;
        sw.WriteLine("============================================================");
        sw.WriteLine("HATCH TYPE: "+t.FullName);
        foreach(var name in new[] {"PatternName","Pattern","PatternType","PatternAngle","PatternScale","IsSolid","SolidFill","Associative","Style","Gradient","Color","TrueColor","Layer","LineWeight","Transparency","Paths","BoundaryPaths","Loops","Entities","Edges"})
        {
            try
            {
                var p=t.GetProperty(name);
                if(p==null) continue;
                var value=p.GetValue(entity);
                sw.WriteLine(name+" = "+(value==null?"<null>":value.ToString()));
                // Strings are excluded because string is IEnumerable and would otherwise be listed
                // character by character.
                if(value is System.Collections.IEnumerable en && !(value is string))
                {
                    int i=0;
                    foreach(var item in en)
                    {
                        if(item==null) continue;
                        sw.WriteLine($"  [{i}] {item.GetType().FullName}: {item}");
                        DumpObjectProperties(item,sw,"    ",2);
                        // Stops after 100 listed items; null items are skipped before the counter
                        // moves, so they do not count toward the cap.
                        i++; if(i>=100) { sw.WriteLine("  ... truncated ..."); break; }
                    }
                }
                else if(value!=null && value is not string && !value.GetType().IsPrimitive && !value.GetType().IsEnum)
                {
                    DumpObjectProperties(value,sw,"  ",1);
                }
            } catch(System.Exception ex) { sw.WriteLine(name+" ERROR: "+ex.Message); }
        }
    }
    /// <summary>
    /// Recursive dump where depth is the number of levels still allowed: 0 prints properties
    /// without expanding them, and a negative depth returns at once. Indexed properties are skipped
    /// because GetValue would need index arguments, and null values are not printed.
    /// </summary>
    static void DumpObjectProperties(object obj,StreamWriter sw,string indent,int depth)
    {
        if(obj==null||depth<0) return;
        var t=obj.GetType();
        foreach(var p in t.GetProperties())
        {
            if(!p.CanRead||p.GetIndexParameters().Length!=0) continue;
            try
            {
                var value=p.GetValue(obj);
                if(value==null) continue;
                var vt=value.GetType();
                sw.WriteLine(indent+p.Name+" = "+value);
                if(depth>0)
                {
                    if(value is System.Collections.IEnumerable en && !(value is string))
                    {
                        int i=0;
                        foreach(var item in en)
                        {
                            if(item==null) continue;
                            sw.WriteLine(indent+"  ["+i+"] "+item.GetType().FullName+": "+item);
                            if(!item.GetType().IsPrimitive && !(item is string)) DumpObjectProperties(item,sw,indent+"    ",depth-1);
                            // Each collection shows at most 50 non-null items per level.
                            i++; if(i>=50) { sw.WriteLine(indent+"  ... truncated ..."); break; }
                        }
                    }
                    else if(!vt.IsPrimitive && !vt.IsEnum && !(value is string) && p.Name.IndexOf("Owner",System.StringComparison.OrdinalIgnoreCase)<0 && p.Name.IndexOf("Document",System.StringComparison.OrdinalIgnoreCase)<0)
                    {
                        DumpObjectProperties(value,sw,indent+"  ",depth-1);
                    }
                }
            } catch {}
        }
    }
    /// <summary>
    /// Starts from true and returns false only on positive evidence: IsInvisible set, a layer with
    /// IsOn or PlotFlag false, or a type name containing attributedefinition, viewport or layout.
    /// Any exception leaves the entity included.
    /// </summary>
    static bool IsOutputEntity(object e)
    {
        if(e==null) return false;
        try
        {
            var t=e.GetType();
            var inv=GetProp(e,"IsInvisible");
            // The bool patterns mean a missing or non-bool property never excludes an entity.
            if(inv is bool bInv && bInv) return false;
            var layerObj=GetProp(e,"Layer");
            if(layerObj!=null)
            {
                var iOn=GetProp(layerObj,"IsOn");
                if(iOn is bool on && !on) return false;
                var plot=GetProp(layerObj,"PlotFlag");
                if(plot is bool p && !p) return false;
            }
            var typeName=t.Name.ToLowerInvariant();
            if(typeName.Contains("attributedefinition")) return false;
            if(typeName.Contains("viewport") || typeName.Contains("layout")) return false;
        }
        catch {}
        return true;
    }
    /// <summary>
    /// Recursion stops past depth 20. A nested group's transform is combined with the current one
    /// through Then before descending, and points with NaN or infinite coordinates are dropped.
    /// </summary>
    static void CollectRenderablePoints(IEnumerable<object> entities,Tx tx,List<Pt> pts,int depth)
    {
        if(depth>20) return;
        foreach(var e in entities)
        {
            if(e==null || !IsOutputEntity(e)) continue;
            IEnumerable<object> nested; Tx ntx;
            if(TryGetNested(e,out nested,out ntx)) { CollectRenderablePoints(nested,ntx.Then(tx),pts,depth+1); continue; }
            // If EntityPoints throws midway, points already added from that entity are kept and
            // its remaining points are lost.
            try { foreach(var raw in EntityPoints(e)) { var p=tx.Apply(raw); if(!double.IsNaN(p.X)&&!double.IsNaN(p.Y)&&!double.IsInfinity(p.X)&&!double.IsInfinity(p.Y)) pts.Add(p); } } catch {}
        }
    }
    /// <summary>
    /// Returns current unless there is clear evidence of outliers and the trimmed box is a real
    /// improvement; any exception also returns current.
    /// </summary>
    static Bounds ComputeRobustRenderableBounds(List<object> model,Bounds current)
    {
        try
        {
            var pts=new List<Pt>(8192);
            CollectRenderablePoints(model,Tx.Identity,pts,0);
            // Below 30 points the percentiles are too coarse to trust, so nothing is trimmed.
            if(pts.Count<30) return current;
            var xs=pts.Select(p=>p.X).OrderBy(x=>x).ToList();
            var ys=pts.Select(p=>p.Y).OrderBy(y=>y).ToList();
            double rawW=xs[xs.Count-1]-xs[0], rawH=ys[ys.Count-1]-ys[0];
            // Linear-interpolated percentile on a sorted list: with 200 values and q=0.01,
            // pos=1.99, giving a[1]+0.99*(a[2]-a[1]); with 101 values pos=1.0 returns a[1]
            // exactly.
            double Q(List<double> a,double q){ double pos=(a.Count-1)*q; int lo=(int)Math.Floor(pos), hi=(int)Math.Ceiling(pos); if(lo==hi)return a[lo]; return a[lo]+(a[hi]-a[lo])*(pos-lo); }
            double minX=Q(xs,0.01), maxX=Q(xs,0.99), minY=Q(ys,0.01), maxY=Q(ys,0.99);
            // The 1e-9 floor keeps the ratios below finite when every point shares one coordinate.
            double qW=Math.Max(1e-9,maxX-minX), qH=Math.Max(1e-9,maxY-minY);
            // If the 1st–99th percentile span is 0..100 but one point sits at 500, rawW/qW=5,
            // which is at least 3, so outliers are assumed.
            bool outlierLikely=(rawW/qW>=3.0)||(rawH/qH>=3.0);
            if(!outlierLikely) return current;
            // Pads 2.5% of the percentile span on each side: qW=100 gives 2.5, so 0..100 becomes
            // -2.5..102.5.
            double padX=qW*0.025, padY=qH*0.025;
            var robust=new Bounds(minX-padX,minY-padY,maxX+padX,maxY+padY);
            double curArea=Math.Max(1e-9,current.Width*current.Height), robustArea=Math.Max(1e-9,robust.Width*robust.Height);
            // A trim that saves less than 2% of the area is not worth changing the bounds.
            if(robustArea>=curArea*0.98) return current;
            double cx=(current.MinX+current.MaxX)/2.0, cy=(current.MinY+current.MaxY)/2.0;
            // The robust box is rejected if it does not contain the centre of the current bounds.
            if(cx<robust.MinX||cx>robust.MaxX||cy<robust.MinY||cy>robust.MaxY) return current;
            return robust;
        }
        catch { return current; }
    }
    /// <summary>
    /// Writes "&lt;stem&gt;.coverage.txt" in the PDF's folder. It walks every entity, without the
    /// IsOutputEntity filter, counting type names, types found below the top level, and layer
    /// names, then sets those totals beside stats.Rendered.
    /// </summary>
    static void WriteEntityCoverage(IEnumerable<object> model,string outputPdf,Stats stats)
    {
        // Blank or whitespace keys are counted under "<vuoto>".
        void Inc(Dictionary<string,int> d,string k){ if(string.IsNullOrWhiteSpace(k))k="<vuoto>"; d[k]=d.TryGetValue(k,out int v)?v+1:1; }
        try
        {
            // For a bare file name GetDirectoryName returns an empty string, so the report goes to
            // the current directory; "." only covers null.
            string dir=Path.GetDirectoryName(outputPdf)??".";
            string stem=Path.GetFileNameWithoutExtension(outputPdf);
            string rep=Path.Combine(dir,stem+".coverage.txt");
            // Case-insensitive keys merge names that differ only in case.
            var all=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            var nested=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            var layers=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            void Walk(IEnumerable<object> entities,int depth)
            {
                if(depth>24) return;
                foreach(var e in entities)
                {
                    if(e==null) continue;
                    string typ=e.GetType().Name; Inc(all,typ); if(depth>0) Inc(nested,typ);
                    try
                    {
                        var layer=GetProp(e,"Layer");
                        // Uses the layer's Name, falling back to the layer's own ToString and then
                        // to "<nessun layer>".
                        string ln=GetProp(layer,"Name")?.ToString()??layer?.ToString()??"<nessun layer>";
                        Inc(layers,ln);
                    } catch {}
                    IEnumerable<object> child; Tx tx;
                    if(TryGetNested(e,out child,out tx)) Walk(child,depth+1);
                }
            }
            Walk(model,0);
            using(var sw=new StreamWriter(rep,false,System.Text.Encoding.UTF8))
            {
                sw.WriteLine("MinoLix CAD Engine Smart Fit 2.3");
                sw.WriteLine("================================");
                sw.WriteLine();
                sw.WriteLine("ENTITA TOTALI (incluse annidate):");
                foreach(var kv in all.OrderByDescending(k=>k.Value).ThenBy(k=>k.Key)) sw.WriteLine($"  {kv.Key}: {kv.Value}");
                sw.WriteLine();
                sw.WriteLine("ENTITA ANNIDATE NEI BLOCCHI:");
                foreach(var kv in nested.OrderByDescending(k=>k.Value).ThenBy(k=>k.Key)) sw.WriteLine($"  {kv.Key}: {kv.Value}");
                sw.WriteLine();
                sw.WriteLine("ENTITA LETTE DAL RENDERER (stats.Seen):");
                foreach(var kv in stats.Seen.OrderByDescending(k=>k.Value).ThenBy(k=>k.Key)) sw.WriteLine($"  {kv.Key}: {kv.Value}");
                sw.WriteLine();
                sw.WriteLine("ENTITA RENDERIZZATE (stats.Rendered):");
                foreach(var kv in stats.Rendered.OrderByDescending(k=>k.Value).ThenBy(k=>k.Key)) sw.WriteLine($"  {kv.Key}: {kv.Value}");
                sw.WriteLine();
                sw.WriteLine("COPERTURA PER TIPO:");
                foreach(var kv in all.OrderByDescending(k=>k.Value).ThenBy(k=>k.Key))
                {
                    // A type missing from Rendered reads as 0; 40 found and 30 rendered prints
                    // 75.0%.
                    stats.Rendered.TryGetValue(kv.Key,out int r);
                    double pct = kv.Value>0 ? 100.0*r/kv.Value : 0;
                    sw.WriteLine($"  {kv.Key}: totale={kv.Value} | renderizzate={r} | copertura={pct:0.0}%");
                }
                sw.WriteLine();
                sw.WriteLine("TIPI CON COPERTURA ZERO:");
                foreach(var kv in all.OrderByDescending(k=>k.Value)) { stats.Rendered.TryGetValue(kv.Key,out int r); if(r==0) sw.WriteLine($"  {kv.Key}: {kv.Value}"); }
                sw.WriteLine();
                sw.WriteLine("LAYER PIU POPOLATI:");
                // Only the 80 most populated layers are listed.
                foreach(var kv in layers.OrderByDescending(k=>k.Value).Take(80)) sw.WriteLine($"  {kv.Key}: {kv.Value}");
                System.Console.WriteLine("Coverage report: "+rep);
            }
        }
        catch(System.Exception ex) { System.Console.WriteLine("ERRORE COVERAGE: "+ex.Message); }
    }
    /// <summary>
    /// Prefers the block's Name, then the entity's BlockName, then its Name, then the block's
    /// ToString, and finally "&lt;senza nome&gt;", which is also returned on any exception.
    /// </summary>
    static string GetBlockName(object e,object block)
    {
        try
        {
            var b=GetProp(block,"Name") ?? GetProp(e,"BlockName") ?? GetProp(e,"Name");
            return b?.ToString()??block?.ToString()??"<senza nome>";
        } catch { return "<senza nome>"; }
    }
}
}
