using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// Roller ve Yetkiler modülü. Permissions tablosunda (Name, Value, UserRoleId) Value=0 izin verir,
/// 0 dışındaki değer yasaklar. Katalogdaki yetkilerin çoğu kayıt yoksa izinli sayılır; DeniedByDefault
/// işaretli olanlar yalnız açık bir Value=0 kaydıyla izinlidir.
/// </summary>
public static class ModuleCatalogRoles
{
    /// <summary>(Yetki adı, bölüm başlığı, Türkçe açıklama, kayıt yoksa yasak sayılır mı)</summary>
    public static readonly (string Perm, string Group, string Title, bool DeniedByDefault)[] Catalog =
    {
        // — Ekran / menü erişimi —
        ("OpenNavigation",      "EKRAN YETKİLERİ",       "Ana menüye (navigasyon) girebilir",                    false),
        ("OpenDashboard",       "EKRAN YETKİLERİ",       "SambaPOS yönetim ekranına girebilir",                  false),
        ("OpenWorkPeriods",     "EKRAN YETKİLERİ",       "İş günü açıp kapatabilir (gün sonu)",                  false),
        ("OpenReports",         "EKRAN YETKİLERİ",       "Raporları açabilir",                                   false),
        ("OpenInventory",       "EKRAN YETKİLERİ",       "Stok ekranına girebilir",                              false),
        ("NavigateAccountView", "EKRAN YETKİLERİ",       "Hesaplar (cari) ekranını görebilir",                   false),
        ("OpenMarket",          "EKRAN YETKİLERİ",       "Market ekranına girebilir",                            false),

        // — Adisyon / sipariş —
        ("ChangeDepartment",          "ADİSYON YETKİLERİ", "Departman değiştirebilir",                             false),
        ("AddItemsToLockedTickets",   "ADİSYON YETKİLERİ", "Kilitli (mutfağa gitmiş) adisyona ürün ekleyebilir",    false),
        ("MoveOrders",                "ADİSYON YETKİLERİ", "Siparişleri başka adisyona/masaya taşıyabilir",         false),
        ("MoveUnlockedOrders",        "ADİSYON YETKİLERİ", "Henüz gönderilmemiş siparişleri taşıyabilir",           false),
        ("MergeTickets",              "ADİSYON YETKİLERİ", "Adisyonları birleştirebilir",                          false),
        ("DisplayOldTickets",         "ADİSYON YETKİLERİ", "Kapanmış eski adisyonları görebilir",                   false),
        ("DisplayOtherWaitersTickets","ADİSYON YETKİLERİ", "Diğer garsonların adisyonlarını görebilir",             false),
        ("RemoveTicketTag",           "ADİSYON YETKİLERİ", "Adisyon etiketini kaldırabilir",                        false),
        ("ChangeExtraProperty",       "ADİSYON YETKİLERİ", "Ekstra özellik girebilir",                             false),
        ("ChangeItemPrice",           "ADİSYON YETKİLERİ", "Satışta ürün fiyatını değiştirebilir",                 false),

        // — Rapor / hesap —
        ("ChangeReportDate",          "RAPOR VE HESAP", "Rapor tarihini değiştirebilir",       false),
        ("CreateAccount",             "RAPOR VE HESAP", "Yeni hesap (cari) açabilir",          false),

        // — Diğer —
        ("CanRefund",                 "DİĞER (SAMBAPOS 5)", "İade yapabilir",                    true),
        ("CanConfirmAdminPin",        "DİĞER (SAMBAPOS 5)", "Yönetici PIN onayı verebilir",     true),
        ("RemoveEntity",              "DİĞER (SAMBAPOS 5)", "Masayı/müşteriyi adisyondan kaldırabilir", false),
        ("ChangeEntity",              "DİĞER (SAMBAPOS 5)", "Adisyonun masasını/müşterisini değiştirebilir", false),
        ("ChangeOrderQuantity",       "DİĞER (SAMBAPOS 5)", "Sipariş miktarını değiştirebilir", false),
        ("DisplayOpenedTickets",      "DİĞER (SAMBAPOS 5)", "Açık adisyonları görebilir",       false),
        ("CanFinalizeTips",           "DİĞER (SAMBAPOS 5)", "Bahşişi kapatabilir",               false),
        ("RestoreWindow",             "DİĞER (SAMBAPOS 5)", "Tam ekrandan çıkabilir",           false),
    };

    /// <summary>
    /// The prefix keeps permission fields apart from real column names such as Name or IsAdmin, and
    /// AfterSave reads values back with the same key.
    /// </summary>
    private static string FieldKey(string perm) => "_perm_" + perm;

    public static ModuleDef Build() => new()
    {
        Key = "rol",
        Title = "Roller ve Yetkiler",
        Icon = "\uE8D7",
        Table = "UserRoles",
        OrderBy = "Name",
        NewName = "Garson",
        Description =
            "Kimin neyi yapabileceği: Garson, Kasiyer, Müdür… Bir rol açın, yetkilerini işaretleyin, " +
            "sonra 'Kullanıcılar' ekranından kişilere bu rolü verin. Yönetici rolü her şeye izinlidir.",
        Warning =
            "Kaydettiğinizde listedeki tüm yetkiler açıkça yazılır ve rol her departmanı kullanabilir " +
            "hale gelir. Değişiklik kasada kullanıcı yeniden giriş yapınca geçerli olur.",
        Fields = BuildFields(),
        DeleteChecks =
        {
            new DeleteCheck("SELECT COUNT(*) FROM AutomationCommandMaps WHERE UserRoleId=@id",
                "{0} otomasyon düğmesi eşlemesi bu role özel"),
        },
        Validate = async ctx =>
        {
            // A new role has no existing admin users, so the last-admin check below only matters
            // when editing.
            if (ctx.IsNew) return null;
            // A missing IsAdmin value counts as false, so the last-admin check runs rather than
            // being skipped.
            if (Convert.ToBoolean(ctx.Values.GetValueOrDefault("IsAdmin") ?? false)) return null;
            // Yöneticilik kaldırılırken: bu rol kullanıcısı olan tek yönetici rolüyse kaydetmeyi reddet.
            var isLastAdminRole = Convert.ToInt32(await SambaDb.HookScalarAsync(ctx,
                @"SELECT CASE WHEN EXISTS (SELECT 1 FROM UserRoles WHERE Id=@id AND IsAdmin=1)
                       AND EXISTS (SELECT 1 FROM Users WHERE UserRole_Id=@id)
                       AND NOT EXISTS (SELECT 1 FROM Users u JOIN UserRoles r ON r.Id=u.UserRole_Id WHERE r.IsAdmin=1 AND r.Id<>@id) THEN 1 ELSE 0 END",
                ("@id", ctx.Id)) ?? 0);
            // Rejects only when this role is admin now, has users, and no other admin role has any
            // users; an admin role with no users does not count as a fallback.
            return isLastAdminRole == 1
                ? "Bu rol, yönetici kullanıcıların tek rolü. Yöneticiliği kaldırmadan önce başka bir yönetici rolü ve kullanıcısı olmalı."
                : null;
        },
        AfterSave = async ctx =>
        {
            // Katalogdaki her yetki açıkça yazılır; formda değer yoksa yetkinin varsayılanı kullanılır.
            // Group and title are ignored here; only the name and the DeniedByDefault flag decide
            // what is written.
            foreach (var (perm, _, _, deniedByDefault) in Catalog)
            {
                // A missing form value falls back to the catalog default: allowed for ordinary
                // permissions, denied for DeniedByDefault ones, the same as the field's Default.
                var allowed = Convert.ToBoolean(ctx.Values.GetValueOrDefault(FieldKey(perm)) ?? !deniedByDefault);
                await SetPermission(ctx, perm, allowed);
            }
            // Her departman için UseDepartment_<Id> kaydı yoksa izinli (Value=0) olarak eklenir;
            // var olan kayıtlara dokunulmaz.
            var deptIds = new List<int>();
            // The read runs on the save's own connection and transaction, so departments added
            // earlier in the same save are included.
            await using (var cmd = new SqlCommand("SELECT Id FROM Departments", ctx.Connection, ctx.Transaction))
            {
                // The reader must be closed before further commands run on this connection, which
                // is why the IDs are collected into a list first.
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    deptIds.Add(reader.GetInt32(0));
            }
            foreach (var deptId in deptIds)
            {
                var dep = "UseDepartment_" + deptId;
                // Existing UseDepartment rows keep their Value, so a department denied earlier
                // stays denied; only departments without a row get Value=0.
                if (await SambaDb.HookScalarAsync(ctx,
                    "SELECT TOP 1 Id FROM Permissions WHERE UserRoleId=@r AND Name=@n", ("@r", ctx.Id), ("@n", dep)) == null)
                    await ctx.Db.InsertTrackedAsync(ctx, "Permissions", new()
                    {
                        ["Name"] = dep, ["Value"] = 0, ["UserRoleId"] = ctx.Id
                    });
            }
        },
    };

    /// <summary>Bir yetkiyi yazar: izinli ise Value=0, değilse Value=1. Rolün bu ada ait ilk kaydı
    /// varsa o güncellenir, yoksa yeni kayıt eklenir.</summary>
    private static async Task SetPermission(DefHookContext ctx, string name, bool allowed)
    {
        // 0 means allowed; any nonzero value denies, and 1 is written for a denial.
        var value = allowed ? 0 : 1;
        // ORDER BY Id makes the choice fixed when duplicate rows exist: the lowest Id is updated
        // and any later duplicates are left as they are.
        var existingId = await SambaDb.HookScalarAsync(ctx,
            "SELECT TOP 1 Id FROM Permissions WHERE UserRoleId=@r AND Name=@n ORDER BY Id",
            ("@r", ctx.Id), ("@n", name));

        if (existingId == null)
            await ctx.Db.InsertTrackedAsync(ctx, "Permissions", new()
            {
                ["Name"] = name, ["Value"] = value, ["UserRoleId"] = ctx.Id,
            });
        else
            await ctx.Db.UpdateTrackedAsync(ctx, "Permissions", Convert.ToInt32(existingId),
                new() { ["Value"] = value });
    }

    private static List<FieldDef> BuildFields()
    {
        var fields = new List<FieldDef>
        {
            new() { Column = "Name", Label = "Rol adı", Required = true, Unique = true, InList = true,
                    Help = "Ör. Garson, Kasiyer, Müdür" },
            new() { Column = "IsAdmin", Label = "Yönetici (her şeye izinli)", Kind = FieldKind.Bool, InList = true, ListWidth = 90,
                    Help = "Açıksa aşağıdaki işaretlere bakılmaz; bu roldeki herkes her şeyi yapabilir." },
            new() { Column = "DepartmentId", Label = "Varsayılan departman", Kind = FieldKind.Lookup,
                    LookupSql = "SELECT Id, Name FROM Departments ORDER BY SortOrder, Name", ZeroText = "Yok",
                    Help = "Kullanıcı girişte bu departmanla başlar." },
            new()
            {
                Column = "_users", Label = "Bu roldeki kullanıcılar", Kind = FieldKind.Int, Virtual = true, ReadOnly = true,
                LoadSql = "SELECT COUNT(*) FROM Users WHERE UserRole_Id=@id",
                Help = "Bilgi: kaç kişi bu rolde (Kullanıcılar ekranından değiştirilir).",
            },
        };

        // Yetkiler bölüm bölüm; işaretli kutu "izin ver" demektir. DeniedByDefault yetkileri yalnız Value=0
        // kaydı varsa işaretli yüklenir, diğerleri Value<>0 kaydı yoksa işaretli yüklenir.
        string? lastGroup = null;
        foreach (var (perm, group, title, deniedByDefault) in Catalog)
        {
            // The two queries mirror the catalog defaults. A DeniedByDefault permission with no row
            // loads unchecked, while an ordinary one with no row loads checked. For example, no
            // CanRefund row loads as 0 and no MergeTickets row loads as 1.
            string load = deniedByDefault
                ? $"SELECT CASE WHEN EXISTS (SELECT 1 FROM Permissions WHERE UserRoleId=@id AND Name='{perm}' AND Value=0) THEN 1 ELSE 0 END"
                : $"SELECT CASE WHEN EXISTS (SELECT 1 FROM Permissions WHERE UserRoleId=@id AND Name='{perm}' AND Value<>0) THEN 0 ELSE 1 END";
            // Virtual fields are not stored in UserRoles columns; AfterSave reads them from Values
            // under the _perm_ key.
            fields.Add(new FieldDef
            {
                Column = FieldKey(perm),
                Label = title,
                Kind = FieldKind.Bool,
                Virtual = true,
                Default = !deniedByDefault,
                Section = group != lastGroup ? group : null,
                LoadSql = load,
            });
            lastGroup = group;
        }

        return fields;
    }
}
