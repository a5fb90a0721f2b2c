/*
 * Adds price editing, screen-menu lookups and edits, stock card creation and a period sales report
 * to SambaDb, all as parameterized SQL against the menu, ticket and inventory tables. Public
 * methods open their own connection through OpenAsync, while InsertCategoryAsync works on a
 * connection and optional transaction owned by its caller. The normal price of a portion is a
 * MenuItemPrices row with a NULL PriceTag. The price grid and change writer treat NULL and empty
 * tags alike as "", while the bulk applier and barcode lookup match only NULL. Multi-row price
 * writes share one transaction that is rolled back and rethrown on any exception, and
 * SavePriceChangesAsync returns the prior rows so the caller can undo them.
 */
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    /// <summary>Fiyatları toplu işler (Eklentiler → Fiyat yardımcısı). PriceTag=NULL satır yoksa eklenir.
    /// Tüm satırlar tek Samba işlem altında uygulanır; biri hatalı olursa hepsi geri alınır.</summary>
    public async Task<int> ApplyPortionPricesAsync(IEnumerable<(int PortionId, decimal Price)> items, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // Every item's lookup and write run under this one transaction, so the catch below also
        // undoes prices already written for earlier items in the sequence.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            var n = 0;
            foreach (var (portionId, price) in items)
            {
                // Checked per item inside the loop: if the third price is -5, two rows have
                // already been written before the throw, and the rollback removes them.
                if (price < 0) throw new ArgumentException("Fiyat negatif olamaz.");
                // Only the untagged normal price row is looked up, so price-list rows that carry a
                // tag are never touched by this method.
                var existing = await Scalar(c, tx, "SELECT TOP 1 Id FROM MenuItemPrices WHERE MenuItemPortionId=@p AND PriceTag IS NULL",
                    ct, ("@p", portionId));
                // Scalar returns an object, so the pattern only matches when a row was found and
                // its Id came back as an int; in every other case a new untagged row is inserted.
                if (existing is int id)
                    await ExecAsync(c, tx, "UPDATE MenuItemPrices SET Price=@v WHERE Id=@id",
                        ("@v", price), ("@id", id), ct: ct);
                else
                    await ExecAsync(c, tx, "INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (@p, NULL, @v)",
                        ("@p", portionId), ("@v", price), ct: ct);
                // Counts updated and inserted rows alike; an empty sequence commits an empty
                // transaction and returns 0.
                n++;
            }
            await tx.CommitAsync(ct);
            return n;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Fiyat listesi tablosu: fiyat listesi etiketleri ve porsiyon başına bir satır (etiket → fiyat Id, fiyat; "" = normal fiyat).</summary>
    public async Task<(List<string> Tags, List<PriceGridRow> Rows)> GetPriceGridAsync(CancellationToken ct = default)
    {
        var tags = new List<string>();
        var rows = new List<PriceGridRow>();
        // byPortion indexes the same row objects held in rows, so prices attached through the
        // dictionary appear in the returned list.
        var byPortion = new Dictionary<int, PriceGridRow>();
        await using var c = await OpenAsync(ct);
        // NULL and empty tags are excluded, so the "" key used for the normal price never appears
        // in Tags.
        await using (var cmd = new SqlCommand("SELECT PriceTag FROM MenuItemPriceDefinitions WHERE ISNULL(PriceTag,'')<>'' ORDER BY PriceTag", c))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) tags.Add(r.GetString(0));
        // The portion order (group code, product name, portion Id) becomes the row order of the
        // grid; the ISNULL calls keep GetString from failing on DBNull.
        await using (var cmd = new SqlCommand(@"SELECT p.Id, ISNULL(mi.Name,''), ISNULL(p.Name,''), ISNULL(mi.GroupCode,'')
            FROM MenuItemPortions p JOIN MenuItems mi ON mi.Id = p.MenuItemId
            ORDER BY mi.GroupCode, mi.Name, p.Id", c))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
            {
                var row = new PriceGridRow { PortionId = r.GetInt32(0), Product = r.GetString(1), Portion = r.GetString(2), Group = r.GetString(3) };
                rows.Add(row);
                // Prices for portions not returned by the portion query are ignored below. Each
                // row's Prices maps a tag ("" for NULL) to a (price Id, price) pair.
                byPortion[row.PortionId] = row;
            }
        // The lowest price Id wins when a portion has several rows under one tag.
        await using (var cmd = new SqlCommand("SELECT Id, MenuItemPortionId, ISNULL(PriceTag,''), Price FROM MenuItemPrices ORDER BY Id", c))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                if (byPortion.TryGetValue(r.GetInt32(1), out var row))
                    row.Prices.TryAdd(r.GetString(2), (r.GetInt32(0), r.GetDecimal(3)));
        return (tags, rows);
    }

    /// <summary>Fiyat tablosundaki değişiklikleri tek işlemde yazar (boş fiyat satırı siler, olmayanı ekler);
    /// geri alma için değişim kümesini döndürür.</summary>
    public async Task<ChangeSet> SavePriceChangesAsync(List<PriceChange> changes, CancellationToken ct = default)
    {
        // Module names the change set as coming from the price grid.
        var cs = new ChangeSet { Module = "fiyatgrid" };
        // ISNULL makes a NULL tag equal to "", so a change for the normal price matches its row
        // whether the tag was stored as NULL or as an empty string.
        const string where = "MenuItemPortionId=@p AND ISNULL(PriceTag,'')=@t";
        await using var c = await OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            foreach (var ch in changes)
            {
                // A negative price anywhere in the list aborts the whole batch, and the rollback
                // discards changes already applied earlier in the loop.
                if (ch.NewPrice < 0) throw new ArgumentException("Fiyat negatif olamaz.");
                var tag = ch.Tag ?? "";
                // Matching rows are captured before any write, so Deleted and Updated hold the
                // values as they were before this change.
                var before = await DSnap(c, tx, "MenuItemPrices", where, ct, ("@p", ch.PortionId), ("@t", tag));
                // A null NewPrice means the cell was cleared. If the cell already had no row, the
                // change is skipped and nothing is recorded.
                if (ch.NewPrice is not decimal price)
                {
                    if (before.Count == 0) continue;
                    cs.Deleted.AddRange(before);
                    await DExec(c, tx, "DELETE FROM MenuItemPrices WHERE " + where, ct, ("@p", ch.PortionId), ("@t", tag));
                }
                else if (before.Count > 0)
                {
                    // Updated receives the old rows, not the new price. Every row matching the
                    // portion and tag gets the new price.
                    cs.Updated.AddRange(before);
                    await DExec(c, tx, "UPDATE MenuItemPrices SET Price=@v WHERE " + where, ct, ("@v", price), ("@p", ch.PortionId), ("@t", tag));
                }
                else
                {
                    // The normal price is stored with a NULL tag, as every other price writer does.
                    int id = Convert.ToInt32(await DScalar(c, tx,
                        "INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (@p, @t, @v); SELECT CAST(SCOPE_IDENTITY() AS int);",
                        ct, ("@p", ch.PortionId), ("@t", tag.Length == 0 ? null : tag), ("@v", price)));
                    // Only the new Id is kept for an insert, since no earlier row exists to
                    // snapshot.
                    cs.Inserted.Add(new TableId("MenuItemPrices", id));
                }
            }
            await tx.CommitAsync(ct);
            return cs;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>Ekran menüsü için kategori satırı: aynı menüdeki ilk kategoriyi (yoksa herhangi birini) örnek alır.</summary>
    internal static async Task<int> InsertCategoryAsync(SqlConnection c, SqlTransaction? tx,
        int menuId, string name, CancellationToken ct)
    {
        // The new category goes 10 past the menu's highest SortOrder. With a maximum of 30 it gets
        // 40, and on a menu with no categories ISNULL gives 0+10 = 10.
        var sort = Convert.ToInt32(await Scalar(c, tx,
            "SELECT ISNULL(MAX(SortOrder),0)+10 FROM ScreenMenuCategories WHERE ScreenMenuId=@m", ct, ("@m", menuId)) ?? 10);
        // The first INSERT copies display settings from one template category: the same menu's
        // first by SortOrder then Id, or any menu's if this one has none. Name, SortOrder and menu
        // come from the parameters. MostUsedItemsCategory is forced to 0, NumeratorType to 2 and
        // ImagePath to NULL, and a non-positive NumberPadPercent becomes 45. Only when no category
        // exists at all (@@ROWCOUNT=0) are the fixed VALUES used instead.
        await using var cmd = new SqlCommand(@"INSERT INTO ScreenMenuCategories (Name, Header, Appearance, SortOrder, ScreenMenuId, MostUsedItemsCategory, ColumnCount, MenuItemButtonHeight, MenuItemButtonColor, MenuItemFontSize, WrapText, PageCount, SortAlphabetically, MainButtonHeight, MainButtonColor, MainFontSize, SubButtonHeight, SubButtonRows, SubButtonColorDef, NumeratorType, NumeratorValues, AlphaButtonValues, ImagePath, NumberPadPercent, MaxItems)
            SELECT TOP 1 @name, Header, Appearance, @sort, @menu, 0, ColumnCount, MenuItemButtonHeight, MenuItemButtonColor, MenuItemFontSize, WrapText, PageCount, SortAlphabetically, MainButtonHeight, MainButtonColor, MainFontSize, SubButtonHeight, SubButtonRows, SubButtonColorDef, 2, NumeratorValues, AlphaButtonValues, NULL, CASE WHEN NumberPadPercent > 0 THEN NumberPadPercent ELSE 45 END, MaxItems
            FROM ScreenMenuCategories ORDER BY CASE WHEN ScreenMenuId=@menu THEN 0 ELSE 1 END, SortOrder, Id;
            IF @@ROWCOUNT=0
              INSERT INTO ScreenMenuCategories (Name, Appearance, SortOrder, ScreenMenuId, MostUsedItemsCategory, ColumnCount, MenuItemButtonHeight, MenuItemFontSize, WrapText, PageCount, SortAlphabetically, MainButtonHeight, MainFontSize, SubButtonHeight, SubButtonRows, NumeratorType, NumberPadPercent, MaxItems)
              VALUES (@name, 0, @sort, @menu, 0, 4, 65, 10, 1, 1, 0, 65, 10, 65, 1, 2, 45, 0);
            SELECT CAST(SCOPE_IDENTITY() AS int);", c, tx);
        cmd.Parameters.AddWithValue("@name", name); cmd.Parameters.AddWithValue("@sort", sort);
        cmd.Parameters.AddWithValue("@menu", menuId);
        // SCOPE_IDENTITY returns the Id from whichever of the two inserts ran. The connection and
        // transaction stay open for the caller.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>Barkodla ürün ara.</summary>
    public async Task<BarcodeHit?> FindByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        // A null or blank barcode returns null before any connection is opened, and trimming lets
        // input with surrounding spaces still match.
        barcode = (barcode ?? "").Trim(); if (barcode.Length == 0) return null;
        await using var c = await OpenAsync(ct);
        // When several products share the barcode, or a product has several portions, the lowest
        // product Id and then the lowest portion Id win. The price is that portion's untagged
        // price, or 0 if it has none.
        await using var cmd = new SqlCommand(@"SELECT TOP 1 mi.Id, p.Id, ISNULL(mi.Name,''), ISNULL(mi.GroupCode,''),
              ISNULL((SELECT TOP 1 Price FROM MenuItemPrices WHERE MenuItemPortionId=p.Id AND PriceTag IS NULL),0)
            FROM MenuItems mi JOIN MenuItemPortions p ON p.MenuItemId=mi.Id
            WHERE mi.Barcode=@b ORDER BY mi.Id, p.Id", c);
        cmd.Parameters.AddWithValue("@b", barcode);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return new BarcodeHit(r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3), r.GetDecimal(4));
    }

    /// <summary>Aynı isimde başka ürün var mı?</summary>
    public async Task<bool> ProductNameExistsAsync(string name, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // Only the argument is trimmed, so " Tea " counts as a duplicate of a stored "Tea". Stored
        // names are compared as they are.
        var n = await Scalar(c, "SELECT COUNT(*) FROM MenuItems WHERE Name=@n", ct, ("@n", name.Trim()));
        return Convert.ToInt32(n ?? 0) > 0;
    }

    /// <summary>Bir Samba ürünün ekran menüsü görselliği: en az bir menüdeki (buton rengi, görsel yolu, kategori
    /// buton rengi varsayılanı).</summary>
    public async Task<ItemLook> GetItemLookAsync(int menuItemId, int categoryId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // These defaults stand when the item has no button on any screen menu, and has stays false
        // so the caller can tell "no button" from "button with no color".
        string color = ""; string image = ""; bool has = false;
        // When the item sits on several menus, the look comes from its lowest-Id button row.
        await using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(ButtonColor,''), ISNULL(ImagePath,'') FROM ScreenMenuItems WHERE MenuItemId=@m ORDER BY Id", c))
        {
            cmd.Parameters.AddWithValue("@m", menuItemId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct)) { color = r.GetString(0); image = r.GetString(1); has = true; }
        }
        // The category's button color is read separately as a fallback; an unknown category Id
        // yields "".
        var catColor = Convert.ToString(await Scalar(c, "SELECT ISNULL(MenuItemButtonColor,'') FROM ScreenMenuCategories WHERE Id=@c", ct, ("@c", categoryId))) ?? "";
        return new ItemLook(color, image, has, catColor);
    }

    /// <summary>Menüdeki tüm buton satırlarına uygular (renk/görsel). Boş değer → NULL (varsayılana düşer).</summary>
    public async Task<int> SetItemLookAsync(int menuItemId, string? color, string? imagePath, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // Every button row for the item is changed, so the item looks the same on all menus.
        await using var cmd = new SqlCommand("UPDATE ScreenMenuItems SET ButtonColor=@c, ImagePath=@i WHERE MenuItemId=@m", c);
        // Blank or whitespace values are written as NULL rather than as empty strings; other
        // values are trimmed.
        cmd.Parameters.AddWithValue("@c", string.IsNullOrWhiteSpace(color) ? DBNull.Value : color!.Trim());
        cmd.Parameters.AddWithValue("@i", string.IsNullOrWhiteSpace(imagePath) ? DBNull.Value : imagePath!.Trim());
        cmd.Parameters.AddWithValue("@m", menuItemId);
        // Returns the number of button rows changed, which is 0 when the item is on no screen
        // menu.
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<RowSnap>> SnapshotRowsAsync(string table, string idColumn,
        IEnumerable<int> ids, CancellationToken ct = default)
    {
        // Duplicate Ids are dropped, and an empty list returns an empty result without opening a
        // connection.
        var list = ids.Distinct().ToList(); if (list.Count == 0) return new();
        await using var c = await OpenAsync(ct);
        // The column name is bracketed with any ']' doubled, so a name like a]b becomes [a]]b] and
        // stays one identifier.
        return await SnapAsync(c, table, $"[{idColumn?.Replace("]", "]]")}] IN ({InList(list)})", ct);
    }

    /// <summary>Aralıktaki satışlar: ciro, sipariş detayları (ürün/grup/kullanıcı/saat), tahsilatlar,
    /// hizmetler ve ikram/iade satırları.</summary>
    public async Task<SalesReport> GetSalesReportAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        var rep = new SalesReport { From = from, To = to };
        await using var c = await OpenAsync(ct);
        // Every query filters tickets with @f inclusive and @t exclusive, so a whole day runs from
        // its midnight up to the next. The reader below walks the result sets in exactly this
        // SELECT order, so adding, removing or moving a query means moving its reading step too.
        await using var cmd = new SqlCommand(@"SET NOCOUNT ON;
            SELECT COUNT(*), ISNULL(SUM(t.TotalAmount),0) FROM Tickets t WHERE t.[Date] >= @f AND t.[Date] < @t;
            SELECT COUNT(*), ISNULL(SUM(t.RemainingAmount),0) FROM Tickets t WHERE t.[Date] >= @f AND t.[Date] < @t AND t.IsClosed = 0;
            SELECT ISNULL(SUM(CASE WHEN o.CalculatePrice=1 THEN o.Price*o.Quantity END),0),
                   ISNULL(SUM(CASE WHEN o.CalculatePrice=0 AND o.DecreaseInventory=1 THEN o.Price*o.Quantity END),0),
                   ISNULL(SUM(CASE WHEN o.CalculatePrice=0 AND o.DecreaseInventory=1 THEN o.Quantity END),0),
                   ISNULL(SUM(CASE WHEN o.CalculatePrice=0 AND o.DecreaseInventory=0 THEN o.Price*o.Quantity END),0),
                   ISNULL(SUM(CASE WHEN o.CalculatePrice=0 AND o.DecreaseInventory=0 THEN o.Quantity END),0)
              FROM Orders o JOIN Tickets t ON t.Id=o.TicketId WHERE t.[Date] >= @f AND t.[Date] < @t;
            SELECT x.Name, COUNT(*), SUM(x.CalculationAmount) FROM Calculations x JOIN Tickets t ON t.Id=x.TicketId WHERE t.[Date] >= @f AND t.[Date] < @t GROUP BY x.Name ORDER BY SUM(x.CalculationAmount);
            SELECT p.Name, COUNT(*), SUM(p.Amount) FROM Payments p JOIN Tickets t ON t.Id=p.TicketId WHERE t.[Date] >= @f AND t.[Date] < @t GROUP BY p.Name ORDER BY SUM(p.Amount) DESC;
            SELECT o.MenuItemName + CASE WHEN ISNULL(o.PortionName,'') NOT IN ('','Normal') THEN ' (' + o.PortionName + ')' ELSE '' END,
                   SUM(o.Quantity), SUM(o.Price*o.Quantity)
              FROM Orders o JOIN Tickets t ON t.Id=o.TicketId WHERE t.[Date] >= @f AND t.[Date] < @t AND o.CalculatePrice=1
              GROUP BY o.MenuItemName, o.PortionName ORDER BY SUM(o.Price*o.Quantity) DESC;
            SELECT ISNULL(NULLIF(mi.GroupCode,''),'(grupsuz)'), SUM(o.Quantity), SUM(o.Price*o.Quantity)
              FROM Orders o JOIN Tickets t ON t.Id=o.TicketId LEFT JOIN MenuItems mi ON mi.Id=o.MenuItemId
              WHERE t.[Date] >= @f AND t.[Date] < @t AND o.CalculatePrice=1 GROUP BY ISNULL(NULLIF(mi.GroupCode,''),'(grupsuz)') ORDER BY SUM(o.Price*o.Quantity) DESC;
            SELECT ISNULL(NULLIF(o.CreatingUserName,''),'?'), COUNT(DISTINCT o.TicketId), SUM(o.Price*o.Quantity)
              FROM Orders o JOIN Tickets t ON t.Id=o.TicketId WHERE t.[Date] >= @f AND t.[Date] < @t AND o.CalculatePrice=1
              GROUP BY ISNULL(NULLIF(o.CreatingUserName,''),'?') ORDER BY SUM(o.Price*o.Quantity) DESC;
            SELECT ISNULL(tt.Name,'?'), COUNT(*), SUM(t.TotalAmount) FROM Tickets t LEFT JOIN TicketTypes tt ON tt.Id=t.TicketTypeId
              WHERE t.[Date] >= @f AND t.[Date] < @t GROUP BY tt.Name ORDER BY SUM(t.TotalAmount) DESC;
            SELECT DATEPART(HOUR, o.CreatedDateTime), SUM(o.Quantity), SUM(o.Price*o.Quantity)
              FROM Orders o JOIN Tickets t ON t.Id=o.TicketId WHERE t.[Date] >= @f AND t.[Date] < @t AND o.CalculatePrice=1 GROUP BY DATEPART(HOUR, o.CreatedDateTime);
            SELECT CAST(t.[Date] AS date), COUNT(*), SUM(t.TotalAmount) FROM Tickets t WHERE t.[Date] >= @f AND t.[Date] < @t GROUP BY CAST(t.[Date] AS date) ORDER BY CAST(t.[Date] AS date);
            SELECT TOP 500 o.CreatedDateTime, t.TicketNumber, o.MenuItemName, o.Quantity, o.Price*o.Quantity, ISNULL(o.CreatingUserName,''), o.DecreaseInventory, ISNULL(o.OrderStates,'')
              FROM Orders o JOIN Tickets t ON t.Id=o.TicketId WHERE t.[Date] >= @f AND t.[Date] < @t AND o.CalculatePrice=0 ORDER BY o.CreatedDateTime DESC;", c)
        { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@t", to);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // The aggregate queries always return one row; ISNULL in the SQL turns an empty period
        // into 0 rather than NULL.
        if (await r.ReadAsync(ct)) { rep.Tickets = r.GetInt32(0); rep.Total = D(r, 1); }
        await r.NextResultAsync(ct);
        if (await r.ReadAsync(ct)) { rep.OpenTickets = r.GetInt32(0); rep.OpenAmount = D(r, 1); }
        await r.NextResultAsync(ct);
        // The third set splits order lines three ways. CalculatePrice=1 counts as gross sales;
        // CalculatePrice=0 with DecreaseInventory=1 counts as gift; CalculatePrice=0 with
        // DecreaseInventory=0 counts as void. A gift line of price 20 and quantity 3 adds 60 to
        // GiftAmount and 3 to GiftQty.
        if (await r.ReadAsync(ct)) { rep.Gross = D(r, 0); rep.GiftAmount = D(r, 1); rep.GiftQty = D(r, 2); rep.VoidAmount = D(r, 3); rep.VoidQty = D(r, 4); }
        // Moves to the next result set and reads all of its rows. Column 0 is the label unless key
        // supplies one, columns 1 and 2 are the two values, and the last field stays empty.
        async Task ReadNextListAsync(List<RepRow> list, Func<SqlDataReader, string>? key = null)
        {
            await r.NextResultAsync(ct);
            while (await r.ReadAsync(ct)) list.Add(new RepRow(key?.Invoke(r) ?? r.GetString(0), D(r, 1), D(r, 2), ""));
        }
        // The call order mirrors the SELECTs: calculations, payments, products, groups, users,
        // ticket types. Product labels carry the portion in parentheses, as in "Tea (Large)",
        // unless the portion is empty or "Normal".
        await ReadNextListAsync(rep.Calculations); await ReadNextListAsync(rep.Payments); await ReadNextListAsync(rep.Products); await ReadNextListAsync(rep.Groups); await ReadNextListAsync(rep.Users); await ReadNextListAsync(rep.TicketTypes);
        await r.NextResultAsync(ct);
        // Hours without sales are absent from the result, so the loop fills the gaps between the
        // first and last hour. Sales at 9 and 12 give rows 09:00 to 12:00, with 10:00 and 11:00 at
        // zero from the default tuple.
        var hours = new Dictionary<int, (decimal Qty, decimal Amount)>();
        while (await r.ReadAsync(ct)) hours[r.GetInt32(0)] = (D(r, 1), D(r, 2));
        if (hours.Count > 0)
            for (int h = hours.Keys.Min(); h <= hours.Keys.Max(); h++)
                rep.Hourly.Add(new RepRow($"{h:00}:00", hours.GetValueOrDefault(h).Qty, hours.GetValueOrDefault(h).Amount, ""));
        // Daily labels show day and month plus the Turkish short weekday name, whatever the
        // current culture is.
        await ReadNextListAsync(rep.Daily, rr => rr.GetDateTime(0).ToString("dd.MM ddd", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")));
        // İkram / iade satırları
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Only CalculatePrice=0 lines reach here, newest first and at most 500.
            // DecreaseInventory true marks a gift, while false or NULL marks a void or return, and
            // StateName appends any status.
            var gift = !r.IsDBNull(6) && r.GetBoolean(6);
            rep.GiftVoidLines.Add(new RepLine(r.GetDateTime(0), Str(r, 1), Str(r, 2),
                D(r, 3), D(r, 4), Str(r, 5), (gift ? "İkram" : "İptal/İade") + StateName(Str(r, 7))));
        }
        return rep;
    }

    /// <summary>State'lerde GStatus varsa değerini " · " ile ekler.</summary>
    private static string StateName(string json)
    {
        // Empty or whitespace input returns "" without parsing.
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            // The state text is read as a JSON array of objects. For
            // [{"SN":"GStatus","S":"Ready"}] the result is " · Ready", taken from the first object
            // whose SN is GStatus.
            using var d = System.Text.Json.JsonDocument.Parse(json);
            foreach (var s in d.RootElement.EnumerateArray())
                if (s.TryGetProperty("SN", out var sn) && sn.GetString() == "GStatus" && s.TryGetProperty("S", out var v))
                    return " · " + v.GetString();
        }
        catch { }
        // Malformed JSON, a non-array root or a non-string value throws inside the try, is
        // swallowed, and also ends here with "".
        return "";
    }

    /// <summary>Yeni stok kartı açar. Aynı isim/barkod varsa reddeder. Varsayılan depo olarak ilk depo kullanılır.</summary>
    public async Task<int> AddStockItemAsync(string name, string group, string baseUnit,
        string transactionUnit, int multiplier, string barcode, decimal defaultCost, CancellationToken ct = default)
    {
        // The name is trimmed before the empty check and the duplicate check, so a blank name is
        // rejected and " Flour " matches an existing "Flour".
        name = (name ?? "").Trim(); if (name.Length == 0) throw new ArgumentException("Stok kartı adı boş olamaz.");
        if (string.IsNullOrWhiteSpace(baseUnit)) baseUnit = "Adet";
        // A zero or negative multiplier becomes 1, which keeps the transaction unit cost below
        // equal to the base cost.
        if (multiplier <= 0) multiplier = 1;
        await using var c = await OpenAsync(ct);
        if (Convert.ToInt32(await Scalar(c, "SELECT COUNT(*) FROM InventoryItems WHERE Name=@n", ct,
                ("@n", name)) ?? 0) > 0)
            throw new InvalidOperationException("'" + name + "' adında bir stok kartı zaten var.");
        // The barcode check runs only when a barcode is given, because blank barcodes are stored
        // as NULL below.
        if (!string.IsNullOrWhiteSpace(barcode) && Convert.ToInt32(await Scalar(c,
                "SELECT COUNT(*) FROM InventoryItems WHERE Barcode=@b", ct,
                ("@b", barcode.Trim())) ?? 0) > 0)
            throw new InvalidOperationException("'" + barcode.Trim() + "' barkodu başka bir stok kartında kullanılıyor.");
        // The first warehouse by SortOrder then Id becomes the default. With no warehouses the
        // cast yields null and the column is written as NULL.
        var warehouse = await Scalar(c, "SELECT TOP 1 Name FROM Warehouses ORDER BY SortOrder, Id", ct) as string;
        // The transaction unit falls back to the base unit, and its cost is the base cost times
        // the multiplier: cost 2.50 with multiplier 12 stores 30.00.
        var id = await Scalar(c, @"INSERT INTO InventoryItems (Barcode, GroupCode, WarehouseCode, BaseUnit, TransactionUnit, TransactionUnitMultiplier, Warehouse, DefaultBaseUnitCost, DefaultTransactionUnitCost, ForeignCurrencyId, CustomTags, Name)
              VALUES (@b, @g, NULL, @bu, @tu, @m, @w, @cost, @tcost, 0, NULL, @n); SELECT CAST(SCOPE_IDENTITY() AS int);",
            ct: ct,
            ("@b", string.IsNullOrWhiteSpace(barcode) ? DBNull.Value : barcode.Trim()),
            ("@g", string.IsNullOrWhiteSpace(group) ? DBNull.Value : group.Trim()),
            ("@bu", baseUnit.Trim()),
            ("@tu", string.IsNullOrWhiteSpace(transactionUnit) ? baseUnit.Trim() : transactionUnit.Trim()),
            ("@m", multiplier), ("@w", (object?)warehouse ?? DBNull.Value),
            ("@cost", defaultCost), ("@tcost", defaultCost * multiplier), ("@n", name));
        return Convert.ToInt32(id);
    }
}
