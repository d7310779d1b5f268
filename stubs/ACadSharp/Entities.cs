// Stands in for the ACadSharp library: the drawing entities, with only the members the program
// reads. Angles are in radians.
using ACadSharp.Tables;

namespace ACadSharp.Entities;

public abstract class Entity
{
    public Layer Layer { get; set; }
    public Color Color { get; set; } = new();
    /// <summary>
    /// Line weight is a plain int here, with -1 as the default, where ACadSharp uses its
    /// LineWeightType enum, in which -1 is ByLayer.
    /// </summary>
    public int LineWeight { get; set; } = -1;
    public Transparency Transparency { get; set; }
    public bool IsInvisible { get; set; }
}

public class Line : Entity
{
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
}

public class Circle : Entity
{
    public XYZ Center { get; set; }
    public double Radius { get; set; }
}

public class Arc : Circle
{
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
}

public class Ellipse : Entity
{
    public XYZ Center { get; set; }
    public XYZ MajorAxisEndPoint { get; set; }
    public double RadiusRatio { get; set; }
    public double StartParameter { get; set; }
    public double EndParameter { get; set; }
}

public class Vertex
{
    public XYZ Location { get; set; }
    public double Bulge { get; set; }
}

/// <summary>POLYLINE with its VERTEX entities.</summary>
public class Polyline : Entity
{
    public List<Vertex> Vertices { get; } = new();
    public bool IsClosed { get; set; }
}

public class LwPolyline : Polyline
{
}

public class Spline : Entity
{
    public List<XYZ> ControlPoints { get; } = new();
}

public class TextEntity : Entity
{
    public XYZ InsertPoint { get; set; }
    public string Value { get; set; } = "";
    public double Height { get; set; }
    public double Rotation { get; set; }
    public TextStyle Style { get; set; }
}

public class MText : TextEntity
{
}

public class Point : Entity
{
    public XYZ Location { get; set; }
}

/// <summary>SOLID; TRACE and 3DFACE share its four corners.</summary>
public class Solid : Entity
{
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
}

public class Trace : Solid
{
}

public class Face3D : Solid
{
}

/// <summary>
/// This class has no Z scale and no attribute list, unlike ACadSharp's Insert, which has both.
/// </summary>
public class Insert : Entity
{
    public BlockRecord Block { get; set; }
    public XYZ InsertPoint { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double Rotation { get; set; }
}

/// <summary>Members the file leaves out stay null.</summary>
public class Dimension : Entity
{
    public BlockRecord Block { get; set; }
    public XYZ? DefinitionPoint { get; set; }
    public XYZ? TextReferencePoint { get; set; }
    public XYZ? FirstPoint { get; set; }
    public XYZ? SecondPoint { get; set; }
    public double? Measurement { get; set; }
    public string Text { get; set; }
}

public class Hatch : Entity
{
    public List<BoundaryPath> Paths { get; } = new();
    public bool IsSolid { get; set; }
    public string PatternName { get; set; } = "";
    public double PatternAngle { get; set; }
    public double PatternScale { get; set; } = 1;

    /// <summary>A polyline path fills Vertices, an edge path Edges.</summary>
    public class BoundaryPath
    {
        public List<Vertex> Vertices { get; } = new();
        public List<object> Edges { get; } = new();

        public class Line
        {
            public XYZ StartPoint { get; set; }
            public XYZ EndPoint { get; set; }
        }

        public class Arc
        {
            public XYZ Center { get; set; }
            public double Radius { get; set; }
            public double StartAngle { get; set; }
            public double EndAngle { get; set; }
            public bool CounterClockWise { get; set; }
        }

        public class Ellipse
        {
            public XYZ Center { get; set; }
            public XYZ MajorAxisEndPoint { get; set; }
            public double MinorToMajorRatio { get; set; }
        }

        public class Spline
        {
            public List<XYZ> ControlPoints { get; } = new();
        }
    }
}

public class Viewport : Entity
{
    public XYZ Center { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public XYZ ViewCenter { get; set; }
    public double ViewHeight { get; set; }
    public double TwistAngle { get; set; }
}
