/*
 * Writes small generated PNG pages through CmrPrint.SavePdf and checks the PDF's structure as
 * ASCII text. It also checks that a page in an unsupported PNG format is rejected before any file
 * appears.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ProgramCmr;
using Xunit;

public class PdfTests
{
    static PrintPage Page(PixelFormat format)
    {
        // A 40 by 60 bitmap filled with one colour, stored as PNG in the given pixel format.
        using (var bitmap = new Bitmap(40, 60, format))
        using (var stream = new MemoryStream())
        {
            using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.LightSteelBlue);
            bitmap.Save(stream, ImageFormat.Png);
            return new PrintPage(stream.ToArray(), bitmap.Width, bitmap.Height);
        }
    }

    [Fact]
    public void SavePdfWritesEveryPageWithMatchingCrossReferences()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
        var page = Page(PixelFormat.Format24bppRgb);

        CmrPrint.SavePdf(path, new[] { page, page, page });

        var text = Encoding.ASCII.GetString(File.ReadAllBytes(path));
        File.Delete(path);
        Assert.StartsWith("%PDF-1.4\n", text);
        // The three pages take object numbers 3, 6 and 9, three objects each after the first two.
        // That gives 2 + 3 × 3 = 11 objects, so the cross-reference table lists 12 entries,
        // counting the free entry 0.
        Assert.Contains("/Count 3 /Kids [3 0 R 6 0 R 9 0 R]", text);
        Assert.Equal(3, Regex.Matches(text, "/Type /Page /Parent").Count);
        var xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)\n%%EOF\n$").Groups[1].Value);
        Assert.StartsWith("xref\n0 12\n", text.Substring(xref));
        var offsets = Regex.Matches(text.Substring(xref), @"(\d{10}) 00000 n ").Cast<Match>().Select(match => int.Parse(match.Groups[1].Value)).ToList();
        Assert.Equal(11, offsets.Count);
        // Each in-use offset must land exactly on the start of its own object.
        for (int id = 1; id <= offsets.Count; id++) Assert.StartsWith(id + " 0 obj\n", text.Substring(offsets[id - 1]));
    }

    [Fact]
    public void SavePdfRefusesAPngThatIsNotEightBitRgbAndWritesNothing()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var path = Path.Combine(folder, "CMR.pdf");

        // A 32-bit ARGB bitmap is saved as a PNG with an alpha channel, which SavePdf rejects.
        Assert.Throws<InvalidOperationException>(() => CmrPrint.SavePdf(path, new[] { Page(PixelFormat.Format32bppArgb) }));

        Assert.Empty(Directory.GetFiles(folder));
        Directory.Delete(folder);
    }
}
