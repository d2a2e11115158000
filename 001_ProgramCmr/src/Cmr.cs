/*
 * Turns a consignment-note draft into printable output and keeps drafts as JSON files. CmrFields
 * lists the form boxes with their labels and date rules, Samples builds three demo drafts, and
 * DraftStore saves and reloads drafts through a temporary file. CmrPrint.Render splits the goods
 * rows into pages once, then draws every page on each of four embedded form templates, returning
 * PNG pages in copy-then-page order. Those pages go either to AsFixedDocument and Print for a WPF
 * printer, or to SavePdf, which embeds each PNG's compressed data directly as a PDF image without
 * decoding it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Printing;

namespace ProgramCmr
{
    /// <summary>
    /// One box of the form. Key is the dictionary key used in draft Fields and by
    /// CmrPrint.WriteField. Label names the box in CmrPrint's error message when its text does not
    /// fit.
    /// </summary>
    internal sealed class CmrField
    {
        public readonly string Key;
        public readonly string Label;
        public readonly bool Required;
        public readonly bool Multiline;
        public readonly bool IsDate;

        public CmrField(string key, string label, bool required = false, bool multiline = false, bool isDate = false)
        {
            Key = key;
            Label = label;
            Required = required;
            Multiline = multiline;
            IsDate = isDate;
        }
    }

    internal static class CmrFields
    {
        /// <summary>
        /// Day comes first, separated by dots. Because the match is exact, "20.11.2026" parses,
        /// while "2026-11-20" or "20.11.26" fail.
        /// </summary>
        public const string DateFormat = "dd.MM.yyyy";

        /// <summary>
        /// Returns false rather than throwing on null or malformed text. Invariant culture keeps
        /// the result the same under any Windows locale.
        /// </summary>
        public static bool TryParseDate(string value, out DateTime date)
        {
            return DateTime.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Every key here must match the keys used by CmrPrint.DrawPage, because WriteField looks
        /// the label up with First and would throw InvalidOperationException for an unknown key.
        /// Labels carry the form's box numbers, and boxes 4 and 21 are each split into a place
        /// entry and a date entry.
        /// </summary>
        public static readonly CmrField[] All = new[] {
            new CmrField("sender", "1. Nadawca", true, true),
            new CmrField("recipient", "2. Odbiorca", true, true),
            new CmrField("destination", "3. Miejsce przeznaczenia", true, true),
            new CmrField("pickup", "4. Miejsce przyjęcia towaru", true, true),
            new CmrField("pickupDate", "4. Data przyjęcia / załadunku", true, false, true),
            new CmrField("documents", "5. Załączone dokumenty", false, true),
            new CmrField("instructions", "13. Instrukcje nadawcy i formalności celne", false, true),
            new CmrField("payment", "14. Postanowienia dotyczące przewoźnego", false, true),
            new CmrField("cashOnDelivery", "15. Zaliczka przy dostawie"),
            new CmrField("carrier", "16. Przewoźnik", true, true),
            new CmrField("nextCarriers", "17. Kolejni przewoźnicy", false, true),
            new CmrField("reservations", "18. Zastrzeżenia przewoźnika", false, true),
            new CmrField("agreements", "19. Postanowienia specjalne", false, true),
            new CmrField("charges", "20. Koszty przewozu", false, true),
            new CmrField("issuePlace", "21. Miejsce wystawienia", true),
            new CmrField("issueDate", "21. Data wystawienia", true, false, true),
            new CmrField("order", "Numer zlecenia (opcjonalnie)")
        };
    }

    /// <summary>
    /// Demo party. Address fills the sender, recipient or carrier box, and Location fills the
    /// pickup or destination box. ToString returns Name, which WPF item controls display for an
    /// object without a template.
    /// </summary>
    internal sealed class SampleCompany
    {
        public readonly string Name;
        public readonly string Address;
        public readonly string Location;

        public SampleCompany(string name, string address, string location)
        {
            Name = name;
            Address = address;
            Location = location;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    internal static class Samples
    {
        /// <summary>
        /// Builds a fresh draft for sample index 0, 1 or 2, matching Names; any other index yields
        /// the standard sample with only its order number changed. Companies supplies the parties:
        /// the first is sender and pickup, the second recipient and destination, the third carrier.
        /// Order numbers are one-based and zero-padded, so index 0 gives "TEST-001" and index 2
        /// gives "TEST-003".
        /// </summary>
        public static CmrDraft Create(int index)
        {
            var d = new CmrDraft();
            d.Fields["sender"] = Companies[0].Address;
            d.Fields["recipient"] = Companies[1].Address;
            d.Fields["carrier"] = Companies[2].Address;
            d.Fields["pickup"] = Companies[0].Location;
            d.Fields["destination"] = Companies[1].Location;
            d.Fields["pickupDate"] = "20.11.2026";
            d.Fields["issuePlace"] = "Wrocław, Polska";
            d.Fields["issueDate"] = "20.11.2026";
            d.Fields["order"] = "TEST-" + (index + 1).ToString("000", CultureInfo.InvariantCulture);
            d.Fields["documents"] = "WZ/TEST/001, wykaz palet";
            d.Fields["instructions"] = "Chronić przed wilgocią. Wydać towar w magazynie odbiorcy.";
            d.Fields["payment"] = "Przewoźne płatne przez nadawcę.";
            d.Fields["charges"] = "Przewoźne: 480,00 EUR. Koszty dodatkowe: 0,00 EUR.";
            // Every sample starts with this single pallet row. Index 2 later rewrites its
            // description, so it must stay at position 0.
            d.Goods.Add(new CmrGoods { Marks = "PLT-01–04", Count = "4", Packaging = "palety", Description = "Papier opakowaniowy", StatisticalCode = "4805", Weight = "1240,50", Volume = "5,2" });
            // The multi-item sample appends 13 carton rows, 14 rows in all, which exceeds the
            // seven-row limit per printed page. Descriptions cycle through six names, so row i=6
            // repeats "Karton falisty". Counts run from 2 to 14 and weights from 95 to 191 in
            // steps of 8; for example, i=3 gives K-04, count 5, weight 119.
            if (index == 1)
                for (int i = 0; i < 13; i++)
                {
                    string[] kinds = { "Karton falisty", "Etykiety papierowe", "Przekładki kartonowe", "Papier pakowy", "Tuleje kartonowe", "Narożniki tekturowe" };
                    d.Goods.Add(new CmrGoods { Marks = "K-" + (i + 1).ToString("00"), Count = (i + 2).ToString(), Packaging = "kartony", Description = kinds[i % kinds.Length], Weight = (95 + i * 8).ToString(CultureInfo.InvariantCulture) });
                }
            // Long multi-line addresses and instructions exercise the font-shrinking fit in
            // CmrPrint.Write. They replace values set above, so this block must stay after them.
            if (index == 2)
            {
                d.Fields["sender"] = "Papiernia Północ Sp. z o.o. — Oddział Zachodni, dane fikcyjne\nAleja Przemysłowa im. Jana Nowaka-Jeziorańskiego 108B, budynek 12, lokal 47\n50-001 Wrocław, województwo dolnośląskie, Polska";
                d.Fields["recipient"] = "Hanse Lager und Verpackungslogistik GmbH — dane fikcyjne\nBeispielstraße 107, Gewerbepark Süd, Halle 18, Tor 42\n01139 Dresden, Freistaat Sachsen, Deutschland";
                d.Fields["destination"] = "Centrum dystrybucji opakowań, magazyn południowy\nBeispielstraße 109, hala 18, brama 42, 01139 Dresden, Deutschland";
                d.Fields["instructions"] = "Uzgodnić wjazd z dyspozytorem magazynu. Kierowca przy rozładunku okazuje numer zlecenia i wykaz palet. Przesyłkę chronić przed wilgocią. W razie stwierdzenia uszkodzeń wpisać uwagi do listu przewozowego i skontaktować się z nadawcą.";
                d.Goods[0].Description = "Papier opakowaniowy, rolki zabezpieczone przed zawilgoceniem, z przekładkami kartonowymi";
            }
            return d;
        }

        public static readonly SampleCompany[] Companies =
        {
            new SampleCompany("Papiernia Północ (przykład)", "Papiernia Północ Sp. z o.o. — dane fikcyjne\nul. Papierowa 18, 50-001 Wrocław, Polska", "Magazyn 2, ul. Papierowa 20\n50-001 Wrocław, Polska"),
            new SampleCompany("Hanse Lager (przykład)", "Hanse Lager GmbH — dane fikcyjne\nBeispielstraße 7, 01139 Dresden, Deutschland", "Tor 4, Beispielstraße 9\n01139 Dresden, Deutschland"),
            new SampleCompany("Transport Łącznik (przykład)", "Transport Łącznik Sp. z o.o. — dane fikcyjne\nul. Łącznikowa 1, 55-010 Siechnice, Polska", "ul. Łącznikowa 1\n55-010 Siechnice, Polska")
        };

        public static readonly string[] Names = { "Przewóz standardowy", "Wiele pozycji", "Długie adresy i instrukcje" };
    }

    /// <summary>
    /// Keeps one JSON file per draft in a single folder, named by the draft Id, so saving the same
    /// draft again overwrites its own file.
    /// </summary>
    internal sealed class DraftStore
    {
        private readonly string directory;
        private readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CmrDraft));
        public DraftStore(string directory) => this.directory = directory;

        /// <summary>
        /// Creates the folder on demand and stamps SavedUtc before serializing, so the stored time
        /// is the one LoadAll sorts on. The draft is written in full to a uniquely named .tmp file
        /// and flushed to disk, and only then swapped over the target. If serialization throws, the
        /// earlier JSON is left as it was, and the finally block deletes the partial temporary
        /// file.
        /// </summary>
        public void Save(CmrDraft draft)
        {
            Directory.CreateDirectory(directory);
            draft.SavedUtc = DateTime.UtcNow;
            // The "N" format gives 32 hex digits without hyphens.
            string path = Path.Combine(directory, draft.Id.ToString("N") + ".json");
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    serializer.WriteObject(stream, draft);
                    stream.Flush(true);
                }
                // File.Replace requires the destination to exist, so a draft's first save takes
                // the Move branch.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Returns every readable draft, newest save first, and reports through unavailable how
        /// many .json files could not be opened or parsed. A missing folder yields an empty list
        /// with a count of 0, and one bad file never stops the rest from loading.
        /// </summary>
        public List<CmrDraft> LoadAll(out int unavailable)
        {
            unavailable = 0;
            var result = new List<CmrDraft>();
            if (!Directory.Exists(directory)) return result;
            foreach (string path in Directory.EnumerateFiles(directory, "*.json"))
            {
                try
                {
                    using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                    {
                        var draft = (CmrDraft)serializer.ReadObject(stream);
                        // Some files parse but lack fields, goods or an Id, or contain a null
                        // goods row. Throwing SerializationException sends them to the same
                        // handler as corrupt JSON, so callers never receive a half-filled draft.
                        if (draft == null || draft.Fields == null || draft.Goods == null || draft.Id == Guid.Empty || draft.Goods.Any(row => row == null))
                            throw new SerializationException();
                        result.Add(draft);
                    }
                }
                catch (IOException) { unavailable++; }
                catch (UnauthorizedAccessException) { unavailable++; }
                catch (SerializationException) { unavailable++; }
            }
            return result.OrderByDescending(draft => draft.SavedUtc).ToList();
        }

    }

    /// <summary>
    /// One rendered sheet as PNG bytes plus its pixel size. WritePdf copies Width and Height into
    /// the image dictionary, so they must match the encoded image.
    /// </summary>
    internal sealed class PrintPage
    {
        public readonly byte[] Png;
        public readonly int Width;
        public readonly int Height;
        public PrintPage(byte[] png, int width, int height)
        {
            Png = png;
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// Form coordinates are written in a 919 by 1300 reference grid and scaled to A4 points
    /// (595.276 by 841.890) by FormArea and GoodsColumnWidth. Pages are rasterised at 300 dpi to
    /// 2480 by 3508 pixels and shown in WPF at the A4 size in device-independent units.
    /// </summary>
    internal static class CmrPrint
    {
        private const float A4Width = 595.276f;
        private const float A4Height = 841.890f;
        private const int PageWidthPixels = 2480;
        private const int PageHeightPixels = 3508;
        private const int Resolution = 300;
        private const int GoodsPerPage = 7;
        private const double A4DipWidth = 793.7013346354166;
        private const double A4DipHeight = 1122.52001953125;
        private const float ReferenceWidth = 919f;
        private const float ReferenceHeight = 1300f;
        /// <summary>
        /// Goods table region, about 156 points high at these values. Seven rows at the 20-point
        /// minimum (140 points) fit, and taller rows push later ones to a new page sooner.
        /// </summary>
        private static readonly RectangleF GoodsArea = FormArea(49, 531, 872, 772);
        /// <summary>
        /// Left and right edges of the seven goods columns in reference units. Both arrays are
        /// indexed by the same column number as the fields array built in LayoutGoods.
        /// </summary>
        private static readonly int[] GoodsLeft = { 49, 208, 314, 435, 557, 665, 775 };
        private static readonly int[] GoodsRight = { 202, 307, 430, 550, 659, 768, 872 };

        /// <summary>
        /// Layout runs once and is shared by all four copies, so every copy has the same number of
        /// pages. Output order is copy 1 pages 1..n, then copy 2, and so on. With 14 goods rows
        /// that all keep the 20-point minimum, that is 2 pages per copy and 8 pages in all. A
        /// missing embedded template raises InvalidOperationException before any page of that copy
        /// is drawn.
        /// </summary>
        public static IList<PrintPage> Render(CmrDraft draft)
        {
            var pages = new List<PrintPage>();
            var goodsPages = LayoutGoods(draft.Goods);
            for (int copy = 0; copy < 4; copy++)
            {
                // Template names end in the zero-based copy index, 0 to 3.
                string resource = "ProgramCmr.Templates.1218-1979_" + copy + ".png";
                using (var input = typeof(CmrPrint).Assembly.GetManifestResourceStream(resource))
                {
                    if (input == null) throw new InvalidOperationException("Brakuje wzoru dla egzemplarza " + (copy + 1) + ".");
                    using (var background = new Bitmap(input))
                        for (int page = 0; page < goodsPages.Count; page++)
                            pages.Add(RenderPage(background, draft, goodsPages[page], copy, page, goodsPages.Count));
                }
            }
            return pages;
        }

        /// <summary>
        /// A goods line already split into its seven column texts, with the height chosen for it
        /// during layout. DrawGoods uses that height both as the text box height and as the step to
        /// the next row.
        /// </summary>
        private sealed class GoodsRow
        {
            public readonly string[] Fields;
            public readonly float Height;
            public GoodsRow(string[] fields, float height) { Fields = fields; Height = height; }
        }

        /// <summary>
        /// Splits goods rows into pages of at most seven rows whose heights fit GoodsArea. The list
        /// always starts with one empty page, so a draft with no goods still prints one page per
        /// copy. Measuring happens on a 1 by 1 bitmap set to the same 300 dpi and point unit as
        /// RenderPage, so heights here match what DrawGoods later draws.
        /// </summary>
        private static List<List<GoodsRow>> LayoutGoods(IList<CmrGoods> goods)
        {
            var pages = new List<List<GoodsRow>> { new List<GoodsRow>() };
            float used = 0f;
            using (var probe = new Bitmap(1, 1, PixelFormat.Format24bppRgb))
            using (var fonts = new PrintFonts())
            using (var format = new StringFormat(StringFormat.GenericDefault))
            {
                probe.SetResolution(Resolution, Resolution);
                using (var graphics = Graphics.FromImage(probe))
                {
                    graphics.PageUnit = GraphicsUnit.Point;
                    foreach (var good in goods)
                    {
                        // The last column combines volume and other quantity on two lines, or
                        // shows whichever one is filled.
                        string[] fields = { good.Marks, good.Count, good.Packaging, good.Description, good.StatisticalCode, good.Weight, JoinLines(good.Volume, good.OtherQuantity) };
                        // Each row is at least 20 points tall. Each filled column is measured
                        // wrapped to its column width, and the tallest result plus 3 points of
                        // spacing wins.
                        float height = 20f;
                        for (int column = 0; column < fields.Length; column++)
                        {
                            if (string.IsNullOrWhiteSpace(fields[column])) continue;
                            float width = GoodsColumnWidth(column);
                            SizeF measured = graphics.MeasureString(fields[column], fonts.Goods, new SizeF(width, 1000f), format);
                            height = Math.Max(height, measured.Height + 3f);
                        }
                        // A single row taller than the whole table could never be placed on any
                        // page, so rendering stops here instead of adding empty pages.
                        if (height > GoodsArea.Height)
                            throw new InvalidOperationException("Opis pojedynczej pozycji towarowej jest za długi na wydruk CMR.");
                        var page = pages[pages.Count - 1];
                        // Starts a new page when the current one already holds seven rows or this
                        // row would overflow; used then restarts from this row. For example, with
                        // 150 points used, a 20-point row goes to the next page.
                        if (page.Count == GoodsPerPage || used + height > GoodsArea.Height)
                        {
                            page = new List<GoodsRow>();
                            pages.Add(page);
                            used = 0f;
                        }
                        page.Add(new GoodsRow(fields, height));
                        used += height;
                    }
                }
            }
            return pages;
        }

        /// <summary>
        /// Column width in points. For column 0, (202 - 49) × 595.276 / 919 is about 99.1 points.
        /// </summary>
        private static float GoodsColumnWidth(int column)
        {
            return (GoodsRight[column] - GoodsLeft[column]) * A4Width / ReferenceWidth;
        }

        /// <summary>
        /// Draws one sheet on a white 300 dpi bitmap and returns it as PNG. The template is
        /// stretched to the full bitmap in pixel units with nearest-neighbour sampling, which
        /// copies template pixels without blending them. The unit is then switched to points, which
        /// every FormArea rectangle and font size assume.
        /// </summary>
        private static PrintPage RenderPage(Bitmap background, CmrDraft draft, IList<GoodsRow> rows, int copy, int pageIndex, int pageCount)
        {
            using (var bitmap = new Bitmap(PageWidthPixels, PageHeightPixels, PixelFormat.Format24bppRgb))
            using (var output = new MemoryStream())
            {
                bitmap.SetResolution(Resolution, Resolution);
                using (var g = Graphics.FromImage(bitmap))
                using (var fonts = new PrintFonts())
                {
                    g.Clear(Color.White);
                    g.PageUnit = GraphicsUnit.Pixel;
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(background, new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        new Rectangle(0, 0, background.Width, background.Height), GraphicsUnit.Pixel);
                    g.PixelOffsetMode = PixelOffsetMode.Default;
                    g.PageUnit = GraphicsUnit.Point;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    DrawPage(g, fonts, draft, rows, copy, pageIndex, pageCount);
                }
                bitmap.Save(output, ImageFormat.Png);
                return new PrintPage(output.ToArray(), bitmap.Width, bitmap.Height);
            }
        }

        /// <summary>
        /// Every page of a copy repeats the full header and address boxes; only the goods rows
        /// differ between pages. Any box whose text cannot be fitted throws from Write, which
        /// aborts the whole render.
        /// </summary>
        private static void DrawPage(Graphics g, PrintFonts fonts, CmrDraft draft, IList<GoodsRow> rows, int copy, int pageIndex, int pageCount)
        {
            // Only the fourth copy (index 3) carries the additional-copy banner.
            if (copy == 3)
                Write(g, fonts, "4  EGZEMPLARZ DODATKOWY / ADDITIONAL COPY", FormArea(27, 15, 390, 40), "Egzemplarz dodatkowy");
            if (draft.Get("order").Length > 0)
                Write(g, fonts, "Zlecenie / Order: " + draft.Get("order"), FormArea(401, 12, 727, 30), "Numer zlecenia");
            Write(g, fonts, "WYDRUK PRÓBNY", FormArea(780, 12, 872, 29), "Oznaczenie wydruku");
            // Page numbering appears only when goods spill over more than one page.
            if (pageCount > 1)
                Write(g, fonts, "Strona / Page " + (pageIndex + 1) + " / " + pageCount, FormArea(780, 29, 872, 44), "Numer strony");

            WriteField(g, fonts, draft, "sender", FormArea(76, 80, 452, 150));
            WriteField(g, fonts, draft, "recipient", FormArea(76, 188, 452, 261));
            WriteField(g, fonts, draft, "destination", FormArea(76, 299, 452, 361));
            WriteField(g, fonts, draft, "pickup", FormArea(76, 397, 328, 429));
            WriteField(g, fonts, draft, "pickupDate", FormArea(335, 397, 452, 429));
            WriteField(g, fonts, draft, "documents", FormArea(76, 462, 452, 494));
            WriteField(g, fonts, draft, "carrier", FormArea(484, 188, 872, 261));
            WriteField(g, fonts, draft, "nextCarriers", FormArea(484, 299, 872, 361));
            WriteField(g, fonts, draft, "reservations", FormArea(484, 398, 872, 494));
            DrawGoods(g, fonts, rows);
            WriteField(g, fonts, draft, "instructions", FormArea(76, 833, 452, 1000));
            // Boxes 19 and 20 share one area: agreements come first, then charges prefixed with
            // their label, and each line is dropped when empty.
            string charges = draft.Get("charges");
            string special = JoinLines(draft.Get("agreements"), charges.Length == 0 ? "" : "20. Koszty przewozu / Charges: " + charges);
            Write(g, fonts, special, FormArea(484, 833, 872, 902), "Postanowienia specjalne i opis kosztów");
            WriteField(g, fonts, draft, "payment", FormArea(278, 1030, 452, 1077));
            WriteField(g, fonts, draft, "issuePlace", FormArea(76, 1108, 266, 1130));
            WriteField(g, fonts, draft, "issueDate", FormArea(270, 1108, 452, 1130));
            WriteField(g, fonts, draft, "cashOnDelivery", FormArea(484, 1108, 872, 1130));
            // Sheets after the first are marked as continuation lists to be attached to page one
            // of the same copy.
            if (pageIndex > 0)
                Write(g, fonts, "Wykaz dodatkowy / Continuation sheet\nDołączyć do pierwszej strony tego egzemplarza.", FormArea(76, 1170, 307, 1230), "Wykaz dodatkowy");
        }

        /// <summary>
        /// Prints a draft value and passes its form label as the error text. First throws
        /// InvalidOperationException if key is not in CmrFields.All.
        /// </summary>
        private static void WriteField(Graphics g, PrintFonts fonts, CmrDraft draft, string key, RectangleF bounds)
        {
            Write(g, fonts, draft.Get(key), bounds, CmrFields.All.First(field => field.Key == key).Label);
        }

        /// <summary>
        /// Joins two texts with a newline, dropping whichever is blank. If both are blank, the
        /// second is returned unchanged, and Write then skips it.
        /// </summary>
        private static string JoinLines(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first)) return second;
            return string.IsNullOrWhiteSpace(second) ? first : first + "\n" + second;
        }

        /// <summary>
        /// Stacks rows from the top of the goods area. Each column is drawn in a box as wide as the
        /// one used during measurement, so wrapping matches LayoutGoods.
        /// </summary>
        private static void DrawGoods(Graphics g, PrintFonts fonts, IList<GoodsRow> rows)
        {
            float top = GoodsArea.Top;
            using (var format = new StringFormat(StringFormat.GenericDefault))
            {
                foreach (var row in rows)
                {
                    for (int i = 0; i < row.Fields.Length; i++)
                        if (!string.IsNullOrWhiteSpace(row.Fields[i]))
                        {
                            float left = GoodsLeft[i] * A4Width / ReferenceWidth;
                            g.DrawString(row.Fields[i], fonts.Goods, Brushes.Black, new RectangleF(left, top, GoodsColumnWidth(i), row.Height), format);
                        }
                    top += row.Height;
                }
            }
        }

        /// <summary>
        /// Converts a rectangle from reference units to points. For example, top 531 maps to 531 ×
        /// 841.890 / 1300, about 343.9 points.
        /// </summary>
        private static RectangleF FormArea(int left, int top, int right, int bottom)
        {
            return RectangleF.FromLTRB(left * A4Width / ReferenceWidth, top * A4Height / ReferenceHeight,
                right * A4Width / ReferenceWidth, bottom * A4Height / ReferenceHeight);
        }

        /// <summary>
        /// Holds the fonts for one render pass; each renderer creates its own set inside a using
        /// block. Values is ordered from largest to smallest, which is the order Write tries them.
        /// </summary>
        private sealed class PrintFonts : IDisposable
        {
            public readonly Font Title = new Font("Segoe UI", 25f, FontStyle.Bold);
            public readonly Font Heading = new Font("Segoe UI", 10f, FontStyle.Bold);
            public readonly Font Goods = new Font("Segoe UI", 8f);
            public readonly Font[] Values = { new Font("Segoe UI", 9f), new Font("Segoe UI", 8f), new Font("Segoe UI", 7.4f), new Font("Segoe UI", 6.7f) };
            public void Dispose()
            {
                Title.Dispose();
                Heading.Dispose();
                Goods.Dispose();
                foreach (var font in Values) font.Dispose();
            }
        }

        /// <summary>
        /// Uses the first font in Values (9, 8, 7.4, then 6.7 points) at which the whole text wraps
        /// within the area's width and its height fits, with 0.2 points of rounding slack. Blank
        /// values draw nothing. If even 6.7 points does not fit, it throws, and the message names
        /// the box to shorten.
        /// </summary>
        private static void Write(Graphics g, PrintFonts fonts, string value, RectangleF area, string label)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            using (var format = new StringFormat(StringFormat.GenericDefault))
            {
                foreach (Font font in fonts.Values)
                {
                    int fittedCharacters, fittedLines;
                    // The 1400-point measuring height exceeds the page, so fittedCharacters is
                    // limited only by width wrapping, and the height test below decides the fit.
                    SizeF measured = g.MeasureString(value, font, new SizeF(area.Width, 1400), format, out fittedCharacters, out fittedLines);
                    if (fittedCharacters >= value.Length && measured.Height <= area.Height + 0.2f)
                    {
                        g.DrawString(value, font, Brushes.Black, area, format);
                        return;
                    }
                }
            }
            throw new InvalidOperationException("Tekst nie mieści się na wydruku: " + label + ". Skróć go i spróbuj ponownie.");
        }

        /// <summary>
        /// Wraps each PNG in an A4-sized FixedPage in WPF units (96 per inch), stretching the 2480
        /// by 3508 image to fill it.
        /// </summary>
        public static FixedDocument AsFixedDocument(IList<PrintPage> pages)
        {
            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = new System.Windows.Size(A4DipWidth, A4DipHeight);
            foreach (var pageInput in pages)
            {
                var page = new FixedPage { Width = A4DipWidth, Height = A4DipHeight, Background = System.Windows.Media.Brushes.White };
                var image = new System.Windows.Controls.Image { Source = Decode(pageInput.Png), Width = A4DipWidth, Height = A4DipHeight };
                page.Children.Add(image);
                var content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);
                document.Pages.Add(content);
            }
            return document;
        }

        /// <summary>
        /// OnLoad decodes the whole image during EndInit, so the memory stream can be disposed on
        /// return. Freeze makes the bitmap read-only and usable from other threads.
        /// </summary>
        private static BitmapImage Decode(byte[] png)
        {
            using (var stream = new MemoryStream(png))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Forces A4, portrait and colour onto the dialog's ticket, keeping the user's other
        /// settings, or onto a new ticket if the dialog has none. All pages are then printed as one
        /// job.
        /// </summary>
        public static void Print(PrintDialog dialog, IList<PrintPage> pages)
        {
            var ticket = dialog.PrintTicket ?? new PrintTicket();
            ticket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            ticket.PageOrientation = PageOrientation.Portrait;
            ticket.OutputColor = OutputColor.Color;
            dialog.PrintTicket = ticket;
            dialog.PrintDocument(AsFixedDocument(pages).DocumentPaginator, "Próbny list przewozowy CMR");
        }

        /// <summary>
        /// Writes the PDF to a temporary file beside the target, then replaces or moves it into
        /// place. A failure during writing leaves any existing file at path untouched, and the
        /// finally block removes leftovers.
        /// </summary>
        public static void SavePdf(string path, IList<PrintPage> pages)
        {
            string temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    WritePdf(output, pages);
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, as PDF syntax requires. For
        /// example, 841.890 prints as "841.89".
        /// </summary>
        private static string Number(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Object 1 is the catalog and object 2 the page tree. Page i uses objects 3+3i (page),
        /// 4+3i (image) and 5+3i (content stream). With 8 pages, the last page uses 24, 25 and 26,
        /// and offsets has 27 slots, slot 0 being the free entry of the cross-reference table.
        /// </summary>
        private static void WritePdf(Stream stream, IList<PrintPage> pages)
        {
            var offsets = new long[3 + pages.Count * 3];
            string size = Number(A4Width) + " " + Number(A4Height);
            // The same content stream serves every page: it scales the unit-square image to the
            // full MediaBox and paints it.
            byte[] content = Encoding.ASCII.GetBytes("q\n" + Number(A4Width) + " 0 0 " + Number(A4Height) + " 0 0 cm\n/Im Do\nQ\n");
            WriteAscii(stream, "%PDF-1.4\n");
            BeginPdfObject(stream, offsets, 1); WriteAscii(stream, "<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            BeginPdfObject(stream, offsets, 2);
            var pageRefs = Enumerable.Range(0, pages.Count).Select(i => (3 + i * 3) + " 0 R");
            WriteAscii(stream, "<< /Type /Pages /Count " + pages.Count + " /Kids [" + string.Join(" ", pageRefs) + "] >>\nendobj\n");
            for (int i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                byte[] image = ReadPngImageData(page.Png);
                int pageId = 3 + i * 3, imageId = pageId + 1, contentId = pageId + 2;
                BeginPdfObject(stream, offsets, pageId);
                WriteAscii(stream, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + size + "] /Resources << /XObject << /Im " + imageId + " 0 R >> >> /Contents " + contentId + " 0 R >>\nendobj\n");
                BeginPdfObject(stream, offsets, imageId);
                // PNG IDAT bytes form a zlib stream with a filter byte per row, which FlateDecode
                // with predictor 15, three colours and Columns set to the width reverses. The
                // pixels therefore need no re-encoding, which relies on the 8-bit RGB check in
                // ReadPngImageData.
                WriteAscii(stream, "<< /Type /XObject /Subtype /Image /Width " + page.Width + " /Height " + page.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /DecodeParms << /Predictor 15 /Colors 3 /BitsPerComponent 8 /Columns " + page.Width + " >> /Length " + image.Length + " >>\nstream\n");
                stream.Write(image, 0, image.Length);
                WriteAscii(stream, "\nendstream\nendobj\n");
                BeginPdfObject(stream, offsets, contentId);
                WriteAscii(stream, "<< /Length " + content.Length + " >>\nstream\n");
                stream.Write(content, 0, content.Length);
                WriteAscii(stream, "endstream\nendobj\n");
            }
            // startxref must hold the byte offset where the xref keyword begins.
            long xref = stream.Position;
            WriteAscii(stream, "xref\n0 " + offsets.Length + "\n0000000000 65535 f \n");
            // Each entry is a 10-digit byte offset, generation 0, marked in use. Entries follow
            // object ids 1 to offsets.Length - 1 in order, so every object must have been written.
            for (int i = 1; i < offsets.Length; i++) WriteAscii(stream, offsets[i].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            WriteAscii(stream, "trailer\n<< /Size " + offsets.Length + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        }

        /// <summary>
        /// Extracts and concatenates the data of all IDAT chunks. The header check reads the IHDR
        /// bit depth (8), colour type (2, truecolour) and interlace method (0) at their fixed
        /// offsets, since only that layout matches the PDF image dictionary.
        /// </summary>
        private static byte[] ReadPngImageData(byte[] png)
        {
            if (png.Length < 29 || png[24] != 8 || png[25] != 2 || png[28] != 0) throw new InvalidOperationException("Zapis strony CMR wymaga obrazu RGB bez przeplotu.");
            using (var reader = new BinaryReader(new MemoryStream(png)))
            using (var output = new MemoryStream())
            {
                // Skips the 8-byte PNG signature. Each chunk is a big-endian length, a 4-byte
                // type, the data and a 4-byte CRC, so next is the start of the following chunk.
                reader.BaseStream.Position = 8;
                while (reader.BaseStream.Position < png.Length)
                {
                    int length = (reader.ReadByte() << 24) | (reader.ReadByte() << 16) | (reader.ReadByte() << 8) | reader.ReadByte();
                    string type = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    long next = reader.BaseStream.Position + length + 4L;
                    // A negative length (top bit set) or a chunk running past the buffer stops
                    // parsing with an error instead of reading out of range.
                    if (length < 0 || next > png.Length) throw new InvalidOperationException("Uszkodzony obraz strony CMR.");
                    if (type == "IDAT")
                    {
                        byte[] data = reader.ReadBytes(length);
                        output.Write(data, 0, data.Length);
                    }
                    reader.BaseStream.Position = next;
                    if (type == "IEND") break;
                }
                // A PNG with no IDAT chunk has no pixels to embed.
                if (output.Length == 0) throw new InvalidOperationException("Obraz strony CMR nie zawiera danych.");
                return output.ToArray();
            }
        }

        /// <summary>
        /// Records the byte position before the object header, which the xref table needs.
        /// </summary>
        private static void BeginPdfObject(Stream stream, long[] offsets, int id)
        {
            offsets[id] = stream.Position;
            WriteAscii(stream, id + " 0 obj\n");
        }

        private static void WriteAscii(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
