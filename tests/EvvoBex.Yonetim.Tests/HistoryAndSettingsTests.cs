using System.IO;
using System.Text.Json;
using EvvoBex.Yonetim.Core;
using Xunit;

namespace EvvoBex.Yonetim.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time. These tests change a process-wide environment
/// variable.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ConfigFolderCollection
{
    public const string Name = "ConfigStore folder";
}

/// <summary>Points ApplicationData (XDG_CONFIG_HOME on Linux) at a fresh temp folder for one test.</summary>
public sealed class ConfigScope : IDisposable
{
    /// <summary>
    /// The previous value is restored on dispose. Null removes the variable.
    /// </summary>
    private readonly string? _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "evvobex-tests-" + Guid.NewGuid().ToString("N"));

    public ConfigScope()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        // Stops before writing if the store does not follow the variable, so a test never touches
        // the real settings folder.
        Assert.StartsWith(_dir, ConfigStore.Folder);
        // Fixes the log's database name, which makes the file "gecmis-Samba.jsonl".
        AuditLog.Database = "Samba";
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
        Directory.Delete(_dir, true);
    }
}

[Collection(ConfigFolderCollection.Name)]
public sealed class AuditLogTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder.
    /// </summary>
    private readonly ConfigScope _scope = new();

    public void Dispose() => _scope.Dispose();

    [Fact]
    public void Written_entries_read_back_newest_first_with_undo_data_for_the_undo_engine()
    {
        var undo = new List<PriceUndo> { new(101, 25.5m, 27m), new(102, null, 60m) };
        AuditLog.Write("Bağlandı", "Samba");
        AuditLog.Write("Fiyat değişti", "Ayran 25,50 → 27,00", true, UndoKinds.Prices, undo);
        AuditLog.Write("Yedek alındı", "C:\\yedek.bak");

        var latest = AuditLog.ReadLatest(10).ToList();

        Assert.Equal(new[] { "Yedek alındı", "Fiyat değişti", "Bağlandı" }, latest.Select(e => e.Action));
        // Ids start at 1 and grow per write. ReadLatest returns newest first, up to the given
        // count.
        Assert.Equal(new[] { 3, 2, 1 }, latest.Select(e => e.Id));
        Assert.Equal(new[] { "Yedek alındı", "Fiyat değişti" }, AuditLog.ReadLatest(2).Select(e => e.Action));
        Assert.Equal(3, AuditLog.Last()!.Id);
        var priced = latest[1];
        Assert.True(priced.CanUndo);
        Assert.Equal("prices", priced.UndoKind);
        Assert.Equal(undo, JsonSerializer.Deserialize<List<PriceUndo>>(priced.UndoData!));
        Assert.Null(latest[0].UndoData);
        Assert.EndsWith("gecmis-Samba.jsonl", AuditLog.FilePath);
    }

    [Fact]
    public void LastUndoable_skips_non_undoable_and_undone_entries()
    {
        Assert.Null(AuditLog.Last());
        Assert.Null(AuditLog.LastUndoable());
        var first = AuditLog.Write("Fiyat", "1", true, UndoKinds.Prices, new List<PriceUndo> { new(1, 5m, 6m) });
        var second = AuditLog.Write("Ürün eklendi", "2", true, UndoKinds.ProductsAdded, new List<int> { 7, 8 });
        AuditLog.Write("Bilgi", "3");
        // Undoable but with no undo kind, so LastUndoable passes over it.
        AuditLog.Write("Kancasız", "4", undoable: true);

        Assert.Equal(second.Id, AuditLog.LastUndoable()!.Id);

        AuditLog.MarkUndone(second);
        Assert.True(second.Undone);
        Assert.True(AuditLog.ReadLatest(10).Single(e => e.Id == second.Id).Undone);
        Assert.Equal(first.Id, AuditLog.LastUndoable()!.Id);

        AuditLog.MarkUndone(AuditLog.LastUndoable()!);
        Assert.Null(AuditLog.LastUndoable());
        // Marking undone adds no entry, and the next Id still continues at 5.
        Assert.Equal(4, AuditLog.ReadLatest(10).Count());
        Assert.Equal(5, AuditLog.Write("Sonra", "5").Id);
    }
}

[Collection(ConfigFolderCollection.Name)]
public sealed class ConfigStoreTests : IDisposable
{
    private readonly ConfigScope _scope = new();

    public void Dispose() => _scope.Dispose();

    [Fact]
    public void Settings_round_trip_keeps_password_and_pin_out_of_plain_text()
    {
        // A missing settings file loads as null.
        Assert.Null(ConfigStore.Load());
        var cfg = new AppConfig { Server = "KASA\\SQLEXPRESS", Database = "Restoran", User = "sa", MessagePort = 9001, AutoBackupBeforeRisky = false };
        ConfigStore.SetPassword(cfg, "Gizli;Şifre\"1");
        ConfigStore.SetMessagePass(cfg, "4821");

        ConfigStore.Save(cfg);
        var text = File.ReadAllText(Path.Combine(ConfigStore.Folder, "ayarlar.json"));
        var back = ConfigStore.Load()!;

        // The password and PIN never appear as plain text in the file; only the getters recover
        // them.
        Assert.DoesNotContain("Şifre", text);
        Assert.DoesNotContain("4821", text);
        Assert.Equal("Gizli;Şifre\"1", ConfigStore.GetPassword(back));
        Assert.Equal("4821", ConfigStore.GetMessagePass(back));
        Assert.Equal(("KASA\\SQLEXPRESS", "Restoran", "sa", 9001, false),
            (back.Server, back.Database, back.User, back.MessagePort, back.AutoBackupBeforeRisky));

        // Clearing the password leaves the message PIN unchanged.
        ConfigStore.SetPassword(back, "");
        ConfigStore.Save(back);
        Assert.Equal("", ConfigStore.GetPassword(ConfigStore.Load()!));
        Assert.Equal("4821", ConfigStore.GetMessagePass(ConfigStore.Load()!));
    }

    [Fact]
    public void Cut_off_settings_file_loads_as_no_settings()
    {
        Directory.CreateDirectory(ConfigStore.Folder);
        // Truncated JSON loads as null instead of throwing.
        File.WriteAllText(Path.Combine(ConfigStore.Folder, "ayarlar.json"), "{\"Server\": \"KASA");

        Assert.Null(ConfigStore.Load());
    }
}
