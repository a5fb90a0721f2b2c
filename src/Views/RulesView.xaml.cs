using System.Windows.Controls;

namespace EvvoBex.Yonetim.Views;

/// <summary>Otomasyon kuralları ekranı; görününce kuralları yükletir.</summary>
public partial class RulesView : UserControl
{
    public RulesView()
    {
        InitializeComponent();
        // Fires on both show and hide. Only the first show makes the view model load.
        IsVisibleChanged += async (_, _) =>
        { if (IsVisible && DataContext is RulesViewModel vm) await vm.ActivateAsync(); };
    }
}
