/*
 * Writes plain-text diagnostic reports beside the output PDF and picks a crop region for the page.
 * Each report walks the entity tree recursively up to depth 24, following block references into
 * their definition entities. Most reports also compose each placement transform onto its parent's,
 * so child bounds are measured in world coordinates. Block, base-point and rotation data are read
 * by probing several candidate property names on the entity and its definition, so differently
 * shaped entity types are accepted. ComputeSmartClusterBounds instead bins top-level entity
 * centers into a grid and grows a connected cluster from the busiest cell. Every routine catches
 * its own exceptions, either printing them or returning the given fallback.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Text;

namespace MinoLix.CADtoPDF;

internal static partial class Program
{
    /// <summary>
    /// Builds one row per block-like reference (type name containing insert, blockreference or
    /// dimension). Each row holds the probed insert point, base point, scales and rotation, plus
    /// child bounds both untransformed and in world space. The rows are written to &lt;pdf
    /// name&gt;.blockdiag.txt, sorted by world area, then by largest absolute coordinate, then in
    /// walk order.
    /// </summary>
    private static void WriteBlockTransformDiagnostic(IEnumerable<object> model, string outputPdf)
    {
        try
        {
            var rows = new List<BlockDiagRow>();

            // Depth-first walk; parentTx carries the accumulated placement of all enclosing
            // references, so each row's world bounds reflect the whole nesting chain.
            void Walk(IEnumerable<object> entities, Tx parentTx, int depth)
            {
                // Recursion stops beyond 24 levels, so a block that references itself, directly or
                // through others, ends after a bounded number of steps instead of overflowing the
                // stack.
                if (depth > 24)
                    return;

                foreach (var e in entities)
                {
                    if (e == null)
                        continue;

                    var type = e.GetType().Name.ToLowerInvariant();

                    if (!(type.Contains("insert") || type.Contains("blockreference") || type.Contains("dimension")))
                        continue;

                    // The definition is looked up under four property names and the first non-null
                    // wins; if none yields an enumerable Entities, the reference and everything
                    // nested under it is skipped.
                    var def = GetProp(e, "Block")
                           ?? GetProp(e, "BlockRecord")
                           ?? GetProp(e, "BlockTableRecord")
                           ?? GetProp(e, "BlockEntity");

                    if (GetProp(def, "Entities") is not System.Collections.IEnumerable defEntsEnum)
                        continue;

                    // Null children are dropped and an empty definition is skipped, so every row
                    // has at least one child.
                    var children = new List<object>();
                    foreach (var c in defEntsEnum)
                        if (c != null)
                            children.Add(c);

                    if (children.Count == 0)
                        continue;

                    // Defaults describe an identity placement: insert and base at the origin, unit
                    // scale, no rotation; any property that cannot be read keeps its default.
                    double insX = 0, insY = 0;
                    double baseX = 0, baseY = 0;
                    double scaleX = 1, scaleY = 1;
                    double rot = 0;

                    if (TryAnyPoint(e, out var ip, "InsertPoint", "InsertionPoint", "Position", "Location"))
                    {
                        insX = ip.X;
                        insY = ip.Y;
                    }

                    if (def != null)
                    {
                        if (TryAnyPoint(def, out var bp, "BasePoint", "Origin", "InsertionBasePoint"))
                        {
                            baseX = bp.X;
                            baseY = bp.Y;
                        }
                    }

                    // X scale prefers a per-axis property and falls back to a uniform Scale or
                    // ScaleFactor; if none is found it stays 1.
                    if (TryDouble(e, "XScale", out var sx) ||
                        TryDouble(e, "ScaleX", out sx) ||
                        TryDouble(e, "XScaleFactor", out sx))
                    {
                        scaleX = sx;
                    }
                    else if (TryDouble(e, "Scale", out sx) ||
                             TryDouble(e, "ScaleFactor", out sx))
                    {
                        scaleX = sx;
                    }

                    // Y scale follows the same order, and when nothing is found it copies the X
                    // scale, so a reference with only XScale set scales uniformly.
                    if (TryDouble(e, "YScale", out var sy) ||
                        TryDouble(e, "ScaleY", out sy) ||
                        TryDouble(e, "YScaleFactor", out sy))
                    {
                        scaleY = sy;
                    }
                    else if (TryDouble(e, "Scale", out sy) ||
                             TryDouble(e, "ScaleFactor", out sy))
                    {
                        scaleY = sy;
                    }
                    else
                    {
                        scaleY = scaleX;
                    }

                    // A scale within 1e-12 of zero is replaced by 1 so the block is not collapsed
                    // to a line or point; the row then reports 1 rather than the stored value.
                    if (Math.Abs(scaleX) < 1e-12)
                        scaleX = 1;
                    if (Math.Abs(scaleY) < 1e-12)
                        scaleY = 1;

                    // Rotation comes from the first readable of three property names and is forced
                    // to 0 if none is found; it is read in radians, as TryGetNested reads it, and
                    // turned into the degrees Tx.Rotate takes.
                    if (!TryDouble(e, "Rotation", out rot) &&
                        !TryDouble(e, "RotationAngle", out rot) &&
                        !TryDouble(e, "Angle", out rot))
                    {
                        rot = 0;
                    }

                    // Questo è il calcolo CONCETTUALE corretto del basepoint:
                    //
                    // localExtentSenzaInsertNéRotation =
                    //     contenuto.Transform(-Base.X, -Base.Y)
                    //              .Transform(ScaleX, ScaleY)
                    //              .Transform(Rotation)
                    //
                    // poi:
                    //
                    // + Insert traslazione
                    //
                    // Poi il risultato va composto col parent/world.
                    var localBounds = ComputeBounds(children, Tx.Identity, new Stats(), 0);

                    // The steps are chained with Then in this order: base point to origin, scale,
                    // rotate, move to the insert point. With base (10,0), scale 2, no rotation and
                    // insert (100,50), child point (12,3) becomes (2,3), then (4,6), then
                    // (104,56).
                    Tx t = Tx.Translate(-baseX, -baseY);
                    t = t.Then(Tx.Scale(scaleX, scaleY));
                    t = t.Then(Tx.Rotate(rot * 180.0 / Math.PI));
                    t = t.Then(Tx.Translate(insX, insY));

                    // Composing with parentTx afterwards places the block in the coordinates of
                    // its enclosing references; this world transform is handed down so
                    // grandchildren inherit it.
                    Tx world = t.Then(parentTx);
                    // The local bounds above were computed with the identity, so comparing the two
                    // shows how far the placement moved and stretched the raw definition contents.
                    var worldBounds = ComputeBounds(children, world, new Stats(), 0);

                    rows.Add(new BlockDiagRow(
                        depth,
                        GetBlockName(e, def),
                        insX, insY,
                        baseX, baseY,
                        scaleX, scaleY,
                        rot,
                        localBounds,
                        worldBounds,
                        children.Count));

                    // Recursion happens after the row is added, so in the full listing a parent
                    // always precedes its nested references.
                    Walk(children, world, depth + 1);
                }
            }

            // Top-level entities start with the identity transform at depth 0.
            Walk(model, Tx.Identity, 0);

            // A path with no directory part gets "."; the report sits beside the PDF and replaces
            // any earlier one, since append is false.
            var folder = Path.GetDirectoryName(outputPdf) ?? ".";
            var name = Path.GetFileNameWithoutExtension(outputPdf);
            var report = Path.Combine(folder, name + ".blockdiag.txt");

            using var sw = new StreamWriter(report, false, Encoding.UTF8);

            sw.WriteLine("MinoLix CAD Engine Smart Fit 2.3");
            sw.WriteLine("=======================================");
            sw.WriteLine();
            sw.WriteLine($"INSERT/BLOCK TOTALI ANALIZZATI: {rows.Count}");
            sw.WriteLine();

            sw.WriteLine("TOP 40 PER ESTENSIONE MONDO:");
            // Keeps the 40 rows with the largest Area of world bounds; local and world bounds
            // print as "<null>" when ComputeBounds returned nothing.
            foreach (var r in rows.OrderByDescending(r => Area(r.WorldBounds)).Take(40))
            {
                var l = r.LocalBounds == null ? "<null>" :
                    $"{r.LocalBounds.MinX:0.###},{r.LocalBounds.MinY:0.###}->{r.LocalBounds.MaxX:0.###},{r.LocalBounds.MaxY:0.###}";

                var w = r.WorldBounds == null ? "<null>" :
                    $"{r.WorldBounds.MinX:0.###},{r.WorldBounds.MinY:0.###}->{r.WorldBounds.MaxX:0.###},{r.WorldBounds.MaxY:0.###}";

                sw.WriteLine($"depth={r.Depth} | {r.BlockName} | child={r.ChildCount}");
                sw.WriteLine($"  insert=({r.InsertX:0.###},{r.InsertY:0.###}) base=({r.BaseX:0.###},{r.BaseY:0.###}) scale=({r.ScaleX:0.###},{r.ScaleY:0.###}) rot={r.Rotation:0.######}");
                sw.WriteLine("  local=" + l);
                sw.WriteLine("  world=" + w);
                sw.WriteLine($"  worldArea={Area(r.WorldBounds):0.###} maxAbs={MaxAbsCoordinate(r.WorldBounds):0.###}");
            }

            sw.WriteLine();
            sw.WriteLine("TOP 40 PER COORDINATA ASSOLUTA:");
            // Second ranking, by the largest absolute world coordinate, which surfaces references
            // placed far from the origin.
            foreach (var r in rows.OrderByDescending(r => MaxAbsCoordinate(r.WorldBounds)).Take(40))
            {
                var w = r.WorldBounds == null ? "<null>" :
                    $"{r.WorldBounds.MinX:0.###},{r.WorldBounds.MinY:0.###}->{r.WorldBounds.MaxX:0.###},{r.WorldBounds.MaxY:0.###}";

                sw.WriteLine($"{r.BlockName} | depth={r.Depth} | world={w} | maxAbs={MaxAbsCoordinate(r.WorldBounds):0.###}");
            }

            sw.WriteLine();
            sw.WriteLine("TUTTI GLI INSERT:");
            // The full list is numbered in walk order so its entries can be matched against the
            // two rankings.
            int i = 0;
            foreach (var r in rows)
            {
                var l = r.LocalBounds == null ? "<null>" :
                    $"{r.LocalBounds.MinX:0.###},{r.LocalBounds.MinY:0.###}->{r.LocalBounds.MaxX:0.###},{r.LocalBounds.MaxY:0.###}";

                var w = r.WorldBounds == null ? "<null>" :
                    $"{r.WorldBounds.MinX:0.###},{r.WorldBounds.MinY:0.###}->{r.WorldBounds.MaxX:0.###},{r.WorldBounds.MaxY:0.###}";

                sw.WriteLine($"[{i++}] depth={r.Depth} | {r.BlockName} | child={r.ChildCount}");
                sw.WriteLine($"    insert=({r.InsertX:0.###},{r.InsertY:0.###}) base=({r.BaseX:0.###},{r.BaseY:0.###}) scale=({r.ScaleX:0.###},{r.ScaleY:0.###}) rot={r.Rotation:0.######}");
                sw.WriteLine("    local=" + l);
                sw.WriteLine("    world=" + w);
            }

            Console.WriteLine("Block diagnostic: " + report);
        }
        catch (Exception ex)
        {
            // Any failure, including an unwritable report path, is printed with its full stack
            // trace and the caller continues.
            Console.WriteLine("ERRORE BLOCK DIAGNOSTIC: " + ex.ToString());
        }
    }

    /// <summary>
    /// Walks nested references found by TryGetNested, composing each local transform before the
    /// parent's, and counts them. It lists in &lt;pdf name&gt;.nestedfix.txt those whose world
    /// bounds exceed 100000 in absolute value on either axis.
    /// </summary>
    private static void WriteNestedTransformSanity(IEnumerable<object> model, string outputPdf)
    {
        try
        {
            var report = Path.Combine(
                Path.GetDirectoryName(outputPdf) ?? ".",
                Path.GetFileNameWithoutExtension(outputPdf) + ".nestedfix.txt");

            using var sw = new StreamWriter(report, false, Encoding.UTF8);

            sw.WriteLine("MinoLix CAD Engine Smart Fit 2.3");
            sw.WriteLine("================================");
            sw.WriteLine("Regola composizione: local.Then(parent/world)");
            sw.WriteLine();

            // Both counters are captured by the local Walk function and printed once the walk
            // completes.
            int nestedCount = 0;
            int extremeCount = 0;

            void Walk(IEnumerable<object> entities, Tx parent, int depth)
            {
                if (depth > 24) return;

                foreach (var e in entities)
                {
                    if (e == null) continue;

                    // Children and the local transform come from TryGetNested rather than the
                    // type-name filter, so every entity it accepts is counted.
                    if (!TryGetNested(e, out var children, out var local))
                        continue;

                    // Local first, then parent: the composition rule printed in the report header.
                    var world = local.Then(parent);

                    nestedCount++;

                    var b = ComputeBounds(children, world, new Stats(), 0);

                    if (b != null)
                    {
                        // Takes the largest absolute value of the four bound coordinates; for
                        // bounds (-5,0)->(120000,40) it is 120000, so the entry is listed.
                        double maxAbs = Math.Max(
                            Math.Max(Math.Abs(b.MinX), Math.Abs(b.MaxX)),
                            Math.Max(Math.Abs(b.MinY), Math.Abs(b.MaxY))
                        );

                        if (maxAbs > 100000)
                        {
                            extremeCount++;

                            sw.WriteLine($"{e.GetType().Name} depth={depth} world={b.MinX:0.###},{b.MinY:0.###}->{b.MaxX:0.###},{b.MaxY:0.###}");
                        }
                    }

                    // Children are walked even when their own bounds were null or not extreme, so
                    // deeper extremes are still found.
                    Walk(children, world, depth + 1);
                }
            }

            Walk(model, Tx.Identity, 0);

            sw.WriteLine();
            sw.WriteLine($"BLOCCHI ANNIDATI: {nestedCount}");
            sw.WriteLine($"BLOCCHI CON COORDINATE >100000: {extremeCount}");

            Console.WriteLine("Nested fix report: " + report);
        }
        catch (Exception ex)
        {
            // Only the message is printed here, unlike the full trace in the block diagnostic.
            Console.WriteLine("ERRORE NESTED FIX REPORT: " + ex.Message);
        }
    }

    /// <summary>
    /// Counts block references with a non-empty definition and writes &lt;pdf
    /// name&gt;.basepoint.txt. It lists those whose definition base point is off the origin, with
    /// their insert point and rotation, and counts how many are rotated.
    /// </summary>
    private static void WriteBasePointDiagnostic(IEnumerable<object> model, string outputPdf)
    {
        try
        {
            var report = Path.Combine(
                Path.GetDirectoryName(outputPdf) ?? ".",
                Path.GetFileNameWithoutExtension(outputPdf) + ".basepoint.txt");

            using var sw = new StreamWriter(report, false, Encoding.UTF8);

            sw.WriteLine("MinoLix CAD Engine Smart Fit 2.3");
            sw.WriteLine("==================================");
            sw.WriteLine();

            int total = 0;
            int nonZeroBase = 0;
            int rotated = 0;

            // This walk carries no transform, only depth, because the report prints stored values
            // rather than world positions.
            void Walk(IEnumerable<object> entities, int depth)
            {
                if (depth > 24) return;

                foreach (var e in entities)
                {
                    if (e == null) continue;

                    var type = e.GetType().Name.ToLowerInvariant();

                    if (!(type.Contains("insert") || type.Contains("blockreference") || type.Contains("dimension")))
                        continue;

                    var def = GetProp(e, "Block") ?? GetProp(e, "BlockRecord") ?? GetProp(e, "BlockTableRecord") ?? GetProp(e, "BlockEntity");
                    if (GetProp(def, "Entities") is not System.Collections.IEnumerable defEntsEnum)
                        continue;

                    var defEnts = new List<object>();
                    foreach (var x in defEntsEnum)
                        if (x != null)
                            defEnts.Add(x);

                    if (defEnts.Count == 0)
                        continue;

                    // The type filter, definition lookup and empty check match the block
                    // diagnostic, so for the same model this total equals that report's row count.
                    total++;

                    double bx = 0, by = 0;
                    // Base point names are tried one at a time in this order and the first
                    // readable one wins; the list is longer than the block diagnostic's, so the
                    // two reports can show different base points for one definition.
                    foreach (var pname in new[] { "BasePoint", "Origin", "InsertionBasePoint", "Base", "BlockBasePoint", "Position", "Location" })
                    {
                        if (def != null && TryAnyPoint(def, out var bp, pname))
                        {
                            bx = bp.X;
                            by = bp.Y;
                            break;
                        }
                    }

                    double px = 0, py = 0;
                    if (TryAnyPoint(e, out var ip, "InsertPoint", "InsertionPoint", "Position", "Location"))
                    {
                        px = ip.X;
                        py = ip.Y;
                    }

                    double rot = 0;
                    // Only the Rotation property is read here, not the alternative names the block
                    // diagnostic also tries.
                    TryDouble(e, "Rotation", out rot);

                    // A base point counts as non-zero when either coordinate exceeds 1e-9 in
                    // magnitude; only those references get a listing entry.
                    if (Math.Abs(bx) > 1e-9 || Math.Abs(by) > 1e-9)
                    {
                        nonZeroBase++;
                        sw.WriteLine($"depth={depth} | {GetBlockName(e, def)}");
                        sw.WriteLine($"  base=({bx:0.###},{by:0.###}) insert=({px:0.###},{py:0.###}) rot={rot:0.######}");
                    }

                    // The rotated count includes references whose base point is at the origin and
                    // which are therefore not listed.
                    if (Math.Abs(rot) > 1e-9)
                        rotated++;

                    Walk(defEnts, depth + 1);
                }
            }

            Walk(model, 0);

            sw.WriteLine();
            sw.WriteLine($"INSERT TOTALI: {total}");
            sw.WriteLine($"BASEPOINT NON ZERO: {nonZeroBase}");
            sw.WriteLine($"INSERT RUOTATI: {rotated}");

            Console.WriteLine("BasePoint report: " + report);
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERRORE BASEPOINT REPORT: " + ex.Message);
        }
    }

    /// <summary>
    /// Walks nested references found by TryGetNested and counts them. Those whose Rotation property
    /// differs from zero by more than 1e-9 go to &lt;pdf name&gt;.rotation.txt with name, angle and
    /// world bounds.
    /// </summary>
    private static void WriteRotationDiagnostic(IEnumerable<object> model, string outputPdf)
    {
        try
        {
            var report = Path.Combine(
                Path.GetDirectoryName(outputPdf) ?? ".",
                Path.GetFileNameWithoutExtension(outputPdf) + ".rotation.txt");

            using var sw = new StreamWriter(report, false, Encoding.UTF8);

            sw.WriteLine("MinoLix CAD Engine Smart Fit 2.3");
            sw.WriteLine("===================================");
            sw.WriteLine();

            int total = 0;
            int rotated = 0;

            void Walk(IEnumerable<object> entities, Tx parent, int depth)
            {
                if (depth > 24)
                    return;

                foreach (var e in entities)
                {
                    if (e == null)
                        continue;

                    if (!TryGetNested(e, out var children, out var local))
                        continue;

                    total++;

                    double rot = 0;
                    TryDouble(e, "Rotation", out rot);

                    // The world transform is built for every reference, rotated or not, because
                    // the children below need it.
                    var world = local.Then(parent);

                    if (Math.Abs(rot) > 1e-9)
                    {
                        rotated++;

                        // Bounds are computed only for rotated references, so the rest cost no
                        // extra bounds pass.
                        var b = ComputeBounds(children, world, new Stats(), 0);

                        // The definition is looked up only to produce a display name.
                        var def = GetProp(e, "Block")
                               ?? GetProp(e, "BlockRecord")
                               ?? GetProp(e, "BlockTableRecord")
                               ?? GetProp(e, "BlockEntity");

                        sw.WriteLine($"depth={depth} | {GetBlockName(e, def)} | rot={rot:0.######}");
                        // A rotated reference with no computable bounds still gets its header
                        // line, but no world line.
                        if (b != null)
                            sw.WriteLine($"  world={b.MinX:0.###},{b.MinY:0.###}->{b.MaxX:0.###},{b.MaxY:0.###}");
                    }

                    Walk(children, world, depth + 1);
                }
            }

            Walk(model, Tx.Identity, 0);

            sw.WriteLine();
            sw.WriteLine($"INSERT TOTALI: {total}");
            sw.WriteLine($"INSERT RUOTATI: {rotated}");

            Console.WriteLine("Rotation report: " + report);
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERRORE ROTATION REPORT: " + ex.Message);
        }
    }

    /// <summary>
    /// Finds where most elements crowd together. Each top-level output entity becomes a box with
    /// center, area and a capped point count, and the centers are binned into a 12 by 12 grid
    /// spanning their 5th to 95th percentiles. A cluster of adjacent occupied cells is grown from
    /// the best cell. The fallback is returned when there are too few entities, the cluster is too
    /// small, or anything throws.
    /// </summary>
    private static Bounds? ComputeSmartClusterBounds(List<object> model, Bounds fallback)
    {
        try
        {
            var boxes = new List<EntityBox>();

            foreach (var e in model)
            {
                // Only the given list is scanned, with no recursion into blocks; each reference
                // counts as one box from its cached root bounds.
                if (e == null || !IsOutputEntity(e))
                    continue;

                var b = GetRootBoundsCached(e);
                if (b == null)
                    continue;

                double w = b.Width, h = b.Height;
                // Boxes with zero width or height, such as horizontal or vertical lines, are
                // dropped, so they neither count toward nor shape the cluster.
                if (w <= 1e-9 || h <= 1e-9)
                    continue;

                // Points are counted only as a density hint, stopping just above 2000; if
                // enumeration throws, the count reached so far is kept.
                int pointCount = 0;
                try
                {
                    foreach (var _ in EntityPoints(e))
                    {
                        pointCount++;
                        if (pointCount > 2000)
                            break;
                    }
                }
                catch
                {
                }

                double cx = (b.MinX + b.MaxX) / 2;
                double cy = (b.MinY + b.MaxY) / 2;
                double area = w * h;

                boxes.Add(new EntityBox(e, b, area, cx, cy, pointCount));
            }

            // With fewer than 8 usable boxes the grid statistics are not trusted.
            if (boxes.Count < 8)
                return fallback;

            var xs = boxes.Select(b => b.Cx).OrderBy(v => v).ToList();
            var ys = boxes.Select(b => b.Cy).OrderBy(v => v).ToList();

            // Quantile by linear interpolation over a sorted list. With 10 values and q = 0.05, p
            // = 0.45, giving a[0] + 0.45 × (a[1] − a[0]); with 21 values p is exactly 1 and a[1]
            // is returned.
            double Q(List<double> a, double q)
            {
                double p = (a.Count - 1) * q;
                int lo = (int)Math.Floor(p);
                int hi = (int)Math.Ceiling(p);
                if (lo == hi) return a[lo];
                return a[lo] + (a[hi] - a[lo]) * (p - lo);
            }

            // Trimming to the 5th–95th percentile keeps a few distant entities from stretching the
            // grid.
            double minX = Q(xs, 0.05), maxX = Q(xs, 0.95);
            double minY = Q(ys, 0.05), maxY = Q(ys, 0.95);

            // Spans are floored at 1e-9, so centers that all share one X or Y do not cause
            // division by zero.
            double spanX = Math.Max(1e-9, maxX - minX);
            double spanY = Math.Max(1e-9, maxY - minY);

            const int grid = 12;
            var cells = new Dictionary<(int, int), List<EntityBox>>();

            foreach (var bx in boxes)
            {
                // A center at minX + 0.5 × spanX lands in column floor(6) = 6; centers outside the
                // percentile range get indices below 0 or from 12 up and are clamped into the
                // border cells.
                int gx = (int)Math.Floor((bx.Cx - minX) / spanX * grid);
                int gy = (int)Math.Floor((bx.Cy - minY) / spanY * grid);

                gx = Math.Clamp(gx, 0, grid - 1);
                gy = Math.Clamp(gy, 0, grid - 1);

                if (!cells.TryGetValue((gx, gy), out var lst))
                    cells[(gx, gy)] = lst = new List<EntityBox>();

                lst.Add(bx);
            }

            // At least 8 boxes were binned, so this only guards the seed lookup, which would throw
            // on an empty set. In the seed score, one extra box adds 1000, which the area term
            // matches only if summed area grows by ten orders of magnitude; capped point counts
            // add at most 50 per box.
            if (cells.Count == 0)
                return fallback;

            // Parti dalla cella con più pezzi, non solo area.
            var seed = cells
                .OrderByDescending(kv =>
                    kv.Value.Count * 1000.0 +
                    Math.Log10(1.0 + kv.Value.Sum(v => Math.Max(1e-9, v.Area))) * 100.0 +
                    kv.Value.Sum(v => Math.Min(50, v.PointCount)))
                .First()
                .Key;

            // IMPORTANTE: cluster solo CONNESSO.
            var chosenCells = new HashSet<(int, int)> { seed };
            // Breadth-first growth over the eight neighbours of each accepted cell; the seed is
            // accepted unconditionally, any other cell only if it holds boxes and passes the
            // strength test.
            var q = new Queue<(int, int)>();
            q.Enqueue(seed);

            while (q.Count > 0)
            {
                var c = q.Dequeue();

                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (dx == 0 && dy == 0) continue;

                        var c2 = (c.Item1 + dx, c.Item2 + dy);
                        if (c2.Item1 < 0 || c2.Item1 >= grid || c2.Item2 < 0 || c2.Item2 >= grid)
                            continue;

                        if (chosenCells.Contains(c2))
                            continue;

                        // Empty cells are absent from the dictionary, so growth never crosses a
                        // gap of empty cells.
                        if (!cells.ContainsKey(c2))
                            continue;

                        // NIENTE salto di celle vuote.
                        // Salti solo da celle con almeno 2 pezzi oppure area forte.
                        var cellList = cells[c2];
                        // A neighbour qualifies with two or more boxes, or with boxes whose summed
                        // area exceeds 0.2% of the fallback area; for a 1000 × 500 fallback that
                        // is 1000 square units.
                        bool strongEnough = cellList.Count >= 2 ||
                                            cellList.Sum(v => v.Area) > 0.002 * fallback.Width * fallback.Height;

                        if (!strongEnough)
                            continue;

                        chosenCells.Add(c2);
                        q.Enqueue(c2);
                    }
            }

            var chosen = chosenCells
                .SelectMany(k => cells[k])
                .ToList();

            // The cluster must hold at least 4 boxes and at least a twentieth of all boxes; with
            // 200 boxes that means 10.
            if (chosen.Count < Math.Max(4, boxes.Count / 20))
                return fallback;

            // Merging uses the full boxes, not just their centers, so entities reaching out of
            // their cells enlarge the result.
            Bounds? merged = null;
            foreach (var bx in chosen)
                merged = merged == null ? bx.Box : Merge(merged, bx.Box);

            if (merged == null)
                return fallback;

            double clusterArea = merged.Width * merged.Height;
            double fallbackArea = fallback.Width * fallback.Height;

            // A cluster covering under 0.5% of the fallback area is treated as a stray detail
            // rather than the main drawing.
            if (clusterArea / fallbackArea < 0.005)
                return fallback;

            // The accepted cluster is padded by PadBounds with 0.04 before it is returned.
            return PadBounds(merged, 0.04);
        }
        catch
        {
            // Any exception returns the fallback unchanged.
            return fallback;
        }
    }

    /// <summary>
    /// Collects every text-like entity, including those inside nested references, with its height
    /// and world position. It writes &lt;pdf name&gt;.textdiag.txt with the median height, the
    /// entries more than eight times taller than the median, and the 80 tallest.
    /// </summary>
    private static void WriteTextAnomalyReport(IEnumerable<object> model, string outputPdf)
    {
        try
        {
            var rows = new List<(string Type, string Text, double H, double X, double Y)>();

            void Walk(IEnumerable<object> entities, Tx parent, int depth)
            {
                if (depth > 24) return;

                foreach (var e in entities)
                {
                    if (e == null) continue;

                    var name = e.GetType().Name;
                    // An entity that is text-like and also accepted by TryGetNested is both
                    // recorded and walked into.
                    if (IsTextLikeEntity(e))
                    {
                        // Missing text becomes an empty string in the row.
                        TryGetString(e, out var txt);

                        // The position is the first readable of six candidate points and is mapped
                        // with the parent transform only; the text entity's own placement is not
                        // applied.
                        if (TryHeight(e, out var h) && TryAnyPoint(e, out var p, "InsertPoint", "InsertionPoint", "Position", "Location", "FirstAlignmentPoint", "SecondAlignmentPoint"))
                        {
                            var g = parent.Apply(p);
                            rows.Add((name, txt ?? "", h, g.X, g.Y));
                        }
                        else
                        {
                            // Entries without height or position are kept with height 0 and NaN
                            // coordinates, so they count in the total but are left out of the
                            // median.
                            rows.Add((name, txt ?? "", 0, double.NaN, double.NaN));
                        }
                    }

                    if (TryGetNested(e, out var children, out var local))
                        Walk(children, local.Then(parent), depth + 1);
                }
            }

            Walk(model, Tx.Identity, 0);

            var folder = Path.GetDirectoryName(outputPdf) ?? ".";
            var stem = Path.GetFileNameWithoutExtension(outputPdf);
            var report = Path.Combine(folder, stem + ".textdiag.txt");

            // The median ignores zero heights and takes the element at index Count/2, the upper
            // middle for an even count: heights 1, 2, 3, 4 give 3, and no positive heights give 0.
            var hs = rows.Where(r => r.H > 0).Select(r => r.H).OrderBy(v => v).ToList();
            double median = hs.Count == 0 ? 0 : hs[hs.Count / 2];

            using var sw = new StreamWriter(report, false, Encoding.UTF8);
            sw.WriteLine("MinoLix CAD Engine Smart Fit 2.3 - Text/Attribute diagnostic");
            sw.WriteLine("=============================================================");
            sw.WriteLine($"Elementi testo/attributo: {rows.Count}");
            sw.WriteLine($"Altezza mediana: {median:0.###}");
            sw.WriteLine();

            sw.WriteLine("ALTEZZE ANOMALE (>8x mediana):");
            // The threshold is eight times the median but never below 1: a median of 2.5 flags
            // heights above 20, a median of 0.1 flags heights above 1.
            foreach (var r in rows.Where(r => r.H > Math.Max(1, median * 8)).OrderByDescending(r => r.H))
                sw.WriteLine($"{r.Type} | h={r.H:0.###} | pos=({r.X:0.###},{r.Y:0.###}) | {r.Text}");

            sw.WriteLine();
            sw.WriteLine("TOP 80 PER ALTEZZA:");
            // Rows without a height sort after all positive heights and appear only when fewer
            // than 80 taller rows exist.
            foreach (var r in rows.OrderByDescending(r => r.H).Take(80))
                sw.WriteLine($"{r.Type} | h={r.H:0.###} | pos=({r.X:0.###},{r.Y:0.###}) | {r.Text}");

            Console.WriteLine("Text diagnostic: " + report);
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERRORE TEXT DIAGNOSTIC: " + ex.Message);
        }
    }

    /// <summary>
    /// Matches a lower-cased substring of the runtime type name: any name containing text,
    /// attribute, dimension or leader counts, so dimensions match both here and in the block type
    /// filters above.
    /// </summary>
    private static bool IsTextLikeEntity(object e)
    {
        if (e == null) return false;
        var t = e.GetType().Name.ToLowerInvariant();

        return t.Contains("text") ||
               t.Contains("attribute") ||
               t.Contains("dimension") ||
               t.Contains("leader");
    }
}
