/*
 * Reads and writes a SambaPOS SQL Server database for stock and ticket screens. It edits stock
 * cards, finds sold portions that have no recipe and links each one to a stock card through a
 * one-item recipe, and lists document types and warehouses. It also saves inventory purchase
 * documents and lists tickets with their detail. Each public method opens its own connection
 * through OpenAsync and disposes it before returning. The two multi-row writers run every
 * statement inside one SqlTransaction and roll back on any exception.
 * GetProductsWithoutRecipeAsync feeds LinkOneToOneStockAsync, and GetPurchaseTypesAsync supplies
 * the PurchaseType that SavePurchaseAsync consumes.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// SambaPOS veritabanı üzerindeki stok, reçete, depo belgesi ve adisyon işlemleri.
/// </summary>
public sealed partial class SambaDb
{
    /// <summary>Stok kartı tamamen GÜNCELLENİR (ad, grup, birimler, barkod, maliyet). Aynı ad başka bir
    /// kartta varsa çakışma hatası verilir.</summary>
    public async Task UpdateStockItemAsync(int id, string name, string group, string baseUnit, string? transactionUnit, int multiplier, string? barcode, decimal defaultCost, CancellationToken ct = default)
    {
        // A null name becomes empty and is trimmed before both the emptiness check and the
        // duplicate lookup, so " Cola " and "Cola" compare as the same name.
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Stok kartı adı boş olamaz.");
        // A zero or negative multiplier is changed to 1 rather than rejected; the same value also
        // scales the transaction-unit cost below.
        if (multiplier <= 0) multiplier = 1;
        await using var c = await OpenAsync(ct);

        // The duplicate check excludes the card's own Id, so saving a card under its unchanged
        // name passes. A null Scalar result counts as 0. The check and the UPDATE are separate
        // statements with no transaction around them.
        if (Convert.ToInt32(await Scalar(c, "SELECT COUNT(*) FROM InventoryItems WHERE Name=@n AND Id<>@i",
                ct, ("@n", name), ("@i", id)) ?? 0) > 0)
            throw new InvalidOperationException($"'{name}' adında başka bir stok kartı var.");

        // If no row has this id, the UPDATE changes nothing and no error is raised.
        await using var cmd = new SqlCommand(
            @"UPDATE InventoryItems SET Name=@n, GroupCode=@g, BaseUnit=@bu, TransactionUnit=@tu, TransactionUnitMultiplier=@m,
              Barcode=@b, DefaultBaseUnitCost=@cost, DefaultTransactionUnitCost=@tcost WHERE Id=@i", c);
        cmd.Parameters.AddWithValue("@n", name);
        // A blank group is stored as NULL, not as an empty string; the barcode below follows the
        // same rule.
        cmd.Parameters.AddWithValue("@g", (object?)(string.IsNullOrWhiteSpace(group) ? null : group.Trim()) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bu", string.IsNullOrWhiteSpace(baseUnit) ? "Adet" : baseUnit.Trim());
        // A blank transaction unit falls back to the base unit, which itself defaults to "Adet". A
        // card given only a base unit therefore ends up with both units equal.
        cmd.Parameters.AddWithValue("@tu", string.IsNullOrWhiteSpace(transactionUnit) ? (string.IsNullOrWhiteSpace(baseUnit) ? "Adet" : baseUnit.Trim()) : transactionUnit.Trim());
        cmd.Parameters.AddWithValue("@m", multiplier);
        cmd.Parameters.AddWithValue("@b", (object?)(string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim()) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cost", defaultCost);
        // The transaction-unit cost is derived, not passed in. For example, defaultCost 2.50 with
        // multiplier 12 stores 30.00.
        cmd.Parameters.AddWithValue("@tcost", defaultCost * multiplier);
        cmd.Parameters.AddWithValue("@i", id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Menü ekranında bulunan (satışı yapılan) ama reçetesi olmayan her porsiyon kaydı.
    /// Sonuç ekranda incelenip düzenlenerek (ad/birim) sonra onaylanarak uygulanır.</summary>
    public async Task<List<NoRecipeItem>> GetProductsWithoutRecipeAsync(CancellationToken ct = default)
    {
        var list = new List<NoRecipeItem>();
        await using var c = await OpenAsync(ct);
        // Lists portions with no Recipes row whose menu item appears on at least one screen menu.
        // ISNULL turns nullable text into empty strings, so GetString below never meets DBNull.
        // The ordering keeps all portions of one product together.
        await using var cmd = new SqlCommand(@"SET NOCOUNT ON;
            SELECT p.Id, mi.Id, ISNULL(mi.Name,''), ISNULL(p.Name,''), ISNULL(mi.GroupCode,''), ISNULL(mi.Barcode,'')
            FROM MenuItemPortions p JOIN MenuItems mi ON mi.Id = p.MenuItemId
            WHERE NOT EXISTS (SELECT 1 FROM Recipes r WHERE r.PortionId = p.Id)
              AND EXISTS (SELECT 1 FROM ScreenMenuItems s WHERE s.MenuItemId = mi.Id)
            ORDER BY mi.GroupCode, mi.Name, p.Id", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new NoRecipeItem
            {
                PortionId = r.GetInt32(0), MenuItemId = r.GetInt32(1), Product = r.GetString(2),
                Portion = r.GetString(3), GroupCode = r.GetString(4), Barcode = r.GetString(5),
            });
        return list;
    }

    /// <summary>Yalnızca verilen (henüz reçetesi olmayan, kullanıcının inceleyip düzenlediği) seçili
    /// listeye uygulanır: ad bazında zaten InventoryItems'ta varsa YENİSİ AÇILMAZ, aksi hâlde açılır;
    /// ardından HER ZAMAN 1x birebir reçete açılır. Tek işlemde (atomik) — herhangi bir adım hata
    /// verirse tüm INSERT'ler geri alınır.</summary>
    public async Task<StockLinkResult> LinkOneToOneStockAsync(IEnumerable<NoRecipeItem> items, string unit, CancellationToken ct = default)
    {
        // A blank unit defaults to "Adet". It becomes both the base and the transaction unit of
        // every newly created card.
        unit = string.IsNullOrWhiteSpace(unit) ? "Adet" : unit.Trim();
        // invIds collects only the stock cards inserted here, while recIds collects every recipe
        // created. Both are returned in StockLinkResult.
        var invIds = new List<int>();
        var recIds = new List<int>();
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        // Any exception, including cancellation, rolls back every insert made so far and is
        // rethrown. A failure on the last item therefore undoes the first ones too.
        try
        {
            // The first warehouse by SortOrder then Id becomes the Warehouse name of each new
            // card. With no warehouses the cast yields null and DBNull is written.
            var warehouse = await Scalar(c, tx,
                "SELECT TOP 1 Name FROM Warehouses ORDER BY SortOrder, Id", ct) as string;

            foreach (var it in items)
            {
                // race/çoklu çalıştırma koruması: bu arada reçetesi oluştuysa atla
                if (Convert.ToInt32(await Scalar(c, tx, "SELECT COUNT(*) FROM Recipes WHERE PortionId=@p",
                        ct, ("@p", it.PortionId)) ?? 0) > 0)
                    continue;

                // Display is both the lookup key for an existing card and the name of a new card,
                // and the recipe name is built from it.
                var name = it.Display;
                // Matching is by exact name. A matched card is reused and is not added to invIds,
                // so two portions with the same Display share one card.
                var existingInv = await Scalar(c, tx,
                    "SELECT TOP 1 Id FROM InventoryItems WHERE Name=@n", ct, ("@n", name));
                int invId;
                if (existingInv is int existingId) { invId = existingId; } // mevcut stok kartına bağla
                else
                {
                    // The barcode is copied only when the portion name is empty or "Normal", so
                    // other portions of the same product get NULL instead of repeating the product
                    // barcode. Costs start at 0 and the multiplier at 1. SCOPE_IDENTITY in the
                    // same batch returns the new Id.
                    invId = Convert.ToInt32(await Scalar(c, tx,
                        @"INSERT INTO InventoryItems (Barcode, GroupCode, WarehouseCode, BaseUnit, TransactionUnit, TransactionUnitMultiplier, Warehouse, DefaultBaseUnitCost, DefaultTransactionUnitCost, ForeignCurrencyId, CustomTags, Name)
                          VALUES (@b, @g, NULL, @u, @u, 1, @w, 0, 0, 0, NULL, @n); SELECT CAST(SCOPE_IDENTITY() AS int);", ct,
                        ("@b", (object?)(string.IsNullOrWhiteSpace(it.Barcode) || it.Portion is not ("" or "Normal") ? null : it.Barcode) ?? DBNull.Value),
                        ("@g", (object?)(string.IsNullOrWhiteSpace(it.GroupCode) ? null : it.GroupCode) ?? DBNull.Value),
                        ("@u", unit),
                        ("@w", (object?)warehouse ?? DBNull.Value),
                        ("@n", name)));
                    invIds.Add(invId);
                }

                // The recipe takes the portion's group code and is named after the card with "
                // Reçetesi" appended.
                var recId = Convert.ToInt32(await Scalar(c, tx,
                    @"INSERT INTO Recipes (PortionId, FixedCost, GroupCode, Name) VALUES (@p, 0, @g, @n); SELECT CAST(SCOPE_IDENTITY() AS int);", ct,
                    ("@p", it.PortionId),
                    ("@g", (object?)(string.IsNullOrWhiteSpace(it.GroupCode) ? null : it.GroupCode) ?? DBNull.Value),
                    ("@n", name + " Reçetesi")));
                // A single RecipeItems row ties the recipe to the stock card with Quantity 1 and
                // ItemType 0, leaving OrderTag and MenuItemPortion_Id NULL.
                await ExecAsync(c, tx,
                    "INSERT INTO RecipeItems (RecipeId, OrderTag, Quantity, ItemType, InventoryItem_Id, MenuItemPortion_Id) VALUES (@r, NULL, 1, 0, @i, NULL)",
                    ("@r", recId), ("@i", invId), ct);
                recIds.Add(recId);
            }

            // The commit happens only after every item has been handled, so callers see either all
            // links or none.
            await tx.CommitAsync(ct);
            return new StockLinkResult(invIds, recIds);
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>SambaPOS'un "Depo Belge Tipleri" listesi (ButtonHeader, bağlı olduğu Stok Hareket Tipi,
    /// o tipin varsayılan kaynak/hedef depoları ve belge tipinin cari hareket tipi).</summary>
    public async Task<List<PurchaseType>> GetPurchaseTypesAsync(CancellationToken ct = default)
    {
        var list = new List<PurchaseType>();
        await using var c = await OpenAsync(ct);
        // The name falls back from ButtonHeader to Name when ButtonHeader is NULL or empty.
        // Because of the inner join, document types whose transaction type row is missing are left
        // out. A NULL AccountTransactionType_Id reads as 0, which SavePurchaseAsync accepts.
        await using var cmd = new SqlCommand(@"SET NOCOUNT ON;
            SELECT d.Id, ISNULL(NULLIF(d.ButtonHeader,''), ISNULL(d.Name,'')), t.Id, t.DefaultSourceWarehouseId, t.DefaultTargetWarehouseId, ISNULL(d.AccountTransactionType_Id, 0)
            FROM InventoryTransactionDocumentTypes d JOIN InventoryTransactionTypes t ON t.Id = d.InventoryTransactionType_Id
            ORDER BY d.SortOrder, d.Id", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new PurchaseType
            {
                DocumentTypeId = r.GetInt32(0), Name = r.GetString(1), TransactionTypeId = r.GetInt32(2),
                SourceWarehouseId = r.GetInt32(3), TargetWarehouseId = r.GetInt32(4),
                AccountTransactionTypeId = r.GetInt32(5),
            });
        return list;
    }

    /// <summary>
    /// Uses the same SortOrder, Id ordering that LinkOneToOneStockAsync uses to pick its default
    /// warehouse, so the first entry here is that warehouse.
    /// </summary>
    public async Task<List<NamedRef>> GetWarehousesAsync(CancellationToken ct = default) =>
        await NamedListAsync("SELECT Id, ISNULL(Name,'') FROM Warehouses ORDER BY SortOrder, Id", ct);

    /// <summary>Verilen tarihten sonra kapanmış (bitişi başlangıcından farklı) bir çalışma dönemi var mı.</summary>
    internal static async Task<bool> WorkPeriodEndedAfterAsync(SqlConnection c, SqlTransaction tx, DateTime date, CancellationToken ct)
    {
        // Runs inside the caller's transaction. Rows whose EndDate equals StartDate are excluded,
        // the same equality HasActiveWorkPeriodAsync uses to recognise an open period.
        return Convert.ToInt32(await Scalar(c, tx,
            "SELECT COUNT(*) FROM WorkPeriods WHERE EndDate > @d AND EndDate <> StartDate", ct, ("@d", date)) ?? 0) > 0;
    }

    public async Task<bool> HasActiveWorkPeriodAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // Only the work period with the highest Id is checked, and it counts as active when
        // StartDate equals EndDate. On an empty table MAX(Id) is NULL, the count is 0, and the
        // result is false.
        var n = await Scalar(c, "SELECT COUNT(*) FROM WorkPeriods WHERE Id = (SELECT MAX(Id) FROM WorkPeriods) AND StartDate = EndDate", ct);
        return Convert.ToInt32(n ?? 0) > 0;
    }

    /// <summary>
    /// Returns the names of departments whose WarehouseId matches no row in Warehouses, with an
    /// empty string for a NULL name.
    /// </summary>
    public async Task<List<string>> GetDepartmentsWithoutWarehouseAsync(CancellationToken ct = default)
    {
        var list = new List<string>();
        await using var c = await OpenAsync(ct);
        // NOT EXISTS: WarehouseId'si 0 olan ya da var olmayan bir depoyu gösteren kayıtlar da yakalanır.
        await using var cmd = new SqlCommand(
            "SELECT ISNULL(d.Name,'') FROM Departments d WHERE NOT EXISTS (SELECT 1 FROM Warehouses w WHERE w.Id = d.WarehouseId)", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Seçilen belge tipine gerçek SambaPOS belgesi atomik olarak yazılır (bkz. PurchaseType).
    /// Kaynak depo belge tipinin hareket tipinden alınır, hedef depoda kullanıcı seçimi önceliklidir.</summary>
    public async Task<PurchaseSaved> SavePurchaseAsync(PurchaseType type, int targetWarehouseId, string? documentName, string? description, IReadOnlyList<PurchaseLine> lines, CancellationToken ct = default)
    {
        // All validation happens before a connection is opened, so invalid input writes nothing.
        // Lines with a zero total price are still allowed.
        if (lines.Count == 0) throw new ArgumentException("Belgede satır yok.");
        if (lines.Any(l => l.Quantity <= 0)) throw new ArgumentException("Miktar sıfırdan büyük olmalı.");
        if (lines.Any(l => l.TotalPrice < 0)) throw new ArgumentException("Tutar negatif olamaz.");
        // Tedarikçi cari hesabına da kayıt yazan belge tipleri desteklenmez; bunlar SambaPOS'un kendi
        // Depo ekranından girilir.
        if (type.AccountTransactionTypeId != 0)
            throw new InvalidOperationException($"Bu belge tipi tedarikçi cari hesabına da kayıt yazıyor; bu ekran şimdilik yalnızca cari bağlantısız alış belgelerini destekler. Bu belgeyi SambaPOS'un kendi Depo ekranından girin.");

        // One timestamp is used for the document date, every line date, the default document name
        // and the returned result, so all of them agree.
        var now = DateTime.Now;
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            // The account columns are written as 0 and AccountTransactionDocument_Id as NULL,
            // which matches the rejection of account-posting types above. A blank document name
            // becomes the timestamp in dd.MM.yyyy HH:mm form.
            var docId = Convert.ToInt32(await Scalar(c, tx,
                @"INSERT INTO InventoryTransactionDocuments (Date, InventoryDocumentTransactionTypeId, TransactionAccountTransactionTypeId, AccountTypeId, AccountId, Description, ForeignCurrencyId, Name, AccountTransactionDocument_Id)
                  VALUES (@d, @dt, 0, 0, 0, @desc, 0, @n, NULL); SELECT CAST(SCOPE_IDENTITY() AS int);", ct,
                ("@d", now), ("@dt", type.DocumentTypeId), ("@desc", (object?)(string.IsNullOrWhiteSpace(description) ? null : description.Trim()) ?? DBNull.Value),
                ("@n", string.IsNullOrWhiteSpace(documentName) ? now.ToString("dd.MM.yyyy HH:mm") : documentName.Trim())));
            // The source warehouse always comes from the type. The target is the user's choice
            // when it is above 0; otherwise it is the type's default, so passing 0 uses
            // type.TargetWarehouseId. A non-positive multiplier is stored as 1, and ExchangeRate
            // is fixed at 1.
            foreach (var l in lines)
                await ExecAsync(c, tx,
                    @"INSERT INTO InventoryTransactions (InventoryTransactionDocumentId, InventoryTransactionTypeId, SourceWarehouseId, TargetWarehouseId, Date, Unit, Multiplier, Quantity, TotalPrice, ExchangeRate, InventoryItem_Id)
                      VALUES (@doc, @tt, @src, @dst, @d, @u, @m, @q, @tp, 1, @i)",
                    ("@doc", docId), ("@tt", type.TransactionTypeId), ("@src", type.SourceWarehouseId), ct,
                    ("@dst", targetWarehouseId > 0 ? targetWarehouseId : type.TargetWarehouseId),
                    ("@d", now), ("@u", l.Unit), ("@m", l.Multiplier <= 0 ? 1 : l.Multiplier),
                    ("@q", l.Quantity), ("@tp", l.TotalPrice), ("@i", l.InventoryItemId));

            await tx.CommitAsync(ct);
            // The returned count and total are computed from the input lines rather than read back
            // from the database.
            return new PurchaseSaved(docId, now, lines.Count, lines.Sum(x => x.TotalPrice));
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// Adds the three fixed parameters, then any extra ones in order, and runs the statement inside
    /// the given transaction without returning a result.
    /// </summary>
    static async Task ExecAsync(SqlConnection c, SqlTransaction tx, string sql,
        (string n, object? v) p1, (string n, object? v) p2, (string n, object? v) p3, CancellationToken ct, params (string n, object? v)[] more)
    {
        await using var cmd = new SqlCommand(sql, c, tx);
        foreach (var (n, v) in new[] { p1, p2, p3 }.Concat(more)) cmd.Parameters.AddWithValue(n, v);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<TicketRow>> GetTicketsAsync(DateTime from, DateTime to, bool openOnly, string? search, CancellationToken ct = default)
    {
        // With openOnly the date range is ignored and every unclosed ticket is listed. Otherwise
        // the range is half-open: from is included and to is excluded.
        var where = openOnly ? "t.IsClosed = 0" : "t.[Date] >= @f AND t.[Date] < @t";
        // A search matches the ticket number exactly, or an entity name or the note as a
        // substring.
        if (!string.IsNullOrWhiteSpace(search))
            where += " AND (CAST(t.TicketNumber AS nvarchar(50)) = @s OR EXISTS (SELECT 1 FROM TicketEntities e WHERE e.Ticket_Id=t.Id AND e.EntityName LIKE @sl) OR t.Note LIKE @sl)";
        var list = new List<TicketRow>();
        await using var c = await OpenAsync(ct);
        // Returns at most 1000 tickets, newest first. STUFF with FOR XML PATH joins entity names
        // with ", " and strips the leading two characters, so entities "A" and "B" give "A, B".
        await using var cmd = new SqlCommand(@"SET NOCOUNT ON;
            SELECT TOP 1000 t.Id, CAST(t.TicketNumber AS nvarchar(50)), t.[Date], t.LastOrderDate, t.IsClosed, t.TotalAmount, t.RemainingAmount,
                   ISNULL(STUFF((SELECT ', ' + e.EntityName FROM TicketEntities e WHERE e.Ticket_Id = t.Id FOR XML PATH('')), 1, 2, ''), ''),
                   ISNULL(t.LastModifiedUserName,''), ISNULL(tt.Name,''), ISNULL(d.Name,''), ISNULL(t.Note,'')
            FROM Tickets t LEFT JOIN TicketTypes tt ON tt.Id = t.TicketTypeId LEFT JOIN Departments d ON d.Id = t.DepartmentId
            WHERE " + where + " ORDER BY t.[Date] DESC", c);
        // All four parameters are always added, even when the built WHERE clause does not
        // reference some of them.
        cmd.Parameters.AddWithValue("@f", from);
        cmd.Parameters.AddWithValue("@t", to);
        cmd.Parameters.AddWithValue("@s", (search ?? "").Trim());
        // The search text is wrapped in % so LIKE matches it anywhere in the entity name or note.
        cmd.Parameters.AddWithValue("@sl", $"%{(search ?? "").Trim()}%");
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new TicketRow
            {
                Id = r.GetInt32(0), Number = r.IsDBNull(1) ? "" : r.GetString(1), Date = r.GetDateTime(2),
                LastOrder = r.GetDateTime(3), Closed = r.GetBoolean(4), Total = r.GetDecimal(5), Remaining = r.GetDecimal(6),
                Entities = r.GetString(7), User = r.GetString(8), TicketType = r.GetString(9),
                Department = r.GetString(10), Note = r.GetString(11),
            });
        return list;
    }

    /// <summary>Belgenin detayı (kalemler + ödemeler + hesaplamalar + etiketler). Orders.OrderTags ve
    /// Tickets.TicketTags metin olarak tutulur; burada okunabilir hâle çevrilir.</summary>
    public async Task<TicketDetail> GetTicketDetailAsync(int ticketId, CancellationToken ct = default)
    {
        var d = new TicketDetail();
        await using var c = await OpenAsync(ct);
        // One batch returns four result sets in order: orders, payments, calculations, then ticket
        // tags. The reader must advance with NextResultAsync in that same order.
        await using var cmd = new SqlCommand(@"SET NOCOUNT ON;
            SELECT ISNULL(MenuItemName,''), ISNULL(PortionName,''), Quantity, Price, Price*Quantity, CalculatePrice, DecreaseInventory, ISNULL(CreatingUserName,''), CreatedDateTime, ISNULL(OrderTags,'')
              FROM Orders WHERE TicketId=@id ORDER BY Id;
            SELECT ISNULL(Name,''), Amount, [Date] FROM Payments WHERE TicketId=@id ORDER BY Id;
            SELECT ISNULL(Name,''), CalculationAmount FROM Calculations WHERE TicketId=@id ORDER BY [Order], Id;
            SELECT ISNULL(TicketTags,'') FROM Tickets WHERE Id=@id;", c);
        cmd.Parameters.AddWithValue("@id", ticketId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // The line total is computed in SQL as Price*Quantity. TagNames converts the raw OrderTags
        // text of each order.
        while (await r.ReadAsync(ct))
            d.Orders.Add(new TicketOrder(r.GetString(0), r.GetString(1), r.GetDecimal(2), r.GetDecimal(3),
                r.GetDecimal(4), r.GetBoolean(5), r.GetBoolean(6), r.GetString(7), r.GetDateTime(8), TagNames(r.GetString(9))));
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
            d.Payments.Add(new TicketMoney(r.GetString(0), r.GetDecimal(1), r.GetDateTime(2)));
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
            d.Calculations.Add(new TicketMoney(r.GetString(0), r.GetDecimal(1), null));
        await r.NextResultAsync(ct);
        // An unknown ticketId gives empty lists and leaves Tags unchanged instead of throwing.
        if (await r.ReadAsync(ct)) d.Tags = TicketTagText(r.GetString(0));
        return d;
    }
}
