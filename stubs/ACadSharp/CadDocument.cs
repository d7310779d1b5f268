// Stands in for the ACadSharp library: the document, its colours, transparency and layouts, with
// only the members the program reads.
using ACadSharp.Tables;

namespace ACadSharp;

public class CadDocument
{
    public BlockRecord ModelSpace { get; set; }
    public List<Layout> Layouts { get; } = new();
}

/// <summary>Index 256 is ByLayer and 0 ByBlock; Index is null for a true colour given alone.</summary>
public class Color
{
    public short? Index { get; set; } = 256;
    public int TrueColor { get; set; } = -1;
}

public class Transparency
{
    public int Alpha { get; set; }
}

public class Layout
{
    public string Name { get; set; } = "";
    public BlockRecord AssociatedBlock { get; set; }
    public double PaperWidth { get; set; }
    public double PaperHeight { get; set; }
}

public record struct XYZ(double X, double Y, double Z);
