namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Veritabani saglik bilgisi: surum, ayarlar, dosya boyutlari, yedek tarihleri.
/// </summary>
public sealed class DbHealth
{
    public string Version { get; init; } = "";
    public string Edition { get; init; } = "";
    /// <summary>
    /// Case-insensitive match, so any edition string containing "Express" in any casing turns on
    /// the Express limit math.
    /// </summary>
    public bool IsExpress => Edition.Contains("Express", StringComparison.OrdinalIgnoreCase);
    public bool AutoClose { get; init; }
    public bool AutoShrink { get; init; }                   // ACIK olmamali: disk sARSINTISI
    public string RecoveryModel { get; init; } = "";
    public string PageVerify { get; init; } = "";           // CHECKSUM olmali: sessiz bozulma yakalama
    public decimal DataMb { get; init; }
    public decimal DataUsedMb { get; init; }
    public decimal LogMb { get; init; }
    public decimal LogUsedMb { get; init; }
    public DateTime? LastFullBackup { get; init; }
    public DateTime? LastLogBackup { get; init; }
    public DateTime? LastCheckDb { get; init; }
    public int FragmentedIndexes { get; init; }
    public int OpenTickets { get; init; }
    public List<(string Table, long Rows)> BigTables { get; init; } = new();

    /// <summary> Express 10 GB limitine gore doluluk yuzdesi. </summary>
    public decimal ExpressLimitPercent => IsExpress ? Math.Round(DataUsedMb / 10240m * 100, 1) : 0;
}

public sealed record HealthAdvice(string Level, string Title, string Detail)
{
    /// <summary>
    /// Only the exact strings "Kritik" and "Uyarı" get warning icons; any other level, including a
    /// misspelling, shows the check mark.
    /// </summary>
    public string Icon => Level switch { "Kritik" => "⛔", "Uyarı" => "⚠", _ => "✔" };
}
