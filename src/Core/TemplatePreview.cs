/*
 * Turns a print template into preview output built from fixed sample ticket data. Sections splits
 * the text into named blocks. Expand walks the LAYOUT block, replaces each line that is a single
 * {NAME} token with the named block repeated over sample orders, discounts or payments, and fills
 * tokens in the other lines. Render then maps the resulting tag-prefixed lines to PrevLine
 * records, and RenderHtml maps them to HTML. Both entry points return the names of tokens that
 * could not be resolved.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace EvvoBex.Yonetim.Core;

public sealed record PrevLine(string Text, PrevAlign Align, bool Bold, double Scale)
{
    public TextAlignment TextAlign => Align switch
    {
        PrevAlign.Center => TextAlignment.Center,
        PrevAlign.Right => TextAlignment.Right,
        _ => TextAlignment.Left
    };

    public FontWeight Weight => Bold ? FontWeights.Bold : FontWeights.Normal;

    /// <summary>
    /// Scale 1 gives 12.5, and the enlarged scale 1.45 gives 18.125.
    /// </summary>
    public double Size => 12.5 * Scale;
}

/// <summary>
/// Baskı şablonlarını örnek adisyon verisiyle önizleme satırlarına (PrevLine) veya HTML'e çevirir.
/// LAYOUT bölümündeki {BÖLÜM} satırları ilgili bölümle (ORDERS, DISCOUNTS, PAYMENTS) açılır;
/// [ ] içindeki satırlar yalnızca tüm token'ları dolu ise baskıya gider.
/// Etiketler: BX, C, L, R, F, J, T, EB/DB
/// </summary>
public static class TemplatePreview
{
    /// <summary>
    /// The tr-TR culture uses '.' to group thousands and ',' for decimals, so M(1234.5) yields
    /// "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo TR = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    private sealed record SampleOrder(decimal Qty, string Name, string Portion, decimal Price);
    /// <summary>
    /// The sample subtotal is 2*60 + 1*280 + 2*25 = 450, and the total after the fixed discount of
    /// 24 is 426.
    /// </summary>
    private static readonly SampleOrder[] Orders =
    [
        new(2, "Lahmacun", "Normal", 60m),
        new(1, "Adana Kebap", "Porsiyon", 280m),
        new(2, "Ayran", "Büyük", 25m),
    ];
    private static decimal SubTotal => Orders.Sum(o => o.Qty * o.Price);
    private const decimal Discount = 24m;
    private static decimal Total => SubTotal - Discount;

    private static string M(decimal v) => v.ToString("#,##0.00", TR);

    /// <summary>
    /// A header is a whole line inside single brackets that contains no brackets, angle brackets or
    /// braces, so "[ORDERS]" is a header while "[Total: {TOTAL}]" stays a conditional line.
    /// </summary>
    private static readonly Regex SectionRx =
        new(@"^\[([^\[\]<>{}]+)\]$", RegexOptions.Compiled);
    private static readonly Regex TokenRx = new(@"\{([^{}]+)\}", RegexOptions.Compiled);
    /// <summary>
    /// For "&lt;J00&gt;- x" the groups are tag "J", digits "00" and body "- x".
    /// </summary>
    private static readonly Regex TagRx = new(@"^<([A-Za-z]+)(\d*)>(.*)$", RegexOptions.Compiled);

    public static bool IsHtml(string template)
    {
        var s = template.ToLowerInvariant();
        return s.Contains("<html") || s.Contains("<div") || s.Contains("<table") ||
               s.Contains("<style") || s.Contains("<br");
    }

    private static Dictionary<string, List<string>> Sections(string template)
    {
        var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Lines before the first header belong to LAYOUT, and a repeated header appends to its
        // existing list. Header names match case-insensitively, and lines starting with "--" are
        // dropped as comments.
        var cur = "LAYOUT";
        sections[cur] = [];
        foreach (var raw in template.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            var m = SectionRx.Match(line.Trim());
            if (m.Success)
            {
                cur = m.Groups[1].Value.Trim();
                if (!sections.ContainsKey(cur)) sections[cur] = [];
            }
            else if (!line.TrimStart().StartsWith("--"))
                sections[cur].Add(line);
        }
        return sections;
    }

    private static string? TicketToken(string token)
    {
        // Names are uppercased with the invariant culture, so "müşteri" becomes "MÜŞTERI"; the
        // ENTITY NAME branch checks both that spelling and the plain ASCII one. Unknown names
        // return null.
        var n = token.Trim().ToUpperInvariant();
        var now = DateTime.Now;
        return n switch
        {
            "TICKET DATE" or "DATE" => now.ToString("dd.MM.yyyy", TR),
            "TICKET TIME" or "TIME" => now.ToString("HH:mm", TR),
            "TICKET NO" or "TICKET NUMBER" => "125",
            "PAYMENT TOTAL" or "TICKET TOTAL" or "TOTAL AMOUNT" => M(Total),
            "PLAIN TOTAL" or "TICKET SUB TOTAL" or "SUBTOTAL" or "TICKET PLAIN TOTAL" => M(SubTotal),
            "DISCOUNT TOTAL" => M(-Discount),
            "REMAINING AMOUNT" or "BALANCE" => M(0m),
            "TICKET USER" or "USER NAME" => "Ahmet",
            "DEPARTMENT" or "DEPARTMENT NAME" => "Restoran",
            "TERMINAL NAME" or "TERMINAL" => "Kasa",
            "TABLE NAME" => "Masa 5",
            _ when n.StartsWith("ENTITY NAME") =>
                (n.Contains("MÜŞTERI") || n.Contains("MUSTERI") ? "Ali Veli" : "Masa 5"),
            _ => null
        };
    }

    private static string? OrderToken(string token, SampleOrder o)
    {
        // These names are resolved before the ticket tokens in Fill, so TOTAL inside an order body
        // means the line total. For 2 x 60 that gives "120,00", and a quantity of 2 prints as "2".
        var n = token.Trim().ToUpperInvariant();
        return n switch
        {
            "QUANTITY" => o.Qty.ToString("0.##", TR),
            "NAME" or "ORDER NAME" or "MENU ITEM NAME" => o.Name,
            "PORTION" or "PORTION NAME" => o.Portion,
            "PRICE" => M(o.Price),
            "LINE TOTAL" or "TOTAL" or "TOTAL PRICE" => M(o.Qty * o.Price),
            "ORDER NUMBER" => "1",
            _ => null
        };
    }

    /// <summary>Bir satırdaki tokenları doldurur; eksik veya boş token varsa allFilled false olur.</summary>
    private static string Fill(string line, Func<string, string?> resolve, out bool allFilled,
        HashSet<string> unknown)
    {
        // The section resolver is asked first and the ticket tokens second. A null result records
        // the name as unknown and inserts nothing. An empty value also clears allFilled but is not
        // counted as unknown.
        var ok = true;
        var result = TokenRx.Replace(line, m =>
        {
            var key = m.Groups[1].Value;
            var val = resolve(key) ?? TicketToken(key);
            if (val == null) { ok = false; unknown.Add(key); return ""; }
            if (val.Length == 0) ok = false;
            return val;
        });
        allFilled = ok;
        return result;
    }

    private static List<string> Expand(string template, out HashSet<string> unknownOut)
    {
        var unknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        unknownOut = unknown;
        var sections = Sections(template);
        var outLines = new List<string>();

        var layout = sections.TryGetValue("LAYOUT", out List<string>? ly) ? ly : [];
        foreach (var raw in layout)
        {
            var line = raw.Trim();
            var tok = TokenRx.Match(line);
            // Only a line that consists of exactly one token counts as a reference to a section.
            if (tok.Success && tok.Value == line)
            {
                var name = tok.Groups[1].Value.Trim();
                var key = sections.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
                // If no block has that name and the name is not ORDERS, the line falls through to
                // normal filling. ORDERS with no block of its own uses a default single justified
                // line.
                if (key != null || name.Equals("ORDERS", StringComparison.OrdinalIgnoreCase))
                {
                    var body = key != null
                        ? sections[key]
                        : ["<J00>- {QUANTITY} {NAME}|{TOTAL PRICE}"];

                    if (name.StartsWith("ORDERS", StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole body is emitted once for each sample order, in array order.
                        foreach (var o in Orders)
                            ExpandBody(body, t => OrderToken(t, o));
                    }
                    else if (name.Equals("DISCOUNTS", StringComparison.OrdinalIgnoreCase))
                    {
                        ExpandBody(body, t => t.Trim().ToUpperInvariant() switch
                        {
                            "CALCULATION NAME" or "NAME" => "İskonto %5",
                            "CALCULATION AMOUNT" or "CALCULATION TOTAL" or "AMOUNT" => M(-Discount),
                            _ => null
                        });
                    }
                    else if (name.Equals("PAYMENTS", StringComparison.OrdinalIgnoreCase))
                    {
                        ExpandBody(body, t => t.Trim().ToUpperInvariant() switch
                        {
                            "PAYMENT NAME" or "NAME" => "Nakit",
                            "PAYMENT AMOUNT" or "AMOUNT" or "TENDERED AMOUNT" => M(Total),
                            "CHANGE AMOUNT" => M(0m),
                            _ => null
                        });
                    }
                    // The reference line itself is never output. A block whose name is not ORDERS,
                    // DISCOUNTS or PAYMENTS therefore expands to nothing.
                    continue;
                }
            }

            // Koşullu satır: en dıştaki [ ... ] tümü okunur (iç içe köşeli sayaç değil)
            if (line.StartsWith('[') && line.EndsWith(']') && line.Length > 2)
            {
                var row = line[1..^1];
                var res = Fill(row, _ => null, out var ok2, unknown);
                if (ok2) outLines.Add(res);
            }
            else
            {
                // The untrimmed line is used here, so leading spaces in plain layout lines are
                // kept.
                outLines.Add(Fill(raw, _ => null, out var ok, unknown));
            }
        }
        return outLines;

        // This local function appends to the outLines and unknown lists of the enclosing call.
        // Unlike layout lines, blank body lines are skipped.
        void ExpandBody(List<string> body, Func<string, string?> resolve)
        {
            foreach (var raw in body)
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith('[') && line.EndsWith(']') && line.Length > 2)
                {
                    var row = line[1..^1];
                    var res = Fill(row, resolve, out var ok2, unknown);
                    if (ok2) outLines.Add(res);
                    continue;
                }
                // An unconditional body line is kept even when some of its tokens are missing;
                // those tokens become empty.
                outLines.Add(Fill(raw, resolve, out _, unknown));
            }
        }
    }

    public static List<PrevLine> Render(string template, int width,
        out List<string> unknownTokens)
    {
        var lines = Expand(template ?? "", out var unknown);
        unknownTokens = unknown.ToList();
        var result = new List<PrevLine>();
        // Bold is carried from line to line and changes only on EB and DB.
        bool bold = false;

        foreach (var raw in lines)
        {
            var m = TagRx.Match(raw.TrimStart());
            if (!m.Success)
            {
                // Untagged lines that start with '<', such as "</b>", produce no preview line.
                if (raw.Trim().Length == 0) result.Add(new PrevLine("", PrevAlign.Left, bold, 1));
                else if (!raw.TrimStart().StartsWith('<')) result.Add(new PrevLine(raw, PrevAlign.Left, bold, 1));
                continue;
            }
            var tag = m.Groups[1].Value.ToUpperInvariant();
            var digits = m.Groups[2].Value;
            var body = m.Groups[3].Value;
            // Any non-zero digit enlarges the line, so "<J00>" gives 1.0 and "<J01>" gives 1.45.
            double scale = digits.Length > 0 && digits.Any(ch => ch != '0') ? 1.45 : 1.0;
            // Enlarged lines get fewer columns: a width of 42 becomes 28, and the result never
            // drops below 8.
            int w = scale > 1 ? Math.Max(8, (int)(width / 1.45)) : width;

            // Tags not listed here produce no line.
            switch (tag)
            {
                case "T":
                    // T is always centered, bold and at scale 1.5, whatever its digits are.
                    result.Add(new PrevLine(body.Trim(), PrevAlign.Center, true, 1.5));
                    break;
                case "C":
                    result.Add(new PrevLine(body.Trim(), PrevAlign.Center, bold, scale));
                    break;
                case "L":
                    result.Add(new PrevLine(body, PrevAlign.Left, bold, scale));
                    break;
                case "R":
                    result.Add(new PrevLine(body.Trim(), PrevAlign.Right, bold, scale));
                    break;
                case "J":
                    result.Add(new PrevLine(Justify(body, w), PrevAlign.Left, bold, scale));
                    break;
                case "F":
                    // F repeats the first body character, or '-' when the body is empty, across
                    // the full width. It ignores the bold state and the scale.
                    result.Add(new PrevLine(new string(body.Length > 0 ? body[0] : '-', width),
                        PrevAlign.Left, false, 1));
                    break;
                case "EB":
                    bold = true;
                    break;
                case "DB":
                    bold = false;
                    break;
                case "BX":
                    result.Add(new PrevLine("[ " + body.Trim() + " ]", PrevAlign.Center, true, scale));
                    break;
            }
        }
        return result;
    }

    private static string Justify(string text, int width)
    {
        // The first part is pushed left and the rest are joined with spaces and pushed right. With
        // "- 2 Lahmacun|120,00" and width 20, the gap is 20-12-6 = 2. A width that is too small
        // leaves a single space.
        var parts = text.Split('|').Select(p => p.Trim()).ToArray();
        if (parts.Length == 1) return parts[0];
        var head = parts[0];
        var rest = string.Join(" ", parts.Skip(1));
        var gap = width - head.Length - rest.Length;
        return gap < 1 ? head + " " + rest : head + new string(' ', gap) + rest;
    }

    public static string RenderHtml(string template, out List<string> unknownTokens)
    {
        var lines = Expand(template ?? "", out var unknown);
        unknownTokens = unknown.ToList();
        // This output has no bold state. EB and DB become raw <b> and </b> tags.
        var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\">" +
            "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><style>" +
            "body{font-family:Segoe UI,Arial;font-size:13px;margin:10px;}</style></head><body>");
        foreach (var raw in lines)
        {
            var m = TagRx.Match(raw.TrimStart());
            // Lines with no tag or another tag, including BX, are appended unchanged and not
            // encoded, so HTML written in the template passes through.
            if (!m.Success || m.Groups[1].Value.ToUpperInvariant() is not ("C" or "L" or "R" or "J" or "F"
                or "EB" or "DB" or "T"))
            {
                sb.Append(raw).Append('\n');
                continue;
            }
            var tag = m.Groups[1].Value.ToUpperInvariant();
            var body = System.Net.WebUtility.HtmlEncode(m.Groups[3].Value);
            var html = tag switch
            {
                "T" => "<div style='text-align:center;font-weight:bold;font-size:18px'>" + body + "</div>",
                "C" => "<div style='text-align:center'>" + body + "</div>",
                "R" => "<div style='text-align:right'>" + body + "</div>",
                "J" => "<div style='display:flex;justify-content:space-between'>" +
                    string.Join("", m.Groups[3].Value.Split('|').Select(p =>
                        "<span>" + System.Net.WebUtility.HtmlEncode(p.Trim()) + "</span>")) + "</div>",
                "F" => "<hr>",
                "EB" => "<b>",
                "DB" => "</b>",
                _ => "<div>" + body + "</div>"
            };
            sb.Append(html);
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }
}
