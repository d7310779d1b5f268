/*
 * Checks how the converter chooses between model space and paper layouts on one drawing: two model
 * parts, a sheet layout framing them through two viewports, and an empty layout. The --space and
 * --layout options steer the choice, and the report names the mode and the layout picked.
 */
using static MinoLix.CADtoPDF.Tests.Cli;

namespace MinoLix.CADtoPDF.Tests;

public class PaperLayoutTests
{
    /// <summary>
    /// A LAYOUT object with paper width and height in codes 44 and 45, its name in code 1, and code
    /// 330 pointing at the block record handle that ties it to a space.
    /// </summary>
    static string Layout(string name, double width, double height, string handle) =>
        G(0, "LAYOUT", 100, "AcDbPlotSettings", 1, "", 44, width, 45, height, 100, "AcDbLayout", 1, name, 70, 1, 330, handle);

    /// <summary>Two model parts; "Sheet A3" frames them in two viewports at different scales; "Empty" holds nothing.</summary>
    static string Drawing()
    {
        string blocks = G(0, "BLOCK", 330, "1F", 2, "*Model_Space", 0, "ENDBLK", 0, "BLOCK", 330, "50", 2, "*Paper_Space", 0, "ENDBLK", 0, "BLOCK", 330, "55", 2, "*Paper_Space0", 0, "ENDBLK");
        string model = Square(0, 0, 100) + G(0, "CIRCLE", 10, 50, 20, 50, 40, 30) + Square(1000, 0, 50) + G(0, "LINE", 10, 1000, 20, 0, 11, 1050, 21, 50);
        // The frame belongs to *Paper_Space through handle 50, and the text and viewports through
        // code 67. The viewport centred at (110,150) looks at (50,50) with view height 110, and
        // the one at (320,150) looks at (1025,25) with height 60, so each frames one model part.
        string paper =
            G(0, "LWPOLYLINE", 330, "50", 100, "AcDbEntity", 8, "0", 100, "AcDbPolyline", 90, 4, 70, 1, 10, 0, 20, 0, 10, 420, 20, 0, 10, 420, 20, 297, 10, 0, 20, 297) +
            G(0, "TEXT", 67, 1, 10, 10, 20, 10, 40, 8, 1, "Title block") +
            G(0, "VIEWPORT", 67, 1, 10, 110, 20, 150, 40, 200, 41, 200, 12, 50, 22, 50, 45, 110) +
            G(0, "VIEWPORT", 67, 1, 10, 320, 20, 150, 40, 150, 41, 150, 12, 1025, 22, 25, 45, 60);
        return Dxf(model + paper, blocks: blocks, objects: Layout("Model", 0, 0, "1F") + Layout("Sheet A3", 420, 297, "50") + Layout("Empty", 297, 210, "55"));
    }

    [Fact]
    public void AutoPrintsTheSheetWithBothViewportsClippedToTheirFrames()
    {
        string dxf = Drawing(), pdf = Path.ChangeExtension(dxf, ".pdf");
        Assert.Equal(0, Run(dxf).Code);

        string report = Diagnostic(pdf, ".report.txt");
        Assert.Contains("Modalita: paper\nLayout selezionato: Sheet A3\n", report);
        Assert.Contains("  Model | model=True | entita=4 | viewport=0 | carta=?x? mm", report);
        Assert.Contains("  Sheet A3 | model=False | entita=4 | viewport=2 | carta=420x297 mm", report);
        Assert.Contains("  Empty | model=False | entita=0 | viewport=0 | carta=297x210 mm", report);
        // The frame once, each model square once per viewport.
        Assert.Contains("ENTITA RENDERIZZATE:\n  Circle: 2\n  Line: 2\n  LwPolyline: 5\n  TextEntity: 1\n", report);
        Assert.Equal(2, PageContent(pdf).Split("W* n").Length - 1);
    }

    [Theory]
    [InlineData("--space=model")]
    [InlineData("--layout=Empty")]
    [InlineData("--layout=Nowhere")]
    public void ModelSpaceIsPrintedWhenAskedForOrWhenTheLayoutIsEmptyOrUnknown(string option)
    {
        // '  LwPolyline: 2' counts the two model squares only, with no sheet frame.
        string dxf = Drawing(), pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf, option);
        Assert.Contains("Modalita: model", Diagnostic(pdf, ".report.txt"));
        Assert.Contains("  LwPolyline: 2\n", Diagnostic(pdf, ".report.txt"));
    }

    [Fact]
    public void PaperPrintsTheFirstPaperLayoutWithEntities()
    {
        string dxf = Drawing(), pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf, "--space=paper");
        Assert.Contains("Modalita: paper\nLayout selezionato: Sheet A3\n", Diagnostic(pdf, ".report.txt"));
    }
}
