// Stands in for the ACadSharp library: reads an ASCII DXF into a CadDocument, with only the
// sections, tables and entities the program reads.
using System.Globalization;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp.IO;

public static class DxfReader
{
    public static CadDocument Read(string path)
    {
        var lines = File.ReadAllLines(path);
        var pairs = new List<(int Code, string Value)>();
        for (int i = 0; i + 1 < lines.Length; i += 2)
            pairs.Add((int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), lines[i + 1]));
        return new Parser(pairs).Read();
    }

    /// <summary>One record: the pairs after its "0 NAME" pair, up to the next code 0.</summary>
    sealed class Record(List<(int Code, string Value)> pairs)
    {
        public List<(int Code, string Value)> Pairs { get; } = pairs;
        public string? S(int code) { foreach (var p in Pairs) if (p.Code == code) return p.Value; return null; }
        public bool Has(int code) => S(code) is not null;
        public double D(int code, double fallback = 0) => S(code) is string s ? Num(s) : fallback;
        public int I(int code, int fallback = 0) => (int)D(code, fallback);
        public double Rad(int code) => D(code) * Math.PI / 180.0;
        public XYZ P(int code) => new(D(code), D(code + 10), D(code + 20));
        public XYZ? OptionalP(int code) => Has(code) ? P(code) : null;
    }

    static double Num(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    sealed class Parser(List<(int Code, string Value)> pairs)
    {
        readonly CadDocument doc = new();
        readonly Dictionary<string, Layer> layers = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, BlockRecord> blocks = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, BlockRecord> byHandle = new(StringComparer.OrdinalIgnoreCase);
        readonly List<Action> links = new();
        int pos;

        public CadDocument Read()
        {
            while (NextRecord() is (string name, Record rec))
                if (name == "SECTION") ReadSection(rec.S(2) ?? "");
            doc.ModelSpace = Block("*Model_Space");
            foreach (var link in links) link();
            return doc;
        }

        /// <summary>Reads the record at the cursor, which stands on a code 0 pair.</summary>
        (string, Record)? NextRecord()
        {
            while (pos < pairs.Count && pairs[pos].Code != 0) pos++;
            if (pos >= pairs.Count) return null;
            string name = pairs[pos++].Value.Trim();
            int start = pos;
            while (pos < pairs.Count && pairs[pos].Code != 0) pos++;
            return (name, new Record(pairs.GetRange(start, pos - start)));
        }

        void ReadSection(string section)
        {
            BlockRecord? current = null;
            Polyline? polyline = null;
            while (NextRecord() is (string name, Record rec) && name != "ENDSEC")
            {
                switch (section, name)
                {
                    case ("TABLES", "LAYER"): ReadLayer(rec); break;
                    case ("BLOCKS", "BLOCK"):
                        current = Block(rec.S(2) ?? "");
                        current.BasePoint = rec.P(10);
                        if (rec.S(330) is string handle) byHandle[handle.Trim()] = current;
                        break;
                    case ("BLOCKS", "ENDBLK"): current = null; break;
                    case ("BLOCKS", _) or ("ENTITIES", _):
                        if (name == "VERTEX" && polyline is not null) { polyline.Vertices.Add(new Vertex { Location = rec.P(10), Bulge = rec.D(42) }); continue; }
                        var entity = ReadEntity(name, rec);
                        if (entity is null) continue;
                        polyline = entity as Polyline;
                        (current ?? Owner(rec)).Entities.Add(entity);
                        break;
                }
            }
        }

        void ReadLayer(Record rec)
        {
            var layer = Layer(rec.S(2) ?? "0");
            int color = rec.I(62, 7);
            layer.Color = ReadColor(rec) ?? new Color { Index = (short)Math.Abs(color) };
            layer.IsOn = color >= 0;
            layer.PlotFlag = rec.I(290, 1) != 0;
            layer.LineWeight = rec.I(370, -1);
        }

        static Color? ReadColor(Record rec)
        {
            if (!rec.Has(62) && !rec.Has(420)) return null;
            return new Color { Index = rec.Has(62) ? (short)Math.Abs(rec.I(62)) : null, TrueColor = rec.I(420, -1) };
        }

        /// <summary>The block record named by the owner handle, else paper or model space by 67.</summary>
        BlockRecord Owner(Record rec)
        {
            string? owner = null;
            foreach (var p in rec.Pairs) { if (p.Code == 100) break; if (p.Code == 330) owner = p.Value.Trim(); }
            if (owner is not null && byHandle.TryGetValue(owner, out var block)) return block;
            return Block(rec.I(67) == 1 ? "*Paper_Space" : "*Model_Space");
        }

        Entity? ReadEntity(string name, Record rec)
        {
            Entity? e = name switch
            {
                "LINE" => new Line { StartPoint = rec.P(10), EndPoint = rec.P(11) },
                "CIRCLE" => new Circle { Center = rec.P(10), Radius = rec.D(40) },
                "ARC" => new Arc { Center = rec.P(10), Radius = rec.D(40), StartAngle = rec.Rad(50), EndAngle = rec.Rad(51) },
                "ELLIPSE" => new Ellipse { Center = rec.P(10), MajorAxisEndPoint = rec.P(11), RadiusRatio = rec.D(40) },
                "LWPOLYLINE" => ReadLwPolyline(rec),
                "POLYLINE" => new Polyline { IsClosed = (rec.I(70) & 1) != 0 },
                "SPLINE" => ReadSpline(rec),
                "TEXT" => ReadText(new TextEntity(), rec, rec.S(1)),
                "MTEXT" => ReadText(new MText(), rec, string.Concat(rec.Pairs.Where(p => p.Code == 3).Select(p => p.Value)) + rec.S(1)),
                "ATTDEF" => ReadText(new AttributeDefinition(), rec, rec.S(1)),
                "POINT" => new Point { Location = rec.P(10) },
                "SOLID" => ReadCorners(new Solid(), rec),
                "TRACE" => ReadCorners(new Trace(), rec),
                "3DFACE" => ReadCorners(new Face3D(), rec),
                _ => null,
            };
            if (e is null) return null;
            e.Layer = Layer(rec.S(8) ?? "0");
            e.Color = ReadColor(rec) ?? e.Color;
            e.LineWeight = rec.I(370, -1);
            if (rec.Has(440)) e.Transparency = new Transparency { Alpha = rec.I(440) & 0xFF };
            e.IsInvisible = rec.I(60) == 1;
            return e;
        }

        static LwPolyline ReadLwPolyline(Record rec)
        {
            var pl = new LwPolyline { IsClosed = (rec.I(70) & 1) != 0 };
            // A vertex's 20 and 42 follow its 10.
            foreach (var (code, value) in rec.Pairs)
            {
                if (code == 10) pl.Vertices.Add(new Vertex { Location = new XYZ(Num(value), 0, 0) });
                else if (pl.Vertices.Count == 0) continue;
                else if (code == 20) pl.Vertices[^1].Location = pl.Vertices[^1].Location with { Y = Num(value) };
                else if (code == 42) pl.Vertices[^1].Bulge = Num(value);
            }
            return pl;
        }

        static Spline ReadSpline(Record rec)
        {
            var spline = new Spline();
            foreach (var (code, value) in rec.Pairs)
            {
                if (code == 10) spline.ControlPoints.Add(new XYZ(Num(value), 0, 0));
                else if (code == 20 && spline.ControlPoints.Count > 0) spline.ControlPoints[^1] = spline.ControlPoints[^1] with { Y = Num(value) };
            }
            return spline;
        }

        static TextEntity ReadText(TextEntity t, Record rec, string? value)
        {
            t.InsertPoint = rec.P(10);
            t.Value = value ?? "";
            t.Height = rec.D(40);
            t.Rotation = rec.Rad(50);
            t.Style = new TextStyle { Name = rec.S(7) ?? "Standard" };
            return t;
        }

        static Solid ReadCorners(Solid s, Record rec)
        {
            s.FirstCorner = rec.P(10);
            s.SecondCorner = rec.P(11);
            s.ThirdCorner = rec.P(12);
            s.FourthCorner = rec.P(13);
            return s;
        }

        Layer Layer(string name)
        {
            if (!layers.TryGetValue(name, out var layer)) layers[name] = layer = new Layer { Name = name };
            return layer;
        }

        BlockRecord Block(string name)
        {
            if (!blocks.TryGetValue(name, out var block)) blocks[name] = block = new BlockRecord { Name = name };
            return block;
        }
    }
}
