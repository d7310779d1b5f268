/*
 * Test helpers that write DXF text into temporary folders, run the built converter on it with
 * dotnet, and read back what it produced. What they read back is the sidecar diagnostics named
 * after the PDF, sections and bounds of the report, and the decompressed drawing operators of the
 * PDF's first page. Every reader derives its file from the PDF path by changing the extension.
 */
using System.Diagnostics;
using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MinoLix.CADtoPDF.Tests;

/// <summary>Starts the built program from stubs/, as the README does, on DXF text the tests write.</summary>
static class Cli
{
    /// <summary>
    /// Found once, by climbing from the test binaries' folder to the first ancestor that holds
    /// stubs/Fonts.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);

    static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, "stubs", "Fonts")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    public static string Sample => Path.Combine(Root, "..", "shared", "samples", "sample_2018.dwg");

    public static (int Code, string Out, string Err) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.Combine(Root, "stubs"), RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MinoLix.CADtoPDF.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error drains in the background while standard output is read, so a child that
        // fills one pipe cannot stall waiting on the other.
        var err = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, err.Result);
    }

    /// <summary>Group codes and values, one per line: G(0, "LINE", 10, 0, ...).</summary>
    public static string G(params object[] pairs) => string.Concat(pairs.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture) + "\n"));

    public static string Section(string name, string body) => G(0, "SECTION", 2, name) + body + G(0, "ENDSEC");

    public static string Square(double x, double y, double size, string layer = "0") =>
        G(0, "LWPOLYLINE", 8, layer, 90, 4, 70, 1, 10, x, 20, y, 10, x + size, 20, y, 10, x + size, 20, y + size, 10, x, 20, y + size);

    /// <summary>Writes a DXF into a fresh folder and returns its path.</summary>
    public static string Dxf(string entities, string tables = "", string blocks = "", string objects = "")
    {
        // A new temp subdirectory per call keeps each test's PDF and diagnostics apart. The file
        // has no HEADER section unless a test prepends one.
        string path = Path.Combine(Directory.CreateTempSubdirectory("minolix").FullName, "plan.dxf");
        File.WriteAllText(path, Section("TABLES", tables) + Section("BLOCKS", blocks) + Section("ENTITIES", entities) + Section("OBJECTS", objects) + G(0, "EOF"));
        return path;
    }

    public static string Diagnostic(string pdf, string kind) => File.ReadAllText(Path.ChangeExtension(pdf, kind));

    /// <summary>The report's ENTITA RENDERIZZATE section.</summary>
    public static string Rendered(string pdf)
    {
        string report = Diagnostic(pdf, ".report.txt");
        return report[report.IndexOf("ENTITA RENDERIZZATE:")..report.IndexOf("ENTITA NON SUPPORTATE")];
    }

    /// <summary>The "Bounds usati" line of the report: MinX, MinY, MaxX, MaxY.</summary>
    public static double[] UsedBounds(string pdf)
    {
        string line = Diagnostic(pdf, ".report.txt").Split('\n').First(l => l.StartsWith("Bounds usati:"));
        // ' 0,0 -> 90,25' becomes ' 0,0 , 90,25', which splits on commas into four numbers;
        // double.Parse accepts the surrounding spaces.
        return line["Bounds usati:".Length..].Replace("->", ",").Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>
    /// PageContent follows each content reference of the first page to its stream and decodes the
    /// unfiltered bytes as Latin-1, one char per byte.
    /// </summary>
    public static PdfDocument Pdf(string pdf) => PdfReader.Open(pdf, PdfDocumentOpenMode.Import);

    /// <summary>The page's drawing operators, decompressed.</summary>
    public static string PageContent(string pdf) => string.Concat(Pdf(pdf).Pages[0].Contents.Elements.Select(e => ((PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)e).Value).Stream.UnfilteredValue).Select(b => System.Text.Encoding.Latin1.GetString(b)));
}
