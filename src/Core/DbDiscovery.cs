using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// POS sunucusunu bulmak için: bu bilgisayardaki SambaPOS ayar dosyaları + yerel SQL Server
/// kurulumları + ağ keşfi (SQL Browser, UDP 1434). Belli bir veritabanı adına bağlı değil;
/// SambaPOS gerçekten ne kullanıyorsa oradan doğrular.
/// </summary>
public static class DbDiscovery
{
    /// <summary>Bu bilgisayarda kurulu örnekler (kayıt defteri).</summary>
    public static List<string> LocalInstances()
    {
        var found = new List<string>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var names = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (names is null) continue;
                foreach (var v in names.GetValueNames())
                {
                    var sv = v.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? Environment.MachineName
                        : Environment.MachineName + @"\" + v;
                    if (!found.Contains(sv, StringComparer.OrdinalIgnoreCase)) found.Add(sv);
                }
            }
            catch { /* yok say */ }
        }
        return found;
    }

    /// <summary>Ağdaki SQL Server'lar (SQL Browser broadcast).</summary>
    public static async Task<List<string>> NetworkInstancesAsync(int timeoutMs = 1800,
        CancellationToken ct = default)
    {
        var found = new List<string>();
        try
        {
            var req = new byte[] { 0x02 }; // CLNT_BCAST_EX
            using var udp = new UdpClient { EnableBroadcast = true };
            await udp.SendAsync(req, 1, new IPEndPoint(IPAddress.Broadcast, 1434));
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                var recv = udp.ReceiveAsync(ct).AsTask();
                if (await Task.WhenAny(recv, Task.Delay(until - DateTime.UtcNow, ct)) != recv) break;
                var resp = Encoding.ASCII.GetString((await recv).Buffer.Skip(3).ToArray());
                // "ServerName;HOST;InstanceName;SQLEXPRESS;IsClustered;No;...;;"
                foreach (var inst in resp.Split(";;", StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = inst.Split(';');
                    string? Get(string key)
                    {
                        for (var i = 0; i + 1 < p.Length; i += 2)
                            if (p[i].Equals(key, StringComparison.OrdinalIgnoreCase)) return p[i + 1];
                        return null;
                    }
                    var srv = Get("ServerName");
                    var name = Get("InstanceName");
                    if (string.IsNullOrEmpty(srv)) continue;
                    var s = string.IsNullOrEmpty(name) || name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? srv
                        : srv + @"\" + name;
                    if (!found.Contains(s, StringComparer.OrdinalIgnoreCase)) found.Add(s);
                }
            }
        }
        catch { /* ağ engelli/kapalı */ }
        return found;
    }

    internal sealed record Cred(bool Windows, string User, string Password, string Source);

    /// <summary>SambaPOS'un kendi ayar dosyalarından bağlantı bilgileri (veritabanı + kimlik).</summary>
    internal static List<(string server, string db, Cred cred)> SettingsConnections()
    {
        var r = new List<(string, string, Cred)>();
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string[] files =
        {
            Path.Combine(common, "SambaPOS", "SambaPOS5", "SambaSettings.txt"),
            Path.Combine(common, "SambaPOS", "SambaPOS4", "SambaSettings.txt"),
            Path.Combine(common, "EvvoBex", "SambaSettings.txt"),
        };
        foreach (var f in files)
        {
            try
            {
                if (!File.Exists(f)) continue;
                var m = Regex.Match(File.ReadAllText(f), "<ConnectionString>([^<]*)</ConnectionString>",
                    RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                var csb = new SqlConnectionStringBuilder(WebUtility.HtmlDecode(m.Groups[1].Value));
                if (string.IsNullOrWhiteSpace(csb.DataSource)) continue;
                r.Add((csb.DataSource, csb.InitialCatalog,
                    new Cred(csb.IntegratedSecurity, csb.UserID, csb.Password, Path.GetFileName(Path.GetDirectoryName(f))!)));
            }
            catch { /* atla */ }
        }
        return r;
    }

    private static string Norm(string server)
    {
        var s = server.Trim();
        if (s.StartsWith("(local)", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith(".", StringComparison.Ordinal) ||
            s.StartsWith("localhost", StringComparison.OrdinalIgnoreCase))
        {
            var bs = s.IndexOf('\\');
            s = Environment.MachineName + (bs >= 0 ? s[bs..] : "");
        }
        return s.ToUpperInvariant();
    }

    /// <summary>Tüm sunucuları tara. Girilen kimlik bilgisi de (extra) denenir.</summary>
    public static async Task<List<FoundServer>> ScanAsync(string? extraUser, string? extraPassword,
        bool includeNetwork, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var settings = SettingsConnections();

        // 1) Aday sunucular (sıralı, tekrarsız)
        var servers = new List<(string Host, string Source)>();
        void Add(string s, string src)
        {
            if (servers.All(x => Norm(x.Host) != Norm(s))) servers.Add((s, src));
        }
        foreach (var (srv, _, _) in settings) Add(srv, "SambaPOS ayarı");
        foreach (var s in LocalInstances()) Add(s, "bu bilgisayar");
        if (includeNetwork)
        {
            progress?.Report("Ağdaki SQL Server'lar aranıyor…");
            foreach (var s in await NetworkInstancesAsync(ct: ct)) Add(s, "ağ");
        }

        // 2) Denenecek kimlikler: Windows → ayarlardaki kimlikler → girilen
        var creds = new List<Cred> { new(true, "", "", "Windows") };
        foreach (var (_, _, c) in settings)
            if (!c.Windows && !creds.Any(x => x.User == c.User && x.Password == c.Password)) creds.Add(c);
        if (!string.IsNullOrWhiteSpace(extraUser))
            creds.Add(new Cred(false, extraUser.Trim(), extraPassword ?? "", "girilen"));

        // 3) Taramayla: örnek başına bağlanılabilen ilk kimlikle, örnekteki veritabanlarını listele
        var result = new List<FoundServer>();
        foreach (var (server, source) in servers)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"{server} taranıyor…");
            var fs = new FoundServer { Server = server, Source = source };
            result.Add(fs);

            string? lastErr = null;
            foreach (var cred in creds)
            {
                try
                {
                    fs.Databases.AddRange(await ScanServerAsync(server, cred, settings, ct));
                    lastErr = null;
                    break; // bu sunucuya bu kimlikle bağlanıldı
                }
                catch (SqlException ex) when (ex.Number == 18456)
                {
                    lastErr = "Giriş reddedildi (kullanıcı adı/parola gerekli).";
                    continue;
                }
                catch (Exception ex)
                {
                    lastErr = ex is SqlException { Number: -1 or 2 or 53 }
                        ? "Sunucuya ulaşılamadı (kapalı ya da ağ izni yok)."
                        : ex.Message;
                    if (ex is SqlException { Number: -1 or 2 or 53 }) break;
                }
            }
            // hiçbir veritabanını okuyamadıysak nedenini sonucun kendisine yaz
            fs.Error = lastErr;
        }
        return result;
    }

    private static async Task<List<FoundDb>> ScanServerAsync(string server, Cred cred,
        List<(string, string, Cred)> settings, CancellationToken ct)
    {
        var csb = new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = "master",
            TrustServerCertificate = true,
            Encrypt = false,
            ConnectTimeout = 4,
            ApplicationName = "EvvoBex Yonetim Merkezi (tarama)"
        };
        if (cred.Windows) csb.IntegratedSecurity = true; else { csb.UserID = cred.User; csb.Password = cred.Password; }

        var list = new List<FoundDb>();
        await using var conn = new SqlConnection(csb.ConnectionString);
        await conn.OpenAsync(ct);

        // Erişilebilir, çevrimiçi, kullanıcı veritabanları + toplam boyut (MB)
        var dbs = new List<(string name, double size)>();
        await using (var dc = new SqlCommand(@"SELECT d.name, CAST(SUM(CAST(f.size AS bigint)) * 8 / 1024.0 AS float)
                FROM sys.databases d LEFT JOIN sys.master_files f ON f.database_id = d.database_id
                WHERE d.database_id > 4 AND d.state = 0 AND HAS_DBACCESS(d.name) = 1 GROUP BY d.name ORDER BY d.name", conn))
        await using (var dr = await dc.ExecuteReaderAsync(ct))
        {
            while (await dr.ReadAsync(ct))
                dbs.Add((dr.GetString(0), dr.IsDBNull(1) ? 0 : dr.GetDouble(1)));
        }

        foreach (var (dbName, sizeMb) in dbs)
        {
            ct.ThrowIfCancellationRequested();
            var q = dbName.Replace("]", "]]");
            // Şema, ürün ve fiş sayısı; böyle bir tablo yok / okunamıyor ise atla
            await using var cmd = new SqlCommand(
                $@"SET NOCOUNT ON;
                    IF OBJECT_ID(@menuItems) IS NOT NULL AND OBJECT_ID(@tickets) IS NOT NULL
                    SELECT (SELECT ISNULL(MAX(CAST([Version] AS int)),0) FROM [{q}].dbo.VersionInfo),
                           (SELECT COUNT(*) FROM [{q}].dbo.MenuItems),
                           (SELECT COUNT(*) FROM [{q}].dbo.Tickets),
                           (SELECT MAX([Date]) FROM [{q}].dbo.Tickets)", conn)
            { CommandTimeout = 15 };
            cmd.Parameters.AddWithValue("@menuItems", $"[{q}].dbo.MenuItems");
            cmd.Parameters.AddWithValue("@tickets", $"[{q}].dbo.Tickets");
            try
            {
                await using var r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    list.Add(new FoundDb
                    {
                        Server = server,
                        Database = dbName,
                        WindowsAuth = cred.Windows,
                        User = cred.User,
                        Password = cred.Password,
                        Version = r.IsDBNull(0) ? 0 : r.GetInt32(0),
                        Products = r.GetInt32(1),
                        Tickets = r.GetInt32(2),
                        LastTicket = r.IsDBNull(3) ? null : r.GetDateTime(3),
                        SizeMb = sizeMb,
                        InSambaSettings = settings.Any(s => Norm(s.Item1) == Norm(server) &&
                                                            s.Item2.Equals(dbName, StringComparison.OrdinalIgnoreCase))
                    });
                }
            }
            catch { /* erişilemez tablo: atla */ }
        }
        return list;
    }
}
