/*
 * Collects a snapshot of the local Windows machine for a status panel, covering OS and CPU
 * details, CPU load, RAM, fixed disks, IPv4 addresses, process memory, running SQL Server
 * instances and this program's own usage. ReadAsync does the blocking reads on a worker thread. It
 * then optionally queries SQL Server for its edition and memory cap, and finally derives advice
 * entries from the filled snapshot. CPU percentages come from deltas against counters kept in
 * static fields, so each reading depends on the previous call. Helpers also shrink this process's
 * memory, delete old temp files and format backup rows for display.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace EvvoBex.Yonetim.Core;

/// <summary>Anlık durum özeti — bu bilgisayardan toplanan "içindeki PC" panosu.</summary>
public sealed class PcSnapshot
{
    public string Machine { get; set; } = "";
    public string Os { get; set; } = "";
    public string Cpu { get; set; } = "";
    public int Cores { get; set; }

    public double CpuPercent { get; set; }
    public double RamTotalGb { get; set; }
    public double RamUsedGb { get; set; }
    /// <summary>
    /// Returns 0 instead of dividing by zero when the total is unknown, for example when
    /// GlobalMemoryStatusEx failed and RamTotalGb stayed 0.
    /// </summary>
    public double RamRatio => RamTotalGb <= 0 ? 0 : RamUsedGb / RamTotalGb;
    public TimeSpan Uptime { get; set; }

    public List<string> Ips { get; } = [];
    public List<DiskInfo> Disks { get; } = [];

    public List<ProcInfo> Top { get; } = [];      // en çok bellek kullanan 8
    public List<ProcInfo> Pos { get; } = [];      // SambaPOS / POS halkası

    public double SqlMemMb { get; set; }          // Tüm SQL Server örnekleri
    public int SqlCount { get; set; }             // Çalışan SQL örneği
    public string SqlDetail { get; set; } = "";   // Sürüm / sürüm adı (SQL'e sorulursa)
    public long? SqlMaxMemMb { get; set; }        // SQL kendi `max server memory` ayarı

    public double SelfMemMb { get; set; }
    public double SelfCpuPercent { get; set; }

    public List<Advice> Advices { get; } = [];
}

public sealed record Advice(string Level, string Title, string Detail)
{
    /// <summary>
    /// "kritik" and "uyarı" share one glyph and every other level, including "bilgi" and "iyi",
    /// gets the second; IsBad groups the same two levels.
    /// </summary>
    public string Icon => Level switch { "kritik" => "\uE7BA", "uyarı" => "\uE7BA", _ => "\uE946" };
    public bool IsBad => Level is "kritik" or "uyarı";
}

/// <summary>Yerel bilgisayarı (RAM/CPU/disk/süreçler) okuyan, hafif yardımcı.</summary>
public static class PcInfo
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// The API requires dwLength to be set to the struct size before the call, which ReadAsync
        /// does.
        /// </summary>
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(nint hProcess);

    /// <summary>
    /// Previous GetSystemTimes and self-CPU samples shared between calls; CpuPercent and SelfCpu
    /// compute load as a difference from these.
    /// </summary>
    private static long _lastIdle, _lastKernel, _lastUser;
    private static TimeSpan _lastSelfCpu;
    private static DateTime _lastSelfAt;

    /// <summary>
    /// Kernel time includes idle time, so busy is (kernel + user − idle) over kernel + user.
    /// Example: dk=800, du=200, di=600 gives total 1000, busy 400, so 40%.
    /// </summary>
    private static double CpuPercent()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        long di = idle - _lastIdle, dk = kernel - _lastKernel, du = user - _lastUser;
        bool first = _lastKernel == 0;
        _lastIdle = idle; _lastKernel = kernel; _lastUser = user;
        // With no previous sample the deltas are meaningless, so it waits 250 ms and measures
        // again against the counters just stored.
        if (first) { Thread.Sleep(250); return CpuPercent(); }
        long total = dk + du;
        return total <= 0 ? 0 : Math.Clamp((total - di) * 100.0 / total, 0, 100);
    }

    /// <summary>
    /// The first call has no earlier sample and returns 0. Example: 500 ms of CPU over 1000 ms of
    /// wall time on 4 cores gives 500/1000/4·100 = 12.5%.
    /// </summary>
    private static double SelfCpu(Process self)
    {
        var now = DateTime.UtcNow;
        var cpu = self.TotalProcessorTime;
        double p = 0;
        if (_lastSelfAt != default)
        {
            var dt = (now - _lastSelfAt).TotalMilliseconds;
            if (dt > 0) p = (cpu - _lastSelfCpu).TotalMilliseconds / dt / Environment.ProcessorCount * 100;
        }
        _lastSelfAt = now; _lastSelfCpu = cpu;
        return Math.Clamp(p, 0, 100);
    }

    /// <summary>
    /// Returns "" when the key or value is missing or reading it throws, so callers can concatenate
    /// the result without null checks.
    /// </summary>
    private static string Reg(string path, string name)
    {
        try { using var k = Registry.LocalMachine.OpenSubKey(path); return Convert.ToString(k?.GetValue(name)) ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Blocking reads run inside Task.Run and the SQL query runs afterwards; a null connection
    /// string skips SQL. Most failures are swallowed so a partial snapshot is still returned.
    /// </summary>
    public static async Task<PcSnapshot> ReadAsync(string? sqlConnectionString)
    {
        var s = new PcSnapshot { Machine = Environment.MachineName, Cores = Environment.ProcessorCount };

        await Task.Run(() =>
        {
            // —— Windows / işlemci
            string os = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string disp = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
            string build = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
            // Builds 22000 and later still carry the Windows 10 product name in the registry, so
            // the text is swapped to Windows 11.
            if (int.TryParse(build, out var b) && b >= 22000) os = os.Replace("Windows 10", "Windows 11");
            s.Os = $"{os} {disp} (derleme {build}) · {(Environment.Is64BitOperatingSystem ? "64" : "32")} bit";
            s.Cpu = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString").Trim();
            s.CpuPercent = CpuPercent();

            // —— Bellek
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref ms))
            {
                s.RamTotalGb = ms.ullTotalPhys / 1_073_741_824.0;
                s.RamUsedGb = (ms.ullTotalPhys - ms.ullAvailPhys) / 1_073_741_824.0;
            }
            // Uptime is the time since boot, as TickCount64 counts milliseconds from system start.
            s.Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);

            // —— Diskler
            foreach (var d in DriveInfo.GetDrives())
            {
                // Each drive is wrapped separately so a drive that throws while being queried is
                // skipped without losing the others.
                try
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    // "C:\" becomes "C:"; sizes are converted from bytes to GiB.
                    s.Disks.Add(new DiskInfo(d.Name.TrimEnd('\\'), d.VolumeLabel, d.TotalSize / 1_073_741_824.0, d.AvailableFreeSpace / 1_073_741_824.0));
                }
                catch { }
            }

            // —— IP adresleri
            try
            {
                // Only adapters that are up and not loopback are kept, and only their IPv4
                // addresses, each labelled with the adapter name.
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    foreach (var a in ni.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            s.Ips.Add($"{a.Address} ({ni.Name})");
                }
            }
            catch { }

            // —— Süreçler
            var all = new List<ProcInfo>();
            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    // Working set in MiB. For sqlservr it is summed across instances, so SqlMemMb
                    // is the total for all running instances.
                    double mem = proc.WorkingSet64 / 1_048_576.0;
                    string name = proc.ProcessName;
                    all.Add(new ProcInfo(name, proc.Id, mem, ""));
                    if (name.Equals("sqlservr", StringComparison.OrdinalIgnoreCase))
                    {
                        s.SqlMemMb += mem; s.SqlCount++;
                    }
                    if (name.StartsWith("Samba", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("Alfa", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("EvvoBex", StringComparison.OrdinalIgnoreCase))
                        s.Pos.Add(new ProcInfo(name, proc.Id, mem, PosNote(name)));
                }
                catch { }
                finally { proc.Dispose(); }
            }
            // Pseudo-processes are excluded, then rows are grouped by name with memory summed and
            // the first Id kept. Example: three processes of one name at 100, 200 and 50 MB become
            // one 350 MB row noted "3 işlem". The eight largest are kept.
            s.Top.AddRange(all.Where(x => x.Name is not ("Idle" or "System" or "Memory Compression" or "Registry"))
                .GroupBy(x => x.Name)
                .Select(g => new ProcInfo(g.Key, g.First().Id, g.Sum(x => x.MemMb), g.Count() > 1 ? $"{g.Count()} işlem" : ""))
                .OrderByDescending(x => x.MemMb)
                .Take(8));
            // Sorted by name, case-insensitively, so the list order is stable between refreshes.
            s.Pos.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            // —— Bu programın kendi kullanımı
            using var self = Process.GetCurrentProcess();
            s.SelfMemMb = self.PrivateMemorySize64 / 1_048_576.0;
            s.SelfCpuPercent = SelfCpu(self);
        });

        // —— SQL Server (sorgu tavanı bekleyebilir)
        if (sqlConnectionString is not null)
        {
            try
            {
                // Any failure here leaves SqlDetail empty and SqlMaxMemMb null; the rest of the
                // snapshot is unaffected.
                await using var c = new Microsoft.Data.SqlClient.SqlConnection(sqlConnectionString);
                await c.OpenAsync();
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)), CAST(SERVERPROPERTY('Edition') AS nvarchar(100)),\n                    (SELECT CAST(value_in_use AS bigint) FROM sys.configurations WHERE name = 'max server memory (MB)')", c);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    s.SqlDetail = r.GetString(1) + " · sürüm " + r.GetString(0);
                    // Column 2 comes from a subquery and is null when no matching configuration
                    // row is found.
                    s.SqlMaxMemMb = r.IsDBNull(2) ? null : r.GetInt64(2);
                }
            }
            catch { }
        }

        BuildAdvice(s);
        return s;
    }

    /// <summary>
    /// Known names map to a Turkish description, and the messaging-server name matches by prefix.
    /// Any other name gets "" and shows no note.
    /// </summary>
    private static string PosNote(string name) => name switch
    {
        "Samba.Presentation" => "SambaPOS kasa programı",
        _ when name.StartsWith("Samba.MessagingServer") => "SambaPOS Mesaj Sunucusu (kasaları birbirine bağlar)",
        "EvvoBex Yonetim Merkezi" => "bu program",
        "EvvoBex.DevStudio.Agent" => "DevStudio bağlantı servisi (kullanmıyorsanız kapatılabilir)",
        _ => ""
    };

    /// <summary>
    /// Checks run in a fixed order, so entries appear memory, disks, uptime, CPU, SQL, then extra
    /// services. Memory and each disk add at most one entry, choosing the critical level first.
    /// </summary>
    private static void BuildAdvice(PcSnapshot s)
    {
        // bellek
        if (s.RamRatio > 0.90)
            s.Advices.Add(new("kritik", "Bellek neredeyse dolu", $"{s.RamUsedGb:0.#} / {s.RamTotalGb:0.#} GB kullanılıyor. Kasa yavaşlar. Kullanılmayan programları kapatın; mümkünse belleği artırın."));
        else if (s.RamRatio > 0.80)
            s.Advices.Add(new("uyarı", "Bellek kullanımı yüksek", $"%{s.RamRatio * 100:0} dolu. Aşağıdaki listede en çok bellek kullananlara bakın."));

        // diskler
        foreach (var d in s.Disks)
        {
            // Either condition is critical. Example: a 100 GB disk with 4 GB free is critical
            // through the free-space test even though it is only 96% used.
            if (d.FreeGb < 5 || d.UsedRatio > 0.95)
                s.Advices.Add(new("kritik", $"{d.Name} diski dolmak üzere", $"Yalnızca {d.FreeGb:0.#} GB boş. Veritabanı büyüyemezse SambaPOS hata verir. Geçici dosyaları temizleyin, eski yedekleri taşıyın."));
            else if (d.UsedRatio > 0.88)
                s.Advices.Add(new("uyarı", $"{d.Name} diskinde yer azalıyor", $"{d.FreeGb:0.#} GB boş (%{d.UsedRatio * 100:0} dolu)."));
        }

        // çalışma süresi
        if (s.Uptime.TotalDays > 10)
            s.Advices.Add(new("uyarı", "Bilgisayar uzun süredir yeniden başlatılmadı", $"{(int)s.Uptime.TotalDays} gündür açık. Haftada bir yeniden başlatmak belleği temizler ve güncellemeleri tamamlar."));

        // cpu
        if (s.CpuPercent > 85)
            s.Advices.Add(new("uyarı", "İşlemci çok meşgul", $"%{s.CpuPercent:0}. En çok kaynak kullanan programlara bakın."));

        // sql örnekleri
        if (s.SqlCount > 1)
            s.Advices.Add(new("bilgi", $"{s.SqlCount} SQL Server örneği çalışıyor", "Her biri bellek kullanır. Kullanılmayan örnek varsa hizmetini durdurmak bilgisayarı rahatlatır (bilmiyorsanız dokunmayın)."));
        // SQL Server's default unlimited setting is 2147483647 MB, equal to int.MaxValue. The
        // advice is only raised on machines with 8.5 GB of RAM or less.
        if (s.SqlMaxMemMb is { } mx && mx >= int.MaxValue && s.RamTotalGb <= 8.5)
            s.Advices.Add(new("bilgi", "SQL Server'ın bellek sınırı yok", "SQL Server zamanla belleği doldurabilir. 8 GB ve altı bilgisayarlarda 'max server memory' değerini 1–2 GB'a ayarlamak kasayı rahatlatır (SQL Bakımı / teknik servis)."));

        // gereksiz
        if (s.Pos.Any(p => p.Name == "EvvoBex.DevStudio.Agent"))
            s.Advices.Add(new("bilgi", "DevStudio servisi çalışıyor", "Kullanmıyorsanız Hizmetler'den 'EvvoBex DevStudio' servisini durdurabilirsiniz."));

        // Informational entries also count, so "Her şey yolunda" appears only when no check added
        // anything.
        if (s.Advices.Count == 0) s.Advices.Add(new("iyi", "Her şey yolunda", "Bellek, disk ve işlemci normal görünüyor."));
    }

    /// <summary>Bu programın belleğini toparla.</summary>
    public static void TrimSelf()
    {
        try
        {
            // A non-blocking, optimized gen-2 collection runs first so that memory the runtime
            // frees is not kept in the working set. EmptyWorkingSet then removes this process's
            // pages from RAM, and later accesses page them back in.
            GC.Collect(2, GCCollectionMode.Optimized, false);
            using var p = Process.GetCurrentProcess();
            EmptyWorkingSet(p.Handle);
        }
        catch { }
    }

    /// <summary>Windows geçici klasörlerindeki 3 günden eski dosyaları siler. Silinemeyenler atlanır.</summary>
    public static (int files, double mb) CleanTemp()
    {
        // The cutoff uses local time, matching FileInfo.LastWriteTime.
        int files = 0; long bytes = 0;
        var cutoff = DateTime.Now.AddDays(-3);
        // Distinct with a case-insensitive comparer avoids scanning one folder twice when both
        // roots resolve to the same path text.
        var roots = new[] { Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") }
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            try
            {
                // IgnoreInaccessible skips folders it cannot open instead of ending the whole
                // enumeration.
                foreach (var f in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        if (fi.LastWriteTime > cutoff) continue;
                        var len = fi.Length;
                        fi.Delete();
                        // Counters rise only after Delete succeeds, so locked files add neither to
                        // the count nor to the size. Length is read before deleting.
                        files++; bytes += len;
                    }
                    catch { } // kilitli / kullanılan dosya — atla
                }
            }
            catch { }
        }
        // Bytes are converted to MiB, e.g. 3,145,728 bytes returns 3.0.
        return (files, bytes / 1_048_576.0);
    }
}

public sealed class BackupRow
{
    public string Path { get; init; } = "";
    public DateTime Finished { get; init; }
    public decimal SizeMb { get; init; }
    public string Kind { get; init; } = "";
    public string By { get; init; } = "";
    /// <summary>
    /// Day.month.year with 24-hour time, for example 05.03.2024 14:07.
    /// </summary>
    public string FinishedText => Finished.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// One decimal place, followed by " MB".
    /// </summary>
    public string SizeText => SizeMb.ToString("0.0") + " MB";
}
