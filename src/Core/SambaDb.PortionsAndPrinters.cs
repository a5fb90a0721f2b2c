/*
 * Manages product deletion, removal of products from screen menus, portion and price editing, and
 * print-job-to-printer mappings on a SQL Server database, plus small SQL helpers shared by the
 * rest of the partial class. Each public method opens its own connection through OpenAsync. The
 * multi-step writes run in one transaction on that connection. In those methods the open-ticket
 * guard runs first, inside the same transaction. If any later statement throws, the whole call is
 * rolled back and the exception is rethrown. The read methods map NULL names to empty strings or
 * '?' placeholders so the callers always receive non-null text.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    /// <summary>
    /// Shared serializer options with default settings; being static, one instance serves every
    /// SambaDb object.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    /// <summary>
    /// Static string-to-bool map, so its contents are shared across all SambaDb instances for the
    /// life of the process.
    /// </summary>
    private static readonly Dictionary<string, bool> IdentityCache = new();

    /// <summary>Satış/stok/görev verisini temizlerken silinen "çocuk" tablolar (FK); önce silinir.</summary>
    private static readonly (string Label, string Table, string Category)[] ClearTables =
    {
        ("Adisyondaki masa/müşteri bağları", "TicketEntities", "sales"),
        ("Ödemeler", "Payments", "sales"),
        ("Para üstü kayıtları", "ChangePayments", "sales"),
        ("Ödenmiş ürün kayıtları", "PaidItems", "sales"),
        ("İndirim / ek ücret uygulamaları", "Calculations", "sales"),
        ("Otomasyon komutu günlüğü", "AutomationCommandLogs", "sales"),
        ("Siparişler", "Orders", "sales"),
        ("Adisyonlar", "Tickets", "sales"),
        ("Ürün zamanlayıcı değerleri", "ProductTimerValues", "sales"),
        ("Mali cihaz (TSE) kayıtları", "TseTransactions", "sales"),
        ("Arşiv mali cihaz kayıtları", "ArchivedTseTransactions", "sales"),
        ("Stok hareketleri", "InventoryTransactions", "stock"),
        ("Stok belgeleri (alım, transfer…)", "InventoryTransactionDocuments", "stock"),
        ("Gün sonu maliyet satırları", "CostItems", "sales"),
        ("Gün sonu stok satırları", "PeriodicConsumptionItems", "sales"),
        ("Gün sonu depo tüketimleri", "WarehouseConsumptions", "sales"),
        ("Gün sonu stok hesapları", "PeriodicConsumptions", "sales"),
        ("Hesap hareketi satırları (cari bakiyeler)", "AccountTransactionValues", "sales"),
        ("Hesap hareketleri", "AccountTransactions", "sales"),
        ("Hesap belgeleri", "AccountTransactionDocuments", "sales"),
        ("İş günleri (gün sonları)", "WorkPeriods", "sales"),
        ("Masa/varlık durum geçmişi", "EntityStateLogs", "sales"),
        ("Mutfak ekranı görev adımları", "TaskTokens", "tasks"),
        ("Mutfak ekranı görevleri", "Tasks", "tasks"),
    };

    /// <summary>
    /// Maps table names to Turkish display labels. The lookup ignores case, so "orders" and
    /// "Orders" both return "sipariş".
    /// </summary>
    private static readonly Dictionary<string, string> TableTr = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Users"] = "kullanıcı", ["UserRoles"] = "rol", ["PaymentTypes"] = "ödeme türü",
        ["ChangePaymentTypes"] = "para üstü türü", ["TicketTypes"] = "adisyon tipi",
        ["Tickets"] = "adisyon", ["CalculationTypes"] = "indirim/servis tipi",
        ["TaxTemplates"] = "vergi şablonu", ["InventoryTransactionDocumentTypes"] = "stok belge tipi",
        ["Payments"] = "ödeme", ["Orders"] = "sipariş", ["RecipeItems"] = "reçete satırı",
        ["InventoryTransactions"] = "stok hareketi", ["Departments"] = "departman",
        ["Terminals"] = "terminal", ["Accounts"] = "hesap",
    };

    /// <summary>
    /// Throws if any of the given portions of this product appear in an order on a ticket with
    /// IsClosed = 0. Orders refer to a portion only by MenuItemId plus PortionName, so deleting or
    /// renaming such a portion would leave those orders without a match. It runs on the caller's
    /// connection and transaction, so the caller's catch rolls back the whole save.
    /// </summary>
    internal static async Task EnsurePortionsNotInOpenTicketsAsync(
        SqlConnection c, SqlTransaction tx, int menuItemId, IEnumerable<int> portionIds, CancellationToken ct)
    {
        var ids = portionIds.Distinct().ToList();
        // Nothing to check. This return also keeps the query from being built with an empty IN ()
        // list, which is invalid SQL.
        if (ids.Count == 0) return;
        var used = new List<string>();
        await using (var cmd = new SqlCommand(
            "SELECT p.Name, COUNT(*) FROM MenuItemPortions p\n" +
            "              JOIN Orders o ON o.MenuItemId = p.MenuItemId AND o.PortionName = p.Name\n" +
            "              JOIN Tickets t ON t.Id = o.TicketId\n" +
            "              WHERE t.IsClosed = 0 AND p.MenuItemId = @m AND p.Id IN (" + string.Join(",", ids) + ") GROUP BY p.Name", c, tx))
        {
            cmd.Parameters.AddWithValue("@m", menuItemId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // One row per portion name in use. For example, a portion "Büyük" in 3 open orders
            // becomes "\"Büyük\" (3 sipariş)", and all such texts are joined into one message.
            while (await r.ReadAsync(ct))
                used.Add($"\"{r.GetString(0)}\" ({r.GetInt32(1)} sipariş)");
        }
        if (used.Count > 0)
            throw new InvalidOperationException(
                "Şu an AÇIK adisyonda kullanılan porsiyon silinemez ve adı değiştirilemez: "
                + string.Join(", ", used) + ". Fiyatı değiştirebilirsiniz; silme/ad değişikliğini adisyon kapandıktan sonra yapın.");
    }

    /// <summary>Bir ürünü porsiyon/fiyat kayıtlarıyla silmeye çalışır.</summary>
    public async Task DeleteProductAsync(int menuItemId, CancellationToken ct = default)
    {
        // Routes a single delete through the bulk path, so it gets the same open-ticket check,
        // transaction and rollback.
        await DeleteProductsBulkAsync(new[] { menuItemId }, ct);
    }

    /// <summary>Birden çok ürünü TEK transaction'da, TEK bağlantıyla siler (ekran menüsü kayıtları,
    /// fiyatlar, porsiyonlar, ürün). Hata olursa tümü geri alınır ve hata yukarı iletilir.
    /// Dönüş: silinenlerin sayısı.</summary>
    public async Task<int> DeleteProductsBulkAsync(IEnumerable<int> menuItemIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed first. An empty input returns 0 without opening a connection.
        var ids = menuItemIds.Distinct().ToList();
        if (ids.Count == 0) return 0;
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // Called before any DELETE and inside the transaction. If it throws, the catch rolls
            // back with nothing deleted.
            await EnsureNotInOpenTicketsAsync(c, tx, ids, ct);
            foreach (var id in ids)
            {
                // Rows are deleted children first: screen entries, recipe items and recipes, then
                // prices, then portions, then the product itself. This follows the foreign keys.
                await ExecAsync(c, tx, "DELETE FROM ScreenMenuItems WHERE MenuItemId=@id", ("@id", id), ct);
                // RecipeItems reach the product only through Recipes and then MenuItemPortions, so
                // they are found by nested subqueries. They must go while the portions still
                // exist.
                await ExecAsync(c, tx, "DELETE FROM RecipeItems WHERE RecipeId IN (SELECT Id FROM Recipes WHERE PortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@id))", ("@id", id), ct);
                await ExecAsync(c, tx, "DELETE FROM Recipes WHERE PortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@id)", ("@id", id), ct);
                await ExecAsync(c, tx, "DELETE FROM MenuItemPrices WHERE MenuItemPortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@id)", ("@id", id), ct);
                await ExecAsync(c, tx, "DELETE FROM MenuItemPortions WHERE MenuItemId=@id", ("@id", id), ct);
                await ExecAsync(c, tx, "DELETE FROM MenuItems WHERE Id=@id", ("@id", id), ct);
            }
            await tx.CommitAsync(ct);
            // The count is of distinct ids processed, not of rows actually removed. An id with no
            // MenuItems row still counts.
            return ids.Count;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Ürünleri menüden kaldırır (pasife alır): yalnız ekran menüsü butonları silinir; ürün, porsiyon,
    /// fiyat ve satış geçmişi kalır. Tek transaction. Dönüş: silinen buton sayısı.</summary>
    public async Task<int> RemoveFromMenuAsync(IEnumerable<int> menuItemIds, CancellationToken ct = default)
    {
        // Only ScreenMenuItems rows are removed. The products stay, along with their portions,
        // prices and order history.
        var ids = menuItemIds.Distinct().ToList();
        if (ids.Count == 0) return 0;
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            int n = 0;
            foreach (var id in ids)
                n += await Exec(c, tx, "DELETE FROM ScreenMenuItems WHERE MenuItemId=@id", ct, ("@id", id));
            await tx.CommitAsync(ct);
            return n;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Aynı ürün bir ekran kategorisinde birden çok kez varsa sadece
    /// <c>MIN(Id)</c>'li olanı bırakır (idempotent, ScreenMenuItems'e unique constraint yok).</summary>
    public async Task<int> FixDuplicateScreenItemsAsync(CancellationToken ct = default)
    {
        // Runs without an explicit transaction, as one statement.
        await using var c = await OpenAsync(ct);
        // Rows are numbered per (category, product) pair in Id order, and every row after the
        // first is deleted. For Ids 5, 9 and 12 on the same pair, 9 and 12 go and 5 stays. Running
        // it again deletes nothing.
        await using var cmd = new SqlCommand(@"
            WITH d AS (
              SELECT Id, ROW_NUMBER() OVER (PARTITION BY ScreenMenuCategoryId, MenuItemId ORDER BY Id) AS rn
              FROM ScreenMenuItems)
            DELETE FROM ScreenMenuItems WHERE Id IN (SELECT Id FROM d WHERE rn > 1);", c);
        // Returns the number of duplicate rows deleted.
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    // ===================== Porsiyon yönetimi =====================

    /// <summary>Bir ürünün porsiyonları + fiyatı (PriceTag'i olmayan ana fiyat).</summary>
    public async Task<List<(int Id, string Name, int Multiplier, decimal Price)>> GetPortionsAsync(
        int menuItemId, CancellationToken ct = default)
    {
        // Price falls back in three steps: the untagged price, else any price row of the portion,
        // else 0. Rows come ordered by portion Id.
        var list = new List<(int, string, int, decimal)>();
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT p.Id, p.Name, p.Multiplier,
                   ISNULL((SELECT TOP 1 Price FROM MenuItemPrices WHERE MenuItemPortionId=p.Id AND PriceTag IS NULL),
                          ISNULL((SELECT TOP 1 Price FROM MenuItemPrices WHERE MenuItemPortionId=p.Id), 0)) AS Price
            FROM MenuItemPortions p WHERE p.MenuItemId=@id ORDER BY p.Id", c);
        cmd.Parameters.AddWithValue("@id", menuItemId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetInt32(2), r.GetDecimal(3)));
        return list;
    }

    /// <summary>Porsiyonları tek transaction'da kaydeder: id>0 + dolu ad → güncelle; id=0 → ekle;
    /// silinenler → MenuItemPrices + MenuItemPortions. Fiyat ana (PriceTag NULL) fiyata yazılır.</summary>
    public async Task SavePortionsAsync(int menuItemId, IEnumerable<(int Id, string Name, int Multiplier, decimal Price)> portions,
        IEnumerable<int> deletedIds, CancellationToken ct = default)
    {
        // Rows with blank names are dropped from the save entirely. They are not deleted either,
        // unless their id is also in deletedIds.
        var rows = portions.Where(p => !string.IsNullOrWhiteSpace(p.Name)).ToList();
        // This check runs before a connection is opened, so nothing is written when every name is
        // blank.
        if (rows.Count == 0) throw new InvalidOperationException("Üründe en az bir porsiyon olmalı.");
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // Collects the portions the open-ticket guard must check: every deleted id plus every
            // renamed existing portion.
            var touched = new List<int>(deletedIds.Distinct());
            foreach (var p in rows.Where(n => n.Id != 0))
            {
                var old = await Scalar(c, tx,
                    "SELECT Name FROM MenuItemPortions WHERE Id=@p", ct, ("@p", p.Id)) as string;
                // Names are compared after trimming and ignoring case under the current culture,
                // so "büyük " to "Büyük" is not a rename, while "Büyük" to "Orta" is. A missing
                // row gives null and is skipped.
                if (old is not null && !old.Trim().Equals(p.Name.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    touched.Add(p.Id);
            }
            // Runs before any write in the transaction. A blocked rename or delete leaves the
            // portions untouched.
            await EnsurePortionsNotInOpenTicketsAsync(c, tx, menuItemId, touched, ct);
            foreach (var id in deletedIds.Distinct())
            {
                // Price rows reference the portion, so they are removed before it.
                await ExecAsync(c, tx, "DELETE FROM MenuItemPrices WHERE MenuItemPortionId=@p", ("@p", id), ct);
                await ExecAsync(c, tx, "DELETE FROM MenuItemPortions WHERE Id=@p", ("@p", id), ct);
            }
            foreach (var p in rows)
            {
                var name = p.Name.Trim();
                // A multiplier of zero or below is stored as 1.
                var mult = p.Multiplier <= 0 ? 1 : p.Multiplier;
                if (p.Id == 0)
                {
                    // SCOPE_IDENTITY returns the id generated by this INSERT in this scope. The
                    // new price row needs it as its foreign key.
                    var nid = Convert.ToInt32(await Scalar(c, tx,
                        "INSERT INTO MenuItemPortions (Name, MenuItemId, Multiplier) VALUES (@n, @m, @mult); SELECT CAST(SCOPE_IDENTITY() AS int);",
                        ct, ("@n", name), ("@m", menuItemId), ("@mult", mult)));
                    await ExecAsync(c, tx, "INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (@p, NULL, @v)",
                        ("@p", nid), ("@v", p.Price), ct);
                }
                else
                {
                    await ExecAsync(c, tx, "UPDATE MenuItemPortions SET Name=@n, Multiplier=@mult WHERE Id=@id",
                        ("@n", name), ("@mult", mult), ("@id", p.Id), ct);
                    // @@ROWCOUNT reflects the UPDATE in the same batch. If the portion had no
                    // untagged price, one is inserted, and tagged prices are never changed.
                    await ExecAsync(c, tx,
                        "UPDATE MenuItemPrices SET Price=@v WHERE MenuItemPortionId=@p AND PriceTag IS NULL; " +
                        "IF @@ROWCOUNT=0 INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (@p, NULL, @v);",
                        ("@p", p.Id), ("@v", p.Price), ct);
                }
            }
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Yazdırma işleri (Mutfak, Paket, Tüm ürünler...).</summary>
    public async Task<List<NamedRef>> GetPrintJobsAsync(CancellationToken ct = default)
        => await NamedListAsync("SELECT Id, Name FROM PrintJobs ORDER BY Id", ct);

    /// <summary>
    /// Template id and name list, read through NamedListAsync.
    /// </summary>
    public async Task<List<NamedRef>> GetPrinterTemplatesAsync(CancellationToken ct = default)
        => await NamedListAsync("SELECT Id, Name FROM PrinterTemplates ORDER BY Id", ct);

    /// <summary>
    /// Printer id and name list, read through NamedListAsync.
    /// </summary>
    public async Task<List<NamedRef>> GetPrinterRefsAsync(CancellationToken ct = default)
        => await NamedListAsync("SELECT Id, Name FROM Printers ORDER BY Id", ct);

    /// <summary>Tüm yazıcı haritaları: iş → ürün/grup kapsamı + yazıcı + şablon.</summary>
    public async Task<List<PrinterMapRow>> GetPrinterMapsAsync(CancellationToken ct = default)
    {
        // Scope text gives a group code priority over a product id. Group "İçecek" with MenuItemId
        // 7 shows "Grup: İçecek", while no group and MenuItemId 0 shows "Tüm ürünler". The LEFT
        // JOINs plus ISNULL turn missing job, printer or template names into '?', so GetString
        // never meets NULL in those columns.
        var list = new List<PrinterMapRow>();
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT pm.Id, ISNULL(j.Name,'?') AS PrintJob,
                   CASE WHEN ISNULL(pm.MenuItemGroupCode,'')<>'' THEN 'Grup: '+pm.MenuItemGroupCode
                        WHEN pm.MenuItemId<>0 THEN 'Ürün #'+CAST(pm.MenuItemId AS nvarchar(12))
                        ELSE 'Tüm ürünler' END AS Scope,
                   pm.PrinterId, ISNULL(p.Name,'?') AS Yazici, pm.PrinterTemplateId, ISNULL(t.Name,'?') AS Sablon
            FROM PrinterMaps pm
            LEFT JOIN PrintJobs j ON j.Id=pm.PrintJobId
            LEFT JOIN Printers p ON p.Id=pm.PrinterId
            LEFT JOIN PrinterTemplates t ON t.Id=pm.PrinterTemplateId
            ORDER BY pm.PrintJobId, pm.Id", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new PrinterMapRow { Id = r.GetInt32(0), PrintJob = r.GetString(1), Scope = r.GetString(2),
                PrinterId = r.GetInt32(3), PrinterName = r.GetString(4), TemplateId = r.GetInt32(5), TemplateName = r.GetString(6) });
        return list;
    }

    /// <summary>Haritanın hedef yazıcı + şablonunu değiştirir.</summary>
    public async Task UpdatePrinterMapAsync(int mapId, int printerId, int templateId, CancellationToken ct = default)
    {
        // The affected-row count is ignored, so an unknown mapId changes nothing and raises no
        // error.
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand("UPDATE PrinterMaps SET PrinterId=@p, PrinterTemplateId=@t WHERE Id=@id", c);
        cmd.Parameters.AddWithValue("@p", printerId);
        cmd.Parameters.AddWithValue("@t", templateId);
        cmd.Parameters.AddWithValue("@id", mapId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Expects column 0 to be an int id and column 1 a name. A NULL name becomes "". Each call
    /// opens its own connection.
    /// </summary>
    private async Task<List<NamedRef>> NamedListAsync(string sql, CancellationToken ct)
    {
        var list = new List<NamedRef>();
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand(sql, c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(new NamedRef { Id = r.GetInt32(0), Name = r.IsDBNull(1) ? "" : r.GetString(1) });
        return list;
    }

    /// <summary>
    /// Builds the command with no transaction set. SqlClient requires a command on a connection
    /// with a pending local transaction to carry that transaction, so this overload suits only
    /// connections without one. Both DBNull and an empty result come back as null.
    /// </summary>
    private static async Task<object?> Scalar(SqlConnection c, string sql, CancellationToken ct,
        params (string p, object v)[] ps)
    {
        await using var cmd = new SqlCommand(sql, c);
        foreach (var (p, v) in ps) cmd.Parameters.AddWithValue(p, v);
        var r = await cmd.ExecuteScalarAsync(ct);
        return r is DBNull ? null : r;
    }

    /// <summary>
    /// Two-parameter form. Like its siblings, it enlists in the given transaction and discards the
    /// affected-row count.
    /// </summary>
    private static async Task ExecAsync(SqlConnection c, SqlTransaction tx, string sql,
        (string p1, object v1) a, (string p2, object v2) b, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, c, tx);
        cmd.Parameters.AddWithValue(a.p1, a.v1);
        cmd.Parameters.AddWithValue(b.p2, b.v2);
        await cmd.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Single-parameter form, used for the per-id deletes.
    /// </summary>
    private static async Task ExecAsync(SqlConnection c, SqlTransaction tx, string sql,
        (string p1, object v1) a, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, c, tx);
        cmd.Parameters.AddWithValue(a.p1, a.v1);
        await cmd.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Three-parameter form, used for the portion name and multiplier update.
    /// </summary>
    private static async Task ExecAsync(SqlConnection c, SqlTransaction tx, string sql,
        (string p1, object v1) a, (string p2, object v2) b, (string p3, object v3) d, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, c, tx);
        cmd.Parameters.AddWithValue(a.p1, a.v1);
        cmd.Parameters.AddWithValue(b.p2, b.v2);
        cmd.Parameters.AddWithValue(d.p3, d.v3);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// NULL becomes "". Any other value is converted with Convert.ToString, so an int 42 reads as
    /// "42".
    /// </summary>
    internal static string Str(SqlDataReader r, int i)
        => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)) ?? "";

    /// <summary>
    /// NULL becomes 0. Any other value goes through Convert.ToDecimal, so int, float or numeric
    /// columns are all accepted.
    /// </summary>
    internal static decimal D(SqlDataReader r, int i)
        => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i));
}
