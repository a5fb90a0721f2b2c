using EvvoBex.Yonetim.Core;
using Xunit;

namespace EvvoBex.Yonetim.Tests;

public sealed class HealthAdviceTests
{
    /// <summary>
    /// The defaults describe a healthy database. Each test changes one argument, and DataMb is
    /// always twice the used size.
    /// </summary>
    private static DbHealth H(string edition = "Standard Edition", decimal used = 500, string recovery = "SIMPLE",
        int? logBackupDays = null, decimal logMb = 100, decimal logUsed = 50, bool autoClose = false,
        bool autoShrink = false, string pageVerify = "CHECKSUM", double? fullDays = 1, int? checkDays = 1,
        int frag = 0, int open = 0) => new()
    {
        Edition = edition, DataMb = used * 2, DataUsedMb = used, RecoveryModel = recovery,
        LastLogBackup = Ago(logBackupDays), LogMb = logMb, LogUsedMb = logUsed, AutoClose = autoClose,
        AutoShrink = autoShrink, PageVerify = pageVerify, LastFullBackup = Ago(fullDays), LastCheckDb = Ago(checkDays),
        FragmentedIndexes = frag, OpenTickets = open,
    };

    /// <summary>
    /// Null means never. Fractional days are allowed, counted back from now.
    /// </summary>
    private static DateTime? Ago(double? days) => days is { } d ? DateTime.Now.AddDays(-d) : null;

    [Fact]
    public void Healthy_database_gets_only_ok_advice()
    {
        var advice = SambaDb.Advise(H());

        // A healthy database still gets four "Tamam" items, with the recovery model first.
        Assert.Equal(4, advice.Count);
        Assert.All(advice, a => Assert.Equal("Tamam", a.Level));
        Assert.Equal("Kurtarma modeli: SIMPLE", advice[0].Title);
    }

    /// <summary>
    /// Levels follow used MB out of 10240: 6144 is 60 % and 8704 is 85 %. The edition name matches
    /// regardless of case or suffix.
    /// </summary>
    [Theory]
    [InlineData("Express Edition", 6000, "Tamam")]     // 58.6 %
    [InlineData("Express Edition", 6144, "Uyarı")]     // 60.0 %
    [InlineData("express edition (64-bit)", 8600, "Uyarı")]
    [InlineData("Express Edition", 8704, "Kritik")]    // 85.0 %
    [InlineData("Standard Edition", 10000, null)]
    public void Express_size_limit_levels(string edition, int usedMb, string? level)
    {
        var advice = SambaDb.Advise(H(edition: edition, used: usedMb));

        var express = advice.Where(a => a.Title.Contains("Express")).ToList();
        if (level is null) { Assert.Empty(express); return; }
        Assert.Equal(level, Assert.Single(express).Level);
        // Express advice is always listed first.
        Assert.Same(express[0], advice[0]);
    }

    [Theory]
    [InlineData("fullNoLogBackup", "Uyarı", "Kurtarma modeli FULL ama düzenli günlük yedeği yok")]
    [InlineData("fullOldLogBackup", "Uyarı", "Kurtarma modeli FULL ama düzenli günlük yedeği yok")]
    [InlineData("fullRecentLogBackup", null, null)]
    [InlineData("bigEmptyLog", "Uyarı", "Günlük dosyası büyük (2048 MB) ve çoğu boş")]
    [InlineData("bigUsedLog", null, null)]
    [InlineData("smallEmptyLog", null, null)]
    [InlineData("autoClose", "Uyarı", "AUTO_CLOSE açık")]
    [InlineData("autoShrink", "Uyarı", "AUTO_SHRINK açık")]
    [InlineData("tornPage", "Uyarı", "Sayfa doğrulama: TORN_PAGE_DETECTION")]
    [InlineData("noBackup", "Kritik", "Bu veritabanının hiç yedeği yok")]
    [InlineData("oldBackup", "Uyarı", "Son yedek ")]
    [InlineData("weekOldBackup", null, null)]
    [InlineData("noCheckDb", "Uyarı", "Bütünlük kontrolü hiç yapılmamış")]
    [InlineData("fragmented", "Uyarı", "3 dağınık dizin")]
    [InlineData("openTickets", "Bilgi", "5 açık adisyon var")]
    public void Each_finding_gives_its_own_advice(string finding, string? level, string? title)
    {
        // Each case departs from the healthy defaults by one value, so at most one non-ok item is
        // expected.
        var h = finding switch
        {
            "fullNoLogBackup" => H(recovery: "FULL"),
            "fullOldLogBackup" => H(recovery: "FULL", logBackupDays: 3),
            "fullRecentLogBackup" => H(recovery: "FULL", logBackupDays: 1),
            "bigEmptyLog" => H(logMb: 2048, logUsed: 300),
            "bigUsedLog" => H(logMb: 2048, logUsed: 500),
            "smallEmptyLog" => H(logMb: 1024, logUsed: 0),
            "autoClose" => H(autoClose: true),
            "autoShrink" => H(autoShrink: true),
            "tornPage" => H(pageVerify: "TORN_PAGE_DETECTION"),
            "noBackup" => H(fullDays: null),
            "oldBackup" => H(fullDays: 7.5),          // the limit is 7 days
            "weekOldBackup" => H(fullDays: 6.5),
            "noCheckDb" => H(checkDays: null),
            "fragmented" => H(frag: 3),
            "openTickets" => H(open: 5),
            _ => throw new ArgumentException(finding),
        };

        var notOk = SambaDb.Advise(h).Where(a => a.Level != "Tamam").ToList();

        if (level is null) { Assert.Empty(notOk); return; }
        var a = Assert.Single(notOk);
        Assert.Equal(level, a.Level);
        // StartsWith, because titles may carry detail after the prefix.
        Assert.StartsWith(title!, a.Title);
    }
}
