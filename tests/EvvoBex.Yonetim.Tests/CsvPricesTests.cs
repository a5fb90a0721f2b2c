using System.IO;
using System.Text;
using EvvoBex.Yonetim.Core;
using Xunit;

namespace EvvoBex.Yonetim.Tests;

public sealed class CsvPricesTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), "fiyat-" + Guid.NewGuid().ToString("N") + ".csv");

    /// <summary>
    /// Adana's name holds a separator and quotes to test quoting. Çay appears twice under different
    /// categories, so its name alone is ambiguous. Ayran has an empty portion.
    /// </summary>
    private static readonly Product[] Products =
    {
        new() { Category = "İçecek", Name = "Ayran", ItemId = 10, PortionId = 101, Portion = "", Price = 25m, Barcode = "869" },
        new() { Category = "Izgara", Name = "Adana; \"acılı\"", ItemId = 11, PortionId = 102, Portion = "Porsiyon", Price = 1234.5m },
        new() { Category = "Pide", Name = "Lahmacun", ItemId = 12, PortionId = 103, Portion = "Büyük", Price = 60m },
        new() { Category = "İçecek", Name = "Çay", ItemId = 13, PortionId = 104, Price = 10m },
        new() { Category = "Kahvaltı", Name = "Çay", ItemId = 14, PortionId = 105, Price = 12m },
        new() { Category = "İçecek", Name = "Şalgam", ItemId = 15, PortionId = 106, Price = 30m },
    };

    public void Dispose() => File.Delete(_path);

    private List<ImportRow> Preview(string text, Encoding? enc = null)
    {
        // Written with CRLF line ends, and without a BOM by default, so reading must not depend on
        // a BOM.
        File.WriteAllText(_path, text.Replace("\n", "\r\n"), enc ?? new UTF8Encoding(false));
        return CsvPrices.Preview(_path, Products);
    }

    [Fact]
    public void Exported_file_previews_back_and_an_edited_price_is_marked_for_update()
    {
        CsvPrices.Export(Products.Take(3), _path);
        var bytes = File.ReadAllBytes(_path);
        // The export starts with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);

        var same = CsvPrices.Preview(_path, Products);
        Assert.Equal(new[] { 2, 3, 4 }, same.Select(r => r.Line));
        Assert.Equal(new[] { 101, 102, 103 }, same.Select(r => r.PortionId));
        Assert.All(same, r => { Assert.Equal("Aynı", r.State); Assert.Equal(r.Old, r.New); Assert.False(r.WillApply); });

        // The price was exported with a decimal comma. The file is rewritten with a BOM, so a
        // BOM-prefixed file must read the same.
        File.WriteAllText(_path, File.ReadAllText(_path).Replace("1234,50", "1300,75"), new UTF8Encoding(true));
        var edited = CsvPrices.Preview(_path, Products);

        var adana = edited[1];
        Assert.Equal(("Adana; \"acılı\"", "Porsiyon", 1234.5m, 1300.75m, "Güncellenecek", true),
            (adana.Product, adana.Portion, adana.Old, adana.New, adana.State, adana.WillApply));
        Assert.Equal(1, edited.Count(r => r.WillApply));
    }

    /// <summary>
    /// A lone comma is a decimal mark, so "1,234" is 1.234. With both marks the dot groups
    /// thousands, as in "1.234,50". Currency signs and spaces are dropped.
    /// </summary>
    [Theory]
    [InlineData("27,50", 27.50)]
    [InlineData("1.234,50", 1234.50)]
    [InlineData("1234.5", 1234.5)]
    [InlineData("1 234,5", 1234.5)]
    [InlineData("₺27", 27)]
    [InlineData("27 TL", 27)]
    [InlineData("1,234", 1.234)]
    public void Price_cells_read_turkish_and_english_notation(string cell, double expected)
    {
        // The cell is quoted so commas and spaces stay in one field.
        var row = Assert.Single(Preview($"Ürün;Porsiyon;Fiyat\nAyran;;\"{cell}\""));

        Assert.Equal((decimal)expected, row.New);
        Assert.Equal(101, row.PortionId);
    }

    /// <summary>
    /// A name/portion pair matching two products is skipped, not guessed. Zero is a price;
    /// negative, empty or text is not. Names match case-insensitively and "normal" matches an empty
    /// portion.
    /// </summary>
    [Theory]
    [InlineData("Yok;;10;", "Bulunamadı (atlanır)", 0, 10)]
    [InlineData("Çay;;11;", "Bulunamadı (atlanır)", 0, 11)]        // same name/portion twice
    [InlineData("Ayran;;abc;", "Geçersiz fiyat (atlanır)", 101, null)]
    [InlineData("Ayran;;-5;", "Geçersiz fiyat (atlanır)", 101, null)]
    [InlineData("Ayran;;;", "Geçersiz fiyat (atlanır)", 101, null)]
    [InlineData("Ayran;;0;", "Güncellenecek", 101, 0)]             // zero is a valid price
    [InlineData("ayran;normal;25;", "Aynı", 101, 25)]
    [InlineData("Başka ad;;70;103", "Güncellenecek", 103, 70)]    // portion number wins over name
    [InlineData("Ayran;;30;999", "Güncellenecek", 101, 30)]        // unknown number falls back to name
    public void Each_row_reports_its_match_and_price_state(string line, string state, int portionId, int? price)
    {
        var rows = Preview("Ürün;Porsiyon;Fiyat;Porsiyon No\n;;;\n" + line);

        var row = Assert.Single(rows);
        Assert.Equal((3, state, portionId, (decimal?)price), (row.Line, row.State, row.PortionId, row.New));
        Assert.Equal(state == "Güncellenecek", row.WillApply);
    }

    [Theory]
    [InlineData("Kategori;Porsiyon;Fiyat\nİçecek;;27")]
    [InlineData("Ürün;Porsiyon;Tutar\nAyran;;27")]
    public void Header_without_product_and_price_columns_is_refused(string text)
    {
        // Both a product and a price column are required. "Tutar" is not taken as the price.
        Assert.Throws<InvalidDataException>(() => Preview(text));
    }

    /// <summary>
    /// The separator comes from the header: ';', ',' or tab. With ',' the decimal comma must be
    /// quoted.
    /// </summary>
    [Theory]
    [InlineData("Ürün;Fiyat\nŞalgam;32,5", false)]
    [InlineData("Ürün,Fiyat\nŞalgam,\"32,5\"", false)]
    [InlineData("Ürün\tFiyat\nŞalgam\t32,5", false)]
    [InlineData("Ürün;Fiyat\nŞalgam;32,5", true)]       // Windows-1254 from Turkish Excel
    public void Separator_and_encoding_are_detected(string text, bool ansi)
    {
        // Needed before code page 1254 can be loaded on .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var row = Assert.Single(Preview(text, ansi ? Encoding.GetEncoding(1254) : null));

        Assert.Equal((106, 32.5m, "Güncellenecek"), (row.PortionId, row.New, row.State));
    }
}
