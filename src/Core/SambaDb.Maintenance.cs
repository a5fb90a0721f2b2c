using System.Collections.Concurrent;
using System.Data;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>SambaPOS veritabanı: yedek, sağlık tanısı, bakım ve işlem temizleme.</summary>
public sealed partial class SambaDb
{
    /// <summary>
    /// This matches rows whose JSON holds an "SN":"Status" pair, the shape that FreeStateJson
    /// writes.
    /// </summary>
    private const string StatusRowFilter = "EntityStates LIKE '%\"SN\":\"Status\"%'";

    private AppConfig _config;

    private readonly string _password;

    private string _lastMessage;

    /// <summary>
    /// Lookups are case-insensitive, matching SQL Server's usual name handling.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ColInfo>> _cols = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(string Table, string Column, bool IsStatus)>> _refs = new(StringComparer.OrdinalIgnoreCase);

    public const string CacheWarning = "Değişiklik SambaPOS veritabanına kaydedildi. SambaPOS'un bunu göstermesi için: SambaPOS'u kapatıp açın (ya da Yönetim → Yerel Ayarlar üzerinden önbelleği yenileyin).";

    // =============================================================== YEDEK (SQL Server BACKUP DATABASE)

    /// <summary>
    /// SQL Server'ın kendi BACKUP DATABASE komutuyla tam yedek alır (COPY_ONLY + CHECKSUM: mevcut yedek zincirini bozmaz).
    /// SambaPOS tablolarına HİÇ yazmaz. Yedeğin yazıldığı gerçek dosya yolunu döndürür.
    /// </summary>
    public async Task<string> BackupAsync(string reason, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        string db = c.Database;
        string file = $"{db}_MimeroYonetim_{DateTime.Now:yyyyMMdd_HHmmss}.bak";
        string name = "EvvoBex Yönetim Merkezi: " + reason;
        // The backup set name is limited to 128 characters, so longer reasons are cut off.
        if (name.Length > 128) name = name[..128];

        // The database name cannot be passed as a parameter, so it is bracket-quoted with any ']'
        // doubled. The path and name go as parameters. A bare file name lands in the server's
        // default backup folder on the SQL Server machine, not on this PC. COPY_ONLY leaves the
        // differential base and log chain untouched. INIT overwrites a file of the same name, and
        // the seconds in the name keep repeated runs apart.
        await using (var cmd = new SqlCommand($"BACKUP DATABASE [{db.Replace("]", "]]")}] TO DISK = @f WITH COPY_ONLY, INIT, CHECKSUM, NAME = @n", c)
        { CommandTimeout = 60 * 15 })
        {
            cmd.Parameters.AddWithValue("@f", file);
            cmd.Parameters.AddWithValue("@n", name);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Yedeğin düştüğü gerçek fiziksel dosya (msdb.backupmediafamily).
        string? actual = await ScalarStringAsync(c, "SELECT TOP 1 bmf.physical_device_name FROM msdb.dbo.backupset bs\n              JOIN msdb.dbo.backupmediafamily bmf ON bmf.media_set_id = bs.media_set_id\n              WHERE bs.database_name = DB_NAME() ORDER BY bs.backup_finish_date DESC", ct);
        // This reads back the newest backup of this database recorded in msdb, so the real
        // server-side path is returned. If msdb gives no row, the relative name that was sent is
        // returned instead.
        return actual ?? file;
    }

    /// <summary>
    /// Bu veritabanının son yedeklerini SQL Server'ın yedek geçmişinden (msdb.dbo.backupset/backupmediafamily) listeler.
    /// </summary>
    public async Task<List<BackupRow>> GetBackupsAsync(int top = 50, CancellationToken ct = default)
    {
        var list = new List<BackupRow>();
        await using var c = await OpenAsync(ct);
        await using var cmd = new SqlCommand($"SET NOCOUNT ON;\n            SELECT TOP {top} bs.backup_finish_date, CAST(bs.backup_size/1048576.0 AS decimal(12,1)), bmf.physical_device_name,\n                   bs.type, bs.is_copy_only, ISNULL(bs.user_name,''), ISNULL(bs.name,'')\n            FROM msdb.dbo.backupset bs\n            JOIN msdb.dbo.backupmediafamily bmf ON bmf.media_set_id = bs.media_set_id\n            WHERE bs.database_name = DB_NAME()\n            ORDER BY bs.backup_finish_date DESC;", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            string type = r.GetString(3);
            string kind = type switch { "D" => "Tam", "I" => "Fark", "L" => "Günlük", _ => type };
            if (r.GetBoolean(4)) kind += " (kopya)";
            string name = r.GetString(6);
            // physical_device_name can be NULL, so an empty path is shown in that case.
            list.Add(new BackupRow { Finished = r.GetDateTime(0), SizeMb = r.GetDecimal(1), Path = r.IsDBNull(2) ? "" : r.GetString(2), Kind = name.Length > 0 ? kind + " · " + name : kind, By = r.GetString(5) });
        }
        return list;
    }

    /// <summary>
    /// Yedek alırken oluşan sık SQL Server hatalarına (yetki, klasör izni, disk) okunur açıklama verir.
    /// </summary>
    public static string FriendlyBackupError(Exception ex)
    {
        if (ex is SqlException s)
        {
            // These numbers are permission failures for BACKUP. 3201 is failure to open the backup
            // device, and 3202 is a write failure such as a full disk.
            if (s.Number is 262 or 3110 or 15247)
                return "Bu SQL kullanıcısının yedek alma yetkisi yok (db_backupoperator ya da sysadmin gerekir).";
            if (s.Number == 3201)
                return "SQL Server yedek klasörüne yazamadı. SQL Server hizmet hesabının yedek klasörüne yazma izni olmalı.";
            if (s.Number == 3202)
                return "Diskte yeterli yer yok ya da yedek dosyası yazılamadı.";
        }
        return ex.Message;
    }

    // =============================================================== ALAN (DbSpace) + TANI (DbTune)

    /// <summary>
    /// Sürüm, kurtarma modeli, veri/günlük dosyası boyutları, son yedek ve bütünlük kontrolü tarihleri,
    /// dağınık dizinler, açık adisyonlar ve en büyük tablolar.
    /// </summary>
    public async Task<DbHealth> GetHealthAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        string ver = "", ed = "", rec = "", pv = "";
        bool ac = false, ash = false;

        await using (var cmd = new SqlCommand(@"SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) + ' ' + CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(20)),
              CAST(SERVERPROPERTY('Edition') AS nvarchar(100)), d.recovery_model_desc, d.is_auto_close_on, d.is_auto_shrink_on, d.page_verify_option_desc
            FROM sys.databases d WHERE d.name = DB_NAME()", c))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            if (await r.ReadAsync(ct))
            {
                ver = r.GetString(0);
                ed = r.GetString(1);
                rec = r.GetString(2);
                ac = r.GetBoolean(3);
                ash = r.GetBoolean(4);
                pv = r.GetString(5);
            }

        // Veri (type=0) ve transaction log (type=1) dosyalarını AYIR: Express sınırı yalnızca veri dosyasına uygulanır.
        decimal dMb = 0, dUsed = 0, lMb = 0, lUsed = 0;
        // size and SpaceUsed count 8 KB pages, e.g. 1280 pages × 8 / 1024 = 10.0 MB. A file with
        // no SpaceUsed value counts as 0.
        await using (var cmd = new SqlCommand("SELECT type, CAST(size*8/1024.0 AS decimal(12,1)), CAST(ISNULL(FILEPROPERTY(name,'SpaceUsed'),0)*8/1024.0 AS decimal(12,1)) FROM sys.database_files", c))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                if (Convert.ToInt32(r.GetValue(0)) == 0) { dMb += r.GetDecimal(1); dUsed += r.GetDecimal(2); }
                else { lMb += r.GetDecimal(1); lUsed += r.GetDecimal(2); }

        DateTime? full = null, log = null, chk = null;
        try
        {
            object? g = await Scalar(c, "SELECT MAX(backup_finish_date) FROM msdb.dbo.backupset WHERE database_name=DB_NAME() AND type='D'", ct);
            // A database with no backups gives NULL from MAX, and 'as DateTime?' turns that into
            // null.
            full = g as DateTime?;
            g = await Scalar(c, "SELECT MAX(backup_finish_date) FROM msdb.dbo.backupset WHERE database_name=DB_NAME() AND type='L'", ct);
            log = g as DateTime?;
        }
        catch { /* msdb erişimi yoksa bölüm atlanır */ }

        try
        {
            await using var cmd = new SqlCommand("DBCC DBINFO WITH TABLERESULTS, NO_INFOMSGS", c);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                if (Convert.ToString(r["Field"]) == "dbi_dbccLastKnownGood"
                    && DateTime.TryParse(Convert.ToString(r["VALUE"]), out var d) && d.Year > 1900)
                    chk = d;
        }
        catch { }

        // These thresholds (over 10%, over 50 pages, no heaps) match OptimizeIndexesAsync, so this
        // count is what that method will act on.
        object? n = await Scalar(c, @"SELECT COUNT(*) FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') s
              WHERE s.avg_fragmentation_in_percent > 10 AND s.page_count > 50 AND s.index_id > 0", ct);
        int frag = Convert.ToInt32(n ?? 0);

        n = await Scalar(c, "SELECT COUNT(*) FROM Tickets WHERE IsClosed=0", ct);
        int open = Convert.ToInt32(n ?? 0);

        var big = new List<(string Tablo, long Satir)>();
        // index_id 0 or 1 is the heap or clustered index, so each row is counted once per
        // partition and not once per index.
        await using (var cmd = new SqlCommand(@"SELECT TOP 6 t.name, SUM(p.rows) FROM sys.tables t JOIN sys.partitions p ON p.object_id=t.object_id AND p.index_id IN (0,1)
              GROUP BY t.name ORDER BY SUM(p.rows) DESC", c))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) big.Add((r.GetString(0), Convert.ToInt64(r.GetValue(1))));

        return new DbHealth
        {
            Version = ver, Edition = ed, RecoveryModel = rec, AutoClose = ac, AutoShrink = ash, PageVerify = pv,
            DataMb = dMb, DataUsedMb = dUsed, LogMb = lMb, LogUsedMb = lUsed,
            LastFullBackup = full, LastLogBackup = log, LastCheckDb = chk,
            FragmentedIndexes = frag, OpenTickets = open, BigTables = big
        };
    }

    /// <summary>Tanı bulgularını insan diline çevirir ve önerilen işlemi verir.</summary>
    public static List<HealthAdvice> Advise(DbHealth h)
    {
        var list = new List<HealthAdvice>();

        if (h.IsExpress)
        {
            decimal p = h.ExpressLimitPercent;
            // Up to 60% counts as fine, 60 to below 85% gives a warning, and 85% or more is
            // critical.
            list.Add(p >= 85 ? new HealthAdvice("Kritik", $"Express 10 GB sınırının %{p}'i dolu",
                    "Sınır dolunca SambaPOS yeni adisyon kaydedemez. Eski kayıtların arşivlenmesi ya da SQL Server sürümünün yükseltilmesi gerekir.")
              : p >= 60 ? new HealthAdvice("Uyarı", $"Express 10 GB sınırının %{p}'i dolu", "Şimdilik sorun yok ama büyümeyi izleyin.")
              : new HealthAdvice("Tamam", $"Veri boyutu: {h.DataUsedMb:0.#} MB (Express sınırının %{p}'i)", "Yeterli yer var."));
        }

        // FULL recovery counts as unmanaged when there is no log backup, or the last one is more
        // than two days old.
        if (h.RecoveryModel == "FULL" && (h.LastLogBackup is null || (DateTime.Now - h.LastLogBackup.Value).TotalDays > 2))
            list.Add(new HealthAdvice("Uyarı", "Kurtarma modeli FULL ama düzenli günlük yedeği yok",
                $"Günlük dosyası ({h.LogMb:0.#} MB) zamanla sınırsız büyür. SambaPOS kurulumlarında genelde SIMPLE modeli önerilir; günlük yedeği alan bir yedekleme planınız yoksa 'Kurtarma modelini SIMPLE yap' önerilir."));
        else
            list.Add(new HealthAdvice("Tamam", "Kurtarma modeli: " + h.RecoveryModel, h.RecoveryModel == "SIMPLE" ? "Günlük dosyası kendiliğinden yönetilir." : "Günlük yedekleri alınıyor."));

        // This fires only for a log over 1 GB that is less than 20% used, e.g. 2048 MB with 300 MB
        // used (300 < 409.6).
        if (h.LogMb > 1024 && h.LogUsedMb < h.LogMb * 0.2m)
            list.Add(new HealthAdvice("Uyarı", $"Günlük dosyası büyük ({h.LogMb:0} MB) ve çoğu boş",
                "Kurtarma modeli SIMPLE ise 'Günlük dosyasını küçült' ile yer kazanılabilir."));

        if (h.AutoClose) list.Add(new HealthAdvice("Uyarı", "AUTO_CLOSE açık",
            "Veritabanı boşta kalınca kapanıyor; SambaPOS ve bu program ilk bağlantıda saniyelerce bekliyor (kasma). Kapatılması önerilir."));
        if (h.AutoShrink) list.Add(new HealthAdvice("Uyarı", "AUTO_SHRINK açık",
            "Sürekli küçültme diski yorar ve dizinleri dağıtır. Kapatılması önerilir."));
        if (h.PageVerify != "CHECKSUM") list.Add(new HealthAdvice("Uyarı", "Sayfa doğrulama: " + h.PageVerify,
            "CHECKSUM, disk kaynaklı bozulmayı erken yakalar."));

        if (h.LastFullBackup is null)
            list.Add(new HealthAdvice("Kritik", "Bu veritabanının hiç yedeği yok", "Yedekleme ekranından hemen bir yedek alın."));
        else if ((DateTime.Now - h.LastFullBackup.Value).TotalDays > 7)
            list.Add(new HealthAdvice("Uyarı", $"Son yedek {h.LastFullBackup:dd.MM.yyyy} tarihli", "Haftada en az bir yedek önerilir."));
        else list.Add(new HealthAdvice("Tamam", $"Son yedek: {h.LastFullBackup:dd.MM.yyyy HH:mm}", ""));

        if (h.LastCheckDb is null) list.Add(new HealthAdvice("Uyarı", "Bütünlük kontrolü hiç yapılmamış",
            "'Bütünlük kontrolü' disk/dosya bozulmasını erken yakalar (restoran kapalıyken çalıştırın)."));
        else list.Add(new HealthAdvice("Tamam", $"Son bütünlük kontrolü: {h.LastCheckDb:dd.MM.yyyy}", ""));

        if (h.FragmentedIndexes > 0) list.Add(new HealthAdvice("Uyarı", $"{h.FragmentedIndexes} dağınık dizin",
            "'Dizinleri düzenle' sorguları hızlandırır."));
        else list.Add(new HealthAdvice("Tamam", "Dizinler düzenli", ""));

        if (h.OpenTickets > 0) list.Add(new HealthAdvice("Bilgi", $"{h.OpenTickets} açık adisyon var",
            "Ağır bakım işlemlerini (dizin yeniden oluşturma, bütünlük kontrolü) restoran kapalıyken yapın."));

        return list;
    }

    // =============================================================== BAKIM

    /// <summary>Sorgu iyileştiricinin istatistiklerini sp_updatestats ile yeniler. SambaPOS verisini değiştirmez.</summary>
    public async Task<string> UpdateStatisticsAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        var msgs = new StringBuilder();
        // sp_updatestats reports each table only through info messages, so the handler must be
        // attached before the command runs.
        c.InfoMessage += (_, e) => msgs.AppendLine(e.Message);
        await using (var cmd = new SqlCommand("EXEC sp_updatestats", c) { CommandTimeout = 1800 })
            await cmd.ExecuteNonQueryAsync(ct);
        // Each table's summary line ("N index(es)/statistic(s) have been updated") is counted,
        // except those reporting " 0 index". The figure therefore depends on the server's English
        // message text.
        int n = msgs.ToString().Split('\n').Count(l => l.Contains("statistic(s) have been updated", StringComparison.OrdinalIgnoreCase) && !l.Contains(" 0 index", StringComparison.OrdinalIgnoreCase));
        return $"İstatistikler güncellendi ({n} tablo).";
    }

    /// <summary>
    /// Dağınık dizinleri düzenler (%10'un üzeri: REORGANIZE; izin verilirse %30 ve üzeri: REBUILD).
    /// </summary>
    public async Task<List<string>> OptimizeIndexesAsync(bool allowRebuild, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        var targets = new List<(string Sema, string Tablo, string Dizin, double Frag)>();
        await using (var cmd = new SqlCommand(@"SELECT sc.name, t.name, i.name, s.avg_fragmentation_in_percent
              FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') s
              JOIN sys.indexes i ON i.object_id = s.object_id AND i.index_id = s.index_id
              JOIN sys.tables t ON t.object_id = s.object_id JOIN sys.schemas sc ON sc.schema_id = t.schema_id
              WHERE s.avg_fragmentation_in_percent > 10 AND s.page_count > 50 AND s.index_id > 0 AND i.name IS NOT NULL", c) { CommandTimeout = 600 })
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) targets.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.GetDouble(3)));

        var done = new List<string>();
        foreach (var (sema, table, index, frag) in targets)
        {
            // Rebuilding needs both the flag and at least 30% fragmentation. Everything from above
            // 10% up to that point is only reorganized.
            bool rebuild = allowRebuild && frag >= 30;
            // Schema, table and index names are bracket-quoted with ']' doubled because they
            // cannot be parameters.
            string sql = $"ALTER INDEX [{index.Replace("]", "]]")}] ON [{sema.Replace("]", "]]")}].[{table.Replace("]", "]]")}] {(rebuild ? "REBUILD" : "REORGANIZE")}";
            await using var cmd = new SqlCommand(sql, c) { CommandTimeout = 1800 };
            await cmd.ExecuteNonQueryAsync(ct);
            done.Add($"{table}.{index}: %{frag:0} → {(rebuild ? "yeniden oluşturuldu" : "düzenlendi")}");
        }
        return done;
    }

    /// <summary>DBCC CHECKDB: veriyi değiştirmeden bütünlüğü kontrol eder ve bulunan hataları döndürür. Restoran kapalıyken çalıştırın.</summary>
    public async Task<List<string>> CheckIntegrityAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        var errors = new List<string>();
        // With NO_INFOMSGS, messages above severity 10 that arrive as info messages are corruption
        // reports and are collected.
        c.InfoMessage += (_, e) =>
        {
            foreach (SqlError err in e.Errors)
                if (err.Class > 10) errors.Add(err.Message);
        };
        try
        {
            await using var cmd = new SqlCommand("DBCC CHECKDB WITH NO_INFOMSGS", c) { CommandTimeout = 3600 };
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException x)
        {
            // Errors that end the command are returned as results, so callers get one list and
            // never an exception for a SqlException.
            foreach (SqlError err in x.Errors) errors.Add(err.Message);
        }
        return errors;
    }

    /// <summary>Veritabanının AUTO_CLOSE, AUTO_SHRINK ve kurtarma modeli ayarlarını döndürür.</summary>
    public async Task<(bool AutoClose, bool AutoShrink, string Recovery)> GetDbOptionsAsync(CancellationToken ct = default)
    {
        // This runs the whole health query just to read three options.
        var h = await GetHealthAsync(ct);
        return (h.AutoClose, h.AutoShrink, h.RecoveryModel);
    }

    /// <summary>İzin verilen veritabanı ayarlarından birini ALTER DATABASE ile değiştirir.</summary>
    public async Task SetDbOptionAsync(string option, string value, CancellationToken ct = default)
    {
        // Option and value are written straight into the DDL, so only these pairs are accepted.
        // The comparison is case-sensitive, so "off" is rejected.
        string[] allowed = option switch { "AUTO_CLOSE" => new[] { "ON", "OFF" }, "AUTO_SHRINK" => new[] { "ON", "OFF" }, "RECOVERY" => new[] { "SIMPLE", "FULL" }, _ => throw new ArgumentException("Geçersiz ayar.") };
        if (!allowed.Contains(value)) throw new ArgumentException("Geçersiz ayar.");
        await using var c = await OpenAsync(ct);
        // NO_WAIT makes the change fail at once if other sessions block it, instead of waiting.
        await using var cmd = new SqlCommand($"ALTER DATABASE [{c.Database.Replace("]", "]]")}] SET {option} {value} WITH NO_WAIT", c);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// CHECKPOINT sonrası günlük dosyasını `targetMb` boyutuna küçültür ve günlük dosyasının yeni boyutunu (MB) döndürür.
    /// </summary>
    public async Task<decimal> ShrinkLogAsync(int targetMb = 64, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // Only the first log file is shrunk. A database with no log row fails here before anything
        // is changed.
        string lf = Convert.ToString(await Scalar(c, "SELECT TOP 1 name FROM sys.database_files WHERE type=1", ct)) ?? throw new InvalidOperationException("Günlük dosyası bulunamadı.");
        // CHECKPOINT runs first so that, under SIMPLE recovery, the inactive part of the log can
        // be cleared before the shrink. The target is in MB; 64 asks for a 64 MB log file.
        await using (var cmd = new SqlCommand("CHECKPOINT; DBCC SHRINKFILE (@n, @t) WITH NO_INFOMSGS", c) { CommandTimeout = 1800 })
        {
            cmd.Parameters.AddWithValue("@n", lf);
            cmd.Parameters.AddWithValue("@t", targetMb);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // This reads the size again because the shrink can stop above the target while active log
        // is still in use. size is in 8 KB pages: 8192 pages × 8 / 1024 = 64.0 MB.
        object? n = await Scalar(c, "SELECT CAST(size*8/1024.0 AS decimal(12,1)) FROM sys.database_files WHERE type=1", ct);
        return Convert.ToDecimal(n ?? 0);
    }

    // =============================================================== İŞLEM TEMİZLEME

    private static bool Included(string group, ClearOptions o) => group switch
    {
        "sales" => true,
        "stock" => o.Stock,
        "tasks" => o.Tasks,
        _ => false
    };

    public static string FreeStateJson(string state)
        => JsonSerializer.Serialize(new[] { new { S = state, SN = "Status" } }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    // ==================================================== ÖN İZLEME / ÇALIŞTIRMA

    private async Task<HashSet<string>> ExistingTablesAsync(SqlConnection c, SqlTransaction tx, CancellationToken ct)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = new SqlCommand("SELECT name FROM sys.tables", c, tx);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) set.Add(r.GetString(0));
        return set;
    }
}
