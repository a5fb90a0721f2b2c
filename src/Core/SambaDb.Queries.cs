/*
 * Extends SambaDb with database helpers and a lookup. Two static overloads run a parameterized
 * scalar query on a connection the caller supplies, one of them inside the caller's transaction. A
 * static row query reads Id and Price pairs from a named table. An instance method opens its own
 * connection and transaction to update or insert a portion's untagged price. A dictionary maps
 * rule event names to Turkish labels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Bağlantı dizesiyle tek sorgular, etiketsiz fiyat güncellemesi ve kural olay adları.
/// </summary>
public sealed partial class SambaDb
{
    /// <summary>
    /// Returns the first column of the first row. A database NULL comes back as null, and
    /// ExecuteScalarAsync also gives null when no row matches. Parameter types are inferred from
    /// each value.
    /// </summary>
    public static async Task<object?> QueryScalarAsync(string sql,
        SqlConnection c, CancellationToken ct,
        params (string name, object val)[] ps)
    {
        await using var cmd = new SqlCommand(sql, c);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        var o = await cmd.ExecuteScalarAsync(ct);
        return o == DBNull.Value ? null : o;
    }

    /// <summary>
    /// Same as the overload above, but the command is enlisted in tx, which SqlClient requires
    /// while that transaction is open on the connection.
    /// </summary>
    public static async Task<object?> QueryScalarAsync(string sql,
        SqlConnection c, SqlTransaction tx, CancellationToken ct,
        params (string name, object val)[] ps)
    {
        await using var cmd = new SqlCommand(sql, c, tx);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        var o = await cmd.ExecuteScalarAsync(ct);
        return o == DBNull.Value ? null : o;
    }

    /// <summary>
    /// Returns the previous untagged price, or null when none existed and a row was inserted. For
    /// example, if portion 5 was 12.50 and newPrice is 15, the call writes 15 and returns 12.50.
    /// </summary>
    public async Task<decimal?> UpdatePlainPriceAsync(int portionId, decimal newPrice, CancellationToken ct)
    {
        // A negative price is rejected before any connection opens. Zero is allowed.
        if (newPrice < 0) throw new ArgumentException("Fiyat negatif olamaz.");
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            decimal? old = null;
            await using (var cmd = new SqlCommand(
                "SELECT TOP 1 Id, Price FROM MenuItemPrices WHERE MenuItemPortionId=@p AND PriceTag IS NULL", c, tx))
            {
                cmd.Parameters.AddWithValue("@p", portionId);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                int? id = null;
                // TOP 1 means only one untagged row is read and later updated.
                if (await r.ReadAsync(ct)) { id = r.GetInt32(0); old = r.GetDecimal(1); }
                // The reader must be closed before the UPDATE or INSERT runs on the same
                // connection. Otherwise it would stay open until the end of the using block.
                await r.CloseAsync();
                if (id is int pid)
                {
                    await using var up = new SqlCommand("UPDATE MenuItemPrices SET Price=@v WHERE Id=@id", c, tx);
                    up.Parameters.AddWithValue("@v", newPrice); up.Parameters.AddWithValue("@id", pid);
                    await up.ExecuteNonQueryAsync(ct);
                }
                else
                {
                    await using var ins = new SqlCommand(
                        "INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (@p, NULL, @v)", c, tx);
                    ins.Parameters.AddWithValue("@p", portionId);
                    ins.Parameters.AddWithValue("@v", newPrice);
                    await ins.ExecuteNonQueryAsync(ct);
                }
            }
            // Runs in the same transaction, so it commits or rolls back together with the price
            // write.
            await TouchPortionItemAsync(c, tx, portionId, ct);
            await tx.CommitAsync(ct);
            return old;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Köşeli parantezli tablo/kolon adı.</summary>
    private static string SafeIdent(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Keys match case-insensitively, so "ticketcreated" finds the same label.
    /// </summary>
    private static readonly Dictionary<string, string> EventNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AutomationCommandExecuted"] = "Otomasyon komutu çalıştırıldı",
        ["TicketCreated"] = "Adisyon oluşturuldu",
        ["TicketOpened"] = "Adisyon açıldı",
        ["TicketClosing"] = "Adisyon kapanıyor",
        ["OrderAdded"] = "Sipariş eklendi",
        ["PaymentProcessed"] = "Ödeme alındı",
        ["WorkPeriodStarted"] = "Gün başlatıldı",
        ["WorkPeriodEnded"] = "Gün sonu yapıldı",
        ["UserLoggedIn"] = "Kullanıcı giriş yaptı",
        ["UserLoggedOut"] = "Kullanıcı çıkış yaptı",
        ["ApplicationStarted"] = "Program başladı",
    };

    /// <summary>Kural olayının Türkçe adı; bilinmeyen olay kendi adıyla.</summary>
    public static string EventTr(string eventName) => EventNames.TryGetValue(eventName ?? "", out var t) ? t : eventName ?? "";

    /// <summary>
    /// The where text is inserted as-is, so values must be passed through ps. The table needs an
    /// int Id and a decimal Price column, and a NULL Price is read as 0.
    /// </summary>
    public static async Task<List<RowSnap>> QueryRowsAsync(string table, string where,
        SqlConnection c, CancellationToken ct,
        params (string name, object val)[] ps)
    {
        // SafeIdent wraps the table name in brackets and doubles any closing bracket, so "A]B"
        // becomes "[A]]B]".
        var sql = $"SELECT Id, ISNULL(Price,0) FROM {SafeIdent(table)} WHERE {where}";
        await using var cmd = new SqlCommand(sql, c);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<RowSnap>();
        while (await r.ReadAsync(ct))
            list.Add(new RowSnap(r.GetInt32(0), r.GetDecimal(1)));
        return list;
    }
}
