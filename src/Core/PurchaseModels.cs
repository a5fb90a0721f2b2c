namespace EvvoBex.Yonetim.Core;

/// <summary>Stoğa bağlı kalemler: stok kalemleri ve reçeteler.</summary>
public sealed record StockLinkResult(List<int> InventoryItemIds, List<int> RecipeIds);

/// <summary>Kaydedilen alışın özeti.</summary>
public sealed record PurchaseSaved(int DocumentId, DateTime Date, int LineCount, decimal Total);
