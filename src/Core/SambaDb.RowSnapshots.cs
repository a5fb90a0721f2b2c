using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Tablo satırlarının anlık görüntüsü (geri alma için).
/// </summary>
public sealed partial class SambaDb
{
    /// <summary>
    /// Reads every row of <paramref name="table"/> that matches <paramref name="where"/>
    /// into a snapshot. Row-version columns are skipped.
    /// </summary>
    private static async Task<List<RowSnap>> SnapshotRowsAsync(
        string table, string where, SqlConnection c, (string, object)[] ps, CancellationToken ct)
    {
        var rows = new List<RowSnap>();
        await using var cmd = new SqlCommand(
            "SELECT * FROM [" + (table ?? "").Replace("]", "]]") + "] WHERE " + where, c);
        foreach (var (name, value) in ps)
            cmd.Parameters.AddWithValue(name, value);

        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            var snap = new RowSnap { Table = table };
            for (int i = 0; i < rd.FieldCount; i++)
            {
                var type = rd.GetDataTypeName(i).ToLowerInvariant();
                if (type is "timestamp" or "rowversion")
                    continue;
                snap.Cols.Add(ColVal.From(rd.GetName(i), rd.IsDBNull(i) ? null : rd.GetValue(i)));
            }
            rows.Add(snap);
        }
        return rows;
    }
}
