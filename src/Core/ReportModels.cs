/*
 * Records and one class that carry a finished sales report. SalesReport holds scalar totals
 * alongside RepRow tables, one for each breakdown, and a list of RepLine details for gifts and
 * voids. It works out the average, discounts, services and payment total from those values when
 * they are read, so these always match the current contents. The lists are get-only and created
 * empty, so a report builder fills them with Add rather than replacing them.
 */
namespace EvvoBex.Yonetim.Core;

/// <summary>Satır tablosu (ürün/hesaplama/ödeme/grup/kullanıcı/saat/gün/fiş tipi/hediye-iptal).</summary>
public sealed record RepRow(string Name, decimal Qty, decimal Amount, string Extra = "");

/// <summary>Hediye ikramları / iptaller satır detayı.</summary>
public sealed record RepLine(DateTime Time, string TicketNo, string Product, decimal Qty, decimal Amount, string User, string State);

/// <summary>Satış raporu; Raporlar ekranının sekmelerini besler.</summary>
public sealed class SalesReport
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int Tickets { get; set; }
    public decimal Total { get; set; }
    /// <summary>Brüt Toplam — Toplam + Hesaplamalar (özel hesaplama = otomatik indirim) + Hediye Toplamı.</summary>
    public decimal Gross { get; set; }
    public decimal GiftAmount { get; set; }
    public decimal GiftQty { get; set; }
    /// <summary>İptaller — CalculatePrice=0 ve DecreaseInventory=0 olan siparişler.</summary>
    public decimal VoidAmount { get; set; }
    public decimal VoidQty { get; set; }
    public int OpenTickets { get; set; }
    public decimal OpenAmount { get; set; }
    /// <summary>
    /// Discounts and Services read this list each time they are used, so rows added later are
    /// included in both.
    /// </summary>
    public List<RepRow> Calculations { get; } = new();
    public List<RepRow> Payments { get; } = new();
    public List<RepRow> Products { get; } = new();
    public List<RepRow> Groups { get; } = new();
    public List<RepRow> Users { get; } = new();
    public List<RepRow> TicketTypes { get; } = new();
    public List<RepRow> Hourly { get; } = new();
    public List<RepRow> Daily { get; } = new();
    public List<RepLine> GiftVoidLines { get; } = new();
    /// <summary>
    /// Returns 0 when there are no tickets, which avoids dividing by zero; for example, Total 250
    /// over 4 Tickets gives 62.5.
    /// </summary>
    public decimal Average => Tickets == 0 ? 0m : Total / Tickets;
    /// <summary>
    /// Only negative amounts are summed here and only positive ones in Services, so zero rows fall
    /// in neither; for example, amounts -10, 5 and -2 give Discounts -12 and Services 5.
    /// </summary>
    public decimal Discounts => Calculations.Where(c => c.Amount < 0).Sum(c => c.Amount);
    public decimal Services => Calculations.Where(c => c.Amount > 0).Sum(c => c.Amount);
    public decimal PaymentTotal => Payments.Sum(p => p.Amount);
}
