/*
 * Shows the SQL Server database's health and runs maintenance on it from the management window.
 * LoadHealthAsync fetches a DbHealth report into Health, rebuilds HealthAdvices from
 * SambaDb.Advise and sets Status. The two text properties are re-announced whenever Health
 * changes. Each maintenance command follows the same order: it asks for confirmation, runs the
 * work inside Run with an error caption, writes an AuditLog entry, reloads health, and then sets
 * its own Status. The commands that read Health do nothing until a report has been loaded.
 */
using System.ComponentModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;
using EvvoBex.Yonetim.ViewModels;
using EvvoBex.Yonetim.Views;

namespace EvvoBex.Yonetim;

/// <summary>
/// Üst şerit + sol gezinti + içerik bölgesi. Bir sayfaya geçince kullanıcı popup
/// kapatmak zorunda kalmaz; yaptığı iş ve detayı yan panelde görür.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IHost
{
    readonly SambaDb _db;
    readonly AppConfig _cfg;
    string? _msgPass;
    Overview? _overview;
    bool _busy;
    ScreenMenu? _selectedMenu;
    int _offMenuCount;
    Product? _selectedProduct;
    PortionEdit? _selectedPortion;
    Category? _moveTargetCategory;
    Category? _selectedAddCategory;
    Category? _bulkProductCategory;
    Category? _selectedCategory;
    MasaRow? _selectedMasa;
    Category? _selectedBulkTarget;
    int _bulkModeIndex;
    int _roundIndex;
    PrinterMapRow? _selectedPrinterMap;
    NamedRef? _mapPrinter;
    NamedRef? _mapTemplate;
    string? _selectedWindowsPrinter;
    OffMenuProduct? _selectedOffMenu;
    Category? _reAddCategory;
    AuditEntry? _selectedHistory;
    const int RefreshDelayMs = 4000;
    CancellationTokenSource? _refreshCts;
    bool _refreshPending;
    ICollectionView? _navView;
    NavItem? _currentNav;
    const string GGenel = "GENEL";
    const string GMenu = "MENÜ VE ÜRÜNLER";
    const string GStok = "STOK";
    const string GSatis = "SATIŞ AYARLARI";
    const string GSalon = "SALON VE VARLIKLAR";
    const string GPersonel = "PERSONEL";
    const string GYazici = "YAZICILAR";
    const string GSistem = "SİSTEM";
    const string GGuvenlik = "GÜVENLİK VE BAKIM";
    ReportsViewModel? _reports;
    TicketsViewModel? _tickets;
    EntitiesViewModel? _entities;
    RulesViewModel? _rules;
    PriceGridViewModel? _priceGrid;
    PcStatusViewModel? _pc;
    bool _dashWpOpen;
    bool _hasTodayPayments;
    bool _hasTodayTop;
    IAsyncRelayCommand? _refreshDashboardCommand;
    ICollectionView? _stockView;
    StockItem? _selectedStock;
    IAsyncRelayCommand? _stRefresh;
    IRelayCommand? _stNew;
    IAsyncRelayCommand? _stSave;
    IAsyncRelayCommand? _stLink;
    IRelayCommand? _stSelAll;
    PurchaseType? _purchaseType;
    NamedRef? _purchaseWarehouse;
    StockItem? _plItem;
    bool _plUseTransUnit;
    IAsyncRelayCommand? _puAdd;
    IRelayCommand<PurchaseRow>? _puDel;
    IAsyncRelayCommand? _puSave;
    IRelayCommand? _puClear;
    ScreenMenu? _qaMenu;
    bool _qaCreateStock;
    string? _qaImageFile;
    BarcodeHit? _qaHit;
    IAsyncRelayCommand? _qaSave;
    IRelayCommand? _qaClear;
    IRelayCommand? _qaPick;
    IRelayCommand? _qaNoImg;
    IRelayCommand? _qaAddPor;
    IRelayCommand<PortionEdit>? _qaDelPor;
    IAsyncRelayCommand<QuickRow>? _qaUndo;
    IRelayCommand? _imgFolder;
    bool _lookHasButton;
    IRelayCommand<string>? _setColor;
    IRelayCommand? _lookPick;
    IRelayCommand? _lookNoImg;
    IAsyncRelayCommand? _saveLook;

    DbHealth? _health;
    /// <summary>
    /// Change notifications for HealthSummary and HealthTables fire only when SetProperty reports
    /// that the value actually changed. Both are computed from Health, so a binding would go stale
    /// without these notifications.
    /// </summary>
    public DbHealth? Health { get => _health; set { if (SetProperty(ref _health, value)) { OnPropertyChanged(nameof(HealthSummary)); OnPropertyChanged(nameof(HealthTables)); } } }

    /// <summary>
    /// Returns a loading placeholder while Health is null. Otherwise it returns four lines:
    /// version, data file, log file and database options. The Express percentage is appended only
    /// when IsExpress is true.
    /// </summary>
    public string HealthSummary
    {
        get
        {
            if (Health is null) return "Yükleniyor…";
            // The "0.#" format keeps at most one decimal and drops a zero fraction, so 1234.56
            // shows as 1234.6 and 12.0 shows as 12.
            return $"SQL Server {Health.Version} · {Health.Edition}\n" +
                   $"Veri: {Health.DataUsedMb:0.#} MB kullanılan / {Health.DataMb:0.#} MB dosya" +
                   (Health.IsExpress ? $"  (Express 10 GB sınırının %{Health.ExpressLimitPercent}'i)" : "") + "\n" +
                   $"Günlük: {Health.LogUsedMb:0.#} MB kullanılan / {Health.LogMb:0.#} MB dosya · kurtarma modeli {Health.RecoveryModel}\n" +
                   $"AUTO_CLOSE: {(Health.AutoClose ? "AÇIK" : "kapalı")} · AUTO_SHRINK: {(Health.AutoShrink ? "AÇIK" : "kapalı")} · sayfa doğrulama {Health.PageVerify}";
        }
    }
    /// <summary>
    /// "#,0" groups row counts with the current culture's thousands separator and no decimals. For
    /// example, 1500000 shows as 1,500,000 under an English culture.
    /// </summary>
    public string HealthTables => Health is null ? "" : "En büyük tablolar: " + string.Join(", ", Health.BigTables.Select(t => $"{t.Table} ({t.Rows:#,0})"));

    // ---------- SQL bakım komutları ----------
    public IAsyncRelayCommand RefreshHealthCommand => _hRefresh ??= new AsyncRelayCommand(LoadHealthAsync);
    public IAsyncRelayCommand UpdateStatsCommand => _hStats ??= new AsyncRelayCommand(UpdateStatsAsync);
    /// <summary>
    /// The light and full index commands share one method and differ only in the rebuild flag.
    /// </summary>
    public IAsyncRelayCommand OptimizeIndexesCommand => _hIdxLight ??= new AsyncRelayCommand(() => OptimizeIndexesAsync(rebuild: false));
    public IAsyncRelayCommand RebuildIndexesCommand => _hIdxFull ??= new AsyncRelayCommand(() => OptimizeIndexesAsync(rebuild: true));
    public IAsyncRelayCommand CheckIntegrityCommand => _hCheck ??= new AsyncRelayCommand(CheckIntegrityAsync);
    public IAsyncRelayCommand FixAutoOptionsCommand => _hAuto ??= new AsyncRelayCommand(FixAutoOptionsAsync);
    public IAsyncRelayCommand SetSimpleRecoveryCommand => _hSimple ??= new AsyncRelayCommand(SetSimpleRecoveryAsync);
    public IAsyncRelayCommand ShrinkLogCommand => _hShrink ??= new AsyncRelayCommand(ShrinkLogAsync);
    IAsyncRelayCommand? _hRefresh, _hStats, _hIdxLight, _hIdxFull, _hCheck, _hAuto, _hSimple, _hShrink;

    /// <summary>Sağlık raporu + yapılacaklar listesi.</summary>
    public async Task LoadHealthAsync()
        => await Run(async () =>
        {
            // Health must be assigned before Advise runs, because the advice list and the counts
            // below are derived from this report.
            Health = await _db.GetHealthAsync();
            HealthAdvices.Clear();
            foreach (var a in SambaDb.Advise(Health)) HealthAdvices.Add(a);

            // Only the exact levels "Kritik" and "Uyarı" are counted. Advices at any other level
            // still produce the healthy message. For example, one Kritik and two Uyarı give "1
            // kritik, 2 uyarı".
            var crit = HealthAdvices.Count(a => a.Level == "Kritik");
            var warn = HealthAdvices.Count(a => a.Level == "Uyarı");
            Status = crit + warn == 0 ? "✓ Veritabanı sağlıklı görünüyor."
                                      : $"{crit} kritik, {warn} uyarı. Önerilere bakın.";
        }, "Sağlık raporu okunamadı");

    /// <summary>Ağır işlem onayı — açık adisyon varken uyarır.</summary>
    bool ConfirmHeavy(string what, string detail)
    {
        // The open-ticket count comes from the last loaded report. With no report it is 0, so the
        // warning text is omitted and a Question icon is used instead of Warning.
        var open = Health?.OpenTickets ?? 0;
        var extra = open > 0 ? $"\n\n⚠ Şu an {open} açık adisyon var. Bu işlem çalışırken kasalar birkaç saniye yavaşlayabilir; mümkünse restoran kapalıyken yapın."
                             : "";
        // Returns true only when OK is pressed. Closing the box counts as Cancel.
        return System.Windows.MessageBox.Show($"{what}\n\n{detail}{extra}\n\nDevam edilsin mi?",
            "SQL bakımı", System.Windows.MessageBoxButton.OKCancel,
            open > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Question)
            == System.Windows.MessageBoxResult.OK;
    }

    async Task UpdateStatsAsync()
        => await Run(async () =>
        {
            // Unlike the other maintenance commands, the statistics update runs without a
            // confirmation dialog.
            var s = await _db.UpdateStatisticsAsync();
            AuditLog.Write("SQL bakımı: istatistikler", s, true);
            Status = "✓ " + s;
        }, "İstatistikler güncellenemedi");

    async Task OptimizeIndexesAsync(bool rebuild)
    {
        // The dialog is shown before Run starts, so choosing Cancel leaves the database and Status
        // untouched.
        if (!ConfirmHeavy(rebuild ? "Dizinler düzenlenecek ve çok dağınık olanlar YENİDEN OLUŞTURULACAK."
                                  : "Dağınık dizinler düzenlenecek (çevrimiçi, kasaları durdurmaz).",
                          rebuild ? "Yeniden oluşturma SQL Express'te ilgili tabloyu kısa süre kilitler."
                                  : "Bu işlem güvenlidir; büyük veritabanında birkaç dakika sürebilir.")) return;

        await Run(async () =>
        {
            var done = await _db.OptimizeIndexesAsync(rebuild);
            // Statistics are refreshed after the index work, and their result text is appended to
            // the final Status.
            var stats = await _db.UpdateStatisticsAsync();
            // An empty list of changed indexes is logged as "no fragmented index" rather than as
            // an empty string.
            AuditLog.Write("SQL bakımı: dizinler", done.Count == 0 ? "Dağınık dizin yoktu" : string.Join("; ", done), true);
            // LoadHealthAsync writes its own Status, so the summary below must be assigned after
            // it or it would be overwritten.
            await LoadHealthAsync();
            Status = done.Count == 0 ? "✓ Dizinler zaten düzenliydi. " + stats
                                     : $"✓ {done.Count} dizin düzenlendi. {stats}";
        }, "Dizinler düzenlenemedi");
    }

    async Task CheckIntegrityAsync()
    {
        if (!ConfirmHeavy("Veritabanı bütünlük kontrolü (DBCC CHECKDB) yapılacak.",
                          "Veri değiştirilmez, yalnızca okunur; ama diski yorar ve büyük veritabanında uzun sürebilir."))
            return;
        await Run(async () =>
        {
            // This progress text is set before the long-running call so it stays visible while the
            // check runs.
            Status = "Bütünlük kontrolü çalışıyor… (bitene kadar bekleyin)";
            var errors = await _db.CheckIntegrityAsync();
            // The audit entry keeps at most the first 20 errors, and its success flag is false
            // whenever any error exists.
            AuditLog.Write("SQL bakımı: bütünlük kontrolü",
                errors.Count == 0 ? "Hata bulunmadı" : string.Join(" | ", errors.Take(20)), errors.Count == 0);
            await LoadHealthAsync();
            if (errors.Count == 0) Status = "✓ Bütünlük kontrolü tamam: hata yok.";
            else
            {
                Status = $"⛔ Bütünlük kontrolü {errors.Count} hata buldu. Yedekleme ekranından hemen yedek alın ve destek isteyin.";
                // The dialog lists only the first 10 errors, separated by blank lines.
                System.Windows.MessageBox.Show(string.Join("\n\n", errors.Take(10)),
                    "Bütünlük kontrolü hataları", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }, "Bütünlük kontrolü yapılamadı");
    }

    async Task FixAutoOptionsAsync()
    {
        // Health is copied to a local first because LoadHealthAsync later replaces it. The audit
        // text therefore describes the values as they were before the change.
        var h = Health;
        // Nothing happens, and no message is shown, until a health report has been loaded.
        if (h is null) return;
        // When both options are already off, only a Status note is set and no dialog appears.
        if (!h.AutoClose && !h.AutoShrink) { Status = "AUTO_CLOSE ve AUTO_SHRINK zaten kapalı."; return; }
        if (System.Windows.MessageBox.Show(
            "AUTO_CLOSE (boşta kapanma → ilk bağlantıda kasma) ve AUTO_SHRINK (sürekli küçültme) kapatılacak. " +
            "Microsoft'un önerdiği ayardır; veri değişmez.\n\nDevam edilsin mi?",
            "SQL bakımı", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;

        await Run(async () =>
        {
            // Only options that are currently on are switched off. An option that is already off
            // is recorded as "zaten OFF" in the audit text.
            if (h.AutoClose) await _db.SetDbOptionAsync("AUTO_CLOSE", "OFF");
            if (h.AutoShrink) await _db.SetDbOptionAsync("AUTO_SHRINK", "OFF");
            AuditLog.Write("SQL bakımı: veritabanı ayarı",
                $"AUTO_CLOSE {(h.AutoClose ? "ON→OFF" : "zaten OFF")}, AUTO_SHRINK {(h.AutoShrink ? "ON→OFF" : "zaten OFF")}", true);
            await LoadHealthAsync();
            Status = "✓ Ayarlar düzeltildi.";
        }, "Ayar değiştirilemedi");
    }

    async Task SetSimpleRecoveryAsync()
    {
        var h = Health;
        if (h is null) return;
        // The check compares against the exact string "SIMPLE", so any other recovery model value
        // goes on to the confirmation dialog.
        if (h.RecoveryModel == "SIMPLE") { Status = "Kurtarma modeli zaten SIMPLE."; return; }
        if (System.Windows.MessageBox.Show(
            "Kurtarma modeli FULL → SIMPLE yapılacak.\n\n" +
            "Ne değişir: günlük dosyası kendiliğinden temizlenir ve büyümesi durur. " +
            "'Belirli bir saniyeye geri dönme' özelliği kalkar; tam yedekler aynen çalışır.\n\n" +
            "Ayrı bir günlük yedeği planınız (log backup) varsa YAPMAYIN.\n\nÖnce otomatik yedek alınır. Devam edilsin mi?",
            "SQL bakımı", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK) return;

        // If EnsureBackupAsync returns false, the method stops before the recovery model is
        // touched.
        if (!await EnsureBackupAsync("kurtarma modeli değişikliği")) return;
        await Run(async () =>
        {
            await _db.SetDbOptionAsync("RECOVERY", "SIMPLE");
            AuditLog.Write("SQL bakımı: kurtarma modeli", h.RecoveryModel + " → SIMPLE", true);
            await LoadHealthAsync();
            Status = "✓ Kurtarma modeli SIMPLE. Günlük dosyası artık büyümeyecek; isterseniz 'Günlük dosyasını küçült' ile yer açın.";
        }, "Kurtarma modeli değiştirilemedi");
    }

    async Task ShrinkLogAsync()
    {
        var h = Health;
        if (h is null) return;
        // Shrinking is refused unless the last loaded report shows the SIMPLE recovery model. Only
        // a Status note is given in that case.
        if (h.RecoveryModel != "SIMPLE") { Status = "Günlük dosyası yalnızca SIMPLE modelde güvenle küçültülür. Önce kurtarma modelini SIMPLE yapın."; return; }
        if (System.Windows.MessageBox.Show(
            $"Günlük dosyası ({h.LogMb:0.#} MB) küçültülecek (hedef 64 MB). Veri değişmez.\n\nDevam edilsin mi?",
            "SQL bakımı", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;

        await Run(async () =>
        {
            // 64 is the target size in MB. The returned value is the log size after shrinking, and
            // the log entry pairs it with the size before, for example "812.3 MB → 64 MB".
            var after = await _db.ShrinkLogAsync(64);
            AuditLog.Write("SQL bakımı: günlük küçültme", $"{h.LogMb:0.#} MB → {after:0.#} MB", true);
            await LoadHealthAsync();
            Status = $"✓ Günlük dosyası {h.LogMb:0.#} MB → {after:0.#} MB.";
        }, "Günlük dosyası küçültülemedi");
    }
}
