namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Ürün buton görünümü: ilk ekran menüsü butonunun rengi (ButtonColor, #RRGGBB) ve görseli (ImagePath),
/// ürünün menüde butonu olup olmadığı (HasButton) ve kategorinin buton rengi (MenuItemButtonColor).
/// </summary>
public sealed record ItemLook(string Color, string? ImagePath, bool HasButton, string? CategoryItemColor);
