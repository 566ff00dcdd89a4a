/*
 * Holds one input item, either a document or an image with its rotation and page-range text, and
 * turns page-range text into lists of zero-based page indexes, one list per comma-separated part.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace TorreTec {
  class Item {
    public string Path, Name; public PdfDoc Doc; public ImagePage Img;
    public int Rotate;
    /// <summary>
    /// An item without a document counts as one page.
    /// </summary>
    public int Count { get { return Doc == null ? 1 : Doc.Pages.Count; } }
    public string Range = "";
  }
  public static class Ranges {
    public static List<List<int>> Parse(string text, int count) {
      List<List<int>> groups = new List<List<int>>();
      // Full-width digits become ASCII digits, so "３" reads as "3".
      text = Regex.Replace(text ?? "", @"[０-９]", m => ((char)(m.Value[0] - 0xFF10 + '0')).ToString());
      text = Regex.Replace(text, @"[ー－〜～−]", "-").Replace('、', ',').Replace('，', ',');
      foreach (string part in text.Split(',')) {
        string t = part.Trim();
        if (t.Length == 0) continue;
        var m = Regex.Match(t, @"^(\d+)\s*(?:-\s*(\d*))?$");
        if (!m.Success) throw new PdfException("「" + t + "」が読み取れません（例: 1-3, 5）");
        int a = int.Parse(m.Groups[1].Value);
        // An open end such as "4-" runs to count, and a lone number makes a one-page group.
        int b = m.Groups[2].Success ? (m.Groups[2].Value == "" ? count : int.Parse(m.Groups[2].Value)) : a;
        if (a < 1 || b > count || a > b) throw new PdfException("「" + t + "」は 1〜" + count + " の範囲で入れてください");
        // With count 10, "2-4" gives indexes 1, 2 and 3.
        groups.Add(Enumerable.Range(a - 1, b - a + 1).ToList());
      }
      return groups;
    }
  }
}
