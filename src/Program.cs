/*
 * Converts a DWG or DXF file into a one-page PDF and, unless --fast is given, writes several text
 * diagnostics beside it. Main loads the document through ACadSharp, collects the model-space
 * entities and the layouts, then either picks a paper layout through SelectLayout or falls back to
 * model space. The paper path maps the layout frame onto the page and draws each viewport's model
 * entities through a clipped, transformed pass. The model path narrows the drawing extents through
 * the fit steps before RenderPdf. Page size, orientation, colour and fit are parsed into shared
 * static settings before either render path reads them, and entity data is read by property name
 * through helpers such as GetProp and TryDouble.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace MinoLix.CADtoPDF;

static partial class Program
{
    /// <summary>
    /// Clamps percent to 0..100, so 120 becomes 100 and -5 becomes 0, then prints a pipe-separated
    /// line with a fixed prefix. Flushing at once lets a process reading standard output see each
    /// step as it happens rather than when the buffer fills.
    /// </summary>
    static void ReportProgress(int percent, string message)
    {
        percent = Math.Max(0, Math.Min(100, percent));
        Console.WriteLine($"MINOLIX_PROGRESS|{percent}|{message}");
        Console.Out.Flush();
    }


    /// <summary>
    /// Returns 2 when no input is given and 3 when the input file is missing. It returns 1 when any
    /// later step throws, with the exception text and stack sent to standard error, and 0 on
    /// success.
    /// </summary>
    static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;

        // PDFsharp needs a font resolver before any text is drawn; one is installed only when none
        // is set, so a resolver set earlier is kept.
        if (PdfSharp.Fonts.GlobalFontSettings.FontResolver == null)
            PdfSharp.Fonts.GlobalFontSettings.FontResolver = new WindowsFontResolver();

        Console.WriteLine("MinoLix CAD to PDF - motore MinoLix CAD Converter Test 1.1");
        Console.WriteLine("Layout / Paper Space / Viewport + fallback Model Space\n");

        if (args.Length < 1)
        {
            Console.WriteLine("Uso: MinoLix.CADtoPDF <file.dwg|file.dxf> [output.pdf] [--space=model|paper] [--color=mono|cad] [--paper=A4|A3|A2|A1|A0] [--orientation=auto|portrait|landscape]");
            return 2;
        }

        string input = Path.GetFullPath(args[0]);
        // The second argument is the output path only when it doesn't start with --. Otherwise the
        // PDF goes beside the input with its extension changed, so plan.dwg gives plan.pdf in the
        // same folder.
        string output = args.Length > 1 && !args[1].StartsWith("--") ? Path.GetFullPath(args[1]) : Path.ChangeExtension(input, ".pdf");
        if (!File.Exists(input)) { Console.Error.WriteLine("File non trovato: " + input); return 3; }

        try
        {
            // --fast skips the hatch file, the text report and every later diagnostic, but the PDF
            // is still produced.
            bool fast = args.Any(a => string.Equals(a, "--fast", StringComparison.OrdinalIgnoreCase));

            ReportProgress(3, "Apertura file CAD");
            var doc = Load(input);
            ReportProgress(12, "File CAD caricato");
            // Materialised once because the same list is walked many times: for bounds, for
            // fitting, for rendering and for each diagnostic.
            var entities = GetModelSpaceEntities(doc).ToList();
            ReportProgress(18, $"Analisi Model Space: {entities.Count} entità");
            var layouts = DiscoverLayouts(doc);
            ReportProgress(22, "Layout e spazi CAD analizzati");

            // Written before rendering, so the hatch report exists even when a later step throws.
            if (!fast) WriteHatchDiagnostics(entities, output);

            var stats = new Stats();
            // Any value other than model or paper, including a misspelt one, behaves like auto in
            // SelectLayout.
            string spaceMode = GetArg(args, "--space=") ?? "auto"; // auto | model | paper
            string? requested = GetArg(args, "--layout=");
            var colorMode = (GetArg(args, "--color=") ?? "mono").Trim().ToLowerInvariant();
            // Only the exact value cad keeps the drawing colours; any other value, for example
            // --color=full, gives monochrome.
            ForceMonochrome = colorMode != "cad";
            // Values outside the SelectedPageSize switch fall back to A4 there, so --paper=B4
            // prints on A4.
            PaperSetting = (GetArg(args, "--paper=") ?? "A4").Trim().ToUpperInvariant();
            OrientationSetting = (GetArg(args, "--orientation=") ?? "auto").Trim().ToLowerInvariant();
            FitSetting = (GetArg(args, "--fit=") ?? "smart").Trim().ToLowerInvariant();
            Console.WriteLine("Fit: " + FitSetting);
            Console.WriteLine($"Colore: {(ForceMonochrome ? "Monocromatico" : "Colori DWG")} | Carta: {PaperSetting} | Orientamento: {OrientationSetting}");

            var chosen = SelectLayout(layouts, spaceMode, requested);
            // A paper layout is used only when one was chosen, isn't a model layout and has
            // entities. A requested name that matches nothing, or that names a model layout, drops
            // to the model-space branch.
            if (chosen is not null && !chosen.IsModel && chosen.Entities.Count > 0)
            {
                Console.WriteLine($"Layout selezionato: {chosen.Name} ({chosen.Entities.Count} entita Paper Space)");
                RenderPaperLayout(entities, chosen, output, stats);
                if (!fast) WriteReport(input, output, "paper", chosen, layouts, stats, null, null);
            }
            else
            {
                Console.WriteLine("Uso Model Space (fallback o selezione esplicita).");

                ReportProgress(25, "Calcolo estensioni geometriche");
                // Extents fall back to a 100 by 100 square at the origin when no entity yields a
                // point, so the later fitting always has a box to work from.
                var bounds = ComputeBounds(entities, Tx.Identity, stats, 0) ?? new Bounds(0, 0, 100, 100);
                ReportProgress(30, "Estensioni geometriche calcolate");
                var visible = ComputeSmartBounds(entities, bounds);
                ReportProgress(34, "Smart Fit iniziale calcolato");
                // Padding is 3% per side and at least one drawing unit, so a 1000 by 200 extent
                // grows by 30 and by 6 on each side.
                var drawing = PadBounds(visible, 0.03);
                // raw discards the fitted result and pads the full extents, so every entity stays
                // on the page. Any other fit value runs the two refining passes in turn, each
                // taking the previous frame as its input.
                if (FitSetting == "raw")
                {
                    drawing = PadBounds(bounds, 0.03);
                }
                else
                {
                    ReportProgress(36, "Riconoscimento area utile CAD");
                    drawing = ComputePrintableSmartBounds(entities, drawing);
                    ReportProgress(66, "Area utile CAD riconosciuta");
                    drawing = ComputeRobustRenderableBounds(entities, drawing);
                    ReportProgress(72, "Inquadratura finale ottimizzata");
                }

                ReportProgress(76, "Rendering PDF");
                RenderPdf(entities, drawing, output, stats);
                ReportProgress(96, "PDF renderizzato e salvato");
                if (!fast) WriteReport(input, output, "model", null, layouts, stats, bounds, drawing);
            }
            // These reports run after the PDF is saved, so a failure in any of them still returns
            // 1 even though the PDF exists.
            if (!fast)
            {
                WriteProxyDiagnostics(entities, output);
                WriteEntityCoverage(entities, output, stats);
                WriteBlockTransformDiagnostic(entities, output);
                WriteNestedTransformSanity(entities, output);
                WriteBasePointDiagnostic(entities, output);
                WriteRotationDiagnostic(entities, output);
                WriteTextAnomalyReport(entities, output);
                WritePrintableEntityReport(entities, output);
            }
            ReportProgress(100, "Conversione completata");
            Console.WriteLine("Creato: " + output);
            if (!fast)
            {
                Console.WriteLine("Report: " + Path.ChangeExtension(output, ".report.txt"));
                Console.WriteLine("Proxy report: " + Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output) + ".proxy.txt"));
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Conversione fallita: " + ex.Message);
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    /// <summary>
    /// Walks nested content as well, so hatches inside block references are counted too. An entity
    /// qualifies when its runtime type name contains Hatch in any case, and the .hatch.txt file
    /// beside the output is overwritten on every run.
    /// </summary>
    static void WriteHatchDiagnostics(System.Collections.Generic.IEnumerable<object> entities, string output)
    {
        var txt = Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output) + ".hatch.txt");
        using var w = new StreamWriter(txt, false, Encoding.UTF8);
        w.WriteLine("MinoLix CAD Converter Test 1.1 - diagnostica HATCH");

        int total = 0;
        foreach (var hatch in EnumerateEntitiesRecursive(entities, 0))
        {
            if (hatch.GetType().Name.Contains("Hatch", StringComparison.OrdinalIgnoreCase))
            {
                total++;
                DumpHatchDetails(hatch, w);
            }
        }

        w.WriteLine();
        w.WriteLine("TOTALE HATCH: " + total);
    }

    /// <summary>
    /// Lists only entities whose ProxyGeometries property yields at least one non-null item,
    /// writing up to 12 sample points per proxy. It stops after 5000 such entities, and the closing
    /// tally counts proxies by full type name, most frequent first.
    /// </summary>
    static void WriteProxyDiagnostics(System.Collections.Generic.IEnumerable<object> entities, string output)
    {
        var txt = Path.Combine(
            Path.GetDirectoryName(output)!,
            Path.GetFileNameWithoutExtension(output) + ".proxy.txt");

        using var w = new StreamWriter(txt, false, Encoding.UTF8);
        w.WriteLine("MinoLix CAD Converter Test 1.1 - diagnostica Proxy Graphics/AEC");

        var types = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int maxEntities = 5000;
        int maxProxyPointsToDump = 12;

        int entityCount = 0;
        int proxyCount = 0;

        foreach (var e in EnumerateEntitiesRecursive(entities, 0))
        {
            var raw = GetProp(e, "ProxyGeometries") as System.Collections.IEnumerable;
            if (raw is null)
                continue;

            var proxies = new List<object>();
            foreach (var x in raw)
                if (x is not null)
                    proxies.Add(x);

            if (proxies.Count == 0)
                continue;

            entityCount++;
            proxyCount += proxies.Count;

            string layerName = TryString(GetProp(e, "Layer"), "Name", out var ln)
                ? ln
                : "?";

            w.WriteLine($"ENTITY {e.GetType().Name} | layer={layerName} | proxy={proxies.Count}");

            foreach (var px in proxies)
            {
                var fullName = px.GetType().FullName ?? px.GetType().Name;
                types[fullName] = types.TryGetValue(fullName, out var c) ? c + 1 : 1;

                var pts = ProxyGeometryPoints(px).Take(maxProxyPointsToDump).ToList();
                w.WriteLine($"  {fullName} | samplePoints={pts.Count}");

                foreach (var p in pts)
                    w.WriteLine($"    {p.X:0.####},{p.Y:0.####}");
            }

            if (entityCount >= maxEntities)
            {
                w.WriteLine("... entity listing truncated at 5000 ...");
                break;
            }
        }

        w.WriteLine();
        w.WriteLine($"ENTITA CON PROXY: {entityCount}");
        w.WriteLine($"PROXY GEOMETRIES: {proxyCount}");
        w.WriteLine("TIPI:");
        foreach (var kv in types.OrderByDescending(x => x.Value))
            w.WriteLine($"  {kv.Key}: {kv.Value}");
    }

    /// <summary>
    /// Yields each entity before its nested children, depth first. Levels 0 to 16 are visited, so a
    /// block that refers back to itself ends after 17 levels instead of recursing without end.
    /// </summary>
    static System.Collections.Generic.IEnumerable<object> EnumerateEntitiesRecursive(
        System.Collections.Generic.IEnumerable<object> entities,
        int depth)
    {
        if (depth > 16)
            yield break;

        foreach (var e in entities)
        {
            yield return e;

            // The nested transform is discarded here because only the objects themselves are
            // needed, not their positions.
            if (TryGetNested(e, out var nested, out _))
            {
                foreach (var child in EnumerateEntitiesRecursive(nested, depth + 1))
                    yield return child;
            }
        }
    }

    /// <summary>
    /// Returns the text after the first argument that starts with prefix, ignoring case, or null if
    /// none does. --paper=a3 gives a3, and a repeated option keeps only its first value.
    /// </summary>
    static string? GetArg(string[] args, string prefix) => args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length);

    /// <summary>
    /// The reader is chosen by extension alone, ignoring case. Any other extension throws, which
    /// Main turns into exit code 1.
    /// </summary>
    static CadDocument Load(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".dwg" => DwgReader.Read(path),
        ".dxf" => DxfReader.Read(path),
        _ => throw new NotSupportedException("Formato supportato: DWG o DXF")
    };

    /// <summary>
    /// Prefers ModelSpace.Entities and reads a top-level Entities collection only when the former
    /// isn't enumerable; null items are skipped in both cases.
    /// </summary>
    static System.Collections.Generic.IEnumerable<object> GetModelSpaceEntities(CadDocument doc)
    {
        var ms = GetProp(doc, "ModelSpace");
        if (GetProp(ms, "Entities") is System.Collections.IEnumerable en)
        {
            foreach (var e in en) if (e is not null) yield return e;
        }
        else if (GetProp(doc, "Entities") is System.Collections.IEnumerable topEn)
        {
            foreach (var e in topEn) if (e is not null) yield return e;
        }
    }

    /// <summary>
    /// Builds one LayoutInfo per item of the Layouts or LayoutCollection property. A layout with no
    /// readable name takes its type name, and any name containing model in any case marks it as
    /// model space, which keeps it out of the paper candidates.
    /// </summary>
    static List<LayoutInfo> DiscoverLayouts(CadDocument doc)
    {
        var list = new List<LayoutInfo>();
        var coll = GetProp(doc, "Layouts") ?? GetProp(doc, "LayoutCollection");
        if (coll is System.Collections.IEnumerable en)
        {
            foreach (var raw in en)
            {
                if (raw is null) continue;
                // Some dictionaries expose values; unwrap generic holder if possible.
                var obj = raw;
                // Key/value holders are unwrapped only when the type name of Value contains
                // layout; any other item is used as it stands.
                var value = GetProp(raw, "Value");
                if (value is not null && value.GetType().Name.ToLowerInvariant().Contains("layout")) obj = value;
                string name = TryString(obj, "Name", out var n) && !string.IsNullOrWhiteSpace(n) ? n : obj.GetType().Name;
                bool model = name.Equals("Model", StringComparison.OrdinalIgnoreCase) || name.Contains("model", StringComparison.OrdinalIgnoreCase);
                var ents = GetLayoutEntities(obj).ToList();
                var (w, h) = ReadPaperSizeMm(obj);
                list.Add(new LayoutInfo(name, obj, ents, model, w, h));
            }
        }
        return list;
    }

    /// <summary>
    /// Tries the block-like properties in order and stops at the first one that exposes Entities,
    /// even an empty one. The layout's own Entities is read only when none of them does.
    /// </summary>
    static System.Collections.Generic.IEnumerable<object> GetLayoutEntities(object layout)
    {
        foreach (var path in new[] { "AssociatedBlock", "Block", "BlockRecord", "BlockTableRecord", "PaperSpace" })
        {
            if (GetProp(GetProp(layout, path), "Entities") is System.Collections.IEnumerable en)
            {
                foreach (var e in en)
                    if (e is not null)
                        yield return e;

                yield break;
            }
        }
        if (GetProp(layout, "Entities") is System.Collections.IEnumerable directEn)
            foreach (var e in directEn) if (e is not null) yield return e;
    }

    /// <summary>
    /// Returns null to mean model space. A requested name wins over paper mode, and paper mode
    /// takes the first non-empty paper layout in discovery order. In auto mode the layout with the
    /// most viewports wins, with total entity count breaking ties, so 2 viewports and 10 entities
    /// beats 1 viewport and 300.
    /// </summary>
    static LayoutInfo? SelectLayout(List<LayoutInfo> layouts, string spaceMode, string? requested)
    {
        if (spaceMode.Equals("model", StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.IsNullOrWhiteSpace(requested)) return layouts.FirstOrDefault(x => x.Name.Equals(requested, StringComparison.OrdinalIgnoreCase));
        var paperLayouts = layouts.Where(x => !x.IsModel && x.Entities.Count > 0).ToList();
        if (spaceMode.Equals("paper", StringComparison.OrdinalIgnoreCase)) return paperLayouts.FirstOrDefault();
        // Auto: vera Paper Space se esiste, altrimenti Model Space.
        return paperLayouts.OrderByDescending(x => x.Entities.Count(e => IsViewport(e))).ThenByDescending(x => x.Entities.Count).FirstOrDefault();
    }

    /// <summary>
    /// Reads PlotSettings when present, else the layout itself. A numeric width and height count
    /// only when both exceed 10. Otherwise the first media name holding a number pair is used, so
    /// 420 x 297 gives (420, 297). Values are returned as read, with no unit conversion here.
    /// </summary>
    static (double? w, double? h) ReadPaperSizeMm(object layout)
    {
        // Differenti versioni/wrapper ACadSharp espongono nomi diversi.
        var target = GetProp(layout, "PlotSettings") ?? layout;
        foreach (var (wn, hn) in new[] {
            ("PaperWidth","PaperHeight"), ("PlotPaperWidth","PlotPaperHeight")
        })
        {
            if (TryDouble(target, wn, out var w) && TryDouble(target, hn, out var h) && w > 10 && h > 10) return (w, h);
        }
        // Alcuni file hanno stringhe tipo A4, ISO_full_bleed_A3_297.00... Tentativi conservativi.
        foreach (var name in new[] { "CanonicalMediaName", "PaperSizeName", "PlotPaperSizeName" })
        {
            if (!TryString(target, name, out var v) || string.IsNullOrWhiteSpace(v)) continue;
            var m = Regex.Match(v, @"(?<w>\d+(?:\.\d+)?)\s*[xX_]\s*(?<h>\d+(?:\.\d+)?)");
            if (m.Success && double.TryParse(m.Groups["w"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) &&
                double.TryParse(m.Groups["h"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) return (w, h);
        }
        return (null, null);
    }

    static bool IsViewport(object e) => e.GetType().Name.Contains("Viewport", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A5 is accepted here although the usage line doesn't list it; any other value maps to A4.
    /// </summary>
    static PdfSharp.PageSize SelectedPageSize() => PaperSetting switch
    {
        "A0" => PdfSharp.PageSize.A0,
        "A1" => PdfSharp.PageSize.A1,
        "A2" => PdfSharp.PageSize.A2,
        "A3" => PdfSharp.PageSize.A3,
        "A5" => PdfSharp.PageSize.A5,
        _ => PdfSharp.PageSize.A4
    };

    /// <summary>
    /// An explicit portrait or landscape always wins; auto, or any other value, follows the shape
    /// of the content passed in.
    /// </summary>
    static PdfSharp.PageOrientation SelectedOrientation(bool contentLandscape)
    {
        if (OrientationSetting == "portrait") return PdfSharp.PageOrientation.Portrait;
        if (OrientationSetting == "landscape") return PdfSharp.PageOrientation.Landscape;
        return contentLandscape ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
    }

    /// <summary>
    /// Frames the page on the non-viewport entities plus every viewport rectangle. Only when
    /// neither yields bounds does it use the layout paper size from the origin, and then it pads by
    /// 1.5%. Paper entities are drawn before the viewports, so viewport content is painted on top,
    /// and every viewport reuses the same page map.
    /// </summary>
    static void RenderPaperLayout(List<object> model, LayoutInfo layout, string output, Stats stats)
    {
        var paperEntities = layout.Entities.Where(e => !IsViewport(e)).ToList();
        var viewports = layout.Entities.Where(IsViewport).ToList();
        Bounds? bounds = ComputeBounds(paperEntities, Tx.Identity, stats, 0);
        foreach (var vp in viewports) if (TryViewportRect(vp, out var rr)) bounds = Merge(bounds, rr);
        if (bounds is null) bounds = new Bounds(0, 0, layout.PaperWidthMm ?? 297, layout.PaperHeightMm ?? 210);
        bounds = PadBounds(bounds, .015);

        var doc = new PdfDocument();
        doc.Info.Title = Path.GetFileNameWithoutExtension(output);
        doc.Info.Creator = "MinoLix CAD Converter Test 1.1";
        var page = doc.AddPage();
        double paperW = layout.PaperWidthMm ?? bounds.Width;
        double paperH = layout.PaperHeightMm ?? bounds.Height;
        bool paperLandscape = paperW >= paperH;
        page.Size = SelectedPageSize();
        page.Orientation = SelectedOrientation(paperLandscape);
        using var gfx = XGraphics.FromPdfPage(page);
        const double margin = 16.0;
        // A single scale keeps proportions. On A4 landscape, about 842 by 595 points, the usable
        // area is 810 by 563, so a 420 by 297 frame scales by min(1.93, 1.90) = 1.90 and is
        // centred horizontally.
        double usableWidth = page.Width.Point - margin * 2, usableHeight = page.Height.Point - margin * 2, scale = Math.Min(usableWidth / bounds.Width, usableHeight / bounds.Height);
        double ox = margin + (usableWidth - bounds.Width * scale) / 2.0, oy = margin + (usableHeight - bounds.Height * scale) / 2.0;
        // A point at MinY lands at oy + Height*scale, the bottom edge of the scaled frame, and a
        // point at MaxY lands at oy.
        XPoint map(Pt p) => new(ox + (p.X - bounds.MinX) * scale, oy + (bounds.Height - (p.Y - bounds.MinY)) * scale);
        RenderEntities(gfx, paperEntities, Tx.Identity, map, scale, stats, 0);
        foreach (var vp in viewports) RenderViewport(gfx, model, vp, map, scale, stats);
        doc.Save(output);
    }

    /// <summary>
    /// The rectangle is centred on the first centre property found. A missing centre, width or
    /// height, or a size of zero or less, returns false, and every caller then skips that viewport.
    /// </summary>
    static bool TryViewportRect(object vp, out Bounds rect)
    {
        rect = new Bounds(0, 0, 0, 0);
        if (!TryAnyPoint(vp, out var c, new[] { "Center", "CenterPoint", "Location" })) return false;
        if (!TryDouble(vp, "Width", out var w) || !TryDouble(vp, "Height", out var h) || w <= 0 || h <= 0) return false;
        rect = new Bounds(c.X - w / 2, c.Y - h / 2, c.X + w / 2, c.Y + h / 2);
        return true;
    }

    /// <summary>
    /// Draws all model entities through one transform: the view centre moves to the origin, the
    /// content rotates by the negated twist, model units are scaled to paper units and the result
    /// moves to the viewport centre. A viewport without a positive ViewHeight is skipped. For
    /// example, a 200 by 100 viewport with view height 50 gives view width 100 and scale min(2, 2)
    /// = 2.
    /// </summary>
    static void RenderViewport(XGraphics gfx, List<object> model, object vp, Func<Pt, XPoint> paperMap, double paperScale, Stats stats)
    {
        if (!TryViewportRect(vp, out var rect)) return;
        if (!TryAnyPoint(vp, out var view, new[] { "ViewCenter", "ViewTarget", "Target", "ViewTargetPoint" })) view = new Pt(0, 0);
        if (!TryDouble(vp, "ViewHeight", out var viewHeight) || viewHeight <= 1e-9) return;
        double aspect = rect.Width / Math.Max(1e-9, rect.Height);
        double viewWidth = viewHeight * aspect;
        double modelScale = Math.Min(Math.Abs(rect.Width / Math.Max(1e-9, viewWidth)), Math.Abs(rect.Height / viewHeight));
        double angleDeg = 0;
        // A twist within 2π plus a small tolerance is read as radians and converted, while larger
        // values are used as degrees, so 1.5708 becomes 90 and 45 stays 45.
        if (TryDouble(vp, "TwistAngle", out var ta)) angleDeg = Math.Abs(ta) <= Math.PI * 2 + 0.01 ? ta * 180 / Math.PI : ta;
        var center = new Pt((rect.MinX + rect.MaxX) / 2, (rect.MinY + rect.MaxY) / 2);
        // Model-space point -> paper point. PDF Y is inverted by paperMap.
        var tx = Tx.Translate(-view.X, -view.Y).Then(Tx.Rotate(-angleDeg)).Then(Tx.Scale(modelScale, modelScale)).Then(Tx.Translate(center.X, center.Y));
        var a = paperMap(new Pt(rect.MinX, rect.MinY));
        var b = paperMap(new Pt(rect.MaxX, rect.MaxY));
        double left = Math.Min(a.X, b.X), top = Math.Min(a.Y, b.Y), w = Math.Abs(a.X - b.X), h = Math.Abs(a.Y - b.Y);
        // The state is saved before clipping and restored after drawing, so one viewport's clip
        // doesn't narrow the next one.
        var oldState = gfx.Save();
        gfx.IntersectClip(new XRect(left, top, w, h));
        // Sizes scale by page scale times model scale, matching the combined transform.
        RenderEntities(gfx, model, tx, paperMap, paperScale * modelScale, stats, 0);
        gfx.Restore(oldState);
    }

    /// <summary>
    /// Each side grows by fraction p of its own dimension but never by less than one unit, so a
    /// zero-size box around a single point still becomes 2 by 2.
    /// </summary>
    static Bounds PadBounds(Bounds b, double p) { double px = Math.Max(1, b.Width * p), py = Math.Max(1, b.Height * p); return new Bounds(b.MinX - px, b.MinY - py, b.MaxX + px, b.MaxY + py); }

    /// <summary>
    /// Counts every visited entity type in stats.Seen, nested ones included, and returns null when
    /// nothing yields a point or the depth passes 16. Nested content applies its own transform
    /// first and the outer one after, so a block inside a block is moved by both insertions.
    /// </summary>
    static Bounds? ComputeBounds(System.Collections.Generic.IEnumerable<object> entities, Tx tx, Stats stats, int depth)
    {
        if (depth > 16) return null;
        Bounds? acc = null;
        foreach (var e in entities)
        {
            string type = e.GetType().Name;
            stats.Inc(stats.Seen, type);
            if (TryGetNested(e, out var nested, out var nestedTx))
            {
                var b = ComputeBounds(nested, nestedTx.Then(tx), stats, depth + 1);
                if (b is not null) acc = Merge(acc, b);
                continue;
            }
            foreach (var point in EntityPoints(e))
            {
                var wp = tx.Apply(point);
                acc = acc is null ? new Bounds(wp.X, wp.Y, wp.X, wp.Y) : acc.Add(wp);
            }
        }
        return acc;
    }

    static Bounds? Merge(Bounds? a, Bounds b) => a is null ? b : new Bounds(Math.Min(a.MinX, b.MinX), Math.Min(a.MinY, b.MinY), Math.Max(a.MaxX, b.MaxX), Math.Max(a.MaxY, b.MaxY));

    /// <summary>
    /// Approximates each entity's extent from its type name. It uses line ends, the full square
    /// around circles and arcs, the ellipse extents, polyline vertices, text estimates, the corners
    /// of solids and faces, and hatch boundary points. Checks run top-down, so a name that matches
    /// two cases takes the earlier one, and a type that matches none yields nothing.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Pt> EntityPoints(object e)
    {
        string t = e.GetType().Name.ToLowerInvariant();
        if (IsLine(t)) { if (TryAnyPoint(e, out var s, new[] { "StartPoint", "Start" })) yield return s; if (TryAnyPoint(e, out var en, new[] { "EndPoint", "End" })) yield return en; yield break; }
        if (t.Contains("circle") || t == "arc") { if (TryPoint(e, "Center", out var c) && TryDouble(e, "Radius", out var r)) { yield return new Pt(c.X - r, c.Y - r); yield return new Pt(c.X + r, c.Y + r); } yield break; }
        // The major radius is the length of the axis vector, so an axis of (3,4) gives 5. With a
        // ratio of 0.5 the minor radius is 2.5, and the box spans ±5 across and ±2.5 up around the
        // centre.
        if (t.Contains("ellipse")) { if (TryPoint(e, "Center", out var c)) { double r = 0, minor = 0; if (TryPoint(e, "MajorAxisEndPoint", out var ma)) r = Math.Sqrt(ma.X * ma.X + ma.Y * ma.Y); if (r <= 0 && TryDouble(e, "MajorRadius", out var mr)) r = mr; if (TryDouble(e, "MinorRadius", out var mi)) minor = mi; if (minor <= 0 && TryDouble(e, "RadiusRatio", out var ra)) minor = r * Math.Abs(ra); if (r > 0) { if (minor <= 0) minor = r; yield return new Pt(c.X - r, c.Y - minor); yield return new Pt(c.X + r, c.Y + minor); } } yield break; }
        if (t.Contains("polyline") || t.Contains("spline")) { foreach (var p in PolylinePoints(e)) yield return p; yield break; }
        // Text size is estimated, not measured: each character counts as 0.62 heights wide and
        // each line as 1.25 heights tall, unless a positive Width is stored. Height 2.5 with 10
        // characters on 2 lines gives width 15.5 and height 6.25 from the insertion point.
        if (t.Contains("text") || t.Contains("attribute") || t.Contains("dimension"))
        {
            // Calcolo stimato dell'ingombro testo.
            if (TryAnyPoint(e, out var p, new[] { "InsertPoint", "InsertionPoint", "Position", "Location", "DefinitionPoint" })) yield return p;
            double th = TryDouble(e, "Height", out var h) ? Math.Abs(h) : 1.0;
            string txt = "";
            // The first property holding non-blank text wins; the default height of 1.0 above
            // applies when no Height can be read.
            foreach (var key in new[] { "Value", "Text", "TextValue", "Contents", "PlainText" })
                if (TryString(e, key, out txt) && !string.IsNullOrWhiteSpace(txt)) break;
            txt = CleanCadText(txt);
            int longest = (txt.Split('\n').DefaultIfEmpty("")).Max(x => x.Length);
            int lines = Math.Max(1, txt.Count(ls => ls == '\n') + 1);
            double w = TryDouble(e, "Width", out var ww) && ww > 0 ? Math.Abs(ww) : Math.Max(th * 1.5, longest * th * .62);
            yield return new Pt(p.X + w, p.Y + th * 1.25 * lines);
            yield break;
        }
        if (t.Contains("point")) { if (TryAnyPoint(e, out var p, new[] { "Location", "Position" })) yield return p; yield break; }
        if (t.Contains("solid") || t.Contains("face") || t.Contains("trace")) { if (TryPoint(e, "FirstCorner", out var first)) yield return first; string[] names = { "FirstCorner", "SecondCorner", "ThirdCorner", "FourthCorner", "FirstPoint", "SecondPoint", "ThirdPoint", "FourthPoint" }; foreach (var name in names) if (TryPoint(e, name, out var corner)) yield return corner; yield break; }
        if (t.Contains("hatch"))
        {
            foreach (var p in HatchBoundaryPoints(e)) yield return p;
        }
    }

    /// <summary>
    /// Memoises an entity's own bounds under the identity transform, keyed by the entity object. A
    /// fresh Stats keeps these lookups out of the run's counts, and a null result is stored too, so
    /// an entity with no points is measured only once.
    /// </summary>
    static Bounds GetRootBoundsCached(object e)
    {
        if (RootBoundsCache.TryGetValue(e, out var found))
            return found!;

        var bounds = ComputeBounds(new[] { e }, Tx.Identity, new Stats(), 0);
        RootBoundsCache[e] = bounds;
        return bounds!;
    }
}
