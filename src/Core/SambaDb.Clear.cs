/*
 * Empties transactional tables of the connected database in one transaction, but only after the
 * caller's typed name matches that database. It opens a connection, finds which tables exist,
 * checks any requested free table state, then walks ClearTables, deleting each included table that
 * exists. Numerators and entity states can then be reset in the same transaction, and each step's
 * label and affected row count is returned. Any failure rolls everything back and rethrows.
 */
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>İşlem verilerini tek transaction içinde temizleme.</summary>
public sealed partial class SambaDb
{
    public async Task<List<(string, long)>> ClearDataAsync(ClearOptions o, string? confirmDatabase, CancellationToken ct = default)
    {
        var result = new List<(string, long)>();
        await using var c = await OpenAsync(ct);
        // The name is trimmed and compared case-insensitively; a null confirmation fails the
        // check, so nothing is deleted.
        if (!string.Equals(c.Database, confirmDatabase?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Onay için yazılan ad ({confirmDatabase}) bağlı veritabanıyla ({c.Database}) aynı değil. Hiçbir şey silinmedi.");
        var existing = await ExistingTablesAsync(c, null, ct);
        // This check runs before the transaction starts, so an undefined state name aborts before
        // any row is touched.
        if (o.EntityStates && !string.IsNullOrWhiteSpace(o.FreeState) && existing.Contains("States"))
        {
            await using var check = new SqlCommand(
                "SELECT COUNT(*) FROM States WHERE GroupName = 'Status' AND StateType = 0 AND Name = @n", c);
            check.Parameters.AddWithValue("@n", o.FreeState);
            if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) == 0)
                throw new InvalidOperationException("\"" + o.FreeState + "\" adında bir masa durumu SambaPOS'ta tanımlı değil. Hiçbir şey silinmedi.");
        }
        // Stok temizlenmiyorsa stok belgelerine bağlı hesap hareketleri korunur.
        var keepStockDocs = !o.Stock && existing.Contains("InventoryTransactionDocuments");
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // Missing tables and excluded groups are skipped silently, so the result lists only
            // the statements that actually ran.
            foreach (var (label, table, group) in ClearTables)
            {
                if (!existing.Contains(table) || !Included(group, o)) continue;
                // With keepStockDocs, the three account tables lose only rows not linked to an
                // inventory document, so stock documents keep their account records; every other
                // table is emptied fully.
                var sql = table switch
                {
                    "AccountTransactionDocuments" when keepStockDocs =>
                        "DELETE FROM [AccountTransactionDocuments] WHERE Id NOT IN (SELECT AccountTransactionDocument_Id FROM InventoryTransactionDocuments WHERE AccountTransactionDocument_Id IS NOT NULL)",
                    "AccountTransactions" when keepStockDocs =>
                        "DELETE FROM [AccountTransactions] WHERE AccountTransactionDocumentId NOT IN (SELECT AccountTransactionDocument_Id FROM InventoryTransactionDocuments WHERE AccountTransactionDocument_Id IS NOT NULL)",
                    "AccountTransactionValues" when keepStockDocs =>
                        "DELETE FROM [AccountTransactionValues] WHERE AccountTransactionDocumentId NOT IN (SELECT AccountTransactionDocument_Id FROM InventoryTransactionDocuments WHERE AccountTransactionDocument_Id IS NOT NULL)",
                    _ => "DELETE FROM [" + table + "]",
                };
                // A timeout of 1800 seconds, which is 30 minutes, gives room for large deletes.
                await using var cmd = new SqlCommand(sql, c, tx) { CommandTimeout = 1800 };
                result.Add((label, await cmd.ExecuteNonQueryAsync(ct)));
            }
            if (o.ResetNumerators && existing.Contains("Numerators"))
            {
                await using var cmd = new SqlCommand("UPDATE Numerators SET Number = 0", c, tx);
                result.Add(("Numaratörler sıfırlandı", await cmd.ExecuteNonQueryAsync(ct)));
            }
            // Rows matching StatusRowFilter get the JSON built for the free state, and the updated
            // row count is reported.
            if (o.EntityStates && !string.IsNullOrWhiteSpace(o.FreeState) && existing.Contains("EntityStateValues"))
            {
                await using var cmd = new SqlCommand(
                    "UPDATE EntityStateValues SET EntityStates = @j WHERE " + StatusRowFilter, c, tx)
                { CommandTimeout = 300 };
                cmd.Parameters.AddWithValue("@j", FreeStateJson(o.FreeState));
                result.Add(("Masa durumu → \"" + o.FreeState + "\"", await cmd.ExecuteNonQueryAsync(ct)));
            }
            await tx.CommitAsync(ct);
            return result;
        }
        catch
        {
            // Rollback undoes every delete and update from this call before the original exception
            // propagates.
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
