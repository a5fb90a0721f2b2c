using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim;

/// <summary>Düğme renkleri ve düğme resimleri: palet, renk metninden fırça, resim yükleme ve küçültüp kaydetme.</summary>
public static class ImageStore
{
    /// <summary>Renk seçicide gösterilen hazır renkler: HTML biçimi (#RRGGBB) ve POS'un sakladığı biçim (#AARRGGBB).</summary>
    public static IReadOnlyList<(string HtmlColor, string Hex)> Palette { get; } =
    [
        ("#E53935", "#FFE53935"), ("#D81B60", "#FFD81B60"), ("#8E24AA", "#FF8E24AA"), ("#5E35B1", "#FF5E35B1"),
        ("#1E88E5", "#FF1E88E5"), ("#039BE5", "#FF039BE5"), ("#00897B", "#FF00897B"), ("#43A047", "#FF43A047"),
        ("#7CB342", "#FF7CB342"), ("#FDD835", "#FFFDD835"), ("#FB8C00", "#FFFB8C00"), ("#6D4C41", "#FF6D4C41"),
        ("#757575", "#FF757575"), ("#546E7A", "#FF546E7A"), ("#000000", "#FF000000"), ("#FFFFFF", "#FFFFFFFF"),
    ];

    /// <summary>Renk metnini (#RRGGBB, #AARRGGBB ya da renk adı) fırçaya çevirir; boşsa ya da okunamazsa null.</summary>
    public static Brush? BrushOf(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try
        {
            if (ColorConverter.ConvertFromString(hex.Trim()) is not Color c) return null;
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException) { return null; }
    }

    /// <summary>Resim dosyasını dosyayı kilitlemeden yükler; yol boşsa, dosya yoksa ya da okunamazsa null.</summary>
    public static ImageSource? Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(Path.GetFullPath(path));
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Düğme resimlerinin klasörü: ayarlarda seçilen, yoksa ayarlar klasöründeki "Resimler".</summary>
    public static string FolderOf(AppConfig cfg) =>
        !string.IsNullOrWhiteSpace(cfg.ImageFolder) ? cfg.ImageFolder! : Path.Combine(ConfigStore.Folder, "Resimler");

    /// <summary>En uzun kenarı <see cref="MaxSide"/> pikseli geçmeyecek biçimde küçültüp PNG olarak klasöre, kendi adlı yeni bir dosyaya yazar; kaydedilen yolu döner.</summary>
    public static string SaveResized(string source, string name, string folder)
    {
        Directory.CreateDirectory(folder);
        var safe = string.Concat(name.Trim().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        if (safe.Length == 0) safe = "resim";
        // Each save gets a file of its own, so the file in use stays until the saved path changes.
        var target = Path.Combine(folder, $"{safe}-{DateTime.Now:yyyyMMddHHmmssfff}.png");

        var src = new BitmapImage();
        src.BeginInit();
        src.CacheOption = BitmapCacheOption.OnLoad;
        src.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        src.UriSource = new Uri(Path.GetFullPath(source));
        src.EndInit();

        BitmapSource frame = src;
        var longest = Math.Max(src.PixelWidth, src.PixelHeight);
        if (longest > MaxSide)
        {
            var scale = (double)MaxSide / longest;
            frame = new TransformedBitmap(src, new ScaleTransform(scale, scale));
        }
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(frame));
        using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write))
            enc.Save(fs);
        return target;
    }

    /// <summary>Kaydedilen düğme resminin en uzun kenarı (piksel).</summary>
    public const int MaxSide = 256;
}
