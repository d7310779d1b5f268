/*
 * Renders the drawing onto one PDF page. ComputeSmartBounds may shrink the extents by dropping
 * oversized outlying entities. RenderPdf fits those bounds to the page and builds the point
 * mapping. RenderEntities walks the entities, recursing into nested blocks, and sends each to a
 * Draw method chosen by its lowercase type name. Entity data is read by reflection through lists
 * of candidate property names. Every Draw method applies the block transform first and the page
 * mapping second, and returns false when needed properties are missing, which leads to the
 * proxy-geometry fallback and then to the unsupported count in the shared Stats.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DrawingColor = System.Drawing.Color;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using System.Collections;

namespace MinoLix.CADtoPDF;

internal static partial class Program
{
    /// <summary>
    /// Picks the region to fit on the page, falling back to the full extents unless enough evenly
    /// sized entities remain. Example: ten boxes of area 1 plus a frame of area 100 on full area
    /// 100 gives median 1. The frame is dropped because 100 &gt; 20 and 100 &gt; 35. Nine boxes are
    /// kept, which is at least max(4, 3). If their union covers under 75 of the 100, that union is
    /// returned.
    /// </summary>
    private static Bounds ComputeSmartBounds(List<object> entities, Bounds full)
    {
        var boxes = new List<Bounds>();
        foreach (var e in entities)
        {
            var b = GetRootBoundsCached(e);
            // Boxes with near-zero width or height are skipped, so straight horizontal or vertical
            // entities never count toward the six needed.
            if (b is not null && b.Width > 0.00000001 && b.Height > 0.00000001) boxes.Add(b);
        }
        if (boxes.Count < 6) return full;
        var areas = boxes.Select(x => x.Width * x.Height).Where(a => a > 0.000000001).OrderBy(a => a).ToList();
        if (areas.Count < 6) return full;
        // The areas are sorted, so index Count/2 is the middle element; with an even count it is
        // the upper of the two middle values.
        double median = areas[areas.Count / 2];
        double fullArea = full.Width * full.Height;
        // An entity is dropped only when it is both far larger than typical (over 20 times the
        // median) and covers over 35% of the full extents, so a single big but central shape
        // survives.
        var kept = boxes.Where(x => { double a=x.Width*x.Height; return !(a > median * 20 && a > fullArea * 0.35); }).ToList();
        // If too many boxes were dropped, the outlier test is treated as unreliable and the full
        // extents are used.
        if (kept.Count < Math.Max(4, boxes.Count / 3)) return full;
        var keptBounds = kept[0];
        for (int i=1;i<kept.Count;i++) keptBounds = Merge(keptBounds, kept[i]);
        double fitted = (keptBounds.Width * keptBounds.Height) / Math.Max(0.000000001, fullArea);
        // The trimmed bounds are used only when they cut away at least a quarter of the full area;
        // smaller gains keep the full extents.
        if (fitted < 0.75) return keptBounds;
        return full;
    }

    private static void RenderPdf(List<object> entities, Bounds b, string output, Stats stats)
    {
        var doc = new PdfDocument();
        doc.Info.Title = Path.GetFileNameWithoutExtension(output);
        doc.Info.Creator = "MinoLix CAD Converter Test 1.1";
        var page = doc.AddPage();
        page.Size = SelectedPageSize();
        // The orientation follows the bounds' aspect: a drawing at least as wide as it is tall
        // asks for landscape.
        page.Orientation = SelectedOrientation(b.Width >= b.Height);
        using var gfx = XGraphics.FromPdfPage(page);
        const double pageMargin = 12.0;
        double availableWidth = page.Width.Point - pageMargin * 2.0;
        double availableHeight = page.Height.Point - pageMargin * 2.0;
        // Uniform scale, so the drawing is not distorted. Example: 571 by 818 points available and
        // bounds of 100 by 50 give min(5.71, 16.36) = 5.71.
        double scale = Math.Min(availableWidth / b.Width, availableHeight / b.Height);
        // These offsets center the scaled drawing in the leftover space. With the numbers above,
        // ox = 12 and oy = 12 + (818 - 285.5) / 2 = 278.25.
        double ox = pageMargin + (availableWidth - b.Width * scale) / 2.0;
        double oy = pageMargin + (availableHeight - b.Height * scale) / 2.0;
        // XGraphics puts the origin at the top left with y growing downward, so the drawing's y is
        // subtracted from the page height to keep it upright.
        XPoint Map(Pt p) => new(ox + (p.X - b.MinX) * scale, page.Height.Point - (oy + (p.Y - b.MinY) * scale));
        RenderEntities(gfx, entities, Tx.Identity, Map, scale, stats, 0);
        doc.Save(output);
    }

    /// <summary>
    /// Draws each entity and records its outcome in stats. A single entity's exception is caught,
    /// so one bad entity never stops the rest of the page.
    /// </summary>
    private static void RenderEntities(XGraphics gfx, IEnumerable<object> entities, Tx tx, Func<Pt, XPoint> map, double scale, Stats stats, int depth)
    {
        // Caps block recursion, so self-referencing or deeply nested blocks end instead of
        // overflowing the stack; the whole branch below the cap is skipped.
        if (depth > 16) { stats.Warnings.Add("Profondita blocchi >16: ramo ignorato."); return; }
        foreach (var e in entities)
        {
            string type = e.GetType().Name;
            string lower = type.ToLowerInvariant();
            try
            {
                if (TryGetNested(e, out var nested, out var innerTx))
                {
                    // The block's own transform is combined with the current one, so nested
                    // contents land where the enclosing inserts place them. The container is
                    // counted as rendered even if some children were not.
                    RenderEntities(gfx, nested, innerTx.Then(tx), map, scale, stats, depth + 1);
                    stats.Inc(stats.Rendered, type); continue;
                }
                // Attribute definitions are skipped here, before the text branch below would
                // otherwise draw them.
                if (lower.Contains("attributedefinition")) { stats.Inc(stats.Unsupported, type); continue; }
                var color = ResolveEntityColor(e);
                // Hatches keep their color in monochrome mode, so fills do not turn solid black.
                if (ForceMonochrome && !lower.Contains("hatch")) color = XColors.Black;
                var pen = CreatePen(e, scale, color);
                var solidBrush = new XSolidBrush(color);
                bool ok = false;
                // The order of the tests matters because they match substrings. For example,
                // "lwpolyline" ends with "line" but is kept away from DrawLine by the poly check
                // and falls through to the polyline branch.
                if (IsLine(lower)) ok = DrawLine(gfx, e, tx, map, pen);
                else if (lower.Contains("circle")) ok = DrawCircle(gfx, e, tx, map, pen);
                else if (lower == "arc" || (lower.Contains("arc") && !lower.Contains("poly"))) ok = DrawArc(gfx, e, tx, map, pen);
                else if (lower.Contains("ellipse")) ok = DrawEllipse(gfx, e, tx, map, pen);
                else if (lower.Contains("polyline")) ok = DrawPolyline(gfx, e, tx, map, pen);
                else if (lower.Contains("spline")) ok = DrawSplineApprox(gfx, e, tx, map, pen);
                else if (lower.Contains("mtext") || (lower.Contains("text") && !lower.Contains("textstyle") || lower.Contains("attribute"))) ok = DrawText(gfx, e, tx, map, scale, solidBrush);
                else if (lower.Contains("point")) ok = DrawPoint(gfx, e, tx, map, pen);
                else if (lower.Contains("solid") || lower.Contains("face") || lower.Contains("trace")) ok = DrawPolygon(gfx, e, tx, map, pen, solidBrush, true);
                else if (lower.Contains("hatch")) ok = DrawHatch(gfx, e, tx, map, pen, color);
                else if (lower.Contains("dimension")) ok = DrawDimensionFallback(gfx, e, tx, map, scale, pen);
                // Any entity not drawn by its branch, including types matching no branch, gets one
                // more try through its proxy geometry before being counted as unsupported.
                if (!ok) ok = DrawProxyGeometries(gfx, e, tx, map, pen, color);
                if (ok) stats.Inc(stats.Rendered, type); else stats.Inc(stats.Unsupported, type);
            }
            catch (Exception ex) { stats.Inc(stats.Unsupported, type); if (stats.Warnings.Count < 100) stats.Warnings.Add(type + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Accepts "line" and other names ending in "line", but not polylines, splines or names
    /// containing "baseline".
    /// </summary>
    private static bool IsLine(string n) => n == "line" || (n.EndsWith("line") && !n.Contains("poly") && !n.Contains("spline") && !n.Contains("baseline"));
    private static bool DrawLine(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen)
    {
        // Both endpoints must be found, each tried under two property names; otherwise nothing is
        // drawn.
        if (!TryAnyPoint(e, out var a, "StartPoint", "Start") || !TryAnyPoint(e, out var b, "EndPoint", "End")) return false;
        g.DrawLine(pen, map(tx.Apply(a)), map(tx.Apply(b))); return true;
    }
    private static bool DrawCircle(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen)
    {
        if (!TryPoint(e, "Center", out var c) || !TryDouble(e, "Radius", out var r)) return false;
        // Points one radius along x and y are transformed, so a scaled block insert can turn the
        // circle into an axis-aligned ellipse with separate rx and ry.
        var center = tx.Apply(c); var px = tx.Apply(new Pt(c.X + r, c.Y)); var py = tx.Apply(new Pt(c.X, c.Y + r));
        var p = map(center); double rx = Dist(p, map(px)), ry = Dist(p, map(py));
        g.DrawEllipse(pen, p.X - rx, p.Y - ry, rx * 2, ry * 2); return true;
    }
    private static bool DrawArc(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen)
    {
        if (!TryPoint(e, "Center", out var c) || !TryDouble(e, "Radius", out var r) || !TryDouble(e, "StartAngle", out var a1) || !TryDouble(e, "EndAngle", out var a2)) return false;
        // Arcs are drawn as 48 straight segments in world space and transformed point by point, so
        // block transforms bend them correctly.
        int n = 48; double start = a1, end = a2;
        double delta = end - start;
        // The span decides the unit: a span no larger than a full turn plus a small tolerance is
        // read as radians and converted to degrees.
        if (Math.Abs(delta) <= 2*Math.PI + 0.01)
        {
            // Looks like radians: convert to degrees
            start = start * 180.0 / Math.PI;
            end = end * 180.0 / Math.PI;
            delta = end - start;
        }
        // Wraps the sweep to run counterclockwise. For example, start 350 and end 10 give -340,
        // which becomes 20. Equal angles give 360, a full circle.
        if (delta <= 0) delta += 360;
        XPoint? prev = null;
        for (int i = 0; i <= n; i++)
        {
            double a = (start + delta * i / n) * Math.PI / 180.0;
            var wp = new Pt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
            var p = map(tx.Apply(wp));
            if (prev.HasValue) g.DrawLine(pen, prev.Value, p);
            prev = p;
        }
        return true;
    }
    private static bool DrawEllipse(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen)
    {
        if (!TryPoint(e, "Center", out var c)) return false;
        double major = 0, minor = 0, rot = 0;
        // The major axis endpoint is read as a vector from the center. Example: (3, 4) gives major
        // 5 and a rotation of atan2(4, 3), about 0.927 radians.
        if (TryPoint(e, "MajorAxisEndPoint", out var ma) && !(ma.X == 0 && ma.Y == 0))
        {
            major = Math.Sqrt(ma.X * ma.X + ma.Y * ma.Y);
            // rotation is the angle of the major axis vector relative to the ellipse center
            rot = Math.Atan2(ma.Y, ma.X);
        }
        else if (TryDouble(e, "MajorRadius", out var mr)) major = mr;
        if (TryDouble(e, "MinorRadius", out var mir)) minor = mir;
        else if (TryDouble(e, "RadiusRatio", out var ratio)) minor = major * Math.Abs(ratio);
        if (major <= 0) return false;
        if (minor <= 0) minor = major;
        // An elliptical arc runs counterclockwise from its start to its end parameter; without
        // them, or when they span a full turn, the whole ellipse is drawn.
        double t0 = 0, sweep = 2 * Math.PI;
        if (TryDouble(e, "StartParameter", out var sp) && TryDouble(e, "EndParameter", out var ep))
        {
            double span = Math.IEEERemainder(ep - sp, sweep);
            if (Math.Abs(span) > 1e-9) { t0 = sp; sweep = span > 0 ? span : span + sweep; }
        }
        XPoint? prev = null;
        const int segments = 72;
        // 72 segments through 73 points; for a whole ellipse the last step lands back on the
        // first point, closing the outline.
        for (int i = 0; i <= segments; i++)
        {
            double t = t0 + sweep * i / segments;
            double localX = major * Math.Cos(t);
            double localY = minor * Math.Sin(t);
            double worldX = c.X + localX * Math.Cos(rot) - localY * Math.Sin(rot);
            double worldY = c.Y + localX * Math.Sin(rot) + localY * Math.Cos(rot);
            var wp = new Pt(worldX, worldY);
            var p = map(tx.Apply(wp));
            if (prev.HasValue) g.DrawLine(pen, prev.Value, p);
            prev = p;
        }
        return true;
    }
    private static bool DrawPolyline(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen)
    {
        // Preserva IsClosed e bulge.
        if ((GetProp(e, "Vertices") ?? GetProp(e, "Points")) is IEnumerable rawVertices)
        {
            var raw = new List<(Pt p, double bulge)>();
            foreach (var v in rawVertices)
            {
                if (v is null) continue;
                Pt p;
                if (!TryAnyPoint(v, out p, "Location", "Position", "Point"))
                {
                    // Vertices without a named point property are tried as bare X and Y values;
                    // anything else is skipped.
                    if (!TryDouble(v, "X", out var x) || !TryDouble(v, "Y", out var y)) continue;
                    p = new Pt(x, y);
                }
                double bulge = 0;
                TryDouble(v, "Bulge", out bulge);
                raw.Add((p, bulge));
            }
            bool closed = (TryBool(e, "IsClosed", out var isClosed) && isClosed) || (TryBool(e, "Closed", out var fclosed) && fclosed);
            if (raw.Count >= 2)
            {
                // A closed polyline gets one extra segment: with 4 vertices, i runs 0 to 3 and the
                // modulo joins index 3 back to 0. An open one stops at 3 segments.
                int count = closed ? raw.Count : raw.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    var a = raw[i];
                    var b = raw[(i + 1) % raw.Count];
                    DrawBulgeSegment(g, tx, map, pen, a.p, b.p, a.bulge);
                }
                return true;
            }
        }

        var pts = PolylinePoints(e).Select(tx.Apply).Select(map).ToList();
        if (pts.Count < 2) return false;
        for (int i = 1; i < pts.Count; i++) g.DrawLine(pen, pts[i - 1], pts[i]);
        // The closing edge is drawn only with more than two points, so a two-point closed polyline
        // does not retrace its only line.
        if (pts.Count > 2 && ((TryBool(e, "IsClosed", out var isClosedFlag) && isClosedFlag) || (TryBool(e, "Closed", out var closedFlag) && closedFlag))) g.DrawLine(pen, pts[pts.Count - 1], pts[0]);
        return true;
    }

    private static void DrawBulgeSegment(XGraphics g, Tx tx, Func<Pt, XPoint> map, XPen pen, Pt p1, Pt p2, double bulge)
    {
        // ACad/DXF bulge = tan(theta/4). Positivo = arco verso sinistra rispetto al verso p1->p2.
        if (Math.Abs(bulge) < 1e-10) { g.DrawLine(pen, map(tx.Apply(p1)), map(tx.Apply(p2))); return; }
        // Example: p1 (0, 0), p2 (2, 0), bulge 1. Chord 2, theta = π, radius 1. The center offset
        // chord / (2 tan(π/2)) is about 0, so the center is (1, 0).
        double chordDx = p2.X - p1.X, chordDy = p2.Y - p1.Y;
        double chord = Math.Sqrt(chordDx * chordDx + chordDy * chordDy);
        // Coincident endpoints give no chord to build an arc on, so nothing is drawn.
        if (chord < 1e-12) return;
        double theta = 4.0 * Math.Atan(bulge);
        double radius = Math.Abs(chord / (2.0 * Math.Sin(theta / 2.0)));
        double mx = (p1.X + p2.X) / 2.0, my = (p1.Y + p2.Y) / 2.0;
        // The signed distance from the chord midpoint to the center along the left normal.
        double centerOffset = chord / (2.0 * Math.Tan(theta / 2.0));
        // normale sinistra rispetto al verso
        double nx = -chordDy / chord, ny = chordDx / chord;
        double cx = mx + nx * centerOffset;
        double cy = my + ny * centerOffset;
        // The sweep starts at p1's angle about the center and adds theta. In the example it runs
        // from π to 2π, passing (1, -1) and ending at p2.
        double start = Math.Atan2(p1.Y - cy, p1.X - cx);
        // About 18 segments per radian, between 6 and 96. Theta = π gives ceil(56.5) = 57.
        int segs = Math.Clamp((int)Math.Ceiling(Math.Abs(theta) * 18.0), 6, 96);
        Pt prev = p1;
        for (int i = 1; i <= segs; i++)
        {
            double a = start + theta * i / segs;
            Pt next = new(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a));
            g.DrawLine(pen, map(tx.Apply(prev)), map(tx.Apply(next)));
            prev = next;
        }
    }

    private static bool DrawSplineApprox(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen)
    {
        // Splines are approximated by joining the points PolylinePoints returns with straight
        // lines; no curve fitting is done.
        var pts = PolylinePoints(e).Select(tx.Apply).Select(map).ToList();
        if (pts.Count < 2) return false;
        for (int i = 1; i < pts.Count; i++) g.DrawLine(pen, pts[i - 1], pts[i]);
        return true;
    }
    private static bool DrawText(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, double scale, XBrush brush)
    {
        if (!TryAnyPoint(e, out var p, "InsertPoint", "InsertionPoint", "Position", "Location")) return false;
        string text = "";
        // Takes the first non-blank value among the candidate property names.
        foreach (var n in new[] { "Value", "Text", "TextValue", "Contents", "PlainText" })
            if (TryString(e, n, out text) && !string.IsNullOrWhiteSpace(text)) break;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = CleanCadText(text);
        // A missing height falls back to 2.5 drawing units.
        double h = TryDouble(e, "Height", out var hh) ? Math.Abs(hh) : 2.5;
        // The font size in points is the scaled height, clamped to 5–18 for attributes and 5–30
        // otherwise. Example: height 2.5 at scale 4 gives 10 points.
        double size = Math.Clamp(h * scale, 5, e.GetType().Name.ToLowerInvariant().Contains("attribute") ? 18 : 30);
        double rot = 0; TryDouble(e, "Rotation", out rot);
        // Uses the same unit test as arcs: values within a full turn are read as radians and
        // converted, because RotateTransform takes degrees.
        if (Math.Abs(rot) <= 2 * Math.PI + 0.01) rot = rot * 180.0 / Math.PI;
        var q = map(tx.Apply(p));
        string face = "Arial"; var styleObj = GetProp(e, "Style") ?? GetProp(e, "TextStyle");
        // A style name starting with "*" is not used as a font face. If the named face cannot be
        // created, Arial is used instead.
        if (styleObj is not null && TryString(styleObj, "Name", out var sn) && !string.IsNullOrWhiteSpace(sn) && !sn.StartsWith("*")) face = sn;
        XFont font;
        try { font = new XFont(face, size); } catch { font = new XFont("Arial", size); }
        var lines = text.Replace("\r", "").Split('\n');
        void Paint()
        {
            double yy = 0;
            // Blank lines are not drawn but still advance by 1.2 times the size, so line spacing
            // is kept.
            foreach (var line in lines) { if (line.Length > 0) g.DrawString(line, font, brush, new XPoint(0, yy)); yy += size * 1.2; }
        }
        if (Math.Abs(rot) > 0.01)
        {
            g.Save();
            g.TranslateTransform(q.X, q.Y);
            // The angle is negated because the mapping flips y, which reverses the direction of
            // rotation on the page.
            g.RotateTransform(-rot);
            Paint();
            g.Restore();
        }
        else
        {
            // Both branches translate to the insertion point so Paint can draw relative to (0, 0);
            // Save and Restore keep the transform from leaking to later entities.
            g.Save();
            g.TranslateTransform(q.X, q.Y);
            Paint();
            g.Restore();
        }
        return true;
    }

    private static string CleanCadText(string s)
    {
        // \P becomes a newline before the format-code removal below, which would otherwise remove
        // it. Example: "{\fArial;Hi}\PYo" becomes "{\fArial;Hi}\nYo", then "{Hi}\nYo", then
        // "Hi\nYo".
        s = s.Replace("\\P", "\n").Replace("%%d", "°").Replace("%%p", "±").Replace("%%c", "Ø");
        // Removes inline format codes: a backslash, a letter, and everything up to the next
        // semicolon, unless a brace comes first.
        s = Regex.Replace(s, @"\\[A-Za-z][^;{}]*;", "");
        s = s.Replace("{", "").Replace("}", "");
        return s;
    }

    private static bool DrawPoint(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen)
    {
        if (!TryAnyPoint(e, out var p, "Location", "Position")) return false;
        var q = map(tx.Apply(p));
        // The cross is 4 points wide in page units, whatever the drawing scale.
        g.DrawLine(pen, q.X - 2, q.Y, q.X + 2, q.Y);
        g.DrawLine(pen, q.X, q.Y - 2, q.X, q.Y + 2);
        return true;
    }
    private static bool DrawPolygon(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen, XBrush brush, bool fill)
    {
        var pts = new List<Pt>();
        // Corners are collected in this fixed order, and the outline joins them in that order,
        // but for a SOLID or TRACE, whose outline runs first, second, fourth, third corner.
        foreach (var n in new[] { "FirstCorner", "SecondCorner", "ThirdCorner", "FourthCorner", "FirstPoint", "SecondPoint", "ThirdPoint", "FourthPoint" })
            if (TryPoint(e, n, out var p)) pts.Add(p);
        string kind = e.GetType().Name.ToLowerInvariant();
        if (pts.Count == 4 && (kind.Contains("solid") || kind.Contains("trace"))) (pts[2], pts[3]) = (pts[3], pts[2]);
        if (pts.Count < 2) return false;
        var qs = pts.Select(tx.Apply).Select(map).ToArray();
        // The fill needs at least three corners; with two, only a line is drawn.
        if (fill && qs.Length >= 3) g.DrawPolygon(brush, qs, XFillMode.Winding);
        for (int i = 1; i < qs.Length; i++) g.DrawLine(pen, qs[i - 1], qs[i]);
        if (qs.Length > 2) g.DrawLine(pen, qs[^1], qs[0]);
        return true;
    }

    private static bool DrawProxyGeometries(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen, XColor color)
    {
        if (GetProp(e, "ProxyGeometries") is not IEnumerable raw) return false;
        bool any = false;
        foreach (var pg in raw)
        {
            if (pg is null) continue;
            // Each proxy piece is drawn as a filled outline when its type name suggests an area,
            // and as an open chain of lines otherwise.
            var pts = ProxyGeometryPoints(pg).Select(tx.Apply).Select(map).ToList();
            if (pts.Count < 2) continue;
            string typeName = pg.GetType().Name.ToLowerInvariant();
            bool polygonLike = typeName.Contains("polygon") || typeName.Contains("triangle") || typeName.Contains("solid") || typeName.Contains("face") || typeName.Contains("shell") || typeName.Contains("mesh") || typeName.Contains("fill");
            try
            {
                if (polygonLike && pts.Count >= 3)
                {
                    var closed = CloseDuplicatePoint(pts).ToArray();
                    // Area pieces get a lightened fill so the outline stays visible over it.
                    if (closed.Length >= 3) g.DrawPolygon(new XSolidBrush(Lighten(color, 0.72)), closed, XFillMode.Winding);
                    if (closed.Length >= 2) { for (int i = 1; i < closed.Length; i++) g.DrawLine(pen, closed[i - 1], closed[i]); }
                    if (closed.Length > 2) g.DrawLine(pen, closed[^1], closed[0]);
                }
                else
                {
                    for (int i = 1; i < pts.Count; i++) g.DrawLine(pen, pts[i - 1], pts[i]);
                }
                any = true;
            }
            catch { }
        }
        return any;
    }

    private static IEnumerable<Pt> ProxyGeometryPoints(object pg)
    {
        // Points from all sources are concatenated in this order, so a piece exposing several of
        // them yields each set in turn.
        foreach (var p in EntityPoints(pg)) yield return p;
        foreach (var name in new[] { "Points", "Vertices", "Coordinates", "Vertexes" })
        {
            if (GetProp(pg, name) is IEnumerable raw)
            {
                foreach (var item in raw)
                {
                    if (item is null) continue;
                    if (TryAnyPoint(item, out var p, "Location", "Position", "Point", "Vertex")) yield return p;
                    else if (TryPointLike(item, out p)) yield return p;
                }
            }
        }
        if (TryAnyPoint(pg, out var a, "StartPoint", "Start", "From")) yield return a;
        if (TryAnyPoint(pg, out var b, "EndPoint", "End", "To")) yield return b;
    }

    private static bool TryPointLike(object obj, out Pt p)
    {
        p = default!;
        try
        {
            var t = obj.GetType();
            var px = t.GetProperty("X");
            var py = t.GetProperty("Y");
            if (px is null || py is null) return false;
            // X and Y are converted with the invariant culture, so string values parse the same on
            // every system locale.
            p = new Pt(Convert.ToDouble(px.GetValue(obj), CultureInfo.InvariantCulture), Convert.ToDouble(py.GetValue(obj), CultureInfo.InvariantCulture));
            return true;
        }
        catch { return false; }
    }

    private static bool DrawHatch(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, XPen pen, XColor color)
    {
        // Loops are mapped to page points before the size filter; loops with fewer than three
        // points are dropped.
        var outlines = HatchBoundaryLoops(e)
            .Select(loop => loop.Select(tx.Apply).Select(map).ToList())
            .Where(loop => loop.Count >= 3)
            .ToList();
        if (outlines.Count == 0) return false;

        bool solid = false;
        foreach (var prop in new[] { "IsSolid", "IsSolidFill", "SolidFill" })
            if (TryBool(e, prop, out var flag) && flag) { solid = true; break; }
        string pattern = "";
        foreach (var prop in new[] { "PatternName", "Pattern" })
            if (TryString(e, prop, out var ps) && !string.IsNullOrWhiteSpace(ps)) { pattern = ps; break; }
        // A pattern name containing SOLID, in any case, also counts as a solid fill, even when no
        // flag is set.
        if (pattern.Contains("SOLID", StringComparison.OrdinalIgnoreCase)) solid = true;
        // Fills and patterns are clipped to all the loops together, even-odd, so an island inside
        // the outer boundary stays empty.
        var area = new XGraphicsPath { FillMode = XFillMode.Alternate };
        foreach (var loop in outlines) area.AddPolygon(loop.ToArray());

        foreach (var loop in outlines)
        {
            var qs = CloseDuplicatePoint(loop).ToArray();
            if (qs.Length < 3) continue;
            try
            {
                // Restoring in finally keeps the clip off the outline and later drawing, even when
                // the fill throws.
                XGraphicsState fillState = g.Save();
                try
                {
                    g.IntersectClip(area);
                    if (solid)
                    {
                        g.DrawPolygon(new XSolidBrush(ApplyEntityTransparency(e, color)), qs, XFillMode.Winding);
                    }
                    else
                    {
                        DrawPatternHatch(g, e, qs, color, pen);
                    }
                }
                finally { g.Restore(fillState); }
                // The boundary is outlined on top of the fill or pattern. If drawing throws, the
                // loop is outlined again with separate lines.
                g.DrawPolygon(pen, qs);
            }
            catch
            {
                for (int i = 1; i < qs.Length; i++) g.DrawLine(pen, qs[i - 1], qs[i]);
                if (qs.Length > 2) g.DrawLine(pen, qs[^1], qs[0]);
            }
        }
        return true;
    }

    private static List<XPoint> CloseDuplicatePoint(List<XPoint> pts)
    {
        // Works in page points after mapping: a last point within 0.05 points of the first is
        // dropped, so closed loops do not repeat their start. Lists of two or fewer points are
        // left as they are.
        if (pts.Count > 2 && Dist(pts[0], pts[^1]) < 0.05) pts = pts.Take(pts.Count - 1).ToList();
        return pts;
    }
}
