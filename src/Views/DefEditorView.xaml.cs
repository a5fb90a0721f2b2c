/*
 * Builds the editor screen's grids at runtime from field definitions held by the view model. The
 * main list grid is rebuilt each time DataContext changes, and each child table grid builds its
 * own editor columns when it loads. Below a fixed width, the layout switches from side by side to
 * stacked. Public accessors hand out buttons, grids and single field editors by walking the visual
 * tree. The converters and the validation rule at the end supply colour swatches, required
 * markers, child kind labels and per-field checks through FieldVM.TryGetValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim.Views;

public partial class DefEditorView : UserControl
{
    public DefEditorView()
    {
        InitializeComponent();
        // Liste sütunları, VM atanınca(DataContextChanged) bağlanır — sırası önemli.
        DataContextChanged += (_, e) =>
        {
            // Unhooks the old view model's Rows so a replaced view model stops driving the
            // counter; the new one is hooked inside BuildListColumns.
            if (e.OldValue is DefEditorViewModel old) old.Rows.CollectionChanged -= Rows_Changed;
            BuildListColumns();
        };
    }

    /// <summary>
    /// Null whenever DataContext is not a DefEditorViewModel, so every caller checks it before use.
    /// </summary>
    private DefEditorViewModel? Vm => DataContext as DefEditorViewModel;

    // ── Liste tablosu: ModuleCatalog'dan dinamik sütunlar ───────────────────────────
    private void BuildListColumns()
    {
        // Cleared first so a rebuild for a new view model never keeps columns from the previous
        // one.
        ListGrid.Columns.Clear();
        // This returns with the columns already cleared and the count emptied, so setting the
        // DataContext to null leaves an empty list grid.
        if (Vm == null) { UpdateCount(); return; }

        // The name column, or any field with ListWidth 0 or less, takes a 1* share of the leftover
        // width; every other field gets a fixed pixel width, so ListWidth 120 gives 120 px.
        foreach (var f in Vm.ListColumns)
        {
            // The path "[Column]" binds through an indexer on each row item, so rows need no
            // property per field.
            var col = new DataGridTextColumn
            {
                Header = f.Label,
                Binding = new System.Windows.Data.Binding("[" + f.Column + "]"),
                Width = f.Column.Equals(Vm.Def.NameColumn, StringComparison.OrdinalIgnoreCase) || f.ListWidth <= 0
                    ? new DataGridLength(1, DataGridLengthUnitType.Star)
                    : new DataGridLength(f.ListWidth)
            };
            // Int and Decimal cells are right-aligned so digits line up.
            if (f.Kind is FieldKind.Int or FieldKind.Decimal)
                col.ElementStyle = new Style(typeof(System.Windows.Controls.TextBlock))
                {
                    Setters = { new Setter(System.Windows.FrameworkElement.HorizontalAlignmentProperty,
                        System.Windows.HorizontalAlignment.Right) }
                };
            // Colour fields get a template column instead, and the continue below drops the text
            // column built above. Its width is at least 70, so ListWidth 40 gives 70 and 120 gives
            // 120.
            if (f.Kind == FieldKind.Color)
            {
                // Metin (#RRGGBB / adı) bir renk — küçük bir kare olarak göster.
                var sw = new DataGridTemplateColumn { Header = f.Label,
                    Width = new DataGridLength(Math.Max(70, f.ListWidth)) };
                var sq = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                sq.SetValue(System.Windows.FrameworkElement.WidthProperty, 18d);
                sq.SetValue(System.Windows.FrameworkElement.HeightProperty, 18d);
                sq.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(4));
                sq.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty,
                    System.Windows.HorizontalAlignment.Left);
                // The swatch background goes through ColorTextToBrush, which yields Transparent
                // when the text gives no brush.
                sq.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("[" + f.Column + "]")
                { Converter = ColorTextToBrush.Instance });
                sw.CellTemplate = new System.Windows.DataTemplate { VisualTree = sq };
                ListGrid.Columns.Add(sw);
                continue;
            }
            ListGrid.Columns.Add(col);
        }

        // kayıt sayacını güncel tut
        Vm.Rows.CollectionChanged -= Rows_Changed;
        // Removing before adding keeps exactly one subscription when the same view model is
        // rebuilt.
        Vm.Rows.CollectionChanged += Rows_Changed;
        UpdateCount();
    }

    private void Rows_Changed(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => UpdateCount();
    private void UpdateCount() => CountText.Text = Vm == null ? "" : $"{Vm.Rows.Count} kayıt";

    // XAML: <Button Tag="#RRGGBB" DataContext="{Binding}"/> -> paletteki rengi alanın değerine yaz.
    private void PaletteColor_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Acts only when the button's Tag holds the colour text and its DataContext is a palette
        // entry.
        if (sender is System.Windows.FrameworkElement b && b.Tag is string hex
            && b.DataContext is PaletteColor)
        {
            // Walks up the visual tree to the nearest element whose DataContext is a FieldVM. That
            // field receives the colour text; if no ancestor has one, node ends as null and
            // nothing is written.
            System.Windows.DependencyObject? node = b;
            while (node != null && (node as System.Windows.FrameworkElement)?.DataContext is not FieldVM)
                node = System.Windows.Media.VisualTreeHelper.GetParent(node);
            if ((node as System.Windows.FrameworkElement)?.DataContext is FieldVM fvm) fvm.Text = hex;
        }
    }

    // Karttaki alt-tabloyu (Bedenler/Fiyatlar) veri bağlama yerine Tag tabanlı bir
    // DataGrid'e çeviren genel mekanizma: sütunlar ModuleCatalog'dan gelir.
    private void ChildGrid_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loaded can fire again for the same grid, so Tag records which ChildVM the columns were
        // built for.
        if (sender is not DataGrid g || g.DataContext is not ChildVM ch) return;
        // The same ChildVM with columns already present means nothing to rebuild; a different
        // ChildVM falls through and rebuilds.
        if (g.Tag is ChildVM prev && prev == ch && g.Columns.Count > 0) return; // zaten hazır (scroll vb.)
        g.Tag = ch;
        g.Columns.Clear();
        g.IsReadOnly = true;                                   // düzenleme hücre editörlerinden
        g.SelectionUnit = DataGridSelectionUnit.FullRow;       // tıklanan satır seçili olsun
        // Detach-then-attach keeps each handler subscribed once across repeated rebuilds.
        g.PreviewMouseDown -= ChildGrid_PreviewMouseDown;
        g.PreviewMouseDown += ChildGrid_PreviewMouseDown;   // tıklanan satırı (sil butonunda da) seç
        g.GotKeyboardFocus -= ChildGrid_GotKeyboardFocus;
        g.GotKeyboardFocus += ChildGrid_GotKeyboardFocus;
        // One editor column per field, in the order of the child definition's fields.
        foreach (var f in ch.Def.Fields)
            g.Columns.Add(MakeEditorColumn(f, ch));
    }

    /// <summary>Bir alan için hücre editörü somut sınıflar; düzenleme de okumayla aynı ekranda.</summary>
    private static DataGridTemplateColumn MakeEditorColumn(FieldDef f, ChildVM ch)
    {
        var path = "[" + f.Column + "]";
        // Required fields show " *" after their label, so a required "Price" field is headed
        // "Price *".
        var col  = new DataGridTemplateColumn { Header = f.Label + (f.Required ? " *" : "") };
        FrameworkElementFactory ed;
        // Every editor binds TwoWay with PropertyChanged, so the row value changes on each click
        // or keystroke. This is needed because the read-only grid never commits cell edits itself.
        switch (f.Kind)
        {
            case FieldKind.Bool:
                ed = new FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
                ed.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay,
                        UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                ed.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                // Bool columns size to the checkbox instead of sharing star width.
                col.Width = DataGridLength.Auto;
                break;
            case FieldKind.Lookup:
            case FieldKind.Choice:
                ed = new FrameworkElementFactory(typeof(System.Windows.Controls.ComboBox));
                // The options are read once, when the column is built, by field column name. Every
                // row shares that same list, and a missing entry gives an empty list instead of a
                // null source.
                ed.SetValue(System.Windows.Controls.ItemsControl.ItemsSourceProperty, ch.Options.GetValueOrDefault(f.Column) ?? new List<LookupItem>());
                ed.SetValue(System.Windows.Controls.ItemsControl.DisplayMemberPathProperty, "Name");
                // The list shows each item's Name, while the row stores its Id.
                ed.SetValue(System.Windows.Controls.Primitives.Selector.SelectedValuePathProperty, "Id");
                ed.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
                    new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay,
                        UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                ed.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
                ed.SetValue(System.Windows.FrameworkElement.MinHeightProperty, 28d);
                col.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                col.MinWidth = 110;
                break;
            case FieldKind.TextLookup:
                // TextLookup is an editable combo. Free text is allowed, the suggestions only
                // help, and the binding targets Text, not a selected value.
                ed = new FrameworkElementFactory(typeof(System.Windows.Controls.ComboBox));
                ed.SetValue(System.Windows.Controls.ComboBox.IsEditableProperty, true);
                ed.SetValue(System.Windows.Controls.ItemsControl.ItemsSourceProperty, ch.Suggestions.GetValueOrDefault(f.Column) ?? new List<string>());
                ed.SetBinding(System.Windows.Controls.ComboBox.TextProperty,
                    new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay,
                        UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                ed.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
                ed.SetValue(System.Windows.FrameworkElement.MinHeightProperty, 28d);
                col.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                col.MinWidth = 100;
                break;
            default:
                ed = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBox));
                ed.SetBinding(System.Windows.Controls.TextBox.TextProperty,
                    new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay,
                        UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                ed.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2));
                ed.SetValue(System.Windows.Controls.Control.PaddingProperty, new Thickness(6, 2, 6, 2));
                // Numbers get a right-aligned, fixed-width box of 90 px for Decimal and 80 px for
                // Int; other text takes a 1.4* share with a 120 px minimum.
                if (f.Kind is FieldKind.Int or FieldKind.Decimal)
                {
                    ed.SetValue(System.Windows.Controls.TextBox.TextAlignmentProperty, System.Windows.TextAlignment.Right);
                    col.Width = new DataGridLength(f.Kind == FieldKind.Decimal ? 90 : 80);
                }
                else { col.Width = new DataGridLength(1.4, DataGridLengthUnitType.Star); col.MinWidth = 120; }
                break;
        }
        // The factory becomes the template's visual tree, so every row gets its own editor
        // instance.
        col.CellTemplate = new System.Windows.DataTemplate { VisualTree = ed };
        return col;
    }

    // Satır seçimi: bir editör (CheckBox/TextBox/ComboBox) odağı aldığında VEYA
    // tıklandığında o satır seçilsin — böylece satıra `×` akışı tıkla→sil çalışır.
    private static void SelectRowOf(DataGrid g, System.Windows.DependencyObject? d)
    {
        // Climbs from the clicked or focused element to its DataGridRow. Visual parents are used
        // for visuals and logical parents for content elements such as text runs, which have no
        // visual parent.
        System.Windows.DependencyObject? cur = d;
        while (cur != null && cur is not DataGridRow)
            cur = cur is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(cur)
                                                     : System.Windows.LogicalTreeHelper.GetParent(cur);
        // Assigns only when the row differs, which avoids re-raising selection for an already
        // selected item.
        if (cur is DataGridRow row && !ReferenceEquals(g.SelectedItem, row.Item))
            g.SelectedItem = row.Item;
    }
    /// <summary>
    /// PreviewMouseDown tunnels before the editor or button handles the click, so the row is
    /// already selected when a delete button runs.
    /// </summary>
    private void ChildGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        => SelectRowOf((DataGrid)sender, e.OriginalSource as System.Windows.DependencyObject);
    /// <summary>
    /// Keyboard focus reaching an editor, for example by Tab, selects its row as well.
    /// </summary>
    private void ChildGrid_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => SelectRowOf((DataGrid)sender, e.NewFocus as System.Windows.DependencyObject);

    // ── Dar ekranda yerleşim: liste üstte, form altta (XAML'a Style ile dokunmadan) ───────
    private bool? _narrow;
    private void OnSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // Widths under 860 px count as narrow. _narrow starts as null, so the first size change
        // always applies a layout.
        var narrow = ActualWidth < 860;
        // Returns when the mode has not changed, so the grid is only rearranged when crossing the
        // threshold.
        if (_narrow == narrow) return;
        _narrow = narrow;
        if (narrow)
        {
            // Narrow mode puts the list in one full-width column and moves the form card under it,
            // into row 2. The rows split height 2:3 with a 12 px gap.
            ListCol.Width = new GridLength(1, GridUnitType.Star);
            GapCol.Width = new GridLength(0);
            FormCol.Width = new GridLength(0);
            ListRow.Height = new GridLength(2, GridUnitType.Star);
            GapRow.Height = new GridLength(12);
            FormRow.Height = new GridLength(3, GridUnitType.Star);
            Grid.SetColumn(FormCard, 0); Grid.SetRow(FormCard, 2);
        }
        else
        {
            // Wide mode splits the columns 5:6 with a 14 px gap and puts the form card back in
            // column 2, row 0. Row 0 then takes all the height, because the other rows collapse to
            // zero.
            ListCol.Width = new GridLength(5, GridUnitType.Star);
            GapCol.Width = new GridLength(14);
            FormCol.Width = new GridLength(6, GridUnitType.Star);
            ListRow.Height = new GridLength(1, GridUnitType.Star);
            GapRow.Height = new GridLength(0);
            FormRow.Height = new GridLength(0);
            Grid.SetColumn(FormCard, 2); Grid.SetRow(FormCard, 0);
        }
    }

    // ── Dışarıdan erişilen öğeler ───────────────────────────────────────────────
    public System.Windows.FrameworkElement NewButton => NewBtn;
    public System.Windows.FrameworkElement SaveButton => SaveBtn;
    /// <summary>
    /// Null while the preview card is not visible, so callers cannot target a hidden element.
    /// </summary>
    public System.Windows.FrameworkElement? PreviewElement => PreviewCard.IsVisible ? PreviewCard : null;

    public void ExpandAdvanced() => AdvExpander.IsExpanded = true;

    /// <summary>Verilen kolonun karttaki editörünü (önce ana alanlar, sonra Gelişmiş) bulur.</summary>
    public System.Windows.FrameworkElement? FieldEditor(string column)
    {
        // FieldsHost is searched first. The advanced fields are searched afterwards, and only
        // when the expander content is an ItemsControl.
        var found = FindFieldIn(FieldsHost, column);
        if (found != null) return found;
        return AdvExpander.Content is ItemsControl adv ? FindFieldIn(adv, column) : null;
    }

    private static System.Windows.FrameworkElement? FindFieldIn(ItemsControl host, string column)
    {
        foreach (var item in host.Items)
        {
            // Column names match case-insensitively, and only the first matching item is used.
            if (item is FieldVM fvm && fvm.Def.Column.Equals(column, StringComparison.OrdinalIgnoreCase))
            {
                // The container is null when the item's visuals have not been generated; the
                // method then returns null rather than trying other items.
                var container = host.ItemContainerGenerator.ContainerFromItem(item);
                return container == null ? null : FirstVisible(container);
            }
        }
        return null;
    }

    private static System.Windows.FrameworkElement? FirstVisible(System.Windows.DependencyObject d)
    {
        // Depth-first search in child order that skips hidden branches and returns the first
        // editor found.
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
            // A visible TextBox, ComboBox or CheckBox counts as the editor.
            if (child is System.Windows.FrameworkElement fe && fe.Visibility == System.Windows.Visibility.Visible
                && fe is System.Windows.Controls.TextBox or System.Windows.Controls.ComboBox or System.Windows.Controls.CheckBox)
                return fe;
            // A visible Grid that directly holds a Border is returned whole, standing in for
            // editors built from several parts.
            if (child is Grid grid && grid.Visibility == System.Windows.Visibility.Visible
                && grid.Children.OfType<System.Windows.Controls.Border>().Any())
                return grid;
            // Non-UI children are always searched; UI children are searched only when visible, so
            // collapsed parts are never returned.
            if (child is not System.Windows.UIElement ui || ui.Visibility == System.Windows.Visibility.Visible)
            {
                var found = FirstVisible(child);
                if (found != null) return found;
            }
        }
        return null;
    }

    /// <summary>Anahtarı verilen alt-tablonun ızgarası (oluşturulmuşsa).</summary>
    public DataGrid? ChildGrid(string key)
    {
        foreach (var item in ChildrenHost.Items)
        {
            // Keys are compared exactly (ordinal, case-sensitive), unlike FieldEditor.
            if (item is ChildVM ch && ch.Def.Key == key)
            {
                var container = ChildrenHost.ItemContainerGenerator.ContainerFromItem(item);
                // Returns the first DataGrid inside the child's container, or keeps looking when
                // that container has not been generated.
                if (container != null) return FindChild<DataGrid>(container);
            }
        }
        return null;
    }

    public System.Windows.FrameworkElement ListElement => ListGrid;

    /// <summary>Görsel ağaçta derinlik öncelikli ilk T türündeki öğe.</summary>
    private static T? FindChild<T>(System.Windows.DependencyObject d) where T : System.Windows.DependencyObject
    {
        // Each child is tested before its own subtree is searched, so the shallowest match along
        // the first branch wins.
        for (int i = 0, n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
            if (child is T t) return t;
            if (FindChild<T>(child) is { } found) return found;
        }
        return null;
    }
}

/// <summary>Renk metni (#RRGGBB, #AARRGGBB ya da CSS adı) -> önizleme Brush.</summary>
public sealed class ColorTextToBrush : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Shared instance for code-built bindings, since the converter keeps no state.
    /// </summary>
    public static readonly ColorTextToBrush Instance = new();
    /// <summary>
    /// Non-string values reach BrushOf as null, and a missing brush becomes Transparent, so the
    /// swatch never gets a null background.
    /// </summary>
    public object Convert(object? value, Type t, object? p, System.Globalization.CultureInfo c)
        => ImageStore.BrushOf(value as string) ?? System.Windows.Media.Brushes.Transparent;
    public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c)
        => System.Windows.Data.Binding.DoNothing;
}

/// <summary>Zorunlu alan işareti: true → " *".</summary>
public sealed class MarkNotNull : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Only a boxed true yields " *"; false, null and other values yield an empty string.
    /// </summary>
    public object Convert(object? value, Type t, object? p, System.Globalization.CultureInfo c)
        => value is true ? " *" : "";
    public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c)
        => System.Windows.Data.Binding.DoNothing;
}

/// <summary>Alt tablonun türü (ChildDef.IsMap): eşleme ya da satır listesi.</summary>
public sealed class RichKindText : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Only a boxed true gives the mapping label; anything else is shown as a plain child table.
    /// </summary>
    public object Convert(object? value, Type t, object? p, System.Globalization.CultureInfo c)
        => value is true ? "nerede geçerli (eşleme)" : "alt tablo";
    public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c)
        => System.Windows.Data.Binding.DoNothing;
}

/// <summary>Alanın kaydetmedeki denetimini (FieldVM.TryGetValue) yazarken uygular: boş zorunlu alan, geçersiz sayı, fazla uzunluk.</summary>
public sealed class RequiredRule : ValidationRule
{
    /// <summary>
    /// With UpdatedValue, the rule runs after the source is updated, and WPF passes it the
    /// BindingExpression instead of the raw input.
    /// </summary>
    public RequiredRule() => ValidationStep = ValidationStep.UpdatedValue;

    /// <summary>
    /// Validation runs against the updated FieldVM, and its TryGetValue error message becomes the
    /// validation error; bindings whose item is not a FieldVM always pass.
    /// </summary>
    public override ValidationResult Validate(object? value, System.Globalization.CultureInfo cultureInfo)
        => value is System.Windows.Data.BindingExpression { DataItem: FieldVM f } && !f.TryGetValue(out _, out var error)
            ? new ValidationResult(false, error)
            : ValidationResult.ValidResult;
}
