/*
 * Drives the main window through its jobs. Each test builds small PDFs and images in a fresh temp
 * folder, opens MainForm on them through Make, clicks buttons and edits the list and text boxes,
 * then reads the saved files back with PdfDoc. Make.Doc gives each page its own MediaBox width, so
 * the widths of a saved file show which pages it holds and in what order. The status label and the
 * list rows are checked as they are shown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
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
            // The inputs mix a classic and a packed PDF, a JPEG and a PNG photo, and a text file
            // named .pdf. They also include a folder holding a PDF, a text file and a PNG that is
            // not an image.
            File.WriteAllText(Path.Combine(dir, "bad.pdf"), "not a pdf");
            File.WriteAllBytes(Path.Combine(more, "e.pdf"), Make.Pdf(Make.Doc(1, 300)));
            File.WriteAllText(Path.Combine(more, "note.txt"), "skipped");
            File.WriteAllText(Path.Combine(more, "f.png"), "not a photo");
            var files = new[] { "a.pdf", "b.pdf", "c.jpg", "bad.pdf", "d.png", "more" }.Select(n => Path.Combine(dir, n)).ToArray();

            using (var f = Make.Open(files))
            {
                // Rows follow the argument order, and the folder, passed last, adds e.pdf last.
                // note.txt is not listed. bad.pdf and f.png are left out and reported in the
                // status instead.
                Assert.Equal(new[] { "a.pdf 2", "b.pdf 1", "c.jpg 1", "d.png 1", "e.pdf 1" }, Make.Rows(f));
                // One line per failed file: its name, a full-width colon and its message. The
                // first message is the one PdfDoc throws for a file without a header.
                Assert.Equal("bad.pdf：PDFファイルではありません\nf.png：読み込めませんでした", Make.Status(f));
                Make.Click(f, "⬇");
                // 2+1+1+1+1 pages make 6. The size varies, so only digits are matched before KB.
                Assert.Matches("^保存しました（6ページ・\\d+KB）　フォルダを開く$", Make.Status(f));
                var link = f.Controls.OfType<LinkLabel>().Single().LinkArea;
                // The link part of the status label must cover exactly the folder text at its end.
                Assert.Equal("フォルダを開く", Make.Status(f).Substring(link.Start, link.Length));
            }
            // files dropped on the empty list's hint are added
            using (var f = Make.Open())
            {
                var hint = f.Controls["hint"];
                Assert.True(hint.AllowDrop);
                var e = new DragEventArgs(new DataObject(DataFormats.FileDrop, files.Take(2).ToArray()), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
                // A drop is simulated by calling the protected OnDragDrop through reflection, with
                // the first two files as FileDrop data.
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hint, new object[] { e });
                Assert.Equal(new[] { "a.pdf 2", "b.pdf 1" }, Make.Rows(f));
            }
            // Only the first window saved. Its output is named after the first file, a.
            var d = new PdfDoc(Path.Combine(dir, "a_結合.pdf"));
            // photos fill their pages at 96 dpi: 40 x 20 pixels give 30 x 15 points
            Assert.Equal(new double[] { 100, 101, 200, 30, 30, 300 }, Make.Widths(d));
            // one bookmark a file, titled with its name
            var titles = Regex.Matches(File.ReadAllText(Path.Combine(dir, "a_結合.pdf")), "/Title <FEFF00(..)>");
            // Each title is UTF-16BE, and the group captures the low byte of its first character.
            // 61 to 65 are the codes of a to e, so there are five titles, in file order, for six
            // pages.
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
                // Case is ignored and digit runs compare as numbers, so B 2 comes before b 10
                // although '1' sorts before '2'.
                Assert.Equal(new[] { "a.pdf 1", "B 2.pdf 1", "b 10.pdf 1" }, Make.Rows(f));
            }
        }

        // Files of one page each, told apart by width: a 100, b 200, ...
        static string[] OnePageFiles(string dir, params string[] names)
        {
            var files = names.Select(n => Path.Combine(dir, n + ".pdf")).ToArray();
            // The i-th file's single page is 100 * (i + 1) wide.
            for (int i = 0; i < files.Length; i++) File.WriteAllBytes(files[i], Make.Pdf(Make.Doc(1, 100 * (i + 1))));
            return files;
        }

        static double[] Saved(string path) { return Make.Widths(new PdfDoc(path)); }

        [Fact]
        public void ReorderAndRemoveReachTheOutput()
        {
            var dir = Make.Dir();
            using (var f = Make.Open(OnePageFiles(dir, "a", "b", "c", "d")))
            {
                // c moves up twice to the top and down once, ending second. The selection follows
                // the moved row.
                Make.Select(f, 2);
                Make.Click(f, "↑");
                Make.Click(f, "↑");
                Make.Click(f, "↓");
                Assert.Equal(new[] { "a.pdf 1", "c.pdf 1", "b.pdf 1", "d.pdf 1" }, Make.Rows(f));
                Make.Click(f, "×");
                Make.List(f).Focus();
                Make.Key(f, Keys.Delete);
                // × removes c, then Delete on the focused list removes b, so the selection moved
                // to the row that took c's place.
                Assert.Equal(new[] { "a.pdf 1", "d.pdf 1" }, Make.Rows(f));
                Make.Click(f, "⬇");
            }
            // Widths 100 and 400 show that only a and d were saved, in that order.
            Assert.Equal(new double[] { 100, 400 }, Saved(Path.Combine(dir, "a_結合.pdf")));
        }

        [Fact]
        public void RotateAddsToEachPagesOwnTurn()
        {
            var dir = Make.Dir();
            var pdf = Path.Combine(dir, "r.pdf");
            // A one-page PDF whose page has its own /Rotate 270.
            File.WriteAllBytes(pdf, Make.Pdf(new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 100 100] /Rotate 270 >>" }));
            var png = Path.Combine(dir, "p.png");
            using (var bmp = new Bitmap(4, 4)) bmp.Save(png, ImageFormat.Png);
            using (var f = Make.Open(pdf, png))
            {
                Make.Select(f, 0);
                Make.Click(f, "↻");
                Make.Select(f, 1);
                Make.Click(f, "↻");
                // Column 4 shows the row's turn: 90 for the photo after one click.
                Assert.Equal("90°", Make.List(f).Items[1].SubItems[4].Text);
                Make.Click(f, "⬇");
                Make.Select(f, 0);
                Make.Click(f, "↻");
                Make.Click(f, "⬇");
            }
            var once = new PdfDoc(Path.Combine(dir, "r_結合.pdf"));
            // The row's 90 plus the page's 270 gives 360, which wraps to 0, and a zero turn is
            // left out of the page dictionary.
            Assert.Null(once.Pages[0].Get("Rotate"));
            Assert.Equal("90", Encoding.ASCII.GetString(((PRaw)once.Pages[1].Get("Rotate")).B));
            // Saving again under a name already taken appends " (2)" instead of overwriting.
            var twice = new PdfDoc(Path.Combine(dir, "r_結合 (2).pdf"));
            // The PDF row was turned twice, 180 in all. Added to the page's 270 this gives 450,
            // which wraps to 90.
            Assert.Equal("90", Encoding.ASCII.GetString(((PRaw)twice.Pages[0].Get("Rotate")).B));
        }

        [Fact]
        public void PagesToUseAreTakenFromTheRangeBox()
        {
            var dir = Make.Dir();
            var x = Path.Combine(dir, "x.pdf");
            File.WriteAllBytes(x, Make.Pdf(Make.Doc(3, 100)));
            using (var f = Make.Open(x))
            {
                Make.Select(f, 0);
                // Typed character by character. The order in the box is kept: page 3, then 1 to 2.
                Make.Type(Make.Range(f), "3, 1-2");
                Assert.Equal("3, 1-2", Make.Range(f).Text);
                Make.Click(f, "⬇");
                Assert.Equal(new double[] { 102, 100, 101 }, Saved(Path.Combine(dir, "x_抜き出し.pdf")));
                // Full-width digits and dash are read like ASCII ones.
                Make.Range(f).Text = "１－２";
                Make.Click(f, "⬇");
                Assert.Equal(new double[] { 100, 101 }, Saved(Path.Combine(dir, "x_抜き出し (2).pdf")));
                // An open end runs to the last page: 2- gives pages 2 and 3.
                Make.Range(f).Text = "2-";
                Make.Click(f, "⬇");
                Assert.Equal(new double[] { 101, 102 }, Saved(Path.Combine(dir, "x_抜き出し (3).pdf")));
                Make.Range(f).Text = "0-9";
                Make.Click(f, "⬇");
                // Out-of-range input fails with the file's page count in the message.
                Assert.Equal("保存できませんでした：「0-9」は 1〜3 の範囲で入れてください", Make.Status(f));
            }
            // x.pdf plus three outputs: the failed save wrote nothing.
            Assert.Equal(4, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void DuplexInterleavesFrontsWithReversedBacks()
        {
            var dir = Make.Dir();
            var front = Path.Combine(dir, "f.pdf");
            var back = Path.Combine(dir, "b.pdf");
            File.WriteAllBytes(front, Make.Pdf(Make.Doc(3, 100)));
            File.WriteAllBytes(back, Make.Pdf(Make.Doc(3, 200)));
            using (var f = Make.Open(front, back))
            {
                Make.Mode(f, "両面スキャンを交互に（2つ目は逆から）");
                Make.Click(f, "⬇");
                Make.Select(f, 1);
                Make.Click(f, "×");
                Make.Click(f, "⬇");
                // With one file left, this mode refuses to save, and the earlier output is
                // untouched.
                Assert.Equal("保存できませんでした：交互に並べるには、ファイルをちょうど2つ入れてください（1つ目＝表面、2つ目＝裏面）", Make.Status(f));
            }
            // The fronts 100, 101, 102 alternate with the backs taken last to first: 202, 201,
            // 200.
            Assert.Equal(new double[] { 100, 202, 101, 201, 102, 200 }, Saved(Path.Combine(dir, "f_結合.pdf")));
        }

        [Fact]
        public void SplitWritesNumberedFilesIntoAFolder()
        {
            var dir = Make.Dir();
            var x = Path.Combine(dir, "x.pdf");
            File.WriteAllBytes(x, Make.Pdf(Make.Doc(5, 100)));
            // Lists a folder's files as name and page count, sorted, so the results can be
            // compared.
            Func<string, string[]> files = d => Directory.GetFiles(Path.Combine(dir, d)).Select(p => Path.GetFileName(p) + " " + new PdfDoc(p).Pages.Count).OrderBy(n => n).ToArray();
            using (var f = Make.Open(x))
            {
                Make.Mode(f, "1ページずつ分ける");
                Make.Click(f, "⬇");
                Assert.Equal("5個のPDFに分けて保存しました　フォルダを開く", Make.Status(f));
                // Names carry a running number and the pages taken, e.g. the third piece is
                // x_3_p3.
                Assert.Equal(new[] { "x_1_p1.pdf 1", "x_2_p2.pdf 1", "x_3_p3.pdf 1", "x_4_p4.pdf 1", "x_5_p5.pdf 1" }, files("x_分割"));
                Make.Mode(f, "");
                Make.Click(f, "⬇");
                // The mode whose button has no text gives two-page pieces here: 5 pages make 2, 2
                // and 1. Each save gets a new folder with a number.
                Assert.Equal(new[] { "x_1_p1-2.pdf 2", "x_2_p3-4.pdf 2", "x_3_p5.pdf 1" }, files("x_分割 (2)"));
                Make.Mode(f, "範囲で分ける");
                Make.Click(f, "⬇");
                // Splitting by ranges with an empty range box fails with a usage message.
                Assert.Equal("保存できませんでした：範囲を「1-3, 5」のように入れてください", Make.Status(f));
                // This mode's range box sits inside the group box, apart from the extract box that
                // Make.Range finds on the form.
                f.Controls.OfType<GroupBox>().Single().Controls.OfType<TextBox>().Single().Text = "4-5, 1";
                Make.Click(f, "⬇");
                // Pieces follow the order of the ranges, not of the pages.
                Assert.Equal(new[] { "x_1_p4-5.pdf 2", "x_2_p1.pdf 1" }, files("x_分割 (3)"));
            }
        }
    }
}
