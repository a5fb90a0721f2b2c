/*
 * Display models for management views: purchase rows derive unit, multiplier and rounded total
 * from init values and format them in tr-TR, quick-card rows track undo state, and palette entries
 * become brushes.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvoBex.Yonetim.Core;
using System.Windows.Media;

namespace EvvoBex.Yonetim;

public sealed class PurchaseRow : ObservableObject
{
    private static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    public StockItem Item { get; init; } = new();
    /// <summary>Satinilan birim cinsinden miktar.</summary>
    public decimal Quantity { get; init; }
    /// <summary>«false»: miktar baz birimle yazilmis
    /// — olceklenmeyecek; Multiplier 1 dondurulur, birim olarak baz birim gosterilir.</summary>
    public bool UseTransactionUnit { get; init; }
    public decimal UnitPrice { get; init; }

    public string Unit => UseTransactionUnit ? Item.TransactionUnit : Item.BaseUnit;
    /// <summary>
    /// A stock multiplier of zero or below counts as 1, so no base-unit conversion is shown.
    /// </summary>
    public int Multiplier => UseTransactionUnit ? Math.Max(1, Item.Multiplier) : 1;
    /// <summary>
    /// Rounds to 2 decimals, midpoint away from zero: 3 × 1.005 = 3.015 becomes 3.02.
    /// </summary>
    public decimal Total => Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The base-unit equivalent appears only when Multiplier exceeds 1, e.g. quantity 2 with
    /// multiplier 12 gives "2 box (= 24 piece)".
    /// </summary>
    public string QuantityText => $"{Quantity.ToString("#,##0.###", TR)} {Unit}"
        + (Multiplier > 1 ? $" (= {(Quantity * Multiplier).ToString("#,##0.###", TR)} {Item.BaseUnit})" : "");
    public string UnitPriceText => $"{UnitPrice.ToString("#,##0.00##", TR)} ₺";
    public string TotalText => $"{Total.ToString("#,##0.00", TR)} ₺";
}

/// <summary>Hizli kart — audit kaydi + duzeltilebilirlik bayragi.</summary>
public sealed class QuickRow : ObservableObject
{
    public string Time { get; init; } = "";
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string PriceText { get; init; } = "";
    private string _note = "";
    public string Note { get => _note; set => SetProperty(ref _note, value); }

    public AuditEntry? Entry { get; init; }
    private bool _undone;
    /// <summary>
    /// CanUndo depends on Undone, so it is re-raised only when SetProperty reports a real change.
    /// </summary>
    public bool Undone { get => _undone; set { if (SetProperty(ref _undone, value)) OnPropertyChanged(nameof(CanUndo)); } }
    public bool CanUndo => Entry != null && !Undone;
}

/// <summary>Katalog palet satiri — ad + hex.</summary>
public sealed record PaletteColor(string Name, string Hex)
{
    /// <summary>
    /// Falls back to gray when BrushOf yields null.
    /// </summary>
    public Brush Brush => ImageStore.BrushOf(Hex) ?? Brushes.Gray;
}
