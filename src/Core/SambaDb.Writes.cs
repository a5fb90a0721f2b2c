/*
 * Writes to the POS system's SQL Server database: it adds and removes table entities with their
 * screen items, lists printers, previews and applies bulk base-price changes, and manages screen
 * menu categories and products. It also reports which products appear on open tickets. Each public
 * method opens its own connection through OpenAsync. Multi-statement writes run inside one
 * SqlTransaction that is committed at the end, or rolled back and rethrown on any exception.
 * Private helpers take the caller's connection and transaction, so their inserts commit or fail
 * together with the caller's work. Bulk pricing has two steps: PreviewBulkPriceAsync computes rows
 * with BulkNewPrice, then ApplyBulkPriceAsync writes those rows back.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>SambaPOS'un yerel veritabanına (SQL Server) doğrudan yazma.</summary>
public sealed partial class SambaDb
{
    /// <summary>
    /// Verilen adlarla 'Masalar' varlık tipine satır ekler. Ad başına mükerrer kontrolü var:
    /// zaten varlık olarak kayıtlı adlar atlanır. Dönüş: EKLENEN varlık Id'leri (sıra korunur).
    /// </summary>
    public async Task<List<int>> AddMasasBulkAsync(IEnumerable<string> names, CancellationToken ct = default)
    {
        var added = new List<int>();
        // Null names become empty and are trimmed, and empty ones are dropped. Duplicates are
        // removed with the default ordinal comparer, so " A" and "A" collapse but "a" and "A" both
        // stay. The order of first occurrence is kept.
        var list = names.Select(n => (n ?? "").Trim()).Where(n => n.Length > 0).Distinct().ToList();
        // Returns before any connection is opened, so input that is empty or all blank never
        // touches the database.
        if (list.Count == 0) return added;
        await using var c = await OpenAsync(ct);
        // The type lookup runs before the transaction starts, so a missing type throws with
        // nothing begun.
        int typeId = await MasaTypeOrThrow(c, ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            foreach (var name in list)
            {
                // The duplicate check runs per name inside the transaction, and the Name
                // comparison follows the database column's collation, not C# string rules.
                int exists = Convert.ToInt32(await Scalar(c, tx, "SELECT COUNT(*) FROM Entities WHERE EntityTypeId=@t AND Name=@n", ct,
                    ("@t", typeId), ("@n", name)));
                if (exists > 0) continue;                       // mükerrer: atla, işi bozma
                // Only new rows add an Id, so a skipped name makes the result shorter than the
                // input list.
                added.Add(await InsertOneMasaAsync(c, tx, typeId, name, ct));
            }
            await tx.CommitAsync(ct);
            return added;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    private async Task<int> MasaTypeOrThrow(SqlConnection c, CancellationToken ct)
    {
        // A null result falls back to 0, which the next line turns into an exception.
        int typeId = Convert.ToInt32(await Scalar(c, "SELECT TOP 1 Id FROM EntityTypes WHERE Name=N'Masalar'", ct) ?? 0);
        if (typeId == 0) throw new InvalidOperationException("SambaPOS'ta 'Masalar' varlık tipi bulunamadı.");
        return typeId;
    }

    /// <summary>Bir masayı ekran öğesiyle birlikte ekler; yeni Entity Id'sini döndürür.</summary>
    private async Task<int> InsertOneMasaAsync(SqlConnection c, SqlTransaction tx, int typeId, string name, CancellationToken ct)
    {
        // The same batch inserts the entity with AccountId and WarehouseId set to 0, then reads
        // SCOPE_IDENTITY so the new Id comes back in one round trip.
        int entityId = Convert.ToInt32(await Scalar(c, tx, "INSERT INTO Entities (EntityTypeId, Name, AccountId, WarehouseId, LastUpdateTime)\n" +
              "              VALUES (@t, @n, 0, 0, SYSDATETIME()); SELECT CAST(SCOPE_IDENTITY() AS int);", ct,
            ("@t", typeId), ("@n", name)));
        // SortOrder: bu tipin her masa ekranında en sona ekle.
        await ExecAsync(c, tx, "INSERT INTO EntityScreenItems (EntityScreenId, Name, EntityId, SortOrder, LastUpdateTime)\n" +
              "              SELECT s.Id, @n, @e,\n" +
              "                     ISNULL((SELECT MAX(i.SortOrder) FROM EntityScreenItems i WHERE i.EntityScreenId=s.Id),0)+10,\n" +
              "                     SYSDATETIME()\n" +
              "              FROM EntityScreens s WHERE s.EntityTypeId=@t;", ("@n", name), ("@e", entityId), ("@t", typeId), ct);
        // The screen-item insert above adds one row for every EntityScreens row of this type. On a
        // screen whose highest SortOrder is 40 the new item gets 50, and on an empty screen it
        // gets 10. If the type has no screens, no screen item is written but the entity Id is
        // still returned.
        return entityId;
    }

    /// <summary>
    /// Bir masayı siler (ekran öğesi + durum değerleri + varlık). Açık adisyonu olan masa silinmez.
    /// </summary>
    public async Task RemoveMasaAsync(int entityId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // The open-ticket check runs before and outside the transaction. Any unclosed ticket
        // linked through TicketEntities blocks the delete.
        await using (var chk = new SqlCommand("SELECT COUNT(*) FROM TicketEntities te JOIN Tickets t ON t.Id=te.Ticket_Id\n" +
              "              WHERE te.EntityId=@e AND t.IsClosed=0", c))
        {
            chk.Parameters.AddWithValue("@e", entityId);
            if (Convert.ToInt32(await chk.ExecuteScalarAsync(ct)) > 0)
                throw new InvalidOperationException("Bu masada AÇIK adisyon var; önce adisyonu kapatın. Masa silinmedi.");
        }
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // Rows that reference the entity are deleted before the Entities row. An Id that does
            // not exist deletes nothing and raises no error.
            await ExecAsync(c, tx, "DELETE FROM EntityScreenItems WHERE EntityId=@e", ("@e", entityId), ct);
            await ExecAsync(c, tx, "DELETE FROM EntityStateValues WHERE EntityId=@e", ("@e", entityId), ct);
            await ExecAsync(c, tx, "DELETE FROM Entities WHERE Id=@e", ("@e", entityId), ct);
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Yazıcı listesi (Printers: Id, Name, PrinterType, ShareName, CustomPrinterName; PrinterType: 0=Ticket 1=Html 2=PortPrinter 3=Demo 4=WindowsPrinter). Bağlantı adı: CustomPrinterName doluysa o, yoksa ShareName.</summary>
    public async Task<List<(int Id, string Name, string Type, string Port)>> GetPrintersAsync(CancellationToken ct = default)
    {
        var list = new List<(int, string, string, string)>();
        await using var c = await OpenAsync(ct);
        // ISNULL turns missing share and custom names into empty strings, so the GetString calls
        // below never meet DBNull for those columns.
        await using var cmd = new SqlCommand("SELECT Id, Name, PrinterType, ISNULL(ShareName,''), ISNULL(CustomPrinterName,'') FROM Printers ORDER BY Id", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            int t = r.IsDBNull(2) ? 0 : r.GetInt32(2);
            // Codes outside 0–4 are shown as "Tip " plus the number, so 7 becomes "Tip 7".
            string type = t switch { 0 => "Ticket (yazıcı)", 1 => "HTML", 2 => "Port", 3 => "Demo", 4 => "Windows", _ => "Tip " + t };
            // CustomPrinterName wins, and ShareName is used only when the custom name is empty.
            string port = r.GetString(4); if (port.Length == 0) port = r.GetString(3);
            list.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1), type, port));
        }
        return list;
    }

    /// <summary>Windows'taki yazıcı kuyruklarının adları.</summary>
    public static List<string> GetWindowsPrinters()
    {
        var list = new List<string>();
        // Reads every queue from the local print server and disposes the server afterwards.
        try { using var server = new System.Printing.LocalPrintServer(); foreach (var q in server.GetPrintQueues()) list.Add(q.Name); }
        catch { /* yazdırma hizmetine ulaşılamazsa boş */ }
        // If an exception occurs partway through the loop, the names collected so far are still
        // returned.
        return list;
    }

    /// <summary>
    /// Toplu fiyat önizleme: kapsama göre MenuItemPrices fiyat satırları + mevcut fiyat + yeni fiyat.
    /// Kapsam: kategori verilmişse o kategori, değilse verilen ekran menüsü (yoksa tüm menü).
    /// Yalnız temel fiyatlar (PriceTag NULL) — etiketli fiyatlar dahil değil.
    /// </summary>
    public async Task<List<BulkPriceRow>> PreviewBulkPriceAsync(int? screenMenuId, int? categoryId, string mode, decimal value, decimal roundTo, CancellationToken ct = default)
    {
        // A category takes precedence over a menu, and with both null no scope filter is added.
        // The inner join to ScreenMenuItems still limits results to prices of products that have
        // at least one menu button.
        string where = categoryId is { } ci ? "AND sc.Id=@cat"
                      : screenMenuId is { } mi ? "AND sc.ScreenMenuId=@menu"
                      : "";
        // Grouping by price Id collapses a product that has several buttons into one row. MIN
        // picks the alphabetically smallest button name, and NULLIF/COALESCE fall back to the menu
        // item name when a button name is empty.
        string sql = "SET NOCOUNT ON;\n" +
            "            SELECT mp.Id AS PriceId, MIN(COALESCE(NULLIF(si.Name,''), mi.Name)) AS Product, MIN(mpo.Name) AS Portion, mp.Price AS OldP\n" +
            "            FROM MenuItemPrices mp\n" +
            "            JOIN MenuItemPortions mpo ON mpo.Id = mp.MenuItemPortionId\n" +
            "            JOIN MenuItems mi ON mi.Id = mpo.MenuItemId\n" +
            "            JOIN ScreenMenuItems si ON si.MenuItemId = mi.Id\n" +
            "            JOIN ScreenMenuCategories sc ON sc.Id = si.ScreenMenuCategoryId\n" +
            "            WHERE mp.PriceTag IS NULL " + where + "\n" +
            "            GROUP BY mp.Id, mp.Price\n" +
            "            ORDER BY Product;";
        var list = new List<BulkPriceRow>();
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand(sql, c);
        // This follows the same precedence as the filter text above, so only the placeholder that
        // appears in the SQL gets a parameter.
        if (categoryId is { } cati) cmd.Parameters.AddWithValue("@cat", cati);
        else if (screenMenuId is { } menui) cmd.Parameters.AddWithValue("@menu", menui);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            decimal old = r.GetDecimal(3);
                        // New is computed in memory only; nothing is written until
                        // ApplyBulkPriceAsync.
                        list.Add(new BulkPriceRow { PriceId = r.GetInt32(0), Product = r.IsDBNull(1) ? "" : r.GetString(1), Portion = r.IsDBNull(2) ? "" : r.GetString(2), Old = old, New = BulkNewPrice(old, mode, value, roundTo) });
        }
        return list;
    }

    /// <summary>Toplu fiyat hesabı: tek fiyatın yeni değeri ("percent"/"add"/"set", yuvarlama adımı).</summary>
    public static decimal BulkNewPrice(decimal old, string mode, decimal value, decimal roundTo)
    {
        // An unknown mode keeps the old price, which is still rounded below. For example,
        // "percent" with old 45 and value 10 gives 45 × 1.1 = 49.5.
        decimal calc = mode switch
        {
            "percent" => old * (1 + value / 100m),
            "add" => old + value,
            "set" => value,
            _ => old
        };
        // The first pass rounds to cents with half away from zero, so 12.345 becomes 12.35.
        decimal nv = Math.Round(calc, 2, MidpointRounding.AwayFromZero);
        // A positive step rounds to its nearest multiple. With step 5, 49.5 gives 9.9, then 10,
        // then 50, and 47.5 gives 9.5, then 10, then 50. A step of zero or less skips this pass.
        if (roundTo > 0) nv = Math.Round(nv / roundTo, 0, MidpointRounding.AwayFromZero) * roundTo;  // bankacı yuvarlaması yerine yarımda yukarı
        // Results below zero are clamped. For example, "add" of −60 on 45 gives −15, which becomes
        // 0.
        if (nv < 0) nv = 0;
        return nv;
    }

    /// <summary>Fiyatları toplu uygular; değişen satır sayısını döner.</summary>
    public async Task<int> ApplyBulkPriceAsync(IEnumerable<BulkPriceRow> rows, CancellationToken ct = default)
    {
        // One transaction covers every row, so a failed update undoes all earlier updates.
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            int n = 0;
            foreach (var row in rows)
            {
                // Unchanged rows are skipped and sent no UPDATE.
                if (row.New == row.Old) continue;
                await using var cmd = new SqlCommand("UPDATE MenuItemPrices SET Price=@p WHERE Id=@id", c, tx);
                cmd.Parameters.AddWithValue("@p", row.New); cmd.Parameters.AddWithValue("@id", row.PriceId);
                // The count adds up affected rows, so a price Id that no longer exists adds 0.
                n += await cmd.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
            return n;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// Ekran grubu (ScreenMenuCategory) ekler; yeni kategori Id'sini döndürür. screenMenuId verilmezse
    /// (0 veya negatif) mevcut kategorilerdeki en küçük ScreenMenuId, o da yoksa 1 kullanılır.
    /// </summary>
    public async Task<int> AddCategoryAsync(int screenMenuId, string name, CancellationToken ct = default)
    {
        // A null name becomes empty and is rejected before any connection is opened.
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Kategori adı boş olamaz.");
        await using var c = await OpenAsync(ct);
        int menu = screenMenuId;
        if (menu <= 0)
        {
            // MIN over an empty table gives NULL, which Scalar returns as null.
            menu = Convert.ToInt32(await Scalar(c, "SELECT MIN(ScreenMenuId) FROM ScreenMenuCategories", ct) ?? 1);
        }
        // The menu lookup runs outside the transaction, and only the insert itself is wrapped.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            int id = await InsertCategoryAsync(c, tx, menu, name, ct);
            await tx.CommitAsync(ct);
            return id;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Ekran grubu (kategori) siler — içindeki ürün yerleşimleriyle birlikte.</summary>
    public async Task DeleteCategoryAsync(int categoryId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // Product placements are removed before the category row, so none are left pointing at
            // a deleted category. An unknown Id deletes nothing and raises no error.
            await ExecAsync(c, tx, "DELETE FROM ScreenMenuItems WHERE ScreenMenuCategoryId=@c", ("@c", categoryId), ct);
            await ExecAsync(c, tx, "DELETE FROM ScreenMenuCategories WHERE Id=@c", ("@c", categoryId), ct);
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// Tek ürünü günceller (ad/grup kodu/barkod). Boş grup kodu ve barkod NULL olarak yazılır.
    /// </summary>
    public async Task UpdateProductAsync(int menuItemId, string name, string? groupCode, string? barcode, CancellationToken ct = default)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Ürün adı boş olamaz.");
        await using var c = await OpenAsync(ct);
        // This single statement runs without a transaction. An unknown Id updates zero rows, and
        // that goes unreported.
        await using var cmd = new SqlCommand("UPDATE MenuItems SET Name=@n, GroupCode=@g, Barcode=@b WHERE Id=@id", c);
        cmd.Parameters.AddWithValue("@n", name);
        // Null or whitespace-only values are written as NULL, and other values are trimmed.
        cmd.Parameters.AddWithValue("@g", string.IsNullOrWhiteSpace(groupCode) ? DBNull.Value : groupCode!.Trim());
        cmd.Parameters.AddWithValue("@b", string.IsNullOrWhiteSpace(barcode) ? DBNull.Value : barcode!.Trim());
        cmd.Parameters.AddWithValue("@id", menuItemId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Gruba tek ürün ekler (ürün + 'Normal' porsiyon + fiyat + ekran öğesi); GroupCode olarak grubun
    /// adı yazılır. Yeni MenuItem Id'sini döndürür.
    /// </summary>
    public async Task<int> AddProductAsync(int categoryId, string name, decimal price, CancellationToken ct = default)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Ürün adı boş olamaz.");
        // A price of zero passes here; InsertOneProductAsync then writes no price row for it.
        if (price < 0) throw new ArgumentException("Fiyat negatif olamaz.");
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // The category name is read inside the transaction. If the category is missing, or the
            // value is not a string, grp is null and GroupCode is stored as NULL.
            string? grp = await Scalar(c, tx,
                "SELECT Name FROM ScreenMenuCategories WHERE Id=@c", ct, ("@c", categoryId)) as string;
            int itemId = await InsertOneProductAsync(c, tx, categoryId, grp, name, price, ct);
            await tx.CommitAsync(ct);
            return itemId;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// TOPLU ürün ekleme — tek bağlantı, tek transaction; grup adı döngü dışında bir kez okunur.
    /// Boş adlar atlanır. Başarısızlıkta HEPSİ geri alınır (AddProductAsync ile aynı).
    /// </summary>
    public async Task<List<int>> AddProductsBulkAsync(int categoryId, IEnumerable<(string Name, decimal Price)> items, CancellationToken ct = default)
    {
        // A connection and transaction are opened even for empty input, which then commits nothing
        // and returns an empty list.
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            var ids = new List<int>();
            string? grp = await Scalar(c, tx,
                "SELECT Name FROM ScreenMenuCategories WHERE Id=@c", ct, ("@c", categoryId)) as string;
            foreach (var it in items)
            {
                string name = (it.Name ?? "").Trim();
                // Blank names are skipped silently. Names are not de-duplicated here, so repeated
                // names create separate products.
                if (name.Length == 0) continue;
                // The throw happens inside the try, so products already inserted for earlier items
                // are rolled back.
                if (it.Price < 0) throw new ArgumentException("'" + name + "' için fiyat negatif olamaz.");
                ids.Add(await InsertOneProductAsync(c, tx, categoryId, grp, name, it.Price, ct));
            }
            await tx.CommitAsync(ct);
            return ids;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// Tek ürünü verilen tx içinde yazar (ürün + porsiyon + fiyat + ekran öğesi); grup adı
    /// çağıranda okunup verilir. Fiyat sıfırsa fiyat satırı yazılmaz.
    /// </summary>
    private async Task<int> InsertOneProductAsync(SqlConnection c, SqlTransaction tx, int categoryId, string? grp,
        string name, decimal price, CancellationToken ct)
    {
        // Inserts the product with ItemType 0 and reads its identity in the same batch.
        int itemId = Convert.ToInt32(await Scalar(c, tx,
            "INSERT INTO MenuItems (Name, GroupCode, ItemType) VALUES (@n, @g, 0); SELECT CAST(SCOPE_IDENTITY() AS int);",
            ct, ("@n", name), ("@g", (object?)grp ?? DBNull.Value)));
        // Every new product gets exactly one portion named Normal with multiplier 1.
        int portionId = Convert.ToInt32(await Scalar(c, tx,
            "INSERT INTO MenuItemPortions (Name, MenuItemId, Multiplier) VALUES (N'Normal', @id, 1); SELECT CAST(SCOPE_IDENTITY() AS int);",
            ct, ("@id", itemId)));
        // A base price row (PriceTag NULL) is written only for prices above zero.
        if (price > 0)
            await ExecAsync(c, tx, "INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (@p, NULL, @v)", ("@p", portionId), ("@v", price), ct);
        await InsertScreenMenuItemAsync(c, tx, categoryId, itemId, ct);
        return itemId;
    }

    /// <summary>Ürünü bir kategoriye menü butonu olarak ekler (menü dışı ürünü geri koyar).</summary>
    public async Task AddScreenMenuItemAsync(int categoryId, int itemId, CancellationToken ct = default)
    {
        // No existence check is made here, so each call inserts another button for the item in
        // that category.
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            await InsertScreenMenuItemAsync(c, tx, categoryId, itemId, ct);
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Hiçbir menüde butonu olmayan ürünler (porsiyon sayısı, ana fiyat, sipariş sayısıyla).</summary>
    public async Task<List<OffMenuProduct>> GetOffMenuProductsAsync(CancellationToken ct = default)
    {
        var list = new List<OffMenuProduct>();
        await using var c = await OpenAsync(ct);
        // A product counts as off-menu when no ScreenMenuItems row references it in any category.
        // Its price is the base price of the portion with the lowest Id, or 0 when it has none.
        // Its order count covers all orders, whether the ticket is open or closed.
        await using var cmd = new SqlCommand(@"SET NOCOUNT ON;
            SELECT mi.Id, ISNULL(mi.Name,''), ISNULL(mi.GroupCode,''),
                   (SELECT COUNT(*) FROM MenuItemPortions p WHERE p.MenuItemId = mi.Id),
                   ISNULL((SELECT TOP 1 mp.Price FROM MenuItemPrices mp JOIN MenuItemPortions p ON p.Id = mp.MenuItemPortionId
                           WHERE p.MenuItemId = mi.Id AND mp.PriceTag IS NULL ORDER BY p.Id), 0),
                   (SELECT COUNT(*) FROM Orders o WHERE o.MenuItemId = mi.Id)
            FROM MenuItems mi
            WHERE NOT EXISTS (SELECT 1 FROM ScreenMenuItems si WHERE si.MenuItemId = mi.Id)
            ORDER BY mi.Name;", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new OffMenuProduct
            {
                ItemId = r.GetInt32(0), Name = r.GetString(1), GroupCode = r.GetString(2),
                PortionCount = r.GetInt32(3), Price = r.GetDecimal(4), OrderCount = r.GetInt32(5),
            });
        return list;
    }

    /// <summary>
    /// Appends a menu button that copies appearance settings from an existing button. It prefers
    /// one in the same category, ordered by SortOrder and then Id, and otherwise takes the first
    /// match from any category.
    /// </summary>
    private static async Task InsertScreenMenuItemAsync(SqlConnection c, SqlTransaction tx, int categoryId, int itemId, CancellationToken ct)
    {
        const string insertFromTemplateSql =
            "INSERT INTO ScreenMenuItems (Name, Header, Appearance, ScreenMenuCategoryId, MenuItemId, SortOrder, AutoSelect, ButtonColor, Quantity, ImagePath, FontSize, SubMenuTag, ItemPortion, OrderTags, OrderStates, AutomationCommand, AutomationCommandValue, DisablePortionSelection, GroupTag)\n" +
            "            SELECT TOP 1 NULL, NULL, Appearance, @c, @id, @sort, AutoSelect, NULL, Quantity, NULL, FontSize, NULL, NULL, NULL, NULL, NULL, NULL, DisablePortionSelection, NULL\n" +
            "            FROM ScreenMenuItems\n" +
            "            ORDER BY CASE WHEN ScreenMenuCategoryId=@c THEN 0 ELSE 1 END, SortOrder, Id;";
        // The new button goes 10 past the category's highest SortOrder, so an empty category
        // starts at 10.
        int sort = Convert.ToInt32(await Scalar(c, tx, "SELECT ISNULL(MAX(SortOrder),0)+10 FROM ScreenMenuItems WHERE ScreenMenuCategoryId=@c", ct, ("@c", categoryId)) ?? 10);
        await using var cmd = new SqlCommand(insertFromTemplateSql, c, tx);
        cmd.Parameters.AddWithValue("@c", categoryId); cmd.Parameters.AddWithValue("@id", itemId); cmd.Parameters.AddWithValue("@sort", sort);
        // INSERT…SELECT TOP 1 inserts zero rows when ScreenMenuItems has no rows at all, which
        // triggers the fixed-value insert below.
        int inserted = await cmd.ExecuteNonQueryAsync(ct);
        if (inserted == 0)
            await ExecAsync(c, tx, "INSERT INTO ScreenMenuItems (Name, Appearance, ScreenMenuCategoryId, MenuItemId, SortOrder, AutoSelect, Quantity, FontSize, DisablePortionSelection) VALUES (NULL, 0, @c, @id, @sort, 0, 0, 0, 0)", ("@c", categoryId), ("@id", itemId), ("@sort", sort), ct);
    }

    /// <summary>
    /// Verilen ürünlerden şu an AÇIK adisyonda duranlar: ürün, adı ve sipariş sayısı.
    /// </summary>
    public async Task<List<(int Id, string Name, int Count)>> GetOpenTicketUsageAsync(List<int> menuItemIds, CancellationToken ct = default)
    {
        // Duplicate Ids are removed, and an empty list returns before any connection is opened.
        var ids = menuItemIds.Distinct().ToList();
        var list = new List<(int Id, string Name, int Count)>();
        if (ids.Count == 0) return list;
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT o.MenuItemId, MAX(ISNULL(o.MenuItemName,'')), COUNT(*) FROM Orders o JOIN Tickets t ON t.Id=o.TicketId\n" +
            "              WHERE t.IsClosed=0 AND o.MenuItemId IN (" + string.Join(",", ids.Select((_, i) => "@i" + i)) + ") GROUP BY o.MenuItemId", c);
        for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue("@i" + i, ids[i]);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add((r.GetInt32(0), r.GetString(1), r.GetInt32(2)));
        return list;
    }

    /// <summary>
    /// Ürünün geçmişteki tüm sipariş satırlarının sayısı.
    /// </summary>
    public async Task<int> GetOrderCountAsync(int menuItemId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // Counts orders on every ticket, open or closed.
        return Convert.ToInt32(await Scalar(c, "SELECT COUNT(*) FROM Orders WHERE MenuItemId=@i", ct, ("@i", menuItemId)) ?? 0);
    }

    /// <summary>
    /// Bu MenuItem id'lerinden biri AÇIK bir adisyonda sipariş olarak duruyorsa fırlatır; hata mesajı
    /// ürün adlarını ve sipariş sayılarını listeler.
    /// </summary>
    internal static async Task EnsureNotInOpenTicketsAsync(SqlConnection c, SqlTransaction tx, IEnumerable<int> itemIds, CancellationToken ct)
    {
        // Runs inside the caller's transaction. Distinct Ids are written straight into the IN
        // list, so [3, 7] becomes "IN (3,7)". An empty list returns without a query.
        var ids = itemIds.Distinct().ToList();
        if (ids.Count == 0) return;
        var used = new List<string>();
        await using (var cmd = new SqlCommand(
            "SELECT MAX(ISNULL(o.MenuItemName,'')), COUNT(*) FROM Orders o JOIN Tickets t ON t.Id=o.TicketId\n" +
            "              WHERE t.IsClosed=0 AND o.MenuItemId IN (" + string.Join(",", ids) + ") GROUP BY o.MenuItemId", c, tx))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) used.Add($"\"{r.GetString(0)}\" ({r.GetInt32(1)} sipariş)");
        // Each item still on an open ticket adds one entry, such as "\"Tost\" (2 sipariş)", and
        // all entries are joined into one message.
        if (used.Count > 0)
            throw new InvalidOperationException("Şu an AÇIK adisyonda olan ürün silinemez (SambaPOS o adisyonu hesaplarken hataya düşer): " + string.Join(", ", used) + ". Adisyon kapandıktan sonra tekrar deneyin ya da ürünü pasife alın.");
    }
}
