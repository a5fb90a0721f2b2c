namespace EvvoBex.Yonetim.Core;

/// <summary>
/// QtyOrCount holds a quantity or a count depending on the list. The Note field is always filled
/// with an empty string by the report query.
/// </summary>
public sealed record RepRow(string Key, decimal QtyOrCount, decimal Amount, string Note);
/// <summary>
/// Kind is "İkram" or "İptal/İade", with " · " and the GStatus value appended when that state is
/// present.
/// </summary>
public sealed record RepLine(DateTime When, string TicketNo, string Product, decimal Qty, decimal Amount,
    string User, string Kind);

public sealed class SalesReport
{
    /// <summary>
    /// From and To echo the requested range. To is exclusive.
    /// </summary>
    public DateTime From, To;
    public int Tickets, OpenTickets;
    public decimal Total, OpenAmount;
    public decimal Gross, GiftAmount, GiftQty, VoidAmount, VoidQty;
    public List<RepRow> Calculations { get; } = new();   // Hizmet: adet=işlem, tutar=hesaplanan tutar
    public List<RepRow> Payments { get; } = new();       // Tahsilat
    public List<RepRow> Products { get; } = new();       // En çok satan (adet, tutar)
    public List<RepRow> Groups { get; } = new();         // Mal grubu (adet, tutar)
    public List<RepRow> Users { get; } = new();          // Garson/kasiyer (fatura, tutar)
    public List<RepRow> TicketTypes { get; } = new();    // Fiş tipi (adet, tutar)
    public List<RepRow> Hourly { get; } = new();         // Saatlik (adet, tutar)
    public List<RepRow> Daily { get; } = new();          // Günlük (adet, tutar)
    public List<RepLine> GiftVoidLines { get; } = new(); // İkram / iade tek liste
}
