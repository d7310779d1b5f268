/*
 * Each test lays out rows of touching squares with one stray shape and reads the report's used
 * bounds to see which geometry the default fit keeps. Row places count squares of the given size
 * side by side from (x, y).
 */
using static MinoLix.CADtoPDF.Tests.Cli;

namespace MinoLix.CADtoPDF.Tests;

/// <summary>The smart fit's grouping, ranking and halo, seen through the report's "Bounds usati".</summary>
public class SmartFitTests
{
    static string Row(int count, double x, double y, double size) => string.Concat(Enumerable.Range(0, count).Select(i => Square(x + i * size, y, size)));

    [Fact]
    public void RawFitFramesTheFullExtentsWhereSmartLeavesAFarStrayOut()
    {
        // Eight touching squares join into one group only through each other.
        string dxf = Dxf(Row(8, 0, 0, 10) + Row(8, 0, 10, 10) + G(0, "CIRCLE", 10, 250, 20, 250, 40, 1)), pdf = Path.ChangeExtension(dxf, ".pdf");

        Run(dxf);
        var smart = UsedBounds(pdf);
        Assert.InRange(smart[2], 80, 100);
        Assert.InRange(smart[3], 20, 30);

        Run(dxf, "--fit=raw");
        Assert.True(UsedBounds(pdf)[2] > 250);
    }

    [Fact]
    public void TheGroupWithMoreSizeableMembersIsTheMainViewOverOneLargeShape()
    {
        // Six 20-unit squares span 0..120. The 100-unit square at 300 is larger but alone, so the
        // bounds end near 120.
        string dxf = Dxf(Row(6, 0, 0, 20) + Square(300, 0, 100)), pdf = Path.ChangeExtension(dxf, ".pdf");
        Run(dxf);
        var used = UsedBounds(pdf);
        Assert.InRange(used[2], 120, 140);
    }

    [Fact]
    public void GeometryOutsideTheGapButInsideTheHaloIsTakenIn()
    {
        string grid = Row(3, 0, 0, 10) + Row(3, 0, 10, 10) + Row(3, 0, 20, 10);
        // The grid spans 0..30 by 0..30. The near circle covers x 31..32, and the far one starts
        // at 44.5.
        string near = Dxf(grid + G(0, "CIRCLE", 10, 31.5, 20, 15, 40, 0.5)), far = Dxf(grid + G(0, "CIRCLE", 10, 45, 20, 15, 40, 0.5));
        Run(near);
        Run(far);
        Assert.True(UsedBounds(Path.ChangeExtension(near, ".pdf"))[2] > 32.5);
        Assert.True(UsedBounds(Path.ChangeExtension(far, ".pdf"))[2] < 32);
    }
}
