using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TorreTec;
using Xunit;

namespace Tests
{
    // The jobs, run through the window as the program joins it.
    public class FormTests
    {
        [Fact]
        public void CommandLineFilesLoadAndMergeWithBookmarks()
        {
            var dir = Make.Dir();
            var more = Path.Combine(dir, "more");
            Directory.CreateDirectory(more);
            File.WriteAllBytes(Path.Combine(dir, "a.pdf"), Make.Pdf(Make.Doc(2, 100)));
            File.WriteAllBytes(Path.Combine(dir, "b.pdf"), Make.Packed(Make.Doc(1, 200)));
            using (var bmp = new Bitmap(40, 20)) { bmp.Save(Path.Combine(dir, "c.jpg"), ImageFormat.Jpeg); bmp.Save(Path.Combine(dir, "d.png"), ImageFormat.Png); }
            File.WriteAllText(Path.Combine(dir, "bad.pdf"), "not a pdf");
            File.WriteAllBytes(Path.Combine(more, "e.pdf"), Make.Pdf(Make.Doc(1, 300)));
            File.WriteAllText(Path.Combine(more, "note.txt"), "skipped");
            var files = new[] { "a.pdf", "b.pdf", "c.jpg", "bad.pdf", "d.png", "more" }.Select(n => Path.Combine(dir, n)).ToArray();

            using (var f = Make.Open(files))
            {
                Assert.Equal(new[] { "a.pdf 2", "b.pdf 1", "c.jpg 1", "d.png 1", "e.pdf 1" }, Make.Rows(f));
                Assert.Equal("bad.pdf：PDFファイルではありません", Make.Status(f));
                Make.Click(f, "⬇");
                Assert.Matches("^保存しました（6ページ・\\d+KB）　フォルダを開く$", Make.Status(f));
            }
            var d = new PdfDoc(Path.Combine(dir, "a_結合.pdf"));
            // photos fill their pages at 96 dpi: 40 x 20 pixels give 30 x 15 points
            Assert.Equal(new double[] { 100, 101, 200, 30, 30, 300 }, Make.Widths(d));
            // one bookmark a file, titled with its name
            var titles = Regex.Matches(File.ReadAllText(Path.Combine(dir, "a_結合.pdf")), "/Title <FEFF00(..)>");
            Assert.Equal("6162636465", string.Concat(titles.Cast<Match>().Select(m => m.Groups[1].Value)));
        }

        [Fact]
        public void SortByNameComparesDigitRunsByValue()
        {
            var dir = Make.Dir();
            var files = new[] { "b 10.pdf", "B 2.pdf", "a.pdf" }.Select(n => Path.Combine(dir, n)).ToArray();
            foreach (var p in files) File.WriteAllBytes(p, Make.Pdf(Make.Doc(1, 100)));
            using (var f = Make.Open(files))
            {
                Make.Click(f, "名前順");
                Assert.Equal(new[] { "a.pdf 1", "B 2.pdf 1", "b 10.pdf 1" }, Make.Rows(f));
            }
        }
    }
}
