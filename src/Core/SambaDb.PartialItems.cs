using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Each flag selects one data group to clear.
/// </summary>
public sealed class ClearOptions
{
    public bool SalesAndKitchen { get; set; }
    public bool Customers       { get; set; }
    public bool CashAccounts    { get; set; }
    public bool Stock           { get; set; }
    public bool Prices          { get; set; }
    public bool Catalog         { get; set; }
    public bool Products        { get; set; }
    public bool Users           { get; set; }

    /// <summary>
    /// False when no group is selected.
    /// </summary>
    public bool Any => SalesAndKitchen || Customers || CashAccounts || Stock || Prices || Catalog || Products || Users;
}

public sealed record ClearPreview(
    List<(string Table, string Label, long Rows)> Tables,
    bool MutfakDbVar,
    long MutfakRows,
    List<string> Warnings)
{
    /// <summary>
    /// True if any table, or the kitchen database count, has rows to delete.
    /// </summary>
    public bool Any => Tables.Any(t => t.Rows > 0) || MutfakRows > 0;
    /// <summary>
    /// Total row count across all previewed tables plus the kitchen rows.
    /// </summary>
    public long Toplam => Tables.Sum(t => t.Rows) + MutfakRows;
}

public sealed record ClearResult(List<(string Table, long Rows)> Silinen, long MutfakSilinen);
