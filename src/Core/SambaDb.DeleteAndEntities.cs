/*
 * Deletes records and entities inside a transaction and returns a ChangeSet holding snapshots of
 * the removed rows. UndoChangeSetAsync applies a ChangeSet in reverse on the caller's connection
 * and transaction. DescribeDeleteAsync and DescribeChangeSetConflictsAsync run the same checks and
 * reads inside a transaction that their finally block rolls back, so they only report. The entity
 * part reads entity types with their custom fields, searches entities, and lists automation rules
 * with their actions. It also saves entities, whose custom fields are kept in a JSON array of
 * Name/Value objects and merged field by field. Each public method that writes opens its own
 * connection and transaction, commits on success, and on any exception rolls back and rethrows.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    // ------------------------------------------------------------------
    // Silme
    // ------------------------------------------------------------------

    /// <summary>Kayıdı siler; bağımlı satırlarla birlikte tam bir değişim kümesi üretir —<br/>
    /// "Geri al" bunu olduğu gibi uygular. Kayıt başka yerde kullanılıyorsa<br/>
    /// hata verir, kayıt durduğu yerde kalır.</summary>
    public async Task<ChangeSet> DeleteDefAsync(ModuleDef m, int id, CancellationToken ct = default)
    {
        // The module key is stored so that UndoChangeSetAsync can find the module again through
        // ModuleCatalog.Find and repeat the blocker checks.
        var cs = new ChangeSet { Module = m.Key };
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // Blockers are checked in the same transaction before anything is read or written. Any
            // reason aborts the delete, and each reason goes on its own bullet line of the
            // message.
            var blockers = await DeleteBlockersAsync(c, tx, m, id, ct);
            if (blockers.Count > 0) throw new InvalidOperationException(
                "Silinemez, çünkü kullanımda:\n• " + string.Join("\n• ", blockers));

            // Silinecek kayıt + (tanımlıysa) kendi bağımlı derinliği — olduğu gibi kaydedilir.
            var cascade = await SnapWithCascadeAsync(c, tx, m.Table, new[] { id }, ct);
            // An empty snapshot means no row has this Id. The throw happens before the DELETE, so
            // the rollback in the catch block leaves nothing changed.
            if (cascade.Count == 0) throw new InvalidOperationException(
                "Kayıt bulunamadı (zaten silinmiş olabilir). Listeyi yenileyin.");
            // DescribeDeleteAsync treats the first snapshot as the record itself and the rest as
            // its dependents. Here all of them are kept, so undo can put back the whole set.
            cs.Deleted.AddRange(cascade);

            // Only the record's own row is deleted here by Id. The dependent rows exist in the
            // ChangeSet only as snapshots.
            await DExec(c, tx, $"DELETE FROM [{m.Table}] WHERE Id=@id", ct, ("@id", id));
            // The commit runs only after the snapshot and the delete have both succeeded. On
            // failure the catch block rolls back and rethrows the original exception, so no partly
            // filled ChangeSet is ever returned.
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }

        // The set holds only Deleted rows. Undo puts them back with their original Ids.
        return cs;
    }

    /// <summary>Silme öncesi kullanıcıya gösterilir: bağımlı satırlar varsa bunlar neler —<br/>
    /// adetleriyle; engellerse "silinemez" nedeni.</summary>
    public async Task<string> DescribeDeleteAsync(ModuleDef m, int id, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // The helpers take a transaction, so one is opened even for this read-only preview and
        // then rolled back in finally.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            var blockers = await DeleteBlockersAsync(c, tx, m, id, ct);
            // The "ENGEL:" prefix separates a refusal from the list of dependents. When a blocker
            // exists, the cascade is never read.
            if (blockers.Count > 0) return "ENGEL:\n• " + string.Join("\n• ", blockers);
            var casc = await SnapWithCascadeAsync(c, tx, m.Table, new[] { id }, ct);
            // Skip(1) drops the record itself. The remaining snapshots are grouped by table and
            // each group is counted, using the TableTr display name or else the raw table name.
            // Example: two rows from table A and one from B give "2 A', 1 B".
            var parts = casc.Skip(1).GroupBy(s => s.Table)
                .Select(g => $"{g.Count()} {(TableTr.TryGetValue(g.Key, out var tr) ? tr : g.Key)}");
            var s = string.Join(", ", parts);
            // An empty string means there are no dependents to warn about.
            return s.Length == 0 ? "" : "Birlikte silinecek alt kayıtlar: " + s;
        }
        finally
        {
            await tx.RollbackAsync(ct); // DB'ye dokunulmadı — yalnız okundu
        }
    }



    // ------------------------------------------------------------------
    // "Geri al" — değişim kümesini geri uygular
    // ------------------------------------------------------------------

    /// <summary>Kaydedilmiş bir değişim kümesini geri uygular: eklenenleri ters sırayla<br/>
    /// siler (kullanımdaysa reddeder), değişenleri eski haline döndürür, silinenleri<br/>
    /// aynı numarayla geri ekler.</summary>
    private async Task<string> UndoChangeSetAsync(SqlConnection c, SqlTransaction tx, ChangeSet cs, CancellationToken ct)
    {
        // m is null when the catalog has no such module key. In that case step 2 deletes inserted
        // rows without any blocker check.
        var m = ModuleCatalog.Find(cs.Module);
        int removed = 0, restored = 0, reinserted = 0;

        // 1) Id'siz eklenen satırlar: tüm sütun değerleriyle eşleşerek silinir.
        foreach (var row in cs.InsertedRaw)
        {
            // Every column is matched. Null values use IS NULL because "=NULL" never matches.
            // Example: A=5 and B=null give "[A]=@w0 AND [B] IS NULL", and one parameter per column
            // is still passed. Identical duplicate rows are all deleted by this match.
            var where = string.Join(" AND ", row.Cols.Select((x, i) => x.V == null ? $"[{x.N}] IS NULL" : $"[{x.N}]=@w{i}"));
            removed += await DExec(c, tx, $"DELETE FROM [{row.Table}] WHERE {where}", ct,
                row.Cols.Select((x, i) => ("@w" + i, x.ToValue())).ToArray());
        }

        // 2) Eklenenler: ters sırayla (önce alt kayıtlar — FK bütünlüğü)
        for (int i = cs.Inserted.Count - 1; i >= 0; i--)
        {
            var t = cs.Inserted[i];
            // Only rows of the module's own table are checked for usage. Rows in other tables are
            // deleted without a check.
            if (m != null && t.T.Equals(m.Table, StringComparison.OrdinalIgnoreCase))
            {
                // Throwing here does not roll back inside this method. The exception reaches
                // whoever opened tx, and that caller must roll back.
                var blockers = await DeleteBlockersAsync(c, tx, m, t.Id, ct);
                if (blockers.Count > 0)
                    throw new InvalidOperationException(
                        "Eklenen kayıt artık kullanımda olduğu için geri alınamaz:\n• " + string.Join("\n• ", blockers));
            }
            removed += await DExec(c, tx, $"DELETE FROM [{t.T}] WHERE Id=@id", ct, ("@id", t.Id));
        }

        // 3) Değişenler: kayıt hâlâ varsa eski haline döndürülür
        foreach (var row in cs.Updated)
        {
            // A null scalar counts as 0. A row that is gone is skipped and not counted in
            // restored.
            if (Convert.ToInt32(await DScalar(c, tx, $"SELECT COUNT(*) FROM [{row.Table}] WHERE Id=@id", ct, ("@id", row.Id)) ?? 0) == 0)
                continue; // artık yoksa atlanır
            // The snapshot's stored column values are written back over the current row.
            await UpdateSnapAsync(c, tx, row, ct);
            restored++;
        }

        // 4) Silinenler: eski numarasıyla geri eklenir
        var withId = cs.Deleted.Where(r => r.Cols.Any(x => x.N.Equals("Id", StringComparison.OrdinalIgnoreCase))).ToList();
        reinserted += await InsertSnapsAsync(c, tx, withId, ct);
        // Id'siz tablolar: aynı satır yoksa tüm sütunlarıyla geri eklenir
        foreach (var row in cs.Deleted.Except(withId))
        {
            var where = string.Join(" AND ", row.Cols.Select((x, i) => x.V == null ? $"[{x.N}] IS NULL" : $"[{x.N}]=@w{i}"));
            var ps = row.Cols.Select((x, i) => ("@w" + i, x.ToValue())).ToArray();
            // An identical row that already exists is skipped, so running the undo again does not
            // duplicate it.
            if (Convert.ToInt32(await DScalar(c, tx, $"SELECT COUNT(*) FROM [{row.Table}] WHERE {where}", ct, ps) ?? 0) > 0)
                continue;
            // The same @w parameters that built the existence check also supply the INSERT values.
            await DExec(c, tx, $"INSERT INTO [{row.Table}] ({string.Join(", ", row.Cols.Select(x => $"[{x.N}]"))}) VALUES ({string.Join(", ", row.Cols.Select((_, i) => $"@w{i}"))})", ct, ps);
            reinserted++;
        }

        var parts = new List<string>();
        if (removed > 0) parts.Add($"{removed} eklenen kayıt kaldırıldı");
        if (restored > 0) parts.Add($"{restored} kayıt eski haline döndü");
        if (reinserted > 0) parts.Add($"{reinserted} silinen kayıt eski numarasıyla geri geldi");
        // The summary lists only non-zero counters. If all three counters are zero, it returns
        // "Değişiklik yoktu.".
        return parts.Count == 0 ? "Değişiklik yoktu." : string.Join(", ", parts) + ".";
    }

    /// <summary>Geri alma öncesi kullanıcıya uyarı: değişiklik uygulanamazsa neler eksik kalır.</summary>
    private async Task DescribeChangeSetConflictsAsync(SqlConnection c, ChangeSet cs, StringBuilder sb, CancellationToken ct)
    {
        // The transaction is opened on the caller's connection and is only read through. The
        // connection stays open for the caller.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            var m = ModuleCatalog.Find(cs.Module);
            foreach (var t in cs.Inserted)
            {
                // The same module-table rule as undo step 2 applies. Each blocker becomes its own
                // warning line.
                if (m != null && t.T.Equals(m.Table, StringComparison.OrdinalIgnoreCase))
                    foreach (var b in await DeleteBlockersAsync(c, tx, m, t.Id, ct))
                        sb.AppendLine("• Eklenen kayıt artık kullanımda: " + b + " (geri alma reddedilecek)");
            }
            // An updated row with no current snapshot is reported as deleted. Step 3 of undo would
            // skip it.
            foreach (var row in cs.Updated)
                if ((await DSnap(c, tx, row.Table, "Id=@id", ct, ("@id", row.Id))).FirstOrDefault() == null)
                    sb.AppendLine($"• {row.Table} #{row.Id} artık yok (silinmiş).");
            // Yalnız ilk silinen kaydın numarası denetlenir
            foreach (var row in cs.Deleted.Where(r => r.Cols.Any(x => x.N.Equals("Id", StringComparison.OrdinalIgnoreCase))).Take(1))
                if (Convert.ToInt32(await DScalar(c, tx, $"SELECT COUNT(*) FROM [{row.Table}] WHERE Id=@id", ct, ("@id", row.Id)) ?? 0) > 0)
                    sb.AppendLine($"• Silinen kaydın numarası (#{row.Id}) yeniden kullanılmış; o satır atlanır.");
        }
        finally { await tx.RollbackAsync(ct); } // yalnız tanı — DB'ye dokunulmadı
    }

    // ------------------------------------------------------------------
    // Varlıklar
    // ------------------------------------------------------------------

    /// <summary>Varlık tipleri ve özel alanları — EntityTypes + EntityCustomFields tablolarından.</summary>
    public async Task<List<EntityTypeInfo>> GetEntityTypesAsync(CancellationToken ct = default)
    {
        // Two queries run on one connection. The first builds the types with their entity counts,
        // and the second attaches custom fields to them.
        var list = new List<EntityTypeInfo>();
        await using var c = await OpenAsync(ct);
        // ISNULL turns NULL text into '' so GetString never meets DBNull. The entity count comes
        // from a correlated subquery.
        await using (var cmd = new SqlCommand("SELECT t.Id, ISNULL(t.Name,''), ISNULL(t.EntityName,''), ISNULL(t.PrimaryFieldName,''), (SELECT COUNT(*) FROM Entities e WHERE e.EntityTypeId=t.Id) FROM EntityTypes t ORDER BY t.SortOrder, t.Name", c))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                list.Add(new EntityTypeInfo { Id = r.GetInt32(0), Name = r.GetString(1), EntityName = r.GetString(2), PrimaryField = r.GetString(3), Count = r.GetInt32(4) });
        // Ordering by Id keeps each type's fields in creation order. A field whose type Id is not
        // in the list is dropped through the ?. operator.
        await using (var cmd = new SqlCommand("SELECT EntityTypeId, ISNULL(Name,''), FieldType, EditingFormat, Hidden FROM EntityCustomFields ORDER BY Id", c))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                list.FirstOrDefault(t => t.Id == r.GetInt32(0))?.Fields.Add(
                    new EntityField(r.GetString(1), r.GetInt32(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetBoolean(4)));
        return list;
    }

    /// <summary>
    /// Reads a JSON array of objects. Entries without Name are skipped, a null Value stays null,
    /// and non-string values become text through ToString. Any parse error is swallowed and returns
    /// the pairs collected before it. Example: [{"Name":"Tel","Value":5},{"Value":"x"}] gives one
    /// pair ("Tel","5").
    /// </summary>
    static List<KeyValuePair<string, string?>> ParseCustomData(string? json)
    {
        var list = new List<KeyValuePair<string, string?>>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var name = e.TryGetProperty("Name", out var nm) ? nm.GetString() : null;
                var value = e.TryGetProperty("Value", out var v) && v.ValueKind != System.Text.Json.JsonValueKind.Null ? v.ToString() : null;
                if (name != null)
                    list.Add(new KeyValuePair<string, string?>(name, value));
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// This is the inverse of ParseCustomData and writes null values as JSON null. The relaxed
    /// encoder leaves non-ASCII letters unescaped in the stored text.
    /// </summary>
    static string BuildCustomData(List<KeyValuePair<string, string?>> data)
        => System.Text.Json.JsonSerializer.Serialize(
            data.Select(d => new Dictionary<string, string?> { ["Name"] = d.Key, ["Value"] = d.Value }),
            new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>Seçili tipin kayıtları — arama işlemi veritabanından.</summary>
    public async Task<List<EntityRow>> SearchEntitiesAsync(int typeId, string? search, CancellationToken ct = default)
    {
        var list = new List<EntityRow>();
        await using var c = await OpenAsync(ct);
        // TOP 300 caps the result. An empty @s turns the filter off. Otherwise the trimmed term is
        // wrapped in % for LIKE, and any % or _ in the term acts as a wildcard.
        await using var cmd = new SqlCommand(@"SELECT TOP 300 Id, ISNULL(Name,''), ISNULL(CustomData,''), ISNULL(Notes,'') FROM Entities
            WHERE EntityTypeId=@t AND (@s='' OR Name LIKE @sl OR CustomData LIKE @sl OR Notes LIKE @sl) ORDER BY Name", c);
        cmd.Parameters.AddWithValue("@t", typeId);
        cmd.Parameters.AddWithValue("@s", (search ?? "").Trim());
        cmd.Parameters.AddWithValue("@sl", "%" + (search ?? "").Trim() + "%");
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // The preview joins the first three non-blank custom values with " · ".
            var data = ParseCustomData(r.GetString(2));
            list.Add(new EntityRow
            {
                Id = r.GetInt32(0),
                Name = r.GetString(1),
                Notes = r.GetString(3),
                Data = data,
                Preview = string.Join(" · ", data.Where(d => !string.IsNullOrWhiteSpace(d.Value)).Take(3).Select(d => d.Value)),
            });
        }
        return list;
    }

    /// <summary>Otomasyon kuralları: olay, koşullar, sıralı eylemler ve eşleme sayısı
    /// (AppRules, ActionContainers, AppActions, AppRuleMaps).</summary>
    public async Task<List<RuleRow>> GetRulesAsync(CancellationToken ct = default)
    {
        var list = new List<RuleRow>();
        await using var c = await OpenAsync(ct);
        // NOCOUNT keeps row-count messages out of the reader. The two result sets are read in
        // order: rules first, then actions. An action name falls back to the container's own name
        // when it is null or empty, and the LEFT JOIN keeps containers that have no action.
        await using var cmd = new SqlCommand(@"SET NOCOUNT ON;
            SELECT r.Id, ISNULL(r.Name,''), ISNULL(r.EventName,''), ISNULL(r.EventConstraints,''), r.SortOrder,
                   (SELECT COUNT(*) FROM AppRuleMaps m WHERE m.AppRuleId = r.Id)
              FROM AppRules r ORDER BY r.SortOrder, r.Id;
            SELECT ac.AppRuleId, ISNULL(NULLIF(a.Name,''), ISNULL(ac.Name,''))
              FROM ActionContainers ac LEFT JOIN AppActions a ON a.Id = ac.AppActionId
             ORDER BY ac.AppRuleId, ac.SortOrder, ac.Id;", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new RuleRow
            {
                Id = r.GetInt32(0), Name = r.GetString(1), EventName = r.GetString(2),
                Constraints = ConstraintText(r.GetString(3)), SortOrder = r.GetInt32(4), Maps = r.GetInt32(5),
            });
        // Action rows are appended to their rule in container SortOrder. Rows whose rule Id is not
        // in the list are ignored.
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
            list.FirstOrDefault(x => x.Id == r.GetInt32(0))?.Actions.Add(r.GetString(1));
        return list;
    }

    /// <summary>"Ad;İşlem;Değer#…" biçimindeki olay koşullarını okunur yazar; değeri boş olanlar atlanır.</summary>
    static string ConstraintText(string raw)
        => string.Join(" · ", raw.Split('#', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(';'))
            .Where(p => p.Length != 3 || p[2].Length > 0)
            .Select(p => p.Length == 3 ? $"{p[0]} {p[1]} {p[2]}" : string.Join(";", p)));

    /// <summary>Varlık kaydını ekler ya da günceller; aynı tipte aynı ad varsa hata verir.<br/>
    /// Özel alanlardan yalnız verilenler değişir. Geri alma için değişim kümesini döndürür.</summary>
    public async Task<(int Id, ChangeSet Cs)> SaveEntityAsync(int? id, int typeId, string name, Dictionary<string, string?> fields, string? notes, CancellationToken ct = default)
    {
        // The name is trimmed before the empty check, so a whitespace-only name is refused.
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Ad boş bırakılamaz.");
        var cs = new ChangeSet { Module = "varlik" };
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // Id<>@id excludes the record itself when editing. For a new record 0 is passed.
            if (Convert.ToInt32(await DScalar(c, tx, "SELECT COUNT(*) FROM Entities WHERE EntityTypeId=@t AND Name=@n AND Id<>@id",
                ct, ("@t", typeId), ("@n", name), ("@id", id ?? 0)) ?? 0) > 0)
                throw new InvalidOperationException("\"" + name + "\" adında bir kayıt zaten var.");

            // Özel alanlar JSON array'idir ([{"Name":..,"Value":..}]) —
            // yalnız gönderilen alanlar değişir, diğerleri olduğu gibi kalır.
            var current = new List<KeyValuePair<string, string?>>();
            // Existing custom data is loaded so that fields not sent stay unchanged. A new record
            // starts with an empty list.
            if (id is int existing)
                current = ParseCustomData(Convert.ToString(await DScalar(c, tx,
                    "SELECT CustomData FROM Entities WHERE Id=@id", ct, ("@id", existing))));
            foreach (var (k, v) in fields)
            {
                // A blank value is stored as null, not removed, so the field stays in the array.
                // The key is matched without regard to case and keeps its stored spelling.
                // Example: [("Tel","1")] plus {"tel":" 2 "} gives [("Tel","2")].
                var val = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
                var idx = current.FindIndex(d => d.Key.Equals(k, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) current[idx] = new KeyValuePair<string, string?>(current[idx].Key, val);
                else current.Add(new KeyValuePair<string, string?>(k, val));
            }

            // Blank notes are stored as NULL. LastUpdateTime uses local time.
            var data = new Dictionary<string, object?>
            {
                ["Name"] = name,
                ["CustomData"] = BuildCustomData(current),
                ["Notes"] = string.IsNullOrWhiteSpace(notes) ? null : notes,
                ["LastUpdateTime"] = DateTime.Now,
            };
            int rid;
            if (id is int eid)
            {
                // cs is handed to the helper, and this method adds nothing to it itself.
                await UpdateRowAsync(c, tx, "Entities", eid, data, cs, ct);
                rid = eid;
            }
            else
            {
                data["EntityTypeId"] = typeId;   // yalnız yeni kaydın tipini belirler — güncellemede değişmez
                data["AccountId"] = 0;
                data["WarehouseId"] = 0;
                rid = await InsertRowAsync(c, tx, "Entities", data, cs, ct);
            }
            // The commit happens before returning. Any failure is rolled back and rethrown in the
            // catch block.
            await tx.CommitAsync(ct);
            return (rid, cs);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Kayıt siler — yalnız hiçbir yerde (adisyon, masa/varlık ekranı) kullanılmıyorsa.</summary>
    public async Task<ChangeSet> DeleteEntityAsync(int id, CancellationToken ct = default)
    {
        var cs = new ChangeSet { Module = "varlik" };
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // Any use in TicketEntities blocks the delete, and the count appears in the message.
            var used = Convert.ToInt32(await DScalar(c, tx, "SELECT COUNT(*) FROM TicketEntities WHERE EntityId=@id", ct, ("@id", id)) ?? 0);
            if (used > 0) throw new InvalidOperationException($"Bu kayıt {used} adisyonda kullanılmış; raporlar bozulmasın diye silinmez.");
            if (Convert.ToInt32(await DScalar(c, tx, "SELECT COUNT(*) FROM EntityScreenItems WHERE EntityId=@id", ct, ("@id", id)) ?? 0) > 0)
                throw new InvalidOperationException("Bu kayıt bir masa/varlık ekranında düğme olarak duruyor. Masaları 'Masalar' ekranından silin.");
            // Snapshots of the entity with its cascade and its EntityStateValues are taken before
            // anything is deleted, so undo can reinsert both. The state values are deleted
            // explicitly ahead of the entity row.
            cs.Deleted.AddRange(await SnapWithCascadeAsync(c, tx, "Entities", new[] { id }, ct));
            cs.Deleted.AddRange(await DSnap(c, tx, "EntityStateValues", "EntityId=@id", ct, ("@id", id)));
            await DExec(c, tx, "DELETE FROM EntityStateValues WHERE EntityId=@id", ct, ("@id", id));
            await DExec(c, tx, "DELETE FROM Entities WHERE Id=@id", ct, ("@id", id));
            await tx.CommitAsync(ct);
            return cs;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

}
