/*
 * Reverses one recorded audit entry by reading its undo kind and its serialized undo payload, then
 * applying the inverse database change inside a single SQL transaction. Each kind deserializes its
 * own payload shape with the shared Json options. It then issues updates, deletes or snapshot
 * re-inserts through the class's helpers, and every helper is given the same connection and
 * transaction. Several kinds first check for later use, such as sales, open tickets, recipe lines,
 * stock movements or a closed work period. Depending on the kind, that use either throws, which
 * undoes everything, or skips just that row. On success the transaction is committed and a
 * user-facing message is returned; any exception rolls back and is rethrown.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    public async Task<string> UndoAsync(AuditEntry entry, CancellationToken ct)
    {
        // Entries that are not flagged as undoable, or that lack a kind or payload, are rejected
        // before any connection is opened.
        if (!entry.CanUndo || entry.UndoKind == null || entry.UndoData == null)
            throw new InvalidOperationException("Bu işlem geri alınamaz.");

        await using var conn = await OpenAsync(ct);
        // The cast is needed because the SqlCommand built in the productEdit branch takes a
        // SqlTransaction. Every statement below runs on this conn and tx, so one undo commits or
        // rolls back as a whole.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            string msg;
            // Dispatch is on the exact kind string; an unrecognized kind reaches the default
            // branch and throws, which triggers the rollback.
            switch (entry.UndoKind)
            {
                case "prices":
                {
                    var list = JsonSerializer.Deserialize<List<PriceUndo>>(entry.UndoData, Json);
                    foreach (var p in list)
                    {
                        // A null Old means the portion had no untagged price before the change, so
                        // the untagged price row is deleted instead of restored.
                        if (p.Old is decimal old)
                        {
                            // Only the untagged (PriceTag IS NULL) price is targeted. If that row
                            // has vanished since, the old value is inserted as a new row. Example:
                            // Old 12.50 with no row found leads to an insert with Price 12.50.
                            var existing = await Scalar(conn, tx, "SELECT TOP 1 Id FROM MenuItemPrices WHERE MenuItemPortionId=@p AND PriceTag IS NULL", ct, ("@p", p.PortionId));
                            // The pattern match succeeds only for a boxed int; a null result from
                            // an empty query falls through to the insert.
                            if (existing is int priceId)
                                await ExecAsync(conn, tx, "UPDATE MenuItemPrices SET Price=@v WHERE Id=@id", ("@v", old), ("@id", priceId), ct);
                            else
                                await ExecAsync(conn, tx, "INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (@p, NULL, @v)", ("@p", p.PortionId), ("@v", old), ct);
                        }
                        else
                        {
                            await ExecAsync(conn, tx, "DELETE FROM MenuItemPrices WHERE MenuItemPortionId=@p AND PriceTag IS NULL", ("@p", p.PortionId), ct);
                        }
                    }
                    // The count is the number of payload entries, not the number of rows the
                    // statements touched.
                    msg = $"{list.Count} fiyat eski değerine döndü.";
                    break;
                }
                case "pricesById":
                {
                    var list = JsonSerializer.Deserialize<List<PriceIdUndo>>(entry.UndoData, Json);
                    foreach (var u in list)
                        await ExecAsync(conn, tx, "UPDATE MenuItemPrices SET Price=@v WHERE Id=@id", ("@v", u.Old), ("@id", u.PriceId), ct);
                    msg = $"{list.Count} fiyat eski değerine döndü.";
                    break;
                }
                case "productEdit":
                {
                    // Restores the whole product snapshot: header fields, portions and prices,
                    // plus recipes and recipe items when the snapshot holds them.
                    var pe = JsonSerializer.Deserialize<ProductEditUndo>(entry.UndoData, Json);
                    // Null GroupCode or Barcode is sent as DBNull, so the column is reset to SQL
                    // NULL rather than left unchanged.
                    await ExecAsync(conn, tx, "UPDATE MenuItems SET Name=@n, GroupCode=@g, Barcode=@b WHERE Id=@id",
                        ("@n", pe.Name),
                        ("@g", (object)pe.GroupCode ?? DBNull.Value),
                        ("@b", (object)pe.Barcode ?? DBNull.Value),
                        ct,
                        ("@id", pe.ItemId));

                    // Snapshot ids decide what survives; any portion or price of the item whose id
                    // is not listed is treated as added after the edit and is deleted below.
                    var keepPortions = pe.Portions.Select(p => p.Id).ToList();
                    var keepPrices = pe.Prices.Select(p => p.Id).ToList();
                    var removedPortions = new List<int>();

                    // With an empty keep list no NOT IN clause is added, so every portion of the
                    // item counts as removed. The ids are inlined through InList, while the item
                    // id is a parameter.
                    await using (var cmd = new SqlCommand("SELECT Id FROM MenuItemPortions WHERE MenuItemId=@i"
                        + (keepPortions.Count > 0 ? " AND Id NOT IN (" + InList(keepPortions) + ")" : ""), conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@i", pe.ItemId);
                        await using var reader = await cmd.ExecuteReaderAsync(ct);
                        while (await reader.ReadAsync(ct))
                            removedPortions.Add(reader.GetInt32(0));
                    }

                    // A kept portion whose current name differs from the snapshot is also listed,
                    // so the open-ticket check covers portions that are about to be renamed back.
                    // A portion that no longer exists returns null and is not listed.
                    foreach (var snap in pe.Portions)
                    {
                        var currentName = await Scalar(conn, tx, "SELECT Name FROM MenuItemPortions WHERE Id=@p", ct, ("@p", snap.Id)) as string;
                        if (currentName != null && currentName != Convert.ToString(snap.Get("Name")))
                            removedPortions.Add(snap.Id);
                    }

                    // This check runs before any delete. If it throws, the header update above is
                    // rolled back together with everything else.
                    await EnsurePortionsNotInOpenTicketsAsync(conn, tx, pe.ItemId, removedPortions, ct);

                    // Prices go first because they reference portions through MenuItemPortionId.
                    // Any price under any portion of the item whose id is not in keepPrices is
                    // removed.
                    await ExecAsync(conn, tx, "DELETE FROM MenuItemPrices WHERE MenuItemPortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@i)"
                        + (keepPrices.Count > 0 ? " AND Id NOT IN (" + InList(keepPrices) + ")" : ""), ("@i", pe.ItemId), ct);
                    await ExecAsync(conn, tx, "DELETE FROM MenuItemPortions WHERE MenuItemId=@i"
                        + (keepPortions.Count > 0 ? " AND Id NOT IN (" + InList(keepPortions) + ")" : ""), ("@i", pe.ItemId), ct);

                    // Each snapshot is applied as an update, and then the same list is passed to
                    // InsertSnapsAsync. Portions are handled before prices so that restored prices
                    // can point at existing portions.
                    foreach (var snap in pe.Portions)
                        await UpdateSnapAsync(conn, tx, snap, ct);
                    await InsertSnapsAsync(conn, tx, pe.Portions, ct);

                    foreach (var snap in pe.Prices)
                        await UpdateSnapAsync(conn, tx, snap, ct);
                    await InsertSnapsAsync(conn, tx, pe.Prices, ct);

                    // Recipes are restored before recipe items, because the items carry a
                    // RecipeId.
                    if (pe.Recipes != null)
                        await InsertSnapsAsync(conn, tx, pe.Recipes, ct);
                    if (pe.RecipeItems != null)
                        await InsertSnapsAsync(conn, tx, pe.RecipeItems, ct);

                    msg = "\"" + pe.Name + "\" ürünü düzenlemeden önceki haline döndü.";
                    break;
                }
                case "productsAdded":
                {
                    var ids = JsonSerializer.Deserialize<List<int>>(entry.UndoData, Json);
                    int removed = 0;
                    int deactivated = 0;
                    foreach (var id in ids)
                    {
                        // The order count decides between a full delete and keeping the row; ?? 0
                        // covers a null scalar.
                        int sales = Convert.ToInt32(await Scalar(conn, tx, "SELECT COUNT(*) FROM Orders WHERE MenuItemId=@i", ct, ("@i", id)) ?? 0);
                        // Screen buttons are removed whether or not the item sold. Example: ids
                        // [5, 6] where 5 has three orders leaves item 5 in place without buttons
                        // and deletes 6, giving removed 1 and deactivated 1.
                        await ExecAsync(conn, tx, "DELETE FROM ScreenMenuItems WHERE MenuItemId=@id", ("@id", id), ct);
                        if (sales > 0)
                        {
                            deactivated++;
                            continue;
                        }
                        // Deletion runs child first: prices, then portions, then the menu item
                        // itself.
                        await ExecAsync(conn, tx, "DELETE FROM MenuItemPrices WHERE MenuItemPortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@id)", ("@id", id), ct);
                        await ExecAsync(conn, tx, "DELETE FROM MenuItemPortions WHERE MenuItemId=@id", ("@id", id), ct);
                        await ExecAsync(conn, tx, "DELETE FROM MenuItems WHERE Id=@id", ("@id", id), ct);
                        removed++;
                    }
                    msg = $"{removed} ürün kaldırıldı"
                        + (deactivated > 0 ? $", satışı olan {deactivated} ürün menüden kaldırıldı (pasife alındı)." : ".");
                    break;
                }
                case "restoreRows":
                {
                    var rows = JsonSerializer.Deserialize<List<RowSnap>>(entry.UndoData, Json);
                    // The restored count comes from InsertSnapsAsync's return value, not from the
                    // payload length.
                    int restored = await InsertSnapsAsync(conn, tx, rows, ct);
                    msg = $"{restored} kayıt eski numarasıyla geri yüklendi.";
                    break;
                }
                case "menuAdded":
                {
                    var ma = JsonSerializer.Deserialize<MenuAddUndo>(entry.UndoData, Json);
                    // Only the button in the recorded category is removed; buttons for the same
                    // item in other categories stay.
                    await ExecAsync(conn, tx, "DELETE FROM ScreenMenuItems WHERE MenuItemId=@i AND ScreenMenuCategoryId=@c", ("@i", ma.ItemId), ("@c", ma.CategoryId), ct);
                    msg = "Ürün yeniden menüden kaldırıldı.";
                    break;
                }
                case "moveItem":
                {
                    var mv = JsonSerializer.Deserialize<MoveItemUndo>(entry.UndoData, Json);
                    // Puts the single screen menu item row back into its previous category and at
                    // its previous sort position.
                    await ExecAsync(conn, tx, "UPDATE ScreenMenuItems SET ScreenMenuCategoryId=@c, SortOrder=@s WHERE Id=@id", ("@c", mv.OldCategoryId), ("@s", mv.OldSortOrder), ("@id", mv.ScreenMenuItemId), ct);
                    msg = "Ürün eski kategorisine döndü.";
                    break;
                }
                case "catRename":
                {
                    var rn = JsonSerializer.Deserialize<RenameUndo>(entry.UndoData, Json);
                    await ExecAsync(conn, tx, "UPDATE ScreenMenuCategories SET Name=@n WHERE Id=@id", ("@n", rn.Old), ("@id", rn.Id), ct);
                    msg = "Kategori adı \"" + rn.Old + "\" olarak geri alındı.";
                    break;
                }
                case "sortOrders":
                {
                    var sorts = JsonSerializer.Deserialize<List<SortUndo>>(entry.UndoData, Json);
                    // Each listed category gets its recorded SortOrder back; categories not in the
                    // payload are untouched.
                    foreach (var so in sorts)
                        await ExecAsync(conn, tx, "UPDATE ScreenMenuCategories SET SortOrder=@s WHERE Id=@id", ("@s", so.SortOrder), ("@id", so.Id), ct);
                    msg = "Kategori sırası eski haline döndü.";
                    break;
                }
                case "catAdded":
                {
                    // The payload here is the bare category id, not an object.
                    int catId = JsonSerializer.Deserialize<int>(entry.UndoData, Json);
                    // Any button added to the category since it was created blocks the undo, and
                    // the exception rolls back.
                    int itemCount = Convert.ToInt32(await Scalar(conn, tx, "SELECT COUNT(*) FROM ScreenMenuItems WHERE ScreenMenuCategoryId=@c", ct, ("@c", catId)) ?? 0);
                    if (itemCount > 0)
                        throw new InvalidOperationException($"Kategoriye sonradan {itemCount} ürün eklenmiş; önce onları taşıyın ya da kaldırın.");
                    await ExecAsync(conn, tx, "DELETE FROM ScreenMenuCategories WHERE Id=@c", ("@c", catId), ct);
                    msg = "Eklenen kategori kaldırıldı.";
                    break;
                }
                case "masasAdded":
                {
                    var ids = JsonSerializer.Deserialize<List<int>>(entry.UndoData, Json);
                    int removed = 0;
                    // Each id is checked for open tickets before its rows are deleted. One blocked
                    // id throws and also undoes the deletions already made for earlier ids in this
                    // loop.
                    foreach (var id in ids)
                    {
                        if (Convert.ToInt32(await Scalar(conn, tx, "SELECT COUNT(*) FROM TicketEntities te JOIN Tickets t ON t.Id=te.Ticket_Id WHERE te.EntityId=@e AND t.IsClosed=0", ct, ("@e", id)) ?? 0) > 0)
                            throw new InvalidOperationException($"Masa #{id} üzerinde açık adisyon var; geri alma yapılmadı.");
                        // Screen items and state values are deleted before the entity row that
                        // they reference.
                        await ExecAsync(conn, tx, "DELETE FROM EntityScreenItems WHERE EntityId=@e", ("@e", id), ct);
                        await ExecAsync(conn, tx, "DELETE FROM EntityStateValues WHERE EntityId=@e", ("@e", id), ct);
                        await ExecAsync(conn, tx, "DELETE FROM Entities WHERE Id=@e", ("@e", id), ct);
                        removed++;
                    }
                    msg = $"Eklenen {removed} masa kaldırıldı.";
                    break;
                }
                case "printerMap":
                {
                    var pm = JsonSerializer.Deserialize<PrinterMapUndo>(entry.UndoData, Json);
                    await ExecAsync(conn, tx, "UPDATE PrinterMaps SET PrinterId=@p, PrinterTemplateId=@t WHERE Id=@id", ("@p", pm.OldPrinterId), ("@t", pm.OldTemplateId), ("@id", pm.MapId), ct);
                    msg = "Yazdırma yönlendirmesi eski haline döndü.";
                    break;
                }
                case "quickAdded":
                {
                    var qa = JsonSerializer.Deserialize<QuickAddResult>(entry.UndoData, Json);
                    int sales = Convert.ToInt32(await Scalar(conn, tx, "SELECT COUNT(*) FROM Orders WHERE MenuItemId=@i", ct, ("@i", qa.MenuItemId)) ?? 0);
                    // The buttons go even when the item has sold. The break then leaves the item,
                    // its portions, prices and recipes in place.
                    await ExecAsync(conn, tx, "DELETE FROM ScreenMenuItems WHERE MenuItemId=@m", ("@m", qa.MenuItemId), ct);
                    if (sales > 0)
                    {
                        msg = "Ürün satılmış olduğu için silinmedi; menüden kaldırıldı (pasife alındı).";
                        break;
                    }
                    // Recipe lines and recipes go before the inventory item, so the NOT EXISTS
                    // check below no longer sees this item's own recipe lines.
                    await ExecAsync(conn, tx, "DELETE FROM RecipeItems WHERE RecipeId IN (SELECT Id FROM Recipes WHERE PortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@m))", ("@m", qa.MenuItemId), ct);
                    await ExecAsync(conn, tx, "DELETE FROM Recipes WHERE PortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@m)", ("@m", qa.MenuItemId), ct);
                    // The inventory item is deleted only when no other recipe line and no stock
                    // transaction refer to it; otherwise the statement deletes nothing.
                    if (qa.InventoryItemId is int inventoryId)
                        await ExecAsync(conn, tx, "DELETE FROM InventoryItems WHERE Id=@i AND NOT EXISTS (SELECT 1 FROM RecipeItems WHERE InventoryItem_Id=@i) AND NOT EXISTS (SELECT 1 FROM InventoryTransactions WHERE InventoryItem_Id=@i)", ("@i", inventoryId), ct);
                    await ExecAsync(conn, tx, "DELETE FROM MenuItemPrices WHERE MenuItemPortionId IN (SELECT Id FROM MenuItemPortions WHERE MenuItemId=@m)", ("@m", qa.MenuItemId), ct);
                    await ExecAsync(conn, tx, "DELETE FROM MenuItemPortions WHERE MenuItemId=@m", ("@m", qa.MenuItemId), ct);
                    await ExecAsync(conn, tx, "DELETE FROM MenuItems WHERE Id=@m", ("@m", qa.MenuItemId), ct);
                    // The category is removed only if the quick add created it and no buttons
                    // remain in it after the button delete above.
                    if (qa.CategoryCreated && qa.CategoryId is int categoryId)
                        await ExecAsync(conn, tx, "DELETE FROM ScreenMenuCategories WHERE Id=@c AND NOT EXISTS (SELECT 1 FROM ScreenMenuItems WHERE ScreenMenuCategoryId=@c)", ("@c", categoryId), ct);
                    // The message parts depend on the payload flags, not on which rows the
                    // conditional deletes actually removed.
                    msg = "Hızlı eklenen ürün (porsiyon, fiyat, menü butonu"
                        + (qa.InventoryItemId.HasValue ? ", stok kartı, reçete" : "")
                        + (qa.CategoryCreated ? ", yeni kategori" : "")
                        + ") geri alındı.";
                    break;
                }
                case "stockItemAdded":
                {
                    int inventoryId = JsonSerializer.Deserialize<int>(entry.UndoData, Json);
                    // The two subquery counts are summed, so any recipe line or any stock
                    // transaction using the card blocks the delete.
                    if (Convert.ToInt32(await Scalar(conn, tx, "SELECT (SELECT COUNT(*) FROM RecipeItems WHERE InventoryItem_Id=@i) + (SELECT COUNT(*) FROM InventoryTransactions WHERE InventoryItem_Id=@i)", ct, ("@i", inventoryId)) ?? 0) > 0)
                        throw new InvalidOperationException("Stok kartı sonradan reçetede ya da stok girişinde kullanılmış; silinmedi.");
                    await ExecAsync(conn, tx, "DELETE FROM InventoryItems WHERE Id=@i", ("@i", inventoryId), ct);
                    msg = "Eklenen stok kartı kaldırıldı.";
                    break;
                }
                case "stockLinked":
                {
                    var sl = JsonSerializer.Deserialize<StockLinkResult>(entry.UndoData, Json);
                    var keptRecipes = new List<int>();
                    foreach (var recipeId in sl.RecipeIds)
                    {
                        // A recipe that now has more than one line has been extended since
                        // linking, so it is kept. Example: RecipeIds [10, 11] where 11 has three
                        // lines deletes only 10.
                        if (Convert.ToInt32(await Scalar(conn, tx, "SELECT COUNT(*) FROM RecipeItems WHERE RecipeId=@r", ct, ("@r", recipeId)) ?? 0) > 1)
                            keptRecipes.Add(recipeId);
                    }
                    // Except also drops duplicate ids from the list of recipes to delete.
                    var recipesToDelete = sl.RecipeIds.Except(keptRecipes).ToList();
                    if (recipesToDelete.Count > 0)
                    {
                        // Recipe lines are deleted before their recipes because the lines
                        // reference RecipeId.
                        await ExecAsync(conn, tx, "DELETE FROM RecipeItems WHERE RecipeId IN (" + InList(recipesToDelete) + ")", ("@x", 0), ct);
                        await ExecAsync(conn, tx, "DELETE FROM Recipes WHERE Id IN (" + InList(recipesToDelete) + ")", ("@x", 0), ct);
                    }
                    int deletedItems = 0;
                    // This runs after the recipe deletions, so a card used only by recipes just
                    // deleted now counts zero and is removed; cards still in use are skipped.
                    foreach (var inventoryId in sl.InventoryItemIds)
                    {
                        if (Convert.ToInt32(await Scalar(conn, tx, "SELECT (SELECT COUNT(*) FROM RecipeItems WHERE InventoryItem_Id=@i) + (SELECT COUNT(*) FROM InventoryTransactions WHERE InventoryItem_Id=@i)", ct, ("@i", inventoryId)) ?? 0) != 0)
                            continue;
                        await ExecAsync(conn, tx, "DELETE FROM InventoryItems WHERE Id=@i", ("@i", inventoryId), ct);
                        deletedItems++;
                    }
                    // A note is added when some cards were left, and another when some recipes
                    // were kept.
                    msg = $"{recipesToDelete.Count} reçete ve {deletedItems} stok kartı kaldırıldı"
                        + (deletedItems < sl.InventoryItemIds.Count ? " (kullanılan stok kartları bırakıldı)" : "")
                        + (keptRecipes.Count > 0 ? $"; sonradan değiştirilmiş {keptRecipes.Count} reçete korundu." : ".");
                    break;
                }
                case "purchaseAdded":
                {
                    var purchase = JsonSerializer.Deserialize<PurchaseSaved>(entry.UndoData, Json);
                    // When WorkPeriodEndedAfterAsync reports true for the purchase date, the undo
                    // is refused, and the message points the user to a correction entry instead.
                    if (await WorkPeriodEndedAfterAsync(conn, tx, purchase.Date, ct))
                        throw new InvalidOperationException("Bu stok girişinden sonra gün sonu yapılmış; o günün stok hesabı bu belgeyi içeriyor. Geri almak yerine düzeltme girişi yapın.");
                    // The transaction lines are deleted before their document, which they
                    // reference through InventoryTransactionDocumentId.
                    await ExecAsync(conn, tx, "DELETE FROM InventoryTransactions WHERE InventoryTransactionDocumentId=@d", ("@d", purchase.DocumentId), ct);
                    await ExecAsync(conn, tx, "DELETE FROM InventoryTransactionDocuments WHERE Id=@d", ("@d", purchase.DocumentId), ct);
                    msg = $"Stok girişi belgesi ({purchase.LineCount} satır) geri alındı.";
                    break;
                }
                case "changeset":
                    // The change-set helper gets the same conn and tx, so its work commits or
                    // rolls back together with this entry.
                    msg = await UndoChangeSetAsync(conn, tx, JsonSerializer.Deserialize<ChangeSet>(entry.UndoData, Json), ct);
                    break;
                case "rowsUpdate":
                {
                    var rows = JsonSerializer.Deserialize<List<RowSnap>>(entry.UndoData, Json);
                    // Each snapshot goes through UpdateSnapAsync only, and the reported count is
                    // the payload length.
                    foreach (var row in rows)
                        await UpdateSnapAsync(conn, tx, row, ct);
                    msg = $"{rows.Count} kayıt eski değerlerine döndü.";
                    break;
                }
                default:
                    throw new InvalidOperationException("Bilinmeyen geri alma türü: " + entry.UndoKind);
            }

            // The commit happens only after the chosen branch finishes; every throw above skips
            // it.
            await tx.CommitAsync(ct);
            return msg;
        }
        catch
        {
            // Any exception, including a refusal thrown by a branch, rolls back all statements of
            // this undo before the original exception is rethrown.
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
