// Stands in for the Windows font folder that PDFsharp reads on Windows: the documents' Arial,
// Verdana and Courier New are drawn with Debian's Liberation fonts (package fonts-liberation).
using System;
using System.IO;
using PdfSharp.Fonts;

namespace POSSvr
{
    public class LiberationFontResolver : IFontResolver
    {
        private const string FontFolder = "/usr/share/fonts/truetype/liberation/";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string family = familyName.StartsWith("Courier", StringComparison.OrdinalIgnoreCase) ? "LiberationMono" : "LiberationSans";
            return new FontResolverInfo(family + (isBold ? "-Bold" : "-Regular"));
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(FontFolder + faceName + ".ttf");
        }
    }
}
