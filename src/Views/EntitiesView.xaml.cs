/*
 * A WPF view and its view model let the user browse and edit records of one entity type at a time.
 * When the view becomes visible it calls ActivateAsync, which reads the type list once and picks a
 * starting type. Changing SelectedType, or pausing for 400 ms after typing in Search, runs
 * LoadAsync to refill Rows. Picking a row opens the form through OpenForm, and the New command
 * opens a blank form; both fill Fields through BuildFields. SaveAsync and DeleteAsync write
 * through the host's database, log the change and reload the rows, with _editId marking which
 * record the form holds.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim.Views;
public partial class EntitiesView : UserControl
{
    public EntitiesView()
    {
        InitializeComponent();
        // IsVisibleChanged fires both when the view is shown and when it is hidden. Only a view
        // that becomes visible with an EntitiesViewModel as its data context activates it, so
        // every return to the view reloads the rows.
        IsVisibleChanged += async (_, _) =>
        { if (IsVisible && DataContext is EntitiesViewModel vm) await vm.ActivateAsync(); };
    }

    // Dar alan: form alt satıra iner, tablo üsttekini korur.
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 860 pixels the columns become 1 star, 0 and 0, and the rows split 2:3 with a
        // 12-pixel gap. Above it the columns split 5 star, 14 pixels and 5 star, and rows 1 and 2
        // collapse to zero.
        var dar = ActualWidth < 860;
        C0.Width = dar ? new GridLength(1, GridUnitType.Star) : new GridLength(5, GridUnitType.Star);
        C1.Width = dar ? new GridLength(0) : new GridLength(14);
        C2.Width = dar ? new GridLength(0) : new GridLength(5, GridUnitType.Star);
        R0.Height = dar ? new GridLength(2, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
        R1.Height = dar ? new GridLength(12) : new GridLength(0);
        R2.Height = dar ? new GridLength(3, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(FormCard, dar ? 0 : 2);
        Grid.SetRow(FormCard, dar ? 2 : 0);
    }
}

/// <summary>Genel varlık düzenleyicisi.</summary>
public sealed class EntitiesViewModel : ObservableObject
{
    private readonly IHost _host;
    /// <summary>
    /// Each Search change restarts this timer, so the rows reload only once typing has paused for
    /// 400 ms.
    /// </summary>
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private bool _loaded;
    private EntityTypeInfo? _type;
    private EntityRow? _selected;
    /// <summary>
    /// Id of the record open in the form. Null means the form holds a new, unsaved record, or no
    /// record at all.
    /// </summary>
    private int? _editId;
    private bool _hasForm;

    public ObservableCollection<EntityTypeInfo> Types { get; } = [];
    public ObservableCollection<EntityRow> Rows { get; } = [];
    public ObservableCollection<EntityFieldEdit> Fields { get; } = [];

    private string _search = "";
    private string _countText = "";
    private string _formTitle = "";
    private string _editName = "";
    private string _editNotes = "";

    public EntitiesViewModel(IHost host)
    {
        _host = host;
        // The timer stops itself before loading, so one pause in typing produces exactly one
        // reload.
        _searchDelay.Tick += async (_, _) => { _searchDelay.Stop(); await LoadAsync(); };
        NewCommand = new RelayCommand(NewForm, () => SelectedType is not null);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => HasForm);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => HasForm);
    }
    public IRelayCommand NewCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }

    public EntityTypeInfo? SelectedType
    {
        get => _type;
        // Changing the type closes the form and starts a reload without awaiting it. LoadAsync
        // reports its own errors through the status line.
        set { if (SetProperty(ref _type, value)) { NewCommand.NotifyCanExecuteChanged(); HasForm = false; _ = LoadAsync(); } }
    }
    public string Search
    {
        get => _search;
        set { if (SetProperty(ref _search, value)) { _searchDelay.Stop(); _searchDelay.Start(); } }
    }
    public string CountText { get => _countText; set => SetProperty(ref _countText, value); }
    public EntityRow? Selected
    {
        get => _selected;
        // Setting the selection to null leaves the form open; only a non-null row opens it.
        set { if (SetProperty(ref _selected, value) && value is not null) OpenForm(value); }
    }
    public bool HasForm
    {
        get => _hasForm;
        set { if (SetProperty(ref _hasForm, value)) { SaveCommand.NotifyCanExecuteChanged(); DeleteCommand.NotifyCanExecuteChanged(); } }
    }
    public string FormTitle { get => _formTitle; set => SetProperty(ref _formTitle, value); }
    /// <summary>
    /// A null coming from a binding is stored as an empty string, so the editors never hold null.
    /// </summary>
    public string EditName { get => _editName; set => SetProperty(ref _editName, value ?? ""); }
    public string EditNotes { get => _editNotes; set => SetProperty(ref _editNotes, value ?? ""); }
    /// <summary>
    /// Uses the type's PrimaryField when it is non-empty and a generic "Ad *" label otherwise.
    /// LoadAsync raises the change for this property because it depends on SelectedType.
    /// </summary>
    public string NameLabel => SelectedType is { PrimaryField.Length: > 0 } t ? t.PrimaryField + " (kaydın adı) *" : "Ad *";

    public async Task ActivateAsync()
    {
        // After the first activation that reads the types only the rows reload; the type list is
        // read once and the current selection is kept.
        if (_loaded) { await LoadAsync(); return; }
        // The flag is set before the await, so an activation that arrives during the read only
        // reloads rows. A failed read clears the flag again so the next activation retries.
        _loaded = true;
        try
        {
            Types.Clear();
            foreach (var t in await _host.Db.GetEntityTypesAsync())
                Types.Add(t);
            // The first type whose name contains "Müşteri" (case-insensitive in the current
            // culture) is preferred. Otherwise the type with the highest Count is chosen, or null
            // if the list is empty. Assigning the property triggers LoadAsync.
            SelectedType = Types.FirstOrDefault(t => t.Name.Contains("Müşteri", StringComparison.CurrentCultureIgnoreCase))
                           ?? Types.OrderByDescending(t => t.Count).FirstOrDefault();
        }
        catch (Exception ex) { _loaded = false; _host.SetStatus("Varlık tipleri okunamadı: " + ex.Message); }
    }

    private async Task LoadAsync()
    {
        if (SelectedType is null) return;
        try
        {
            // The edited record's id is captured before the rows are replaced, so the same record
            // can be selected again afterwards.
            var keep = _editId;
            var list = await _host.Db.SearchEntitiesAsync(SelectedType.Id, Search);
            Rows.Clear();
            foreach (var r in list) Rows.Add(r);
            // For example, 120 rows from a type whose Count is 500 show "120 kayıt (toplam 500)".
            // 300 or more rows show a hint to narrow the search instead.
            CountText = list.Count >= 300 ? "İlk 300 kayıt gösteriliyor; aramayla daraltın."
                : $"{list.Count} kayıt" + (SelectedType.Count > list.Count ? $" (toplam {SelectedType.Count})" : "");
            OnPropertyChanged(nameof(NameLabel));
            if (keep is int k)
            {
                var again = Rows.FirstOrDefault(r => r.Id == k);
                // The backing field is written directly so the row is highlighted again without
                // running the setter's OpenForm, which would overwrite unsaved edits in the form.
                if (again is not null) { _selected = again; OnPropertyChanged(nameof(Selected)); }
            }
        }
        catch (Exception ex) { _host.SetStatus("Kayıtlar okunamadı: " + ex.Message); }
    }

    /// <summary>
    /// Creates one editor per field of the selected type, in the type's field order. SaveAsync
    /// pairs values back to field names by that same index.
    /// </summary>
    private void BuildFields(EntityRow? row)
    {
        Fields.Clear();
        if (SelectedType is null) return;
        // Each editor starts with the row's stored value, or with an empty string for a new form.
        // A field type of 1 sets Multi.
        foreach (var f in SelectedType.Fields)
            Fields.Add(new EntityFieldEdit
            {
                Label = f.Name + (f.Hidden ? " (gizli alan)" : ""),
                Multi = f.FieldType == 1,
                Hint = string.IsNullOrWhiteSpace(f.Format) ? null : "Biçim: " + f.Format,
                Value = row?.Get(f.Name) ?? ""
            });
    }

    private void OpenForm(EntityRow row)
    {
        _editId = row.Id;
        // Turkish culture maps i to İ when uppercasing, unlike the invariant culture.
        FormTitle = row.Name.ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
        EditName = row.Name;
        EditNotes = row.Notes;
        BuildFields(row);
        HasForm = true;
        DeleteCommand.NotifyCanExecuteChanged();
    }

    private void NewForm()
    {
        _editId = null;
        // The selection is cleared through the field so the setter does not reopen a form. The
        // notification then updates the list.
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        FormTitle = "YENİ " + SelectedType?.EntityName.ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
        EditName = "";
        EditNotes = "";
        BuildFields(null);
        HasForm = true;
        DeleteCommand.NotifyCanExecuteChanged();
    }

    private async Task SaveAsync()
    {
        if (SelectedType is null) return;
        // The value for the i-th field is read from the i-th editor. If Fields has fewer entries
        // than the type's fields, the missing values become null.
        var fields = SelectedType.Fields.Select((f, i) => (f.Name, Fields.ElementAtOrDefault(i)?.Value))
                                .ToDictionary(x => x.Name, x => x.Value);
        try
        {
            // Whether the record is new is captured before the save, because _editId is replaced
            // by the returned id.
            var isNew = _editId is null;
            var (id, change) = await _host.Db.SaveEntityAsync(_editId, SelectedType.Id, EditName, fields, EditNotes);
            // The audit log gets an entry only when the change set is non-empty, so saving an
            // unchanged record logs nothing.
            if (!change.IsEmpty)
                AuditLog.Write($"{SelectedType.Name}: {(isNew ? "eklendi" : "değiştirildi")}", EditName.Trim(),
                    true, "changeset", change);
            // After a new record is saved, the form refers to it. The following LoadAsync then
            // selects it again, and later saves update it instead of adding another record.
            _editId = id;
            var note = await _host.AfterWriteAsync(true);
            await LoadAsync();
            _host.SetStatus($"✓ {EditName.Trim()} kaydedildi. {note}");
        }
        catch (Exception ex)
        {
            _host.SetStatus("Kaydedilemedi: " + ex.Message);
            MessageBox.Show(ex.Message, "Kaydedilemedi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task DeleteAsync()
    {
        if (_editId is not int id) return;
        // Choosing Cancel or closing the dialog leaves the record untouched.
        if (MessageBox.Show($"\"{EditName}\" silinsin mi?\n\nİşlem Geçmişi'nden geri alınabilir.", "Sil",
            MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        try
        {
            var change = await _host.Db.DeleteEntityAsync(id);
            AuditLog.Write($"{SelectedType?.Name}: silindi", EditName, true, "changeset", change);
            // The form is closed and the id cleared before reloading, so LoadAsync does not try to
            // select the deleted record again.
            HasForm = false;
            _editId = null;
            var note = await _host.AfterWriteAsync(true);
            await LoadAsync();
            _host.SetStatus("✓ Silindi (geri alınabilir). " + note);
        }
        catch (Exception ex)
        {
            _host.SetStatus("Silinemedi: " + ex.Message);
            MessageBox.Show(ex.Message, "Silinemedi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
