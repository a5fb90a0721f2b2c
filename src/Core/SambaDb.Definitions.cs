/*
 * Reads and writes rows of a SQL Server database from definition objects: table and column names
 * come from those definitions in square brackets, and values go in as parameters. Read methods
 * open their own connection with no transaction. Write helpers take a connection and an optional
 * transaction, and they record every change in a ChangeSet: inserted ids, and snapshots of rows
 * before they are updated or deleted. ToDb converts form values to each column's SQL type. Updates
 * write only the columns that differ from a snapshot taken in the same transaction. Child lists
 * are saved by deleting missing rows with cascaded snapshots, updating kept ids and inserting new
 * rows.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// SambaPOS veritabanı için tanım tabanlı sorgu/kaydet.
/// SQL değerleri parametre, tablo/kolon adları köşeli parantezli tanımlarından gelir.
/// </summary>
public sealed partial class SambaDb
{
    // ─── Okuma ───

    /// <summary>
    /// Alt-tablo satırları: "Id + kolon listesi" seçen, parent FK ile filtreli SELECT.
    /// </summary>
    public async Task<List<DefRow>> LoadChildRowsAsync(ChildDef ch, int parentId, CancellationToken ct = default)
    {
        // Distinct ignores case, so a column shared by several fields is selected once.
        // ReadRowsAsync copies exactly these names from the reader, so they must match the SELECT
        // list.
        var cols = ch.Fields.Select(f => f.Column).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Id is always selected first. OrderBy is inserted as raw text without brackets, so it can
        // hold several columns or an expression.
        string sql = $"SELECT [Id], {string.Join(", ", cols.Select(x => "[" + x + "]"))} FROM [{ch.Table}] WHERE [{ch.FkColumn}]=@p ORDER BY {ch.OrderBy}";
        // Uses a fresh connection with no transaction, and disposes it when the method returns.
        await using var c = await OpenAsync(ct);
        return await ReadRowsAsync(c, null, sql, cols, ct, ("@p", parentId));
    }

    /// <summary>
    /// Each row becomes a DefRow keyed by column name. The Id goes under "__hasId" rather than
    /// "Id", and an entry for the same key is set in Loaded.
    /// </summary>
    private static async Task<List<DefRow>> ReadRowsAsync(SqlConnection c, SqlTransaction? tx, string sql, List<string> cols, CancellationToken ct, params (string Key, object? Value)[] ps)
    {
        var result = new List<DefRow>();
        await using var cmd = new SqlCommand(sql, c) { };
        // P turns null into DBNull.Value, because a SqlParameter whose Value is null is not sent
        // and the statement fails for a missing parameter.
        foreach (var p in ps) cmd.Parameters.AddWithValue(p.Key, P(p.Value));
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var d = new DefRow();
            d["__hasId"] = r["Id"];
            d.Loaded["__hasId"] = 1;
            // SQL NULL arrives here as DBNull, not null, so consumers of DefRow see DBNull for
            // empty columns.
            foreach (var col in cols) d[col] = r[col];
            result.Add(d);
        }
        return result;
    }

    /// <summary>
    /// Runs the given SQL as is, with no parameters. Column 0 must convert to int, and column 1 is
    /// the display text, with NULL becoming an empty string; a NULL in column 0 makes
    /// Convert.ToInt32 throw.
    /// </summary>
    public async Task<List<LookupItem>> LookupAsync(string sql, CancellationToken ct = default)
    {
        var list = new List<LookupItem>();
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand(sql, c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(new LookupItem(Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture), r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1), CultureInfo.InvariantCulture) ?? ""));
        return list;
    }

    public async Task<List<string>> SuggestAsync(string sql, CancellationToken ct = default)
    {
        var list = new List<string>();
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand(sql, c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only column 0 is read. NULL and whitespace-only values are skipped, but duplicates are
        // kept in reader order.
        while (await r.ReadAsync(ct))
            if (!r.IsDBNull(0))
            {
                var s = Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
            }
        return list;
    }

    public async Task<object?> ScalarDefAsync(string sql, int? id = null, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand(sql, c);
        // @id is bound only when an id is given. Both a missing row and a NULL value come back as
        // null.
        if (id != null) cmd.Parameters.AddWithValue("@id", id.Value);
        var o = await cmd.ExecuteScalarAsync(ct);
        return o is DBNull ? null : o;
    }

    // ─── Hook'lar için veri yardımcıları ───

    public static Task<object?> HookScalarAsync(DefHookContext ctx, string sql, params (string Key, object? Value)[] ps) => DScalar(ctx.Connection, ctx.Transaction, sql, ct: default, ps);
    /// <summary>
    /// These hook helpers run on the hook context's connection and transaction, so their work
    /// commits or rolls back together with the save. Their cancellation token is always default.
    /// </summary>
    public static Task<int> HookExecAsync(DefHookContext ctx, string sql, params (string Key, object? Value)[] ps) => DExec(ctx.Connection, ctx.Transaction, sql, ct: default, ps);
    public static async Task InsertRawTrackedAsync(DefHookContext ctx, string table, IDictionary<string, object?> values)
    {
        var names = values.Keys.ToList();
        var ps = names.Select((n, i) => ("@r" + i, values[n])).ToArray();
        await DExec(ctx.Connection, ctx.Transaction, $"INSERT INTO [{table}] ({string.Join(", ", names.Select(n => "[" + n + "]"))}) VALUES ({string.Join(", ", ps.Select(p => p.Item1))})", ct: default, ps);
        ctx.Changes.InsertedRaw.Add(new RowSnap { Table = table, Cols = names.Select(n => ColVal.From(n, values[n])).ToList() });
    }
    /// <summary>Ham SQL silme + (izlemede) eski satırı geri alınabilsin diye önce görüntü alır.</summary>
    public async Task DeleteTrackedAsync(DefHookContext ctx, string table, IReadOnlyCollection<int> ids)
    {
        // An empty id list returns early, since "IN ()" is not valid SQL.
        if (ids.Count == 0) return;
        // The snapshot, which includes rows in cascading child tables, must be taken before the
        // DELETE, because the rows are gone afterwards.
        ctx.Changes.Deleted.AddRange(await SnapWithCascadeAsync(ctx.Connection, ctx.Transaction, table, ids, default));
        await DExec(ctx.Connection, ctx.Transaction, $"DELETE FROM [{table}] WHERE Id IN ({InList(ids)})", default);
    }
    /// <summary>Düz WHERE koşullu ham silme (önce görüntü alır).</summary>
    public static async Task DeleteRawTrackedAsync(DefHookContext ctx, string table, string where, params (string Key, object? Value)[] ps)
    {
        // The same where text and parameters drive both the snapshot and the delete, so both
        // select the same rows within the transaction.
        ctx.Changes.Deleted.AddRange(await DSnap(ctx.Connection, ctx.Transaction, table, where, ct: default, ps));
        await DExec(ctx.Connection, ctx.Transaction, "DELETE FROM [" + table + "] WHERE " + where, ct: default, ps.Select(p => (p.Item1, p.Item2)).ToArray());
    }

    // ─── Transaction'lı ───

    private static async Task<object?> DScalar(SqlConnection c, SqlTransaction? tx, string sql, CancellationToken ct, params (string Key, object? Value)[] ps)
    {
        // When a transaction is pending on the connection, SqlClient requires the command to carry
        // it, so the constructor is chosen by tx.
        await using var cmd = tx == null ? new SqlCommand(sql, c) : new SqlCommand(sql, c, tx);
        foreach (var p in ps) cmd.Parameters.AddWithValue(p.Key, P(p.Value));
        var o = await cmd.ExecuteScalarAsync(ct);
        return o is DBNull ? null : o;
    }
    private static async Task<int> DExec(SqlConnection c, SqlTransaction? tx, string sql, CancellationToken ct, params (string Key, object? Value)[] ps)
    {
        await using var cmd = tx == null ? new SqlCommand(sql, c) : new SqlCommand(sql, c, tx);
        foreach (var p in ps) cmd.Parameters.AddWithValue(p.Key, P(p.Value));
        return await cmd.ExecuteNonQueryAsync(ct);
    }
    /// <summary>Geri alma için satırın görüntüsü (o anki değerleriyle; silme/güncelleme öncesi alınır).</summary>
    private static async Task<List<RowSnap>> DSnap(SqlConnection c, SqlTransaction? tx, string table, string where, CancellationToken ct, params (string Key, object? Value)[] ps)
    {
        // SELECT * is used so the snapshot holds every column needed to put the row back.
        await using var cmd = tx == null ? new SqlCommand("SELECT * FROM [" + table + "] WHERE " + where, c) : new SqlCommand("SELECT * FROM [" + table + "] WHERE " + where, c, tx);
        foreach (var p in ps) cmd.Parameters.AddWithValue(p.Key, P(p.Value));
        var all = new List<RowSnap>();
        await using var rr = await cmd.ExecuteReaderAsync(ct);
        while (await rr.ReadAsync(ct)) all.Add(RowSnap.From(rr, table));
        return all;
    }
    /// <summary>Parametre değeri: null → DBNull.</summary>
    private static object P(object? v) => v ?? DBNull.Value;

    /// <summary>Form değerini kolonun türüne çevirir; çevrilemezse alan adıyla hata verir.</summary>
    private static object? ToDb(object? v, ColInfo col, string label)
    {
        // Null or DBNull becomes null, which P later binds as DBNull.
        if (v is null or DBNull) return null;
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        string? s = v as string;
        // Strings for non-text columns are trimmed, and a blank one becomes null, or the type
        // default when the column is NOT NULL. Strings for text columns keep their whitespace.
        if (s != null && col.Type is not ("nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" or "xml"))
        {
            s = s.Trim();
            if (s.Length == 0) return col.Nullable ? null : TypeDefault(col);
        }
        try
        {
            switch (col.Type)
            {
                // Strings are parsed with tr-TR rules, while other values are converted
                // invariantly.
                case "int": return s != null ? int.Parse(s, NumberStyles.Integer, tr) : Convert.ToInt32(v, CultureInfo.InvariantCulture);
                case "smallint": return s != null ? short.Parse(s, NumberStyles.Integer, tr) : Convert.ToInt16(v, CultureInfo.InvariantCulture);
                case "tinyint": return s != null ? byte.Parse(s, NumberStyles.Integer, tr) : Convert.ToByte(v, CultureInfo.InvariantCulture);
                case "bigint": return s != null ? long.Parse(s, NumberStyles.Integer, tr) : Convert.ToInt64(v, CultureInfo.InvariantCulture);
                // Only "1" or "true" (in any case) gives true. Any other string, such as "0" or
                // "yes", gives false without an error.
                case "bit": return s != null ? s is "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(v, CultureInfo.InvariantCulture);
                // Under tr-TR, '.' groups digits and ',' is the decimal sign, so "1.234,50" parses
                // as 1234.50, and "1.5" parses as 15.
                case "decimal" or "numeric" or "money" or "smallmoney": return s != null ? decimal.Parse(s, NumberStyles.Number, tr) : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                case "float": return s != null ? double.Parse(s, NumberStyles.Float | NumberStyles.AllowThousands, tr) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case "real": return s != null ? float.Parse(s, NumberStyles.Float | NumberStyles.AllowThousands, tr) : Convert.ToSingle(v, CultureInfo.InvariantCulture);
                // tr-TR parsing reads the day before the month.
                case "datetime" or "date" or "datetime2" or "smalldatetime": return s != null ? DateTime.Parse(s, tr) : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                // A Guid passes through unchanged, and a string is parsed as a Guid.
                case "uniqueidentifier": return v is Guid ? v : Guid.Parse(s!);
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            // Format, overflow and cast failures become one message that names the field label for
            // the user. Types the switch does not match fall through to the text handling below.
            throw new InvalidOperationException($"'{label}' değeri geçersiz: {v}");
        }
        // Text columns, xml and any type not listed above are stored as invariant strings.
        var text = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        // max_length is in bytes (-1 = max); n-types take two bytes a character.
        // ntext/text report 16 (a pointer size), not a length limit.
        int max = col.MaxLength <= 0 || col.Type is "ntext" or "text" ? 0 : col.Type is "nvarchar" or "nchar" ? col.MaxLength / 2 : col.MaxLength;
        // The length is counted in UTF-16 characters, and too long a value is rejected rather than
        // cut.
        if (max > 0 && text.Length > max) throw new InvalidOperationException($"'{label}' en fazla {max} karakter olabilir.");
        return text;
    }

    /// <summary>
    /// Fills NOT NULL columns that were left unset or blank. Dates take the current local time and
    /// Guids a new value, and any unlisted type gets an empty string.
    /// </summary>
    private static object TypeDefault(ColInfo col) => col.Type switch
    {
        "int" => 0, "smallint" => (short)0, "tinyint" => (byte)0, "bigint" => 0L, "bit" => false,
        "decimal" or "numeric" or "money" => 0m, "float" => 0d, "real" => 0f,
        "datetime" or "date" or "datetime2" => DateTime.Now, "uniqueidentifier" => Guid.NewGuid(), _ => "",
    };

    private async Task<int> InsertRowAsync(SqlConnection c, SqlTransaction tx, string table,
        IDictionary<string, object?> values, ChangeSet cs, CancellationToken ct,
        IReadOnlyDictionary<string, string>? labels = null)
    {
        // Only columns present in the schema are written, so keys in values that match no column
        // are ignored.
        var cols = await ColumnsAsync(c, tx, table, ct);
        var names = new List<string>();
        var ps = new List<(string, object?)>();
        int i = 0;
        foreach (var col in cols.Values)
        {
            // Identity and timestamp/rowversion values are generated by the server, and inserting
            // them explicitly fails.
            if (col.Identity || col.Type is "timestamp" or "rowversion") continue;
            if (values.TryGetValue(col.Name, out var v))
            {
                names.Add($"[{col.Name}]");
                ps.Add(("@p" + i, ToDb(v, col, labels?.GetValueOrDefault(col.Name) ?? col.Name)));
                i++;
            }
            else if (!col.Nullable)
            {
                names.Add($"[{col.Name}]");
                ps.Add(("@p" + i, TypeDefault(col)));
                i++;
            }
        }
        // SCOPE_IDENTITY returns the identity made by this INSERT in the same batch. For a table
        // with no identity it is NULL, which DScalar returns as null and Convert.ToInt32 turns
        // into 0.
        string sql = $"INSERT INTO [{table}] ({string.Join(", ", names)}) VALUES ({string.Join(", ", ps.Select(p => p.Item1))}); SELECT CAST(SCOPE_IDENTITY() AS int);";
        int id = Convert.ToInt32(await DScalar(c, tx, sql, ct, ps.ToArray()));
        // The (table, id) pair is recorded so the insert can be undone.
        cs.Inserted.Add(new TableId(table, id));
        return id;
    }
    /// <summary>
    /// These public wrappers pass no labels, so conversion errors name the column instead of a
    /// field label.
    /// </summary>
    public Task<int> InsertTrackedAsync(DefHookContext ctx, string table, Dictionary<string, object?> values, CancellationToken ct = default)
        => InsertRowAsync(ctx.Connection, ctx.Transaction, table, values, ctx.Changes, ct);
    public Task<bool> UpdateTrackedAsync(DefHookContext ctx, string table, int id, Dictionary<string, object?> values, CancellationToken ct = default)
        => UpdateRowAsync(ctx.Connection, ctx.Transaction, table, id, values, ctx.Changes, ct);
    private async Task<bool> UpdateRowAsync(SqlConnection c, SqlTransaction tx, string table, int id,
        IDictionary<string, object?> values, ChangeSet cs, CancellationToken ct,
        IReadOnlyDictionary<string, string>? labels = null)
    {
        var cols = await ColumnsAsync(c, tx, table, ct);
        // Geri al için eski görüntü (aynı transaction); kayıt artık yoksa silinmiş demektir
        var beforeRows = await DSnap(c, tx, table, "Id=@id", ct, ("@id", id));
        // A missing row stops the save with a message telling the user to refresh the list.
        var before = beforeRows.FirstOrDefault() ?? throw new InvalidOperationException("Kayıt bulunamadı (başka biri silmiş olabilir). Listeyi yenileyin.");
        var sets = new List<string>();
        var ps = new List<(string, object?)>();
        int i = 0;
        foreach (var (name, v) in values)
        {
            // Keys that are not columns are skipped. Id and identity columns are never written.
            if (!cols.TryGetValue(name, out var col)) continue;
            if (col.Identity || name.Equals("Id", StringComparison.OrdinalIgnoreCase)) continue;
            object? newDb = ToDb(v, col, labels?.GetValueOrDefault(name) ?? name);
            // Değeri değişmeyen alan yazılmaz
            if (SameValue(before.Get(name), newDb)) continue;
            sets.Add($"[{col.Name}]=@p{i}");
            ps.Add(("@p" + i, newDb));
            i++;
        }
        if (sets.Count == 0) return false; // Değişiklik yoksa ne SQL ne geri alma kaydı
        // @id is added after the @p parameters and is used only in the WHERE clause.
        ps.Add(("@id", id));
        await DExec(c, tx, $"UPDATE [{table}] SET {string.Join(", ", sets)} WHERE Id=@id", ct, ps.ToArray());
        // The before-image is recorded only when an UPDATE actually ran.
        cs.Updated.Add(before);
        return true;
    }

    /// <summary>
    /// Compares a stored value with a converted one, treating DBNull as null. Strings are compared
    /// case-sensitively. Numbers are compared as decimals, so int 5 and decimal 5.00 count as equal
    /// and no write happens.
    /// </summary>
    private static bool SameValue(object? a, object? b)
    {
        if (a is DBNull) a = null;
        if (b is DBNull) b = null;
        if (a == null || b == null) return a == null && b == null;
        if (a is string sa && b is string sb) return sa == sb;
        if (a is bool ba && b is bool bb) return ba == bb;
        try
        {
            // A double outside the decimal range throws OverflowException here, and the comparison
            // falls back to Equals.
            if (IsNumber(a) && IsNumber(b)) return Convert.ToDecimal(a, CultureInfo.InvariantCulture) == Convert.ToDecimal(b, CultureInfo.InvariantCulture);
        }
        catch { /* sayı dönüşümü olmazsa eşitlik kontrolüne geç */ }
        return Equals(a, b);
    }
    /// <summary>
    /// Other types, such as DateTime and Guid, are compared with Equals.
    /// </summary>
    private static bool IsNumber(object o) => o is int or long or short or byte or decimal or double or float;
    /// <summary>Silinecek satırları (görüntüyle) toplar; bağlı alt tablolarda da FK ile hangi satırların
    /// silineceğini bulup aynı biçimde toplar — geri alma silinmiş koleksiyonun tamamını geri koyar.</summary>
    private async Task<List<RowSnap>> SnapWithCascadeAsync(SqlConnection c, SqlTransaction? tx, string table, IReadOnlyCollection<int> ids, CancellationToken ct, int depth = 0)
    {
        var all = new List<RowSnap>();
        // Depths 0 to 6 are snapshotted, and deeper cascaded rows are not.
        if (ids.Count == 0 || depth > 6) return all;
        // Parent rows come first, and each child level follows its parent in the list.
        all.AddRange(await DSnap(c, tx, table, "Id IN (" + InList(ids) + ")", ct));
        foreach (var (child, col, cascade) in await ReferencesAsync(c, tx, table, ct))
        {
            // Only cascading foreign keys are followed, since only those child rows are removed
            // together with the parent.
            if (!cascade) continue; // SET NULL'da satırlar şemada kalır
            var childCols = await ColumnsAsync(c, tx, child, ct);
            // A child table without an Id column is snapshotted directly by its foreign key column
            // and not followed further.
            if (!childCols.ContainsKey("Id"))
            {
                all.AddRange(await DSnap(c, tx, child, $"[{col}] IN ({InList(ids)})", ct)); continue;
            }
            var childIds = new List<int>();
            await using var rd = tx == null
                ? new SqlCommand($"SELECT Id FROM [{child}] WHERE [{col}] IN ({InList(ids)})", c)
                : new SqlCommand($"SELECT Id FROM [{child}] WHERE [{col}] IN ({InList(ids)})", c, tx);
            // The inner using closes the reader before the recursion, because a connection without
            // MARS allows only one open reader.
            await using (var r = await rd.ExecuteReaderAsync(ct)) while (await r.ReadAsync(ct)) childIds.Add(r.GetInt32(0));
            all.AddRange(await SnapWithCascadeAsync(c, tx, child, childIds, ct, depth + 1));
        }
        return all;
    }

    /// <summary>Bir kaydı silmeden önce, bağlı SambaPOS kayıtları varsa engeller (uygulama içi FK kontrolü).</summary>
    private async Task<List<string>> DeleteBlockersAsync(SqlConnection c, SqlTransaction? tx, ModuleDef m, int id, CancellationToken ct)
    {
        // An empty result means nothing blocks the delete.
        var list = new List<string>();
        foreach (var chk in m.DeleteChecks)
        {
            // Each check's SQL gets @id and must return a count, and a NULL result counts as 0.
            // The message is formatted with the count as {0} under tr-TR rules.
            int n = Convert.ToInt32(await DScalar(c, tx, chk.Sql, ct, ("@id", id)) ?? 0, CultureInfo.InvariantCulture);
            if (n > 0) list.Add(string.Format(new CultureInfo("tr-TR"), chk.Message, n));
        }
        // Bu kaydı cascade olmayan FK ile kullanan kayıtlar — şema üzerinden genel kontrol
        foreach (var (child, col, cascade) in await ReferencesAsync(c, tx, m.Table, ct))
        {
            // Cascading references are skipped, because those rows are deleted along with the
            // record rather than blocking it.
            if (cascade) continue;
            int n = Convert.ToInt32(await DScalar(c, tx, $"SELECT COUNT(*) FROM [{child}] WHERE [{col}]=@id", ct, ("@id", id)) ?? 0);
            // TableTr gives a display name for the child table, and the raw table name is used
            // when it has none.
            if (n > 0) list.Add($"{n} {(TableTr.TryGetValue(child, out var ad) ? ad : child)} kaydı bunu kullanıyor");
        }
        return list;
    }

    private async Task SaveChildrenAsync(SqlConnection c, SqlTransaction tx, ChildDef ch, int parentId, List<ChildEdit>? edits, bool parentIsNew, ChangeSet cs, CancellationToken ct)
    {
        // Labels are keyed by column, with the first field for each column winning, so conversion
        // errors show that field's label.
        var labels = ch.Fields.DistinctBy(f => f.Column, StringComparer.OrdinalIgnoreCase).ToDictionary(f => f.Column, f => f.Label, StringComparer.OrdinalIgnoreCase);
        if (edits == null) // alt tablo düzenlenmemiş: yalnız yeni üründe varsayılan satırı oluştur
        {
            // Only map-type sections get a default row, and only when the parent was just inserted
            // and its children were not edited.
            if (parentIsNew && ch.IsMap)
            {
                var vals = new Dictionary<string, object?>(ch.InsertDefaults, StringComparer.OrdinalIgnoreCase) { [ch.FkColumn] = parentId };
                await InsertRowAsync(c, tx, ch.Table, vals, cs, ct, labels);
            }
            return;
        }
        // Liste: dokunulmayanlar KALIR, fazlalıklar silinir, yenileri eklenir, değişenler güncellenir
        var existingRows = await DSnap(c, tx, ch.Table, $"[{ch.FkColumn}]=@p", ct, ("@p", parentId));
        // Edits with Id 0 or less are new rows, and positive ids are rows to keep.
        var keep = edits.Where(e => e.Id > 0)
            .Select(e => e.Id)
            .ToHashSet();
        // For example, if rows 4, 5 and 6 exist and the edits hold ids 5 and 0, then rows 4 and 6
        // are removed, row 5 is updated and one row is inserted.
        var removed = existingRows
            .Where(s => !keep.Contains(s.Id))
            .Select(s => s.Id)
            .ToList();
        if (removed.Count > 0)
        {
            // Silmeden önce görüntü al (bağlı alt tablolar dâhil) — geri alma silinen tüm satırları geri koyar
            cs.Deleted.AddRange(await SnapWithCascadeAsync(c, tx, ch.Table, removed, ct));
            // The delete runs only after the cascaded snapshot has been taken on the same
            // transaction.
            await DExec(c, tx, $"DELETE FROM [{ch.Table}] WHERE Id IN ({InList(removed)})", ct);
        }
        int nextSort = 0;
        // The maximum is read after the deletes, so new rows continue from the rows that remain.
        // For example, with a maximum of 30, new rows get 40, 50 and so on.
        if (ch.SortColumn != null)
            nextSort = Convert.ToInt32(await DScalar(c, tx, $"SELECT ISNULL(MAX([{ch.SortColumn}]),0) FROM [{ch.Table}] WHERE [{ch.FkColumn}]=@p", ct, ("@p", parentId)) ?? 0, CultureInfo.InvariantCulture);
        foreach (var e in edits)
        {
            if (e.Id > 0)
                await UpdateRowAsync(c, tx, ch.Table, e.Id, e.Values, cs, ct, labels);
            else
            {
                var vals = new Dictionary<string, object?>(ch.InsertDefaults, StringComparer.OrdinalIgnoreCase);
                // Edited values override InsertDefaults. The foreign key is set afterwards, so an
                // edit cannot attach the row to another parent.
                foreach (var (k, v) in e.Values) vals[k] = v;
                vals[ch.FkColumn] = parentId;
                // A sort value is assigned only when the edit gives none or gives null.
                if (ch.SortColumn != null && (!vals.TryGetValue(ch.SortColumn, out var sv) || sv == null)) vals[ch.SortColumn] = nextSort += 10;
                await InsertRowAsync(c, tx, ch.Table, vals, cs, ct, labels);
            }
        }
        // This runs after the deletes and inserts above have already run on tx, so those writes
        // disappear only if the transaction is rolled back.
        if (ch.IsMap && edits.Count == 0)
            throw new InvalidOperationException("'" + ch.Title + "' bölümünde en az bir satır olmalı (hiç satır yoksa SambaPOS bu tanımı hiçbir yerde göstermez). Her yerde geçerli olması için tümü 'Tümü' olan bir satır bırakın.");
    }
}
