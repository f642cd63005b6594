/*
 * Lays out text reports as PDF pages and writes a complete PDF 1.4 file using the standard
 * Helvetica and Helvetica-Bold fonts. Callers construct it with a title, add content with Heading,
 * Text and Gap, and finish with Save. Each page is kept as a content-stream string while a
 * vertical cursor moves down and opens a new page near the bottom margin. Save then numbers the
 * objects, adds a footer to each page and builds the cross-reference table from recorded byte
 * offsets.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace EvdaRa
{
    /// <summary>
    /// Minimal dependency-free PDF writer for printable reports.
    /// </summary>
    sealed class PdfReport
    {
        readonly string title;
        /// <summary>
        /// Windows-1252 matches the WinAnsiEncoding declared for both fonts, so the content bytes
        /// select the intended glyphs.
        /// </summary>
        readonly Encoding encoding = Encoding.GetEncoding(1252);
        StringBuilder current;
        /// <summary>
        /// Baseline y of the next line in PDF points, measured up from the page bottom; drawing
        /// moves it down.
        /// </summary>
        int cursor;
        int pageNumber;
        readonly List<string> pages = new List<string>();
        /// <summary>
        /// US Letter size in points, at 72 points per inch.
        /// </summary>
        const double PageWidth = 612d, PageHeight = 792d;
        public PdfReport(string title)
        {
            this.title = title;
            NewPage();
            Text("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "   |   Device: " + Environment.MachineName, false);
            Gap(7);
        }
        /// <summary>
        /// If the gap would drop below 56 points a new page starts first and the gap still applies
        /// under its header, e.g. at cursor 60 a gap of 7 leaves the cursor at 703 on the next
        /// page.
        /// </summary>
        public void Gap(int points)
        {
            if (cursor - points < 56) NewPage();
            cursor -= points;
        }
        public void Heading(string heading)
        {
            // Below 95 points a heading starts a new page, so it is not left at the bottom with no
            // lines after it.
            if (cursor < 95) NewPage();
            Gap(8);
            Draw(heading, 40, cursor, 11, true);
            cursor -= 17;
        }
        public void Text(string text, bool bold)
        {
            // Bold lines wrap earlier, at 94 characters, since they are drawn at 9 points instead
            // of 8.
            const int maxChars = 108;
            foreach (string wrapped in Wrap(text, bold ? 94 : maxChars))
            {
                // The page check runs for each wrapped line, so a long paragraph can continue on
                // the next page.
                if (cursor < 60) NewPage();
                Draw(wrapped, 42, cursor, bold ? 9 : 8, bold);
                cursor -= bold ? 14 : 12;
            }
        }
        public void Save(string path)
        {
            // The page still being built is stored here; NewPage stores earlier pages only when it
            // replaces them.
            pages.Add(current.ToString());
            int pageCount = pages.Count;
            int fontRegular = 3, fontBold = 4;
            // Objects 1 and 2 are the catalog and page tree, 3 and 4 the fonts, then each page
            // takes a page object and a content object: with 3 pages, pages are 5, 7, 9 and
            // contents 6, 8, 10, so objectTotal is 10.
            int objectTotal = 4 + pageCount * 2;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                Action<string> emit = delegate(string s) { writer.Write(Encoding.ASCII.GetBytes(s)); };
                emit("%PDF-1.4\n");
                // Byte offset of each object by number, recorded as it is written and read back
                // for the xref table; index 0 is unused.
                long[] offsets = new long[objectTotal + 1];
                Action<int, string> obj = delegate(int id, string body)
                {
                    offsets[id] = ms.Position;
                    emit(id + " 0 obj\n" + body + "\nendobj\n");
                };
                obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
                StringBuilder kids = new StringBuilder();
                for (int i = 0; i < pageCount; i++) kids.Append((5 + 2 * i) + " 0 R ");
                obj(2, "<< /Type /Pages /Kids [" + kids + "] /Count " + pageCount + " >>");
                obj(fontRegular, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
                obj(fontBold, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
                for (int i = 0; i < pageCount; i++)
                {
                    int pageObj = 5 + i * 2, contentObj = pageObj + 1;
                    obj(pageObj, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + PageWidth + " " + PageHeight + "] /Resources << /Font << /F1 " + fontRegular + " 0 R /F2 " + fontBold + " 0 R >> >> /Contents " + contentObj + " 0 R >>");
                    // The footer shows page x of y, and the total is known only once all pages
                    // exist, so pages stay as strings until Save.
                    string content = pages[i] + "BT /F1 8 Tf 0.4 0.4 0.4 rg 1 0 0 1 40 31 Tm (WeltaRix Computer Care Tool  |  Page " + (i + 1) + " of " + pageCount + ") Tj ET\n";
                    // Length must be the byte count of the encoded stream, not its character
                    // count.
                    byte[] bytes = encoding.GetBytes(content);
                    offsets[contentObj] = ms.Position;
                    emit(contentObj + " 0 obj\n<< /Length " + bytes.Length + " >>\nstream\n");
                    writer.Write(bytes);
                    emit("\nendstream\nendobj\n");
                }
                long xrefOffset = ms.Position;
                // Each xref entry is exactly 20 bytes: a ten-digit offset, a generation number, a
                // flag and a two-character line end; entry 0 is the free-list head.
                emit("xref\n0 " + (objectTotal + 1) + "\n0000000000 65535 f \n");
                for (int i = 1; i <= objectTotal; i++) emit(offsets[i].ToString("D10") + " 00000 n \n");
                emit("trailer\n<< /Size " + (objectTotal + 1) + " /Root 1 0 R >>\nstartxref\n" + xrefOffset + "\n%%EOF\n");
                File.WriteAllBytes(path, ms.ToArray());
            }
        }
        /// <summary>
        /// Stores any finished page, then draws the title at 746 and a rule at 730, and leaves the
        /// cursor at 710 for the body.
        /// </summary>
        void NewPage()
        {
            if (current != null) pages.Add(current.ToString());
            pageNumber++;
            cursor = 746;
            current = new StringBuilder();
            Draw("WeltaRix  |  " + title, 40, cursor, 15, true);
            current.Append("0.35 0.26 0.81 RG 1.7 w 40 730 m 572 730 l S\n");
            cursor = 710;
        }
        void Draw(string s, int x, int y, int size, bool bold)
        {
            current.Append("BT /F").Append(bold ? "2" : "1").Append(" ").Append(size).Append(" Tf 0 0 0 rg 1 0 0 1 ").Append(x).Append(" ").Append(y).Append(" Tm (").Append(PdfLiteral(ToWinAnsi(s))).Append(") Tj ET\n");
        }
        static string PdfLiteral(string s)
        {
            // Backslashes are escaped first so the escapes added for parentheses are not doubled;
            // control characters become spaces because each literal is drawn on one line.
            return (s ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        }
        // Characters outside Windows-1252 degrade to '?'.
        string ToWinAnsi(string s)
        {
            byte[] bytes = encoding.GetBytes(s ?? "");
            return encoding.GetString(bytes);
        }
        /// <summary>
        /// Breaks at the last space in the window only if it lies past the window's midpoint,
        /// otherwise cuts mid-word. For 150 characters with a single space at index 100 and
        /// maxChars 108, the first line ends at 100 and the second holds the remaining 49. Empty
        /// text yields one empty line, so Text still moves the cursor down.
        /// </summary>
        static IEnumerable<string> Wrap(string text, int maxChars)
        {
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            if (text.Length == 0) { yield return ""; yield break; }
            int i = 0;
            while (i < text.Length)
            {
                int take = Math.Min(maxChars, text.Length - i);
                if (i + take < text.Length)
                {
                    int breakAt = text.LastIndexOf(' ', i + take - 1, take);
                    if (breakAt > i + take / 2) take = breakAt - i;
                }
                string part = text.Substring(i, take).Trim();
                if (part.Length > 0) yield return part;
                i += take;
                while (i < text.Length && text[i] == ' ') i++;
            }
        }
    }
}
