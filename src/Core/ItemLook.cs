namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Ürün görünüm özelliği (T_GENERAL ILike*/IsLook*/IsFocus*) — POS404'te Olympos buton kurallarının
/// tek geçmeli yansıması: Renk #RRGGBB, HasButton ValueYok=0/ValueHaveness=1/ValueCentered=2 (⇒ Image),
/// özel buton (IsLook) varsa CategoryItemColor, yoksa IsFocus'ta sarı odak. Jel yan paneli için Color ve
/// ImagePath yeterli; aynı kural her merci gönderici (cihaz) tarafına da uygular.
/// </summary>
public sealed record ItemLook(string Color, string? ImagePath, bool HasButton, string? CategoryItemColor);
