using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvvoBex.Yonetim.Core;

/// <summary>Veritabanı özeti: sayılar, şema sürümü, bağlantı.</summary>
public sealed class Overview
{
    public int ProductCount { get; init; }
    public int CategoryCount { get; init; }
    public int PortionCount { get; init; }
    public string SambaVersion { get; init; } = "";
    public string Database { get; init; } = "";
    public string Server { get; init; } = "";
}

/// <summary>Satış menüsü (Id 0 = tüm menüler).</summary>
public sealed class ScreenMenu
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// ToString returns Name so lists and combo boxes show the name when no template is set.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Menü kategorisi ve içindeki ürün sayısı.</summary>
public sealed class Category
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public int ProductCount { get; init; }
    public override string ToString() => Name;
}

/// <summary>Ürün listesi satırı: bir porsiyon ve fiyatı.</summary>
public sealed class Product
{
    public int CategoryId { get; init; }
    public string Category { get; init; } = "";
    public int ScreenMenuItemId { get; init; }
    public string Name { get; init; } = "";
    public int ItemId { get; init; }
    public int PortionId { get; init; }
    public string Portion { get; init; } = "";
    public decimal Price { get; init; }
    public string Barcode { get; init; } = "";
    public string GroupCode { get; init; } = "";
    /// <summary>
    /// IsSelected is the only settable member; the rest are fixed once loaded.
    /// </summary>
    public bool IsSelected { get; set; }
    /// <summary>Boş porsiyon adı "Normal" gösterilir.</summary>
    public string PortionText => string.IsNullOrWhiteSpace(Portion) ? "Normal" : Portion;
    /// <summary>
    /// Always tr-TR with two decimals and a lira sign, e.g. 1234.5 shows as "1.234,50 ₺".
    /// </summary>
    public string PriceText => Price.ToString("#,##0.00", CultureInfo.GetCultureInfo("tr-TR")) + " ₺";
}

/// <summary>Düzenlenen porsiyon (Id 0 = yeni).</summary>
public sealed class PortionEdit : ObservableObject
{
    private int _id;
    private string _name = "";
    private int _multiplier = 1;
    private decimal _price;
    /// <summary>
    /// SetProperty raises PropertyChanged only when the value changes; a new portion starts with
    /// multiplier 1.
    /// </summary>
    public int Id { get => _id; set => SetProperty(ref _id, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public int Multiplier { get => _multiplier; set => SetProperty(ref _multiplier, value); }
    public decimal Price { get => _price; set => SetProperty(ref _price, value); }
}

/// <summary>Id + ad (depo, yazıcı, şablon seçimi).</summary>
public sealed class NamedRef
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public override string ToString() => Name;
}

/// <summary>Toplu fiyat ön izleme satırı.</summary>
public sealed class BulkPriceRow
{
    public int PriceId { get; init; }
    public string Product { get; init; } = "";
    public string Portion { get; init; } = "";
    /// <summary>
    /// Both prices are kept so each row can show the change before it is applied.
    /// </summary>
    public decimal Old { get; init; }
    public decimal New { get; init; }
}

/// <summary>Yazdırma görevi → yazıcı + şablon eşlemesi.</summary>
public sealed class PrinterMapRow
{
    public int Id { get; init; }
    public string PrintJob { get; init; } = "";
    public string Scope { get; init; } = "";
    public int PrinterId { get; init; }
    public string PrinterName { get; init; } = "";
    public int TemplateId { get; init; }
    public string TemplateName { get; init; } = "";
    /// <summary>
    /// Combined label for lists, e.g. PrintJob "A" and Scope "B" give "A · B".
    /// </summary>
    public string Display => $"{PrintJob} · {Scope}";
}

/// <summary>Masa (Masalar varlık tipindeki varlık).</summary>
public sealed class MasaRow
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
}

/// <summary>POS yazıcı tanımı.</summary>
public sealed class PrinterRow
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string Port { get; init; } = "";
}
