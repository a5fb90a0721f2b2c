/*
 * Main-window view model for a SambaPOS-style back-office tool. It keeps the observable
 * collections and text fields the screens bind to, and opens the POS database from the loaded
 * config. It wires every command to a can-execute predicate, builds the grouped, searchable left
 * menu, and runs the audit history with undo. After writes it sends a delayed, merged cache
 * refresh to the terminals through the message server. `_refreshCts` and `_refreshPending` are
 * shared by `CacheNoteAsync`, `RefreshLaterAsync`, `RefreshCacheManualAsync` and
 * `FlushPendingRefreshOnExit`, so at most one delayed refresh is waiting at a time. Selection and
 * input setters call `NotifyCanExecuteChanged` on the commands whose predicates read them, which
 * is how buttons enable and disable.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;
using EvvoBex.Yonetim.Views;

namespace EvvoBex.Yonetim;

/// <summary>Ana ekranın ViewModel'i.</summary>
public sealed partial class MainViewModel : ObservableObject, Views.IHost
{
    /// <summary>
    /// Source of `ProductsView`; the constructor sets `FilterProduct` as its filter, and the
    /// `Search` setter refreshes that view.
    /// </summary>
    public ObservableCollection<Product> Products { get; } = [];
    public ObservableCollection<Category> Categories { get; } = [];
    public ObservableCollection<Category> BulkTargets { get; } = [];
    public ObservableCollection<ScreenMenu> ScreenMenus { get; } = [];
    public ObservableCollection<MasaRow> Masalar { get; } = [];
    public ObservableCollection<PrinterRow> Printers { get; } = [];
    public ObservableCollection<string> WindowsPrinters { get; } = [];
    public ObservableCollection<BulkPriceRow> BulkPreview { get; } = [];
    public ObservableCollection<PortionEdit> Portions { get; } = [];
    private readonly List<int> _deletedPortionIds = [];
    public ObservableCollection<PrinterMapRow> PrinterMaps { get; } = [];
    public ObservableCollection<NamedRef> PrinterRefs { get; } = [];
    public ObservableCollection<NamedRef> TemplateRefs { get; } = [];
    public ObservableCollection<OffMenuProduct> OffMenu { get; } = [];
    public ObservableCollection<ImportRow> ImportPreview { get; } = [];
    public ObservableCollection<BackupRow> Backups { get; } = [];
    public ObservableCollection<AuditEntry> History { get; } = [];
    public ObservableCollection<HealthAdvice> HealthAdvices { get; } = [];
    /// <summary>
    /// Starts at `DateTime.MinValue`, which is earlier than any real timestamp.
    /// </summary>
    private DateTime _lastAutoBackup = DateTime.MinValue;
    /// <summary>
    /// Labels for the three bulk price modes: percentage, add or subtract an amount, or set a fixed
    /// price.
    /// </summary>
    public string[] BulkModes { get; } = ["Yüzde ile (%)", "Tutar ekle/çıkar (₺)", "Sabit fiyat yap (₺)"];
    /// <summary>
    /// Rounding choices are written with the Turkish decimal comma: none, 0.25, 0.50 and 1.00.
    /// </summary>
    public string[] RoundOptions { get; } = ["Yuvarlama yok", "0,25", "0,50", "1,00"];

    private string _status = "";
    private string _search = "";
    private string _lastBackupText = "—";
    private string _lastActionText = "—";
    private string _priceEdit = "";
    private string _productNameEdit = "";
    private string _productBarcodeEdit = "";
    private string _newProductName = "";
    private string _newProductPrice = "";
    private string _bulkProductText = "";
    private string _categoryNameEdit = "";
    private string _newCategoryName = "";
    private string _newMasaName = "";
    /// <summary>
    /// Defaults to "Masa " with a trailing space. `AddMasasBulkCommand` stays disabled while this
    /// is blank or whitespace.
    /// </summary>
    private string _bulkMasaPrefix = "Masa ";
    /// <summary>
    /// Kept as raw text. `AddMasasBulkCommand` is enabled only when it parses as an int above zero:
    /// "12" enables it, while "0", "-3" or "abc" do not.
    /// </summary>
    private string _bulkMasaCount = "";
    private string _bulkValue = "";
    private string _importFile = "";
    private string _importSummary = "";
    private string _historySearch = "";
    private readonly List<BulkPriceRow> _bulkBase = [];

    public ObservableCollection<NavItem> NavItems { get; } = [];
    private string _navSearch = "";
    public Views.GuideViewModel Guide { get; } = new();
    private readonly Dictionary<string, Views.DefEditorViewModel> _defVms = new();
    private string _todayTotalText = "—";
    private string _todayTicketsText = "";
    private string _openText = "—";
    private string _openAmountText = "";
    private string _compareText = "";
    private string _workPeriodText = "";
    public ObservableCollection<BarItem> TodayPayments { get; } = [];
    public ObservableCollection<BarItem> TodayTop { get; } = [];
    public ObservableCollection<BarItem> Last7 { get; } = [];
    private string _dbBadge = "";
    /// <summary>
    /// Gray until something assigns another brush.
    /// </summary>
    private Brush _dbBadgeBrush = Brushes.Gray;

    // Stok & Maliyet
    public ObservableCollection<StockItem> StockItems { get; } = [];
    public ObservableCollection<NoRecipeItem> NoRecipeItems { get; } = [];
    public ObservableCollection<string> StockWarnings { get; } = [];
    /// <summary>
    /// The twelve unit names offered for stock items; the default base and link unit in the fields
    /// below is "Adet".
    /// </summary>
    public string[] UnitOptions { get; } = ["Adet", "Gram", "Kg", "Litre", "Ml", "Porsiyon", "Paket", "Kutu", "Şişe", "Kasa", "Koli", "Demet"];
    private string _stockSearch = "";
    /// <summary>
    /// `_skMultiplier` starts at "1" and `_skBaseUnit` at "Adet", so a new stock card form opens
    /// with those values filled in.
    /// </summary>
    private string _skName = "", _skGroup = "", _skBaseUnit = "Adet", _skTransUnit = "", _skMultiplier = "1", _skBarcode = "", _skCost = "", _linkUnit = "Adet";

    // Mal Kabul (alış belgesi)
    public ObservableCollection<PurchaseType> PurchaseTypes { get; } = [];
    public ObservableCollection<NamedRef> Warehouses { get; } = [];
    public ObservableCollection<PurchaseRow> PurchaseRows { get; } = [];
    private string _purchaseName = "", _purchaseDesc = "";
    /// <summary>
    /// Starts true until something sets it otherwise.
    /// </summary>
    private bool _workPeriodOpen = true;

    // Alış satırı girişi
    private string _plSearch = "", _plQty = "1", _plUnitPrice = "";

    // Hızlı Ürün Ekle
    public ObservableCollection<ScreenMenu> QaMenus { get; } = [];
    public ObservableCollection<string> QaCategories { get; } = [];
    public ObservableCollection<PortionEdit> QaExtraPortions { get; } = [];
    public ObservableCollection<QuickRow> QaSession { get; } = [];
    /// <summary>
    /// Built once, when the object is constructed, from `ImageStore.Palette` tuples; Item1 and
    /// Item2 go into each `PaletteColor` in that order.
    /// </summary>
    public IReadOnlyList<PaletteColor> PaletteColors { get; } =
        ImageStore.Palette.Select(p => new PaletteColor(p.Item1, p.Item2)).ToList();
    /// <summary>
    /// The quick-add portion name starts as "Normal".
    /// </summary>
    private string _qaCategory = "", _qaBarcode = "", _qaName = "", _qaPrice = "", _qaPortionName = "Normal";
    private bool _qaAddToMenu = true;
    private string _qaStockUnit = "Adet";
    private string _qaHitBarcode = "";
    private string _lookColor = "", _lookImage = "", _lookCatColor = "";

    /// <summary>
    /// Step order matters. Config comes first because the database and message PIN both come from
    /// it. Collection views and their filters are set up next, then the menu. Commands are created
    /// last. Their predicates are lambdas that read properties only when WPF asks `CanExecute`.
    /// </summary>
    public MainViewModel()
    {
        // A null result from `ConfigStore.Load` falls back to a default `AppConfig`, so `_cfg` is
        // never null after this line.
        _cfg = ConfigStore.Load() ?? new AppConfig();
        // The database object gets the config plus the password that `ConfigStore` returns for it.
        _db = new SambaDb(_cfg, ConfigStore.GetPassword(_cfg));
        // The message-server PIN. When it is blank, `CacheNoteAsync` and the manual refresh return
        // the cache warning instead of sending anything.
        _msgPass = ConfigStore.GetMessagePass(_cfg);

        // `GetDefaultView` returns the view shared by every control bound to `Products`, so this
        // filter applies to all of them.
        ProductsView = CollectionViewSource.GetDefaultView(Products);
        ProductsView.Filter = FilterProduct;
        HistoryView = CollectionViewSource.GetDefaultView(History);
        HistoryView.Filter = FilterHistory;
        // `BuildNav` creates `_navView`. The `NavSearch` setter uses `?.`, so a set before this
        // point just skips the refresh.
        BuildNav();

        // Commands with no predicate, like this one, are always enabled. The others re-check their
        // lambdas only when `CanExecute` is queried or `NotifyCanExecuteChanged` is raised.
        RefreshCacheCommand = new AsyncRelayCommand(RefreshCacheManualAsync);
        SavePriceCommand = new AsyncRelayCommand(SavePriceAsync, () => SelectedProduct is not null);
        SaveProductCommand = new AsyncRelayCommand(SaveProductAsync, () => SelectedProduct is not null);
        AddProductCommand = new AsyncRelayCommand(AddProductAsync, () =>
            SelectedAddCategory is not null && !string.IsNullOrWhiteSpace(NewProductName));
        AddProductsBulkCommand = new AsyncRelayCommand(AddProductsBulkAsync, () =>
            BulkProductCategory is not null && !string.IsNullOrWhiteSpace(BulkProductText));
        DeleteProductCommand = new AsyncRelayCommand(DeleteProductAsync, () => SelectedProduct is not null);
        HideProductCommand = new AsyncRelayCommand(HideSelectedProductAsync, () => SelectedProduct is not null);
        MoveProductCommand = new AsyncRelayCommand(MoveProductAsync, () => SelectedProduct is not null && MoveTargetCategory is not null);
        FixDuplicatesCommand = new AsyncRelayCommand(FixDuplicatesAsync);
        AddPortionCommand = new RelayCommand(AddPortion, () => SelectedProduct is not null);
        DeletePortionCommand = new RelayCommand(DeletePortion, () => SelectedPortion is not null);
        RenameCategoryCommand = new AsyncRelayCommand(RenameCategoryAsync, () => SelectedCategory is not null);
        MoveCategoryUpCommand = new AsyncRelayCommand(() => MoveCategoryAsync(-1), () => SelectedCategory is not null);
        MoveCategoryDownCommand = new AsyncRelayCommand(() => MoveCategoryAsync(1), () => SelectedCategory is not null);
        AddCategoryCommand = new AsyncRelayCommand(AddCategoryAsync, () => !string.IsNullOrWhiteSpace(NewCategoryName));
        DeleteCategoryCommand = new AsyncRelayCommand(DeleteCategoryAsync, () => SelectedCategory is not null);
        AddMasaCommand = new AsyncRelayCommand(AddMasaAsync, () => !string.IsNullOrWhiteSpace(NewMasaName));
        // Needs a non-blank prefix and a count text that parses to an int greater than zero.
        AddMasasBulkCommand = new AsyncRelayCommand(AddMasasBulkAsync, () =>
            !string.IsNullOrWhiteSpace(BulkMasaPrefix) &&
            int.TryParse(BulkMasaCount, out var c) && c > 0);
        RemoveMasaCommand = new AsyncRelayCommand(RemoveMasaAsync, () => SelectedMasa is not null);
        RefreshMasalarCommand = new AsyncRelayCommand(LoadMasalarAsync);
        RefreshPrintersCommand = new AsyncRelayCommand(LoadPrintersAsync);
        PreviewBulkCommand = new AsyncRelayCommand(PreviewBulkAsync);
        ApplyBulkCommand = new AsyncRelayCommand(ApplyBulkAsync);
        RefreshRoutingCommand = new AsyncRelayCommand(LoadRoutingAsync);
        SaveMapCommand = new AsyncRelayCommand(SaveMapAsync, () => SelectedPrinterMap is not null && MapPrinter is not null && MapTemplate is not null);
        TestPrintCommand = new RelayCommand(TestPrintSelected, () => !string.IsNullOrWhiteSpace(SelectedWindowsPrinter));
        RefreshOffMenuCommand = new AsyncRelayCommand(LoadOffMenuAsync);
        ReAddToMenuCommand = new AsyncRelayCommand(ReAddToMenuAsync, () => SelectedOffMenu is not null && ReAddCategory is not null);
        ExportCsvCommand = new RelayCommand(ExportCsv);
        ImportCsvCommand = new RelayCommand(ImportCsv);
        // Enabled while at least one preview row has `WillApply`; an empty preview disables it.
        ApplyImportCommand = new AsyncRelayCommand(ApplyImportAsync, () => ImportPreview.Any(r => r.WillApply));
        BackupNowCommand = new AsyncRelayCommand(BackupNowAsync);
        RefreshBackupsCommand = new AsyncRelayCommand(LoadBackupsAsync);
        RefreshHistoryCommand = new RelayCommand(LoadHistory);
        // `== true` turns a null `SelectedHistory` into false, so the command is enabled only for
        // an entry whose `CanUndo` is true.
        UndoSelectedCommand = new AsyncRelayCommand(() => UndoAsync(SelectedHistory), () => SelectedHistory?.CanUndo == true);
        // No predicate here. When `LastUndoable` returns null, `UndoAsync` just writes "Geri
        // alınacak işlem yok." to the status line.
        UndoLastCommand = new AsyncRelayCommand(() => UndoAsync(AuditLog.LastUndoable()));
        OpenHistoryFileCommand = new RelayCommand(OpenHistoryFolder);
    }

    public ICollectionView ProductsView { get; }
    public ICollectionView HistoryView { get; }

    public IAsyncRelayCommand SavePriceCommand { get; }
    public IAsyncRelayCommand SaveProductCommand { get; }
    public IAsyncRelayCommand AddProductCommand { get; }
    public IAsyncRelayCommand AddProductsBulkCommand { get; }
    public IAsyncRelayCommand DeleteProductCommand { get; }
    public IAsyncRelayCommand HideProductCommand { get; }
    public IAsyncRelayCommand MoveProductCommand { get; }
    public IAsyncRelayCommand FixDuplicatesCommand { get; }
    public IRelayCommand AddPortionCommand { get; }
    public IRelayCommand DeletePortionCommand { get; }
    public IAsyncRelayCommand RefreshCacheCommand { get; }
    public IAsyncRelayCommand RenameCategoryCommand { get; }
    public IAsyncRelayCommand MoveCategoryUpCommand { get; }
    public IAsyncRelayCommand MoveCategoryDownCommand { get; }
    public IAsyncRelayCommand AddCategoryCommand { get; }
    public IAsyncRelayCommand DeleteCategoryCommand { get; }
    public IAsyncRelayCommand AddMasaCommand { get; }
    public IAsyncRelayCommand AddMasasBulkCommand { get; }
    public IAsyncRelayCommand RemoveMasaCommand { get; }
    public IAsyncRelayCommand RefreshMasalarCommand { get; }
    public IAsyncRelayCommand RefreshPrintersCommand { get; }
    public IAsyncRelayCommand PreviewBulkCommand { get; }
    public IAsyncRelayCommand ApplyBulkCommand { get; }
    public IAsyncRelayCommand RefreshRoutingCommand { get; }
    public IAsyncRelayCommand SaveMapCommand { get; }
    public IRelayCommand TestPrintCommand { get; }
    public IAsyncRelayCommand RefreshOffMenuCommand { get; }
    public IAsyncRelayCommand ReAddToMenuCommand { get; }
    public IRelayCommand ExportCsvCommand { get; }
    public IRelayCommand ImportCsvCommand { get; }
    public IAsyncRelayCommand ApplyImportCommand { get; }
    public IAsyncRelayCommand BackupNowCommand { get; }
    public IAsyncRelayCommand RefreshBackupsCommand { get; }
    public IRelayCommand RefreshHistoryCommand { get; }
    public IAsyncRelayCommand UndoSelectedCommand { get; }
    public IAsyncRelayCommand UndoLastCommand { get; }
    public IRelayCommand OpenHistoryFileCommand { get; }
    public Overview? Overview { get => _overview; set => SetProperty(ref _overview, value); }
    /// <summary>
    /// Set to true and false by `Run` around each job.
    /// </summary>
    public bool Busy { get => _busy; set => SetProperty(ref _busy, value); }
    public string Status { get => _status; set => SetProperty(ref _status, value); }

    // ---------- Ana pencere kabuğu: IHost, menü, yardımcılar ----------

    /// <summary>Açık POS veritabanı.</summary>
    public SambaDb Db => _db;

    /// <summary>Durum satırına yazar.</summary>
    public void SetStatus(string text) => Status = text;

    /// <summary>Türkçe kültür (tr-TR): para ve sayı gösterimi.</summary>
    public static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Türkçe yazılmış fiyatı okur ("25,50", "1.234,50", "25.5").</summary>
    public static bool TryParsePrice(string? text, out decimal value)
        => FieldVM.TryDec((text ?? "").Trim().Replace("₺", ""), out value);

    /// <summary>İşi meşgul göstergesiyle çalıştırır; hata olursa durum satırına "önek: hata" yazar.</summary>
    public async Task Run(Func<Task> body, string errorPrefix)
    {
        // Busy goes on before the body starts and is cleared in `finally`, so it drops even when
        // the body throws.
        Busy = true;
        // Only `ex.Message` is kept. With prefix "Geri alınamadı" a failure shows as "Geri
        // alınamadı: <message>", and the exception does not reach the caller.
        try { await body(); }
        catch (Exception ex) { Status = errorPrefix + ": " + ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>Sol menüde o an açık sayfa.</summary>
    public NavItem? CurrentNav { get => _currentNav; set => SetProperty(ref _currentNav, value); }

    /// <summary>Sol menü araması: başlıkta ya da grup adında geçenler kalır.</summary>
    public string NavSearch
    {
        get => _navSearch;
        // The menu view is refreshed only when the value really changes.
        set { if (SetProperty(ref _navSearch, value)) _navView?.Refresh(); }
    }

    /// <summary>Raporlar ekranının view model'i.</summary>
    public ReportsViewModel Reports => _reports ??= new ReportsViewModel(this);

    /// <summary>
    /// Sol menü: MainWindow.Navigate'in açtığı her sayfa ve ModuleCatalog'daki her tanım ekranı,
    /// kılavuzdaki gruplar ve başlıklarla.
    /// </summary>
    private void BuildNav()
    {
        // Adds a fixed page with the given key and title. Call order sets the order of items
        // inside each group.
        void Page(string group, string key, string title) => NavItems.Add(new NavItem(key, title, group));
        // Definition screens take their key and title from `ModuleCatalog`. A key that `Find` does
        // not resolve adds nothing, with no error.
        void Def(string group, string key)
        {
            if (ModuleCatalog.Find(key) is { } d) NavItems.Add(new NavItem(d.Key, d.Title, group));
        }

        // Groups appear in the order their first item is added: GGenel, GMenu, GStok, GSatis,
        // GSalon, GPersonel, GYazici, GSistem, GGuvenlik.
        Page(GGenel, "overview", "Genel Bakış");
        Page(GGenel, "raporlar", "Raporlar");
        Page(GGenel, "adisyonlar", "Adisyonlar");
        Page(GGenel, "egitim", "Eğitim Rehberi");

        Page(GMenu, "quickadd", "Ürün Ekle");
        Page(GMenu, "products", "Ürünler ve Fiyatlar");
        Page(GMenu, "categories", "Kategoriler");
        Page(GMenu, "bulk", "Toplu Fiyat");
        Page(GMenu, "csv", "CSV Aktarımı");
        Page(GMenu, "offmenu", "Menü Dışı Ürünler");
        Def(GMenu, "fiyatlistesi");
        Page(GMenu, "fiyatgrid", "Fiyat Listesi Fiyatları");
        Def(GMenu, "siparisetiket");
        Def(GMenu, "menuler");
        Def(GMenu, "kategorigorunum");

        Page(GStok, "stock", "Stok");
        Page(GStok, "purchase", "Alış");
        Def(GStok, "depo");

        Def(GSatis, "odeme");
        Def(GSatis, "indirim");
        Def(GSatis, "vergi");
        Def(GSatis, "adisyontipi");
        Def(GSatis, "adisyonetiket");
        Def(GSatis, "departman");

        Page(GSalon, "masalar", "Masalar");
        Page(GSalon, "musteriler", "Müşteriler ve Varlıklar");
        Def(GSalon, "varlikekrani");
        Def(GSalon, "varliktipi");

        Def(GPersonel, "kullanici");
        Def(GPersonel, "rol");

        Page(GYazici, "printers", "Yazıcılar");
        Def(GYazici, "yazici");
        Def(GYazici, "yazdirmagorev");
        Def(GYazici, "yazicisablon");

        Def(GSistem, "terminal");
        Def(GSistem, "otomasyon");
        Page(GSistem, "kurallar", "Kurallar");
        Def(GSistem, "numarator");
        Def(GSistem, "ayarlar");

        Page(GGuvenlik, "backup", "Yedekleme");
        Page(GGuvenlik, "history", "İşlem Geçmişi ve Geri Al");
        Page(GGuvenlik, "bakim", "Bakım");
        Page(GGuvenlik, "pc", "Bilgisayar Durumu");

        // The view is created after all items are added. Grouping on `NavItem.Group` gives the
        // headed sections of the left menu.
        _navView = CollectionViewSource.GetDefaultView(NavItems);
        _navView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(NavItem.Group)));
        // A blank search keeps every item. Otherwise an item stays when its title or group
        // contains the trimmed search as a case-insensitive substring under tr-TR; for example
        // "fiyat" keeps "Toplu Fiyat" and "Fiyat Listesi Fiyatları".
        _navView.Filter = o => o is NavItem n && (string.IsNullOrWhiteSpace(_navSearch)
            || TR.CompareInfo.IndexOf(n.Title, _navSearch.Trim(), CompareOptions.IgnoreCase) >= 0
            || TR.CompareInfo.IndexOf(n.Group, _navSearch.Trim(), CompareOptions.IgnoreCase) >= 0);
    }

    // ---------- Kasaları yenile (Mesaj Sunucusu) ----------

    /// <summary>
    /// Bir yazımdan sonra: Mesaj Sunucusu PIN'i varsa kasalara yenileme RefreshDelayMs sonra gider
    /// (art arda yazımlar tek yenilemede birleşir); yoksa elle yenileme uyarısı döner.
    /// </summary>
    public Task<string> CacheNoteAsync()
    {
        // Without a PIN nothing is scheduled, and the caller gets `SambaDb.CacheWarning` to show.
        if (string.IsNullOrWhiteSpace(_msgPass)) return Task.FromResult(SambaDb.CacheWarning);
        // Cancels the delay from an earlier write, so writes close together share one refresh.
        // Three saves inside `RefreshDelayMs` cancel the first two delays, and only the third
        // sends.
        _refreshCts?.Cancel();
        var cts = _refreshCts = new CancellationTokenSource();
        // Marks a refresh as waiting so `FlushPendingRefreshOnExit` knows it must send it on
        // close.
        _refreshPending = true;
        // Fire-and-forget: the returned note does not wait for the refresh to happen.
        _ = RefreshLaterAsync(cts.Token);
        return Task.FromResult("Kasalar birkaç saniye içinde yenilenecek.");
    }

    /// <summary>
    /// On cancellation it returns at once and leaves `_refreshPending` alone, because whoever
    /// cancelled has already set it. On a normal timeout it clears the flag, then sends. The
    /// `_msgPass!` is reached only after `CacheNoteAsync` has checked the PIN is non-blank.
    /// </summary>
    private async Task RefreshLaterAsync(CancellationToken ct)
    {
        try { await Task.Delay(RefreshDelayMs, ct); }
        catch (OperationCanceledException) { return; }
        _refreshPending = false;
        // A failed send shows the cache warning on the status line; success changes nothing on
        // screen.
        if (!await SambaMessageServer.RefreshAsync(_cfg, _msgPass!)) Status = SambaDb.CacheWarning;
    }

    /// <summary>IHost: yazımdan sonra çağrılır; refreshCache ise kasa yenileme notunu döner.</summary>
    public async Task<string> AfterWriteAsync(bool refreshCache)
        => refreshCache ? await CacheNoteAsync() : "";

    /// <summary>"⟳ Kasaları yenile": bekleyen yenilemeyi beklemeden hemen gönderir.</summary>
    private async Task RefreshCacheManualAsync()
    {
        // Cancels any waiting delayed refresh first, so the manual send is not followed by a
        // second one. The pending flag is cleared even when the PIN is missing.
        _refreshCts?.Cancel();
        _refreshPending = false;
        if (string.IsNullOrWhiteSpace(_msgPass)) { Status = SambaDb.CacheWarning; return; }
        Status = "Kasalara yenileme gönderiliyor…";
        // The first `Status` stays visible while the send is awaited; this line then replaces it
        // with the result.
        Status = await SambaMessageServer.RefreshAsync(_cfg, _msgPass)
            ? "✓ Kasalara yenileme gönderildi."
            : SambaDb.CacheWarning;
    }

    /// <summary>Pencere kapanırken bekleyen kasa yenilemesini hemen gönderir.</summary>
    public void FlushPendingRefreshOnExit()
    {
        // Returns without blocking when no delayed refresh is waiting or no PIN is set.
        if (!_refreshPending || string.IsNullOrWhiteSpace(_msgPass)) return;
        _refreshCts?.Cancel();
        _refreshPending = false;
        // The PIN is copied into a local before it is used on the worker thread.
        var pass = _msgPass;
        // Arka planda çalışır: arayüz iş parçacığına geri dönmeye çalışıp kilitlenmesin.
        Task.Run(() => SambaMessageServer.RefreshAsync(_cfg, pass)).Wait(TimeSpan.FromSeconds(10));
    }

    // ---------- İşlem geçmişi ve geri al ----------

    /// <summary>İşlem geçmişini günlükten yeniden okur (en yeni üstte).</summary>
    public void LoadHistory()
    {
        // Cleared first, then refilled with up to 1000 entries from `AuditLog.ReadLatest`.
        History.Clear();
        foreach (var e in AuditLog.ReadLatest(1000)) History.Add(e);
    }

    /// <summary>Günlük dosyasının klasörünü Gezgin'de açar.</summary>
    private void OpenHistoryFolder()
    {
        // Works from the folder of the audit log file. A path with no folder part makes this a
        // no-op.
        var dir = System.IO.Path.GetDirectoryName(AuditLog.FilePath);
        if (string.IsNullOrEmpty(dir)) return;
        // Creates the folder if needed, so Explorer can open it even before any log has been
        // written.
        System.IO.Directory.CreateDirectory(dir);
        // `UseShellExecute` makes the shell open the folder path in Explorer.
        Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
    }

    /// <summary>
    /// Bir işlemi geri alır: önce ne geri alınacağını ve sonradan değişenleri gösterip onay ister,
    /// sonra kaydı tek işlemde geri alır, günlükte "geri alındı" diye işaretler ve geçmişi yeniler.
    /// </summary>
    public async Task UndoAsync(AuditEntry? entry)
    {
        // A null or non-undoable entry only sets a status message and never enters `Run`.
        if (entry is null || !entry.CanUndo) { Status = "Geri alınacak işlem yok."; return; }
        // Inside `Run`, so Busy is shown and any exception becomes "Geri alınamadı: …" on the
        // status line.
        await Run(async () =>
        {
            // Null means nothing changed after the entry. Otherwise the text is added to the
            // prompt, and the icon switches from question to warning.
            var conflict = await _db.ConflictNoteAsync(entry);
            var text = $"Bu işlem geri alınsın mı?\n\n{entry.TimeText} · {entry.Action}\n{entry.Detail}"
                + (conflict is null ? "" : "\n\n⚠ İşlemden sonra değişenler:\n" + conflict + "\nGeri alınırsa bunlar da işlemden önceki haline döner.");
            // Any answer other than OK returns with nothing changed.
            if (MessageBox.Show(text, "Geri al", MessageBoxButton.OKCancel,
                    conflict is null ? MessageBoxImage.Question : MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            // The database undo runs first. If it throws, the entry is not marked undone, and
            // neither history nor menu is reloaded.
            var msg = await _db.UndoAsync(entry, CancellationToken.None);
            // Marked only after the database undo returned. History is then reread so the entry
            // shows its new state.
            AuditLog.MarkUndone(entry);
            LoadHistory();
            await ReloadMenuAsync();
            // The status combines the undo result with the cache note, which also schedules the
            // terminal refresh.
            Status = "↶ Geri alındı: " + msg + " " + await CacheNoteAsync();
        }, "Geri alınamadı");
    }

    public string Search
    {
        get => _search;
        // Reapplies `FilterProduct` only when the text actually changed.
        set { if (SetProperty(ref _search, value)) ProductsView.Refresh(); }
    }

    public ScreenMenu? SelectedMenu
    {
        get => _selectedMenu;
        // A new menu starts a fire-and-forget reload; its errors are not awaited here.
        set { if (SetProperty(ref _selectedMenu, value)) _ = ReloadMenuAsync(); }
    }

    public string LastBackupText { get => _lastBackupText; set => SetProperty(ref _lastBackupText, value); }
    public string LastActionText { get => _lastActionText; set => SetProperty(ref _lastActionText, value); }
    public int OffMenuCount { get => _offMenuCount; set => SetProperty(ref _offMenuCount, value); }

    public Product? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // Everything below runs only on a real change, so picking the same product again
            // reloads nothing.
            if (SetProperty(ref _selectedProduct, value))
            {
                // Formatted with two decimals in tr-TR; a price of 25.5 shows as "25,50", and no
                // selection clears the field.
                PriceEdit = value is null ? "" : value.Price.ToString("0.00", TR);
                ProductNameEdit = value?.Name ?? "";
                ProductBarcodeEdit = value?.Barcode ?? "";
                // Clears the previous product's move target. Its setter also re-checks
                // `MoveProductCommand`.
                MoveTargetCategory = null;
                // `PriceEditHeader` is computed from `SelectedProduct`, so it needs this manual
                // change notice.
                OnPropertyChanged(nameof(PriceEditHeader));
                // Each product command reads `SelectedProduct` in its predicate, so each one must
                // re-check here.
                SavePriceCommand.NotifyCanExecuteChanged();
                SaveProductCommand.NotifyCanExecuteChanged();
                DeleteProductCommand.NotifyCanExecuteChanged();
                HideProductCommand.NotifyCanExecuteChanged();
                MoveProductCommand.NotifyCanExecuteChanged();
                AddPortionCommand.NotifyCanExecuteChanged();
                // Portions and look data load fire-and-forget for the new product; a null product
                // is passed through as is.
                _ = LoadPortionsAsync(value);
                _ = LoadLookAsync(value);
            }
        }
    }

    public PortionEdit? SelectedPortion
    {
        get => _selectedPortion;
        // `DeletePortionCommand` is the only command whose predicate reads `SelectedPortion`.
        set { if (SetProperty(ref _selectedPortion, value)) DeletePortionCommand.NotifyCanExecuteChanged(); }
    }

    public string PriceEdit { get => _priceEdit; set => SetProperty(ref _priceEdit, value); }
    /// <summary>
    /// Shows a prompt when nothing is selected; otherwise it shows "name · portion" for the
    /// selected product.
    /// </summary>
    public string PriceEditHeader => SelectedProduct is null ? "Düzenlemek için bir ürün seçin" : $"{SelectedProduct.Name} · {SelectedProduct.PortionText}";
    public string ProductNameEdit { get => _productNameEdit; set => SetProperty(ref _productNameEdit, value); }
    public string ProductBarcodeEdit { get => _productBarcodeEdit; set => SetProperty(ref _productBarcodeEdit, value); }

    public Category? MoveTargetCategory
    {
        get => _moveTargetCategory;
        // `MoveProductCommand` needs both a product and a target category.
        set { if (SetProperty(ref _moveTargetCategory, value)) MoveProductCommand.NotifyCanExecuteChanged(); }
    }

    public Category? SelectedAddCategory
    {
        get => _selectedAddCategory;
        // Together with `NewProductName`, this decides whether `AddProductCommand` is enabled.
        set { if (SetProperty(ref _selectedAddCategory, value)) AddProductCommand.NotifyCanExecuteChanged(); }
    }

    public string NewProductName
    {
        get => _newProductName;
        // A whitespace-only name keeps `AddProductCommand` disabled.
        set { if (SetProperty(ref _newProductName, value)) AddProductCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>
    /// No command re-check here, because no predicate reads the price.
    /// </summary>
    public string NewProductPrice { get => _newProductPrice; set => SetProperty(ref _newProductPrice, value); }

    public Category? BulkProductCategory
    {
        get => _bulkProductCategory;
        // Together with `BulkProductText`, this decides whether `AddProductsBulkCommand` is
        // enabled.
        set { if (SetProperty(ref _bulkProductCategory, value)) AddProductsBulkCommand.NotifyCanExecuteChanged(); }
    }

    public string BulkProductText
    {
        get => _bulkProductText;
        // Whitespace-only text keeps `AddProductsBulkCommand` disabled.
        set { if (SetProperty(ref _bulkProductText, value)) AddProductsBulkCommand.NotifyCanExecuteChanged(); }
    }
}
