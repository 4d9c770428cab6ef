// Stand-in for the eDocument forms engine (eDocument.Viewer): the core server's PDF output. A small
// PDF 1.4 writer: a title, then sections of label/value lines on A4 pages in Helvetica
// (WinAnsiEncoding); a line whose value is null gets an empty box to write in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace eDocument.Core.Services
{
    internal class PdfLine
    {
        public string Label;

        /// <summary>The text under the label; null draws an empty box, "" nothing.</summary>
        public string Value;
    }

    internal class PdfSection
    {
        public PdfSection(string heading)
        {
            Heading = heading;
            Lines = new List<PdfLine>();
        }

        public string Heading { get; private set; }

        public List<PdfLine> Lines { get; private set; }

        public PdfSection Add(string label, string value)
        {
            Lines.Add(new PdfLine { Label = label, Value = value });
            return this;
        }
    }

    internal sealed class PdfWriter
    {
        private const float PageWidth = 595, PageHeight = 842, Margin = 56;
        private const string WinAnsi = "€\u0080‚\u0082„\u0084…\u0085‘\u0091’\u0092“\u0093”\u0094–\u0096—\u0097";
        private readonly List<StringBuilder> _pages = new List<StringBuilder>();
        private float _y;

        public static byte[] Write(string title, IEnumerable<PdfSection> sections)
        {
            var w = new PdfWriter();
            w.NewPage();
            w.Text(title, "F2", 16, 21);
            w._y -= 6;
            foreach (var section in sections)
            {
                if (!string.IsNullOrEmpty(section.Heading))
                {
                    w.Room(60);
                    w._y -= 10;
                    w.Text(section.Heading, "F2", 13, 17);
                    w.Draw("0.5 w {0} {1} m {2} {1} l S", Margin, w._y - 3, PageWidth - Margin);
                    w._y -= 6;
                }
                foreach (var line in section.Lines)
                {
                    w.Room(line.Value == null ? 40 : 30);
                    w.Text(line.Label, "F1", 10, 13);
                    if (line.Value == null)
                    {
                        w._y -= 20;
                        w.Draw("0.5 w {0} {1} {2} 18 re S", Margin, w._y, PageWidth - 2 * Margin);
                    }
                    else
                        w.Text(line.Value, "F2", 11, 14);
                    w._y -= 7;
                }
            }
            return w.Assemble(title);
        }

        private void NewPage()
        {
            _pages.Add(new StringBuilder());
            _y = PageHeight - Margin;
        }

        private void Room(float height)
        {
            if (_y - height < Margin) NewPage();
        }

        private void Draw(string format, params object[] args)
        {
            _pages[_pages.Count - 1].AppendFormat(CultureInfo.InvariantCulture, format + "\n", args);
        }

        /// <summary>Wrapped lines at an estimated Helvetica width.</summary>
        private void Text(string text, string font, float size, float leading)
        {
            var max = (int)((PageWidth - 2 * Margin) / (size * 0.5f));
            foreach (var line in Wrap(text ?? "", max))
            {
                Room(leading);
                _y -= leading;
                Draw("BT /{0} {1} Tf {2} {3} Td ({4}) Tj ET", font, size, Margin, _y + 3, Escape(line));
            }
        }

        private static IEnumerable<string> Wrap(string text, int max)
        {
            var line = "";
            foreach (var word in text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var rest = word;
                while (rest.Length > max) { if (line.Length > 0) yield return line; yield return rest.Substring(0, max); rest = rest.Substring(max); line = ""; }
                if (line.Length > 0 && line.Length + 1 + rest.Length > max) { yield return line; line = ""; }
                line = line.Length == 0 ? rest : line + " " + rest;
            }
            if (line.Length > 0) yield return line;
        }

        /// <summary>A PDF string body: WinAnsi characters (one byte each), with \ ( ) escaped.</summary>
        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in text)
            {
                var i = WinAnsi.IndexOf(c);
                var ch = i >= 0 && i % 2 == 0 ? WinAnsi[i + 1] : c > 0xFF || c < 0x20 ? '?' : c;
                if (ch == '\\' || ch == '(' || ch == ')') sb.Append('\\');
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>Catalog, page tree, two fonts, info, then a page and its content per page; the xref table; the trailer.</summary>
        private byte[] Assemble(string title)
        {
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", _pages.Select((p, i) => (6 + 2 * i) + " 0 R")) + "] /Count " + _pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
                "<< /Title (" + Escape(title ?? "") + ") /Producer (eDocument) >>"
            };
            for (var i = 0; i < _pages.Count; i++)
            {
                _pages[i].AppendFormat(CultureInfo.InvariantCulture, "BT /F1 8 Tf {0} 30 Td ({1} / {2}) Tj ET\n", Margin, i + 1, _pages.Count);
                var content = _pages[i].ToString();
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (7 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
            }

            var output = new MemoryStream();
            var offsets = new List<long>();
            Action<string> put = s => { var bytes = s.Select(c => (byte)c).ToArray(); output.Write(bytes, 0, bytes.Length); };
            put("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(output.Position);
                put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            var xref = output.Position;
            put("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
            put("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R /Info 5 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return output.ToArray();
        }
    }
}
