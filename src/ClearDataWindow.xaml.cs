using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim;

/// <summary>İşlem kayıtlarını (satış, stok, görev) silme penceresi: önizleme, seçenekler, onay ve rapor.</summary>
public partial class ClearDataWindow : Window
{
    /// <summary>
    /// Fixed tr-TR culture so row counts and amounts format the same whatever the machine locale.
    /// </summary>
    private static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    private readonly SambaDb _db;
    /// <summary>
    /// True while the state list is being filled, so State_Changed skips the preview that filling
    /// would trigger.
    /// </summary>
    private bool _filling;

    /// <summary>Silme yapıldıysa true; pencereyi açan ekran bununla kartlarını yeniler.</summary>
    public bool Cleared { get; private set; }

    /// <summary>Verilen veritabanı için pencereyi kurar; önizleme açılınca okunur.</summary>
    public ClearDataWindow(SambaDb db)
    {
        InitializeComponent();
        _db = db;
        // The first preview runs after load, when the summary, state list and confirmation hint
        // can be filled.
        Loaded += async (_, _) => await PreviewAsync();
    }

    private ClearOptions Options() => new()
    {
        Stock = ChkStock.IsChecked == true,
        Tasks = ChkTasks.IsChecked == true,
        ResetNumerators = ChkNumerators.IsChecked == true,
        EntityStates = ChkStates.IsChecked == true,
        FreeState = StateBox.SelectedItem as string,
    };

    private async Task PreviewAsync()
    {
        TxtSummary.Text = "Önizleme hazırlanıyor…";
        try
        {
            var p = await _db.PreviewClearAsync(Options(), CancellationToken.None);
            // The state list is filled once, with the suggested free state preselected, without
            // starting another preview.
            if (StateBox.Items.Count == 0 && p.StatusStates.Count > 0)
            {
                _filling = true;
                foreach (var s in p.StatusStates) StateBox.Items.Add(s);
                StateBox.SelectedItem = p.SuggestedFreeState;
                _filling = false;
            }
            // Row counts use group separators and no decimals, e.g. 12345 shows as "12.345" in
            // tr-TR.
            PreviewList.ItemsSource = p.Items.Select(i => $"{i.Group} ({i.Table}): {i.Rows.ToString("#,0", TR)} satır").ToList();
            string tickets = p.FirstTicket is null ? "Adisyon yok."
                : $"Adisyonlar: {p.FirstTicket:dd.MM.yyyy} – {p.LastTicket:dd.MM.yyyy}.";
            string open = p.OpenTickets == 0 ? "Açık adisyon yok."
                : $"⚠ {p.OpenTickets} açık adisyon var ({p.OpenAmount.ToString("#,##0.00", TR)} ₺ ödenmemiş); onlar da silinir.";
            string sessions = !p.SessionsVisible ? "Diğer bağlantılar görülemedi (yetki yok)."
                : p.OtherSessions.Count == 0 ? "Veritabanına bağlı başka program yok."
                : "⚠ Veritabanına bağlı başka programlar var; silmeden önce POS programını kapatın:\n  " + string.Join("\n  ", p.OtherSessions);
            TxtSummary.Text = $"Veritabanı: {p.Database}\n{tickets}\n{open}\n{sessions}";
            TxtConfirmHint.Text = $"Onaylamak için veritabanının adını yazın: {p.Database}";
        }
        catch (Exception ex)
        {
            TxtSummary.Text = "Önizleme okunamadı: " + ex.Message;
        }
    }

    private async void Option_Changed(object sender, RoutedEventArgs e) => await PreviewAsync();

    private async void State_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes caused by filling the list are ignored; only the user's picks refresh
        // the preview.
        if (_filling) return;
        await PreviewAsync();
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the run so a second click cannot start another clear; finally re-enables
        // it even on failure.
        BtnClear.IsEnabled = false;
        TxtReport.Text = "Siliniyor… (bitene kadar bekleyin)";
        try
        {
            var done = await _db.ClearDataAsync(Options(), TxtConfirm.Text);
            // Set only after ClearDataAsync returns; a thrown error leaves Cleared unchanged.
            Cleared = true;
            var lines = done.Select(d => $"{d.Item1}: {d.Item2.ToString("#,0", TR)}").ToList();
            TxtReport.Text = "✓ Tamamlandı:\n" + string.Join("\n", lines);
            // Emptied so a further clear needs the database name typed again.
            TxtConfirm.Text = "";
            // Re-reading the preview shows what remains after the delete.
            await PreviewAsync();
        }
        catch (Exception ex)
        {
            TxtReport.Text = "⛔ " + ex.Message;
        }
        finally
        {
            BtnClear.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
