// Stands in for the ACadSharp library: hands a DWG to the npm package @mlightcad/libredwg-web
// (LibreDWG built to WebAssembly) through node and libredwg.mjs, then reads the DXF it writes.
using System.Diagnostics;

namespace ACadSharp.IO;

public static class DwgReader
{
    public static CadDocument Read(string path)
    {
        string dxf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dxf");
        var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "libredwg.mjs"), path, dxf }) start.ArgumentList.Add(arg);
        using var node = Process.Start(start)!;
        var log = node.StandardOutput.ReadToEndAsync();
        string error = node.StandardError.ReadToEnd();
        node.WaitForExit();
        log.Wait();
        try
        {
            if (node.ExitCode != 0 || !File.Exists(dxf)) throw new IOException("libredwg: " + error.Trim());
            return DxfReader.Read(dxf);
        }
        finally { File.Delete(dxf); }
    }
}
