/*
 * Builds the view models for editing definition rows. DefRowVM turns a stored row into cached
 * display strings and one search text. FieldVM holds the two-way editing state of a single field:
 * it loads a database value as text, a bool or a selected option, and parses it back with
 * validation. ChildVM and ChildRowVM edit a child table as an ordered list of loosely typed rows
 * and track whether anything changed. Decimals are edited as tr-TR text and read back by TryDec,
 * and validation failures come back as a false result with a message.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim.Views;

/// <summary>Liste satırı — zaten önbelleğe alınmış etiketlerle.</summary>
public sealed class DefRowVM
{
    /// <summary>
    /// Keys are column names compared case-insensitively, so the indexer finds "Price" and "price"
    /// alike.
    /// </summary>
    readonly Dictionary<string, string> _display = new(StringComparer.OrdinalIgnoreCase);

    public DefRowVM(DefRow row, ModuleDef def, List<FieldDef> cols, Dictionary<string, List<LookupItem>> lookups)
    {
        Row = row;
        // A null name column becomes an empty string.
        Name = Convert.ToString(row[def.NameColumn]) ?? "";
        // Each listed column is formatted once here, so list rendering and searching never
        // reformat the row. The pseudo-column "_explain" is filled from the module's Explain
        // delegate instead of from a stored value, and gives "" when there is no delegate.
        foreach (var f in cols)
            _display[f.Column] = f.Column == "_explain"
                ? def.Explain?.Invoke(row) ?? ""
                : FieldVM.Display(f, row[f.Column], lookups.GetValueOrDefault(f.Column));
        // The name is put first and every cached display string follows, joined by spaces, so one
        // text search covers all visible columns.
        SearchText = string.Join(" ", _display.Values.Prepend(Name));
    }

    public DefRow Row { get; }
    public int Id => Row.Id;
    public string Name { get; }
    /// <summary>Arama için — birleşmiş metin.</summary>
    public string SearchText { get; }
    /// <summary>
    /// A column that was not in the list passed to the constructor reads as an empty string, not as
    /// an error.
    /// </summary>
    public string this[string col] => _display.TryGetValue(col, out var v) ? v : "";
}

/// <summary>Tek alanın durumu — UI'ın iki yönlü bağlandığı şey.</summary>
public sealed class FieldVM : ObservableObject
{
    public FieldDef Def { get; }
    public FieldVM(FieldDef def) => Def = def;

    /// <summary>
    /// Required fields get " *" appended, so "Ad" becomes "Ad *".
    /// </summary>
    public string Label => Def.Label + (Def.Required ? " *" : "");
    public string Section => Def.Section;
    public bool HasSection => !string.IsNullOrEmpty(Def.Section);
    public string Help => Def.Help;
    public bool HasHelp => !string.IsNullOrWhiteSpace(Def.Help);

    /// <summary>
    /// Kind flags for the editor; Int and Decimal count both as text boxes and as numbers, while
    /// TextLookup sets only IsTextLookup and is not part of IsPlainText.
    /// </summary>
    public bool IsTextBox => Def.Kind is FieldKind.Text or FieldKind.Int or FieldKind.Decimal;
    public bool IsMulti   => Def.Kind == FieldKind.MultiLine;
    public bool IsCode    => Def.Kind == FieldKind.Code;
    public bool IsBool    => Def.Kind == FieldKind.Bool;
    public bool IsColor   => Def.Kind == FieldKind.Color;
    public bool IsCombo   => Def.Kind is FieldKind.Lookup or FieldKind.Choice;
    public bool IsTextLookup => Def.Kind == FieldKind.TextLookup;
    public bool IsNumber  => Def.Kind is FieldKind.Int or FieldKind.Decimal;
    /// <summary>Metin kutusuyla düzenlenen alan (metin, sayı, renk, çok satırlı, kod).</summary>
    public bool IsPlainText => IsTextBox || IsColor || IsMulti || IsCode;
    /// <summary>Birden çok satır alan metin (çok satırlı ya da kod).</summary>
    public bool IsLines => IsMulti || IsCode;

    // ---- atama alanları (kind'a göre biri dolu) ----
    bool _readOnly;
    public bool ReadOnly { get => _readOnly; set => SetProperty(ref _readOnly, value); }

    string _text = "";
    /// <summary>
    /// Null is stored as "", and ColorBrush is raised only when the text really changed, because
    /// the preview brush is derived from Text.
    /// </summary>
    public string Text { get => _text; set { if (SetProperty(ref _text, value ?? "")) OnPropertyChanged(nameof(ColorBrush)); } }
    public bool Bool { get => _bool; set => SetProperty(ref _bool, value); }
    bool _bool;
    public LookupItem? SelectedOption { get => _selectedOption; set => SetProperty(ref _selectedOption, value); }
    LookupItem? _selectedOption;

    public List<LookupItem> Options { get; private set; } = [];
    /// <summary>
    /// Load matches stored ids against this list, so options must be set before Load, or the value
    /// falls back to a placeholder option.
    /// </summary>
    public void SetOptions(List<LookupItem> options) { Options = options; OnPropertyChanged(nameof(Options)); }

    /// <summary>Düzenlenebilir gruplarda önerilen değerler.</summary>
    public List<string> Suggestions { get; set; } = [];

    /// <summary>Renk paleti — ImageStore.Palette'ten.</summary>
    public IReadOnlyList<PaletteColor> Palette { get; } = ImageStore.Palette
        .Select(p => new PaletteColor(p.HtmlColor, p.Hex)).ToList();

    /// <summary>Metin alanının önizleme rengi — #RRGGBB okunursa boyanır.</summary>
    public System.Windows.Media.Brush ColorBrush => ImageStore.BrushOf(Text) ?? System.Windows.Media.Brushes.Transparent;

    /// <summary>
    /// Turkish culture uses a comma for decimals and a dot for thousands, and it is used both for
    /// decimal display and for parsing integers.
    /// </summary>
    static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>Ondalık alanın düzenleme biçimi: saklanan her basamak, sondaki sıfırlar olmadan.</summary>
    internal const string DecimalFormat = "0.############################";

    /// <summary>Veritabanı değerini yükle.</summary>
    public void Load(object? v)
    {
        switch (Def.Kind)
        {
            case FieldKind.Bool:
                // A null database value loads as false.
                Bool = v != null && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
                break;
            case FieldKind.Lookup or FieldKind.Choice:
                // Null maps to id 0, which then matches a 0 option if the list has one.
                int id = v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
                var match = Options.FirstOrDefault(o => o.Id == id);
                // Eşleşme yoksa ve değer varsa, değeri gösteren bir seçenek eklenir.
                if (match == null && v != null)
                {
                    // The placeholder text depends on the kind: a Choice value reads "Değer 5 (…)"
                    // and a missing Lookup reads "#5 (bulunamadı)". Options is replaced by a new
                    // list rather than changed in place, and then raised, so bound views pick up
                    // the added item.
                    match = new LookupItem(id, Def.Kind == FieldKind.Choice ? $"Değer {id} (SambaPOS'ta ayarlanır)" : $"#{id} (bulunamadı)");
                    Options = Options.Append(match).ToList();
                    OnPropertyChanged(nameof(Options));
                }
                SelectedOption = match;
                break;
            case FieldKind.Decimal:
                // Every stored decimal place is shown and trailing zeros are dropped, so 12.50 is
                // shown as "12,5" and 12.345 as "12,345"; saving the text again stores the same value.
                Text = v == null ? "" : Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString(DecimalFormat, TR);
                break;
            default:
                // Other kinds, including Int, Code and TextLookup, are loaded as invariant-culture
                // text.
                Text = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                break;
        }
    }

    /// <summary>Girdiyi doğrula + ayrıştır. Hata varsa mesajını yazar.</summary>
    public bool TryGetValue(out object? value, out string error)
    {
        value = null;
        error = "";
        switch (Def.Kind)
        {
            case FieldKind.Bool:
                value = Bool;
                return true;

            case FieldKind.Lookup or FieldKind.Choice:
                // An option is treated as empty when none is selected, or when a Lookup has id 0
                // and no ZeroText to label that 0. For a Choice, 0 is a real value.
                if (SelectedOption is null || (SelectedOption.Id == 0 && Def.ZeroText is null && Def.Kind == FieldKind.Lookup))
                {
                    if (Def.Required) { error = $"'{Def.Label}' seçilmeli."; return false; }
                    // An empty, optional value is saved as null for nullable lookups and as 0
                    // otherwise.
                    value = Def.NullableLookup ? null : 0;
                    return true;
                }
                // A selected 0 still becomes null when the lookup is nullable, for example a
                // Lookup whose 0 is labelled by ZeroText.
                value = SelectedOption.Id == 0 && Def.NullableLookup ? null : (object)SelectedOption.Id;
                return true;

            case FieldKind.Int:
            {
                string s = Text.Trim();
                // An empty optional integer is saved as 0, not null.
                if (s.Length == 0) { if (Def.Required) { error = $"'{Def.Label}' boş bırakılamaz."; return false; } value = 0; return true; }
                // Integer styles allow surrounding spaces and a sign but no group separators, so
                // "1.000" is rejected.
                if (!int.TryParse(s, NumberStyles.Integer, TR, out int i)) { error = $"'{Def.Label}' tam sayı olmalı."; return false; }
                // && binds tighter than ||, so each bound is checked only when it is set. A
                // missing bound prints as empty in the message, as in "'Adet' –10 arasında
                // olmalı.".
                if (Def.Min is { } mn && i < mn || Def.Max is { } mx && i > mx)
                { error = $"'{Def.Label}' {Def.Min}–{Def.Max} arasında olmalı."; return false; }
                value = i;
                return true;
            }
            case FieldKind.Decimal:
            {
                // Currency and percent signs are stripped first, so "₺ 12,50" and "18%" parse as
                // 12.50 and 18.
                string s = Text.Trim().Replace("₺", "").Replace("%", "").Trim();
                if (s.Length == 0) { if (Def.Required) { error = $"'{Def.Label}' boş bırakılamaz."; return false; } value = 0m; return true; }
                if (!TryDec(s, out decimal d)) { error = $"'{Def.Label}' sayı olmalı (ör. 12,50)."; return false; }
                if (Def.Min is { } mn && d < mn || Def.Max is { } mx && d > mx)
                { error = $"'{Def.Label}' {Def.Min}–{Def.Max} arasında olmalı."; return false; }
                value = d;
                return true;
            }
            default:
            {
                // Kod ve çok satırlı alanlar kırpılmaz. Boş kontrolü trim edilmiş.
                string s = Def.Kind is FieldKind.Code or FieldKind.MultiLine ? Text : Text.Trim();
                if (s.Trim().Length == 0)
                {
                    if (Def.Required) { error = $"'{Def.Label}' boş bırakılamaz."; return false; }
                    // EmptyAsEmptyString decides whether an empty optional text is stored as "" or
                    // as null.
                    value = Def.EmptyAsEmptyString ? "" : null;
                    return true;
                }
                if (Def.MaxLength > 0 && s.Length > Def.MaxLength)
                { error = $"'{Def.Label}' en fazla {Def.MaxLength} karakter olabilir."; return false; }
                // Kod ve notlarda satır sonu Windows biçimi.
                if (Def.Kind is FieldKind.Code or FieldKind.MultiLine) s = s.Replace("\r\n", "\n").Replace("\n", "\r\n");
                value = s;
                return true;
            }
        }
    }

    /// <summary>"1.234,50" ile "1234.50" — son görülen ayraç ondalık ayracı sayılır.</summary>
    public static bool TryDec(string s, out decimal d)
    {
        // Spaces are removed first, so "1 234,5" works.
        s = s.Replace(" ", "");
        int lc = s.LastIndexOf(',');
        int ld = s.LastIndexOf('.');
        // Whichever separator appears last is the decimal one. In "1.234,50" the comma is at index
        // 5 and the dot at 1, so the dot is removed and the comma becomes a point: 1234.50. With
        // no separator both indexes are -1 and dot is assumed. A single "1,234" is read as 1.234,
        // not 1234.
        char dec = lc > ld ? ',' : '.';
        char thou = dec == ',' ? '.' : ',';
        s = s.Replace(thou.ToString(), "").Replace(dec, '.');
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d);
    }

    /// <summary>
    /// Produces the short read-only text for list cells. Unlike Load it does not fill in editable
    /// values.
    /// </summary>
    public static string Display(FieldDef f, object? v, List<LookupItem>? options)
    {
        // Null shows ZeroText only for a Lookup that defines it, and is blank for everything else.
        if (v == null) return f.Kind == FieldKind.Lookup && f.ZeroText != null ? f.ZeroText : "";
        switch (f.Kind)
        {
            case FieldKind.Bool:
                return Convert.ToBoolean(v, CultureInfo.InvariantCulture) ? "✓" : "";
            case FieldKind.Lookup or FieldKind.Choice:
                int id = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                // An id missing from the options shows as "#7", and a missing 0 shows as blank.
                return options?.FirstOrDefault(o => o.Id == id)?.Name ?? (id == 0 ? "" : $"#{id}");
            case FieldKind.Decimal:
                decimal d = Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                // Uses grouping and at most two decimals, so 1234.5 shows as "1.234,5", while
                // editing keeps every digit.
                return d.ToString("#,##0.##", TR);
            default:
                string s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                // Line breaks become spaces and long text is cut to 120 characters plus an
                // ellipsis, so each cell stays on one line.
                s = s.Replace("\r", " ").Replace("\n", " ");
                return s.Length > 120 ? s[..120] + "…" : s;
        }
    }
}

/// <summary>Bir alt tablo bölümü (menü ürünleri, modifier grupları…).</summary>
public sealed class ChildVM : ObservableObject
{
    public ChildDef Def { get; }
    public ObservableCollection<ChildRowVM> Rows { get; } = [];

    /// <summary>Seçim alanlarının seçenekleri, sütun adına göre.</summary>
    public Dictionary<string, List<LookupItem>> Options { get; } = [];

    /// <summary>Önerilen değerler (grup adları, yetki isimleri…).</summary>
    public Dictionary<string, List<string>> Suggestions { get; } = [];

    public ChildVM(ChildDef def)
    {
        Def = def;
        // Any add, remove or move marks the section dirty and raises Count. Rows added later also
        // get an edit hook, so a change to one of their cells marks it dirty too.
        Rows.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (ChildRowVM r in e.NewItems) r.Changed += () => Dirty = true;
            Dirty = true;
            OnPropertyChanged(nameof(Count));
        };
        // The new row is added before it is selected, so the collection hook is already attached
        // when the selection changes.
        AddCommand = new RelayCommand(() =>
        {
            var r = ChildRowVM.NewRow(Def);
            Rows.Add(r);
            Selected = r;
        });
        RemoveCommand = new RelayCommand(() => { if (Selected != null) Rows.Remove(Selected); },
            () => Selected != null);
        // Up and Down are only enabled when there is a sort column. Moving past either end is
        // ignored inside Move.
        UpCommand = new RelayCommand(() => Move(-1), () => Selected != null && Def.SortColumn != null);
        DownCommand = new RelayCommand(() => Move(+1), () => Selected != null && Def.SortColumn != null);
    }

    public string Title => Def.Title;
    public string? Help => Def.Help;
    public bool CanSort => Def.SortColumn != null;
    public int Count => Rows.Count;

    bool _dirty;
    public bool Dirty { get => _dirty; set => SetProperty(ref _dirty, value); }

    ChildRowVM? _selected;
    public ChildRowVM? Selected
    {
        get => _selected;
        // The three commands depend on Selected, so their CanExecute state is refreshed on every
        // real change.
        set { if (SetProperty(ref _selected, value)) { RemoveCommand.NotifyCanExecuteChanged(); UpCommand.NotifyCanExecuteChanged(); DownCommand.NotifyCanExecuteChanged(); } }
    }

    public IRelayCommand AddCommand { get; }
    public IRelayCommand RemoveCommand { get; }
    public IRelayCommand UpCommand { get; }
    public IRelayCommand DownCommand { get; }

    void Move(int dir)
    {
        if (Selected == null || Def.SortColumn == null) return;
        // j is the target index; for example, moving the third row up gives i = 2 and j = 1.
        int i = Rows.IndexOf(Selected), j = i + dir;
        if (j < 0 || j >= Rows.Count) return;
        var sel = Selected;
        Rows.Move(i, j);
        // After a move, every row is renumbered to 10, 20, 30 and so on in list order. Each
        // assignment goes through the indexer, which fires the row's Changed.
        for (int k = 0; k < Rows.Count; k++) Rows[k][Def.SortColumn] = (k + 1) * 10;
        // The captured row is put back as the selection after the move and renumbering. If
        // Selected still holds that row, the setter changes nothing.
        Selected = sel;
        Dirty = true;
    }
}

public sealed class ChildRowVM : INotifyPropertyChanged
{
    public int Id { get; set; }
    /// <summary>
    /// Cell values keyed case-insensitively by column name, holding edit-form values (bool, int id
    /// or text) rather than database types.
    /// </summary>
    readonly Dictionary<string, object?> _v = new(StringComparer.OrdinalIgnoreCase);

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? Changed;
    public object? this[string col]
    {
        get => _v.TryGetValue(col, out var x) ? x : null;
        // "Item[]" is the property name WPF listens to for indexer bindings. Changed lets the
        // owning ChildVM mark itself dirty.
        set { _v[col] = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]")); Changed?.Invoke(); }
    }

    public static ChildRowVM FromDb(DefRow r, ChildDef ch)
    {
        var vm = new ChildRowVM { Id = r.Id };
        // Writes go straight to the dictionary, so loading raises neither PropertyChanged nor
        // Changed and does not mark the section dirty.
        foreach (var f in ch.Fields) vm._v[f.Column] = ToEdit(f, r[f.Column]);
        // A sort column that is not an edited field still gets a null entry, so the row always has
        // the key.
        if (ch.SortColumn != null && !vm._v.ContainsKey(ch.SortColumn)) vm._v[ch.SortColumn] = null;
        return vm;
    }

    /// <summary>Yeni satır: alanın varsayılanı, yoksa InsertDefaults değeri.</summary>
    public static ChildRowVM NewRow(ChildDef ch)
    {
        var vm = new ChildRowVM { Id = 0 };
        foreach (var f in ch.Fields)
            vm._v[f.Column] = ToEdit(f, f.Default ?? (ch.InsertDefaults.TryGetValue(f.Column, out var d) ? d : null));
        return vm;
    }

    /// <summary>
    /// Bool becomes a bool and Lookup or Choice an int id, with 0 for null. Decimal becomes tr-TR
    /// text with every stored digit, as in FieldVM.Load. Every other kind, Int included, becomes
    /// invariant text.
    /// </summary>
    static object? ToEdit(FieldDef f, object? v) => f.Kind switch
    {
        FieldKind.Bool => v != null && Convert.ToBoolean(v, CultureInfo.InvariantCulture),
        FieldKind.Lookup or FieldKind.Choice => v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture),
        FieldKind.Decimal => v == null ? "" : Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString(FieldVM.DecimalFormat, CultureInfo.GetCultureInfo("tr-TR")),
        _ => v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    /// <summary>Satırı doğrular ve kayda hazır değerlere çevirir.</summary>
    public bool TryGetEdit(ChildDef ch, Dictionary<string, List<LookupItem>> options, out ChildEdit? edit, out string error)
    {
        edit = null; error = "";
        var map = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in ch.Fields)
        {
            object? v = this[f.Column];
            switch (f.Kind)
            {
                case FieldKind.Bool:
                    // Anything that is not a boxed true, including null or text, saves as false.
                    map[f.Column] = v is bool b && b;
                    break;
                case FieldKind.Lookup or FieldKind.Choice:
                {
                    int id = v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
                    if (id == 0 && f.Required) { error = $"'{f.Label}' seçilmeli."; return false; }
                    map[f.Column] = (id == 0 && f.NullableLookup) ? null : (object?)id;
                    break;
                }
                case FieldKind.Int:
                {
                    string t = (Convert.ToString(v) ?? "").Trim();
                    // Empty Int and Decimal cells save as 0 here, whatever Required says.
                    if (t.Length == 0) { map[f.Column] = 0; break; }
                    if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.GetCultureInfo("tr-TR"), out int i)) { error = $"'{f.Label}' tam sayı olmalı."; return false; }
                    map[f.Column] = i;
                    break;
                }
                case FieldKind.Decimal:
                {
                    string t = (Convert.ToString(v) ?? "").Trim();
                    if (t.Length == 0) { map[f.Column] = 0m; break; }
                    if (!FieldVM.TryDec(t, out decimal d)) { error = $"'{f.Label}' sayı olmalı (ör. 10,50)."; return false; }
                    map[f.Column] = d;
                    break;
                }
                default:
                {
                    // Unlike FieldVM.TryGetValue, every text kind is trimmed here, code and
                    // multi-line included, and no line-break conversion is applied.
                    string t = (Convert.ToString(v) ?? "").Trim();
                    if (t.Length == 0 && f.Required) { error = $"'{f.Label}' boş bırakılamaz."; return false; }
                    map[f.Column] = t.Length == 0 ? (f.EmptyAsEmptyString ? "" : null) : t;
                    break;
                }
            }
        }
        // The sort value is copied only when it is an int, which Move writes. Values loaded from
        // the database are text or null and are not copied by this line.
        if (ch.SortColumn != null && this[ch.SortColumn] is int sIdx) map[ch.SortColumn] = sIdx;
        edit = new ChildEdit { Id = Id, Values = map };
        return true;
    }
}

/// <summary>
/// An editable label and value pair with change notification. A null Value is stored as "". Multi
/// and Hint are fixed when the object is created.
/// </summary>
public sealed class EntityFieldEdit : ObservableObject
{
    public string Label { get; init; } = "";
    string _value = "";
    public string Value { get => _value; set => SetProperty(ref _value, value ?? ""); }
    public bool Multi { get; init; }
    public string? Hint { get; init; }
}
