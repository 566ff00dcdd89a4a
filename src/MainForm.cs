/*
 * A desktop tool that gathers PDFs and images into an ordered list and saves them as one merged
 * PDF, as an interleaved duplex PDF, or as a folder of split PDFs. Files come in by drag-and-drop,
 * the open dialog or command-line arguments. Each passes through AddFiles, which wraps it in an
 * Item, and RefreshList then rebuilds the ListView rows from the items list. Rows and items share
 * indices, so every reorder or removal edits items first and then rebuilds the rows. On save,
 * DoSave expands each item into page references with PagesOf, groups them by the chosen mode and
 * hands each group to PdfWriter.Write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TorreTec
{
public class MainForm : Form
{
    /// <summary>
    /// Amber fills the header and the link background, Ink is the dark text and save-button colour,
    /// and Paper is the form background.
    /// </summary>
    static readonly Color Amber = Color.FromArgb(245, 158, 11);
    static readonly Color Ink = Color.FromArgb(18, 18, 18);
    static readonly Color Paper = Color.FromArgb(255, 251, 240);

    /// <summary>
    /// This is the Windows shell's logical string comparison, which compares runs of digits by
    /// numeric value, so "2" sorts before "10". NaturalCompare uses it.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int StrCmpLogicalW(string a, string b);

    /// <summary>
    /// Marks the process DPI-aware. Main calls it before any window exists and ignores any failure.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    /// <summary>
    /// This list is the source of truth for the file list. After RefreshList, row i of the ListView
    /// always shows items[i], so indices from list.SelectedIndices index this list directly.
    /// </summary>
    readonly List<Item> items = new List<Item>();
    readonly ListView list = new ListView();
    /// <summary>
    /// Holds the page range of the selected item. It is disabled whenever no row is selected.
    /// </summary>
    readonly TextBox range = new TextBox();
    readonly TextBox splitRange = new TextBox();
    readonly NumericUpDown every = new NumericUpDown();
    readonly RadioButton mMerge = new RadioButton();
    readonly RadioButton mDuplex = new RadioButton();
    readonly RadioButton mEach = new RadioButton();
    readonly RadioButton mEvery = new RadioButton();
    readonly RadioButton mRanges = new RadioButton();
    readonly CheckBox marks = new CheckBox();
    readonly Button save = new Button();
    readonly LinkLabel status = new LinkLabel();
    /// <summary>
    /// Path of the last output (the merged PDF or the first split file), which the status link
    /// reveals in Explorer. It stays null until a save succeeds.
    /// </summary>
    string lastOut;

    public MainForm(string[] files)
    {
        Text = "ネコPDF結合・分割";
        // Uses the executable's own icon. If extraction fails, the default icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // Layout numbers below are given at 96 DPI, and Dpi scaling adjusts them to the actual
        // screen.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Yu Gothic UI", 10);
        BackColor = Paper;
        ClientSize = new Size(640, 560);
        MinimumSize = new Size(560, 520);
        AllowDrop = true;
        // KeyPreview sends key presses to OnKey even when a child control has focus, so Ctrl+O and
        // Ctrl+S work anywhere in the form.
        KeyPreview = true;
        DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (s, e) => AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));
        KeyDown += OnKey;

        BuildHeader();
        BuildList();
        BuildOutput();

        // Command-line files are added on the Shown event, after the form and its status area are
        // on screen.
        if (files.Length > 0) Shown += (s, e) => AddFiles(files);
    }

    void BuildHeader()
    {
        var head = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Amber };
        head.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var f = new Font("Yu Gothic UI", 12, FontStyle.Bold)) TextRenderer.DrawText(e.Graphics, "＝・ω・＝  ネコPDF結合・分割", f, new Point(14, 10), Ink);
            // The right-hand caption's position is taken from the header width on each paint. The
            // Resize handler below forces a repaint so the caption follows the window edge.
            using (var f = new Font("Yu Gothic UI", 8.5f)) TextRenderer.DrawText(e.Graphics, "ファイルは外に送りません", f, new Point(head.Width - 250, 15), Ink);
        };
        head.Resize += (s, e) => head.Invalidate();

        var support = new LinkLabel { Text = "♥ 応援", AutoSize = false, Width = 70, Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleCenter, BackColor = Amber, LinkColor = Ink, ActiveLinkColor = Ink };
        support.LinkClicked += (s, e) => { try { Process.Start("https://vendor.example/donate/#support"); } catch { } };
        head.Controls.Add(support);
        Controls.Add(head);
    }

    void BuildList()
    {
        list.SetBounds(12, 54, 616, 230);
        list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        list.View = View.Details;
        list.FullRowSelect = true;
        list.HideSelection = false;
        list.AllowDrop = true;
        list.Columns.Add("", 30);
        list.Columns.Add("ファイル", 300);
        list.Columns.Add("ページ", 60);
        list.Columns.Add("使うページ", 120);
        list.Columns.Add("回転", 60);
        list.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        list.DragDrop += (s, e) => AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));
        // Syncs the range box to the newly selected row. Setting Text fires range.TextChanged,
        // which writes back to the item and calls RefreshList. The comparison skips that write
        // when the box already shows the item's range.
        list.SelectedIndexChanged += (s, e) => { var it = Sel(); range.Enabled = it != null; if (it == null || range.Text.Trim() != it.Range) range.Text = it == null ? "" : it.Range; };
        Controls.Add(list);

        var hint = new Label { Text = "ここに PDF や写真（JPG・PNG）をドラッグ\nいくつでも入れられます", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray, BackColor = Color.White, AutoSize = false };
        // The hint sits over the empty list area. RefreshList hides it once any item exists, and
        // clicking it opens the file picker.
        hint.SetBounds(14, 120, 612, 80);
        hint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        hint.Click += (s, e) => Pick();
        hint.Cursor = Cursors.Hand;
        // RefreshList looks this label up through Controls["hint"], so the name must stay as it
        // is.
        hint.Name = "hint";
        hint.AllowDrop = true;
        hint.DragEnter += (s, e) => OnDragEnter(e);
        hint.DragDrop += (s, e) => OnDragDrop(e);
        Controls.Add(hint);
        hint.BringToFront();

        // Buttons run left to right on row y = 292, each placed 6 pixels after the previous one's
        // auto-sized width.
        var x = 12;
        var y = 292;
        foreach (var bt in new[] {
            Btn("＋ 追加", Pick, "ファイルを選んで追加（Ctrl+O）"),
            Btn("↑", () => MoveItem(-1), "選んだファイルを上へ"),
            Btn("↓", () => MoveItem(1), "選んだファイルを下へ"),
            Btn("↻ 回転", Rotate, "選んだファイルのページを右に90度"),
            Btn("名前順", SortByName, "ファイル名の順に並べる（1, 2, 10 の数字順）"),
            Btn("× 外す", Remove, "選んだファイルをリストから外す（Delete）")
        })
        {
            bt.Location = new Point(x, y);
            x += bt.Width + 6;
            Controls.Add(bt);
        }

        var l1 = new Label { Text = "選んだファイルの使うページ:", AutoSize = true, Location = new Point(12, 334), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        Controls.Add(l1);
        range.SetBounds(200, 331, 180, 26);
        range.Enabled = false;
        range.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        var tip = new ToolTip();
        tip.SetToolTip(range, "空なら全部。例: 1-3, 5, 8-（8ページ目から最後まで）");
        // Every keystroke writes the trimmed text to the selected item and rebuilds the list; the
        // box keeps what was typed, since re-selecting the row writes only a different range back.
        // Ranges are parsed only at save time.
        range.TextChanged += (s, e) => { var it = Sel(); if (it != null) { it.Range = range.Text.Trim(); RefreshList(); } };
        Controls.Add(range);
        var l2 = new Label { Text = "空＝全部　例: 1-3, 5, 8-", AutoSize = true, ForeColor = Color.Gray, Location = new Point(388, 334), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        Controls.Add(l2);
        // Bottom anchoring is applied after creation, by finding the buttons at row y.
        foreach (Control c in Controls) if (c is Button && c.Top == y) c.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
    }

    void BuildOutput()
    {
        var g = new GroupBox { Text = "保存のしかた", Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
        g.SetBounds(12, 366, 616, 132);

        mMerge.Text = "1つのPDFに結合";
        mMerge.Checked = true;
        mMerge.SetBounds(12, 22, 180, 24);
        mDuplex.Text = "両面スキャンを交互に（2つ目は逆から）";
        mDuplex.SetBounds(200, 22, 300, 24);
        mEach.Text = "1ページずつ分ける";
        mEach.SetBounds(12, 50, 180, 24);
        mEvery.Text = "";
        mEvery.SetBounds(200, 50, 20, 24);
        every.SetBounds(222, 49, 50, 24);
        // Sets the chunk size for the "every N pages" split. Its range is 1 to 9999, so n in
        // DoSave is never zero.
        every.Minimum = 1; every.Maximum = 9999; every.Value = 2;
        var lb = new Label { Text = "ページごとに分ける", AutoSize = true, Location = new Point(276, 53) };
        mRanges.Text = "範囲で分ける";
        mRanges.SetBounds(12, 78, 120, 24);
        splitRange.SetBounds(134, 77, 150, 26);
        var lc = new Label { Text = "例: 1-3, 4-6, 8", AutoSize = true, ForeColor = Color.Gray, Location = new Point(290, 81) };
        // Entering the number box or the split-range box checks its radio button, so typing a
        // value also picks that mode.
        every.Enter += (s, e) => mEvery.Checked = true;
        splitRange.Enter += (s, e) => mRanges.Checked = true;

        marks.Text = "ファイルごとの「しおり（目次）」を付ける";
        marks.Checked = true;
        marks.SetBounds(12, 104, 300, 24);

        foreach (var rb in new[] { mMerge, mDuplex, mEach, mEvery, mRanges })
            rb.CheckedChanged += (s, e) => { marks.Enabled = mMerge.Checked; UpdateSave(); };
        // Sharing this group box makes the five radio buttons mutually exclusive.
        g.Controls.AddRange(new Control[] { mMerge, mDuplex, mEach, mEvery, every, lb, mRanges, splitRange, lc, marks });
        Controls.Add(g);

        save.SetBounds(12, 508, 250, 40);
        save.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        save.BackColor = Ink;
        save.ForeColor = Color.White;
        save.FlatStyle = FlatStyle.Flat;
        save.Font = new Font("Yu Gothic UI", 11, FontStyle.Bold);
        save.Click += (s, e) => DoSave();
        Controls.Add(save);

        status.SetBounds(272, 508, 356, 40);
        status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        status.TextAlign = ContentAlignment.MiddleLeft;
        // Explorer's /select switch opens the containing folder with the output highlighted. The
        // click does nothing before the first successful save.
        status.LinkClicked += (s, e) => { if (lastOut != null) Process.Start("explorer.exe", "/select,\"" + lastOut + "\""); };
        Controls.Add(status);
        // This first call leaves Save disabled with the merge caption, since items starts empty
        // and mMerge is checked.
        UpdateSave();
    }

    /// <summary>
    /// Builds a flat, auto-sized button that runs fn on click and shows tipText as a tooltip. The
    /// caller positions it.
    /// </summary>
    Button Btn(string text, Action fn, string tipText)
    {
        var b = new Button { Text = text, AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        b.FlatAppearance.BorderColor = Color.FromArgb(200, 190, 170);
        b.Click += (s, e) => fn();
        new ToolTip().SetToolTip(b, tipText);
        return b;
    }

    /// <summary>
    /// Returns the item for the first selected row, or null when nothing is selected. The lookup
    /// relies on rows and items sharing indices.
    /// </summary>
    Item Sel()
    {
        return list.SelectedIndices.Count == 0 ? null : items[list.SelectedIndices[0]];
    }

    void OnKey(object s, KeyEventArgs e)
    {
        // Delete only removes a file while the list has focus, so Delete inside the text boxes
        // still edits text.
        if (e.Control && e.KeyCode == Keys.O) { Pick(); e.Handled = true; }
        else if (e.KeyCode == Keys.Delete && list.Focused) { Remove(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.S) { DoSave(); e.Handled = true; }
    }

    /// <summary>
    /// The dialog's second filter allows any file. AddFiles sends every non-PDF to LoadImage, and
    /// files that fail to decode are reported as unreadable.
    /// </summary>
    void Pick()
    {
        using (var d = new OpenFileDialog { Multiselect = true, Filter = "PDF・画像|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|すべて|*.*" })
            if (d.ShowDialog(this) == DialogResult.OK) AddFiles(d.FileNames);
    }

    void AddFiles(IEnumerable<string> paths, List<string> bad = null)
    {
        // A dropped folder's files are added by a nested call, which adds its failures to the
        // caller's list; only the outermost call shows them.
        var top = bad == null;
        if (top) bad = new List<string>();
        Cursor = Cursors.WaitCursor;
        foreach (var pth in paths)
        {
            if (Directory.Exists(pth))
            {
                // Takes only the folder's top-level files ending in .pdf, .jpg, .jpeg or .png,
                // ordered by name. Subfolders are not entered, and other image types are skipped
                // here even though a direct drop accepts them.
                AddFiles(Directory.GetFiles(pth).Where(f => Regex.IsMatch(f, @"\.(pdf|jpe?g|png)$", RegexOptions.IgnoreCase)).OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase), bad);
                continue;
            }
            try
            {
                var it = new Item { Path = pth, Name = Path.GetFileNameWithoutExtension(pth) };
                // The extension decides the loader: ".pdf" in any letter case goes to PdfDoc, and
                // everything else is decoded as an image.
                if (pth.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) it.Doc = new PdfDoc(pth);
                else it.Img = LoadImage(pth);
                items.Add(it);
            }
            catch (Exception x) { bad.Add(Path.GetFileName(pth) + "：" + (x is PdfException ? x.Message : "読み込めませんでした")); }
        }
        Cursor = Cursors.Default;
        RefreshList();
        // An empty message clears an earlier error after a load with no failures.
        if (top) Say(bad.Count > 0 ? string.Join("\n", bad) : "", bad.Count > 0);
    }

    /// <summary>
    /// Decodes an image file into a page whose pixels are always held as JPEG bytes. Comps records
    /// 1 for grayscale or 3 for colour.
    /// </summary>
    static ImagePage LoadImage(string path)
    {
        // The file is read fully into memory, so the same bytes can be embedded for a passthrough
        // JPEG and the file is not held open after loading.
        var bytes = File.ReadAllBytes(path);
        using (var ms0 = new MemoryStream(bytes))
        using (var src = Image.FromStream(ms0))
        {
            var p = new ImagePage { W = src.Width, H = src.Height, Comps = 3, Name = Path.GetFileNameWithoutExtension(path) };
            // Only a JPEG with neither the CMYK nor the YCCK colour flag set has its bytes
            // embedded unchanged. Every other image is redrawn as RGB and re-encoded.
            bool jpg = src.RawFormat.Equals(ImageFormat.Jpeg) && (src.Flags & (int)(ImageFlags.ColorSpaceCmyk | ImageFlags.ColorSpaceYcck)) == 0; // CMYK/YCCK はそのまま使えない
            if (jpg)
            {
                p.Jpeg = bytes;
                // A JPEG at 8 bits per pixel is treated as single-channel grayscale, and anything
                // else as three components.
                p.Comps = Image.GetPixelFormatSize(src.PixelFormat) == 8 ? 1 : 3;
                return p;
            }
            using (var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb))
            {
                using (var gr = Graphics.FromImage(bmp))
                {
                    // The white fill makes transparent areas of a PNG or GIF come out white in the
                    // 24-bit JPEG.
                    gr.Clear(Color.White);
                    gr.DrawImage(src, 0, 0, src.Width, src.Height);
                }
                var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var q = new EncoderParameters(1);
                // The re-encode uses JPEG quality 92.
                q.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                using (var ms = new MemoryStream())
                { bmp.Save(ms, enc, q); p.Jpeg = ms.ToArray(); }
            }
            return p;
        }
    }

    /// <summary>
    /// Rebuilds every row from items and keeps the previously selected index if it is still in
    /// range.
    /// </summary>
    void RefreshList()
    {
        int sel = list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1;
        list.BeginUpdate();
        list.Items.Clear();
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // The first column is a letter that cycles A to Z, so the 27th item shows A again.
            var li = new ListViewItem(((char)('A' + (i % 26))).ToString());
            li.SubItems.Add(Path.GetFileName(it.Path));
            li.SubItems.Add(it.Count.ToString());
            li.SubItems.Add(it.Range == "" ? "全部" : it.Range);
            li.SubItems.Add(it.Rotate == 0 ? "" : it.Rotate + "°");
            list.Items.Add(li);
        }
        // If row 4 was selected and only 3 items remain, the selection is simply dropped.
        if (sel >= 0 && sel < items.Count) list.Items[sel].Selected = true;
        list.EndUpdate();
        Controls["hint"].Visible = items.Count == 0;
        UpdateSave();
    }

    void UpdateSave()
    {
        save.Enabled = items.Count > 0;
        // Merge and duplex produce one file and the other modes several, which is why there are
        // two captions.
        save.Text = (mMerge.Checked || mDuplex.Checked) ? "⬇ 結合して保存（Ctrl+S）" : "⬇ 分けて保存（Ctrl+S）";
    }

    /// <summary>
    /// An empty LinkArea turns off any link part Done had set, so plain messages are not clickable.
    /// </summary>
    void Say(string text, bool err) { status.Text = text; status.LinkArea = new LinkArea(0, 0); status.ForeColor = err ? Color.FromArgb(180, 35, 24) : Ink; }

    /// <summary>
    /// Swaps the selected item with its neighbour d steps away (−1 up, +1 down). Nothing happens
    /// with no selection or at the top or bottom edge.
    /// </summary>
    void MoveItem(int d)
    {
        int i = list.SelectedIndices.Count == 0 ? -1 : list.SelectedIndices[0];
        int j = i + d;
        if (i < 0 || j < 0 || j >= items.Count) return;
        var t = items[i]; items[i] = items[j]; items[j] = t;
        // The old row is deselected first so that RefreshList finds no selection to restore, and
        // row j is then selected by hand.
        list.Items[i].Selected = false; RefreshList(); list.Items[j].Selected = true;
    }

    void Rotate()
    {
        var it = Sel();
        if (it == null) return;
        // Cycles through 0, 90, 180 and 270, then back to 0.
        it.Rotate = (it.Rotate + 90) % 360;
        RefreshList();
    }

    void Remove()
    {
        int i = list.SelectedIndices.Count == 0 ? -1 : list.SelectedIndices[0];
        if (i < 0) return;
        items.RemoveAt(i);
        RefreshList();
        // Selects the row that took the removed item's place, or the new last row when the last
        // item was removed.
        if (items.Count > 0) list.Items[Math.Min(i, items.Count - 1)].Selected = true;
    }

    void SortByName()
    {
        // Only file names are compared, so folder paths do not affect the order.
        items.Sort((a, b) => NaturalCompare(Path.GetFileName(a.Path), Path.GetFileName(b.Path)));
        RefreshList();
    }

    static int NaturalCompare(string a, string b)
    {
        return StrCmpLogicalW(a, b);
    }

    List<PageRef> AllPages()
    {
        var r = new List<PageRef>();
        foreach (var it in items) r.AddRange(PagesOf(it));
        return r;
    }

    /// <summary>
    /// An empty Range yields pages 0 to Count−1. Otherwise the groups from Ranges.Parse are
    /// flattened in order into zero-based indices. Each reference carries the item's rotation,
    /// document or image, and name.
    /// </summary>
    static List<PageRef> PagesOf(Item it)
    {
        var idx = it.Range == "" ? Enumerable.Range(0, it.Count).ToList() : Ranges.Parse(it.Range, it.Count).SelectMany(x => x).ToList();
        return idx.Select(i => new PageRef { Doc = it.Doc, Index = i, Rotate = it.Rotate, Image = it.Img, Source = it.Name }).ToList();
    }

    void DoSave()
    {
        if (items.Count == 0) return;
        try
        {
            Cursor = Cursors.WaitCursor;
            // Output always goes next to the first item's file and is named after it.
            string dir = Path.GetDirectoryName(items[0].Path);
            string baseName = items[0].Name;

            if (mMerge.Checked || mDuplex.Checked)
            {
                List<PageRef> pages;
                if (mDuplex.Checked)
                {
                    // Duplex needs exactly two files and reverses the second file's pages before
                    // interleaving. With fronts F1–F3 and backs B1–B3 the result is F1 B3 F2 B2 F3
                    // B1. If the counts differ, the longer list's extra pages come last.
                    if (items.Count != 2) throw new PdfException("交互に並べるには、ファイルをちょうど2つ入れてください（1つ目＝表面、2つ目＝裏面）");
                    var front = PagesOf(items[0]);
                    var back = PagesOf(items[1]);
                    back.Reverse();
                    pages = new List<PageRef>();
                    for (int i = 0; i < Math.Max(front.Count, back.Count); i++)
                    {
                        if (i < front.Count) pages.Add(front[i]);
                        if (i < back.Count) pages.Add(back[i]);
                    }
                }
                else
                {
                    pages = AllPages();
                }
                // Several files get the merge suffix and a single file the extraction suffix.
                // Unique adds " (2)", " (3)" and so on if the name is already taken.
                string path = Unique(Path.Combine(dir, baseName + (items.Count > 1 ? "_結合" : "_抜き出し") + ".pdf"));
                // The bookmark flag is true only in merge mode with the box ticked.
                File.WriteAllBytes(path, PdfWriter.Write(pages, marks.Checked && mMerge.Checked));
                Done(path, "保存しました（" + pages.Count + "ページ・" + Kb(new FileInfo(path).Length) + "）");
            }
            else
            {
                var all = AllPages();
                var chunks = new List<List<PageRef>>();
                var names = new List<string>();
                if (mEach.Checked || mEvery.Checked)
                {
                    // For example, 7 pages with n = 3 give chunks of indices 0–2, 3–5 and 6,
                    // labelled p1-3, p4-6 and p7.
                    int n = mEach.Checked ? 1 : (int)every.Value;
                    for (int i = 0; i < all.Count; i += n)
                    {
                        chunks.Add(all.Skip(i).Take(n).ToList());
                        names.Add(Label(i, Math.Min(i + n, all.Count) - 1));
                    }
                }
                else
                {
                    // Each group parsed from the split-range text becomes one output file, in the
                    // order given. Its label uses the group's first and last index.
                    foreach (var ix in Ranges.Parse(splitRange.Text, all.Count))
                    {
                        chunks.Add(ix.Select(i => all[i]).ToList());
                        names.Add(Label(ix[0], ix[ix.Count - 1]));
                    }
                }
                // No chunks arise when there are no pages at all or when the range text yields no
                // groups.
                if (chunks.Count == 0) throw new PdfException("範囲を「1-3, 5」のように入れてください");
                string folder = Unique(Path.Combine(dir, baseName + "_分割"));
                Directory.CreateDirectory(folder);
                // The zero-padding is as wide as the chunk count. For example, 12 chunks give the
                // format "00", so files are numbered 01 to 12 and sort in order.
                string no = new string('0', chunks.Count.ToString().Length);
                string first = null;
                for (int i = 0; i < chunks.Count; i++)
                {
                    string path = Path.Combine(folder, baseName + "_" + (i + 1).ToString(no) + "_" + names[i] + ".pdf");
                    File.WriteAllBytes(path, PdfWriter.Write(chunks[i], false));
                    if (first == null) first = path;
                }
                Done(first, chunks.Count + "個のPDFに分けて保存しました");
            }
        }
        catch (Exception x) { Say("保存できませんでした：" + x.Message, true); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Builds a one-based label from zero-based indices: (0,0) gives "p1" and (3,5) gives "p4-6".
    /// </summary>
    static string Label(int a, int b)
    {
        return a == b ? "p" + (a + 1) : "p" + (a + 1) + "-" + (b + 1);
    }

    static string Kb(long n)
    {
        // Under 1 MiB the size shows in whole kilobytes with a floor of 1, so 500 bytes gives
        // "1KB" and 300000 gives "292KB". At 1 MiB or more it shows megabytes with one decimal, so
        // 1572864 gives "1.5MB".
        return n < 1048576 ? Math.Max(1, n / 1024) + "KB" : (n / 1048576.0).ToString("0.0") + "MB";
    }

    /// <summary>
    /// Returns the path unchanged if no file or folder uses it, otherwise the first free "name
    /// (i)ext" from i = 2 upward. Both kinds are checked because this also names the split folder.
    /// </summary>
    static string Unique(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path);
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            string p = Path.Combine(dir, name + " (" + i + ")" + ext);
            if (!File.Exists(p) && !Directory.Exists(p)) return p;
        }
    }

    void Done(string path, string text)
    {
        // Records the output for the status link, then shows text followed by the link caption.
        lastOut = path;
        status.Text = text + "　フォルダを開く";
        status.ForeColor = Ink;
        // Only the seven characters after the full-width space are a link. This offset depends on
        // the exact suffix string above.
        status.LinkArea = new LinkArea(text.Length + 1, 7);
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Any failure here is ignored and start-up continues.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Arguments are treated as file paths to load once the form appears.
        Application.Run(new MainForm(args));
    }
}
}
