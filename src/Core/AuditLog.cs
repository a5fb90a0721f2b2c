using System.IO;
using System.Text.Json;

namespace EvvoBex.Yonetim.Core;

/// <summary>İşlem geçmişi kaydı; geri alınabilirse türü ve verisiyle.</summary>
public sealed class AuditEntry
{
    public int Id { get; set; }
    public DateTime Time { get; set; }
    public string Action { get; set; } = "";
    public string Detail { get; set; } = "";
    public string User { get; set; } = "";
    public bool CanUndo { get; set; }
    public bool Undone { get; set; }
    /// <summary>Geri alma türü (UndoKinds).</summary>
    public string? UndoKind { get; set; }
    /// <summary>Geri alma verisi (JSON).</summary>
    public string? UndoData { get; set; }
    /// <summary>Satır görüntüleri (SnapshotJson biçiminde JSON dizi).</summary>
    public string UndoJson { get; set; } = "";
    public string TimeText => Time.ToString("dd.MM.yyyy HH:mm");
}

/// <summary>Veritabanı başına dosyada tutulan işlem geçmişi (satır başına bir JSON kayıt).</summary>
public static class AuditLog
{
    /// <summary>
    /// One lock covers every read and read-modify-write of the file, so Id assignment and rewrites
    /// do not interleave within this process.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Kayıtların ait olduğu veritabanı; dosya adını belirler.</summary>
    public static string Database { get; set; } = "";

    /// <summary>
    /// One file per database; an empty Database name falls back to a shared "genel" file.
    /// </summary>
    public static string FilePath => Path.Combine(ConfigStore.Folder, "gecmis-" + (Database.Length == 0 ? "genel" : Database) + ".jsonl");

    /// <summary>Bir işlemi kaydeder; inverseAction/inverseData verilirse geri alınabilir.</summary>
    public static AuditEntry Write(string action, string detail, bool undoable = false, string? inverseAction = null, object? inverseData = null)
    {
        lock (Gate)
        {
            // The Id continues from the last line, e.g. 8 after an entry with Id 7, and 1 for an
            // empty file. CanUndo needs an inverse kind as well as the flag. The data is
            // serialized with its runtime type so properties of the actual object are kept.
            var e = new AuditEntry
            {
                Id = (ReadAll().LastOrDefault()?.Id ?? 0) + 1,
                Time = DateTime.Now,
                Action = action,
                Detail = detail,
                User = Environment.UserName,
                CanUndo = undoable && inverseAction != null,
                UndoKind = inverseAction,
                UndoData = inverseData == null ? null : JsonSerializer.Serialize(inverseData, inverseData.GetType()),
            };
            Directory.CreateDirectory(ConfigStore.Folder);
            File.AppendAllText(FilePath, JsonSerializer.Serialize(e) + Environment.NewLine);
            return e;
        }
    }

    /// <summary>En yeni kayıtlar önce.</summary>
    public static IEnumerable<AuditEntry> ReadLatest(int max)
    {
        // The list is reversed so the newest entries come first; max 0 gives an empty list.
        lock (Gate) return ReadAll().AsEnumerable().Reverse().Take(max).ToList();
    }

    public static AuditEntry? Last() => ReadLatest(1).FirstOrDefault();

    public static AuditEntry? LastUndoable()
    {
        lock (Gate) return ReadAll().LastOrDefault(e => e.CanUndo && !e.Undone);
    }

    /// <summary>Kaydı geri alındı olarak işaretler.</summary>
    public static void MarkUndone(AuditEntry entry)
    {
        lock (Gate)
        {
            var all = ReadAll();
            foreach (var e in all.Where(e => e.Id == entry.Id)) { e.Undone = true; e.CanUndo = false; }
            // The whole file is rewritten with the flag set, because lines cannot be edited in
            // place.
            File.WriteAllLines(FilePath, all.Select(e => JsonSerializer.Serialize(e)));
            // The caller's instance is updated too, so it matches the file.
            entry.Undone = true; entry.CanUndo = false;
        }
    }

    private static List<AuditEntry> ReadAll()
    {
        if (!File.Exists(FilePath)) return new();
        // Blank lines are skipped; any other line must be valid JSON or deserializing throws.
        return File.ReadAllLines(FilePath).Where(l => l.Length > 0)
            .Select(l => JsonSerializer.Deserialize<AuditEntry>(l)!).ToList();
    }
}

/// <summary>Satır görüntüsü JSON'u: [{"t": tablo, "id": Id, "c": [kolonlar]}].</summary>
public static class SnapshotJson
{
    public static List<RowSnap> Rows(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.EnumerateArray()
            .Select(row => new RowSnap { Table = row.GetProperty("t").GetString() ?? "", Cols = Cols(row).ToList() }).ToList();
    }

    public static IEnumerable<ColVal> Cols(JsonElement row) =>
        row.TryGetProperty("c", out var c) ? c.Deserialize<List<ColVal>>() ?? new() : new List<ColVal>();
}
