/*
 * Adds a sellable product in one call. It checks and normalises the request, then in a single
 * transaction inserts the menu item and its portions with prices. It can also place the item on a
 * screen menu category and create a stock item linked through a recipe. It returns the new ids, or
 * rolls back everything on any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    /// <summary>
    /// The request's name, category and barcode are trimmed and null-tolerant. The name and
    /// category must be non-empty after trimming, and a blank barcode is stored as NULL.
    /// </summary>
    public async Task<QuickAddResult> QuickAddAsync(QuickAddRequest q, CancellationToken ct = default)
    {
        string name = (q.Name ?? "").Trim();
        string category = (q.Category ?? "").Trim();
        string barcode = (q.Barcode ?? "").Trim();
        if (name.Length == 0)
        {
            throw new ArgumentException("Ürün adı boş olamaz.");
        }

        if (category.Length == 0)
        {
            throw new ArgumentException("Kategori seçin ya da yazın.");
        }

        // Prices are checked before blank-named extras are dropped, so a negative price on an
        // extra with a blank name still rejects the request.
        if (q.Price < 0 || q.ExtraPortions.Any(x => x.Item2 < 0))
        {
            throw new ArgumentException("Fiyat negatif olamaz.");
        }

        // The main portion defaults to "Normal" when blank. Extras with blank names are discarded,
        // and the rest are trimmed.
        string portionName = string.IsNullOrWhiteSpace(q.PortionName) ? "Normal" : q.PortionName.Trim();
        List<(string, decimal)> extras = q.ExtraPortions
            .Where(x => !string.IsNullOrWhiteSpace(x.Item1))
            .Select(x => (x.Item1.Trim(), x.Item2))
            .ToList();
        List<string> allPortionNames = new[] { portionName }.Concat(extras.Select(x => x.Item1)).ToList();
        // Portion names are compared case-insensitively in the current culture. For example, main
        // "Normal" with extra "normal" gives 1 distinct name out of 2 and is rejected.
        if (allPortionNames.Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != allPortionNames.Count)
        {
            throw new ArgumentException("Aynı adda iki porsiyon olamaz.");
        }

        await using SqlConnection connection = await OpenAsync(ct);

        // The name and barcode uniqueness checks run on the connection before the transaction
        // begins.
        if (Convert.ToInt32(await Scalar(connection, "SELECT COUNT(*) FROM MenuItems WHERE Name=@n", ct, ("@n", name)) ?? 0) > 0)
        {
            throw new InvalidOperationException("'" + name + "' adında bir ürün zaten var.");
        }

        if (barcode.Length > 0 && Convert.ToInt32(await Scalar(connection, "SELECT COUNT(*) FROM MenuItems WHERE Barcode=@b", ct, ("@b", barcode)) ?? 0) > 0)
        {
            throw new InvalidOperationException("'" + barcode + "' barkodu başka bir üründe kullanılıyor.");
        }

        // Without an explicit menu, the lowest-Id screen menu is used. If there is none, menuId is
        // 0 and the AddToMenu branch is skipped.
        int menuId = q.MenuId > 0
            ? q.MenuId
            : Convert.ToInt32(await Scalar(connection, "SELECT TOP 1 Id FROM ScreenMenus ORDER BY Id", ct) ?? 0);

        await using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            // SCOPE_IDENTITY in the same batch returns the id generated by this insert.
            int menuItemId = Convert.ToInt32(await Scalar(connection, tx, "INSERT INTO MenuItems (Name, GroupCode, Barcode, ItemType) VALUES (@n, @g, @b, 0); SELECT CAST(SCOPE_IDENTITY() AS int);", ct,
                ("@n", name),
                ("@g", category),
                ("@b", barcode.Length > 0 ? barcode : (object)DBNull.Value)));
            List<int> portionIds = new List<int>();
            // The main portion comes first, so portionIds[0] is always the main portion. Each
            // portion gets multiplier 1 and one price row with a NULL price tag.
            foreach ((string portion, decimal price) in new[] { (portionName, q.Price) }.Concat(extras))
            {
                int portionId = Convert.ToInt32(await Scalar(connection, tx, "INSERT INTO MenuItemPortions (Name, MenuItemId, Multiplier) VALUES (@n, @m, 1); SELECT CAST(SCOPE_IDENTITY() AS int);", ct,
                    ("@n", portion),
                    ("@m", menuItemId)));
                await ExecAsync(connection, tx, "INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (@p, NULL, @v)", ("@p", portionId), ("@v", price), ct);
                portionIds.Add(portionId);
            }

            int? screenMenuCategoryId = null;
            bool categoryCreated = false;
            if (q.AddToMenu && menuId > 0)
            {
                object existing = await Scalar(connection, tx, "SELECT TOP 1 Id FROM ScreenMenuCategories WHERE ScreenMenuId=@m AND Name=@n ORDER BY Id", ct,
                    ("@m", menuId),
                    ("@n", category));
                // Only an int result counts as an existing category. If nothing is found, a
                // category with the request's name is created under the menu, and this is reported
                // through categoryCreated.
                if (existing is int existingId)
                {
                    screenMenuCategoryId = existingId;
                }
                else
                {
                    screenMenuCategoryId = await InsertCategoryAsync(connection, tx, menuId, category, ct);
                    categoryCreated = true;
                }
                await InsertScreenMenuItemAsync(connection, tx, screenMenuCategoryId.Value, menuItemId, ct);
                if (!string.IsNullOrWhiteSpace(q.ImagePath))
                {
                    // The image path is written to the screen menu item rows of the new menu item.
                    await ExecAsync(connection, tx, "UPDATE ScreenMenuItems SET ImagePath=@i WHERE MenuItemId=@m", ("@i", q.ImagePath), ("@m", menuItemId), ct);
                }
            }

            int? inventoryItemId = null;
            if (q.CreateStock)
            {
                // The stock unit defaults to "Adet" and is used as both the base and the
                // transaction unit. The warehouse is the first by SortOrder, then Id, and it
                // becomes NULL when no warehouse exists.
                string stockUnit = string.IsNullOrWhiteSpace(q.StockUnit) ? "Adet" : q.StockUnit.Trim();
                string? warehouse = await Scalar(connection, tx, "SELECT TOP 1 Name FROM Warehouses ORDER BY SortOrder, Id", ct) as string;
                inventoryItemId = Convert.ToInt32(await Scalar(connection, tx, "INSERT INTO InventoryItems (Barcode, GroupCode, WarehouseCode, BaseUnit, TransactionUnit, TransactionUnitMultiplier, Warehouse, DefaultBaseUnitCost, DefaultTransactionUnitCost, ForeignCurrencyId, CustomTags, Name)\n                      VALUES (@b, @g, NULL, @u, @u, 1, @w, 0, 0, 0, NULL, @n); SELECT CAST(SCOPE_IDENTITY() AS int);", ct,
                    ("@b", barcode.Length > 0 ? barcode : (object)DBNull.Value),
                    ("@g", category),
                    ("@u", stockUnit),
                    ("@w", (object)warehouse ?? DBNull.Value),
                    ("@n", name)));
                // The recipe is attached to the main portion only and uses one unit of the new
                // inventory item.
                int recipeId = Convert.ToInt32(await Scalar(connection, tx, "INSERT INTO Recipes (PortionId, FixedCost, GroupCode, Name) VALUES (@p, 0, @g, @n); SELECT CAST(SCOPE_IDENTITY() AS int);", ct,
                    ("@p", portionIds[0]),
                    ("@g", category),
                    ("@n", name + " Reçetesi")));
                await ExecAsync(connection, tx, "INSERT INTO RecipeItems (RecipeId, OrderTag, Quantity, ItemType, InventoryItem_Id, MenuItemPortion_Id) VALUES (@r, NULL, 1, 0, @i, NULL)", ("@r", recipeId), ("@i", inventoryItemId.Value), ct);
            }

            await tx.CommitAsync(ct);
            return new QuickAddResult(menuItemId, inventoryItemId, screenMenuCategoryId, categoryCreated, portionIds);
        }
        catch
        {
            // Any exception, including cancellation, rolls back every insert above and is then
            // rethrown to the caller.
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
