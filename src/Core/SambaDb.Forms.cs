/*
 * Reads and saves rows for a module described by a ModuleDef, with each save done in a single SQL
 * Server transaction. LoadRowsAsync runs a query and turns each result row into a DefRow.
 * SaveFormAsync first validates required fields, unique fields and the module's Validate hook. It
 * then inserts or updates the main row, saves each child table under the resulting row id, runs
 * AfterSave and commits.
 */
using System.Collections.Concurrent;
using System.Data;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    /// <summary>
    /// The query must return the integer Id first and then the cols in the same order; for cols
    /// ["Ad","Kod"], ordinals 1 and 2 are read into those keys.
    /// </summary>
    public async Task<List<DefRow>> LoadRowsAsync(SqlConnection c, SqlTransaction tx, string sql,
        (string Name, object? Value)[] ps, List<string> cols, CancellationToken ct)
    {
        var list = new List<DefRow>();
        await using var cmd = new SqlCommand(sql, c, tx);
        // Null parameter values are sent as DBNull.
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            var row = new DefRow { Id = rd.GetInt32(0) };
            for (int i = 0; i < cols.Count; i++)
                row.Values[cols[i]] = rd.IsDBNull(i + 1) ? null : rd.GetValue(i + 1);
            list.Add(row);
        }
        return list;
    }

    /// <summary>Form kaydı + çocuk tablolarını tek transaction'da yazar. Yeni kayıtta Id üretir.</summary>
    public async Task<(int Id, ChangeSet Changes, List<string> Notes)> SaveFormAsync(ModuleDef m,
        Dictionary<string, object?> values, int? id,
        Dictionary<string, List<ChildEdit>>? childEdits, CancellationToken ct)
    {
        var labelOf = m.Fields.ToDictionary(f => f.Column, f => f.Label, StringComparer.OrdinalIgnoreCase);
        var changes = new ChangeSet { Module = m.Key };
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // doğrulama
            var ctx = new DefHookContext
            {
                Connection = c, Transaction = tx, Values = values, Changes = changes,
                Db = this, Id = id ?? 0, IsNew = id == null
            };
            foreach (var f in m.Fields)
            {
                values.TryGetValue(f.Column, out var v);
                // A string of only spaces counts as empty, so "  " fails a Required field.
                bool bos = v == null || (v is string s && s.Trim().Length == 0);
                if (f.Required && bos) throw new InvalidOperationException($"'{f.Label}' boş bırakılamaz.");
                if (f.Unique && !bos && !f.Virtual)
                {
                    // Id<>@id keeps the record from matching itself, and a new record uses 0;
                    // m.Where limits the count to the module's own rows.
                    var dup = await DScalar(c, tx,
                        $"SELECT COUNT(*) FROM [{m.Table}] WHERE [{f.Column}]=@v AND Id<>@id"
                        + (m.Where != null ? $" AND ({m.Where})" : ""), ct,
                        ("@v", v is string text ? text.Trim() : v), ("@id", id ?? 0));
                    if (Convert.ToInt32(dup ?? 0) > 0)
                        throw new InvalidOperationException($"'{f.Label}' değeri \"{v}\" başka bir kayıtta kullanılıyor.");
                }
            }
            var vErr = m.Validate != null ? await m.Validate(ctx) : null;
            if (!string.IsNullOrEmpty(vErr)) throw new InvalidOperationException(vErr);

            int rowId;
            if (id == null)
            {
                if (m.BeforeInsert != null) await m.BeforeInsert(ctx);
                // InsertDefaults are copied case-insensitively and then overwritten by the
                // submitted values, so a default for "Aktif" is dropped if values has "aktif".
                var defaults = new Dictionary<string, object?>(m.InsertDefaults, StringComparer.OrdinalIgnoreCase);
                foreach (var kv in values) defaults[kv.Key] = kv.Value;
                rowId = await InsertRowAsync(c, tx, m.Table, defaults, changes, ct, labelOf);
                // The new id goes into ctx so that AfterInsert and AfterSave can see it.
                ctx.Id = rowId;
                if (m.AfterInsert != null) await m.AfterInsert(ctx);
            }
            else
            {
                rowId = id.Value;
                await UpdateRowAsync(c, tx, m.Table, rowId, values, changes, ct, labelOf);
            }

            // çocuk tablolar
            foreach (var child in m.Children)
            {
                List<ChildEdit>? edit = null;
                // edit stays null when no edits are given for this child key.
                childEdits?.TryGetValue(child.Key, out edit);
                await SaveChildrenAsync(c, tx, child, rowId, edit, id == null, changes, ct);
            }

            if (m.AfterSave != null) await m.AfterSave(ctx);
            await tx.CommitAsync(ct);
            return (rowId, changes, ctx.Notes);
        }
        catch
        {
            // Any failure, including a validation message, undoes every write and is rethrown
            // unchanged.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

}
