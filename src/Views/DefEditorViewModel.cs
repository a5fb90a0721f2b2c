using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim.Views;

/// <summary>
/// Tanım ekranlarının (ModuleCatalog) ortak düzenleyicisi: liste, arama, yeni, kaydet, sil.
/// Her kayıt ve silme İşlem Geçmişi'ne "changeset" olarak yazılır ve geri alınabilir.
/// </summary>
public sealed class DefEditorViewModel : ObservableObject
{
    private const int PreviewWidth = 42;

    private readonly IHost _host;
    private readonly Dictionary<string, List<LookupItem>> _options = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _suggestions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Dictionary<string, List<LookupItem>> Options, Dictionary<string, List<string>> Suggestions)> _childLists = new();
    private bool _schemaChecked;
    private string? _schemaError;
    private bool _busy;
    private int? _editId;
    private DefRowVM? _selected;
    private string _searchText = "";
    private bool _hasSelection;
    private string _notice;
    private List<FieldVM> _fields = [];
    private List<FieldVM> _advancedFields = [];
    private List<ChildVM> _children = [];
    private FieldVM? _previewField;
    private List<PrevLine> _previewLines = [];
    private string _previewNote = "";

    public DefEditorViewModel(ModuleDef def, IHost host)
    {
        Def = def;
        _host = host;
        _notice = def.Warning ?? "";
        ListColumns = def.Fields.Where(f => f.InList).ToList();
        if (def.Explain != null) ListColumns.Add(new FieldDef { Column = "_explain", Label = "Açıklama" });
        FilteredRows = CollectionViewSource.GetDefaultView(Rows);
        // Whitespace-only search text shows every row, and the text is trimmed before matching.
        FilteredRows.Filter = o => o is DefRowVM r
            && (string.IsNullOrWhiteSpace(SearchText)
                || r.SearchText.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase));
        NewCommand = new AsyncRelayCommand(NewAsync, () => Def.CanAdd && _schemaChecked && _schemaError == null);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => HasSelection);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => HasSelection && _editId != null && Def.CanDelete);
        CopyCommand = new RelayCommand(Copy, () => HasSelection && _editId != null && Def.CanAdd);
        CancelCommand = new RelayCommand(CloseForm);
    }

    /// <summary>Ekranın tanımı.</summary>
    public ModuleDef Def { get; }
    /// <summary>Ekranın başlığı.</summary>
    public string Title => Def.Title;
    /// <summary>Tablodaki kayıtlar.</summary>
    public ObservableCollection<DefRowVM> Rows { get; } = [];
    /// <summary>Arama metnine göre süzülmüş liste.</summary>
    public ICollectionView FilteredRows { get; }
    /// <summary>Listede sütun olarak gösterilen alanlar.</summary>
    public List<FieldDef> ListColumns { get; }

    /// <summary>Liste araması; ad ve görünen sütunlarda aranır.</summary>
    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value ?? "")) FilteredRows.Refresh(); }
    }

    /// <summary>Listede seçili kayıt; seçilince formu açar.</summary>
    public DefRowVM? Selected
    {
        get => _selected;
        // Fire-and-forget: OpenAsync catches its own exceptions and reports them through
        // SetStatus. Clearing the selection (null) leaves the open form as it is.
        set { if (SetProperty(ref _selected, value) && value != null) _ = OpenAsync(value); }
    }

    /// <summary>Form açık mı (seçili kayıt ya da yeni kayıt).</summary>
    public bool HasSelection
    {
        get => _hasSelection;
        private set
        {
            if (!SetProperty(ref _hasSelection, value)) return;
            SaveCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
            CopyCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(HasPreview));
        }
    }

    /// <summary>Ekranın üstündeki uyarı: şema eksikse nedeni, yoksa tanımın uyarısı.</summary>
    public string Notice { get => _notice; private set => SetProperty(ref _notice, value); }

    /// <summary>Formun ana alanları.</summary>
    public List<FieldVM> Fields { get => _fields; private set => SetProperty(ref _fields, value); }
    /// <summary>Formun "Gelişmiş" bölümündeki alanlar.</summary>
    public List<FieldVM> AdvancedFields { get => _advancedFields; private set => SetProperty(ref _advancedFields, value); }
    /// <summary>Formun alt tabloları.</summary>
    public List<ChildVM> Children { get => _children; private set => SetProperty(ref _children, value); }

    /// <summary>Yazıcı şablonu ekranında seçili şablonun örnek adisyonla önizlemesi gösterilir mi.</summary>
    public bool HasPreview => HasSelection && _previewField != null;
    /// <summary>Önizleme satırları.</summary>
    public List<PrevLine> PreviewLines { get => _previewLines; private set => SetProperty(ref _previewLines, value); }
    /// <summary>Önizlemede doldurulamayan alanlar.</summary>
    public string PreviewNote { get => _previewNote; private set => SetProperty(ref _previewNote, value); }

    /// <summary>Boş form açar.</summary>
    public IAsyncRelayCommand NewCommand { get; }
    /// <summary>Formu kaydeder.</summary>
    public IAsyncRelayCommand SaveCommand { get; }
    /// <summary>Açık kaydı siler.</summary>
    public IAsyncRelayCommand DeleteCommand { get; }
    /// <summary>Açık kaydı aynı değerler ve alt satırlarla yeni, kaydedilmemiş bir kayda çevirir.</summary>
    public IRelayCommand CopyCommand { get; }
    /// <summary>Formu kaydetmeden kapatır.</summary>
    public IRelayCommand CancelCommand { get; }

    private SambaDb Db => _host.Db;

    /// <summary>Ekran açılınca: ilk seferde şemayı denetler; seçim listelerini ve kayıtları yeniden okur, açık form korunur.</summary>
    public async Task ActivateAsync()
    {
        // Re-entry guard: a second activation while one is still awaiting returns at once. The
        // finally block clears the flag on every path, including the early return for a schema
        // error.
        if (_busy) return;
        _busy = true;
        try
        {
            if (!_schemaChecked)
            {
                _schemaError = await Db.CheckModuleSchemaAsync(Def);
                _schemaChecked = true;
                NewCommand.NotifyCanExecuteChanged();
                if (_schemaError != null)
                {
                    Notice = _schemaError;
                    _host.SetStatus(Def.Title + ": " + _schemaError);
                }
            }
            // With a schema error, lists and rows are never loaded, and New stays disabled through
            // its CanExecute.
            if (_schemaError != null) return;
            // Lists load before rows because each DefRowVM is built with the current _options.
            await LoadListsAsync();
            await LoadRowsAsync();
            // The open record is reselected in the new list without reopening, so what is typed stays.
            if (_editId is int id)
            {
                // This writes the backing field so the Selected setter does not run OpenAsync and
                // replace the form. If the record is no longer listed, _selected becomes null
                // while the form stays open.
                _selected = Rows.FirstOrDefault(r => r.Id == id);
                OnPropertyChanged(nameof(Selected));
            }
        }
        catch (Exception ex) { _host.SetStatus(Def.Title + " okunamadı: " + ex.Message); }
        finally { _busy = false; }
    }

    private async Task LoadListsAsync()
    {
        _options.Clear();
        _suggestions.Clear();
        await FillListsAsync(Def.Fields, _options, _suggestions);
        _childLists.Clear();
        foreach (var ch in Def.Children)
        {
            // Each child table gets its own case-insensitive dictionaries, so two children with
            // the same column name do not overwrite each other's lists.
            var lists = (new Dictionary<string, List<LookupItem>>(StringComparer.OrdinalIgnoreCase), new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase));
            await FillListsAsync(ch.Fields, lists.Item1, lists.Item2);
            _childLists[ch.Key] = lists;
        }
    }

    private async Task FillListsAsync(IEnumerable<FieldDef> fields, Dictionary<string, List<LookupItem>> options, Dictionary<string, List<string>> suggestions)
    {
        foreach (var f in fields)
        {
            if (f.Kind == FieldKind.Choice)
                options[f.Column] = f.Choices.Select(c => new LookupItem(c.Item1, c.Item2)).ToList();
            else if (f.Kind == FieldKind.Lookup && f.LookupSql != null)
            {
                var list = await Db.LookupAsync(f.LookupSql);
                // Lookups get a 0 entry: labelled ZeroText if set, blank if the field is optional.
                // A required lookup with no ZeroText has no 0 entry.
                if (f.ZeroText != null) list.Insert(0, new LookupItem(0, f.ZeroText));
                else if (!f.Required) list.Insert(0, new LookupItem(0, ""));
                options[f.Column] = list;
            }
            else if (f.Kind == FieldKind.TextLookup)
                suggestions[f.Column] = f.SuggestProvider != null ? f.SuggestProvider().ToList()
                    : f.SuggestSql != null ? await Db.SuggestAsync(f.SuggestSql) : [];
        }
    }

    private async Task LoadRowsAsync()
    {
        var rows = await Db.LoadDefRowsAsync(Def);
        Rows.Clear();
        foreach (var r in rows) Rows.Add(new DefRowVM(r, Def, ListColumns, _options));
    }

    private List<FieldVM> NewFieldVMs()
    {
        var list = new List<FieldVM>();
        foreach (var f in Def.Fields)
        {
            var vm = new FieldVM(f);
            if (_options.TryGetValue(f.Column, out var opts)) vm.SetOptions(opts);
            if (_suggestions.TryGetValue(f.Column, out var sug)) vm.Suggestions = sug;
            list.Add(vm);
        }
        return list;
    }

    private ChildVM NewChildVM(ChildDef ch)
    {
        var vm = new ChildVM(ch);
        if (_childLists.TryGetValue(ch.Key, out var lists))
        {
            foreach (var (k, v) in lists.Options) vm.Options[k] = v;
            foreach (var (k, v) in lists.Suggestions) vm.Suggestions[k] = v;
        }
        return vm;
    }

    private async Task OpenAsync(DefRowVM row)
    {
        try
        {
            var fields = NewFieldVMs();
            foreach (var f in fields)
            {
                // Value source in order: LoadSql for this record, the Default of a virtual field,
                // then the loaded row's column.
                var v = f.Def.LoadSql != null ? await Db.ScalarDefAsync(f.Def.LoadSql, row.Id)
                      : f.Def.Virtual ? f.Def.Default
                      : row.Row[f.Def.Column];
                f.Load(v);
                f.ReadOnly = f.Def.ReadOnly
                    || (Def.LockNameOnEdit && f.Def.Column.Equals(Def.NameColumn, StringComparison.OrdinalIgnoreCase));
            }
            var children = new List<ChildVM>();
            foreach (var ch in Def.Children)
            {
                var vm = NewChildVM(ch);
                foreach (var r in await Db.LoadChildRowsAsync(ch, row.Id)) vm.Rows.Add(ChildRowVM.FromDb(r, ch));
                // Filling Rows is not an edit. SaveAsync sends only dirty child tables, so an
                // untouched table is left as stored.
                vm.Dirty = false;
                children.Add(vm);
            }
            // Yükleme sürerken başka bir satır seçildiyse ya da Yeni'ye basıldıysa bu form gösterilmez.
            if (!ReferenceEquals(_selected, row)) return;
            _editId = row.Id;
            ShowForm(fields, children);
        }
        catch (Exception ex) { _host.SetStatus("Kayıt açılamadı: " + ex.Message); }
    }

    private async Task NewAsync()
    {
        // _selected is cleared before the first await. An OpenAsync still loading then finds
        // _selected is not its row and discards its form.
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        try
        {
            var fields = NewFieldVMs();
            foreach (var f in fields)
            {
                var v = f.Def.Default;
                // A null DefaultSql result keeps Default. NewName then overrides both for the name
                // column.
                if (f.Def.DefaultSql != null) v = await Db.ScalarDefAsync(f.Def.DefaultSql) ?? v;
                if (!string.IsNullOrEmpty(Def.NewName) && f.Def.Column.Equals(Def.NameColumn, StringComparison.OrdinalIgnoreCase)) v = Def.NewName;
                f.Load(v);
                f.ReadOnly = f.Def.ReadOnly;
            }
            var children = new List<ChildVM>();
            foreach (var ch in Def.Children)
            {
                var vm = NewChildVM(ch);
                // Eşleme tablosu boş bırakılırsa kayıtta "Tümü" satırı eklenir; o satır önceden gösterilir.
                if (ch.IsMap) vm.Rows.Add(ChildRowVM.NewRow(ch));
                vm.Dirty = false;
                children.Add(vm);
            }
            _editId = null;
            ShowForm(fields, children);
        }
        catch (Exception ex) { _host.SetStatus("Yeni kayıt açılamadı: " + ex.Message); }
    }

    private void ShowForm(List<FieldVM> fields, List<ChildVM> children)
    {
        Fields = fields.Where(f => !f.Def.Advanced).ToList();
        AdvancedFields = fields.Where(f => f.Def.Advanced).ToList();
        Children = children;
        HasSelection = true;
        // These are raised here as well because the HasSelection setter raises nothing when the
        // form is already open. Switching from a new record to an existing one changes only
        // _editId.
        DeleteCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
        // Only the printer-template screen previews, and only its "Template" field. Null unhooks
        // any previous field and clears the preview.
        HookPreview(Def.Preview == "printerTemplate"
            ? fields.FirstOrDefault(f => f.Def.Column.Equals("Template", StringComparison.OrdinalIgnoreCase))
            : null);
    }

    private void CloseForm()
    {
        _editId = null;
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        HookPreview(null);
        Fields = [];
        AdvancedFields = [];
        Children = [];
        HasSelection = false;
    }

    private void HookPreview(FieldVM? field)
    {
        // The old field is unsubscribed so a discarded form's edits no longer re-render the
        // preview.
        if (_previewField != null) _previewField.PropertyChanged -= PreviewField_PropertyChanged;
        _previewField = field;
        if (field != null) field.PropertyChanged += PreviewField_PropertyChanged;
        RenderPreview();
    }

    private void PreviewField_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FieldVM.Text)) RenderPreview();
    }

    private void RenderPreview()
    {
        if (_previewField == null)
        {
            PreviewLines = [];
            PreviewNote = "";
        }
        else
        {
            PreviewLines = TemplatePreview.Render(_previewField.Text, PreviewWidth, out var unknown);
            // For example, unknown = [X, Y] gives "Örnekte doldurulamayan alanlar: {X}, {Y}".
            PreviewNote = unknown.Count == 0 ? "" : "Örnekte doldurulamayan alanlar: " + string.Join(", ", unknown.Select(u => "{" + u + "}"));
        }
        // HasPreview is computed from _previewField and has no setter of its own, so it is raised
        // here.
        OnPropertyChanged(nameof(HasPreview));
    }

    private FieldVM? NameField() =>
        Fields.Concat(AdvancedFields).FirstOrDefault(f => f.Def.Column.Equals(Def.NameColumn, StringComparison.OrdinalIgnoreCase));

    private string FormName() => NameField()?.Text.Trim() ?? "";

    private void Copy()
    {
        // As on a new record, only the field's own read-only flag holds; a name locked on edit is free.
        foreach (var f in Fields.Concat(AdvancedFields)) f.ReadOnly = f.Def.ReadOnly;
        // The name differs, so the unique-name check passes.
        if (NameField() is { } name) name.Text = name.Text.Trim() + " (kopya)";
        // Child rows with Id 0 are inserted under the new record.
        foreach (var ch in Children)
        {
            foreach (var r in ch.Rows) r.Id = 0;
            // Dirty makes SaveAsync send every row of every child table, including tables the user
            // never touched.
            ch.Dirty = true;
        }
        // With no id, the next save inserts a new record. Delete and Copy stay disabled until
        // then.
        _editId = null;
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        DeleteCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
    }

    private async Task SaveAsync()
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Fields.Concat(AdvancedFields))
        {
            // Validation stops at the first invalid field, and nothing is written.
            if (!f.TryGetValue(out var v, out var error)) { Warn(error, "Kaydedilemedi"); return; }
            values[f.Def.Column] = v;
        }
        var childEdits = new Dictionary<string, List<ChildEdit>>();
        foreach (var ch in Children.Where(c => c.Dirty))
        {
            var edits = new List<ChildEdit>();
            foreach (var r in ch.Rows)
            {
                // One invalid child row aborts the whole save, field values included.
                if (!r.TryGetEdit(ch.Def, ch.Options, out var edit, out var error)) { Warn(ch.Title + ": " + error, "Kaydedilemedi"); return; }
                edits.Add(edit!);
            }
            childEdits[ch.Def.Key] = edits;
        }
        var name = FormName();
        // This is read before saving because _editId is replaced with the returned id.
        var isNew = _editId == null;
        // If the backup is declined or fails, nothing is written and the form keeps its values.
        if (!await _host.EnsureBackupAsync(Def.Title)) return;
        try
        {
            var (id, changes, notes) = await Db.SaveFormAsync(Def, values, _editId, childEdits, default);
            var extra = notes.Count == 0 ? "" : " " + string.Join(" ", notes);
            // No change means no audit entry, no reload, and _editId stays as it was.
            if (changes.IsEmpty)
            {
                _host.SetStatus("Değişiklik yok." + extra);
                return;
            }
            AuditLog.Write($"{Def.Title}: {(isNew ? "eklendi" : "değiştirildi")}", name, undoable: true,
                inverseAction: "changeset", inverseData: changes);
            // A newly inserted record keeps its id, so a later save updates it instead of
            // inserting again.
            _editId = id;
            var note = await _host.AfterWriteAsync(Def.NeedsCacheRefresh);
            await LoadRowsAsync();
            var row = Rows.FirstOrDefault(r => r.Id == id);
            // Assigning Selected reopens the form from the database through OpenAsync. If the
            // saved record is not in the reloaded list, the form closes.
            if (row != null) Selected = row;
            else CloseForm();
            _host.SetStatus($"✓ {name} kaydedildi (geri alınabilir).{extra} {note}");
        }
        catch (Exception ex)
        {
            _host.SetStatus("Kaydedilemedi: " + ex.Message);
            Warn(ex.Message, "Kaydedilemedi");
        }
    }

    private async Task DeleteAsync()
    {
        if (_editId is not int id) return;
        var name = FormName();
        try
        {
            var info = await Db.DescribeDeleteAsync(Def, id);
            // A reply starting with "ENGEL:" means the record is in use. The text after the prefix
            // is shown and no deletion is offered.
            if (info.StartsWith("ENGEL:", StringComparison.Ordinal))
            {
                Warn($"\"{name}\" silinemez, çünkü kullanımda:{info["ENGEL:".Length..]}", "Silinemez");
                return;
            }
            // An empty description shows only the question.
            if (MessageBox.Show($"\"{name}\" silinsin mi?" + (info.Length == 0 ? "" : "\n\n" + info)
                    + "\n\nİşlem Geçmişi'nden geri alınabilir.", "Sil",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // The backup comes after confirmation, so a cancelled prompt never triggers one.
            if (!await _host.EnsureBackupAsync(Def.Title + " silme")) return;
            var changes = await Db.DeleteDefAsync(Def, id);
            AuditLog.Write($"{Def.Title}: silindi", name, undoable: true, inverseAction: "changeset", inverseData: changes);
            // The form closes before the reload so the deleted record is not left open for
            // editing.
            CloseForm();
            var note = await _host.AfterWriteAsync(Def.NeedsCacheRefresh);
            await LoadRowsAsync();
            _host.SetStatus($"✓ {name} silindi (geri alınabilir). {note}");
        }
        catch (Exception ex)
        {
            _host.SetStatus("Silinemedi: " + ex.Message);
            Warn(ex.Message, "Silinemedi");
        }
    }

    private static void Warn(string text, string caption) =>
        MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
}
