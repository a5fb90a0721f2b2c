namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Agda bulunan bir SambaPOS veritabani: baglanti bilgileri ve kisa ozet.
/// </summary>
public sealed class FoundDb
{
    public string Server { get; init; } = "";
    public string Database { get; init; } = "";
    public bool WindowsAuth { get; init; }
    public string User { get; init; } = "";
    public string Password { get; init; } = "";

    /// <summary>Sema surumu: &lt; 100 = SambaPOS 3 / EvvoBex, ≥ 100 = SambaPOS 5.</summary>
    public int Version { get; init; }
    public int Products { get; init; }
    public int Tickets { get; init; }
    public DateTime? LastTicket { get; init; }
    /// <summary>MB.</summary>
    public double SizeMb { get; init; }
    /// <summary>Kayit SambaPOS'un KENDI ayar dosyasinda — yani POS'un fiilen kullandigi.</summary>
    public bool InSambaSettings { get; init; }

    /// <summary>
    /// Schema versions of 100 and above read as SambaPOS 5; zero or below means the version could
    /// not be read, so everything from 1 to 99 falls to SambaPOS 3 / EvvoBex.
    /// </summary>
    public string Kind => Version switch
    {
        >= 100 => $"SambaPOS 5 (şema {Version})",
        <= 0 => "SambaPOS (sürüm okunamadı)",
        _ => $"SambaPOS 3 / EvvoBex (şema {Version})",
    };

    public bool IsV5 => Version >= 100;

    /// <summary>Adinda "test" ya da "deneme" gecen veritabani egitim/deneme veritabani sayilir.</summary>
    public bool LooksTest => Database.Contains("test", StringComparison.OrdinalIgnoreCase)
                             || Database.Contains("deneme", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sihirbaz etiketi — sahadaki musteri kurarken hangisi o secsin diye.</summary>
    public string Badge => LooksTest ? "TEST" : InSambaSettings ? "SAMBAPOS'UN KULLANDIĞI" : "";

    /// <summary>
    /// The last-ticket part is always present, and says no tickets exist when LastTicket is null;
    /// size is shown only when positive, rounded to whole MB, e.g. 12.6 shows as "13 MB".
    /// </summary>
    public string Summary =>
        $"{Products} ürün · {Tickets} adisyon"
        + (LastTicket is { } t ? $" · son adisyon {t:dd.MM.yyyy HH:mm}" : " · hiç adisyon yok")
        + (SizeMb > 0 ? $" · {SizeMb:0} MB" : "");

    /// <summary>
    /// Under Windows authentication no user name is shown, since User plays no part in that login.
    /// </summary>
    public string AuthText => WindowsAuth ? "Windows oturumu" : "SQL kullanıcısı: " + User;
}

/// <summary>
/// One server found on the network with its databases; Error is settable so a failed probe can
/// still be listed beside the others.
/// </summary>
public sealed class FoundServer
{
    public string Server { get; init; } = "";
    public string Source { get; init; } = "";
    public List<FoundDb> Databases { get; } = new();
    public string? Error { get; set; }
}
