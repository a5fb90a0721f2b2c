/*
 * Display models for tickets: a list row with state and age text, order lines, and payment or
 * calculation amounts gathered into a detail object.
 */
namespace EvvoBex.Yonetim.Core;

public sealed class TicketRow
{
    public int Id { get; init; }
    public string Number { get; init; } = "";
    public string Entities { get; init; } = "";
    public string User { get; init; } = "";
    public DateTime Date { get; init; }
    public DateTime LastOrder { get; init; }
    public string TicketType { get; init; } = "";
    public string Department { get; init; } = "";
    public bool Closed { get; init; }
    public decimal Total { get; init; }
    public decimal Remaining { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// Closed takes priority, and an open ticket counts as unpaid only when Remaining is above
    /// zero.
    /// </summary>
    public string StateText => Closed ? "Kapalı" : (Remaining > 0 ? "Açık · ödenmedi" : "Açık");
    /// <summary>
    /// The minute count is cut down, not rounded, against the local clock; a ticket opened 90.7
    /// minutes ago shows "90 dk", and a closed one shows nothing.
    /// </summary>
    public string Minutes => Closed ? "" : $"{(int)(DateTime.Now - Date).TotalMinutes} dk";
}

public sealed record TicketOrder(
    string Name, string Portion, decimal Qty, decimal Price, decimal Total,
    bool Calc, bool Gift, string User, DateTime Time, string Tags)
{
    /// <summary>
    /// Only non-calculated orders get a label, which is chosen by Gift.
    /// </summary>
    public string Kind => !Calc ? (Gift ? "İkram" : "İptal") : "";
}

public sealed record TicketMoney(string Name, decimal Amount, DateTime? Time);

public sealed class TicketDetail
{
    public List<TicketOrder> Orders { get; } = new();
    public List<TicketMoney> Payments { get; } = new();
    public List<TicketMoney> Calculations { get; } = new();
    public string Tags { get; set; } = "";
}
