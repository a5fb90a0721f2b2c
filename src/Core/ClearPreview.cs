/*
 * Holds the data objects a management tool passes around. They carry options and a preview summary
 * for clearing data, dashboard figures, table column and entity metadata, price grid rows with
 * their edits, and rule rows. Apart from a few derived read-only properties and one lookup helper,
 * these types only store values that other code fills in.
 */
namespace EvvoBex.Yonetim.Core;

public sealed class ClearOptions
{
    /// <summary>
    /// All four flags default to true, so a freshly created instance selects every cleanup group
    /// until a caller turns some off.
    /// </summary>
    public bool Stock { get; set; } = true;
    public bool EntityStates { get; set; } = true;
    public bool Tasks { get; set; } = true;
    public bool ResetNumerators { get; set; } = true;

    /// <summary>Serbest durum adi (istege bagli).</summary>
    public string? FreeState { get; set; }
}

/// <summary>
/// Temizlik oncesi on izleme ozeti.
/// </summary>
public sealed class ClearPreview
{
    public string Database { get; set; } = "";
    public DateTime? FirstTicket { get; set; }
    public DateTime? LastTicket { get; set; }
    public int OpenTickets { get; set; }
    public decimal OpenAmount { get; set; }
    /// <summary>
    /// Each entry pairs a group label and table name with that table's row count.
    /// </summary>
    public List<(string Group, string Table, long Rows)> Items { get; } = new();
    public List<string> OtherSessions { get; } = new();
    public bool SessionsVisible { get; set; }
    public List<string> StatusStates { get; } = new();
    public string? SuggestedFreeState { get; set; }
}

public sealed class DashboardData
{
    public int TodayTickets { get; set; }
    public decimal TodayTotal { get; set; }
    public int OpenTickets { get; set; }
    public decimal OpenAmount { get; set; }
    public decimal YesterdayTotal { get; set; }
    public DateTime? WorkPeriodStart { get; set; }
    public bool WorkPeriodOpen { get; set; }
    public List<(string Name, decimal Amount)> TodayPayments { get; } = new();
    public List<(string Product, decimal Quantity, decimal Amount)> TodayTop { get; } = new();
    public List<(DateTime Day, decimal Total)> Last7 { get; } = new();
}

public sealed record ColInfo(string Name, string Type, bool Nullable, bool Identity, int MaxLength);

public sealed record EntityField(string Name, int FieldType, string Format, bool Hidden);

public sealed class EntityTypeInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string EntityName { get; init; } = "";
    public string PrimaryField { get; init; } = "";
    public int Count { get; init; }
    public List<EntityField> Fields { get; } = new();
    /// <summary>
    /// Formats as the name followed by the count in parentheses, for example "Masa (12)".
    /// </summary>
    public override string ToString() => $"{Name} ({Count})";
}

public sealed class EntityRow
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Notes { get; init; } = "";
    public List<KeyValuePair<string, string>> Data { get; init; } = new();
    public string Preview { get; init; } = "";
    /// <summary>
    /// Matches the key ignoring case and returns the first match. When no key matches,
    /// FirstOrDefault yields a default pair whose Value is null, so the method returns null.
    /// </summary>
    public string? Get(string field) => Data.FirstOrDefault(d => d.Key.Equals(field, StringComparison.OrdinalIgnoreCase)).Value;
}

/// <summary>
/// Prices ignores case when looking up tags, so "Paket" and "paket" address the same entry.
/// </summary>
public sealed class PriceGridRow
{
    public int PortionId { get; init; }
    public string Product { get; init; } = "";
    public string Portion { get; init; } = "";
    public string Group { get; init; } = "";
    /// <summary>Etiket -> (Id, Fiyat)</summary>
    public Dictionary<string, (int Id, decimal Price)> Prices { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record PriceChange(int PortionId, string Tag, decimal? NewPrice);

public sealed class RuleRow
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string EventName { get; init; } = "";
    /// <summary>
    /// Recomputed on every read by passing EventName to SambaDb.EventTr.
    /// </summary>
    public string Event => SambaDb.EventTr(EventName);
    public string Constraints { get; init; } = "";
    public List<string> Actions { get; } = new();
    public int Maps { get; init; }
    public int SortOrder { get; init; }
    /// <summary>
    /// Joins actions in list order, for example ["A","B"] gives "A → B". An empty list gives an
    /// empty string.
    /// </summary>
    public string ActionsText => string.Join(" → ", Actions);
    /// <summary>
    /// Active and StateText share the same test, so a Maps value of zero or less counts as inactive
    /// and shows the "eşlemesi yok" text.
    /// </summary>
    public bool Active => Maps > 0;
    public string StateText => Maps > 0 ? "Çalışıyor" : "Kapalı (eşlemesi yok)";
}
