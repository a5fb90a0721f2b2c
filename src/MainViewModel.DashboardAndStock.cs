/*
 * Feeds the main window's dashboard, database badge, stock-card editor, product-to-stock linking
 * and quick-purchase form from the shared database service `_db`, turning its results into display
 * strings and observable collections for the views. Tab view models, per-module editors and
 * commands are built on first access and cached in fields. Loaders clear and refill their
 * collections on every call. Each write goes through `Run` with an error caption, records an
 * undoable `AuditLog` entry, then reloads the stock lists so that grids, warnings and selection
 * match the database. Setters cascade: picking a stock card fills the form, and picking a purchase
 * item or unit resets or converts the price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;
using EvvoBex.Yonetim.ViewModels;
using EvvoBex.Yonetim.Views;

namespace EvvoBex.Yonetim;

/// <summary>
/// Ana pencere view model'i. Sekme view model'leri: Tickets / Entities / Rules /
/// PriceGrid; ortak host: IHost.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IHost
{
    // ---- Sekmeler ------------------------------------------------------------
    public TicketsViewModel TicketsVm => _tickets ??= new TicketsViewModel(this);
    public EntitiesViewModel EntitiesVm => _entities ??= new EntitiesViewModel(this);
    public RulesViewModel RulesVm => _rules ??= new RulesViewModel(this);
    public PriceGridViewModel PriceGridVm => _priceGrid ??= new PriceGridViewModel(this);
    /// <summary>
    /// The connection string is passed as a lambda, so it is read from `_db` each time it is needed
    /// rather than once here. The second lambda lets the status view model write into this window's
    /// `Status`.
    /// </summary>
    public PcStatusViewModel Pc => _pc ??= new PcStatusViewModel(() => _db.ConnectionString, s => Status = s);

    // ---- Yönetim Alanları (DefEditorView) -----------------------------------
    /// <summary>Bir kontrol panel modu için paylaşımlı düzenleyici view model'i (sekme yeniden açılınca kaybolmaz).</summary>
    public DefEditorViewModel GetDefVm(string key)
    {
        // Editors are cached per key, so edits in progress survive closing and reopening the tab.
        if (_defVms.TryGetValue(key, out var vm)) return vm;
        var def = ModuleCatalog.Find(key);
        // An unknown key returns null despite the non-nullable return type. Nothing is cached in
        // that case, so a later call looks the key up again.
        if (def is null) return null!;
        vm = new DefEditorViewModel(def, this);
        _defVms[key] = vm;
        return vm;
    }

    // ---- Dashboard göstergeleri (yalnız okunur; MainWindow.xaml, PanelOverview) ----
    public string TodayTotalText { get => _todayTotalText; set => SetProperty(ref _todayTotalText, value); }
    public string TodayTicketsText { get => _todayTicketsText; set => SetProperty(ref _todayTicketsText, value); }
    public string OpenText { get => _openText; set => SetProperty(ref _openText, value); }
    public string OpenAmountText { get => _openAmountText; set => SetProperty(ref _openAmountText, value); }
    public string CompareText { get => _compareText; set => SetProperty(ref _compareText, value); }
    public string WorkPeriodText { get => _workPeriodText; set => SetProperty(ref _workPeriodText, value); }
    public bool DashWorkPeriodOpen { get => _dashWpOpen; set => SetProperty(ref _dashWpOpen, value); }
    public bool HasTodayPayments { get => _hasTodayPayments; set => SetProperty(ref _hasTodayPayments, value); }
    public bool HasTodayTop { get => _hasTodayTop; set => SetProperty(ref _hasTodayTop, value); }

    public IAsyncRelayCommand RefreshDashboardCommand => _refreshDashboardCommand ??= new AsyncRelayCommand(LoadDashboardAsync);

    public async Task LoadDashboardAsync()
    {
        // A failure in the fetch or in any step below lands in the catch. Only two texts are
        // overwritten there; the other indicators and lists keep whatever they held before, or
        // stay partly refilled.
        try
        {
            var d = await _db.GetDashboardAsync();
            TodayTotalText = Money(d.TodayTotal);
            // The average is added only when there are tickets, which avoids dividing by zero.
            // Example: 1500 over 4 tickets gives "4 adisyon · ortalama " plus Money(375).
            TodayTicketsText = $"{d.TodayTickets} adisyon" +
                (d.TodayTickets > 0 ? " · ortalama " + Money(d.TodayTotal / d.TodayTickets) : "");
            OpenText = d.OpenTickets.ToString(TR);
            OpenAmountText = d.OpenTickets == 0
                ? "Açık masa/adisyon yok"
                : "Ödenmemiş: " + Money(d.OpenAmount);
            CompareText = "Dün: " + Money(d.YesterdayTotal);
            DashWorkPeriodOpen = d.WorkPeriodOpen;
            // Three cases: no work-period start at all, an open period showing its start time, or
            // a closed one showing only its date.
            WorkPeriodText = d.WorkPeriodStart is null
                ? "İş günü kaydı yok"
                : d.WorkPeriodOpen
                    ? $"İş günü açık · {d.WorkPeriodStart:dd.MM.yyyy HH:mm}'den beri"
                    : $"İş günü kapalı · son gün sonu {d.WorkPeriodStart:dd.MM.yyyy}";

            TodayPayments.Clear();
            // Bar widths are fractions of the largest amount. Example: 200 and 50 give 1.0 and
            // 0.25. The 1 used for an empty list is never divided by, since the loop then does not
            // run. The `maxPay == 0` check covers lists whose amounts are all zero.
            var maxPay = d.TodayPayments.Count == 0 ? 1m : d.TodayPayments.Max(p => p.Amount);
            foreach (var (name, amount) in d.TodayPayments)
                TodayPayments.Add(new BarItem(name, Money(amount),
                    maxPay == 0 ? 0 : (double)(amount / maxPay), ""));
            HasTodayPayments = TodayPayments.Count > 0;

            TodayTop.Clear();
            var maxTop = d.TodayTop.Count == 0 ? 1m : d.TodayTop.Max(p => p.Amount);
            // Bars here scale by line total, not quantity; the quantity only appears as the last
            // text argument.
            foreach (var (name, qty, total) in d.TodayTop)
                TodayTop.Add(new BarItem(name, Money(total),
                    maxTop == 0 ? 0 : (double)(total / maxTop), $"{qty:0.##} adet"));
            HasTodayTop = TodayTop.Count > 0;

            Last7.Clear();
            // Today's entry is labelled "Bugün" and other days get the short Turkish day name.
            // Zero days get an empty value label and a zero-width bar. The last argument carries
            // the full date and amount.
            var maxDay = d.Last7.Count == 0 ? 0m : d.Last7.Max(p => p.Total);
            foreach (var (date, total) in d.Last7)
                Last7.Add(new BarItem(date == DateTime.Today ? "Bugün" : date.ToString("ddd", TR),
                    total == 0 ? "" : ShortMoney(total),
                    maxDay == 0 ? 0 : (double)(total / maxDay), $"{date:dd.MM.yyyy}: {Money(total)}"));
        }
        catch (Exception ex)
        {
            // The dashboard shows a dash and the exception message in place of the sales figures.
            TodayTotalText = "—";
            TodayTicketsText = "Satış bilgisi okunamadı: " + ex.Message;
        }
    }

    // Grafikte dar sütunlar için kısa para gösterimi (₺12 345 → 12,3B).
    private static string ShortMoney(decimal v) => v >= 10000 ? (v / 1000).ToString("0.#", TR) + "B" : v.ToString("#,##0", TR);

    // ---- Bağlantı rozeti: açık veritabanı adından TEST/CANLI ----
    public string DbBadge { get => _dbBadge; set => SetProperty(ref _dbBadge, value); }
    public System.Windows.Media.Brush DbBadgeBrush { get => _dbBadgeBrush; set => SetProperty(ref _dbBadgeBrush, value); }

    public void UpdateDbBadge()
    {
        // With no `Overview`, the name is empty: the badge text is blank but the non-test brush is
        // still assigned.
        var name = Overview?.Database ?? "";
        // A case-insensitive match on "test" or "deneme" anywhere in the database name marks it as
        // TEST; every other non-empty name is CANLI.
        bool test = name.Contains("test", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("deneme", StringComparison.OrdinalIgnoreCase);
        DbBadge = name.Length == 0 ? "" : test ? "TEST" : "CANLI";
        DbBadgeBrush = new System.Windows.Media.SolidColorBrush(test
            ? System.Windows.Media.Color.FromRgb(0xEA, 0x58, 0x0C)
            : System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));
    }

    // ---- Stok & Tedarik sekmesi -------------------------------------------
    public System.ComponentModel.ICollectionView StockView => _stockView ??= CreateStockView();

    private System.ComponentModel.ICollectionView CreateStockView()
    {
        // The default view of `StockItems` is shared with any other binding to the same
        // collection, so this filter applies there too.
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(StockItems);
        // The search text is trimmed. Name and group code match case-insensitively in the current
        // culture, while the barcode match is ordinal and case-sensitive. Blank or whitespace-only
        // search shows every stock item, and non-`StockItem` entries are always hidden.
        view.Filter = o => o is StockItem st
            && (string.IsNullOrWhiteSpace(StockSearch)
                || st.Name.Contains(StockSearch.Trim(), StringComparison.CurrentCultureIgnoreCase)
                || st.GroupCode.Contains(StockSearch.Trim(), StringComparison.CurrentCultureIgnoreCase)
                || st.Barcode.Contains(StockSearch.Trim()));
        return view;
    }

    public string StockSearch
    {
        get => _stockSearch;
        // The filter reads `StockSearch` live, so the view must be refreshed after each real
        // change. Reading `StockView` here also creates the view if it does not exist yet.
        set { if (SetProperty(ref _stockSearch, value)) StockView.Refresh(); }
    }

    /// <summary>SelectedStock değişince düzenleme alanları doldurulur.</summary>
    public StockItem? SelectedStock
    {
        get => _selectedStock;
        set
        {
            // The form is refilled only on an actual change. Null (new card) resets it to
            // defaults: base unit "Adet", multiplier "1", blank cost.
            if (!SetProperty(ref _selectedStock, value)) return;
            SkName = value?.Name ?? "";
            SkGroup = value?.GroupCode ?? "";
            SkBaseUnit = value?.BaseUnit ?? "Adet";
            // A transaction unit equal to the base unit is shown as blank, so the form presents it
            // as having no separate unit.
            SkTransUnit = value is null || value.TransactionUnit == value.BaseUnit ? "" : value.TransactionUnit;
            SkMultiplier = (value?.Multiplier ?? 1).ToString();
            SkBarcode = value?.Barcode ?? "";
            SkCost = value is null ? "" : value.DefaultCost.ToString("0.####", TR);
            // `SkHeader` is computed from `SelectedStock` and has no setter, so it must be
            // notified by hand.
            OnPropertyChanged(nameof(SkHeader));
        }
    }

    // Stok kartı formu (sağ sütun)
    public string SkHeader => SelectedStock is null ? "YENİ STOK KARTI" : "DÜZENLE: " + SelectedStock.Name;
    public string SkName { get => _skName; set => SetProperty(ref _skName, value); }
    public string SkGroup { get => _skGroup; set => SetProperty(ref _skGroup, value); }
    public string SkBaseUnit { get => _skBaseUnit; set => SetProperty(ref _skBaseUnit, value); }
    public string SkTransUnit { get => _skTransUnit; set => SetProperty(ref _skTransUnit, value); }
    public string SkMultiplier { get => _skMultiplier; set => SetProperty(ref _skMultiplier, value); }
    public string SkBarcode { get => _skBarcode; set => SetProperty(ref _skBarcode, value); }
    public string SkCost { get => _skCost; set => SetProperty(ref _skCost, value); }

    public string LinkUnit { get => _linkUnit; set => SetProperty(ref _linkUnit, value); }

    public IAsyncRelayCommand RefreshStockCommand => _stRefresh ??= new AsyncRelayCommand(LoadStockAsync);

    /// <summary>
    /// Clearing the selection empties the form through the setter and makes Save insert a new card
    /// instead of updating.
    /// </summary>
    public IRelayCommand NewStockItemCommand => _stNew ??= new RelayCommand(() => SelectedStock = null);

    public IAsyncRelayCommand SaveStockItemCommand => _stSave ??= new AsyncRelayCommand(SaveStockItemAsync);

    public IAsyncRelayCommand LinkStockCommand => _stLink ??= new AsyncRelayCommand(LinkStockAsync);

    public IRelayCommand SelectAllNoRecipeCommand => _stSelAll ??= new RelayCommand(() =>
    {
        // Acts as a toggle: if any row is unchecked all become checked, otherwise all become
        // unchecked.
        bool anyOff = NoRecipeItems.Any(i => !i.IsSelected);
        foreach (var i in NoRecipeItems) i.IsSelected = anyOff;
        // DataGrid'in seçim kutularını yenilemesi için satırları yeniden ekle.
        var copy = NoRecipeItems.ToList();
        NoRecipeItems.Clear();
        foreach (var i in copy) NoRecipeItems.Add(i);
    });

    public async Task LoadStockAsync()
    {
        await Run(async () =>
        {
            // Refilling replaces the list items, so the selection is remembered by id and restored
            // at the end. If the card no longer exists, the selection becomes null and the form
            // resets.
            int? keep = SelectedStock?.Id;
            StockItems.Clear();
            foreach (var it in await _db.GetStockItemsAsync()) StockItems.Add(it);
            NoRecipeItems.Clear();
            foreach (var it in await _db.GetProductsWithoutRecipeAsync()) NoRecipeItems.Add(it);
            StockWarnings.Clear();
            foreach (var d in await _db.GetDepartmentsWithoutWarehouseAsync())
                StockWarnings.Add($"⚠ \"{d}\" departmanının deposu yok: satışlarda stok DÜŞMEZ. SambaPOS'ta Yönetim → Ayarlar → Departmanlar → Depo alanını seçin.");
            // This check runs each time the stock lists load, so the warning list always reflects
            // the current work-period state.
            if (!await _db.HasActiveWorkPeriodAsync())
                StockWarnings.Add("⚠ Açık iş günü yok (gün başı yapılmamış): stok girişi yapılamaz. Önce SambaPOS'ta gün başı yapın.");
            if (NoRecipeItems.Count > 0)
                StockWarnings.Add($"ℹ Menüdeki {NoRecipeItems.Count} ürün porsiyonunun reçetesi yok: satıldığında stok düşmez. Şişe/kutu gibi ürünler için aşağıdan tek tıkla bağlayabilirsiniz.");
            if (keep is int k) SelectedStock = StockItems.FirstOrDefault(s => s.Id == k);
            Status = $"{StockItems.Count} stok kartı · reçetesiz ürün: {NoRecipeItems.Count}";
        }, "Stok bilgileri yüklenemedi");
    }

    /// <summary>
    /// Input is validated before any database call. The name is required. The multiplier must parse
    /// as a positive integer: "24" passes, while "0", "2.5" and a blank string are rejected (only a
    /// null falls back to "1"). Cost is optional and means 0 when blank.
    /// </summary>
    private async Task SaveStockItemAsync()
    {
        var name = (SkName ?? "").Trim();
        if (name.Length == 0) { Status = "Stok kartı adını yazın."; return; }
        if (!int.TryParse((SkMultiplier ?? "1").Trim(), out var mult) || mult <= 0)
        {
            Status = "Çarpan pozitif bir tam sayı olmalı (ör. 1 kasa = 24 şişe → 24).";
            return;
        }
        decimal cost = 0;
        if (!string.IsNullOrWhiteSpace(SkCost) && !TryParsePrice(SkCost, out cost))
        { Status = "Geçersiz maliyet."; return; }
        // The selection is captured before awaiting, so a change during the save cannot switch
        // between insert and update.
        var sel = SelectedStock;
        await Run(async () =>
        {
            if (sel is null)
            {
                // The new id serves as the undo data and is used to reselect the card after the
                // reload.
                int id = await _db.AddStockItemAsync(name, SkGroup, SkBaseUnit, SkTransUnit, mult, SkBarcode, cost);
                AuditLog.Write("Stok kartı eklendi", $"\"{name}\" · {SkBaseUnit}" + (string.IsNullOrWhiteSpace(SkTransUnit) ? "" : $" · {SkTransUnit}={mult} {SkBaseUnit}"),
                    undoable: true, inverseAction: "stockItemAdded", inverseData: id);
                await LoadStockAsync();
                // The reload restored the previous selection (null), so the new card is selected
                // explicitly.
                SelectedStock = StockItems.FirstOrDefault(x => x.Id == id);
                Status = $"✓ Stok kartı eklendi: \"{name}\".";
            }
            else
            {
                // The row is snapshotted before the update and stored as inverse data, so the
                // audit entry can restore the earlier values.
                var before = await _db.SnapshotRowsAsync("InventoryItems", "Id", new[] { sel.Id });
                await _db.UpdateStockItemAsync(sel.Id, name, SkGroup, SkBaseUnit, SkTransUnit, mult, SkBarcode, cost);
                AuditLog.Write("Stok kartı düzenlendi", $"\"{sel.Name}\" → \"{name}\" · {SkBaseUnit}",
                    undoable: true, inverseAction: "rowsUpdate", inverseData: before);
                await LoadStockAsync();
                Status = $"✓ Stok kartı kaydedildi: \"{name}\".";
            }
        }, "Stok kartı kaydedilemedi");
    }

    private async Task LinkStockAsync()
    {
        var sel = NoRecipeItems.Where(i => i.IsSelected).ToList();
        if (sel.Count == 0) { Status = "Stoğa bağlanacak ürünleri işaretleyin."; return; }
        // At most eight names are listed in the prompt. Example: 11 selected gives eight lines
        // plus "… (+3)".
        string list = string.Join("\n", sel.Take(8).Select(i => "  • " + i.Display)) + (sel.Count > 8 ? $"\n  … (+{sel.Count - 8})" : "");
        // Anything other than OK cancels without touching the database.
        if (MessageBox.Show(
            $"{sel.Count} ürün için stok kartı ({LinkUnit}) ve 1 {LinkUnit}lık reçete oluşturulacak:\n\n{list}\n\nBundan sonra bu ürünler satıldıkça stoktan 1 {LinkUnit} düşer. Aynı adda stok kartı varsa o kullanılır. Devam edilsin mi?",
            "Ürünleri stoğa bağla", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await Run(async () =>
        {
            // The returned id lists provide the counts in the message and are stored whole as the
            // undo data.
            var res = await _db.LinkOneToOneStockAsync(sel, LinkUnit);
            AuditLog.Write("Ürünler stoğa bağlandı", $"{res.RecipeIds.Count} reçete, {res.InventoryItemIds.Count} yeni stok kartı: {string.Join(", ", sel.Select(i => i.Display))}",
                undoable: true, inverseAction: "stockLinked", inverseData: res);
            await LoadStockAsync();
            Status = $"✓ {res.RecipeIds.Count} ürün stoğa bağlandı ({res.InventoryItemIds.Count} yeni stok kartı). " + await CacheNoteAsync();
        }, "Ürünler stoğa bağlanamadı");
    }

    // ---- Stok & Tedarik: HIZLI ALIŞ ----------------------------------------
    public PurchaseType? PurchaseType
    {
        get => _purchaseType;
        // Choosing a type moves the warehouse to that type's target, or to the first warehouse if
        // the target is missing. Setting null leaves the warehouse unchanged.
        set { if (SetProperty(ref _purchaseType, value) && value is not null) PurchaseWarehouse = Warehouses.FirstOrDefault(w => w.Id == value.TargetWarehouseId) ?? Warehouses.FirstOrDefault(); }
    }
    public NamedRef? PurchaseWarehouse { get => _purchaseWarehouse; set => SetProperty(ref _purchaseWarehouse, value); }
    public string PurchaseName { get => _purchaseName; set => SetProperty(ref _purchaseName, value); }
    public string PurchaseDesc { get => _purchaseDesc; set => SetProperty(ref _purchaseDesc, value); }

    public bool WorkPeriodOpen
    {
        get => _workPeriodOpen;
        // `PurchaseHint` is derived from this flag and has no notification of its own.
        set { if (SetProperty(ref _workPeriodOpen, value)) OnPropertyChanged(nameof(PurchaseHint)); }
    }

    public string PurchaseHint => WorkPeriodOpen
        ? "Barkod okutun ya da stok kartı seçin → miktar → fiyat → Enter (satır eklenir). Bitince 'Kaydet'. Stok, seçilen depoya girer."
        : "⚠ Açık iş günü yok: SambaPOS stok girişini yalnızca gün başı yapılmışken kabul eder. Önce SambaPOS'ta gün başı yapın.";

    public string PlSearch { get => _plSearch; set => SetProperty(ref _plSearch, value); }
    public StockItem? PlItem
    {
        get => _plItem;
        set
        {
            if (SetProperty(ref _plItem, value))
            {
                // The backing field is set directly so the unit toggle returns to the base unit
                // without triggering the price conversion in the `PlUseTransUnit` setter.
                _plUseTransUnit = false;
                OnPropertyChanged(nameof(PlUseTransUnit));
                OnPropertyChanged(nameof(PlHasTransUnit));
                OnPropertyChanged(nameof(PlTransUnitLabel));
                OnPropertyChanged(nameof(PlUnitChoices));
                OnPropertyChanged(nameof(PlLastPrice));
                // The last purchase price is filled in only when the price box is empty, so a
                // price the user has already typed is kept.
                if (value?.LastUnitPrice is decimal last && string.IsNullOrWhiteSpace(PlUnitPrice))
                    PlUnitPrice = last.ToString("0.00##", TR);
            }
        }
    }
    public string PlQty { get => _plQty; set => SetProperty(ref _plQty, value); }
    public bool PlUseTransUnit
    {
        get => _plUseTransUnit;
        set
        {
            if (!SetProperty(ref _plUseTransUnit, value)) return;
            // Birim değişince fiyat otomatik dönüşsün (koli fiyatı ↔ birim fiyatı).
            var it = PlItem;
            // Conversion needs a multiplier above 1 and a positive parsed price. Example with
            // multiplier 24: 2.50 becomes 60.00 when switched on, and 60 becomes 2.50 (rounded to
            // four decimals) when switched off.
            if (it is not null && it.Multiplier > 1 && TryParsePrice(PlUnitPrice, out var p) && p > 0)
                PlUnitPrice = (value ? p * it.Multiplier : Math.Round(p / it.Multiplier, 4)).ToString("0.00##", TR);
        }
    }
    public string PlUnitPrice { get => _plUnitPrice; set => SetProperty(ref _plUnitPrice, value); }

    /// <summary>
    /// A transaction unit counts only when the multiplier exceeds 1 and the unit is non-blank and
    /// differs from the base unit.
    /// </summary>
    public bool PlHasTransUnit => PlItem is { Multiplier: > 1 } it && !string.IsNullOrWhiteSpace(it.TransactionUnit) && it.TransactionUnit != it.BaseUnit;
    public string PlTransUnitLabel => PlHasTransUnit ? $"{PlItem!.TransactionUnit} olarak" : "Koli olarak";
    public string PlUnitChoices => PlItem is { } it
        ? (PlHasTransUnit ? $"{it.BaseUnit} ya da {it.TransactionUnit} (= {it.Multiplier} {it.BaseUnit})" : it.BaseUnit)
        : "";
    /// <summary>
    /// The last price is per base unit; with a transaction unit, the per-pack price is that value
    /// times the multiplier.
    /// </summary>
    public string PlLastPrice => PlItem is { LastUnitPrice: decimal last }
        ? $"Son alış: {last.ToString("#,##0.00##", TR)} ₺ / {PlItem.BaseUnit}" + (PlHasTransUnit ? $" ({(last * PlItem.Multiplier).ToString("#,##0.00", TR)} ₺ / {PlItem.TransactionUnit})" : "")
        : "";

    /// <summary>
    /// This total is not raised automatically when `PurchaseRows` changes; the commands that alter
    /// rows notify it themselves.
    /// </summary>
    public string PurchaseTotalText => $"{PurchaseRows.Count} satır · toplam {Money(PurchaseRows.Sum(r => r.Total))}";

    public IAsyncRelayCommand AddPurchaseLineCommand => _puAdd ??= new AsyncRelayCommand(AddPurchaseLineAsync);
    public IRelayCommand<PurchaseRow> RemovePurchaseLineCommand => _puDel ??= new RelayCommand<PurchaseRow>(r =>
    {
        // A null row is ignored.
        if (r is not null) { PurchaseRows.Remove(r); OnPropertyChanged(nameof(PurchaseTotalText)); }
    });
    public IAsyncRelayCommand SavePurchaseCommand => _puSave ??= new AsyncRelayCommand(SavePurchaseAsync);
    /// <summary>
    /// Only the rows, name and description are reset; the purchase type, warehouse and line-entry
    /// fields keep their values.
    /// </summary>
    public IRelayCommand ClearPurchaseCommand => _puClear ??= new RelayCommand(() => { PurchaseRows.Clear(); PurchaseName = ""; PurchaseDesc = ""; OnPropertyChanged(nameof(PurchaseTotalText)); });
}
