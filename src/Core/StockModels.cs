/*
 * Data shapes for the stock screens: inventory rows with derived display text, menu portions that
 * have no recipe plus a selection flag, purchase types carrying the IDs needed to save, and
 * purchase lines used as save input. StockItem and PurchaseType override ToString to return Name,
 * so controls that show objects through ToString display the name.
 */
namespace EvvoBex.Yonetim.Core;

/// <summary>Stok listesi satırı (hamadde/menü/aksesuar).</summary>
public sealed class StockItem
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string GroupCode { get; init; } = "";
    public string BaseUnit { get; init; } = "";
    public string TransactionUnit { get; init; } = "";
    /// <summary>
    /// Defaults to 1. UnitText shows the conversion form only when TransactionUnit is not blank,
    /// differs from BaseUnit and Multiplier is above 1; for example, Koli, 12 and Adet give "Koli =
    /// 12 Adet", and otherwise BaseUnit alone is shown.
    /// </summary>
    public int Multiplier { get; init; } = 1;
    public string Barcode { get; init; } = "";
    public decimal DefaultCost { get; init; }
    public int RecipeCount { get; init; }
    /// <summary>Son alış birim fiyatı (son InventoryTransactions satırı: TotalPrice / (Quantity × Multiplier)).</summary>
    public decimal? LastUnitPrice { get; init; }
    /// <summary>Grid "Miktar" sütunu (" Koli = 12 Adet" biçimi).</summary>
    public string UnitText =>
        !string.IsNullOrWhiteSpace(TransactionUnit) && TransactionUnit != BaseUnit && Multiplier > 1
        ? $"{TransactionUnit} = {Multiplier} {BaseUnit}" : BaseUnit;
    /// <summary>
    /// Formats with Turkish separators, keeping two to four decimals; for example, 1234.5 with unit
    /// Adet gives "1.234,50 ₺ / Adet". An empty string means there is no last price.
    /// </summary>
    public string LastPriceText =>
        LastUnitPrice is { } p ? p.ToString("#,##0.00##", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " ₺ / " + BaseUnit : "";
    public override string ToString() => Name;
}

/// <summary>Reçetesi olmayan ürün (Sarf+Reçeteler formu soldaki geniş liste).</summary>
public sealed class NoRecipeItem
{
    public int PortionId { get; init; }
    public int MenuItemId { get; init; }
    public string Product { get; init; } = "";
    public string Portion { get; init; } = "";
    public string GroupCode { get; init; } = "";
    public string Barcode { get; init; } = "";
    /// <summary>
    /// The only settable property, so a selection can be toggled while the other values stay fixed
    /// after creation.
    /// </summary>
    public bool IsSelected { get; set; }
    /// <summary>
    /// An empty or "Normal" portion shows just the product; otherwise Product "Tost" with Portion
    /// "Double" gives "Tost (Double)".
    /// </summary>
    public string Display => Portion is "" or "Normal" ? Product : $"{Product} ({Portion})";
}

/// <summary>Alış tipi (InventoryTransactionDocumentTypes + kaydetme için gereken ID'ler).</summary>
public sealed class PurchaseType
{
    public int DocumentTypeId { get; init; }
    public int TransactionTypeId { get; init; }
    public int SourceWarehouseId { get; init; }
    public int TargetWarehouseId { get; init; }
    public int AccountTransactionTypeId { get; init; }
    public string Name { get; init; } = "";
    public override string ToString() => Name;
}

/// <summary>Alış belge satırı (kaydet girdisi).</summary>
public sealed record PurchaseLine(int InventoryItemId, string Name, decimal Quantity, string Unit, int Multiplier, decimal TotalPrice);
