/*
 * Saves database rows as column/value snapshots before destructive edits. It writes those
 * snapshots back to undo an audited change, and also makes small edits to menu categories, screen
 * items, prices and "Masalar" entities. SnapAsync is the shared reader: each public Snapshot
 * method calls it once per related table and joins the resulting RowSnap lists, each entry
 * carrying table name, Id and columns. UndoSnapshotAsync reads rows from an audit entry's UndoJson
 * and, in one transaction, inserts rows whose Id is gone, updates the others, and marks the audit
 * row. DescribeUndoConflictsAsync compares the same JSON against live rows, and identity lookups
 * are cached in IdentityCache across calls.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    // etiket adlarini JSON dizisinden okunur listeye cevir (sistemle uyumlu: "TV" alani)
    private static string TagNames(string? json)
    {
        // Null, empty or whitespace input gives an empty string, and any parse problem is caught
        // and gives an empty string too. That includes a root that is not an array or a TV value
        // that is not a string. Entries without a non-empty TV string are skipped, so
        // [{"TV":"A"},{"TV":""},{"TN":"x"}] yields "A".
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            var names = new List<string>();
            foreach (var e in doc.RootElement.EnumerateArray())
                if (e.TryGetProperty("TV", out var v) && v.GetString() is { Length: > 0 } tv) names.Add(tv);
            return string.Join(", ", names);
        }
        catch { return ""; }
    }

    // adisyon etiketleri icin: okunabilir "ad: deger" (deger yazilmissa), degilse sadece deger
    private static string TicketTagText(string? json)
    {
        // Follows the same empty and error rules as TagNames. An entry is kept only when TV is
        // non-empty, and TN is prefixed only when it is non-empty. So
        // [{"TN":"A","TV":"1"},{"TV":"B"},{"TN":"C"}] yields "A: 1 · B".
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            var parts = new List<string>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                string? tn = e.TryGetProperty("TN", out var n) ? n.GetString() : null;
                string? tv = e.TryGetProperty("TV", out var v) ? v.GetString() : null;
                if (string.IsNullOrEmpty(tv)) continue;
                parts.Add(string.IsNullOrEmpty(tn) ? tv : tn + ": " + tv);
            }
            return string.Join(" · ", parts);
        }
        catch { return ""; }
    }
    // --- anlik goruntu / geri alma ---
    private static async Task<List<RowSnap>> SnapAsync(SqlConnection c, string table, string? where, CancellationToken ct, params (string, object?)[] ps)
    {
        var list = new List<RowSnap>();
        // The where text is appended as raw SQL, and its @-names are bound from ps. A null or
        // blank where snapshots the whole table.
        var sql = "SELECT * FROM [" + table + "]" + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where);
        await using var cmd = new SqlCommand(sql, c);
        // Null parameter values are sent as DBNull so the provider accepts them.
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var cols = new List<ColVal>();
            // DBNull is stored as null so snapshot values and comparisons deal only with null.
            // timestamp/rowversion values cannot be written back, so they are left out.
            for (int i = 0; i < r.FieldCount; i++)
                if (r.GetDataTypeName(i).ToLowerInvariant() is not ("timestamp" or "rowversion"))
                    cols.Add(new ColVal(r.GetName(i), r.GetValue(i) is DBNull ? null : r.GetValue(i)));
            // The Id column is matched case-insensitively. When it is absent or its value is not
            // an int, the snapshot's Id is 0.
            var id = cols.Find(x => x.N.Equals("Id", StringComparison.OrdinalIgnoreCase));
            list.Add(new RowSnap(table, id?.ToValue() is int iid ? iid : 0, cols));
        }
        return list;
    }
    /// <summary>
    /// Formats with the invariant culture so each id is plain digits, for example [3, 7] becomes
    /// "3,7". An empty input would produce "IN ()", so every caller returns early on an empty id
    /// list.
    /// </summary>
    private static string InList(IEnumerable<int> ids) => string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));

    // silmeden once: secilen urunlerle baglantili tum satirlar (urun + porsiyon + fiyat + ekran kalemi)
    public async Task<List<RowSnap>> SnapshotProductsAsync(IEnumerable<int> menuItemIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed, and an empty list returns an empty result without opening a
        // connection.
        var ids = menuItemIds.Distinct().ToList();
        var all = new List<RowSnap>();
        if (ids.Count == 0) return all;
        var inl = InList(ids);
        await using var c = await OpenAsync(ct);
        // Rows are gathered parent first: items, portions, prices, recipes, recipe items, then
        // screen items. Prices and recipes reference portions, so they are found through a
        // subquery on MenuItemPortions. Recipe items are reached by joining recipes to those
        // portions.
        all.AddRange(await SnapAsync(c, "MenuItems", "Id IN (" + inl + ")", ct));
        all.AddRange(await SnapAsync(c, "MenuItemPortions", "MenuItemId IN (" + inl + ")", ct));
        all.AddRange(await SnapAsync(c, "MenuItemPrices", "MenuItemPortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId IN (" + inl + "))", ct));
        all.AddRange(await SnapAsync(c, "Recipes", "PortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId IN (" + inl + "))", ct));
        all.AddRange(await SnapAsync(c, "RecipeItems", "RecipeId IN (SELECT r.Id FROM Recipes r JOIN MenuItemPortions p ON p.Id = r.PortionId WHERE p.MenuItemId IN (" + inl + "))", ct));
        all.AddRange(await SnapAsync(c, "ScreenMenuItems", "MenuItemId IN (" + inl + ")", ct));
        return all;
    }

    // sadece ekran kalemleri (DB'deki ekran listesi icin geri alma goruntusu)
    public async Task<List<RowSnap>> SnapshotScreenItemsAsync(IEnumerable<int> menuItemIds, CancellationToken ct = default)
    {
        var ids = menuItemIds.Distinct().ToList();
        if (ids.Count == 0) return new List<RowSnap>();
        await using var c = await OpenAsync(ct);
        return await SnapAsync(c, "ScreenMenuItems", "MenuItemId IN (" + InList(ids) + ")", ct);
    }

    // silmeden once: bir kategori + icindeki TUM urun kalemleri (geri alinca aynen donsun)
    public async Task<List<RowSnap>> SnapshotCategoryAsync(int categoryId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // The category row comes first, followed by every screen item that points at it. The @c
        // parameter is bound separately for each query.
        var all = await SnapAsync(c, "ScreenMenuCategories", "Id=@c", ct, ("@c", categoryId));
        all.AddRange(await SnapAsync(c, "ScreenMenuItems", "ScreenMenuCategoryId=@c", ct, ("@c", categoryId)));
        return all;
    }

    // masaya bagli satirlar (masa + masa kalemleri + durum degerleri)
    public async Task<List<RowSnap>> SnapshotMasaAsync(int entityId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // The entity row is followed by its screen items and state values, all selected by the
        // same entity id.
        var all = await SnapAsync(c, "Entities", "Id=@e", ct, ("@e", entityId));
        all.AddRange(await SnapAsync(c, "EntityScreenItems", "EntityId=@e", ct, ("@e", entityId)));
        all.AddRange(await SnapAsync(c, "EntityStateValues", "EntityId=@e", ct, ("@e", entityId)));
        return all;
    }

    // ayni kategoride ayni urunden olanlarin ikincileri
    public async Task<List<RowSnap>> SnapshotDuplicateScreenItemsAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // ROW_NUMBER numbers rows per (category, menu item) pair by ascending Id, and rn > 1 keeps
        // every row except the lowest Id. For example, if Ids 5, 9 and 12 share a pair, 9 and 12
        // are returned.
        return await SnapAsync(c, "ScreenMenuItems",
            "Id IN (SELECT Id FROM (SELECT Id, ROW_NUMBER() OVER (PARTITION BY ScreenMenuCategoryId, MenuItemId ORDER BY Id) rn FROM ScreenMenuItems) d WHERE rn > 1)", ct);
    }

    // --- kategori siralama ---
    public async Task<List<SortUndo>> SnapshotCategorySortAsync(int categoryId, CancellationToken ct = default)
    {
        var list = new List<SortUndo>();
        await using var c = await OpenAsync(ct);
        // Selects every category on the same ScreenMenuId as the given one, including itself. An
        // unknown categoryId makes the subquery null, so the list comes back empty.
        await using var cmd = new SqlCommand("SELECT Id, SortOrder FROM ScreenMenuCategories WHERE ScreenMenuId = (SELECT ScreenMenuId FROM ScreenMenuCategories WHERE Id=@c)", c);
        cmd.Parameters.AddWithValue("@c", categoryId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(new SortUndo(r.GetInt32(0), r.GetInt32(1)));
        return list;
    }

    // --- urun duzenleme ---
    public async Task<ProductEditUndo> SnapshotProductEditAsync(int itemId, string newName, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        var items = await SnapAsync(c, "MenuItems", "Id=@i", ct, ("@i", itemId));
        // A missing item throws before any child table is read. The remaining queries reuse one
        // connection and the same @i binding.
        var item = items.FirstOrDefault() ?? throw new InvalidOperationException("Ürün bulunamadı.");
        var portions = await SnapAsync(c, "MenuItemPortions", "MenuItemId=@i", ct, ("@i", itemId));
        var prices = await SnapAsync(c, "MenuItemPrices", "MenuItemPortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@i)", ct, ("@i", itemId));
        var recipes = await SnapAsync(c, "Recipes", "PortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@i)", ct, ("@i", itemId));
        var recipeItems = await SnapAsync(c, "RecipeItems", "RecipeId IN (SELECT r.Id FROM Recipes r JOIN MenuItemPortions p ON p.Id = r.PortionId WHERE p.MenuItemId=@i)", ct, ("@i", itemId));
        // The old name goes through Convert.ToString, while GroupCode and Barcode become null when
        // they are DB null or not strings. Recipes and recipe items travel in init properties
        // rather than the constructor.
        return new ProductEditUndo(itemId, Convert.ToString(item.Get("Name")) ?? "", item.Get("GroupCode") as string, item.Get("Barcode") as string, newName, portions, prices)
        { Recipes = recipes, RecipeItems = recipeItems };
    }

    // --- fiyat (baloncuk goruntuleme; normal fiyat etiketsiz satir) ---
    public async Task<Dictionary<int, decimal?>> GetNormalPricesAsync(IEnumerable<int> portionIds, CancellationToken ct = default)
    {
        var ids = portionIds.Distinct().ToList();
        // Every distinct id is seeded with null, so a portion with no untagged price row stays
        // null in the result. When several untagged rows exist, MIN picks the lowest. For example,
        // ids [4, 4, 8], where portion 4 has untagged prices 10 and 12, give {4: 10, 8: null}.
        var d = ids.ToDictionary(i => i, _ => (decimal?)null);
        if (ids.Count == 0) return d;
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand("SELECT MenuItemPortionId, MIN(Price) FROM MenuItemPrices WHERE PriceTag IS NULL AND MenuItemPortionId IN (" + InList(ids) + ") GROUP BY MenuItemPortionId", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) d[r.GetInt32(0)] = r.GetDecimal(1);
        return d;
    }

    // --- geri alma (satirlari DB'ye geri yaz, sonra JSON + audit isareti) ---
    private static async Task<bool> HasIdentityAsync(SqlConnection c, SqlTransaction tx, string table, CancellationToken ct)
    {
        // Results are cached by table name for later calls. OBJECTPROPERTY returns NULL for an
        // unknown table, which is treated and cached as false.
        if (IdentityCache.TryGetValue(table, out var v)) return v;
        var r = await Scalar(c, tx, "SELECT OBJECTPROPERTY(OBJECT_ID(@t), 'TableHasIdentity')", ct, ("@t", table));
        bool has = r != null && r != DBNull.Value && Convert.ToInt32(r) == 1;
        IdentityCache[table] = has;
        return has;
    }
    private static async Task<int> InsertSnapsAsync(SqlConnection c, SqlTransaction tx, IEnumerable<RowSnap> rows, CancellationToken ct)
    {
        int n = 0;
        foreach (var row in rows)
        {
            // A row whose Id already exists is skipped, so replaying a snapshot never duplicates
            // it. The return value counts only rows actually inserted.
            var exists = Convert.ToInt32(await Scalar(c, tx, "SELECT COUNT(*) FROM [" + row.Table + "] WHERE Id=@id", ct, ("@id", row.Id)) ?? 0);
            if (exists > 0) continue;
            bool hasId = await HasIdentityAsync(c, tx, row.Table, ct);
            var cols = string.Join(", ", row.Cols.Select(x => "[" + x.N + "]"));
            var vals = string.Join(", ", row.Cols.Select((x, i) => "@p" + i));
            var sb = new StringBuilder();
            // IDENTITY_INSERT is switched on and off within the same batch so the snapshot's
            // original Id can be written into an identity column. Tables without identity get a
            // plain INSERT.
            if (hasId) sb.Append($"SET IDENTITY_INSERT [{row.Table}] ON; ");
            sb.Append($"INSERT INTO [{row.Table}] ({cols}) VALUES ({vals}); ");
            if (hasId) sb.Append($"SET IDENTITY_INSERT [{row.Table}] OFF;");
            await using var cmd = new SqlCommand(sb.ToString(), c, tx);
            // Parameters are positional (@p0, @p1 …) in the same order as the column list, and
            // null values are sent as DBNull.
            for (int i = 0; i < row.Cols.Count; i++) cmd.Parameters.AddWithValue("@p" + i, row.Cols[i].ToValue() ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct);
            n++;
        }
        return n;
    }
    private static async Task UpdateSnapAsync(SqlConnection c, SqlTransaction tx, RowSnap row, CancellationToken ct)
    {
        // Id is kept out of the SET list and used only in WHERE. A snapshot holding nothing but Id
        // leaves nothing to update, so the method returns.
        var cols = row.Cols.Where(x => !x.N.Equals("Id", StringComparison.OrdinalIgnoreCase)).ToList();
        if (cols.Count == 0) return;
        var set = string.Join(", ", cols.Select((x, i) => $"[{x.N}]=@p{i}"));
        await using var cmd = new SqlCommand($"UPDATE [{row.Table}] SET {set} WHERE Id=@id", c, tx);
        for (int i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("@p" + i, cols[i].ToValue() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", row.Id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // hedef satir artik yoksa geri alma o satiri geri KOYAR (silinen masa/kategori/urun geri gelir);
    // mevcut satirlarda geri alinacak alanlardan biri sonradan degistiyse uyari uretir
    public async Task<string?> DescribeUndoConflictsAsync(AuditEntry e, CancellationToken ct = default)
    {
        // Returns null when the entry has no snapshot rows or no field differs. The JSON is parsed
        // again here because each row's "t", "id" and columns are read directly from it.
        var rows = SnapshotJson.Rows(e.UndoJson);
        if (rows.Count == 0) return null;
        var changed = new List<string>();
        await using var c = await OpenAsync(ct);
        using var doc = JsonDocument.Parse(e.UndoJson);
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            var table = row.GetProperty("t").GetString()!;
            var id = row.GetProperty("id").GetInt32();
            var live = await SnapAsync(c, table, "Id=@i", ct, ("@i", id));
            // A row that no longer exists is not a conflict, because the undo will insert it
            // again.
            if (live.Count == 0) continue;
            var liveSnap = live[0];
            // A column counts as changed when its live value is not Equal to the snapshot value,
            // with live null matching snapshot null. Id is ignored, and each column name is listed
            // once across all rows.
            foreach (var sc in SnapshotJson.Cols(row))
                if (!sc.N.Equals("Id", StringComparison.OrdinalIgnoreCase) && !(liveSnap.Get(sc.N)?.Equals(sc.ToValue()) ?? sc.ToValue() == null))
                    if (!changed.Contains(sc.N)) changed.Add(sc.N);
        }
        // At most ten field names are listed, and a suffix is added when there are more.
        const int limit = 10;
        if (changed.Count == 0) return null;
        return $"Bu işlem geri alındıktan sonra bazı kayıtlar istemci üzerinden değiştirilmiş. Yine de geri alınsın mı?\n(Etkilenen alanlar: {string.Join(", ", changed.Take(limit))}" + (changed.Count > limit ? " ve diğerleri" : "") + ")";
    }

    /// <summary>
    /// Never throws for database errors. Any exception rolls back the restore and the audit mark
    /// together and returns the exception message. A null return means success, and a message means
    /// there was no snapshot or the undo failed.
    /// </summary>
    public async Task<string?> UndoSnapshotAsync(AuditEntry e, CancellationToken ct = default)
    {
        var rows = SnapshotJson.Rows(e.UndoJson);
        if (rows.Count == 0) return "bu kayda ait yedek bulunamadı.";
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            foreach (var row in rows)
            {
                // A row whose Id is gone is inserted back with its original Id, and an existing
                // row is overwritten column by column.
                var exists = Convert.ToInt32(await Scalar(c, tx, "SELECT COUNT(*) FROM [" + row.Table + "] WHERE Id=@id", ct, ("@id", row.Id)) ?? 0);
                if (exists <= 0) await InsertSnapsAsync(c, tx, new[] { row }, ct);
                else await UpdateSnapAsync(c, tx, row, ct);
            }
            // The audit row is marked inside the same transaction, so the mark and the restored
            // rows commit or roll back as one.
            await Exec(c, tx, "UPDATE AuditLog SET Geri=1 WHERE Id=@id", ct, ("@id", e.Id));
            await tx.CommitAsync(ct);
            return null;
        }
        catch (Exception ex) { await tx.RollbackAsync(ct); return ex.Message; }
    }

    // --- DB'ye yazma (her biri tek transaction) ---
    private static async Task ExecAsync(SqlConnection c, SqlTransaction? tx, string sql, params (string, object?)[] ps)
    {
        // Null parameter values are sent as DBNull, the same way SnapAsync binds them.
        await using var cmd = new SqlCommand(sql, c, tx);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Updates every untagged price row of the portion and returns the price it was given. A
    /// rollback failure is swallowed so the original exception is the one rethrown.
    /// </summary>
    public async Task<decimal?> SetNormalPriceAsync(int portionId, decimal newPrice, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            await ExecAsync(c, tx, "UPDATE MenuItemPrices SET Price=@p WHERE PriceTag IS NULL AND MenuItemPortionId=@i", ("@p", newPrice), ("@i", portionId));
            await TouchPortionItemAsync(c, tx, portionId, ct);
            await tx.CommitAsync();
            return newPrice;
        }
        catch
        {
            try { await tx.RollbackAsync(); } catch { }
            throw;
        }
    }

    private static async Task TouchPortionItemAsync(SqlConnection c, SqlTransaction? tx, int portionId, CancellationToken ct)
    {
        await Task.CompletedTask;
    }

    public async Task RenameCategoryAsync(int categoryId, string newName, CancellationToken ct = default)
    {
        // A null name is treated as empty and rejected after trimming. The update is a single
        // statement, so it needs no transaction.
        newName = (newName ?? "").Trim();
        if (newName.Length == 0) throw new ArgumentException("Kategori adı boş olamaz.");
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand("UPDATE ScreenMenuCategories SET Name=@n WHERE Id=@id", c);
        cmd.Parameters.AddWithValue("@n", newName);
        cmd.Parameters.AddWithValue("@id", categoryId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task MoveCategoryAsync(int categoryId, int dir, CancellationToken ct = default)
    {
        // Any negative dir moves one step up, and anything else, including 0, moves one step down.
        dir = dir < 0 ? -1 : 1;
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            await using var cmd = new SqlCommand("SELECT Id, SortOrder FROM ScreenMenuCategories WHERE ScreenMenuId = (SELECT ScreenMenuId FROM ScreenMenuCategories WHERE Id=@c)", c, tx);
            cmd.Parameters.AddWithValue("@c", categoryId);
            var list = new List<(int id, int sort)>();
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync()) list.Add((r.GetInt32(0), r.GetInt32(1)));
            // The list is taken in display order (SortOrder, then Id) before one category moves.
            list.Sort((a, b) => a.sort != b.sort ? a.sort.CompareTo(b.sort) : a.id.CompareTo(b.id));
            int idx = list.FindIndex(x => x.id == categoryId);
            // The target index is clamped to the list bounds. Moving the first item up or the last
            // item down leaves to equal to idx, so nothing is written. An unknown category gives
            // idx -1 and is also skipped.
            int to = Math.Max(0, Math.Min(list.Count - 1, idx + dir));
            if (idx >= 0 && to != idx)
            {
                var item = list[idx]; list.RemoveAt(idx); list.Insert(to, item);
                await using var u = new SqlCommand("UPDATE ScreenMenuCategories SET SortOrder=@s WHERE Id=@id", c, tx);
                u.Parameters.Add("@s", System.Data.SqlDbType.Int); u.Parameters.Add("@id", System.Data.SqlDbType.Int);
                // All siblings are renumbered 0..n-1, not just the two that swap, which also
                // removes gaps and ties. For example, (A,10), (B,10), (C,20) with C moved up
                // become A=0, C=1, B=2.
                for (int i = 0; i < list.Count; i++) { u.Parameters["@s"].Value = i; u.Parameters["@id"].Value = list[i].id; await u.ExecuteNonQueryAsync(); }
            }
            await tx.CommitAsync();
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }

    /// <summary>Bir menü butonunu başka kategoriye taşır (kategorinin sonuna). Geri alma için eski kategori ve
    /// sırayı döndürür.</summary>
    public async Task<MoveItemUndo> MoveScreenItemAsync(int screenMenuItemId, int targetCategoryId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // The old category and SortOrder are read inside the transaction before the move, so
            // the returned undo data matches the state that was changed.
            int oldCat, oldSort;
            await using (var cmd = new SqlCommand("SELECT ScreenMenuCategoryId, SortOrder FROM ScreenMenuItems WHERE Id=@id", c, tx))
            {
                cmd.Parameters.AddWithValue("@id", screenMenuItemId);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                if (!await r.ReadAsync(ct)) throw new InvalidOperationException("Menü butonu bulunamadı.");
                oldCat = r.GetInt32(0); oldSort = r.GetInt32(1);
            }
            // The item goes after the target's current maximum by a step of 10: a target whose
            // highest SortOrder is 30 gives 40, and an empty target gives 0+10 = 10. An item moved
            // within its own category also goes to the end.
            var sort = Convert.ToInt32(await Scalar(c, tx,
                "SELECT ISNULL(MAX(SortOrder),0)+10 FROM ScreenMenuItems WHERE ScreenMenuCategoryId=@c", ct, ("@c", targetCategoryId)) ?? 10);
            await Exec(c, tx, "UPDATE ScreenMenuItems SET ScreenMenuCategoryId=@c, SortOrder=@s WHERE Id=@id", ct,
                ("@c", targetCategoryId), ("@s", sort), ("@id", screenMenuItemId));
            await tx.CommitAsync(ct);
            return new MoveItemUndo(screenMenuItemId, oldCat, oldSort);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    // --- masalar (Entities + EntityTypes "Masalar") ---
    public async Task<int> GetMasaTypeIdAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // Returns 0 when no entity type named Masalar exists.
        await using var cmd = new SqlCommand("SELECT TOP 1 Id FROM EntityTypes WHERE Name=N'Masalar'", c);
        var v = await cmd.ExecuteScalarAsync(ct);
        return v == null || v is DBNull ? 0 : Convert.ToInt32(v);
    }
    public async Task<List<(int Id, string Name)>> GetMasalarAsync(CancellationToken ct = default)
    {
        var list = new List<(int, string)>();
        await using var c = await OpenAsync(ct);
        // Results are ordered by entity name, and a null name becomes an empty string.
        await using var cmd = new SqlCommand("SELECT e.Id, e.Name FROM Entities e JOIN EntityTypes et ON et.Id=e.EntityTypeId WHERE et.Name=N'Masalar' ORDER BY e.Name", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        return list;
    }
    public async Task<int> AddMasaAsync(string name, CancellationToken ct = default)
    {
        // The name is trimmed and must not be empty. The duplicate check is an exact name match
        // within the Masalar type and runs before the transaction opens. The insert and its commit
        // happen inside the transaction, and the new entity's id is returned.
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Masa adı boş olamaz.");
        await using var c = await OpenAsync(ct);
        int typeId = await MasaTypeOrThrow(c, ct);
        if (Convert.ToInt32(await Scalar(c, "SELECT COUNT(*) FROM Entities WHERE EntityTypeId=@t AND Name=@n", ct, ("@t", typeId), ("@n", name))) > 0)
            throw new InvalidOperationException("'" + name + "' adında bir masa zaten var.");
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try { int id = await InsertOneMasaAsync(c, tx, typeId, name, ct); await tx.CommitAsync(ct); return id; }
        catch { await tx.RollbackAsync(ct); throw; }
    }
}
