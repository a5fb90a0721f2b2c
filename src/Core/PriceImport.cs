/*
 * Exports products to a CSV that Excel can open, then reads an edited copy back and matches each
 * row to the current products to build a preview of price changes. Preview reads the bytes as
 * UTF-8, falling back to Windows-1254. It picks the separator from the header line and finds
 * columns by lowercased header name. Each row is matched first by portion number and then by name
 * plus portion. TryPrice parses the price, and ImportRow.WillApply marks which rows carry a real
 * change.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Toplu fiyat guncelleme icin CSV. Fiyatlar Excel'de duzenlenip buraya getirilir.
/// Excel Turkce sisteminde virgullu ondalik kullandigi icin ";" ayirac.
/// </summary>
public static class CsvPrices
{
    /// <summary>
    /// Preview finds columns by name, so an edited file may reorder or drop columns; only a product
    /// column and a price column are required.
    /// </summary>
    public static readonly string[] Header =
        { "Kategori", "Ürün", "Porsiyon", "Fiyat", "Barkod", "Ürün No", "Porsiyon No" };

    // tr-TR'de grup ayirac '.' ve ondalik ','.
    private static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    // ---------------------------------------------------------

    public static void Export(IEnumerable<Product> products, string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", Header));
        foreach (var p in products)
        {
            // The price uses tr-TR with no grouping, so 1234.5 is written as "1234,50". The ids
            // use the invariant culture so that int.TryParse in Preview reads them back.
            sb.AppendLine(string.Join(";", new[]
            {
                Q(p.Category), Q(p.Name), Q(p.PortionText),
                p.Price.ToString("0.00", TR), Q(p.Barcode),
                p.ItemId.ToString(CultureInfo.InvariantCulture),
                p.PortionId.ToString(CultureInfo.InvariantCulture),
            }));
        }
        // BOM ile: Excel Turkce karakterleri dogru tanisin.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    // ---------------------------------------------------------

    /// <summary>CSV'yi okuyup mevcut urunlerle eslestir. Uygulamadan once gosterilir.</summary>
    public static List<ImportRow> Preview(string path, IReadOnlyCollection<Product> current)
    {
        // ReadLines drops empty lines, so lines[0] is the first non-empty line, and it is treated
        // as the header.
        var lines = ReadLines(path);
        var rows = new List<ImportRow>();
        if (lines.Count == 0) return rows;

        var sep = DetectSeparator(lines[0]);
        var head = Split(lines[0], sep).Select(h => h.Trim().ToLowerInvariant()).ToList();

        // Col returns the index of the first alias found, or -1. A -1 for portion or portion
        // number makes Get return "" for every row.
        int cName = Col(head, "ürün", "urun", "ürün adı", "ad");
        int cPortion = Col(head, "porsiyon");
        int cPrice = Col(head, "fiyat", "yeni fiyat");
        int cId = Col(head, "porsiyon no", "porsiyonno", "porsiyon id");

        if (cName < 0 || cPrice < 0)
            throw new InvalidDataException(
                "CSV başlığında en az 'Ürün' ve 'Fiyat' sütunları olmalı (dışa aktarılan dosyayı şablon olarak kullanın).");

        // Once porsiyon no ile esle. Ad da destekleniyor; ayni ad/porsiyon birden
        // fazla urunde varsa CSV o urunu teshis edemez.
        var byId = current.GroupBy(p => p.PortionId).ToDictionary(g => g.Key, g => g.First());
        // A name group holding more than one product cannot be matched by name. byId keeps only
        // the first product of each PortionId.
        var byName = current.GroupBy(p => Key(p.Name, p.PortionText))
                            .ToDictionary(g => g.Key, g => g.ToList());

        for (int i = 1; i < lines.Count; i++)
        {
            var cells = Split(lines[i], sep);
            // Get returns "" for a missing column or a short row, so rows with fewer cells than
            // the header still read.
            string Get(int c) => c >= 0 && c < cells.Count ? cells[c].Trim() : "";
            if (cells.All(string.IsNullOrWhiteSpace)) continue;

            var name = Get(cName);
            var portion = Get(cPortion);
            var priceRaw = Get(cPrice);

            Product? found = null;
            string state;

            // A portion number wins when it parses and exists. Otherwise an empty portion is
            // looked up as "Normal", so "Çay" with a blank portion uses the key "çay|normal".
            if (int.TryParse(Get(cId), out var idFromCsv) && byId.TryGetValue(idFromCsv, out var exact))
                found = exact;
            else if (byName.TryGetValue(Key(name, string.IsNullOrWhiteSpace(portion) ? "Normal" : portion), out var list))
                found = list.Count == 1 ? list[0] : null;

            // An unparsable or negative price becomes null.
            decimal? newPrice = TryPrice(priceRaw, out var v) ? v : null;

            // "Not found" is checked first, so an unmatched row with a bad price still reads as
            // not found.
            if (found is null)
                state = "Bulunamadı (atlanır)";
            else if (newPrice is null)
                state = "Geçersiz fiyat (atlanır)";
            else if (newPrice == found.Price)
                state = "Aynı";
            else
                state = "Güncellenecek";

            // Line counts only non-empty lines, with the header as 1. An unmatched row gets
            // PortionId 0, which keeps WillApply false.
            rows.Add(new ImportRow
            {
                Line = i + 1,
                PortionId = found?.PortionId ?? 0,
                Product = found?.Name ?? name,
                Portion = found?.PortionText ?? portion,
                Old = found?.Price,
                New = newPrice,
                State = state,
            });
        }
        return rows;
    }

    // ---------------------------------------------------------

    private static string Key(string name, string portion)
        => (name.Trim() + "|" + portion.Trim()).ToLower(TR);

    private static int Col(List<string> head, params string[] names)
    {
        foreach (var n in names)
        {
            int i = head.IndexOf(n);
            if (i >= 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// UTF-8 dene, olmadiysa Windows-1254 (Turkce Excel'in varsayilan iki kodlamasi).
    /// Encoding.GetEncoding(1254) .NET 5'ten beri varsayilan olarak YUKLENMIYOR —
    /// once CodePagesEncodingProvider kaydedilmeli.
    /// </summary>
    private static List<string> ReadLines(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string text;
        try
        {
            // Strict decoding throws on invalid UTF-8, so a Windows-1254 file with single-byte
            // Turkish letters drops into the catch. There the code-page provider must be
            // registered before GetEncoding(1254) can work.
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = Encoding.GetEncoding(1254).GetString(bytes);
        }

        // The decoded text keeps the BOM that Export writes as U+FEFF. Left in place, it would
        // stop the first header cell from matching exactly.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        // CRLF and bare CR are both turned into LF before splitting.
        return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(l => l.Length > 0).ToList();
    }

    private static char DetectSeparator(string header)
    {
        int semi = header.Count(c => c == ';');
        int tab = header.Count(c => c == '\t');
        int comma = header.Count(c => c == ',');
        // Ties go to ';' and then to tab. "Ürün,Fiyat" gives ',', and a header with no separators
        // gives ';'.
        if (semi >= tab && semi >= comma) return ';';
        if (tab >= comma) return '\t';
        return ',';
    }

    /// <summary>Tirnakli alanlari ve icindeki ayiraci dogru ayirir.</summary>
    private static List<string> Split(string line, char sep)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        // Inside quotes a doubled quote adds one quote character. A quote outside quotes opens a
        // quoted run wherever it appears.
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else sb.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == sep) { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last cell is always added, so a trailing separator gives an empty final cell and an
        // empty line gives one empty cell.
        cells.Add(sb.ToString());
        return cells;
    }

    internal static string Q(string? s)
    {
        s ??= "";
        // Only ';', quotes and line breaks trigger quoting, which matches the separator Export
        // uses. Tost "Özel" becomes "Tost ""Özel""".
        return s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>"1.234,50", "1234.5", "1234" ve "₺" onekli yazimlari kabul et. Negatif fiyat gecersiz.</summary>
    private static bool TryPrice(string raw, out decimal v)
    {
        v = 0;
        // Spaces, ₺ and TL are removed wherever they appear, so "1 234,50 TL" becomes "1234,50".
        var s = (raw ?? "").Trim().Replace(" ", "").Replace("₺", "")
            .Replace("TL", "", StringComparison.OrdinalIgnoreCase);
        if (s.Length == 0) return false;

        // Ondalik ayirac hangisi sonda ise odur, digeri binlik (Excel Turkce: 1.234,50;
        // Excel Ingilizce: 1234.50; Excel Kanada Fransizca: 1 234,50).
        int comma = s.LastIndexOf(',');
        int dot = s.LastIndexOf('.');
        // With neither separator present both indexes are -1 and '.' is taken, which is harmless.
        // "1.234,50" gives ',' as decimal and becomes 1234.50; "1,234" becomes 1.234, not 1234.
        char dec = comma > dot ? ',' : '.';
        char group = dec == ',' ? '.' : ',';
        // "1.234.567,5" has ',' as its decimal separator. Removing the dots and swapping the comma
        // gives "1234567.5".
        s = s.Replace(group.ToString(), "").Replace(dec, '.');

        // NumberStyles.Number accepts a leading minus, so "-5" parses and is then refused by the v
        // >= 0 check.
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out v) && v >= 0;
    }
}

/// <summary>Onizleme ekraninda tek satir.</summary>
public sealed class ImportRow : ObservableObject
{
    public int Line { get; init; }
    public int PortionId { get; init; }
    public string Product { get; init; } = "";
    public string Portion { get; init; } = "";
    public decimal? Old { get; init; }
    public decimal? New { get; init; }
    public string State { get; init; } = "";

    /// <summary>
    /// A row applies only when it matched a product, has a parsed price and that price differs from
    /// the current one, just like the "Güncellenecek" state.
    /// </summary>
    public bool WillApply => PortionId > 0 && New is not null && Old != New;

    private static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// With tr-TR, 1234.5 shows as "1.234,50 ₺". A null price shows as empty.
    /// </summary>
    public string OldText => Old is { } o ? o.ToString("#,##0.00", TR) + " ₺" : "";
    public string NewText => New is { } n ? n.ToString("#,##0.00", TR) + " ₺" : "";
}
