/*
 * Builds small DXF drawings with blocks, dimensions, hatches and texts, runs the converter on
 * each, and checks the report, the sidecar diagnostics and the operators on the PDF's page. Each
 * DXF goes into a fresh folder through Cli.Dxf, so the PDF and the diagnostics found by changing
 * its extension belong to that run alone. Block bodies come from the Block helper and go in the
 * BLOCKS section, while the entities that use them go in ENTITIES.
 */
using static MinoLix.CADtoPDF.Tests.Cli;

namespace MinoLix.CADtoPDF.Tests;

public class BlockDimensionHatchTests
{
    /// <summary>
    /// The base point is (baseX, 0), and insertions subtract it, as the Offset block in the first
    /// test checks.
    /// </summary>
    static string Block(string name, double baseX, string entities) => G(0, "BLOCK", 2, name, 10, baseX, 20, 0) + entities + G(0, "ENDBLK");

    [Fact]
    public void BlockReferencesAreDrawnWhereTheirInsertionsPutThem()
    {
        string blocks =
            Block("Bolt", 0, G(0, "CIRCLE", 10, 0, 20, 0, 40, 1)) +
            Block("Part", 0, Square(0, 0, 10) + G(0, "INSERT", 2, "Bolt", 10, 5, 20, 5)) +
            Block("Offset", 100, G(0, "LINE", 10, 100, 20, 0, 11, 110, 21, 0));
        string model =
            G(0, "INSERT", 2, "Part", 10, 50, 20, 0) +
            G(0, "INSERT", 2, "Part", 10, 0, 20, 50, 41, 2, 42, 2, 50, 90) +
            G(0, "INSERT", 66, 1, 2, "Offset", 10, 0, 20, -20) + G(0, "ATTRIB", 2, "TAG", 1, "v", 10, 500, 20, 500) + G(0, "SEQEND");
        string dxf = Dxf(model, blocks: blocks), pdf = Path.ChangeExtension(dxf, ".pdf");
        Assert.Equal(0, Run(dxf).Code);

        Assert.Contains("Bounds completi: -20,-20 -> 60,70", Diagnostic(pdf, ".report.txt"));
        // Three top-level inserts plus the Bolt inside each of the two Parts make 5, and the same
        // five expansions give BLOCCHI ANNIDATI: 5.
        Assert.Contains("  Insert: 5", Rendered(pdf));
        string blockdiag = Diagnostic(pdf, ".blockdiag.txt");
        Assert.Contains("insert=(0,50) base=(0,0) scale=(2,2) rot=1.570796\n    local=0,0->10,10\n    world=-20,50->0,70", blockdiag);
        Assert.Contains("world=-12,58->-8,62", blockdiag);
        Assert.Contains("base=(100,0) insert=(0,-20) rot=0", Diagnostic(pdf, ".basepoint.txt"));
        Assert.Contains("depth=0 | Part | rot=1.570796\n  world=-20,50->0,70", Diagnostic(pdf, ".rotation.txt"));
        Assert.Contains("BLOCCHI ANNIDATI: 5", Diagnostic(pdf, ".nestedfix.txt"));
        Assert.Contains("ENTITA ANNIDATE NEI BLOCCHI:\n  Circle: 2\n  Insert: 2\n  LwPolyline: 2\n  Line: 1", Diagnostic(pdf, ".coverage.txt"));
    }

    /// <summary>
    /// Loop inserts itself, so only the depth cap ends the expansion: its line is drawn 16 times,
    /// the deeper branch is reported and dropped, and the exit code stays 0.
    /// </summary>
    [Fact]
    public void ABlockThatInsertsItselfStopsAtTheDepthCap()
    {
        string blocks = Block("Loop", 0, G(0, "LINE", 10, 0, 20, 0, 11, 1, 21, 1) + G(0, "INSERT", 2, "Loop", 10, 1, 20, 1));
        string dxf = Dxf(G(0, "INSERT", 2, "Loop", 10, 0, 20, 0), blocks: blocks), pdf = Path.ChangeExtension(dxf, ".pdf");
        Assert.Equal(0, Run(dxf).Code);

        string report = Diagnostic(pdf, ".report.txt");
        Assert.Contains("  Line: 16\n", report);
        Assert.Contains("AVVISI:\n  - Profondita blocchi >16: ramo ignorato.", report);
    }

    /// <summary>
    /// The text diagnostics count the ATTDEF, yet no ' Tj' text-show operator may appear on the
    /// page.
    /// </summary>
    [Fact]
    public void AttributeDefinitionIsCountedAndNotDrawn()
    {
        string blocks = Block("Tagged", 0, Square(0, 0, 10) + G(0, "ATTDEF", 10, 1, 20, 1, 40, 2, 1, "TAG?", 2, "TAG", 3, "prompt"));
        string dxf = Dxf(G(0, "INSERT", 2, "Tagged", 10, 0, 20, 0), blocks: blocks), pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf);

        Assert.Contains("NON RENDERIZZATE:\n  AttributeDefinition: 1", Diagnostic(pdf, ".report.txt"));
        Assert.Contains("Elementi testo/attributo: 1", Diagnostic(pdf, ".textdiag.txt"));
        Assert.DoesNotContain(" Tj", PageContent(pdf));
    }

    [Fact]
    public void DimensionIsDrawnThroughItsBlockOrByTheFallbackWithItsMeasurement()
    {
        // *D1 holds two extension lines and a dimension line. The first DIMENSION names *D1 with
        // an empty code 1 text, so only those three lines are drawn.
        string blocks = Block("*D1", 0, G(0, "LINE", 10, 0, 20, 0, 11, 0, 21, 10) + G(0, "LINE", 10, 50, 20, 0, 11, 50, 21, 10) + G(0, "LINE", 10, 0, 20, 8, 11, 50, 21, 8));
        string withBlock = G(0, "DIMENSION", 2, "*D1", 10, 50, 20, 8, 11, 25, 21, 9, 70, 32, 1, "", 13, 0, 23, 0, 14, 50, 24, 0, 42, 50);
        string missing = G(0, "DIMENSION", 2, "*D2", 10, 50, 20, -20, 11, 25, 21, -18, 70, 32, 13, 0, 23, -30, 14, 50, 24, -30, 42, 42.5);
        string dxf = Dxf(withBlock, blocks: blocks), pdf = Path.ChangeExtension(dxf, ".pdf");

        Run(dxf);
        Assert.Contains("  Line: 3", Rendered(pdf));
        Assert.DoesNotContain(" Tj", PageContent(pdf));

        // The second drawing is copied over the first DXF, so this run rewrites the same PDF and
        // report. Its DIMENSION names *D2, which no block defines, so it is drawn as one Dimension
        // showing its code 42 measurement, 42.5.
        File.WriteAllText(dxf, File.ReadAllText(Dxf(missing, blocks: blocks)));
        Run(dxf);
        Assert.Contains("  Dimension: 1", Rendered(pdf));
        Assert.DoesNotContain("Line", Rendered(pdf));
        Assert.Contains("(42.5) Tj", PageContent(pdf));
    }

    /// <summary>
    /// One boundary loop of count edges, with a predefined pattern at 45° whose single pattern line
    /// has offset (-2.2, 2.2). The seed point at (-1000,-1000) lies outside every loop.
    /// </summary>
    static string EdgeHatch(string pattern, double x, string edges, int count) =>
        G(0, "HATCH", 8, "0", 10, 0, 20, 0, 30, 0, 210, 0, 220, 0, 230, 1, 2, pattern, 70, 0, 71, 0, 91, 1, 92, 1, 93, count) + edges +
        G(97, 1, 330, "1A", 75, 1, 76, 1, 52, 45, 41, 1, 77, 0, 78, 1, 53, 45, 43, 0, 44, 0, 45, -2.2, 46, 2.2, 79, 0, 98, 1, 10, -1000, 20, -1000);

    /// <summary>
    /// A D-shaped loop: a line along y=0 to x+40, an arc of radius 15 about (x+40,15) from 270° to
    /// 90° with code 73 set, then lines back along y=30 and down to the start. It spans x..x+55 by
    /// 0..30.
    /// </summary>
    static string LineAndArcEdges(double x) =>
        G(72, 1, 10, x, 20, 0, 11, x + 40, 21, 0, 72, 2, 10, x + 40, 20, 15, 40, 15, 50, 270, 51, 90, 73, 1,
          72, 1, 10, x + 40, 20, 30, 11, x, 21, 30, 72, 1, 10, x, 20, 30, 11, x, 21, 0);

    [Fact]
    public void HatchesAreFilledOrStripedInsideTheirBoundaries()
    {
        // A solid hatch in colour index 3 with one closed four-corner polyline loop; the bulge 0.4
        // on the second vertex curves the side from (40,0) to (40,30).
        string solid = G(0, "HATCH", 8, "0", 62, 3, 10, 0, 20, 0, 30, 0, 2, "SOLID", 70, 1, 71, 0, 91, 1,
            92, 3, 72, 1, 73, 1, 93, 4, 10, 0, 20, 0, 42, 0, 10, 40, 20, 0, 42, 0.4, 10, 40, 20, 30, 42, 0, 10, 0, 20, 30, 42, 0, 97, 0,
            75, 1, 76, 1, 98, 1, 10, 1000, 20, 1000);
        // A line and a spline edge alone: the spline's control points close the loop.
        string spline = G(72, 1, 10, 200, 20, 0, 11, 200, 21, 30,
            72, 4, 94, 2, 73, 0, 74, 0, 95, 6, 96, 3, 40, 0, 40, 0, 40, 0, 40, 1, 40, 1, 40, 1, 10, 200, 20, 30, 10, 240, 20, 15, 10, 200, 20, 0, 97, 0);
        // The bounds reach x 240, the spline's middle control point, beyond the 0..40 solid and
        // the D shapes at 60 and 130.
        string dxf = Dxf(solid + EdgeHatch("ANSI31", 60, LineAndArcEdges(60), 4) + EdgeHatch("ANSI37", 130, LineAndArcEdges(130), 4) + EdgeHatch("ANSI31", 200, spline, 2));
        string pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf, "--color=cad");

        Assert.Contains("  Hatch: 4", Rendered(pdf));
        Assert.Contains("Bounds completi: 0,0 -> 240,30", Diagnostic(pdf, ".report.txt"));
        string content = PageContent(pdf);
        Assert.Contains("0 0.706 0 rg", content);
        // Each hatch clips its fill to its loops, and each pattern its stripes to its loop.
        Assert.Equal(4 + 3, content.Split("W* n").Length - 1);
        string dump = Diagnostic(pdf, ".hatch.txt");
        Assert.Contains("PatternName = ANSI37", dump);
        Assert.Contains("TOTALE HATCH: 4", dump);
    }

    [Fact]
    public void AnIslandInsideASolidHatchStaysEmpty()
    {
        // A closed four-corner square from (from,from) to (to,to) without bulges, used for the
        // 0..40 outer loop and the 15..25 island.
        static string Loop(double from, double to) => G(92, 3, 72, 0, 73, 1, 93, 4, 10, from, 20, from, 10, to, 20, from, 10, to, 20, to, 10, from, 20, to, 97, 0);
        string dxf = Dxf(G(0, "HATCH", 10, 0, 20, 0, 2, "SOLID", 70, 1, 71, 0, 91, 2) + Loop(0, 40) + Loop(15, 25) + G(75, 0, 76, 1, 98, 0));
        string pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf);

        // Every fill lies inside a clip of both loops, which even-odd leaves the island out of.
        string content = PageContent(pdf);
        // Dropping the tail leaves one string per clip, each ending just before its W* n. The text
        // after the last 'q\n' in each string is that clip's path, which must hold two ' m'
        // subpaths.
        string[] clips = content.Split("W* n")[..^1];
        Assert.Equal(content.Split("h f").Length - 1, clips.Length);
        Assert.All(clips, clip => Assert.Equal(2, clip[clip.LastIndexOf("q\n")..].Split(" m\n").Length - 1));
    }

    [Fact]
    public void TallTextIsListedAsAnAnomaly()
    {
        // Five texts are 2.5 high and one is 50: the median is 2.5, eight times that is 20, and
        // only HUGE exceeds it.
        string texts = string.Concat(Enumerable.Range(0, 5).Select(i => G(0, "TEXT", 10, i * 20, 20, 0, 40, 2.5, 1, "small " + i))) + G(0, "TEXT", 10, 0, 20, 20, 40, 50, 1, "HUGE");
        string dxf = Dxf(texts), pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf);

        Assert.Contains("ALTEZZE ANOMALE (>8x mediana):\nTextEntity | h=50 | pos=(0,20) | HUGE\n\n", Diagnostic(pdf, ".textdiag.txt"));
    }
}
