/*
 * Builds a stock purchase document. InitPurchaseAsync fills the lookup lists. FindPurchaseItem and
 * AddPurchaseLineAsync turn the entry fields into PurchaseRow items, and SavePurchaseAsync writes
 * all rows in one call after the user confirms. Saving needs a purchase type, at least one row and
 * an active work period, and the work period is checked again just before writing. After a save
 * the result is logged as undoable, the document fields are reset, and the stock list is reloaded
 * because quantities changed.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using EvvoBex.Yonetim.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EvvoBex.Yonetim;

public sealed partial class MainViewModel
{
    // ----------------- Stok girişi (alış belgesi) -----------------

    public async Task InitPurchaseAsync() => await Run(async () =>
    {
        // Stock items are loaded only while the list is empty, but warehouses and purchase types
        // are reloaded on every call. SavePurchaseAsync refreshes the stock list itself.
        if (StockItems.Count == 0)
        {
            foreach (var it in await _db.GetStockItemsAsync())
                StockItems.Add(it);
        }
        Warehouses.Clear();
        foreach (var w in await _db.GetWarehousesAsync()) Warehouses.Add(w);
        PurchaseTypes.Clear();
        foreach (var t in await _db.GetPurchaseTypesAsync()) PurchaseTypes.Add(t);
        // A type already chosen is kept. Otherwise the first type is taken, which stays null when
        // the list is empty.
        PurchaseType ??= PurchaseTypes.FirstOrDefault();
        WorkPeriodOpen = await _db.HasActiveWorkPeriodAsync();
        Status = PurchaseTypes.Count == 0
            ? "SambaPOS'ta alış belgesi tipi tanımlı değil (Yönetim → Stok → Stok Belge Tipleri)."
            : $"{StockItems.Count} stok kartı hazır" + (WorkPeriodOpen ? "" : " · ⚠ açık iş günü yok");
    }, "Stok girişi hazırlanamadı");

    public bool FindPurchaseItem()
    {
        var q = (PlSearch ?? "").Trim();
        // An empty search succeeds only if an item is already chosen, so confirming a blank field
        // keeps the current selection.
        if (q.Length == 0) return PlItem != null;
        // Match order is: exact barcode, skipping items with an empty barcode; then exact name,
        // ignoring case; then a substring match only if exactly one name contains the text. For
        // example, "cola" against "Cola 330" and "Cola 1L" matches nothing.
        var match =
            StockItems.FirstOrDefault(s => s.Barcode.Length > 0 && s.Barcode == q)
            ?? StockItems.FirstOrDefault(s => s.Name.Equals(q, StringComparison.CurrentCultureIgnoreCase))
            ?? (StockItems.Count(s => s.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)) == 1
                ? StockItems.First(s => s.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                : null);
        if (match == null)
        {
            Status = $"\"{q}\" için stok kartı bulunamadı (birden çok eşleşme varsa listeden seçin; yoksa Stok Kartları ekranından ekleyin).";
            return false;
        }
        PlItem = match;
        // The search text becomes the full name, so a later lookup hits the exact-name rule and
        // selects the same item.
        PlSearch = match.Name;
        return true;
    }

    public async Task<bool> AddPurchaseLineAsync()
    {
        await Task.CompletedTask;
        // The search runs only when no item is chosen yet. A chosen item wins over whatever text
        // is in the search field.
        if (PlItem == null && !FindPurchaseItem())
        {
            Status = "Önce stok kartı seçin.";
            return false;
        }
        // The quantity goes through the same TryParsePrice parsing as prices, so it accepts the
        // same number format.
        if (!TryParsePrice(PlQty, out var qty) || qty <= 0)
        {
            Status = "Miktar sıfırdan büyük olmalı.";
            return false;
        }
        decimal price = 0;
        // An empty unit price is allowed and means 0. SavePurchaseAsync warns about zero-price
        // rows before writing.
        if (!string.IsNullOrWhiteSpace(PlUnitPrice) && !TryParsePrice(PlUnitPrice, out price))
        {
            Status = "Geçersiz birim fiyat.";
            return false;
        }
        var row = new PurchaseRow
        {
            Item = PlItem,
            Quantity = qty,
            UseTransactionUnit = PlUseTransUnit && PlHasTransUnit,
            UnitPrice = price
        };
        PurchaseRows.Add(row);
        // PurchaseTotalText is derived from the rows, and adding to the collection does not raise
        // it.
        OnPropertyChanged(nameof(PurchaseTotalText));
        // Sonraki satır için alanlar temizlenir.
        PlItem = null;
        PlSearch = "";
        // The quantity goes back to "1", so the common single-unit line needs no typing.
        PlQty = "1";
        PlUnitPrice = "";
        Status = $"Satır eklendi: {row.Item.Name} · {row.QuantityText} · {row.TotalText}";
        return true;
    }

    private async Task SavePurchaseAsync()
    {
        var type = PurchaseType;
        if (type == null) { Status = "Alış belgesi tipi seçin."; return; }
        if (PurchaseRows.Count == 0) { Status = "Belgeye en az bir satır ekleyin."; return; }
        // Checked again here instead of trusting the value from InitPurchaseAsync, since the work
        // period can change between the two.
        WorkPeriodOpen = await _db.HasActiveWorkPeriodAsync();
        if (!WorkPeriodOpen) { Status = PurchaseHint; return; }
        // Counted only for the warning text; zero-price rows are still saved.
        var zeroCost = PurchaseRows.Count(r => r.UnitPrice == 0);
        var go = System.Windows.MessageBox.Show(
            $"Stok girişi kaydedilecek:\n\n{PurchaseTotalText}\nDepo: {PurchaseWarehouse?.Name}"
            + (zeroCost > 0 ? $"\n\n⚠ {zeroCost} satırın fiyatı 0 (maliyet hesabını etkiler)." : "")
            + "\n\nİşlem Geçmişi'nden geri alınabilir (gün sonu yapılana kadar). Devam edilsin mi?",
            "Stok girişi", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (go != MessageBoxResult.OK) return;
        await Run(async () =>
        {
            // Each row is projected with its unit, multiplier and total. The warehouse id becomes
            // 0 when no warehouse is chosen.
            var lines = PurchaseRows.Select(r => new PurchaseLine(
                r.Item.Id, r.Item.Name, r.Quantity, r.Unit, r.Multiplier, r.Total)).ToList();
            var saved = await _db.SavePurchaseAsync(type, PurchaseWarehouse?.Id ?? 0, PurchaseName, PurchaseDesc, lines);
            // The value returned by SavePurchaseAsync is stored as the undo data of a
            // "purchaseAdded" entry.
            AuditLog.Write("Stok girişi",
                $"{type.Name} · {PurchaseName} · {PurchaseWarehouse?.Name} · "
                + string.Join(", ", PurchaseRows.Select(r => $"{r.Item.Name} {r.QuantityText} {r.TotalText}")),
                undoable: true, "purchaseAdded", saved);

            // The rows and header fields are cleared only after the write and log have run, so on
            // failure the user keeps the document.
            PurchaseRows.Clear();
            PurchaseName = "";
            PurchaseDesc = "";
            OnPropertyChanged(nameof(PurchaseTotalText));
            // Stok miktarları değişti; liste yenilensin.
            StockItems.Clear();
            foreach (var it in await _db.GetStockItemsAsync()) StockItems.Add(it);
            Status = $"✓ Stok girişi kaydedildi: {saved.LineCount} satır, {Money(saved.Total)}.";
        }, "Stok girişi kaydedilemedi");
    }
}
