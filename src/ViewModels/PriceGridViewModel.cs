/*
 * Shows prices as a grid with one PriceRowVM per portion and one column per tag, loaded from
 * _host.Db.GetPriceGridAsync. Each row keeps the originally loaded text and the edited text per
 * tag. Every edit raises Changed, which makes the grid recount changed cells into DirtyCount and
 * so enables saving. SaveAsync parses every changed cell, asks the host for a backup, writes the
 * batch, logs it with its changeset and reloads, which also resets the edit state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;
using EvvoBex.Yonetim.Views;

namespace EvvoBex.Yonetim.ViewModels;

/// <summary>
/// Tablodaki bir porsiyon satırı: her fiyat listesi için düzenlenebilir bir fiyat metni tutar
/// ve ilk okunan değerle karşılaştırıp değişenleri verir.
/// </summary>
public sealed class PriceRowVM : INotifyPropertyChanged
{
    private static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    private readonly Dictionary<string, string> _orig = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _cur = new(StringComparer.OrdinalIgnoreCase);

    public PriceRowVM(PriceGridRow row, IEnumerable<string> tags)
    {
        Row = row;
        // An entry under the empty key is added ahead of the given tags; a missing price gives an
        // empty cell, and prices are formatted with up to two decimals in Turkish style, e.g. 12.5
        // becomes "12,5".
        foreach (var tag in tags.Prepend(""))
        {
            var text = row.Prices.TryGetValue(tag, out var price) ? price.Item2.ToString("0.##", TR) : "";
            _orig[tag] = text;
            _cur[tag] = text;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public event Action Changed;

    public PriceGridRow Row { get; }

    public string Product => Row.Product;

    public string Portion => Row.Portion;

    public string Group => Row.Group;

    public string this[string tag]
    {
        // An unknown tag reads as empty rather than throwing.
        get => _cur.TryGetValue(tag, out var value) ? value : "";
        set
        {
            _cur[tag] = value ?? "";
            // "Item[]" tells WPF to re-read every indexer binding on the row; Changed fires on
            // every set, even if the text is the same.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            Changed?.Invoke();
        }
    }

    public IEnumerable<(string, string)> Dirty() =>
        _cur.Where(kv => kv.Value.Trim() != _orig.GetValueOrDefault(kv.Key, "").Trim())
            .Select(kv => (kv.Key, kv.Value));
}

/// <summary>
/// Porsiyon başına bir satır, fiyat listesi başına bir sütun olan fiyat tablosu.
/// Kaydetmeden önce yedek alınır, değişiklikler denetim kaydına yazılır.
/// </summary>
public sealed class PriceGridViewModel : ObservableObject
{
    private readonly IHost _host;
    private bool _loaded;
    private bool _noLists;
    private int _dirty;
    private string _search = "";
    private string _countText = "";

    public PriceGridViewModel(IHost host)
    {
        _host = host;
        View = CollectionViewSource.GetDefaultView(Rows);
        // Matches the trimmed search text anywhere in product, group and portion joined together,
        // ignoring case; a blank search shows every row.
        View.Filter = o => o is PriceRowVM r
            && (string.IsNullOrWhiteSpace(Search)
                || (r.Product + " " + r.Group + " " + r.Portion)
                    .Contains(Search.Trim(), StringComparison.CurrentCultureIgnoreCase));
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => DirtyCount > 0);
        GoListsCommand = new RelayCommand(() => Navigate?.Invoke("fiyatlistesi"));
    }

    public event Action ColumnsChanged;

    public ObservableCollection<PriceRowVM> Rows { get; } = new();

    public List<string> Tags { get; private set; } = new();

    public ICollectionView View { get; }

    public IAsyncRelayCommand LoadCommand { get; }

    public IAsyncRelayCommand SaveCommand { get; }

    public IRelayCommand GoListsCommand { get; }

    public Action<string> Navigate { get; set; }

    public string Search
    {
        get => _search;
        set
        {
            if (SetProperty(ref _search, value))
            {
                View.Refresh();
            }
        }
    }

    public bool NoLists
    {
        get => _noLists;
        set => SetProperty(ref _noLists, value);
    }

    public string CountText
    {
        get => _countText;
        set => SetProperty(ref _countText, value);
    }

    public int DirtyCount
    {
        get => _dirty;
        set
        {
            if (SetProperty(ref _dirty, value))
            {
                // SaveText depends on DirtyCount, and the save command is only enabled when
                // DirtyCount is above zero, so both must be refreshed here.
                OnPropertyChanged(nameof(SaveText));
                SaveCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string SaveText => DirtyCount == 0
        ? "Değişiklikleri kaydet"
        : $"Değişiklikleri kaydet ({DirtyCount})";

    public async Task ActivateAsync()
    {
        if (!_loaded)
        {
            // Set before awaiting so a second activation during the first load does not start
            // another; later loads come only from LoadCommand or a save.
            _loaded = true;
            await LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            var (tags, rows) = await _host.Db.GetPriceGridAsync(default);
            Tags = tags;
            NoLists = tags.Count == 0;
            Rows.Clear();
            foreach (var row in rows)
            {
                var vm = new PriceRowVM(row, tags);
                // Recounts changed cells across all rows on each edit instead of tracking deltas,
                // so the count stays right when a cell is edited back to its original text.
                vm.Changed += () => DirtyCount = Rows.Sum(x => x.Dirty().Count());
                Rows.Add(vm);
            }
            DirtyCount = 0;
            // Raised after Tags and Rows are replaced so listeners building columns see the new
            // tag list.
            ColumnsChanged?.Invoke();
            CountText = $"{rows.Count} porsiyon · {tags.Count} fiyat listesi";
        }
        catch (Exception ex)
        {
            _host.SetStatus("Fiyatlar okunamadı: " + ex.Message);
        }
    }

    private async Task SaveAsync()
    {
        var changes = new List<PriceChange>();
        foreach (var row in Rows)
        {
            foreach (var (tag, value) in row.Dirty())
            {
                // Strips the lira sign and spaces, e.g. " 15 ₺" becomes "15"; a cell left empty is
                // sent as a null price.
                var text = value.Trim().Replace("₺", "").Trim();
                if (text.Length == 0)
                {
                    changes.Add(new PriceChange(row.Row.PortionId, tag, null));
                    continue;
                }
                if (!FieldVM.TryDec(text, out var price))
                {
                    MessageBox.Show(row.Product + " için '" + value + "' geçerli bir fiyat değil.",
                        "Fiyat", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // One bad value cancels the whole save; nothing is written and the edits stay
                    // in the grid.
                    return;
                }
                changes.Add(new PriceChange(row.Row.PortionId, tag, price));
            }
        }
        if (changes.Count == 0)
        {
            return;
        }
        // No write happens unless the host confirms a backup.
        if (!await _host.EnsureBackupAsync("Fiyat listesi fiyatları"))
        {
            return;
        }
        try
        {
            var changeSet = await _host.Db.SavePriceChangesAsync(changes, default);
            AuditLog.Write("Fiyat listesi fiyatları değiştirildi", $"{changes.Count} fiyat", true, "changeset", changeSet);
            var note = await _host.AfterWriteAsync(true);
            // Reloading replaces all rows with the saved state, which also brings DirtyCount back
            // to zero.
            await LoadAsync();
            _host.SetStatus($"✓ {changes.Count} fiyat kaydedildi (geri alınabilir). {note}");
        }
        catch (Exception ex)
        {
            _host.SetStatus("Kaydedilemedi: " + ex.Message);
            MessageBox.Show(ex.Message, "Kaydedilemedi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
