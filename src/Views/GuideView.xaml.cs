/*
 * Code-behind for the help screen. Its buttons pass the selected topic's target or tour name to
 * callbacks on GuideViewModel, and a size handler switches between a two-column layout and a
 * stacked one.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvvoBex.Yonetim.Views;

public partial class GuideView : UserControl
{
    public GuideView()
    {
        InitializeComponent();
    }

    private void Go_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no topic is selected, when the topic has no target, or when Navigate
        // is unset.
        if (DataContext is GuideViewModel vm && vm.Selected is { } t && t.HasTarget)
        {
            vm.Navigate?.Invoke(t.Target);
        }
    }

    private void Tour_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is GuideViewModel vm && vm.Selected is { } t && t.HasTour)
        {
            vm.StartTour?.Invoke(t.Tour);
        }
    }

    /// <summary>
    /// Dar pencerede detay kartı konu listesinin altına iner; geniş pencerede iki sütun kullanılır.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var narrow = ActualWidth < 980;
        // Tag uses its own 1250-pixel threshold. Between 980 and 1250 pixels the layout keeps two
        // columns while Tag is "narrow".
        Tag = ActualWidth < 1250 ? "narrow" : null;
        if (narrow)
        {
            TopicsCol.Width = new GridLength(1, GridUnitType.Star);
            GapCol.Width = new GridLength(0);
            Root.ColumnDefinitions[2].Width = new GridLength(0);
            // The rows are added only once; later narrow resizes reuse them. They give a 220-pixel
            // topic list, a 12-pixel gap and the remaining height to the detail card.
            if (Root.RowDefinitions.Count == 0)
            {
                Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(220) });
                Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
                Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }
            Grid.SetColumn(DetailCard, 0);
            Grid.SetRow(DetailCard, 2);
            return;
        }
        TopicsCol.Width = new GridLength(320);
        GapCol.Width = new GridLength(16);
        Root.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
        // Removing the rows returns the grid to a single row, so DetailCard sits beside the topic
        // list again.
        Root.RowDefinitions.Clear();
        Grid.SetColumn(DetailCard, 2);
        Grid.SetRow(DetailCard, 0);
    }
}
