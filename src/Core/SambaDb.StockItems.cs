/*
 * Reads work period and stock data from SQL Server for the SambaDb class, and adds a helper that
 * runs a four-parameter command inside a caller's transaction. Each read method opens its own
 * connection through OpenAsync and disposes it, along with the command and reader, when it
 * finishes.
 */
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    private static async Task ExecTxAsync(string sql, SqlConnection c, SqlTransaction tx,
        (string name, object value) p1, (string name, object value) p2,
        (string name, object value) p3, (string name, object value) p4, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, c, tx);
        // Exactly four parameters are always added, and the command joins the caller's
        // transaction, which the caller must commit or roll back.
        foreach (var (name, value) in new[] { p1, p2, p3, p4 })
            cmd.Parameters.AddWithValue(name, value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Son çalışma dönemini okur.</summary>
    public async Task<(DateTime Start, DateTime End, bool IsOpen)?> GetLastWorkPeriodCutoffAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand("SELECT TOP 1 StartDate, EndDate FROM WorkPeriods ORDER BY Id DESC", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // With no WorkPeriods rows, there is no period and null is returned.
        if (!await r.ReadAsync(ct)) return null;
        var start = r.GetDateTime(0);
        var end = r.GetDateTime(1);
        // Equal start and end dates mark a still-open period, so its end becomes one minute past
        // the current local time.
        return start == end
            ? (start, DateTime.Now.AddMinutes(1), true)
            : (start, end, false);
    }

    /// <summary>Stok listesi, en son işlem fiyatıyla.</summary>
    public async Task<List<StockItem>> GetStockItemsAsync(CancellationToken ct = default)
    {
        // ISNULL turns missing text into empty strings so GetString never meets DBNull. Unit price
        // is TotalPrice divided by Quantity times Multiplier of the item's newest transaction; 2 ×
        // 6 units at 30 gives 2.5, and a zero product gives NULL instead of a division error.
        const string sql = """
            SET NOCOUNT ON;
            SELECT i.Id, ISNULL(i.Name,''), ISNULL(i.GroupCode,''), ISNULL(i.BaseUnit,''), ISNULL(i.TransactionUnit,''), i.TransactionUnitMultiplier,
                   ISNULL(i.Barcode,''), i.DefaultBaseUnitCost,
                   (SELECT COUNT(DISTINCT ri.RecipeId) FROM RecipeItems ri WHERE ri.InventoryItem_Id = i.Id),
                   (SELECT TOP 1 CASE WHEN t.Quantity * t.Multiplier = 0 THEN NULL ELSE t.TotalPrice / (t.Quantity * t.Multiplier) END
                      FROM InventoryTransactions t WHERE t.InventoryItem_Id = i.Id ORDER BY t.Date DESC, t.Id DESC)
            FROM InventoryItems i ORDER BY i.GroupCode, i.Name
            """;

        var list = new List<StockItem>();
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand(sql, c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new StockItem
            {
                Id = r.GetInt32(0), Name = r.GetString(1), GroupCode = r.GetString(2),
                BaseUnit = r.GetString(3), TransactionUnit = r.GetString(4), Multiplier = r.GetInt32(5),
                Barcode = r.GetString(6), DefaultCost = r.GetDecimal(7), RecipeCount = r.GetInt32(8),
                LastUnitPrice = r.IsDBNull(9) ? null : Math.Round(r.GetDecimal(9), 4),
            });
        return list;
    }
}
