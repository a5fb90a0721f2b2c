namespace EvvoBex.Yonetim.Core;

/// <summary>Geri-al kaydı: uygulanan her kalem için önceki fiyat (yoksa null) ve yeni fiyat.</summary>
public sealed record PriceUndo(int PortionId, decimal? Old, decimal New);
