/*
 * Starts and stops the view model's polling as the view's visibility changes, and rearranges the
 * cards by the control's width.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EvvoBex.Yonetim.Views;

public partial class PcStatusView : UserControl
{
    /// <summary>
    /// <b>Yalnız görünürken</b> yoklar; görünmez olunca durur.
    /// </summary>
    public PcStatusView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) =>
        {
            // Without a PcStatusViewModel as DataContext, visibility changes do nothing.
            if (DataContext is not ViewModels.PcStatusViewModel vm)
            {
                return;
            }
            if (IsVisible)
            {
                vm.Start();
            }
            else
            {
                vm.Stop();
            }
        };
    }

    /// <summary>
    /// Dar pencerede kartlar ve süreç tablosu üst üste biner; düzen ölçüye göre kurulur.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var w = ActualWidth;
        // Column count by width, e.g. 1200 gives 4, 800 gives 2 and 500 gives 1.
        TopGrid.Columns = w > 1100 ? 4 : w > 560 ? 2 : 1;
        var stack = w < 820;
        // Below 820 the second column collapses and the three cards stack in column 0, rows 1 to
        // 3; at 900 CardSys sits at column 1, row 0.
        MidGrid.ColumnDefinitions[1].Width =
            stack ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        // Rows up to index 3 are assigned below, so at least four must exist.
        while (MidGrid.RowDefinitions.Count < 4)
        {
            MidGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto,
            });
        }

        Grid.SetColumn(CardSys, stack ? 0 : 1);
        Grid.SetRow(CardSys, stack ? 1 : 0);
        Grid.SetColumn(CardPos, 0);
        Grid.SetRow(CardPos, stack ? 2 : 1);
        Grid.SetColumn(CardTopProc, stack ? 0 : 1);
        Grid.SetRow(CardTopProc, stack ? 3 : 1);
    }
}
