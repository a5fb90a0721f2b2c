using EvvoBex.Yonetim.Core;
using Xunit;

namespace EvvoBex.Yonetim.Tests;

public sealed class TemplatePreviewTests
{
    // PrevLine's TextAlign/Weight and its ToString touch WPF types, so only its plain fields are compared.
    private static List<(string, PrevAlign, bool, double)> Lines(string template, int width, out List<string> unknown) =>
        TemplatePreview.Render(template, width, out unknown).Select(l => (l.Text, l.Align, l.Bold, l.Scale)).ToList();

    [Fact]
    public void Ticket_template_renders_sample_ticket_lines()
    {
        const string template = """
            [LAYOUT]
            -- yorum satırı
            <T>Adisyon
            [<L00>Masa: {TABLE NAME}]
            [<L00>Garson: {GARSON}]
            <F>=
            {ORDERS}
            <EB>
            <J00>Toplam:|{TICKET TOTAL}
            <DB>
            <C00>Afiyet olsun
            [ORDERS]
            <J00>{QUANTITY} {NAME}|{LINE TOTAL}
            """;

        // Justified lines are padded to the full width: "2 Lahmacun" (10) + 4 spaces + "120,00"
        // (6) = 20.
        var lines = Lines(template, 20, out var unknown);

        // The "--" comment line yields nothing. <T> gives a centred, bold line at 1.5 scale, and
        // <F> repeats its character across the width.
        Assert.Equal(new List<(string, PrevAlign, bool, double)>
        {
            ("Adisyon", PrevAlign.Center, true, 1.5),
            ("Masa: Masa 5", PrevAlign.Left, false, 1),
            ("====================", PrevAlign.Left, false, 1),
            ("2 Lahmacun    120,00", PrevAlign.Left, false, 1),
            ("1 Adana Kebap 280,00", PrevAlign.Left, false, 1),
            ("2 Ayran        50,00", PrevAlign.Left, false, 1),
            ("Toplam:       426,00", PrevAlign.Left, true, 1),
            ("Afiyet olsun", PrevAlign.Center, false, 1),
        }, lines);
        // GARSON is reported as unknown, and its bracketed line is left out while the Masa line
        // stays.
        Assert.Equal(new[] { "GARSON" }, unknown);
    }

    [Theory]
    [InlineData("<J10>A|B", 66, 45, 1.45)]   // enlarged text fits width / 1.45 = 45.5, cut down (66 / 1.5 = 44)
    [InlineData("<J11>A|B", 5, 8, 1.45)]     // never narrower than 8
    public void Enlarged_justified_lines_use_a_narrower_width(string line, int width, int length, double scale)
    {
        var (text, _, _, s) = Assert.Single(Lines(line, width, out _));

        Assert.Equal(length, text.Length);
        Assert.Equal(("A", 'B', scale), (text[..1], text[^1], s));
    }

    [Fact]
    public void Orders_placeholder_without_an_orders_section_lists_each_sample_order()
    {
        var lines = Lines("{ORDERS}", 30, out var unknown);

        // Without an [ORDERS] section each order becomes "- " plus quantity and name, with the
        // price at the end. Splitting on a double space drops the padding.
        Assert.Equal(new[] { "- 2 Lahmacun", "- 1 Adana Kebap", "- 2 Ayran" }, lines.Select(l => l.Item1.Split("  ")[0]));
        Assert.EndsWith("120,00", lines[0].Item1);
        Assert.Empty(unknown);
    }
}
