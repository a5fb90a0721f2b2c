namespace EvvoBex.Yonetim.Core;

/// <summary>Barkod arama sonucu (menü portion satırı).</summary>
public sealed record BarcodeHit(int MenuItemId, int PortionId, string Name, string Category, decimal Price);
