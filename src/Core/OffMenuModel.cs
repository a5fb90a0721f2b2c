using System.Globalization;

namespace EvvoBex.Yonetim.Core;

/// <summary>Menude olmayan urun.</summary>
public sealed class OffMenuProduct
{
    public int ItemId { get; init; }
    public string Name { get; init; } = "";
    public decimal Price { get; init; }
    public int PortionCount { get; init; }
    public int OrderCount { get; init; }
    public string GroupCode { get; init; } = "";
    /// <summary>
    /// Always formatted in Turkish culture whatever the UI culture, e.g. 1234.5 shows as "1.234,50
    /// ₺".
    /// </summary>
    public string PriceText => Price.ToString("#,##0.00", CultureInfo.GetCultureInfo("tr-TR")) + " ₺";
}

/// <summary>
/// Hizli menuye alma istegi.
/// </summary>
public sealed class QuickAddRequest
{
    public int MenuId { get; init; }
    public string Category { get; init; } = "";
    public string Name { get; init; } = "";
    public decimal Price { get; init; }
    public string Barcode { get; init; } = "";
    public bool CreateStock { get; init; }
    /// <summary>Porsiyon adi; varsayilan "Normal".</summary>
    public string PortionName { get; init; } = "Normal";
    /// <summary>Ek (porsiyon, fiyat) ciftleri.</summary>
    public List<(string Name, decimal Price)> ExtraPortions { get; init; } = new();
    /// <summary>
    /// Resim dosya yolu (istege bagli).
    /// </summary>
    public string? ImagePath { get; init; }
    /// <summary>
    /// false ise urun menuye eklenmez.
    /// </summary>
    public bool AddToMenu { get; init; } = true;
    /// <summary>
    /// Stok birimi; varsayilan "Adet".
    /// </summary>
    public string? StockUnit { get; init; } = "Adet";
}

/// <summary>Hizli ekleme sonucu.</summary>
public sealed record QuickAddResult(int MenuItemId, int? InventoryItemId, int? CategoryId, bool CategoryCreated, List<int> PortionIds);
