// Stands in for the ACadSharp library: reads an ASCII DXF into a CadDocument, with only the
// sections, tables and entities the program reads.
using System.Globalization;
using System.Text;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp.IO;

public static class DxfReader
{
    public static CadDocument Read(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // A byte order mark, where there is one, overrides the encoding.
        string Text(Encoding encoding) => new StreamReader(new MemoryStream(bytes), encoding).ReadToEnd();
        return new Parser(Pairs(Text(TextEncoding(Pairs(Text(Encoding.Latin1)))))).Read();
    }

    static List<(int Code, string Value)> Pairs(string text)
    {
        var lines = text.Split('\n');
        var pairs = new List<(int Code, string Value)>();
        // Each group code is parsed from a text line, so a binary DXF makes int.Parse throw here,
        // whereas ACadSharp also reads binary DXF files.
        for (int i = 0; i + 1 < lines.Length; i += 2)
            pairs.Add((int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), lines[i + 1].TrimEnd('\r')));
        return pairs;
    }

    /// <summary>UTF-8 from $ACADVER AC1021 (R2007) on; before it, the code page that $DWGCODEPAGE names.</summary>
    static Encoding TextEncoding(List<(int Code, string Value)> pairs)
    {
        string? Header(string name) => pairs.SkipWhile(p => p.Code != 9 || p.Value.Trim() != name).Skip(1).Select(p => p.Value.Trim()).FirstOrDefault();
        if (Header("$ACADVER") is not string version || string.CompareOrdinal(version, "AC1021") >= 0) return Encoding.UTF8;
        string page = Header("$DWGCODEPAGE") ?? "ANSI_1252";
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(int.TryParse(page[(page.LastIndexOf('_') + 1)..], out int number) ? number : 1252);
    }

    /// <summary>One record: the pairs after its "0 NAME" pair, up to the next code 0.</summary>
    sealed class Record(List<(int Code, string Value)> pairs)
    {
        public List<(int Code, string Value)> Pairs { get; } = pairs;
        public string? S(int code) { foreach (var p in Pairs) if (p.Code == code) return p.Value; return null; }
        public bool Has(int code) => S(code) is not null;
        public double D(int code, double fallback = 0) => S(code) is string s ? Num(s) : fallback;
        public int I(int code, int fallback = 0) => (int)D(code, fallback);
        public double Rad(int code) => Radians(D(code));
        public XYZ P(int code) => new(D(code), D(code + 10), D(code + 20));
        public XYZ? OptionalP(int code) => Has(code) ? P(code) : null;
    }

    static double Num(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    static double Radians(double degrees) => degrees * Math.PI / 180.0;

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
                    case ("OBJECTS", "LAYOUT"): ReadLayout(rec); break;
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
            layer.Color = ReadColor(rec) ?? layer.Color;
            layer.IsOn = color >= 0;
            layer.PlotFlag = rec.I(290, 1) != 0;
            layer.LineWeight = rec.I(370, -1);
        }

        /// <summary>Paper size from the plot settings; name and block handle from the part after 100 AcDbLayout.</summary>
        void ReadLayout(Record rec)
        {
            int at = rec.Pairs.FindIndex(p => p.Code == 100 && p.Value.Trim() == "AcDbLayout");
            if (at < 0) return;
            var own = new Record(rec.Pairs.GetRange(at, rec.Pairs.Count - at));
            var layout = new Layout { Name = own.S(1) ?? "", PaperWidth = rec.D(44), PaperHeight = rec.D(45) };
            string handle = own.S(330)?.Trim() ?? "";
            links.Add(() => layout.AssociatedBlock = byHandle.GetValueOrDefault(handle));
            doc.Layouts.Add(layout);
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
                "ELLIPSE" => new Ellipse { Center = rec.P(10), MajorAxisEndPoint = rec.P(11), RadiusRatio = rec.D(40), StartParameter = rec.D(41), EndParameter = rec.D(42, 2 * Math.PI) },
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
                "INSERT" => ReadInsert(rec),
                "DIMENSION" => ReadDimension(rec),
                "HATCH" => ReadHatch(rec),
                "VIEWPORT" => new Viewport { Center = rec.P(10), Width = rec.D(40), Height = rec.D(41), ViewCenter = rec.P(12), ViewHeight = rec.D(45), TwistAngle = rec.Rad(51) },
                _ => null,
            };
            // Entity names missing from the switch, such as XLINE, RAY, LEADER or ATTRIB, give
            // null here and are dropped from the document, whereas ACadSharp reads these types.
            if (e is null) return null;
            // Only layer, colour, line weight, transparency and visibility are set here; the
            // linetype in code 6 is left unread, unlike ACadSharp, which links each entity to its
            // line type.
            e.Layer = Layer(rec.S(8) ?? "0");
            e.Color = ReadColor(rec) ?? e.Color;
            e.LineWeight = rec.I(370, -1);
            if (rec.Has(440)) e.Transparency = new Transparency { Alpha = rec.I(440) & 0xFF };
            e.IsInvisible = rec.I(60) == 1;
            return e;
        }

        /// <summary>The block named by 2, once every block is read; null when none has that name.</summary>
        void LinkBlock(Record rec, Action<BlockRecord?> set)
        {
            string name = rec.S(2) ?? "";
            links.Add(() => set(blocks.GetValueOrDefault(name)));
        }

        Insert ReadInsert(Record rec)
        {
            // The Z scale in code 43 and the column and row counts are not read, and the ATTRIB
            // records after an INSERT are dropped, while ACadSharp reads ZScale and fills the
            // insert's attributes.
            var insert = new Insert { InsertPoint = rec.P(10), XScale = rec.D(41, 1), YScale = rec.D(42, 1), Rotation = rec.Rad(50) };
            LinkBlock(rec, block => insert.Block = block);
            return insert;
        }

        Dimension ReadDimension(Record rec)
        {
            var dimension = new Dimension
            {
                DefinitionPoint = rec.OptionalP(10),
                TextReferencePoint = rec.OptionalP(11),
                FirstPoint = rec.OptionalP(13),
                SecondPoint = rec.OptionalP(14),
                Measurement = rec.Has(42) ? rec.D(42) : null,
                Text = rec.S(1),
            };
            LinkBlock(rec, block => dimension.Block = block);
            return dimension;
        }

        /// <summary>Group codes repeat inside a HATCH, so its paths are read in order.</summary>
        static Hatch ReadHatch(Record rec)
        {
            var hatch = new Hatch { PatternName = rec.S(2) ?? "", IsSolid = rec.I(70) == 1 };
            var pairs = rec.Pairs;
            int k = 0;
            // Moves past the next pair with this code and gives its value, or null at the end.
            string? Next(int code)
            {
                while (k < pairs.Count && pairs[k].Code != code) k++;
                return k < pairs.Count ? pairs[k++].Value : null;
            }
            double N(int code) => Next(code) is string v ? Num(v) : 0;
            XYZ NextPoint(int code) => new(N(code), N(code + 10), 0);

            object SplineEdge()
            {
                var spline = new Hatch.BoundaryPath.Spline();
                N(94);
                bool rational = N(73) != 0;
                N(74);
                int knots = (int)N(95), points = (int)N(96);
                for (int i = 0; i < knots; i++) N(40);
                for (int i = 0; i < points; i++) { spline.ControlPoints.Add(NextPoint(10)); if (rational) N(42); }
                // A 97 here counts fit data only when the path's own 97 follows that data.
                int save = k;
                if (k < pairs.Count && pairs[k].Code == 97)
                {
                    k++;
                    while (k < pairs.Count && pairs[k].Code is 11 or 21 or 12 or 22 or 13 or 23) k++;
                    if (k >= pairs.Count || pairs[k].Code != 97) k = save;
                }
                return spline;
            }

            int paths = (int)N(91);
            for (int n = 0; n < paths; n++)
            {
                var path = new Hatch.BoundaryPath();
                hatch.Paths.Add(path);
                if (((int)N(92) & 2) != 0)
                {
                    bool bulges = N(72) != 0;
                    N(73);
                    int count = (int)N(93);
                    for (int i = 0; i < count; i++) path.Vertices.Add(new Vertex { Location = NextPoint(10), Bulge = bulges ? N(42) : 0 });
                }
                else
                {
                    int edges = (int)N(93);
                    for (int i = 0; i < edges; i++)
                        path.Edges.Add((int)N(72) switch
                        {
                            1 => new Hatch.BoundaryPath.Line { StartPoint = NextPoint(10), EndPoint = NextPoint(11) },
                            2 => new Hatch.BoundaryPath.Arc { Center = NextPoint(10), Radius = N(40), StartAngle = Radians(N(50)), EndAngle = Radians(N(51)), CounterClockWise = N(73) != 0 },
                            3 => new Hatch.BoundaryPath.Ellipse { Center = NextPoint(10), MajorAxisEndPoint = NextPoint(11), MinorToMajorRatio = N(40) },
                            _ => SplineEdge(),
                        });
                }
                int sources = (int)N(97);
                for (int i = 0; i < sources; i++) Next(330);
            }
            // Pattern fills only; the pattern lines and seed points after them are left unread.
            if (Next(52) is string angle) hatch.PatternAngle = Radians(Num(angle));
            if (Next(41) is string scale) hatch.PatternScale = Num(scale);
            return hatch;
        }

        static LwPolyline ReadLwPolyline(Record rec)
        {
            var pl = new LwPolyline { IsClosed = (rec.I(70) & 1) != 0 };
            // A vertex's 20 and 42 follow its 10.
            foreach (var (code, value) in rec.Pairs)
            {
                // Every vertex gets Z 0, and the elevation in code 38 and the widths in codes 40
                // and 41 are ignored, unlike ACadSharp, which keeps the elevation and the start
                // and end widths of each vertex.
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
                // Only the X and Y of each control point are kept, so Z is 0; degree, knots,
                // weights and fit points are not read, though ACadSharp reads all of them.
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
            // Each text gets its own TextStyle that carries only a name, where ACadSharp links it
            // to the shared entry in the style table; the alignment point in code 11 and the
            // alignment codes 72 and 73 are also not read.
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
