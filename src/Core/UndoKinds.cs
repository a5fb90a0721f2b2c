/*
 * Holds shared constants: string keys that name the kinds of undo entries, plus enums for field
 * editor kinds and preview text alignment.
 */
namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Constant names and their string values do not always match, for example Restore is "restoreRows"
/// and ChangeSet is "changeset". Compare against the constant, not its name.
/// </summary>
public static class UndoKinds
{
    public const string Prices          = "prices";
    public const string PricesById      = "pricesById";
    public const string ProductEdit     = "productEdit";
    public const string ProductsAdded   = "productsAdded";
    public const string Restore          = "restoreRows";
    public const string MenuAdded        = "menuAdded";
    public const string MoveItem         = "moveItem";
    public const string CatRename        = "catRename";
    public const string SortOrders       = "sortOrders";
    public const string CatAdded         = "catAdded";
    public const string MasasAdded       = "masasAdded";
    public const string PrinterMap       = "printerMap";
    public const string QuickAdded       = "quickAdded";
    public const string RowsUpdate     = "rowsUpdate";
    public const string StockItemAdded = "stockItemAdded";
    public const string StockLinked    = "stockLinked";
    public const string PurchaseAdded  = "purchaseAdded";
    public const string ChangeSet        = "changeset";
}

public enum FieldKind
{
    Text, MultiLine, Code, Int, Decimal, Bool, Color, Lookup, Choice, TextLookup
}

public enum PrevAlign
{
    Left, Center, Right
}
