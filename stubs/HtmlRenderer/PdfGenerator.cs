// Stand-in for the HTML renderer TheArtOfDev.HtmlRenderer.PdfSharp, which no registry here serves.
// It is not a renderer: it keeps only the members this program calls, and draws the text of the
// HTML (tags dropped, block ends as line breaks) on PDFsharp pages of the configured size,
// orientation and margins, adding pages as the text fills them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using global::PdfSharp.Drawing;
using global::PdfSharp.Fonts;
using global::PdfSharp.Pdf;

namespace TheArtOfDev.HtmlRenderer.PdfSharp
{
    public class PdfGenerateConfig
    {
        static PdfGenerateConfig()
        {
            // PDFsharp 6 finds no system fonts on Linux without a resolver.
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new global::PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        public int MarginBottom { get; set; }
        public int MarginLeft { get; set; }
        public int MarginRight { get; set; }
        public int MarginTop { get; set; }
        public global::PdfSharp.PageSize PageSize { get; set; }
        public global::PdfSharp.PageOrientation PageOrientation { get; set; }
    }

    public static class PdfGenerator
    {
        public static PdfDocument GeneratePdf(string html, PdfGenerateConfig config)
        {
            var document = new PdfDocument();
            // Every line is drawn in 9-point Verdana whatever the HTML's styles say, unlike the
            // real renderer, which lays text out by its CSS.
            var font = new XFont("Verdana", 9.0, XFontStyleEx.Regular);
            PdfPage page = AddPage(document, config);
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double width = page.Width.Point - config.MarginLeft - config.MarginRight;
            double bottom = page.Height.Point - config.MarginBottom;
            double lineHeight = font.GetHeight() * 1.2, y = config.MarginTop;
            foreach (string line in Lines(html))
            {
                foreach (string part in Wrap(gfx, font, line, width).ToList())
                {
                    if (y + lineHeight > bottom)
                    {
                        gfx.Dispose();
                        gfx = XGraphics.FromPdfPage(AddPage(document, config));
                        y = config.MarginTop;
                    }
                    gfx.DrawString(part, font, XBrushes.Black, new XRect(config.MarginLeft, y, width, lineHeight), XStringFormats.TopLeft);
                    y += lineHeight;
                }
            }
            gfx.Dispose();
            return document;
        }

        static PdfPage AddPage(PdfDocument document, PdfGenerateConfig config)
        {
            PdfPage page = document.AddPage();
            page.Size = config.PageSize;
            page.Orientation = config.PageOrientation;
            return page;
        }

        static IEnumerable<string> Lines(string html)
        {
            string text = Regex.Replace(html ?? "", @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]>", "  ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|li|h\d|table)>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            foreach (string line in text.Split('\n'))
            {
                string trimmed = Regex.Replace(line, @"[ \t\r]+", " ").Trim();
                if (trimmed.Length > 0)
                    yield return trimmed;
            }
        }

        static IEnumerable<string> Wrap(XGraphics gfx, XFont font, string line, double width)
        {
            string current = "";
            foreach (string word in line.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && gfx.MeasureString(candidate, font).Width > width)
                {
                    yield return current;
                    current = word;
                }
                else
                    current = candidate;
            }
            yield return current;
        }
    }
}
