/*
 * Builds a new PDF file in memory from an ordered list of page references, each either a page of a
 * loaded PdfDoc or, when Doc is null, a JPEG image that becomes its own page. Write reserves
 * object numbers for the page tree and every output page first, fills image pages directly, then
 * deep-copies source pages through Copy, which renumbers referenced objects into the shared objs
 * list using per-document caches. Optional bookmarks add one outline entry per run of pages from
 * the same source. Serialize then writes the objects in number order, followed by a
 * cross-reference table and a trailer pointing at the catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorreTec
{
    public static class PdfWriter
    {
        public static byte[] Write(IList<PageRef> list, bool bookmarks)
        {
            // Object numbers equal list indices, so slot 0 stays empty to match PDF's free object
            // 0; add appends and returns a reference to the new last slot.
            var objs = new List<PObj> { null }; // index 0 unused
            Func<PObj, PRef> add = o => { objs.Add(o); return new PRef(objs.Count - 1, 0); };

            // Reserving the Pages node and one slot per output page before any copying fixes their
            // numbers, so Kids and copied objects that point at pages can refer to them before
            // their dictionaries exist.
            var pagesRef = add(null);
            var cache = new Dictionary<PdfDoc, Dictionary<int, PRef>>();
            var pageMap = new Dictionary<PdfDoc, Dictionary<PDict, PRef>>();
            var kids = new PArr();
            var pageRefs = new List<PRef>();
            foreach (var p in list) { var r = add(null); pageRefs.Add(r); kids.L.Add(r); }

            for (int i = 0; i < list.Count; i++)
            {
                var pr = list[i];
                if (pr.Doc == null)
                {
                    objs[pageRefs[i].Num] = ImagePageDict(pr, pagesRef, add);
                    continue;
                }
                if (!cache.ContainsKey(pr.Doc))
                {
                    cache[pr.Doc] = new Dictionary<int, PRef>();
                    pageMap[pr.Doc] = new Dictionary<PDict, PRef>();
                }
                // All page mappings are recorded before the second loop copies anything, so a
                // reference from one included page to another resolves to its new page instead of
                // becoming null; Copy matches against this key using the dictionary a reference
                // resolves to.
                pageMap[pr.Doc][pr.Doc.PageOrig[pr.Index]] = pageRefs[i];
            }
            for (int i = 0; i < list.Count; i++)
            {
                var pr = list[i];
                if (pr.Doc == null) continue;
                var pg = pr.Doc.Pages[pr.Index];
                // With isPage true the source Parent, B and StructParents entries are dropped;
                // Parent is reset just below to the new Pages node.
                var d = (PDict)Copy(pg, pr.Doc, cache[pr.Doc], pageMap[pr.Doc], objs, true);
                d.Set("Parent", pagesRef);
                // The page's own Rotate plus the requested extra rotation, normalised into 0..359:
                // 270 plus 180 gives 450, which becomes 90, and -90 becomes 270.
                int rot = (int)((pg.Get("Rotate") == null ? 0L : PdfDoc.Num(pr.Doc.Resolve(pg.Get("Rotate")))) + pr.Rotate);
                rot = ((rot % 360) + 360) % 360;
                d.Set("Rotate", rot == 0 ? null : new PRaw(Encoding.ASCII.GetBytes(rot.ToString())));
                objs[pageRefs[i].Num] = d;
            }

            var pages = new PDict();
            pages.Set("Type", new PName("Pages"));
            pages.Set("Kids", kids);
            // Count is the number of leaf pages, which here are all direct kids.
            pages.Set("Count", new PRaw(Encoding.ASCII.GetBytes(list.Count.ToString())));
            objs[pagesRef.Num] = pages;

            var catalog = new PDict();
            catalog.Set("Type", new PName("Catalog"));
            catalog.Set("Pages", pagesRef);
            // Outline objects are added before the catalog, so the catalog gets the highest object
            // number.
            if (bookmarks) AddOutlines(list, pageRefs, catalog, objs, add);
            var rootRef = add(catalog);

            return Serialize(objs, rootRef);
        }

        // PDF bookmarks from merge info: first page of each run (PDF or image). Titles are the source name.
        static void AddOutlines(IList<PageRef> list, List<PRef> pageRefs, PDict cat, List<PObj> objs, Func<PObj, PRef> add)
        {
            // A run starts at index 0 and wherever Source differs from the previous page, so
            // sources A, A, B, A give runs at 0, 2 and 3; a source that reappears later gets a
            // second bookmark. With one run or no pages, no outline is written.
            var firsts = new List<int>();
            for (int i = 0; i < list.Count; i++)
                if (i == 0 || list[i].Source != list[i - 1].Source) firsts.Add(i);
            if (firsts.Count < 2) return;

            // The outline root and every item are reserved up front so each item can name its
            // predecessor and successor before they are filled.
            var outline = add(null);
            var items = new List<PRef>();
            foreach (var f in firsts) items.Add(add(null));
            for (int k = 0; k < firsts.Count; k++)
            {
                var it = new PDict();
                it.Set("Title", new PRaw(Utf16Hex(list[firsts[k]].Source)));
                it.Set("Parent", outline);
                var dest = new PArr();
                dest.L.Add(pageRefs[firsts[k]]);
                // Fit shows the whole target page in the window.
                dest.L.Add(new PName("Fit"));
                it.Set("Dest", dest);
                if (k > 0) it.Set("Prev", items[k - 1]);
                if (k < firsts.Count - 1) it.Set("Next", items[k + 1]);
                objs[items[k].Num] = it;
            }
            var ol = new PDict();
            ol.Set("Type", new PName("Outlines"));
            ol.Set("First", items[0]);
            ol.Set("Last", items[items.Count - 1]);
            // A positive Count equal to the number of top-level items marks the outline as open.
            ol.Set("Count", new PRaw(Encoding.ASCII.GetBytes(firsts.Count.ToString())));
            objs[outline.Num] = ol;
            cat.Set("Outlines", outline);
            cat.Set("PageMode", new PName("UseOutlines"));
        }

        /// <summary>
        /// Encodes a PDF text string as hex: the FEFF byte-order mark followed by UTF-16 big-endian
        /// bytes, so "Ab" becomes &lt;FEFF00410062&gt;.
        /// </summary>
        static byte[] Utf16Hex(string s)
        {
            var sb = new StringBuilder("<FEFF");
            foreach (byte b in Encoding.BigEndianUnicode.GetBytes(s)) sb.Append(b.ToString("X2"));
            return Encoding.ASCII.GetBytes(sb.Append('>').ToString());
        }

        // --- image page: one image filling the page at 96 dpi ---

        static PDict ImagePageDict(PageRef p, PRef parent, Func<PObj, PRef> add)
        {
            var im = p.Image;
            // Pixels become points at 96 pixels per inch, a factor of 0.75: an 800 by 600 image
            // gives a 600 by 450 page.
            double pw = im.W * 72.0 / 96.0, ph = im.H * 72.0 / 96.0;
            // The JPEG bytes are embedded as they are and DCTDecode lets the reader decode them;
            // any Comps other than 1 is declared RGB.
            var xobj = new PStream { Data = im.Jpeg };
            xobj.Set("Type", new PName("XObject"));
            xobj.Set("Subtype", new PName("Image"));
            xobj.Set("Width", Int(im.W));
            xobj.Set("Height", Int(im.H));
            xobj.Set("ColorSpace", new PName(im.Comps == 1 ? "DeviceGray" : "DeviceRGB"));
            xobj.Set("BitsPerComponent", Int(8));
            xobj.Set("Filter", new PName("DCTDecode"));
            var imRef = add(xobj);
            // The content stream scales the unit-square image to the full page with cm, wrapped in
            // q/Q; invariant culture keeps the decimal separator a period.
            var cs = new PStream { Data = Encoding.ASCII.GetBytes(
                string.Format(CultureInfo.InvariantCulture, "q {0:0.###} 0 0 {1:0.###} 0 0 cm /Im0 Do Q", pw, ph)) };
            var csRef = add(cs);
            var res = new PDict();
            var xo = new PDict(); xo.Set("Im0", imRef);
            res.Set("XObject", xo);
            var pd = new PDict();
            pd.Set("Type", new PName("Page"));
            pd.Set("Parent", parent);
            pd.Set("MediaBox", PdfDoc.Arr(0, 0, pw, ph));
            pd.Set("Resources", res);
            pd.Set("Contents", csRef);
            // Same normalisation as for copied pages, but a zero result leaves the key unset.
            if (p.Rotate % 360 != 0) pd.Set("Rotate", Int(((p.Rotate % 360) + 360) % 360));
            return pd;
        }

        static PRaw Int(int v) { return new PRaw(Encoding.ASCII.GetBytes(v.ToString())); }

        // deep-copy with remap; missing objects, pages not in the output and page-tree nodes become null
        static PObj Copy(PObj o, PdfDoc doc, Dictionary<int, PRef> cache, Dictionary<PDict, PRef> pageMap, List<PObj> objs, bool isPage)
        {
            var r = o as PRef;
            if (r != null)
            {
                PRef nr;
                // The cache is keyed by source object number only, so shared objects are copied
                // once and later references reuse the same new number.
                if (cache.TryGetValue(r.Num, out nr)) return nr;
                var target = doc.Resolve(r);
                if (target == null) return new PRaw(Encoding.ASCII.GetBytes("null"));
                if (doc.IsPageObj(target))
                {
                    PRef pr;
                    if (pageMap.TryGetValue((PDict)target, out pr))
                    {
                        // Only successful page mappings are cached; a page outside the output
                        // becomes null each time it is referenced.
                        cache[r.Num] = pr;
                        return pr;
                    }
                    return new PRaw(Encoding.ASCII.GetBytes("null"));
                }
                var td = target as PDict;
                // Page-tree nodes are never copied, so a Parent chain cannot pull the source's
                // whole tree into the output.
                if (td != null && td.Get("Type") is PName && ((PName)td.Get("Type")).N == "Pages") return new PRaw(Encoding.ASCII.GetBytes("null"));
                // The slot is reserved and cached before recursing; without that, an object that
                // refers back to itself through a chain would recurse forever.
                objs.Add(null); nr = new PRef(objs.Count - 1, 0);
                cache[r.Num] = nr;
                objs[nr.Num] = Copy(target, doc, cache, pageMap, objs, false);
                return nr;
            }
            var st = o as PStream;
            if (st != null)
            {
                // Length is left out because Emit writes it from the data size; the data array is
                // reused, not duplicated.
                var ns = new PStream { Data = st.Data };
                foreach (var kv in st.L)
                    if (kv.Key != "Length") ns.L.Add(new KeyValuePair<string, PObj>(kv.Key, Copy(kv.Value, doc, cache, pageMap, objs, false)));
                return ns;
            }
            var d = o as PDict;
            if (d != null)
            {
                var nd = new PDict();
                foreach (var kv in d.L)
                {
                    // isPage applies only to the top-level page dictionary; nested dictionaries
                    // keep these keys.
                    if (isPage && (kv.Key == "Parent" || kv.Key == "B" || kv.Key == "StructParents")) continue;
                    nd.L.Add(new KeyValuePair<string, PObj>(kv.Key, Copy(kv.Value, doc, cache, pageMap, objs, false)));
                }
                return nd;
            }
            var a = o as PArr;
            if (a != null)
            {
                var na = new PArr();
                foreach (var x in a.L) na.L.Add(Copy(x, doc, cache, pageMap, objs, false));
                return na;
            }
            return o; // PName, PRaw, null
        }

        static byte[] Serialize(List<PObj> objs, PRef root)
        {
            var ms = new MemoryStream();
            // The second line is a comment of bytes above 127, which the Latin-1 encoding in Write
            // turns into single bytes.
            Write(ms, "%PDF-1.7\n%\u00E2\u00E3\u00CF\u00D3\n");
            var offs = new long[objs.Count];
            for (int n = 1; n < objs.Count; n++)
            {
                offs[n] = ms.Position;
                Write(ms, n + " 0 obj\n");
                // A reserved slot that was never filled is written as null so numbering stays
                // contiguous with the xref table.
                Emit(ms, objs[n] ?? new PRaw(Encoding.ASCII.GetBytes("null")));
                Write(ms, "\nendobj\n");
            }
            long xref = ms.Position;
            Write(ms, "xref\n0 " + objs.Count + "\n");
            // Each xref entry is exactly 20 bytes: ten-digit offset, space, five-digit generation,
            // space, n or f, space and newline; entry 0 heads the free list with generation 65535.
            Write(ms, "0000000000 65535 f \n");
            for (int n = 1; n < objs.Count; n++) Write(ms, offs[n].ToString("0000000000") + " 00000 n \n");
            // Size is the highest object number plus one, and startxref gives the byte offset of
            // the xref keyword.
            Write(ms, "trailer\n<< /Size " + objs.Count + " /Root " + root.Num + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return ms.ToArray();
        }

        static void Write(Stream s, string t)
        {
            // Code page 28591 is ISO-8859-1, which maps each char below 256 to one byte of the
            // same value.
            var b = Encoding.GetEncoding(28591).GetBytes(t);
            s.Write(b, 0, b.Length);
        }

        static void Emit(Stream s, PObj o)
        {
            var st = o as PStream;
            if (st != null)
            {
                // Length is computed from the data right before writing, replacing any value set
                // earlier.
                st.Set("Length", new PRaw(Encoding.ASCII.GetBytes(st.Data.Length.ToString())));
                EmitDict(s, st);
                Write(s, "\nstream\n");
                s.Write(st.Data, 0, st.Data.Length);
                Write(s, "\nendstream");
                return;
            }
            var d = o as PDict;
            if (d != null) { EmitDict(s, d); return; }
            var a = o as PArr;
            if (a != null)
            {
                Write(s, "[");
                for (int i = 0; i < a.L.Count; i++) { if (i > 0) Write(s, " "); Emit(s, a.L[i]); }
                Write(s, "]");
                return;
            }
            var nm = o as PName;
            if (nm != null) { Write(s, "/" + nm.N); return; }
            var rf = o as PRef;
            // Every reference is written with generation 0, matching the xref entries.
            if (rf != null) { Write(s, rf.Num + " 0 R"); return; }
            // Anything left is treated as a raw token whose bytes are written as they are.
            var r = (PRaw)o;
            s.Write(r.B, 0, r.B.Length);
        }

        static void EmitDict(Stream s, PDict d)
        {
            Write(s, "<<");
            // Each entry is the key as a name, a space, the value and a trailing space, giving for
            // example <</Type /Page >>.
            foreach (var kv in d.L) { Write(s, "/" + kv.Key + " "); Emit(s, kv.Value); Write(s, " "); }
            Write(s, ">>");
        }
    }
}
