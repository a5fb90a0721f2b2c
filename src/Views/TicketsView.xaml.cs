using System.Windows.Controls;

namespace EvvoBex.Yonetim.Views;

/// <summary>Açık ve geçmiş adisyonlar; görünürken açık adisyonlar kendiliğinden yenilenir.</summary>
public partial class TicketsView : UserControl
{
    public TicketsView()
    {
        InitializeComponent();
        IsVisibleChanged += async (_, _) =>
        {
            if (DataContext is not TicketsViewModel vm) return;
            if (IsVisible) await vm.ActivateAsync();
            else vm.Deactivate();
        };
    }
}
