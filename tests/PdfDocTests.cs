/*
 * Checks PdfDoc on files built by Make: xref streams, object streams and appended updates,
 * inheritance of page attributes, how PdfWriter carries turns and links, and the messages for
 * input it refuses. Read writes the bytes to a fresh temp file because PdfDoc reads from a path.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using TorreTec;
using Xunit;

namespace Tests
{
    // The reader's rules that the jobs rest on.
    public class PdfDocTests
    {
        static PdfDoc Read(byte[] pdf)
        {
            var path = Path.Combine(Make.Dir(), "x.pdf");
            File.WriteAllBytes(path, pdf);
            return new PdfDoc(path);
        }

        [Fact]
        public void ReadsXrefStreamsObjectStreamsAndUpdates()
        {
            var d = Read(Make.Packed(Make.Doc(3, 100)));
            Assert.Equal(new double[] { 100, 101, 102 }, Make.Widths(d));
            // Object 4 is the second page. Resolve must return the very instance held in PageOrig.
            Assert.Same(d.Resolve(new PRef(4, 0)), d.PageOrig[1]);
            // Object 0 is free, type 0, so it resolves to null.
            Assert.Null(d.Resolve(new PRef(0, 0)));

            // The newest section wins over the one its /Prev names.
            var u = Read(Make.Update(Make.Pdf(Make.Doc(2, 100)), 4, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 150 100] >>"));
            // The update gives object 4, the second page, width 150 over the old 101.
            Assert.Equal(new double[] { 100, 150 }, Make.Widths(u));
        }

        [Fact]
        public void PagesCarryWhatTheyInherit()
        {
            var d = Read(Make.Pdf(new[] { "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 /Rotate 90 /MediaBox [0 0 50 60] /Resources << >> >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 70 80] >>" }));
            // The page's own MediaBox wins over the parent's 50.
            Assert.Equal(new double[] { 70 }, Make.Widths(d));
            Assert.Equal("90", Encoding.ASCII.GetString(((PRaw)d.Pages[0].Get("Rotate")).B));
            Assert.NotNull(d.Pages[0].Get("Resources"));
            // The inherited turn is only in the merged copy. The original dictionary is left as
            // parsed.
            Assert.Null(d.PageOrig[0].Get("Rotate"));

            // so a page copied out of its tree keeps its turn
            var o = Read(PdfWriter.Write(new List<PageRef> { new PageRef { Doc = d, Index = 0 } }, false));
            Assert.Equal("90", Encoding.ASCII.GetString(((PRaw)o.Pages[0].Get("Rotate")).B));
        }

        [Fact]
        public void LinkToPageLeftOutBecomesNull()
        {
            var objs = new List<string>(Make.Doc(2, 100));
            // The first page carries a link to object 4, the second page.
            objs[2] = "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 100 100] /Annots [<< /Subtype /Link /Dest [4 0 R /Fit] >>] >>";
            var d = Read(Make.Pdf(objs.ToArray()));
            var one = Read(PdfWriter.Write(new List<PageRef> { new PageRef { Doc = d, Index = 0 } }, false));
            // With only the first page written, the link's target is gone and becomes the null
            // token.
            Assert.Equal("null", Encoding.ASCII.GetString(((PRaw)Dest(one)).B));
            var both = Read(PdfWriter.Write(new List<PageRef> { new PageRef { Doc = d, Index = 0 }, new PageRef { Doc = d, Index = 1 } }, false));
            // With both pages written, the link resolves to the second page's dictionary in the
            // new file.
            Assert.Same(both.PageOrig[1], both.Resolve(Dest(both)));
        }

        static PObj Dest(PdfDoc d)
        {
            var annot = (PDict)d.Resolve(((PArr)d.Resolve(d.Pages[0].Get("Annots"))).L[0]);
            return ((PArr)d.Resolve(annot.Get("Dest"))).L[0];
        }

        [Fact]
        public void RefusesWhatItCannotUse()
        {
            Assert.Equal("PDFファイルではありません", Assert.Throws<PdfException>(() => Read(Encoding.ASCII.GetBytes("hello"))).Message);
            // A header without startxref fails as unreadable.
            Assert.Equal("PDFの中身が読み取れません", Assert.Throws<PdfException>(() => Read(Encoding.ASCII.GetBytes("%PDF-1.4\nbroken"))).Message);
            // An /Encrypt entry in the trailer is enough to be refused.
            var enc = Make.Pdf(Make.Doc(1, 100), " /Encrypt << /Filter /Standard >>");
            Assert.Equal("パスワード付きのPDFは使えません", Assert.Throws<PdfException>(() => Read(enc)).Message);
        }
    }
}
