/*
 * Builds the price grid's columns in code: three fixed text columns for group, product and
 * portion, then one editable price column for the normal price and one for each tag code the
 * PriceGridViewModel exposes. The constructor ties the view to whichever PriceGridViewModel
 * becomes its DataContext and rebuilds the columns whenever that model raises ColumnsChanged. It
 * also asks the model to activate each time the control becomes visible.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using EvvoBex.Yonetim.ViewModels;

namespace EvvoBex.Yonetim.Views;

/// <summary>
/// Ürün fiyat listesi.
///
/// Kolonlar ViewModel.Tags'tan dinamik kurulur:
///   Grup · Ürün · Porsiyon · Normal fiyat · [her etiket] fiyatı
/// </summary>
public partial class PriceGridView : UserControl
{
    public PriceGridView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            // Detach from the previous view model so a replaced DataContext can no longer rebuild
            // this grid.
            if (e.OldValue is PriceGridViewModel old) old.ColumnsChanged -= BuildColumns;
            if (DataContext is PriceGridViewModel vm)
            {
                // Removing before adding keeps at most one BuildColumns handler on this view
                // model.
                vm.ColumnsChanged -= BuildColumns;
                vm.ColumnsChanged += BuildColumns;
                // Build once right away, since the current tags are already known and no
                // ColumnsChanged may follow.
                BuildColumns();
            }
        };

        // Sekme ilk açıldığında fiyat listesi çekilir.
        IsVisibleChanged += async (_, _) =>
        {
            // The handler fires on both show and hide, and the IsVisible check skips the hide.
            if (IsVisible && DataContext is PriceGridViewModel vm)
                await vm.ActivateAsync();
        };
    }

    /// <summary>
    /// ViewModel sütunların değiştiğini bildirdiğinde tüm sütunları
    /// yeniden kurar.
    /// </summary>
    private void BuildColumns()
    {
        if (DataContext is not PriceGridViewModel vm) return;

        // Clearing first makes each rebuild replace every column rather than append to the old
        // ones.
        Grid.Columns.Clear();

        Grid.Columns.Add(new DataGridTextColumn { Header = "Grup", Binding = new Binding("Group"), Width = new DataGridLength(120) });
        Grid.Columns.Add(new DataGridTextColumn { Header = "Ürün", Binding = new Binding("Product"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        Grid.Columns.Add(new DataGridTextColumn { Header = "Porsiyon", Binding = new Binding("Portion"), Width = new DataGridLength(100) });

        // Normal fiyat + her etiket için bir sütun.
        foreach (var code in vm.Tags.Prepend(""))
        {
            // Each price column gets its own factory. The binding path indexes the row by tag
            // code, and the empty code prepended to Tags yields the first column, the normal
            // price.
            var cell = new FrameworkElementFactory(typeof(TextBox));
            // With TwoWay and PropertyChanged, every keystroke is written back through the row's
            // indexer instead of waiting for focus loss.
            cell.SetBinding(TextBox.TextProperty, new Binding($"[{code}]")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
            cell.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Right);
            cell.SetValue(MarginProperty, new Thickness(0, 2, 0, 2));
            cell.SetValue(PaddingProperty, new Thickness(6, 2, 6, 2));

            // Only the empty code gets the "Normal fiyat" header, and every real tag gets "<code>
            // fiyatı".
            Grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = code.Length == 0 ? "Normal fiyat" : $"{code} fiyatı",
                CellTemplate = new DataTemplate { VisualTree = cell },
                Width = new DataGridLength(120),
            });
        }
    }
}
