/*
 * Renders CAD entities onto PDF pages, reading every entity property by reflection through GetProp
 * and the Try* helpers, so no ACadSharp type is bound directly. Hatch boundaries are flattened
 * into point loops, with arcs and ellipses sampled into segments. Those loops are then filled,
 * clipped and striped. Colours resolve from entity to layer through RGB, packed, ACI or
 * parsed-text forms, and then shift for white paper, where Lighten stands in for true
 * transparency. Block references and dimensions yield their child entities plus a local affine
 * transform. A plain-text report lists counts of read, rendered and unsupported entities.
 */
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Entities;
using ACadSharp.Attributes;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MinoLix.CADtoPDF;

internal static partial class Program
{
    static void DrawPatternHatch(XGraphics g, object e, XPoint[] polygon, XColor color, XPen outline)
    {
        // The solid underlay is the entity colour, already lightened for transparency, then pushed
        // 84% toward white. For example, pure blue (0,0,255) becomes (214,214,255), so the stripes
        // drawn later stay readable over it.
        XColor fill = Lighten(ApplyEntityTransparency(e, color), 0.84);
        try { g.DrawPolygon(new XSolidBrush(fill), polygon, XFillMode.Winding); } catch { }

        double minX = polygon.Min(p => p.X);
        double maxX = polygon.Max(p => p.X);
        double minY = polygon.Min(p => p.Y);
        double maxY = polygon.Max(p => p.Y);
        // The diagonal of the bounding box is the longest span any stripe must cover. Boxes under
        // one unit across get only the fill, with no stripes.
        double diag = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
        if (diag < 1) return;

        double angleDeg = 45;
        foreach (string name in new[] { "PatternAngle", "Angle" })
            if (TryDouble(e, name, out double v)) { angleDeg = Math.Abs(v) <= Math.PI * 2 + 0.01 ? v * 180 / Math.PI : v; break; }

        double scale = 1;
        foreach (string name in new[] { "PatternScale", "Scale" })
            if (TryDouble(e, name, out double v) && v > 0.000001) { scale = Math.Abs(v); break; }

        // Stripe gap in PDF units scales with the pattern scale but stays between 2.3 and 14.
        // Scale 1 gives 4, scale 0.25 gives 1 and clamps to 2.3, and scale 5 gives 20 and clamps
        // to 14.
        double spacing = Math.Clamp(4.0 * scale, 2.3, 14.0);
        double a = angleDeg * Math.PI / 180;
        double c = Math.Cos(a), s = Math.Sin(a);
        // (nx, ny) is the unit normal to the stripe direction (c, s); stepping along it moves from
        // one parallel stripe to the next.
        double nx = -s, ny = c;
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        // Enough stripes on each side of the centre to sweep the whole box. With diag 100 and
        // spacing 4 this gives 27, so 55 stripes are drawn at offsets up to ±108, beyond the
        // half-diagonal of 50.
        int lines = (int)Math.Ceiling(diag / spacing) + 2;

        var clip = new XGraphicsPath();
        clip.AddPolygon(polygon);
        // Saving the state before clipping lets the finally block undo the clip, so later drawing
        // is not confined to this polygon.
        XGraphicsState state = g.Save();
        try
        {
            g.IntersectClip(clip);
            // Stripes use the base colour (without the transparency shift) lightened 35%, and a
            // pen at 65% of the outline width, never thinner than 0.22.
            var pen = new XPen(Lighten(color, 0.35), Math.Max(0.22, outline.Width * 0.65));

            for (int i = -lines; i <= lines; i++)
            {
                double d = i * spacing;
                double px = cx + nx * d;
                double py = cy + ny * d;
                // Each stripe runs one full diagonal on each side of its centre point, so it
                // always crosses the clip region completely.
                var p1 = new XPoint(px - c * diag, py - s * diag);
                var p2 = new XPoint(px + c * diag, py + s * diag);
                g.DrawLine(pen, p1, p2);
            }

            string patname = "";
            foreach (string name in new[] { "PatternName", "Pattern" })
                if (TryString(e, name, out string v) && !string.IsNullOrWhiteSpace(v)) { patname = v; break; }

            // Pattern names containing CROSS, GRID or ANSI37 (case-insensitive) get a second
            // stripe family at right angles to the first, with the same spacing and pen.
            if (patname.Contains("CROSS", StringComparison.OrdinalIgnoreCase) ||
                patname.Contains("GRID", StringComparison.OrdinalIgnoreCase) ||
                patname.Contains("ANSI37", StringComparison.OrdinalIgnoreCase))
            {
                double a2 = (angleDeg + 90) * Math.PI / 180;
                double c2 = Math.Cos(a2), s2 = Math.Sin(a2);
                double n2x = -s2, n2y = c2;
                for (int i = -lines; i <= lines; i++)
                {
                    double d = i * spacing;
                    double px = cx + n2x * d;
                    double py = cy + n2y * d;
                    g.DrawLine(pen, new XPoint(px - c2 * diag, py - s2 * diag), new XPoint(px + c2 * diag, py + s2 * diag));
                }
            }
        }
        finally { g.Restore(state); }
    }

    static XColor ApplyEntityTransparency(object e, XColor c)
    {
        // Transparency is taken from the entity, or else from its layer.
        object t = GetProp(e, "Transparency") ?? GetProp(GetProp(e, "Layer"), "Transparency");
        if (t == null) return c;

        double alpha = -1;
        foreach (string name in new[] { "Alpha", "Value", "TransparencyValue" })
            if (TryDouble(t, name, out var value)) { alpha = value; break; }

        if (alpha < 0) return c;

        // Alpha up to 1 is read as a 0–1 opacity, up to 255 as a byte, and anything larger as
        // fully opaque.
        double opacity = alpha <= 1.0 ? alpha : (alpha <= 255 ? alpha / 255.0 : 1.0);
        // Transparency is simulated by blending toward white, at most 55%. Opacity 0.5 gives a
        // 27.5% lighten, and a fully transparent colour gets the 55% maximum.
        return Lighten(c, Math.Clamp((1.0 - opacity) * 0.55, 0.0, 0.55));
    }

    static IEnumerable<List<Pt>> HatchBoundaryLoops(object e)
    {
        // Each boundary path becomes its own loop, so holes and islands stay separate polygons for
        // the even-odd fill.
        object paths = GetProp(e, "Paths") ?? GetProp(e, "BoundaryPaths");
        if (paths is System.Collections.IEnumerable en)
        {
            foreach (object path in en)
            {
                if (path == null) continue;
                var pts = new List<Pt>();

                // Polyline-style vertex lists are read first. The Vertices or Polyline fallback is
                // used only when they gave nothing, and edge points are always appended after
                // them.
                foreach (var p in PolylinePoints(path)) AppendDistinct(pts, p);

                object vertices = GetProp(path, "Vertices") ?? GetProp(path, "Polyline");
                if (pts.Count == 0 && vertices is System.Collections.IEnumerable verts)
                {
                    foreach (object v in verts)
                    {
                        if (v == null) continue;
                        if (TryAnyPoint(v, out var p, "Location", "Position", "Point")) AppendDistinct(pts, p);
                    }
                }

                if (GetProp(path, "Edges") is System.Collections.IEnumerable edges)
                {
                    foreach (object edge in edges)
                    {
                        if (edge == null) continue;
                        foreach (var p in HatchEdgePoints(edge)) AppendDistinct(pts, p);
                    }
                }

                // Loops with fewer than three distinct points cannot enclose area and are dropped.
                if (pts.Count >= 3) yield return pts;
            }
        }
        else
        {
            // Without a path collection, every boundary point the entity exposes is flattened into
            // one single loop.
            var pts = HatchBoundaryPoints(e).ToList();
            if (pts.Count >= 3) yield return pts;
        }
    }

    static IEnumerable<Pt> HatchEdgePoints(object edge)
    {
        // The edge kind is chosen by a substring of its runtime type name, tested in order. A line
        // yields only its start and end points; a spline falls through to EntityPoints.
        string tn = edge.GetType().Name.ToLowerInvariant();

        if (IsLine(tn))
        {
            if (TryAnyPoint(edge, out var s, "StartPoint", "Start")) yield return s;
            if (TryAnyPoint(edge, out var e, "EndPoint", "End")) yield return e;
            yield break;
        }

        if (tn.Contains("arc"))
        {
            if (TryPoint(edge, "Center", out var c) && TryDouble(edge, "Radius", out double r) &&
                TryDouble(edge, "StartAngle", out double sa) && TryDouble(edge, "EndAngle", out double ea))
            {
                bool ccw = !TryBool(edge, "CounterClockWise", out var ccwFlag) || ccwFlag;
                const double TAU = Math.PI * 2.0;
                double delta;
                // Equal start and end angles mean a full circle. Otherwise the sweep is forced
                // positive for counter-clockwise and negative for clockwise. With start 0 and end
                // π/2, counter-clockwise sweeps π/2 and clockwise sweeps −3π/2.
                if (Math.Abs(ea - sa) < 1e-10)
                    delta = TAU;
                else if (ccw)
                {
                    delta = ea - sa;
                    while (delta <= 0) delta += TAU;
                }
                else
                {
                    delta = ea - sa;
                    while (delta >= 0) delta -= TAU;
                }
                // Segment count grows with the swept angle and the radius, clamped to 18–240. A
                // quarter arc of radius 1 gives ⌈1.571·80⌉ = 126 steps, and radius 0.05 uses the
                // floor of 8 per radian, giving 13, raised to 18.
                int steps = Math.Clamp((int)Math.Ceiling(Math.Abs(delta) * Math.Max(8, r * 80)), 18, 240);
                for (int i = 0; i <= steps; i++)
                {
                    double a = sa + delta * i / steps;
                    yield return new Pt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
                }
                yield break;
            }
        }

        if (tn.Contains("ellipse") && TryPoint(edge, "Center", out var ec) &&
            TryAnyPoint(edge, out var major, "MajorAxis", "MajorAxisEndPoint") &&
            TryDouble(edge, "MinorToMajorRatio", out double ratio))
        {
            // The major axis is a vector from the centre: its length is the semi-major axis a and
            // its direction the rotation. The minor semi-axis is a times the ratio.
            double a = Math.Sqrt(major.X * major.X + major.Y * major.Y);
            double rot = Math.Atan2(major.Y, major.X);
            double b = a * Math.Abs(ratio);
            int steps = 96;
            // The ellipse is sampled as a whole closed loop of 97 points, with the last point
            // repeating the first.
            for (int i = 0; i <= steps; i++)
            {
                double t = Math.PI * 2 * i / steps;
                double x = ec.X + a * Math.Cos(t) * Math.Cos(rot) - b * Math.Sin(t) * Math.Sin(rot);
                double y = ec.Y + a * Math.Cos(t) * Math.Sin(rot) + b * Math.Sin(t) * Math.Cos(rot);
                yield return new Pt(x, y);
            }
            yield break;
        }

        foreach (var p in EntityPoints(edge)) yield return p;
    }

    static void AppendDistinct(List<Pt> list, Pt p)
    {
        // Only the last point is compared, so consecutive repeats within 1e-8 are dropped, such as
        // the shared end of one edge and start of the next, while non-adjacent repeats are kept.
        if (list.Count == 0 || Math.Abs(list[^1].X - p.X) > 1e-8 || Math.Abs(list[^1].Y - p.Y) > 1e-8) list.Add(p);
    }

    static bool DrawDimensionFallback(XGraphics g, object e, Tx tx, Func<Pt, XPoint> map, double scale, XPen pen)
    {
        var pts = new List<Pt>();
        // Definition points are gathered in this fixed order, and whichever are present are joined
        // into an open polyline.
        foreach (string n in new[] { "DefinitionPoint", "FirstPoint", "SecondPoint", "TextReferencePoint", "InsertionPoint" })
            if (TryPoint(e, n, out var p)) pts.Add(p);
        if (pts.Count < 2) return false;
        var pdf = pts.Select(tx.Apply).Select(map).ToArray();
        for (int i = 1; i < pdf.Length; i++) g.DrawLine(pen, pdf[i - 1], pdf[i]);
        if (pdf.Length >= 2)
        {
            // Open arrowheads sit at both ends, each pointing outward with its wings angled back
            // along the adjacent segment.
            DrawArrow(g, pen, pdf[0], pdf[1]);
            DrawArrow(g, pen, pdf[^1], pdf[^2]);
        }
        string txt = "";
        TryString(e, "Text", out txt);
        if (string.IsNullOrWhiteSpace(txt)) TryString(e, "TextOverride", out txt);
        // "<>" and empty text stand for the measured value, shown with up to three decimals using
        // the invariant culture. 12.5 prints "12.5" and 3.14159 prints "3.142".
        if (string.IsNullOrWhiteSpace(txt) || txt == "<>")
        {
            if (TryDouble(e, "Measurement", out double m)) txt = m.ToString("0.###", CultureInfo.InvariantCulture);
        }
        if (!string.IsNullOrWhiteSpace(txt))
            g.DrawString(CleanCadText(txt), new XFont("Arial", Math.Clamp(2.5 * scale, 6, 16)), new XSolidBrush(pen.Color), pdf[^1]);
        // Returns true once any lines were drawn, whether or not text was found. False means fewer
        // than two points, and nothing was drawn.
        return true;
    }

    static void DrawArrow(XGraphics g, XPen pen, XPoint tip, XPoint toward)
    {
        // The direction is normalised to a unit vector. Coincident points give no direction, so no
        // arrow is drawn.
        double dx = toward.X - tip.X;
        double dy = toward.Y - tip.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.000001) return;
        dx /= len;
        dy /= len;
        double size = 4;
        double nx = -dy, ny = dx;
        // Each wing ends 4 units back along the shaft and 1.8 units (0.45 × size) to the side.
        g.DrawLine(pen, tip, new XPoint(tip.X + dx * size + nx * size * 0.45, tip.Y + dy * size + ny * size * 0.45));
        g.DrawLine(pen, tip, new XPoint(tip.X + dx * size - nx * size * 0.45, tip.Y + dy * size - ny * size * 0.45));
    }

    static XPen CreatePen(object e, double scale, XColor color)
    {
        double w = 0.55;
        // Line weight is in hundredths of a millimetre, converted to points and clamped to
        // 0.22–3.5. A weight of 50 (0.5 mm) gives 50/100 × 72/25.4 ≈ 1.42 pt. Non-positive or huge
        // values fall through to the layer, and then to 0.55.
        if (TryDouble(e, "LineWeight", out double lw) && lw > 0 && lw < 500) w = Math.Clamp(lw / 100.0 * (72.0 / 25.4), 0.22, 3.5);
        else
        {
            object layer = GetProp(e, "Layer");
            if (layer != null && TryDouble(layer, "LineWeight", out double lwl) && lwl > 0 && lwl < 500) w = Math.Clamp(lwl / 100.0 * (72.0 / 25.4), 0.22, 3.5);
        }
        return new XPen(color, w);
    }

    static XColor ResolveEntityColor(object e)
    {
        object c = GetProp(e, "Color");
        // A missing or ByLayer colour takes the layer's colour. ByBlock is also resolved to the
        // layer colour here, not to the colour of the inserting block.
        if (IsByLayerColor(c) || c == null)
            c = GetProp(GetProp(e, "Layer"), "Color") ?? c;
        if (IsByBlockColor(c))
            c = GetProp(GetProp(e, "Layer"), "Color") ?? c;
        // Any resolved colour passes through the white-paper adjustment. Black is the final
        // fallback.
        if (TryColorObject(c, out XColor cc)) return NormalizeForWhitePaper(cc);
        if (TryColorObject(GetProp(e, "TrueColor"), out cc)) return NormalizeForWhitePaper(cc);
        return XColors.Black;
    }

    static bool IsByLayerColor(object? c)
    {
        // A missing colour counts as ByLayer. Index 256 or −1 counts too, as does a ByLayer flag
        // or the word ByLayer in its text form.
        if (c == null) return true;
        foreach (string n in new[] { "IsByLayer", "ByLayer" })
            if (TryBool(c, n, out bool v) && v) return true;
        if (TryDouble(c, "Index", out double i) && ((int)i == 256 || (int)i == -1)) return true;
        string s = c.ToString() ?? "";
        return s.Contains("ByLayer", StringComparison.OrdinalIgnoreCase);
    }

    static bool IsByBlockColor(object? c)
    {
        if (c == null) return false;
        foreach (string n in new[] { "IsByBlock", "ByBlock" })
            if (TryBool(c, n, out bool v) && v) return true;
        // Index 0 is the ByBlock code. Unlike ByLayer, a null colour is not ByBlock.
        if (TryDouble(c, "Index", out double i) && (int)i == 0) return true;
        string s = c.ToString() ?? "";
        return s.Contains("ByBlock", StringComparison.OrdinalIgnoreCase);
    }

    static bool TryColorObject(object? c, out XColor color)
    {
        color = XColors.Black;
        if (c == null) return false;
        int r = -1, g = -1, b = -1;

        // Forms are tried in a fixed order: RGB component properties, then a packed integer, then
        // an ACI index, then three numbers parsed from the text form.
        foreach (string[] names in new[] { new[] { "R", "G", "B" }, new[] { "Red", "Green", "Blue" } })
        {
            if (TryDouble(c, names[0], out double rd) && TryDouble(c, names[1], out double gd) && TryDouble(c, names[2], out double bd))
            {
                r = (int)Math.Clamp(rd, 0, 255);
                g = (int)Math.Clamp(gd, 0, 255);
                b = (int)Math.Clamp(bd, 0, 255);
                break;
            }
        }

        if (r >= 0)
        {
            color = XColor.FromArgb(r, g, b);
            return true;
        }

        if (TryDouble(c, "TrueColor", out double tc) || TryDouble(c, "Value", out tc))
        {
            int p = (int)tc;
            // Only values above 255 are unpacked as 0xRRGGBB. For example, 16744448 gives
            // (255,128,0); smaller values fall through to the index test.
            if (p > 255)
            {
                r = (p >> 16) & 255;
                g = (p >> 8) & 255;
                b = p & 255;
                color = XColor.FromArgb(r, g, b);
                return true;
            }
        }

        if (TryDouble(c, "Index", out double idx))
        {
            color = AciColor((int)idx);
            // The out colour is set for any index, but success is reported only for 1–255, so
            // ByBlock and ByLayer codes are not treated as real colours.
            return (int)idx >= 1 && (int)idx <= 255;
        }

        // The last resort takes the first three groups of 1–3 digits separated by non-digits in
        // ToString, and clamps each to 0–255.
        var m = Regex.Match(c.ToString() ?? "", @"(?<r>\d{1,3})\D+(?<g>\d{1,3})\D+(?<b>\d{1,3})");
        if (m.Success)
        {
            r = int.Parse(m.Groups["r"].Value);
            g = int.Parse(m.Groups["g"].Value);
            b = int.Parse(m.Groups["b"].Value);
            color = XColor.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
            return true;
        }
        return false;
    }

    static XColor AciColor(int i)
    {
        switch (i)
        {
            case 1: return XColor.FromArgb(255, 0, 0);
            case 2: return XColor.FromArgb(255, 255, 0);
            case 3: return XColor.FromArgb(0, 180, 0);
            case 4: return XColor.FromArgb(0, 190, 190);
            case 5: return XColor.FromArgb(0, 80, 255);
            case 6: return XColor.FromArgb(210, 0, 210);
            // Index 7 is drawn black so it shows on white paper.
            case 7: return XColors.Black;
            case 8: return XColor.FromArgb(90, 90, 90);
            case 9: return XColor.FromArgb(170, 170, 170);
            default: return AciApprox(i);
        }
    }

    static XColor AciApprox(int i)
    {
        // Indices outside 10–249 give black. Within that range, each run of ten indices shares one
        // hue, stepping 15° per run.
        if (i < 10 || i > 249) return XColors.Black;
        double hueGroup = ((i - 10) / 10) % 24;
        int shade = (i - 10) % 10;
        double h = hueGroup * 15;
        // Even shades are fully saturated and odd ones 0.55. Brightness drops 0.17 per pair of
        // shades, down to 0.28. Index 14 is hue 0, shade 4, s = 1, v = 0.66, which gives RGB
        // (168,0,0).
        double s = shade % 2 == 0 ? 1.0 : 0.55;
        double v = Math.Clamp(1.0 - (shade / 2) * 0.17, 0.28, 1.0);
        return Hsv(h, s, v);
    }

    static XColor Hsv(double h, double s, double v)
    {
        double c = v * s;
        double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
        double m = v - c;
        double r = 0, g = 0, b = 0;
        // The hue is in degrees, 0 up to 360, and each 60° sextant sets which two channels take
        // the chroma c and the intermediate x. The offset m then lifts all three channels.
        if (h < 60) { r = c; g = x; }
        else if (h < 120) { r = x; g = c; }
        else if (h < 180) { g = c; b = x; }
        else if (h < 240) { g = x; b = c; }
        else if (h < 300) { r = x; b = c; }
        else { r = c; b = x; }
        return XColor.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
    }

    static XColor NormalizeForWhitePaper(XColor c)
    {
        // Near-white colours, above 245 in every channel, would vanish on white paper, so they
        // print black.
        if (c.R > 245 && c.G > 245 && c.B > 245) return XColors.Black;
        return c;
    }

    static XColor Lighten(XColor c, double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        // Each channel moves toward 255 by the given fraction and is truncated. An amount of 0
        // leaves the colour as it is, and 1 makes it white.
        int r = (int)(c.R + (255 - c.R) * amount);
        int g = (int)(c.G + (255 - c.G) * amount);
        int b = (int)(c.B + (255 - c.B) * amount);
        return XColor.FromArgb(r, g, b);
    }

    // INSERT / DIMENSION nesting: explode block references and dimensions generically.
    static bool TryGetNested(object e, out IEnumerable<object> nested, out Tx local)
    {
        nested = Array.Empty<object>();
        local = Tx.Identity;
        try
        {
            string tn = e.GetType().Name.ToLowerInvariant();
            // Only entities whose type name mentions insert, blockreference or dimension are
            // expanded. Others return false with an empty list and the identity transform.
            if (!tn.Contains("insert") && !tn.Contains("blockreference") && !tn.Contains("dimension")) return false;

            object? block = GetProp(e, "Block") ?? GetProp(e, "BlockRecord") ?? GetProp(e, "BlockTableRecord") ?? GetProp(e, "BlockEntity");
            if (block == null) return false;
            if (GetProp(block, "Entities") is not System.Collections.IEnumerable en) return false;

            var list = new List<object>();
            foreach (object o in en)
                if (o != null) list.Add(o);
            // A block with no non-null entities counts as not nested, so the caller handles the
            // entity itself.
            if (list.Count == 0) return false;

            double ix = 0, iy = 0;
            if (TryAnyPoint(e, out var ip, "InsertPoint", "InsertionPoint", "Position", "Location")) { ix = ip.X; iy = ip.Y; }

            double bx = 0, by = 0;
            // The first property in the list that yields a point is used as the block base point.
            // Without one the base is the origin.
            foreach (string n in new[] { "BasePoint", "Origin", "InsertionBasePoint", "Base", "BlockBasePoint", "Position", "Location" })
                if (TryAnyPoint(block, out var bp, n)) { bx = bp.X; by = bp.Y; break; }

            double sx = 1, sy = 1;
            // Axis-specific scale names win. A single uniform scale applies to both axes, and with
            // no Y scale at all Y copies X.
            if (TryDouble(e, "XScale", out double xs) || TryDouble(e, "ScaleX", out xs) || TryDouble(e, "XScaleFactor", out xs)) sx = xs;
            else if (TryDouble(e, "Scale", out xs) || TryDouble(e, "ScaleFactor", out xs)) sx = xs;

            if (TryDouble(e, "YScale", out double ys) || TryDouble(e, "ScaleY", out ys) || TryDouble(e, "YScaleFactor", out ys)) sy = ys;
            else if (TryDouble(e, "Scale", out ys) || TryDouble(e, "ScaleFactor", out ys)) sy = ys;
            else sy = sx;

            // Near-zero scales are reset to 1, so the transform never collapses geometry to a line
            // or a point.
            if (Math.Abs(sx) < 1e-12) sx = 1;
            if (Math.Abs(sy) < 1e-12) sy = 1;

            double rot;
            // Rotation is used directly in Math.Cos and Math.Sin, so it is taken as radians.
            if (!TryDouble(e, "Rotation", out rot) && !TryDouble(e, "RotationAngle", out rot) && !TryDouble(e, "Angle", out rot)) rot = 0;

            double cos = Math.Cos(rot), sin = Math.Sin(rot);
            double m11 = sx * cos, m12 = sx * sin;
            double m21 = -sy * sin, m22 = sy * cos;
            // The offset subtracts the scaled, rotated base point from the insertion point. For
            // example, base (10,0), insertion (100,50), scale 2, no rotation gives dx = 80 and dy
            // = 50. Read as x' = m11·x + m21·y + dx, the base point lands on (100,50).
            double dx = ix - m11 * bx - m21 * by;
            double dy = iy - m12 * bx - m22 * by;

            local = new Tx(m11, m12, m21, m22, dx, dy);
            nested = list;
            return true;
        }
        catch
        {
            nested = Array.Empty<object>();
            local = Tx.Identity;
            return false;
        }
    }
    static IEnumerable<Pt> PolylinePoints(object e)
    {
        foreach (string n in new[] { "Vertices", "ControlPoints", "FitPoints", "Points" })
        {
            // The first of these collections that exists is used even when empty, and the rest are
            // not tried.
            if (GetProp(e, n) is System.Collections.IEnumerable en)
            {
                foreach (object o in en)
                {
                    if (o == null) continue;
                    // Each element may hold its coordinates in a nested point property, or
                    // directly as X and Y.
                    if (TryAnyPoint(o, out var p, "Location", "Position", "Point")) yield return p;
                    else if (TryDouble(o, "X", out double x) && TryDouble(o, "Y", out double y)) yield return new Pt(x, y);
                }
                yield break;
            }
        }
    }

    static IEnumerable<Pt> HatchBoundaryPoints(object e)
    {
        // Every path and edge point is streamed into one flat sequence, taken only from the first
        // collection found.
        foreach (string nm in new[] { "Paths", "BoundaryPaths", "Edges" })
        {
            if (GetProp(e, nm) is System.Collections.IEnumerable en)
            {
                foreach (object p in en)
                {
                    if (p == null) continue;
                    foreach (var pt in PolylinePoints(p)) yield return pt;
                    if (GetProp(p, "Edges") is System.Collections.IEnumerable edges)
                        foreach (object edge in edges)
                            if (edge != null)
                                foreach (var pt in EntityPoints(edge)) yield return pt;
                }
                yield break;
            }
        }
    }
    static double Dist(XPoint a, XPoint b){ double dx=a.X-b.X, dy=a.Y-b.Y; return Math.Sqrt(dx*dx+dy*dy); }
    /// <summary>
    /// Reads a public instance property by name. Both a null object and a missing property give
    /// null, which every Try* helper treats as absent.
    /// </summary>
    static object? GetProp(object? o, string name) => o?.GetType().GetProperty(name)?.GetValue(o);
    static bool TryAnyPoint(object o, out Pt p, params string[] names) { foreach(string n in names) if(TryPoint(o,n,out p)) return true; p=new Pt(0,0); return false; }
    static bool TryPoint(object o, string name, out Pt p)
    {
        p = new Pt(0,0); object? v = GetProp(o,name); if(v==null) return false;
        // Both X and Y must convert to finite numbers.
        if(!TryDouble(v,"X",out double x) || !TryDouble(v,"Y",out double y)) return false;
        p = new Pt(x,y); return true;
    }
    static bool TryDouble(object o, string name, out double v)
    {
        v = 0; object? x = GetProp(o,name); if(x==null) return false;
        // Enums convert through their integer value. Other values must convert to a finite double,
        // and conversion exceptions report failure.
        try { if(x.GetType().IsEnum) { v=Convert.ToInt32(x,CultureInfo.InvariantCulture); return true; } v=Convert.ToDouble(x,CultureInfo.InvariantCulture); return double.IsFinite(v); }
        catch { return false; }
    }
    /// <summary>
    /// Only real bool values count. Strings such as "true" are not parsed.
    /// </summary>
    static bool TryBool(object o, string name, out bool v) { v=false; object? x=GetProp(o,name); if(x is bool b){v=b;return true;} return false; }
    /// <summary>
    /// Any non-null value counts, through ToString, so success does not mean the text is non-empty.
    /// </summary>
    static bool TryString(object o, string name, out string v) { v=""; object? x=GetProp(o,name); if(x==null) return false; v=x.ToString()??""; return true; }
    /// <summary>
    /// The first non-blank text under the names DrawText and EntityPoints try.
    /// </summary>
    static bool TryGetString(object o, out string v) { foreach(string n in new[] { "Value", "Text", "TextValue", "Contents", "PlainText" }) if(TryString(o,n,out v) && !string.IsNullOrWhiteSpace(v)) return true; v=""; return false; }
    static bool TryHeight(object o, out double h) => TryDouble(o,"Height",out h) && h > 0;


    static void WriteReportLegacy(string input, string output, Bounds b, Bounds full, string fitMode, Stats s)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("MinoLix CAD to PDF V3 - rapporto conversione");
        sb.AppendLine($"Input: {input}");
        sb.AppendLine($"Output: {output}");
        sb.AppendLine($"Fit mode: {fitMode}");
        sb.AppendLine($"Bounds usati: {b.MinX:0.###},{b.MinY:0.###} -> {b.MaxX:0.###},{b.MaxY:0.###}");
        sb.AppendLine($"Bounds completi: {full.MinX:0.###},{full.MinY:0.###} -> {full.MaxX:0.###},{full.MaxY:0.###}");
        sb.AppendLine();
        sb.AppendLine("ENTITA LETTE:");
        // Each section lists entity kinds sorted by key with their counts. The unsupported section
        // prints "nessuna" when empty, and warnings appear only when there are any.
        foreach (var kv in s.Seen.OrderBy(k=>k.Key)) sb.AppendLine($"  {kv.Key}: {kv.Value}");
        sb.AppendLine();
        sb.AppendLine("ENTITA RENDERIZZATE:");
        foreach (var kv in s.Rendered.OrderBy(k=>k.Key)) sb.AppendLine($"  {kv.Key}: {kv.Value}");
        sb.AppendLine();
        sb.AppendLine("ENTITA NON SUPPORTATE / NON RENDERIZZATE:");
        if(s.Unsupported.Count==0) sb.AppendLine("  nessuna");
        else foreach (var kv in s.Unsupported.OrderBy(k=>k.Key)) sb.AppendLine($"  {kv.Key}: {kv.Value}");
        if(s.Warnings.Count>0) { sb.AppendLine(); sb.AppendLine("AVVISI:"); foreach(string w in s.Warnings) sb.AppendLine("  - "+w); }
        // The report sits beside the output, with its extension replaced, so "plan.pdf" gives
        // "plan.report.txt". Encoding.UTF8 writes a byte-order mark, and an existing report is
        // overwritten.
        File.WriteAllText(Path.ChangeExtension(output, ".report.txt"), sb.ToString(), System.Text.Encoding.UTF8);
    }
}
