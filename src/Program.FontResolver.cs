/*
 * Supplies PDFsharp with font data and declares records for diagnostics. ResolveTypeface reduces
 * any requested family and style to an Arial or Segoe UI face key. GetFont turns that key into
 * bytes read from the Windows Fonts folder. The two records carry block-insert and entity-extent
 * data.
 */
using System;
using System.IO;
using PdfSharp.Fonts;

namespace MinoLix.CADtoPDF
{
    internal static partial class Program
    {
        private sealed class WindowsFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                string faceName;
                // A family name containing "arial" in any letter case selects Arial. Every other
                // name, including null or empty, falls back to Segoe UI.
                if ((familyName ?? "").Trim().ToLowerInvariant().Contains("arial"))
                {
                    // The style flags pick the face key. For example, isBold true with isItalic
                    // false gives "arialbd".
                    faceName = isBold && isItalic ? "arialbi" : isBold ? "arialbd" : isItalic ? "ariali" : "arial";
                }
                else
                {
                    faceName = isBold && isItalic ? "segoeuiz" : isBold ? "segoeuib" : isItalic ? "segoeuii" : "segoeui";
                }
                return new FontResolverInfo(faceName);
            }

            public byte[] GetFont(string faceName)
            {
                string fontsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
                string[] candidates = faceName switch
                {
                    "arial" => new[] { "arial.ttf", "Arial.ttf" },
                    "arialbd" => new[] { "arialbd.ttf", "Arialbd.ttf" },
                    "ariali" => new[] { "ariali.ttf", "Ariali.ttf" },
                    "arialbi" => new[] { "arialbi.ttf", "Arialbi.ttf" },
                    "segoeuib" => new[] { "segoeuib.ttf" },
                    "segoeuii" => new[] { "segoeuii.ttf" },
                    "segoeuiz" => new[] { "segoeuiz.ttf" },
                    _ => new[] { "segoeui.ttf", "arial.ttf" },
                };

                // Candidates are tried in order, and the first file that exists wins. An
                // unrecognised key tries segoeui.ttf, then arial.ttf.
                foreach (string file in candidates)
                {
                    string path = Path.Combine(fontsDir, file);
                    if (File.Exists(path))
                    {
                        return File.ReadAllBytes(path);
                    }
                }
                // Returns null when no candidate file is present.
                return null;
            }
        }

        private sealed record BlockDiagRow(
            int Depth,
            string BlockName,
            double InsertX,
            double InsertY,
            double BaseX,
            double BaseY,
            double ScaleX,
            double ScaleY,
            double Rotation,
            Bounds LocalBounds,
            Bounds WorldBounds,
            int ChildCount);

        /// <summary>
        /// Pairs an entity with its Bounds, area, centre point (Cx, Cy) and point count.
        /// </summary>
        private sealed record EntityBox(
            object Entity,
            Bounds Box,
            double Area,
            double Cx,
            double Cy,
            int PointCount);
    }
}
