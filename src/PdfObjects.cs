using System;
using System.Collections.Generic;

namespace TorreTec
{
    // An error whose message is shown to the user as it is.
    public class PdfException : Exception
    {
        public PdfException(string message) : base(message) { }
    }

    // --- object model: read by PdfDoc, written by PdfWriter ---

    public abstract class PObj { }

    public class PRef : PObj
    {
        public readonly int Num;
        // The generation is not kept: the writer numbers every object with 0.
        public PRef(int num, int gen) { Num = num; }
    }

    // A name without its slash, as written in the file (#xx escapes stay).
    public class PName : PObj
    {
        public readonly string N;
        public PName(string n) { N = n; }
    }

    // A token written back byte for byte: number, literal or hex string, true, false, null.
    public class PRaw : PObj
    {
        public readonly byte[] B;
        public PRaw(byte[] b) { B = b; }
    }

    public class PArr : PObj
    {
        public readonly List<PObj> L = new List<PObj>();
    }

    public class PDict : PObj
    {
        // Entries in file order.
        public readonly List<KeyValuePair<string, PObj>> L = new List<KeyValuePair<string, PObj>>();

        public PObj Get(string key)
        {
            foreach (var kv in L) if (kv.Key == key) return kv.Value;
            return null;
        }

        // Replaces the entry in place or appends it; null removes it.
        public void Set(string key, PObj v)
        {
            int i = L.FindIndex(kv => kv.Key == key);
            if (i >= 0) L.RemoveAt(i);
            if (v != null) L.Insert(i >= 0 ? i : L.Count, new KeyValuePair<string, PObj>(key, v));
        }
    }

    // Data is the stream as stored, still encoded, so it is copied unchanged.
    public class PStream : PDict
    {
        public byte[] Data;
    }

    // One output page: page Index of Doc, or Image when Doc is null.
    public class PageRef
    {
        public PdfDoc Doc;
        public int Index, Rotate;
        public ImagePage Image;
        public string Source;
    }

    // A photo as JPEG bytes, ready to embed.
    public class ImagePage
    {
        public int W, H, Comps;
        public string Name;
        public byte[] Jpeg;
    }
}
