/*
 * Runs the converter on model-space DXF drawings and on its command line, checking exit codes,
 * progress output, page size, the report and its sidecar files. It also checks the colours, line
 * widths and paths written on the page. Most tests share EveryKind, one entity of each drawable
 * kind, and the Layers table it refers to; the DWG test uses the sample from the shared folder.
 */
using static MinoLix.CADtoPDF.Tests.Cli;

namespace MinoLix.CADtoPDF.Tests;

public class ModelSpaceTests
{
    // Walls is red; Notes is blue and off.
    static readonly string Layers = G(0, "TABLE", 2, "LAYER", 0, "LAYER", 2, "Walls", 62, 1, 0, "LAYER", 2, "Notes", 62, -5, 0, "ENDTAB");

    /// <summary>
    /// Thirteen entities, eight on Walls and five on Notes, which the coverage file must count per
    /// layer. The ARC runs from 0° to 180°, the LWPOLYLINE's bulge 0.1 curves its second side, and
    /// the MTEXT's \P starts a new line.
    /// </summary>
    static readonly string EveryKind =
        G(0, "LINE", 8, "Walls", 10, 0, 20, 0, 11, 100, 21, 0) +
        G(0, "CIRCLE", 8, "Walls", 10, 50, 20, 50, 40, 10) +
        G(0, "ARC", 8, "Walls", 10, 20, 20, 20, 40, 8, 50, 0, 51, 180) +
        G(0, "ELLIPSE", 8, "Notes", 10, 80, 20, 20, 11, 10, 21, 0, 40, 0.5) +
        G(0, "LWPOLYLINE", 8, "Walls", 90, 4, 70, 1, 10, 0, 20, 0, 10, 100, 20, 0, 42, 0.1, 10, 100, 20, 70, 10, 0, 20, 70) +
        G(0, "POLYLINE", 8, "Walls", 66, 1, 70, 0, 0, "VERTEX", 8, "Walls", 10, 10, 20, 60, 0, "VERTEX", 8, "Walls", 10, 30, 20, 65, 0, "SEQEND") +
        G(0, "SPLINE", 8, "Notes", 71, 3, 10, 60, 20, 60, 10, 70, 20, 68, 10, 80, 20, 60, 10, 90, 20, 66) +
        G(0, "TEXT", 8, "Notes", 10, 5, 20, 40, 40, 4, 1, "Plan text", 7, "Standard") +
        G(0, "MTEXT", 8, "Notes", 10, 5, 20, 30, 40, 3, 3, "Multi ", 1, "line\\Pmtext") +
        G(0, "POINT", 8, "Walls", 10, 90, 20, 10) +
        G(0, "SOLID", 8, "Walls", 10, 60, 20, 5, 11, 70, 21, 5, 12, 60, 22, 12, 13, 70, 23, 12) +
        G(0, "TRACE", 8, "Walls", 10, 75, 20, 5, 11, 85, 21, 5, 12, 75, 22, 8, 13, 85, 23, 8) +
        G(0, "3DFACE", 8, "Notes", 10, 40, 20, 40, 11, 50, 21, 40, 12, 50, 22, 48, 13, 40, 23, 48);

    /// <summary>
    /// Notes is off, yet its text appears as a Tj and its kinds are listed as rendered, so an off
    /// layer does not keep entities off the page. Every diagnostic sidecar listed below must exist
    /// after a default run.
    /// </summary>
    [Fact]
    public void EveryEntityKindIsDrawnOnOnePageWithItsDiagnostics()
    {
        string dxf = Dxf(EveryKind, Layers), pdf = Path.ChangeExtension(dxf, ".pdf");
        var run = Run(dxf);

        Assert.Equal(0, run.Code);
        Assert.Contains("MINOLIX_PROGRESS|100|Conversione completata", run.Out);
        Assert.Equal(1, Pdf(pdf).PageCount);
        Assert.Contains("(Plan text) Tj", PageContent(pdf));
        string report = Diagnostic(pdf, ".report.txt");
        string rendered = Rendered(pdf);
        foreach (var kind in new[] { "Line: 1", "Circle", "Arc", "Ellipse", "LwPolyline", "Polyline", "Spline", "TextEntity", "MText", "Point", "Solid", "Trace", "Face3D" })
            Assert.Contains("  " + kind, rendered);
        Assert.Contains("NON RENDERIZZATE:\n  nessuna", report);
        foreach (var kind in new[] { ".hatch.txt", ".proxy.txt", ".blockdiag.txt", ".nestedfix.txt", ".basepoint.txt", ".rotation.txt", ".textdiag.txt", ".smart210.txt" })
            Assert.True(File.Exists(Path.ChangeExtension(pdf, kind)), kind);
        string coverage = Diagnostic(pdf, ".coverage.txt");
        Assert.Contains("  Walls: 8", coverage);
        Assert.Contains("  Notes: 5", coverage);
    }

    /// <summary>
    /// The PDF path goes as the second argument, so the output lands in a temp folder rather than
    /// beside the sample.
    /// </summary>
    [Fact]
    public void DwgSampleIsDrawnInModelSpaceThroughItsDxf()
    {
        string pdf = Path.Combine(Directory.CreateTempSubdirectory("minolix").FullName, "sample.pdf");
        Assert.Equal(0, Run(Sample, pdf).Code);

        string report = Diagnostic(pdf, ".report.txt");
        // Its paper layouts are empty.
        Assert.Contains("Modalita: model", report);
        Assert.Contains("  Model | model=True | entita=6", report);
        Assert.Contains("  Layout1 | model=False | entita=0 | viewport=0", report);
        string rendered = Rendered(pdf);
        foreach (var kind in new[] { "Line: 3", "TextEntity: 1", "LwPolyline: 1", "Circle: 1" })
            Assert.Contains(kind, rendered);
        Assert.Contains("  Tavolo 1: 4", Diagnostic(pdf, ".coverage.txt"));
    }

    [Fact]
    public void TextOfADxfBeforeR2007IsReadInTheCodePageItsHeaderNames()
    {
        // The header names AC1015 and codepage ANSI_1252, and the whole file is written in
        // Latin-1, so à, ù and è are single bytes that must reach the page as the same letters.
        string dxf = Dxf(G(0, "TEXT", 10, 0, 20, 0, 40, 5, 1, "Città più bella è")), pdf = Path.ChangeExtension(dxf, ".pdf");
        string header = Section("HEADER", G(9, "$ACADVER", 1, "AC1015", 9, "$DWGCODEPAGE", 3, "ANSI_1252"));
        File.WriteAllText(dxf, header + File.ReadAllText(dxf), System.Text.Encoding.Latin1);
        Run(dxf);
        Assert.Contains("(Città più bella è) Tj", PageContent(pdf));
    }

    /// <summary>
    /// The SOLID's corners (10,5),(18,5),(10,12),(18,12), joined in file order, would cross; the
    /// expected path joins them round the outline.
    /// </summary>
    [Fact]
    public void RectangularSolidAndFaceFillTheirOutlineNotABowTie()
    {
        // A SOLID's corners run 1-2-4-3 round its outline, a 3DFACE's 1-2-3-4.
        string dxf = Dxf(G(0, "SOLID", 10, 10, 20, 5, 11, 18, 21, 5, 12, 10, 22, 12, 13, 18, 23, 12) +
                         G(0, "3DFACE", 10, 25, 20, 5, 11, 33, 21, 5, 12, 33, 22, 12, 13, 25, 23, 12)), pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf);

        var fills = PageContent(pdf).Split("h f")[..^1];
        Assert.Equal(2, fills.Length);
        foreach (var fill in fills)
        {
            // The last four move/line points of each fill are its corners. The XOR demands exactly
            // one shared coordinate per side, so a bow tie's diagonal or a repeated corner both
            // fail.
            var corners = fill.Split('\n').Where(l => l.EndsWith(" m") || l.EndsWith(" l")).TakeLast(4).Select(l => l.Split(' ')).ToArray();
            // Each side of the filled rectangle keeps its x or its y.
            for (int i = 0; i < 4; i++)
                Assert.True(corners[i][0] == corners[(i + 1) % 4][0] ^ corners[i][1] == corners[(i + 1) % 4][1], fill);
        }
    }

    [Fact]
    public void AnEllipticalArcDrawsOnlyItsSweep()
    {
        // The half of an ellipse from parameter 0 to π lies on one side of its major axis.
        string dxf = Dxf(G(0, "LINE", 10, -20, 20, 0, 11, 20, 21, 0) + G(0, "ELLIPSE", 10, 0, 20, 0, 11, 20, 21, 0, 40, 0.5, 41, 0, 42, Math.PI)), pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf);

        // The first two values are the line's ends on the major axis. The other 144 are the
        // ellipse's points, and each must lie at or above that axis within 0.01.
        var ys = PageContent(pdf).Split('\n').Where(l => l.EndsWith(" m") || l.EndsWith(" l")).Select(l => double.Parse(l.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(2 + 2 * 72, ys.Length);
        Assert.All(ys[2..], y => Assert.True(y >= ys[0] - 0.01, $"{y} crosses {ys[0]}"));
    }

    [Fact]
    public void SecondArgumentNamesTheOutputAndPaperOptionsSetThePage()
    {
        string dxf = Dxf(EveryKind, Layers), pdf = Path.Combine(Path.GetDirectoryName(dxf)!, "sheet.pdf");
        // A3 is 297 by 420 mm, which is 842 by 1191 points in portrait.
        Assert.Equal(0, Run(dxf, pdf, "--paper=A3", "--orientation=portrait").Code);

        var page = Pdf(pdf).Pages[0];
        Assert.Equal(842, page.Width.Point, 0);
        Assert.Equal(1191, page.Height.Point, 0);
    }

    /// <summary>
    /// Red from index 1 and blue from Notes' index 5 appear as stroke colours under --color=cad.
    /// The rerun without it must drop the red.
    /// </summary>
    [Fact]
    public void CadColorDrawsLayerColoursWhereTheDefaultDrawsBlack()
    {
        string dxf = Dxf(EveryKind, Layers), pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf, "--color=cad");
        Assert.Contains("1 0 0 RG", PageContent(pdf));
        Assert.Contains("0 0.314 1 RG", PageContent(pdf));
        Run(dxf);
        Assert.DoesNotContain("1 0 0 RG", PageContent(pdf));
    }

    [Fact]
    public void PenColourAndWeightComeFromTheEntityElseItsLayer()
    {
        // Walls is red with weight 50. The lines use that, their own index 5 and weight 100,
        // ByBlock (62 0), a true colour and index 7. Weights in hundredths of a millimetre become
        // points: 50 is 0.5 × 72 / 25.4 = 1.417, and 100 gives 2.835. 0xFF8000's middle byte gives
        // 128/255 = 0.502.
        string walls = G(0, "TABLE", 2, "LAYER", 0, "LAYER", 2, "Walls", 62, 1, 370, 50, 0, "ENDTAB");
        string lines =
            G(0, "LINE", 8, "Walls", 10, 0, 20, 0, 11, 100, 21, 0) +
            G(0, "LINE", 8, "Walls", 62, 5, 370, 100, 10, 0, 20, 10, 11, 100, 21, 10) +
            G(0, "LINE", 8, "Walls", 62, 0, 10, 0, 20, 20, 11, 100, 21, 20) +
            G(0, "LINE", 8, "Walls", 420, 0xFF8000, 10, 0, 20, 30, 11, 100, 21, 30) +
            G(0, "LINE", 8, "Walls", 62, 7, 10, 0, 20, 40, 11, 100, 21, 40) +
            G(0, "HATCH", 8, "Walls", 62, 3, 440, 0x0200007F, 2, "SOLID", 70, 1, 91, 1, 92, 3, 72, 0, 73, 1, 93, 3, 10, 0, 20, 50, 10, 50, 20, 50, 10, 0, 20, 60, 97, 0);
        string dxf = Dxf(lines, walls), pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf, "--color=cad");

        string content = PageContent(pdf);
        Assert.Contains("1.417 w\n0 J\n0 j\n[]0 d\n1 0 0 RG", content);   // ByLayer: the layer's red and 0.5 mm
        Assert.Contains("2.835 w\n0 0.314 1 RG", content);                  // its own index 5 and 1 mm
        Assert.Contains("S\n1.417 w\n1 0 0 RG", content);                   // ByBlock falls to the layer
        Assert.Contains("1 0.502 0 RG", content);                            // a true colour
        Assert.Contains("0 0 0 RG", content);                                // index 7 prints black
        Assert.Contains("0.275 0.784 0.275 rg", content);                    // half transparent green, lightened
    }

    /// <summary>
    /// The folder must hold only the DXF and the PDF, so --fast writes no sidecar.
    /// </summary>
    [Fact]
    public void FastWritesThePdfAndNoDiagnostics()
    {
        string dxf = Dxf(EveryKind, Layers), pdf = Path.ChangeExtension(dxf, ".pdf");
        Assert.Equal(0, Run(dxf, "--fast").Code);
        Assert.True(File.Exists(pdf));
        Assert.Equal(new[] { "plan.dxf", "plan.pdf" }, Directory.GetFiles(Path.GetDirectoryName(dxf)!).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void MissingArgumentMissingFileAndOtherFormatsFail()
    {
        // No arguments gives exit code 2 with usage on standard output. An absent file gives 3. A
        // text file gives 1 with the format message on standard error, and still 1 once renamed to
        // .dwg, so the extension alone does not make it readable.
        var none = Run();
        Assert.Equal(2, none.Code);
        Assert.Contains("Uso: MinoLix.CADtoPDF <file.dwg|file.dxf>", none.Out);

        string dir = Directory.CreateTempSubdirectory("minolix").FullName, txt = Path.Combine(dir, "plan.txt");
        Assert.Equal(3, Run(Path.Combine(dir, "absent.dxf")).Code);
        File.WriteAllText(txt, "not a drawing");
        var other = Run(txt);
        Assert.Equal(1, other.Code);
        Assert.Contains("Formato supportato: DWG o DXF", other.Err);
        File.Move(txt, Path.ChangeExtension(txt, ".dwg"));
        Assert.Equal(1, Run(Path.ChangeExtension(txt, ".dwg")).Code);
    }
}
