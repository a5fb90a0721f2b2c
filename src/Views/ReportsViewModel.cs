/*
 * Fetches a sales report in one database call, either for whole days or for the exact span of the
 * last work period. From that report it derives KPI cards, daily and hourly bar lists and a
 * caption for the range, and it can write the visible tab's table to a semicolon-separated CSV
 * file. Presets and the Load button both end in LoadAsync(bool), and they share
 * _exactFrom/_exactTo. Only the work-period preset fills those fields and keeps them, while Load
 * clears them and falls back to whole days from the date pickers. Messages and errors go to the
 * host's SetStatus.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;
using Microsoft.Win32;

namespace EvvoBex.Yonetim.Views;

/// <summary>
/// Üst müdür için detaylı satış raporları: özet metrikler, grafikler ve
/// tablolar (ürünler / ürün grupları / saatlik / garsonlar / adisyon tipi /
/// ikram-iptal hareketleri). Tüm veri Db.GetSalesReportAsync ile
/// tek seferde doldurulur; sekmeler de bu nesneden gelir,
/// böylece sekme geçişinde veritabanına tekrar gidilmez.
/// </summary>
public sealed class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// The Turkish culture drives decimal commas, thousand separators and month and weekday names
    /// in all formatting below.
    /// </summary>
    private static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    private readonly IHost _host;
    private bool _loaded;
    private DateTime? _from = DateTime.Today, _to = DateTime.Today; // tarih filtreleri: varsayılan = bugün
    /// <summary>
    /// These are non-null only after the "wp" preset. While set, they override FromDate/ToDate in
    /// LoadAsync.
    /// </summary>
    private DateTime? _exactFrom, _exactTo;    // iş günü seçiliyse: 23:59'a yuvarlanmadan, tam anları
    private bool _busy;
    private int _tabIndex;
    private SalesReport? _report;

    public ReportsViewModel(IHost host)
    {
        _host = host;
        // ApplyPresetAsync receives a null parameter like any unknown preset, which falls into the
        // default case and loads today.
        PresetCommand = new AsyncRelayCommand<string>(ApplyPresetAsync!);
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        ExportCommand = new RelayCommand(Export);
    }

    /// <summary>
    /// KPI cards reuse BarItem with a bar fraction of 0.
    /// </summary>
    public ObservableCollection<BarItem> Kpis { get; } = new();
    private int _kpiColumns = 4;
    public int KpiColumns { get => _kpiColumns; set => SetProperty(ref _kpiColumns, value); }
    public ObservableCollection<BarItem> DailyBars { get; } = new();
    public ObservableCollection<BarItem> HourlyBars { get; } = new();

    public IAsyncRelayCommand<string> PresetCommand { get; }
    public IAsyncRelayCommand LoadCommand { get; }
    public IRelayCommand ExportCommand { get; }

    public DateTime? FromDate { get => _from; set => SetProperty(ref _from, value); }
    public DateTime? ToDate { get => _to; set => SetProperty(ref _to, value); }
    public bool Busy { get => _busy; set => SetProperty(ref _busy, value); }
    public int TabIndex { get => _tabIndex; set => SetProperty(ref _tabIndex, value); }

    private string _rangeText = "";
    public string RangeText { get => _rangeText; set => SetProperty(ref _rangeText, value); }

    public SalesReport? Report { get => _report; set => SetProperty(ref _report, value); }

    /// <summary>Sekme ilk açıldığında çağrılır; bugünün raporunu bir kez yükler.</summary>
    public async Task ActivateAsync()
    {
        if (_loaded) return;
        // The flag is set before the await, so a second call during the first load returns at
        // once.
        _loaded = true;
        await ApplyPresetAsync("today");
    }

    private async Task ApplyPresetAsync(string p)
    {
        var today = DateTime.Today;
        // DayOfWeek counts Sunday as 0. Adding 6 modulo 7 makes Monday 0, so a Wednesday (3) gives
        // 2 and the week starts two days back.
        var dow = ((int)today.DayOfWeek + 6) % 7;      // Pzt=0 … Paz=6
        _exactFrom = _exactTo = null;   // seçim değişti: iş günü tam saatleri geçerliliğini yitirdi
        switch (p)
        {
            case "yesterday": FromDate = ToDate = today.AddDays(-1); break;
            case "week":      FromDate = today.AddDays(-dow); ToDate = today; break;
            // On a Wednesday (dow 2) this runs from today-9, the previous Monday, to today-3, the
            // previous Sunday.
            case "lastweek":  FromDate = today.AddDays(-dow - 7); ToDate = today.AddDays(-dow - 1); break;
            case "month":     FromDate = new DateTime(today.Year, today.Month, 1); ToDate = today; break;
            // Last month runs from the first of the previous month to the day before this month's
            // first, which is its true last day whatever its length.
            case "lastmonth": var lm = new DateTime(today.Year, today.Month, 1).AddMonths(-1); FromDate = lm; ToDate = lm.AddMonths(1).AddDays(-1); break;
            // The range counts today, so going back 29 days covers 30 days.
            case "30":        FromDate = today.AddDays(-29); ToDate = today; break;
            case "wp":
                var wp = await _host.Db.GetLastWorkPeriodCutoffAsync();
                if (wp is null)
                {
                    _host.SetStatus("İş günü kaydı bulunamadı; bugün gösteriliyor.");
                    FromDate = ToDate = today;
                }
                else
                {
                    // Operatörün gün kapatırken onayladığı tam aralık —
                    // gün-yuvarlama / bir sonraki gün bug'ı burada kaybolur.
                    _exactFrom = wp.Value.Start;
                    _exactTo = wp.Value.End;
                    FromDate = wp.Value.Start.Date;           // DatePicker gösterimi
                    ToDate = wp.Value.End.Date;
                }
                break;
            default:          FromDate = ToDate = today; break;
        }
        // keepExact is true so the work-period times set above survive. Every other preset has
        // already nulled them at the top.
        await LoadAsync(keepExact: true);
    }

    /// <summary>
    /// This is the Load button's path, which discards any work-period times.
    /// </summary>
    private Task LoadAsync() => LoadAsync(false);

    /// <summary>keepExact: true ise _exactFrom/To (iş günü tam saatleri) korunur —
    /// iş-günü preset'i tam aralığı zaten set ediyor. false ise (Yükle butonu)
    /// DatePicker'daki tam aralıkla devam etmemek için sıfırlanır ve normal
    /// tarih filtresi uygulanır.</summary>
    private async Task LoadAsync(bool keepExact)
    {
        if (!keepExact) _exactFrom = _exactTo = null;
        var from = _exactFrom ?? (FromDate ?? DateTime.Today).Date;
        // The end is exclusive, at midnight after ToDate. With FromDate = ToDate = today, the
        // range runs from today 00:00 to tomorrow 00:00.
        var to = _exactTo ?? (ToDate ?? DateTime.Today).Date.AddDays(1);   // bitiş: dahil (23:59 = ertesi 00:00)
        // For whole days this rejects only a ToDate earlier than FromDate, since equal dates still
        // span one day.
        if (to <= from) { _host.SetStatus("Bitiş tarihi başlangıçtan önce olamaz."); return; }
        Busy = true;
        try
        {
            var r = await _host.Db.GetSalesReportAsync(from, to);
            Report = r;

            // The caption has three forms. A single whole day shows its long date with the
            // weekday. Several days show an inclusive end (to minus one day). A work period whose
            // end is still in the future shows "şu an (açık)".
            RangeText = _exactFrom is null
                ? (from.Date == to.Date.AddDays(-1) ? from.ToString("dd MMMM yyyy dddd", TR) : $"{from:dd.MM.yyyy} – {to.AddDays(-1):dd.MM.yyyy}")
                : $"İş günü: {from:dd.MM.yyyy HH:mm} – {(to > DateTime.Now ? "şu an (açık)" : to.ToString("dd.MM.yyyy HH:mm"))}";
            Kpis.Clear();
            Kpis.Add(new BarItem("Ciro", M(r.Total), 0, $"{r.Tickets} adisyon"));
            Kpis.Add(new BarItem("Ortalama adisyon", M(r.Average), 0, $"ürün satışı {M(r.Gross)}"));
            Kpis.Add(new BarItem("Tahsilat", M(r.PaymentTotal), 0,
                r.OpenTickets > 0 ? $"{r.OpenTickets} açık adisyon: {M(r.OpenAmount)} ödenmedi" : "açık adisyon yok"));
            Kpis.Add(new BarItem("İndirim", M(r.Discounts), 0, r.Services != 0 ? $"ek ücret: {M(r.Services)}" : ""));
            Kpis.Add(new BarItem("İkram", M(r.GiftAmount), 0, $"{r.GiftQty:0.##} adet"));
            Kpis.Add(new BarItem("İptal / iade", M(r.VoidAmount), 0, $"{r.VoidQty:0.##} adet"));
            Kpis.Add(new BarItem("Satılan ürün çeşidi", r.Products.Count.ToString(TR), 0, $"{r.Products.Sum(x => x.Qty):0.##} adet"));
            // The first entry of Products is shown as the best seller, so the order of that list
            // decides which product appears.
            Kpis.Add(new BarItem("En çok satan", r.Products.FirstOrDefault()?.Name ?? "—", 0, r.Products.FirstOrDefault() is { } f ? M(f.Amount) : ""));

            Fill(DailyBars, r.Daily, x => x.Name, x => $"{x.Name}: {M(x.Amount)} · {x.Qty:0} adisyon");
            // Hourly bars are labelled with the first two characters of the row name. The tooltip
            // keeps the full name.
            Fill(HourlyBars, r.Hourly, x => x.Name[..2], x => $"{x.Name}: {M(x.Amount)} · {x.Qty:0.##} adet");

            _host.SetStatus($"Rapor hazır: {r.Tickets} adisyon, ciro {M(r.Total)}.");
        }
        catch (Exception ex)
        {
            // A failed query leaves the previous Report, cards and bars untouched, and only the
            // status shows the error.
            _host.SetStatus("Rapor alınamadı: " + ex.Message);
        }
        finally { Busy = false; }
    }

    private static void Fill(ObservableCollection<BarItem> target, List<RepRow> rows,
        Func<RepRow, string> label, Func<RepRow, string> tip)
    {
        target.Clear();
        // Each bar's fraction is Amount / max: amounts 500 and 1000 give 0.5 and 1. With no rows
        // or a max of zero or less, every fraction is 0, so there is no division by zero. Zero
        // amounts get no value label.
        var max = rows.Count == 0 ? 0 : rows.Max(x => x.Amount);
        foreach (var r in rows)
            target.Add(new BarItem(label(r), r.Amount == 0 ? "" : Short(r.Amount),
                max <= 0 ? 0 : (double)(r.Amount / max), tip(r)));
    }

    /// <summary>
    /// Formats amounts with two decimals and Turkish grouping, so 1234.5 becomes "1.234,50 ₺".
    /// </summary>
    private static string M(decimal v) => v.ToString("#,##0.00", TR) + " ₺";

    private static string Short(decimal v)
        => v >= 10000 ? (v / 1000).ToString("0.#", TR) + "B" : v.ToString("#,##0", TR);

    /// <summary>Görünen sekmenin tablosunu tek bir CSV dosyasına yazar.
    /// Excel TR'de sayı ayırıcı virgül olduğundan bozulmaması için ';' ile
    /// ayrılır.</summary>
    private void Export()
    {
        if (Report is null) return;
        string key; string header; IEnumerable<string> lines;
        // Tabs 1 to 6 map to the report's tables. Tab 0, and any other index, exports the summary.
        switch (TabIndex)
        {
            case 1:
                key = "urunler"; header = "Ürün;Adet;Tutar";
                // Numbers use the Turkish culture, so decimals carry a comma, which the ';'
                // separator keeps apart from the fields.
                lines = Report.Products.Select(x => $"{CsvPrices.Q(x.Name)};{x.Qty.ToString(TR)};{x.Amount.ToString(TR)}");
                break;
            case 2:
                key = "urun-gruplari"; header = "Ürün grubu;Adet;Tutar";
                lines = Report.Groups.Select(x => $"{CsvPrices.Q(x.Name)};{x.Qty.ToString(TR)};{x.Amount.ToString(TR)}");
                break;
            case 3:
                key = "saatlik"; header = "Saat;Adet;Tutar";
                lines = Report.Hourly.Select(x => $"{CsvPrices.Q(x.Name)};{x.Qty.ToString(TR)};{x.Amount.ToString(TR)}");
                break;
            case 4:
                key = "garsonlar"; header = "Kullanıcı;Adisyon;Tutar";
                lines = Report.Users.Select(x => $"{CsvPrices.Q(x.Name)};{x.Qty.ToString(TR)};{x.Amount.ToString(TR)}");
                break;
            case 5:
                key = "adisyon-tipleri"; header = "Adisyon tipi;Adisyon;Ciro";
                lines = Report.TicketTypes.Select(x => $"{CsvPrices.Q(x.Name)};{x.Qty.ToString(TR)};{x.Amount.ToString(TR)}");
                break;
            case 6:
                key = "ikram-iptal"; header = "Saat;Adisyon;Ürün;Adet;Tutar;Kullanıcı;Durum";
                lines = Report.GiftVoidLines.Select(x =>
                    $"{x.Time:dd.MM.yyyy HH:mm};{x.TicketNo};{CsvPrices.Q(x.Product)};{x.Qty.ToString(TR)};{x.Amount.ToString(TR)};{CsvPrices.Q(x.User)};{CsvPrices.Q(x.State)}");
                break;
            default:
                key = "ozet"; header = "Kalem;Tutar";
                // The fixed summary rows are followed by one row per payment type, each prefixed
                // "Ödeme: ".
                lines = new[]
                {
                    "Ciro;" + Report.Total.ToString(TR), $"Adisyon;{Report.Tickets}",
                    "İkram;" + Report.GiftAmount.ToString(TR), "İptal;" + Report.VoidAmount.ToString(TR),
                    "İndirim;" + Report.Discounts.ToString(TR),
                }.Concat(Report.Payments.Select(p => CsvPrices.Q("Ödeme: " + p.Name) + ";" + p.Amount.ToString(TR)));
                break;
        }
        var dlg = new SaveFileDialog
        {
            FileName = $"rapor-{key}-{DateTime.Now:yyyyMMdd-HHmm}.csv",
            Filter = "Excel (CSV)|*.csv",
        };
        // A cancelled dialog writes nothing and sets no status.
        if (dlg.ShowDialog() != true) return;
        // Line breaks inside fields become spaces so each record stays on a single CSV line.
        try
        {
            // The lines query is only enumerated here. UTF8Encoding(true) writes a byte order mark
            // ahead of the text.
            File.WriteAllText(dlg.FileName, header + "\r\n" + string.Join("\r\n", lines.Select(r => r.Replace('\r', ' ').Replace('\n', ' '))),
                new UTF8Encoding(true));
            _host.SetStatus("✓ Rapor kaydedildi: " + dlg.FileName);
        }
        catch (Exception ex)
        {
            // Write errors are reported only through the status line.
            _host.SetStatus("Rapor kaydedilemedi: " + ex.Message);
        }
    }
}
