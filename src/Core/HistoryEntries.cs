/*
 * Sealed positional records hold values for reversing edits: some keep both old and new values,
 * some only prior state or identifiers, and product edits carry RowSnap lists.
 */
namespace EvvoBex.Yonetim.Core;

public sealed record PriceIdUndo(int PriceId, decimal Old, decimal New);
public sealed record ProductEditUndo(int ItemId, string? Name, string? GroupCode, string? Barcode, string? NewName, List<RowSnap>? Portions, List<RowSnap>? Prices)
{
    /// <summary>
    /// Recipes and RecipeItems sit outside the positional constructor, so callers set them with an
    /// object initializer; left unset they stay null.
    /// </summary>
    public List<RowSnap>? Recipes { get; init; }
    public List<RowSnap>? RecipeItems { get; init; }
}
public sealed record MenuAddUndo(int ItemId, int CategoryId);
public sealed record MoveItemUndo(int ScreenMenuItemId, int OldCategoryId, int OldSortOrder);
public sealed record RenameUndo(int Id, string Old, string New);
public sealed record SortUndo(int Id, int SortOrder);
public sealed record PrinterMapUndo(int MapId, int OldPrinterId, int OldTemplateId, int NewPrinterId, int NewTemplateId);
