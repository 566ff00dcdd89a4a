/*
 * Reads a PDF file into an object model. The constructor loads all bytes and follows startxref
 * through each cross-reference section and its /Prev chain, filling a map from object numbers to
 * file offsets or object-stream slots. It then walks the page tree from the catalog. Objects are
 * parsed lazily by Resolve and cached, so one number always yields one instance. Pages holds each
 * leaf page merged with what it inherits, and PageOrig holds the parsed leaf dictionaries at the
 * same indexes, so links can be matched to pages by identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace TorreTec
{
    public class PdfDoc
    {
        // Pages carry what they inherit from the page tree; PageOrig are the dictionaries
        // themselves, the ones that links inside the file resolve to.
        public readonly List<PDict> Pages = new List<PDict>();
        public readonly List<PDict> PageOrig = new List<PDict>();

        /// <summary>
        /// The page attributes a Pages node hands down to its leaves. Walk copies only these keys
        /// into the inherited set.
        /// </summary>
        static readonly string[] Inherited = { "Resources", "MediaBox", "CropBox", "Rotate" };
        /// <summary>
        /// The message for any structural failure. The constructor turns every exception that is
        /// not a PdfException into this one.
        /// </summary>
        const string Bad = "PDFの中身が読み取れません";
        // one char a byte, for keywords and numbers
        static readonly Encoding Latin = Encoding.GetEncoding(28591);

        /// <summary>
        /// The whole file. Every offset in the cross-reference data indexes into this array.
        /// </summary>
        readonly byte[] b;
        // object number -> { type, a, b }: 0 free, 1 at offset a, 2 in object stream a
        readonly Dictionary<int, long[]> xref = new Dictionary<int, long[]>();
        /// <summary>
        /// Parsed objects by number, filled by Resolve and by Load when it unpacks an object
        /// stream. A null from Load for a free or unlisted number is cached too.
        /// </summary>
        readonly Dictionary<int, PObj> objs = new Dictionary<int, PObj>();

        /// <summary>
        /// Throws PdfException for input that is not a PDF, is unreadable or is encrypted, each
        /// with its own message.
        /// </summary>
        public PdfDoc(string path)
        {
            b = File.ReadAllBytes(path);
            // The header need not sit at byte 0, so the marker is searched for anywhere in the
            // first 1024 bytes.
            if (!Latin.GetString(b, 0, Math.Min(b.Length, 1024)).Contains("%PDF-")) throw new PdfException("PDFファイルではありません");
            try
            {
                // startxref is near the end; each section's /Prev leads to the older one.
                int from = Math.Max(0, b.Length - 1024);
                // Only the last 1024 bytes are scanned. LastIndexOf takes the final startxref when
                // appended updates leave several in the file.
                int sx = Latin.GetString(b, from, b.Length - from).LastIndexOf("startxref", StringComparison.Ordinal);
                if (sx < 0) throw new PdfException(Bad);
                PDict trailer = null;
                // The number after the keyword, 9 characters past its start, is the byte offset of
                // the newest section. The loop ends at the first section without /Prev.
                for (int at = int.Parse(new Lex(b, from + sx + 9).Word()); ; )
                {
                    var t = Section(at);
                    // Only the first trailer read, the newest one, is kept. Its /Root and /Encrypt
                    // are the ones checked.
                    trailer = trailer ?? t;
                    if (t.Get("Prev") == null) break;
                    at = (int)Num(t.Get("Prev"));
                }
                // Encrypted strings and streams could not be copied.
                if (trailer.Get("Encrypt") != null) throw new PdfException("パスワード付きのPDFは使えません");
                // Root is the catalog. Its /Pages is the top of the page tree, walked with an
                // empty inherited set.
                var root = (PDict)Resolve(trailer.Get("Root"));
                Walk((PDict)Resolve(root.Get("Pages")), new PDict());
            }
            catch (PdfException) { throw; }
            catch (Exception) { throw new PdfException(Bad); }
        }

        /// <summary>
        /// A non-reference is returned as it is. A reference is loaded once and then served from
        /// objs, so repeated calls for one number return the same instance, which IsPageObj and the
        /// PageOrig lookups depend on.
        /// </summary>
        public PObj Resolve(PObj o)
        {
            var r = o as PRef;
            if (r == null) return o;
            PObj v;
            if (!objs.TryGetValue(r.Num, out v)) objs[r.Num] = v = Load(r.Num);
            return v;
        }

        public bool IsPageObj(PObj o)
        {
            // PDict does not override Equals, so Contains matches only the very dictionary
            // instance of a leaf page. A non-dictionary becomes null and is not found.
            return PageOrig.Contains(o as PDict);
        }

        public static double Num(PObj o)
        {
            // The invariant culture makes '.' the decimal point whatever the machine's locale. A
            // token that is not a PRaw or not a number throws.
            return double.Parse(Encoding.ASCII.GetString(((PRaw)o).B), CultureInfo.InvariantCulture);
        }

        public static PArr Arr(params double[] v)
        {
            var a = new PArr();
            // Each value is written with at most three decimals and no trailing zeros, e.g. 30.0
            // becomes "30" and 0.12345 becomes "0.123".
            foreach (var x in v) a.L.Add(new PRaw(Encoding.ASCII.GetBytes(x.ToString("0.###", CultureInfo.InvariantCulture))));
            return a;
        }

        // --- page tree ---

        void Walk(PDict node, PDict inh)
        {
            // A node with no /Kids array counts as a leaf page, whatever its /Type says.
            var kids = Resolve(node.Get("Kids")) as PArr;
            if (kids == null)
            {
                // The copy starts with the leaf's own entries. It then appends inherited ones only
                // for keys the leaf lacks, so a page's own MediaBox beats its parent's.
                var pg = new PDict();
                pg.L.AddRange(node.L);
                foreach (var kv in inh.L) if (pg.Get(kv.Key) == null) pg.L.Add(kv);
                Pages.Add(pg);
                // Stored at the same index as the merged copy, so Pages[i] and PageOrig[i]
                // describe one page.
                PageOrig.Add(node);
                return;
            }
            // Each node gets a fresh set, so its inheritable keys replace the ancestors' ones only
            // for its own subtree, and its siblings keep the parent's set.
            var sub = new PDict();
            sub.L.AddRange(inh.L);
            foreach (var k in Inherited) if (node.Get(k) != null) sub.Set(k, node.Get(k));
            // Depth-first in /Kids order, which yields the pages in document order.
            foreach (var k in kids.L) Walk((PDict)Resolve(k), sub);
        }

        // --- cross-reference: the newest entry for a number wins ---

        void Add(int num, long[] e)
        {
            // Sections are read newest first, so the first entry seen for a number is kept and
            // older rows for it are ignored.
            if (!xref.ContainsKey(num)) xref[num] = e;
        }

        /// <summary>
        /// Reads one section at offset at, adds its entries and returns its trailer. A classic
        /// table and a cross-reference stream are both handled.
        /// </summary>
        PDict Section(int at)
        {
            var lx = new Lex(b, at);
            if (lx.Word() != "xref")
            {
                // PDF 1.5 cross-reference stream: its dictionary is the trailer.
                var st = (PStream)Top(at);
                XrefStream(st);
                return st;
            }
            var rows = new List<long[]>();
            for (string w; (w = lx.Word()) != "trailer"; )
            {
                // Each subsection header gives a first number and a count. For example, "0 3" is
                // followed by three rows for objects 0, 1 and 2.
                int start = int.Parse(w), n = int.Parse(lx.Word());
                for (int i = 0; i < n; i++)
                {
                    long off = long.Parse(lx.Word());
                    // The generation field is skipped. An 'f' row becomes type 0, free.
                    lx.Word();
                    rows.Add(new long[] { start + i, lx.Word() == "n" ? 1 : 0, off });
                }
            }
            var tr = (PDict)lx.Obj();
            // A hybrid file lists its compressed objects in /XRefStm, read before the table's
            // own rows, which mark them free.
            if (tr.Get("XRefStm") != null) XrefStream((PStream)Top((int)Num(tr.Get("XRefStm"))));
            // Rows are stored as { type, offset, 0 } to match the layout of xref stream entries.
            foreach (var r in rows) Add((int)r[0], new[] { r[1], r[2], 0L });
            return tr;
        }

        /// <summary>
        /// /W gives the byte widths of the three fields. /Index gives the covered numbers as
        /// start/count pairs, defaulting to 0 up to /Size. The position p runs on across
        /// subsections because their rows are packed back to back.
        /// </summary>
        void XrefStream(PStream st)
        {
            var d = Decode(st);
            var w = ((PArr)st.Get("W")).L.Select(x => (int)Num(x)).ToArray();
            var ix = st.Get("Index") as PArr;
            var idx = ix == null ? new[] { 0, (int)Num(st.Get("Size")) } : ix.L.Select(x => (int)Num(x)).ToArray();
            int p = 0;
            for (int k = 0; k < idx.Length; k += 2)
                for (int n = idx[k]; n < idx[k] + idx[k + 1]; n++)
                {
                    var e = new long[3];
                    for (int f = 0; f < 3; f++)
                    {
                        // Fields are big-endian. With W [1 2 1], the row 01 00 2A 00 gives type 1,
                        // offset 42 and 0. A field of width 0 stays 0.
                        for (int j = 0; j < w[f]; j++) e[f] = e[f] << 8 | d[p++];
                    }
                    // A type field of width 0 means type 1.
                    if (w[0] == 0) e[0] = 1;
                    Add(n, e);
                }
        }

        /// <summary>
        /// Returns null for a free or unlisted number. Type 1 is parsed at its file offset. Type 2
        /// unpacks its object stream.
        /// </summary>
        PObj Load(int num)
        {
            long[] e;
            if (!xref.TryGetValue(num, out e) || e[0] == 0) return null;
            if (e[0] == 1) return Top((int)e[1]);
            // Object stream: every object the xref places in it is read at once.
            var sn = (int)e[1];
            // The object stream is itself fetched through Resolve, so it is cached and located by
            // its own xref entry.
            var st = (PStream)Resolve(new PRef(sn, 0));
            var d = Decode(st);
            var lx = new Lex(d, 0);
            // The decoded data starts with N pairs of object number and offset. Each offset is
            // relative to /First, where the object bodies begin.
            int count = (int)Num(st.Get("N")), first = (int)Num(st.Get("First"));
            for (int i = 0; i < count; i++)
            {
                int n = int.Parse(lx.Word()), off = int.Parse(lx.Word());
                long[] x;
                // An object is stored only if the xref still places it in this stream and it is
                // not cached yet. A newer copy recorded elsewhere is therefore not replaced by
                // this one.
                if (xref.TryGetValue(n, out x) && x[0] == 2 && x[1] == sn && !objs.ContainsKey(n)) objs[n] = new Lex(d, first + off).Obj();
            }
            PObj v;
            // If num was not among the stream's pairs, v stays null.
            objs.TryGetValue(num, out v);
            return v;
        }

        // "n g obj" at an offset, with its stream data if it has any
        PObj Top(int at)
        {
            var lx = new Lex(b, at);
            // The object and generation numbers are skipped, not compared with the number asked
            // for.
            lx.Word(); lx.Word();
            if (lx.Word() != "obj") throw new PdfException(Bad);
            var o = lx.Obj();
            var d = o as PDict;
            // Only a dictionary followed by the stream keyword has data. Any other object is
            // returned alone.
            if (d == null || lx.Word() != "stream") return o;
            int p = lx.P;
            // The data starts after the end-of-line that follows the keyword, which may be CR LF
            // or LF.
            if (b[p] == '\r') p++;
            if (b[p] == '\n') p++;
            // /Length may be a reference, so it is resolved. Exactly that many bytes are copied,
            // still encoded.
            var st = new PStream { Data = new byte[(int)Num(Resolve(d.Get("Length")))] };
            st.L.AddRange(d.L);
            Array.Copy(b, p, st.Data, 0, st.Data.Length);
            return st;
        }

        // FlateDecode (or no filter), then the PNG predictors that xref streams use.
        byte[] Decode(PStream st)
        {
            // Any /Filter that is present is decoded as zlib data.
            if (st.Get("Filter") == null) return st.Data;
            var ms = new MemoryStream();
            // zlib data: DeflateStream reads it past its 2-byte header.
            using (var z = new DeflateStream(new MemoryStream(st.Data, 2, st.Data.Length - 2), CompressionMode.Decompress)) z.CopyTo(ms);
            var d = ms.ToArray();
            var parms = Resolve(st.Get("DecodeParms")) as PDict;
            // Without a predictor, or with a value below 10, the inflated bytes are returned as
            // they are.
            if (parms == null || parms.Get("Predictor") == null || Num(parms.Get("Predictor")) < 10) return d;
            // Each row starts with its PNG filter type; one byte a pixel.
            int cols = parms.Get("Columns") == null ? 1 : (int)Num(parms.Get("Columns")), rows = d.Length / (cols + 1);
            var o = new byte[rows * cols];
            for (int r = 0; r < rows; r++)
                for (int i = 0; i < cols; i++)
                {
                    int x = d[r * (cols + 1) + 1 + i];
                    // a is the decoded byte to the left, up the one above and c the one
                    // above-left. Each is 0 outside the image.
                    int a = i > 0 ? o[r * cols + i - 1] : 0, up = r > 0 ? o[(r - 1) * cols + i] : 0, c = i > 0 && r > 0 ? o[(r - 1) * cols + i - 1] : 0;
                    // Filter 0 keeps the byte. 1 adds the left byte, 2 the upper one, and 3 their
                    // floored mean. 4 adds whichever of a, up and c is closest to a + up - c.
                    switch (d[r * (cols + 1)])
                    {
                        case 1: x += a; break;
                        case 2: x += up; break;
                        case 3: x += (a + up) / 2; break;
                        case 4:
                            int pa = Math.Abs(up - c), pb = Math.Abs(a - c), pc = Math.Abs(a + up - 2 * c);
                            x += pa <= pb && pa <= pc ? a : pb <= pc ? up : c;
                            break;
                    }
                    // The byte cast keeps the sum modulo 256, e.g. 200 + 100 stores 44.
                    o[r * cols + i] = (byte)x;
                }
            return o;
        }

        // --- tokens and objects ---

        class Lex
        {
            /// <summary>
            /// The buffer is read from position P, which each call advances past what it reads.
            /// Callers may save and restore P to look ahead.
            /// </summary>
            readonly byte[] b;
            public int P;

            public Lex(byte[] b, int p) { this.b = b; P = p; }

            /// <summary>
            /// PDF whitespace: NUL, tab, LF, form feed, CR and space.
            /// </summary>
            static bool Space(byte c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
            static bool Delim(byte c) { return "()<>[]{}/%".IndexOf((char)c) >= 0; }
            static bool IsInt(string s) { return s.Length > 0 && s.All(c => c >= '0' && c <= '9'); }

            void Ws()
            {
                // A comment runs from % to the end of its line and is skipped like whitespace.
                while (P < b.Length && (Space(b[P]) || b[P] == '%'))
                {
                    if (b[P] == '%') while (P < b.Length && b[P] != '\r' && b[P] != '\n') P++;
                    else P++;
                }
            }

            // A keyword or number; empty at a delimiter.
            public string Word()
            {
                Ws();
                int s = P;
                while (P < b.Length && !Space(b[P]) && !Delim(b[P])) P++;
                // Empty when P stands on a delimiter or at the end of the buffer.
                return Latin.GetString(b, s, P - s);
            }

            /// <summary>
            /// Parses one object at P. Names, arrays and dictionaries become their own types.
            /// Strings, numbers, keywords and references not followed by R become raw bytes.
            /// </summary>
            public PObj Obj()
            {
                Ws();
                int s = P;
                // The name ends at the next whitespace or delimiter.
                if (b[P] == '/') { P++; return new PName(Word()); }
                if (b[P] == '[')
                {
                    var a = new PArr();
                    for (P++, Ws(); b[P] != ']'; Ws()) a.L.Add(Obj());
                    P++;
                    return a;
                }
                if (b[P] == '<' && b[P + 1] == '<')
                {
                    var d = new PDict();
                    // The loop stops at the first '>' and steps over two bytes as the closing
                    // '>>'. Every key must start with a slash.
                    for (P += 2, Ws(); b[P] != '>'; Ws())
                    {
                        if (b[P] != '/') throw new PdfException(Bad);
                        P++;
                        var k = Word();
                        d.L.Add(new KeyValuePair<string, PObj>(k, Obj()));
                    }
                    P += 2;
                    return d;
                }
                // A hex string is skipped up to its '>' and kept raw, brackets included.
                if (b[P] == '<')
                {
                    while (b[P] != '>') P++;
                    P++;
                }
                else if (b[P] == '(')
                {
                    // Nested parentheses count; a backslash escapes the next byte.
                    for (int depth = 0; ; P++)
                    {
                        if (b[P] == '\\') P++;
                        else if (b[P] == '(') depth++;
                        else if (b[P] == ')' && --depth == 0) break;
                    }
                    P++;
                }
                else
                {
                    var w = Word();
                    // An empty word means an unexpected delimiter, such as a stray ')' or '>'.
                    if (w.Length == 0) throw new PdfException(Bad);
                    if (IsInt(w))
                    {
                        // "n g R" is a reference; otherwise the number stands alone.
                        int q = P;
                        var g = Word();
                        if (IsInt(g) && Word() == "R") return new PRef(int.Parse(w), int.Parse(g));
                        // Not a reference: P goes back so the words read ahead are read again
                        // later.
                        P = q;
                    }
                }
                // The raw bytes run from the token's start to P, so they can be written back
                // unchanged.
                var raw = new byte[P - s];
                Array.Copy(b, s, raw, 0, raw.Length);
                return new PRaw(raw);
            }
        }
    }
}
