using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim.Views;

/// <summary>
/// Açık ve geçmiş adisyonlar (yalnız okunur): açıklar 30 saniyede bir yenilenir, geçmişler güne
/// göre ya da masa adı / adisyon numarasıyla aranır; seçilen adisyonun içi sağda görünür.
/// </summary>
public sealed class TicketsViewModel : ObservableObject
{
    private static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    private readonly IHost _host;
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private bool _loaded;
    private bool _openOnly = true;
    private int _loadNo, _detailNo;
    private DateTime? _day;
    private string _search = "";
    private string _listTitle = "";
    private string _summaryText = "";
    private TicketRow? _selected;
    private TicketDetail? _detail;

    public TicketsViewModel(IHost host)
    {
        _host = host;
        _refresh.Tick += async (_, _) => { if (_openOnly) await LoadAsync(); };
        _searchDelay.Tick += async (_, _) => { _searchDelay.Stop(); await LoadAsync(); };
        OpenCommand = new AsyncRelayCommand(ShowOpenAsync);
        TodayCommand = new AsyncRelayCommand(() => ShowDayAsync(DateTime.Today));
        YesterdayCommand = new AsyncRelayCommand(() => ShowDayAsync(DateTime.Today.AddDays(-1)));
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    /// <summary>Açık adisyonları gösterir.</summary>
    public IAsyncRelayCommand OpenCommand { get; }
    /// <summary>Bugünün adisyonlarını gösterir.</summary>
    public IAsyncRelayCommand TodayCommand { get; }
    /// <summary>Dünün adisyonlarını gösterir.</summary>
    public IAsyncRelayCommand YesterdayCommand { get; }
    /// <summary>Listeyi yeniden okur.</summary>
    public IAsyncRelayCommand RefreshCommand { get; }

    /// <summary>Listelenen adisyonlar.</summary>
    public ObservableCollection<TicketRow> Rows { get; } = [];

    /// <summary>Seçili gün; tarih seçiciden değişince o günün adisyonları gelir. Açık adisyonlarda boştur.</summary>
    public DateTime? Day
    {
        get => _day;
        set { if (SetProperty(ref _day, value) && value is DateTime d) _ = ShowDayAsync(d); }
    }

    /// <summary>Masa adı, adisyon numarası ya da not araması (geçerli listede).</summary>
    public string Search
    {
        get => _search;
        set { if (SetProperty(ref _search, value ?? "")) { _searchDelay.Stop(); _searchDelay.Start(); } }
    }

    /// <summary>Listenin başlığı ve sayısı.</summary>
    public string ListTitle { get => _listTitle; set => SetProperty(ref _listTitle, value); }

    /// <summary>Seçili adisyonun toplam, ödenen ve kalan tutarı.</summary>
    public string SummaryText { get => _summaryText; set => SetProperty(ref _summaryText, value); }

    /// <summary>Seçili adisyon; değişince içeriği okunur.</summary>
    public TicketRow? Selected
    {
        get => _selected;
        set { if (SetProperty(ref _selected, value)) _ = LoadDetailAsync(value); }
    }

    /// <summary>Seçili adisyonun siparişleri, indirimleri, ödemeleri ve etiketleri.</summary>
    public TicketDetail? Detail { get => _detail; set => SetProperty(ref _detail, value); }

    /// <summary>Ekran görününce çağrılır: ilk seferde açık adisyonları listeler, sonra listeyi tazeler; otomatik yenilemeyi başlatır.</summary>
    public async Task ActivateAsync()
    {
        _refresh.Start();
        if (!_loaded) { _loaded = true; await ShowOpenAsync(); }
        else await LoadAsync();
    }

    /// <summary>Ekran gizlenince otomatik yenilemeyi durdurur.</summary>
    public void Deactivate() => _refresh.Stop();

    private Task ShowOpenAsync()
    {
        _openOnly = true;
        _day = null;
        OnPropertyChanged(nameof(Day));
        return LoadAsync();
    }

    private Task ShowDayAsync(DateTime day)
    {
        _openOnly = false;
        _day = day.Date;
        OnPropertyChanged(nameof(Day));
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Only the newest load fills the list, so a slow refresh cannot overwrite a newer choice.
        var no = ++_loadNo;
        var day = _day ?? DateTime.Today;
        try
        {
            var list = await _host.Db.GetTicketsAsync(day, day.AddDays(1), _openOnly, Search);
            if (no != _loadNo) return;
            var keep = Selected?.Id;
            Rows.Clear();
            foreach (var t in list) Rows.Add(t);
            ListTitle = (_openOnly ? "Açık adisyonlar" : day.ToString("dd MMMM yyyy dddd", TR) + " adisyonları")
                        + $" ({list.Count}" + (list.Count >= 1000 ? ", ilk 1000" : "") + ")";
            Selected = Rows.FirstOrDefault(t => t.Id == keep);
        }
        catch (Exception ex) { _host.SetStatus("Adisyonlar okunamadı: " + ex.Message); }
    }

    private async Task LoadDetailAsync(TicketRow? t)
    {
        var no = ++_detailNo;
        if (t is null) { Detail = null; SummaryText = ""; return; }
        try
        {
            var d = await _host.Db.GetTicketDetailAsync(t.Id);
            if (no != _detailNo) return;
            Detail = d;
            SummaryText = $"Toplam {M(t.Total)} · Ödenen {M(d.Payments.Sum(p => p.Amount))} · Kalan {M(t.Remaining)}";
        }
        catch (Exception ex) { _host.SetStatus("Adisyon okunamadı: " + ex.Message); }
    }

    private static string M(decimal v) => v.ToString("#,##0.00", TR) + " ₺";
}
