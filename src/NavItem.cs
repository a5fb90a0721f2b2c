namespace EvvoBex.Yonetim;

/// <summary>Sol menüde bir sayfa: anahtarı (MainWindow.Navigate), başlığı ve altında durduğu grup.</summary>
public sealed record NavItem(string Key, string Title, string Group);
