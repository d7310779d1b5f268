// Stands in for the ACadSharp library: layers, block records and text styles.
using ACadSharp.Entities;

namespace ACadSharp.Tables;

public class Layer
{
    public string Name { get; set; } = "";
    public Color Color { get; set; } = new() { Index = 7 };
    public bool IsOn { get; set; } = true;
    public bool PlotFlag { get; set; } = true;
    public int LineWeight { get; set; } = -1;
}

public class BlockRecord
{
    public string Name { get; set; } = "";
    public List<Entity> Entities { get; } = new();
    public XYZ BasePoint { get; set; }
}

public class TextStyle
{
    public string Name { get; set; } = "";
}
