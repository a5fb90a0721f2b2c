using System.Windows;
using System.Windows.Controls;

namespace EvvoBex.Yonetim.Views;

/// <summary>Satış raporları ekranı; görününce bugünün raporunu yükletir.</summary>
public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
        IsVisibleChanged += async (_, _) =>
        { if (IsVisible && DataContext is ReportsViewModel vm) await vm.ActivateAsync(); };
    }

    /// <summary>Tarih hazır seçimleri (tur için).</summary>
    public FrameworkElement PresetsElement => Presets;
    /// <summary>Rapor sekmeleri (tur için).</summary>
    public FrameworkElement TabsElement => Tabs;
    /// <summary>"Excel'e aktar" düğmesi (tur için).</summary>
    public FrameworkElement ExportElement => ExportBtn;

    // Dar alanda özet kartları iki sütuna iner.
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is ReportsViewModel vm) vm.KpiColumns = ActualWidth < 760 ? 2 : 4;
    }
}
