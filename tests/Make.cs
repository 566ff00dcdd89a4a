/*
 * Helpers shared by the tests. They write small PDFs as text: a classic xref table, an appended
 * update, or an object stream behind a compressed xref stream with the PNG Up predictor. They read
 * page widths back through PdfDoc and drive MainForm's controls, found by type and text. Objects
 * are numbered from 1 with generation 0, and the trailers name object 1 as /Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using TorreTec;
using Xunit;

// One window at a time: Windows Forms is not shared between threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Small PDFs made by the tests, and the window driven as a user would.
    static class Make
    {
        public static string Dir()
        {
            // A new empty folder per call, so outputs numbered " (2)" and so on depend only on the
            // current test.
            var d = Path.Combine(Path.GetTempPath(), "pdftest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // n pages, told apart by their widths w, w+1, ...
        public static string[] Doc(int n, int w)
        {
            // Object 1 is the catalog, 2 the Pages node, and pages are 3 to n+2. For example, n 2
            // gives Kids [3 0 R 4 0 R] with widths w and w+1.
            var o = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(3, n).Select(i => i + " 0 R")) + "] /Count " + n + " >>" };
            for (int i = 0; i < n; i++) o.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + (w + i) + " 100] >>");
            return o.ToArray();
        }

        // Objects numbered from 1 behind a classic xref table; extra goes into the trailer.
        public static byte[] Pdf(string[] objs, string extra = "")
        {
            var s = new StringBuilder("%PDF-1.4\n");
            var offs = new List<int>();
            // String lengths serve as byte offsets because the text is ASCII.
            for (int i = 0; i < objs.Length; i++) { offs.Add(s.Length); s.Append(i + 1 + " 0 obj\n" + objs[i] + "\nendobj\n"); }
            int x = s.Length;
            // The subsection covers object 0, the free head, and every object. Each row is exactly
            // 20 bytes, as the table format needs.
            s.Append("xref\n0 " + (objs.Length + 1) + "\n0000000000 65535 f \n");
            foreach (var o in offs) s.Append(o.ToString("0000000000") + " 00000 n \n");
            s.Append("trailer\n<< /Size " + (objs.Length + 1) + " /Root 1 0 R" + extra + " >>\nstartxref\n" + x + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(s.ToString());
        }

        // An update appended to a file, giving object num a new body.
        public static byte[] Update(byte[] pdf, int num, string body)
        {
            var s = Encoding.ASCII.GetString(pdf);
            // The old startxref value, up to its newline, becomes /Prev of the new trailer.
            var prev = s.Substring(s.LastIndexOf("startxref") + 10).Split('\n')[0];
            int at = s.Length;
            s += num + " 0 obj\n" + body + "\nendobj\n";
            int x = s.Length;
            // A one-row section for num alone. The reader takes it first, so it shadows the older
            // entry.
            s += "xref\n" + num + " 1\n" + at.ToString("0000000000") + " 00000 n \ntrailer\n<< /Root 1 0 R /Prev " + prev + " >>\nstartxref\n" + x + "\n%%EOF\n";
            return Encoding.ASCII.GetBytes(s);
        }

        // The same objects in an object stream, behind a compressed xref stream with the PNG
        // Up predictor.
        public static byte[] Packed(string[] objs)
        {
            int n = objs.Length;
            string head = "", body = "";
            // head holds "number offset" pairs, with offsets measured from the start of body.
            // /First is head's length, so the bodies begin right after it. For example, objects
            // "AB" and "C" give head "1 0 2 3 " and body "AB\nC\n".
            for (int i = 0; i < n; i++) { head += i + 1 + " " + body.Length + " "; body += objs[i] + "\n"; }
            var ms = new MemoryStream();
            Put(ms, "%PDF-1.5\n");
            int so = (int)ms.Position;
            Stream(ms, n + 1, "/Type /ObjStm /N " + n + " /First " + head.Length, Encoding.ASCII.GetBytes(head + body));
            int xo = (int)ms.Position;
            // W [1 2 1]: type, offset or object stream, index
            var rows = new List<byte[]> { new byte[4] };
            // Object i+1 is type 2, in stream n+1 at index i.
            for (int i = 0; i < n; i++) rows.Add(new byte[] { 2, 0, (byte)(n + 1), (byte)i });
            // The object stream and the xref stream itself are type 1. Their offsets are split
            // into two big-endian bytes, so they must stay below 65536.
            rows.Add(new byte[] { 1, (byte)(so >> 8), (byte)so, 0 });
            rows.Add(new byte[] { 1, (byte)(xo >> 8), (byte)xo, 0 });
            var raw = new MemoryStream();
            for (int r = 0; r < rows.Count; r++)
            {
                raw.WriteByte(2);
                // PNG Up: each row starts with filter byte 2 and stores each byte minus the one
                // above, wrapping modulo 256. The first row is compared with zeros.
                for (int k = 0; k < 4; k++) raw.WriteByte((byte)(rows[r][k] - (r > 0 ? rows[r - 1][k] : 0)));
            }
            // /Size n + 3 counts object 0, the n objects, the object stream and this stream.
            Stream(ms, n + 2, "/Type /XRef /Size " + (n + 3) + " /W [1 2 1] /Root 1 0 R /DecodeParms << /Columns 4 /Predictor 12 >>", raw.ToArray());
            Put(ms, "startxref\n" + xo + "\n%%EOF\n");
            return ms.ToArray();
        }

        static void Stream(MemoryStream ms, int num, string dict, byte[] data)
        {
            var z = new MemoryStream();
            // The zlib header that the reader skips before inflating.
            z.WriteByte(0x78); z.WriteByte(0x9C);
            // leaveOpen keeps z usable after disposing the deflater, which flushes its last block.
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
            // /Length is the compressed size, header included.
            Put(ms, num + " 0 obj\n<< " + dict + " /Filter /FlateDecode /Length " + z.Length + " >>\nstream\n");
            ms.Write(z.ToArray(), 0, (int)z.Length);
            Put(ms, "\nendstream\nendobj\n");
        }

        static void Put(Stream s, string t)
        {
            var b = Encoding.ASCII.GetBytes(t);
            s.Write(b, 0, b.Length);
        }

        public static double[] Widths(PdfDoc d)
        {
            // The third MediaBox number, the right edge, serves as the width because the boxes
            // start at 0.
            return d.Pages.Select(p => PdfDoc.Num(((PArr)d.Resolve(p.Get("MediaBox"))).L[2])).ToArray();
        }

        // --- the window ---

        public static MainForm Open(params string[] files)
        {
            var f = new MainForm(files);
            f.Show();
            // Lets the shown window handle its pending messages before the test inspects it.
            Application.DoEvents();
            return f;
        }

        /// <summary>
        /// The window's single LinkLabel is the status line. Single throws if there is not exactly
        /// one.
        /// </summary>
        public static string Status(Form f) { return f.Controls.OfType<LinkLabel>().Single().Text; }

        /// <summary>
        /// The first button whose text starts with the given symbol, so any words after it don't
        /// matter.
        /// </summary>
        public static void Click(Form f, string text) { f.Controls.OfType<Button>().First(b => b.Text.StartsWith(text)).PerformClick(); }

        public static ListView List(Form f) { return f.Controls.OfType<ListView>().Single(); }

        /// <summary>
        /// The only TextBox placed directly on the form, the page range box.
        /// </summary>
        public static TextBox Range(Form f) { return f.Controls.OfType<TextBox>().Single(); }

        public static void Select(Form f, int row)
        {
            // Clearing first makes the given row the only selection.
            List(f).SelectedItems.Clear();
            List(f).Items[row].Selected = true;
        }

        // Chooses how to save by its radio button's text.
        public static void Mode(Form f, string text)
        {
            f.Controls.OfType<GroupBox>().Single().Controls.OfType<RadioButton>().Single(r => r.Text == text).Checked = true;
        }

        // Typed at the caret, one character at a time.
        public static void Type(TextBox box, string text)
        {
            // Setting SelectedText inserts at the caret as typing does, so change handlers run
            // after each character.
            foreach (var c in text) box.SelectedText = c.ToString();
        }

        // A key pressed in the window, seen by its KeyDown handler.
        public static void Key(Form f, Keys k)
        {
            // Calls the protected OnKeyDown through reflection, as a real key press would reach
            // the window.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { new KeyEventArgs(k) });
        }

        // "name pages" for each row
        public static string[] Rows(Form f)
        {
            // Column 1 holds the file name and column 2 the page count.
            return List(f).Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + " " + i.SubItems[2].Text).ToArray();
        }
    }
}
