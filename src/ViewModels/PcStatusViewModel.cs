/*
 * Polls machine health through PcInfo.ReadAsync and turns the latest PcSnapshot into display
 * strings. Polling runs on a five-second DispatcherTimer that Start and Stop switch on and off.
 * The timer tick, the refresh command, trimming and temp cleanup all go through RefreshAsync,
 * which replaces Snap. Setting Snap raises change notifications for every derived text property,
 * so all bindings redraw from one snapshot. Failures and results are reported through the status
 * callback passed in.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim.ViewModels;

/// <summary>
/// Bilgisayar sağlığı. <b>Yalnız görünürken</b> yoklanır.
/// </summary>
public sealed class PcStatusViewModel : ObservableObject
{
    private static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    private readonly Func<string> _connectionString;
    private readonly Action<string> _status;
    /// <summary>
    /// Ticks on the dispatcher thread, so RefreshAsync and the _busy flag are only touched from the
    /// UI thread and need no locking.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(5),
    };

    private PcSnapshot _snap = new();
    private bool _busy;

    public PcStatusViewModel(Func<string> connectionString, Action<string> status)
    {
        _connectionString = connectionString;
        _status = status;
        _timer.Tick += async (_, _) => await RefreshAsync();
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        TrimCommand = new AsyncRelayCommand(async () =>
        {
            PcInfo.TrimSelf();
            await RefreshAsync();
            _status("Kullanılmayan bellek Windows'a geri verildi.");
        });
        CleanTempCommand = new AsyncRelayCommand(CleanTempAsync);
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand TrimCommand { get; }

    public IAsyncRelayCommand CleanTempCommand { get; }

    public PcSnapshot Snap
    {
        get => _snap;
        set
        {
            if (SetProperty(ref _snap, value))
            {
                // SetProperty only announces Snap itself; RaiseAll announces the computed
                // properties, and only when the snapshot reference actually changed.
                RaiseAll();
            }
        }
    }

    /// <summary>
    /// Scales a 0–100 percentage to 0–1, e.g. 45 becomes 0.45.
    /// </summary>
    public double CpuRatio => Snap.CpuPercent / 100.0;

    public string CpuText => $"%{Snap.CpuPercent:0}";

    public string RamText => $"%{Snap.RamRatio * 100.0:0}";

    public string RamDetail => $"{Snap.RamUsedGb:0.0} GB kullanılıyor / {Snap.RamTotalGb:0.0} GB";

    public string SqlText => Snap.SqlCount == 0 ? "Çalışmıyor" : $"{Snap.SqlMemMb:0} MB";

    public string SqlDetail
    {
        get
        {
            if (Snap.SqlCount == 0)
            {
                return "Bu bilgisayarda çalışan SQL Server yok (sunucu başka bilgisayarda olabilir).";
            }
            var d = $"{Snap.SqlCount} örnek çalışıyor";
            if (Snap.SqlDetail.Length > 0)
            {
                d += " · " + Snap.SqlDetail;
            }
            // A null limit adds nothing, int.MaxValue is shown as no limit, and any other value,
            // e.g. 4096, adds " · bellek sınırı 4096 MB".
            d += Snap.SqlMaxMemMb is { } mx
                ? (mx < int.MaxValue ? $" · bellek sınırı {mx} MB" : " · bellek sınırı yok")
                : "";
            return d;
        }
    }

    public string SelfText => $"{Snap.SelfMemMb:0} MB";

    public string SelfDetail => $"İşlemci: %{Snap.SelfCpuPercent:0.#} · arka planda iş yapmaz";

    public string UptimeText =>
        $"Açık kalma süresi: {(int)Snap.Uptime.TotalDays} gün {Snap.Uptime.Hours} saat";

    public string IpText => Snap.Ips.Count == 0
        ? ""
        : "IP: " + string.Join(", ", Snap.Ips.Take(3));

    private void RaiseAll()
    {
        // Any new computed property that reads Snap must be added to this list, or its binding
        // keeps showing the previous snapshot.
        foreach (var n in new[]
        {
            nameof(CpuRatio), nameof(CpuText), nameof(RamText), nameof(RamDetail),
            nameof(SqlText), nameof(SqlDetail), nameof(SelfText), nameof(SelfDetail),
            nameof(UptimeText), nameof(IpText),
        })
        {
            OnPropertyChanged(n);
        }
    }

    public void Start()
    {
        // Not awaited, so the first reading starts at once instead of waiting five seconds for the
        // first tick; RefreshAsync catches its own errors.
        RefreshAsync();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    private async Task RefreshAsync()
    {
        // Skips the call while a reading is still in flight, so a slow read cannot be stacked up
        // by ticks or button presses.
        if (_busy)
        {
            return;
        }
        _busy = true;
        try
        {
            // The connection string is fetched on each call, so a changed value is picked up on
            // the next tick; if anything throws, the old Snap stays.
            Snap = await PcInfo.ReadAsync(_connectionString());
        }
        catch (System.Exception ex)
        {
            _status("Bilgisayar bilgisi okunamadı: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task CleanTempAsync()
    {
        if (MessageBox.Show(
                "Geçici klasörlerdeki 3 günden eski dosyalar silinecek (açık programların kullandıkları atlanır).\n\n"
                + "Devam edilsin mi?",
                "Geçici dosyalar", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        _status("Geçici dosyalar temizleniyor…");
        // Runs on a pool thread so the UI stays responsive; n is the file count and mb the space
        // freed.
        var (n, mb) = await Task.Run(PcInfo.CleanTemp);
        AuditLog.Write("Geçici dosya temizliği", $"{n} dosya, {mb:0.#} MB", true);
        _status($"✓ {n} geçici dosya silindi, {mb:0.#} MB yer açıldı.");
        await RefreshAsync();
    }
}
