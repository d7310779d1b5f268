/*
 * Chooses the page region to print from a drawing's entities. Entities are split into geometry and
 * text; percentiles of the geometry centres set the scale, and boxes that lie within a gap of each
 * other are joined into groups by a sweep along X. The highest-scored group is then grown with
 * nearby groups, a halo of geometry and close text, and the result is padded. A padded fallback is
 * returned when there is too little geometry, the result covers too little, or anything throws.
 * Also holds the report writer, the print settings, a reference-keyed bounds cache and the small
 * geometry types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MinoLix.CADtoPDF;

internal static partial class Program
{
    /// <summary>
    /// Returns padded bounds of the main view, or the fallback padded by 4.5% whenever detection
    /// gives up.
    /// </summary>
    private static Bounds ComputePrintableSmartBounds(List<object> model, Bounds fallback)
    {
        try
        {
            var geom = new List<(object Entity, Bounds B, double Cx, double Cy, double Area)>();
            var text = new List<(object Entity, Bounds B, double Cx, double Cy, double Area)>();

            foreach (var e in model)
            {
                if (e is null || !IsOutputEntity(e)) continue;
                // Width and Height are floored at 1e-9, so this test drops boxes whose extent is
                // zero or inverted on either axis.
                Bounds? b = GetRootBoundsCached(e);
                if (b is null || b.Width <= 1e-9 || b.Height <= 1e-9) continue;

                // Each item keeps its box, centre and area, with the area floored so that later
                // ratios never divide by zero.
                var item = (e, b, (b.MinX + b.MaxX) / 2.0, (b.MinY + b.MaxY) / 2.0, Math.Max(1e-9, b.Width * b.Height));
                if (IsTextLikeEntity(e)) text.Add(item); else geom.Add(item);
            }

            // With fewer than four geometry boxes there is nothing to cluster reliably.
            if (geom.Count < 4) return PadBounds(fallback, 0.045);

            var xs = geom.Select(g => g.Cx).OrderBy(v => v).ToList();
            var ys = geom.Select(g => g.Cy).OrderBy(v => v).ToList();

            // Percentile with linear interpolation over a sorted, non-empty list: for five values
            // and q=0.98, pos=3.92, so the result is v[3]+0.92*(v[4]-v[3]).
            double Q(List<double> v, double q)
            {
                double pos = (v.Count - 1) * q;
                int lo = (int)Math.Floor(pos);
                int hi = (int)Math.Ceiling(pos);
                if (lo == hi) return v[lo];
                return v[lo] + (v[hi] - v[lo]) * (pos - lo);
            }

            // Using the 2% and 98% centres keeps a few far-off stray entities from inflating the
            // scale.
            double qMinX = Q(xs, 0.02), qMaxX = Q(xs, 0.98);
            double qMinY = Q(ys, 0.02), qMaxY = Q(ys, 0.98);
            double qW = Math.Max(1e-9, qMaxX - qMinX);
            double qH = Math.Max(1e-9, qMaxY - qMinY);

            double diag = Math.Sqrt(qW * qW + qH * qH);
            // Early CAD drawings are often made of many small independent edges.
            // The gap must be large relative to the main drawing, not relative to the smallest lines,
            // otherwise the coverage check at the end can wrongly discard the scene.
            double gap = Math.Max(diag * 0.018, Math.Min(qW, qH) * 0.028);

            int n = geom.Count;
            // Every box starts as its own root; Union and Find later give boxes in one group the
            // same root.
            var parent = Enumerable.Range(0, n).ToArray();
            var rank = new byte[n];

            bool Related(Bounds ba, Bounds bb, double extra)
                => ba.MaxX + extra >= bb.MinX && bb.MaxX + extra >= ba.MinX &&
                   ba.MaxY + extra >= bb.MinY && bb.MaxY + extra >= ba.MinY;

            // Path halving keeps the trees flat; the lower-ranked root goes under the higher.
            int Find(int x)
            {
                while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
                return x;
            }

            void Union(int a, int b)
            {
                int ra = Find(a), rb = Find(b);
                if (ra == rb) return;
                if (rank[ra] < rank[rb]) (ra, rb) = (rb, ra);
                parent[rb] = ra;
                if (rank[ra] == rank[rb]) rank[ra]++;
            }

            // Primary is the group's box as a percentage of the core area; Count takes the members
            // whose diagonal reaches 1% of diag, Small the smaller rest, Texts the text centred in
            // the box, and Text that text's share of it plus the members.
            (List<int> E, Bounds B, (double Primary, int Count, int Small, int Texts, double Text) S, double Sum, double Percentile98, double Score) Summarize(List<int> members)
            {
                Bounds box = geom[members[0]].B;
                foreach (int m in members) box = Merge(box, geom[m].B);
                var diagonals = members.Select(m => Math.Sqrt(geom[m].B.Width * geom[m].B.Width + geom[m].B.Height * geom[m].B.Height)).OrderBy(v => v).ToList();
                int count = diagonals.Count(d => d >= diag * 0.01);
                int texts = text.Count(t => t.Cx >= box.MinX && t.Cx <= box.MaxX && t.Cy >= box.MinY && t.Cy <= box.MaxY);
                double primary = box.Width * box.Height / (qW * qH) * 100.0;
                double textShare = (double)texts / (texts + members.Count);
                // Many sizeable members over a wide box rank first; text-heavy groups fall back.
                double score = count * (1.0 + Math.Log(1.0 + primary)) * (1.0 - 0.5 * textShare);
                return (members, box, (primary, count, members.Count - count, texts, textShare), members.Sum(m => geom[m].Area), Q(diagonals, 0.98) / diag * 100.0, score);
            }

            // Boxes are visited in MinX order, so once an earlier box's MaxX+gap falls short of
            // the current MinX it can never reach a later box and can leave the active list.
            int[] xOrder = Enumerable.Range(0, n).OrderBy(i => geom[i].B.MinX).ToArray();
            var active = new List<int>(Math.Min(n, 256));
            int processed = 0;
            int progressMod = Math.Max(1, n / 20);
            foreach (int i in xOrder)
            {
                double minX = geom[i].B.MinX;
                int write = 0;
                // In-place compaction keeps the surviving active boxes in order without
                // allocating.
                for (int a = 0; a < active.Count; a++)
                {
                    int id = active[a];
                    if (geom[id].B.MaxX + gap >= minX) active[write++] = id;
                }
                if (write < active.Count) active.RemoveRange(write, active.Count - write);

                foreach (int j in active)
                {
                    var bj = geom[j].B; var bi = geom[i].B;
                    // Quick rejection on Y; passing boxes are then checked on both axes with the
                    // gap added.
                    if (bj.MaxY + gap < bi.MinY || bi.MaxY + gap < bj.MinY) continue;
                    if (Related(bj, bi, gap)) Union(i, j);
                }

                active.Add(i);
                processed++;
                // Progress runs from 36 to 58 and is reported about twenty times, plus once at the
                // end.
                if (processed == n || processed % progressMod == 0)
                    ReportProgress(36 + (int)Math.Round(22.0 * processed / Math.Max(1, n)), $"Analisi geometrica SMART: {processed}/{n} entità");
            }
            ReportProgress(59, "Raggruppamento viste CAD");

            var comps = new Dictionary<int, List<int>>();
            // Boxes that share a Find root form one candidate group.
            for (int i = 0; i < n; i++)
            {
                int r = Find(i);
                if (!comps.TryGetValue(r, out List<int>? lst)) { lst = []; comps[r] = lst; }
                lst.Add(i);
            }
            var candidates = comps.Values.ToList();
            ReportProgress(61, $"Valutazione {candidates.Count} gruppi geometrici");
            List<(List<int> E, Bounds B, (double Primary, int Count, int Small, int Texts, double Text) S, double Sum, double Percentile98, double Score)> ranked =
                candidates.Select(Summarize).ToList();
            // Highest score first; the top group becomes the main view.
            ranked = ranked.OrderByDescending(x => x.Score).ToList();
            ReportProgress(64, "Selezione vista principale");
            if (ranked.Count == 0) return PadBounds(fallback, 0.045);

            // Scegli la vista principale reale, non il contenitore di tutto.
            var main = ranked[0];
            Bounds selected = main.B;
            double mainArea = Math.Max(1e-9, main.S.Primary);
            int selectedEntities = main.E.Count;

            // Groups are checked in score order against the growing selection, so a group merged
            // early can bring later ones within reach.
            for (int r = 1; r < ranked.Count; r++)
            {
                var cand = ranked[r];
                // Per-axis distance between boxes, zero when they overlap: a selection spanning X
                // 0..100 and a group spanning 130..150 give gapX=30.
                double gapX = Math.Max(0, Math.Max(selected.MinX - cand.B.MaxX, cand.B.MinX - selected.MaxX));
                double gapY = Math.Max(0, Math.Max(selected.MinY - cand.B.MaxY, cand.B.MinY - selected.MaxY));
                double gapDist = Math.Sqrt(gapX * gapX + gapY * gapY);
                double areaRatio = cand.S.Primary / mainArea;
                bool geomBig = cand.S.Count >= 2 || cand.S.Primary >= 10.0;
                // && binds tighter than ||, so a group is textually poor when Text>0.86 with fewer
                // than 3 counted, or Text>0.74 with none.
                bool textuallyPoor = cand.S.Text > 0.86 && cand.S.Count < 3 || cand.S.Text > 0.74 && cand.S.Count == 0;
                bool meaningfulBBox = cand.Percentile98 <= 12.0 || !(cand.S.Count < 4);

                // Three tiers: within 22% of diag, areaRatio>=0.07 or Count>=3 is enough; within
                // 48%, areaRatio>=0.18 or Count>=6 is needed; within 65%, Count>=5 and Primary>=18
                // are needed, without the size and box checks.
                bool merge =
                    geomBig && !textuallyPoor && meaningfulBBox && gapDist <= diag * 0.22 && (areaRatio >= 0.07 || cand.S.Count >= 3) ||
                    geomBig && !textuallyPoor && meaningfulBBox && gapDist <= diag * 0.48 && (areaRatio >= 0.18 || cand.S.Count >= 6) ||
                    !textuallyPoor && cand.S.Count >= 5 && cand.S.Primary >= 18.0 && gapDist <= diag * 0.65;

                if (merge)
                {
                    selected = Merge(selected, cand.B);
                    selectedEntities += cand.E.Count;
                }
            }

            // The halo is 7% of the selected size per axis, with a floor of 1.2% of diag: a width
            // of 800 with diag 1118 gives 56.
            double haloX = Math.Max(selected.Width * 0.07, diag * 0.012);
            double haloY = Math.Max(selected.Height * 0.07, diag * 0.012);
            bool InHalo(Bounds b) =>
                b.MinX >= selected.MinX - haloX && b.MaxX <= selected.MaxX + haloX &&
                b.MinY >= selected.MinY - haloY && b.MaxY <= selected.MaxY + haloY;
            foreach (var g in geom)
            {
                if (InHalo(g.B)) selected = Merge(selected, g.B);
            }

            // Le note laterali/tecniche restano quasi sempre nel frame visibile.
            // Le etichette lontanissime o indipendenti restano escluse.
            double textProx = Math.Max(selected.Width, selected.Height) * 0.032;
            // The selection grows as text is merged, so text reached only through other text is
            // included too.
            foreach (var t in text)
            {
                bool inText =
                    selected.MaxX + textProx >= t.B.MinX &&
                    t.B.MaxX + textProx >= selected.MinX &&
                    selected.MaxY + textProx >= t.B.MinY &&
                    t.B.MaxY + textProx >= selected.MinY;
                if (inText) selected = Merge(selected, t.B);
            }

            double fbArea = Math.Max(1e-9, fallback.Width * fallback.Height);
            double selectedCoverage = Math.Max(1e-9, selected.Width * selected.Height) / fbArea;
            // Falls back when the selection covers under 1% of the fallback area, or holds too few
            // grouped entities: with 1200 geometry boxes at least 12 are needed. Halo and text
            // additions do not count here.
            if (selectedCoverage < 0.010 || selectedEntities < Math.Max(3, geom.Count / 100))
                return PadBounds(fallback, 0.045);

            double aspect = selected.Width / Math.Max(1e-9, selected.Height);
            // Wider shapes get slimmer margins: an aspect above 2.2 gets 4%, above 1.55 gets 5%,
            // and anything else 5.5%. A 3000x1000 view gets 4%.
            double marginPercent = aspect > 2.2 ? 0.040 : (aspect > 1.55 ? 0.050 : 0.055);

            return PadBounds(selected, marginPercent);
        }
        catch
        {
            return PadBounds(fallback, 0.045);
        }
    }

    private static void WritePrintableEntityReport(IEnumerable<object> model, string outputPdf)
    {
        // Any failure while writing the report is swallowed, so it never affects the PDF output.
        try
        {
            int total = 0, attdef = 0, stampable = 0;
            foreach (var e in model)
            {
                if (e is null) continue;
                total++;
                // The type name is matched without regard to case.
                if (e.GetType().Name.ToLowerInvariant().Contains("attributedefinition")) attdef++;
                if (IsOutputEntity(e)) stampable++;
            }
            // The report sits next to the PDF: out/plan.pdf gives out/plan.smart210.txt.
            string report = Path.Combine(Path.GetDirectoryName(outputPdf) ?? ".", Path.GetFileNameWithoutExtension(outputPdf) + ".smart210.txt");
            File.WriteAllText(report, $"MinoLix CAD Engine Smart Fit 2.10.2.2\nTop-level entities: {total}\nAttributeDefinition escluse: {attdef}\nEntita stampabili: {stampable}\n");
        }
        catch {}
    }

    private static bool ForceMonochrome = true;
    private static string PaperSetting = "A4";
    private static string OrientationSetting = "auto";
    private static string FitSetting = "smart";
    /// <summary>
    /// Reference equality keeps distinct entities apart even when they compare equal by value.
    /// </summary>
    private static readonly Dictionary<object, Bounds> RootBoundsCache = new Dictionary<object, Bounds>(ReferenceEqualityComparer.Instance);

    private static double Area(Bounds? b)
    {
        // Null counts as empty; a non-null box has area at least 1e-18 because of the floored
        // sides.
        if (b is not null) return b.Width * b.Height;
        return 0.0;
    }

    /// <summary>
    /// Largest absolute coordinate on either axis, or zero for null.
    /// </summary>
    private static double MaxAbsCoordinate(Bounds? b)
    {
        if (b is null) return 0.0;
        return Math.Max(Math.Max(Math.Abs(b.MinX), Math.Abs(b.MaxX)), Math.Max(Math.Abs(b.MinY), Math.Abs(b.MaxY)));
    }

    private sealed record Pt(double X, double Y);

    /// <summary>
    /// Sides are floored at 1e-9 so callers can divide by them; Add returns a new box grown to
    /// include the point.
    /// </summary>
    private sealed record Bounds(double MinX, double MinY, double MaxX, double MaxY)
    {
        public double Width => Math.Max(1e-9, MaxX - MinX);
        public double Height => Math.Max(1e-9, MaxY - MinY);

        public Bounds Add(Pt p) => new Bounds(Math.Min(MinX, p.X), Math.Min(MinY, p.Y), Math.Max(MaxX, p.X), Math.Max(MaxY, p.Y));
    }

    /// <summary>
    /// Affine transform mapping (x,y) to (A*x+C*y+E, B*x+D*y+F).
    /// </summary>
    private readonly record struct Tx(double A, double B, double C, double D, double E, double F)
    {
        public static Tx Identity => new Tx(1, 0, 0, 1, 0, 0);

        public Pt Apply(Pt p) => new Pt(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);

        /// <summary>
        /// Applies this transform first and n second: Translate(10,0).Then(Scale(2,2)) maps (1,0)
        /// through (11,0) to (22,0).
        /// </summary>
        public Tx Then(Tx n) => new Tx(
            n.A * A + n.C * B,
            n.B * A + n.D * B,
            n.A * C + n.C * D,
            n.B * C + n.D * D,
            n.A * E + n.C * F + n.E,
            n.B * E + n.D * F + n.F);

        public static Tx Translate(double x, double y) => new Tx(1, 0, 0, 1, x, y);

        public static Tx Scale(double sx, double sy) => new Tx(sx, 0, 0, sy, 0, 0);

        /// <summary>
        /// Positive degrees turn counter-clockwise when Y points up: 90 maps (1,0) to (0,1).
        /// </summary>
        public static Tx Rotate(double deg)
        {
            double r = deg * Math.PI / 180.0;
            double c = Math.Cos(r);
            double s = Math.Sin(r);
            return new Tx(c, s, -s, c, 0, 0);
        }
    }

    private sealed class Stats
    {
        /// <summary>
        /// Starts a missing key at 1 and adds 1 to an existing one.
        /// </summary>
        public void Inc(Dictionary<string, int> d, string k) => d[k] = d.TryGetValue(k, out int v) ? v + 1 : 1;

        /// <summary>
        /// Keys ignore case, so names that differ only in case share one counter.
        /// </summary>
        public readonly Dictionary<string, int> Seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> Rendered = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> Unsupported = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Warnings = new List<string>();
    }

    private sealed record LayoutInfo(string Name, object LayoutObject, List<object> Entities, bool IsModel, double? PaperWidthMm, double? PaperHeightMm);
}
