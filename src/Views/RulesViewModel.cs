using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim.Views;

/// <summary>Otomasyon kuralları (yalnız okunur): olay, koşullar, eylemler, eşleme sayısı ve çalışma durumu.</summary>
public sealed class RulesViewModel : ObservableObject
{
    private readonly IHost _host;
    private bool _loaded;
    private string _countText = "";
    private RuleRow? _selected;

    public RulesViewModel(IHost host)
    {
        _host = host;
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    /// <summary>Kuralları yeniden okur.</summary>
    public IAsyncRelayCommand RefreshCommand { get; }

    /// <summary>Kurallar, POS'taki sırasıyla.</summary>
    public ObservableCollection<RuleRow> Rules { get; } = [];

    /// <summary>Seçili kural; ayrıntısı altta görünür.</summary>
    public RuleRow? Selected { get => _selected; set => SetProperty(ref _selected, value); }

    /// <summary>Kural sayısı ve çalışanların sayısı.</summary>
    public string CountText { get => _countText; set => SetProperty(ref _countText, value); }

    /// <summary>Ekran ilk açıldığında kuralları bir kez okur.</summary>
    public async Task ActivateAsync()
    {
        if (_loaded) return;
        _loaded = true;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var keep = Selected?.Id;
            var list = await _host.Db.GetRulesAsync();
            Rules.Clear();
            foreach (var r in list) Rules.Add(r);
            Selected = Rules.FirstOrDefault(r => r.Id == keep);
            CountText = $"{list.Count} kural · {list.Count(r => r.Active)} çalışıyor";
        }
        catch (Exception ex) { _host.SetStatus("Kurallar okunamadı: " + ex.Message); }
    }
}
