using System.IO;
using System.Text;
using System.Text.Json;

namespace EvvoBex.Yonetim.Core;

/// <summary>Bağlantı ve program ayarları (ayarlar.json).</summary>
public sealed class AppConfig
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public bool WindowsAuth { get; set; }
    public string User { get; set; } = "";
    /// <summary>SQL parolası; yalnızca ConfigStore.GetPassword/SetPassword ile okunur ve yazılır.</summary>
    public string PasswordData { get; set; } = "";
    public int MessagePort { get; set; } = 9000;
    public string MessageClient { get; set; } = "";
    public string MessageUser { get; set; } = "";
    /// <summary>Mesaj sunucusu PIN'i; yalnızca ConfigStore üzerinden.</summary>
    public string MessagePassData { get; set; } = "";
    public bool AutoBackupBeforeRisky { get; set; } = true;
    public int AutoBackupCooldownMinutes { get; set; } = 30;
    public string? ImageFolder { get; set; }
}

/// <summary>Ayarların kullanıcı klasöründe saklanması.</summary>
public static class ConfigStore
{
    /// <summary>Ayarların ve işlem geçmişinin klasörü.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvoBex", "Yonetim");

    private static string FilePath => Path.Combine(Folder, "ayarlar.json");

    /// <summary>Kayıtlı ayarlar; hiç kayıt yoksa ya da dosya okunamıyorsa null.</summary>
    public static AppConfig? Load()
    {
        if (!File.Exists(FilePath)) return null;
        try { return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath)); }
        catch (JsonException) { return null; }
    }

    public static void Save(AppConfig cfg)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static string GetPassword(AppConfig cfg) => Decode(cfg.PasswordData);
    public static void SetPassword(AppConfig cfg, string password) => cfg.PasswordData = Encode(password);
    public static string GetMessagePass(AppConfig cfg) => Decode(cfg.MessagePassData);
    public static void SetMessagePass(AppConfig cfg, string pass) => cfg.MessagePassData = Encode(pass);

    // Keeps the secret out of the file as readable text; it is not encryption.
    private static string Encode(string s) => string.IsNullOrEmpty(s) ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    private static string Decode(string s) => string.IsNullOrEmpty(s) ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(s));

    /// <summary>POS'un kendi ayar dosyasındaki (SambaSettings.txt) ilk bağlantı; yoksa null.</summary>
    public static (AppConfig cfg, string pass)? AutoDetect()
    {
        foreach (var (server, db, cred) in DbDiscovery.SettingsConnections())
            return (new AppConfig { Server = server, Database = db, WindowsAuth = cred.Windows, User = cred.User }, cred.Password);
        return null;
    }
}
