/*
 * Moves one screen-menu category a step earlier or later within its menu by swapping its SortOrder
 * with the nearest neighbour's, all inside one transaction. It reads the category, finds the
 * adjacent row by (SortOrder, Id) order, writes both values and commits.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    /// <summary>
    /// A negative dir moves the category earlier; zero or positive moves it later.
    /// </summary>
    public async Task ReorderScreenMenuCategoryAsync(int categoryId, int dir, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            int menuId; int sort; int neighborId; int neighborSort;
            await using (var cmd = new SqlCommand(
                "SELECT ScreenMenuId, Id, SortOrder FROM ScreenMenuCategories WHERE Id=@id", conn, (SqlTransaction)tx))
            {
                cmd.Parameters.AddWithValue("@id", categoryId);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                // An unknown category id rolls back and returns without error.
                if (!await r.ReadAsync(ct)) { await r.CloseAsync(); await tx.RollbackAsync(ct); return; }
                menuId = r.GetInt32(0); categoryId = r.GetInt32(1); sort = r.GetInt32(2);
                await r.CloseAsync();
            }
            // Ties on SortOrder are broken by Id. With ids 3 and 7 both at 5, moving 7 earlier
            // picks 3.
            string sql = dir < 0
                ? "SELECT TOP 1 Id, SortOrder FROM ScreenMenuCategories WHERE ScreenMenuId=@m AND (SortOrder<@s OR (SortOrder=@s AND Id<@i)) ORDER BY SortOrder DESC, Id DESC"
                : "SELECT TOP 1 Id, SortOrder FROM ScreenMenuCategories WHERE ScreenMenuId=@m AND (SortOrder>@s OR (SortOrder=@s AND Id>@i)) ORDER BY SortOrder ASC, Id ASC";
            await using (var cmd = new SqlCommand(sql, conn, (SqlTransaction)tx))
            {
                cmd.Parameters.AddWithValue("@m", menuId);
                cmd.Parameters.AddWithValue("@s", sort);
                cmd.Parameters.AddWithValue("@i", categoryId);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                // No neighbour means the category is already first or last, so nothing changes.
                if (!await r.ReadAsync(ct)) { await r.CloseAsync(); await tx.RollbackAsync(ct); return; }
                neighborId = r.GetInt32(0); neighborSort = r.GetInt32(1);
                await r.CloseAsync();
            }
            // Swapping two equal values would change nothing. With both at 5 and dir -1, the
            // category gets 4 and the neighbour keeps 5.
            if (sort == neighborSort) neighborSort = dir < 0 ? sort - 1 : sort + 1;
            await ExecAsync(conn, (SqlTransaction)tx, "UPDATE ScreenMenuCategories SET SortOrder=@s WHERE Id=@id",
                ("@s", neighborSort), ("@id", categoryId), ct);
            await ExecAsync(conn, (SqlTransaction)tx, "UPDATE ScreenMenuCategories SET SortOrder=@s WHERE Id=@id",
                ("@s", sort), ("@id", neighborId), ct);
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }
}
