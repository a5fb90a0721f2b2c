/*
 * Reads and writes a SambaPOS SQL Server database. Every public method opens its own connection
 * through OpenAsync, which builds a fresh connection string from the config and password given to
 * the constructor, and disposes the connection before returning. The read methods return product,
 * category, menu and dashboard data. The schema helpers query and cache column lists and foreign
 * keys per table, so a module's table layout is checked before rows are loaded or written.
 * TestAsync is the only public method that turns connection errors into a user message; the others
 * let exceptions propagate.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text;

namespace EvvoBex.Yonetim.Core;

/// <summary>SambaPOS5 SQL Server bağlantısı.</summary>
public sealed partial class SambaDb
{
    /// <summary>
    /// The password is held apart from the config and is only used when Windows authentication is
    /// off.
    /// </summary>
    public SambaDb(AppConfig cfg, string password) { _config = cfg; _password = password; }

    /// <summary>
    /// Rebuilt on every read, so changes to the config object take effect on the next OpenAsync. A
    /// blank Database falls back to the default catalog name, and ConnectTimeout is in seconds.
    /// </summary>
    public string ConnectionString
    {
        get
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = _config.Server,
                InitialCatalog = string.IsNullOrWhiteSpace(_config.Database) ? "SambaPOS5" : _config.Database,
                TrustServerCertificate = true,
                Encrypt = false,
                ConnectTimeout = 8,
                ApplicationName = "EvvoBex Yonetim Merkezi",
            };
            // With integrated security the stored user and password are ignored entirely.
            if (_config.WindowsAuth) b.IntegratedSecurity = true;
            else { b.UserID = _config.User; b.Password = _password; }
            return b.ConnectionString;
        }
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose; a failed open
    /// throws.
    /// </summary>
    private async Task<SqlConnection> OpenAsync(CancellationToken ct = default)
    {
        var c = new SqlConnection(ConnectionString);
        await c.OpenAsync(ct);
        return c;
    }

    public async Task<(bool ok, string message)> TestAsync(CancellationToken ct = default)
    {
        try
        {
            using var c = await OpenAsync(ct);
            // Counts how many of the three core tables exist, so any value below 3 means at least
            // one is missing.
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name IN ('MenuItems','MenuItemPortions','MenuItemPrices');", c);
            var n = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            if (n < 3) return (false, "Bağlantı kuruldu ama bu bir SambaPOS veritabanı gibi görünmüyor (MenuItems/MenuItemPortions/MenuItemPrices tabloları eksik).");
            // ScalarStringAsync returns null on any error, so a database without ProgramSettings
            // falls through to VersionInfo, and if both fail the message simply omits the version.
            var ver = await ScalarStringAsync(c, "SELECT TOP 1 [Value] FROM ProgramSettings WHERE [Name]='DatabaseVersion'", ct)
                   ?? await ScalarStringAsync(c, "SELECT TOP 1 CAST([Version] AS nvarchar(50)) FROM VersionInfo ORDER BY [Version] DESC", ct);
            return (true, $"Bağlantı başarılı. Veritabanı: {c.Database}" + (ver == null ? "" : $" · SambaPOS şema sürümü: {ver}"));
        }
        catch (Exception ex) { return (false, Friendly(ex)); }
    }

    /// <summary>
    /// Unlike TestAsync, connection and query errors are not caught here. A missing version setting
    /// becomes an empty string.
    /// </summary>
    public async Task<Overview> GetOverviewAsync(CancellationToken ct = default)
    {
        using var c = await OpenAsync(ct);
        int prod = await ScalarIntAsync(c, "SELECT COUNT(*) FROM MenuItems", ct);
        int cat = await ScalarIntAsync(c, "SELECT COUNT(*) FROM ScreenMenuCategories", ct);
        int por = await ScalarIntAsync(c, "SELECT COUNT(*) FROM MenuItemPortions", ct);
        var ver = await ScalarStringAsync(c, "SELECT TOP 1 [Value] FROM ProgramSettings WHERE [Name]='DatabaseVersion'", ct) ?? "";
        return new Overview { ProductCount = prod, CategoryCount = cat, PortionCount = por, SambaVersion = ver, Database = c.Database, Server = _config.Server };
    }

    public async Task<List<ScreenMenu>> GetScreenMenusAsync(CancellationToken ct = default)
    {
        var list = new List<ScreenMenu>();
        using var c = await OpenAsync(ct);
        using var cmd = new SqlCommand("SET NOCOUNT ON; SELECT Id, Name FROM ScreenMenus ORDER BY Id;", c);
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(new ScreenMenu { Id = r.GetInt32(0), Name = r.IsDBNull(1) ? "" : r.GetString(1) });
        return list;
    }

    /// <summary>
    /// The LEFT JOIN keeps categories that have no items, and COUNT(DISTINCT) over their null
    /// MenuItemId gives 0. SortOrder is in GROUP BY only because ORDER BY uses it. The menu filter
    /// is applied before grouping, so counts cover only that menu's categories.
    /// </summary>
    public async Task<List<Category>> GetCategoriesAsync(int? screenMenuId = null, CancellationToken ct = default)
    {
        string where = screenMenuId.HasValue ? "WHERE sc.ScreenMenuId = @mid" : "";
        string q = $@"SET NOCOUNT ON;
            SELECT sc.Id, sc.Name, COUNT(DISTINCT si.MenuItemId) AS N
            FROM ScreenMenuCategories sc
            LEFT JOIN ScreenMenuItems si ON si.ScreenMenuCategoryId = sc.Id
            {where}
            GROUP BY sc.Id, sc.Name, sc.SortOrder
            ORDER BY sc.SortOrder, sc.Id;";
        var list = new List<Category>();
        using var c = await OpenAsync(ct);
        using var cmd = new SqlCommand(q, c);
        if (screenMenuId.HasValue) cmd.Parameters.AddWithValue("@mid", screenMenuId.Value);
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(new Category { Id = r.GetInt32(0), Name = r.IsDBNull(1) ? "" : r.GetString(1), ProductCount = r.GetInt32(2) });
        return list;
    }

    // Bir ekran menüsündeki (veya tüm) ürünleri + fiyatlarını getirir. priceTag verilirse o fiyat listesi tercih edilir.
    public async Task<List<Product>> GetProductsAsync(int? screenMenuId = null, string priceTag = null, CancellationToken ct = default)
    {
        // The clause starts with AND because the query's WHERE 1=1 lets the optional filter be
        // appended without further checks.
        string where = screenMenuId.HasValue ? "AND sc.ScreenMenuId = @mid" : "";
        // Price priority for each portion is the requested tag, then the untagged price, then any
        // price, then 0. For example, a portion priced 50 untagged and 60 under tag X yields 60
        // when priceTag is "X", and 50 when priceTag is null or has no matching row.
        string priceExpr = priceTag != null
            ? @"COALESCE(
                 (SELECT TOP 1 Price FROM MenuItemPrices WHERE MenuItemPortionId = mpo.Id AND PriceTag = @tag),
                 (SELECT TOP 1 Price FROM MenuItemPrices WHERE MenuItemPortionId = mpo.Id AND PriceTag IS NULL),
                 (SELECT TOP 1 Price FROM MenuItemPrices WHERE MenuItemPortionId = mpo.Id), 0)"
            : @"COALESCE(
                 (SELECT TOP 1 Price FROM MenuItemPrices WHERE MenuItemPortionId = mpo.Id AND PriceTag IS NULL),
                 (SELECT TOP 1 Price FROM MenuItemPrices WHERE MenuItemPortionId = mpo.Id), 0)";
        // Returns one row per portion, so an item with two portions appears twice. The screen
        // item's own name is used unless it is null or empty, in which case the menu item's name
        // is used.
        string q = $@"SET NOCOUNT ON;
            SELECT sc.Id, sc.Name, si.Id, COALESCE(NULLIF(si.Name,''), mi.Name), mi.Id, mpo.Id, mpo.Name, {priceExpr} AS Price,
                   ISNULL(mi.Barcode,''), ISNULL(mi.GroupCode,'')
            FROM ScreenMenuItems si
            JOIN ScreenMenuCategories sc ON sc.Id = si.ScreenMenuCategoryId
            JOIN MenuItems mi ON mi.Id = si.MenuItemId
            JOIN MenuItemPortions mpo ON mpo.MenuItemId = mi.Id
            WHERE 1=1 {where}
            ORDER BY sc.SortOrder, sc.Id, si.SortOrder, si.Id, mpo.Id;";
        var list = new List<Product>();
        using var c = await OpenAsync(ct);
        using var cmd = new SqlCommand(q, c);
        if (screenMenuId.HasValue) cmd.Parameters.AddWithValue("@mid", screenMenuId.Value);
        // @tag is only referenced by the tagged price expression, so it is bound only in that
        // case.
        if (priceTag != null) cmd.Parameters.AddWithValue("@tag", priceTag);
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new Product
            {
                CategoryId = r.GetInt32(0), Category = r.IsDBNull(1) ? "" : r.GetString(1),
                ScreenMenuItemId = r.GetInt32(2), Name = r.IsDBNull(3) ? "" : r.GetString(3),
                ItemId = r.GetInt32(4), PortionId = r.GetInt32(5),
                Portion = r.IsDBNull(6) ? "" : r.GetString(6), Price = r.GetDecimal(7),
                Barcode = r.IsDBNull(8) ? "" : r.GetString(8), GroupCode = r.IsDBNull(9) ? "" : r.GetString(9),
            });
        return list;
    }

    // ---------- yardımcılar ----------
    private static async Task<int> ScalarIntAsync(SqlConnection c, string q, CancellationToken ct)
    {
        using var cmd = new SqlCommand(q, c);
        var v = await cmd.ExecuteScalarAsync(ct);
        return (v is null || v is DBNull) ? 0 : Convert.ToInt32(v);
    }

    private static async Task<string?> ScalarStringAsync(SqlConnection c, string q, CancellationToken ct)
    {
        // Any failure, including a missing table or column, becomes null. This lets callers chain
        // alternative lookups with ??.
        try
        {
            using var cmd = new SqlCommand(q, c);
            var v = await cmd.ExecuteScalarAsync(ct);
            return (v is null || v is DBNull) ? null : Convert.ToString(v);
        }
        catch { return null; }
    }

    /// <summary>
    /// Groups SQL error numbers by the message shown for them. Anything else, including non-SQL
    /// exceptions, falls back to the raw exception message.
    /// </summary>
    private static string Friendly(Exception ex)
    {
        if (ex is SqlException se)
        {
            if (se.Number == 18456) return "Kullanıcı adı veya parola hatalı (SQL Server girişi reddetti).";
            if (se.Number == 911 || se.Number == 4060) return "Veritabanı bulunamadı. Veritabanı adını kontrol edin (ör. SambaPOS5).";
            if (se.Number == -1 || se.Number == 2 || se.Number == 53 || se.Number == 40) return "SQL Server'a ulaşılamadı. Sunucu adı/IP, örnek adı ve portu kontrol edin; SQL Server ve TCP/IP açık mı?";
        }
        return "Bağlantı hatası: " + ex.Message;
    }

    // ---------- dashboard ----------
    public async Task<DashboardData> GetDashboardAsync(CancellationToken ct = default)
    {
        var d = new DashboardData();
        // Day boundaries come from the local machine's clock, not the server's. Each range is
        // half-open, such as [today, tomorrow).
        var today = DateTime.Today;
        using var c = await OpenAsync(ct);

        // Tüm sayaçları tek komutta, ardışık sonuç kümeleri olarak toplar (tarihler yerel makineden).
        string q = @"SET NOCOUNT ON;
            SELECT COUNT(*), ISNULL(SUM(TotalAmount),0) FROM Tickets WHERE [Date] >= @d AND [Date] < @e;
            SELECT COUNT(*), ISNULL(SUM(RemainingAmount),0) FROM Tickets WHERE IsClosed = 0;
            SELECT ISNULL(SUM(TotalAmount),0) FROM Tickets WHERE [Date] >= @y AND [Date] < @d;
            SELECT p.Name, SUM(p.Amount) FROM Payments p WHERE p.[Date] >= @d AND p.[Date] < @e GROUP BY p.Name ORDER BY SUM(p.Amount) DESC;
            SELECT TOP 6 o.MenuItemName, SUM(o.Quantity), SUM(o.Price * o.Quantity)
              FROM Orders o JOIN Tickets t ON t.Id = o.TicketId
              WHERE t.[Date] >= @d AND t.[Date] < @e AND o.CalculatePrice = 1
              GROUP BY o.MenuItemName ORDER BY SUM(o.Price * o.Quantity) DESC;
            SELECT CAST([Date] AS date), SUM(TotalAmount) FROM Tickets WHERE [Date] >= @w AND [Date] < @e GROUP BY CAST([Date] AS date);
            SELECT TOP 1 StartDate, EndDate FROM WorkPeriods ORDER BY Id DESC;";
        using var cmd = new SqlCommand(q, c);
        cmd.Parameters.AddWithValue("@d", today);
        cmd.Parameters.AddWithValue("@e", today.AddDays(1));
        cmd.Parameters.AddWithValue("@y", today.AddDays(-1));
        // Six days back plus today gives seven calendar days for the weekly chart.
        cmd.Parameters.AddWithValue("@w", today.AddDays(-6));
        using var r = await cmd.ExecuteReaderAsync(ct);

        // The result sets must be consumed in the same order as the SELECTs above; reordering
        // either side misreads every later set. Each NextResultAsync moves past a set even when it
        // returned no rows.
        if (await r.ReadAsync(ct)) { d.TodayTickets = r.GetInt32(0); d.TodayTotal = r.GetDecimal(1); }
        await r.NextResultAsync(ct);
        if (await r.ReadAsync(ct)) { d.OpenTickets = r.GetInt32(0); d.OpenAmount = r.GetDecimal(1); }
        await r.NextResultAsync(ct);
        if (await r.ReadAsync(ct)) d.YesterdayTotal = r.GetDecimal(0);
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct)) d.TodayPayments.Add((r.IsDBNull(0) ? "?" : r.GetString(0), r.GetDecimal(1)));
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct)) d.TodayTop.Add((r.IsDBNull(0) ? "?" : r.GetString(0), r.GetDecimal(1), r.GetDecimal(2)));
        await r.NextResultAsync(ct);
        var map = new Dictionary<DateTime, decimal>();
        while (await r.ReadAsync(ct)) map[r.GetDateTime(0)] = r.GetDecimal(1);
        // Builds the days oldest first, from i=6 (today minus 6) to i=0 (today). Days with no
        // tickets get 0 from GetValueOrDefault, so the list always has seven entries.
        for (int i = 6; i >= 0; i--) { var day = today.AddDays(-i); d.Last7.Add((day, map.GetValueOrDefault(day))); }
        await r.NextResultAsync(ct);
        if (await r.ReadAsync(ct))
        {
            var s = r.GetDateTime(0); var e = r.GetDateTime(1);
            d.WorkPeriodStart = s;
            // The latest work period counts as open when its start and end are equal.
            d.WorkPeriodOpen = s == e;
        }
        return d;
    }

    // ---------- modüller (genel CRUD) ----------
    private async Task<Dictionary<string, ColInfo>> ColumnsAsync(SqlConnection c, SqlTransaction? tx, string table, CancellationToken ct)
    {
        lock (_cols) { if (_cols.TryGetValue(table, out var v)) return v; }
        // Column lookups ignore case, matching how module definitions name columns.
        var dict = new Dictionary<string, ColInfo>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new SqlCommand(@"SELECT c.name, ty.name, c.is_nullable, c.is_identity, c.max_length
            FROM sys.columns c JOIN sys.types ty ON ty.user_type_id = c.user_type_id
            WHERE c.object_id = OBJECT_ID(@t)", c, tx);
        // Names are resolved in the dbo schema only.
        cmd.Parameters.AddWithValue("@t", "dbo." + table);
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            dict[r.GetString(0)] = new ColInfo(r.GetString(0), r.GetString(1).ToLowerInvariant(), r.GetBoolean(2), r.GetBoolean(3), r.GetInt16(4));
        lock (_cols) _cols[table] = dict;
        return dict;
    }

    /// <summary>Tabloda olmayan kolonları (tablo yoksa tabloyu) missing listesine ekler.</summary>
    private async Task CheckColumnsAsync(SqlConnection c, List<string> missing, string table, IEnumerable<string> cols, CancellationToken ct)
    {
        var have = await ColumnsAsync(c, null, table, ct);
        // An empty column set means the table itself is absent, so only the table name is reported
        // instead of every column.
        if (have.Count == 0) { missing.Add(table); return; }
        // Distinct ensures a column listed by several sources is reported once.
        foreach (var col in cols.Distinct(StringComparer.OrdinalIgnoreCase))
            if (!have.ContainsKey(col)) missing.Add(table + "." + col);
    }

    // Bu tabloya (parent olarak) bağlanan alt tablolar: (childTable, kolon, silinince cascade mi)
    private async Task<List<(string child, string col, bool cascade)>> ReferencesAsync(SqlConnection c, SqlTransaction? tx, string table, CancellationToken ct)
    {
        lock (_refs) { if (_refs.TryGetValue(table, out var v)) return v; }
        var list = new List<(string, string, bool)>();
        using var cmd = new SqlCommand(@"SELECT OBJECT_NAME(fk.parent_object_id), COL_NAME(fkc.parent_object_id, fkc.parent_column_id),
                   CASE WHEN fk.delete_referential_action = 1 THEN 1 ELSE 0 END
            FROM sys.foreign_keys fk JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
            WHERE fk.referenced_object_id = OBJECT_ID(@t)", c, tx);
        cmd.Parameters.AddWithValue("@t", "dbo." + table);
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add((r.GetString(0), r.GetString(1), r.GetInt32(2) == 1));
        lock (_refs) _refs[table] = list;
        return list;
    }

    /// <summary>
    /// Keeps only the column name from each ORDER BY term. For example, "SortOrder DESC, [Name]"
    /// yields "SortOrder" and "Name".
    /// </summary>
    private static IEnumerable<string> OrderColumns(string orderBy) =>
        orderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
               .Select(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].Trim('[', ']'));

    // Modülün kullandığı kolonlar veritabanında yoksa açıklama döner, hepsi varsa null.
    public async Task<string?> CheckModuleSchemaAsync(ModuleDef m, CancellationToken ct = default)
    {
        using var c = await OpenAsync(ct);
        var missing = new List<string>();
        await CheckColumnsAsync(c, missing, m.Table,
            m.Fields.Where(f => !f.Virtual).Select(f => f.Column)
                .Concat(m.InsertDefaults.Keys).Concat(OrderColumns(m.OrderBy)).Append("Id").Append(m.NameColumn), ct);
        foreach (var ch in m.Children)
        {
            var cols = ch.Fields.Select(f => f.Column)
                .Concat(ch.InsertDefaults.Keys).Concat(OrderColumns(ch.OrderBy)).Append("Id").Append(ch.FkColumn);
            if (ch.SortColumn != null) cols = cols.Append(ch.SortColumn);
            await CheckColumnsAsync(c, missing, ch.Table, cols, ct);
        }
        return missing.Count == 0 ? null : "Bu SambaPOS sürümünde beklenen alanlar yok: " + string.Join(", ", missing) + ". Yanlış yazmamak için bu ekran kapatıldı.";
    }

    public async Task<List<DefRow>> LoadDefRowsAsync(ModuleDef m, CancellationToken ct = default)
    {
        // The name column is placed first and duplicates are dropped without regard to case, so a
        // field that is also the name column is selected once.
        var cols = m.Fields.Where(f => !f.Virtual).Select(f => f.Column).Prepend(m.NameColumn)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Id is always the first selected column, followed by cols in list order. Where and
        // OrderBy are inserted into the SQL as written, so they must be valid SQL fragments.
        string sql = $"SELECT [Id], {string.Join(", ", cols.Select(x => "[" + x + "]"))} FROM [{m.Table}]"
                   + (m.Where == null ? "" : " WHERE " + m.Where) + " ORDER BY " + m.OrderBy;
        using var c = await OpenAsync(ct);
        return await ReadRowsAsync(c, null, sql, cols, ct);
    }
}
