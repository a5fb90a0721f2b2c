/*
 * Declares every settings screen of the admin tool as data: each ModuleDef names a table, its
 * editable fields, its child tables, the checks that can block a delete, and optional async hooks
 * that run on insert, validation or save. Build assembles the list once, and All appends one more
 * definition from ModuleCatalogRoles; Find looks a screen up by its key. Small factories (Name,
 * Sort, MapFields, Map, ProductMap) give the screens the same column setup and the same defaults
 * for "where it applies" rows. The hooks use the shared DefHookContext (Values, Id, Notes,
 * connection and transaction), so the rows they create are written in the same transaction as the
 * main record. CreateAccountAndTransactionAsync is shared by the tax and discount screens to set
 * up the ledger account and transaction type behind a new record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// SambaPOS'taki EN ÖNEMLİ ayar grupları. Her tanım bir ayar ekranıdır;
/// yeni bir ekran eklemek = buraya bir ModuleDef daha yazmak.
/// Alan adları SambaPOS şemasındaki gerçek kolon adlarıdır.
/// </summary>
public static class ModuleCatalog
{
    // ---------------------------------------------------------------
    // Ortak liste sorguları (kod tablosu) — tek yerde, tutarlı.
    // ---------------------------------------------------------------
    const string QTerminals =
        "SELECT Id, Name FROM Terminals ORDER BY Name";

    /// <summary>
    /// Lookup queries all return an (Id, Name) pair. Tables that have a SortOrder column sort by it
    /// first and then by name, so the dropdown follows the same order the cashier screens use.
    /// </summary>
    const string QDepartments =
        "SELECT Id, Name FROM Departments ORDER BY SortOrder, Name";

    /// <summary>
    /// Roles lookup, used by every "where it applies" row and by the user screen's role field.
    /// </summary>
    const string QRoles =
        "SELECT Id, Name FROM UserRoles ORDER BY Name";

    /// <summary>
    /// Ticket-type lookup. Its order matches the DefaultSql on the departments screen, which also
    /// picks the lowest SortOrder first.
    /// </summary>
    const string QTicketTypes =
        "SELECT Id, Name FROM TicketTypes ORDER BY SortOrder, Name";

    /// <summary>
    /// Menu lookup, shared by ticket types, departments and the category-view screen.
    /// </summary>
    const string QMenus =
        "SELECT Id, Name FROM ScreenMenus ORDER BY Name";

    /// <summary>
    /// Warehouse lookup, sorted the same way as the department screen's default warehouse query.
    /// </summary>
    const string QWarehouses =
        "SELECT Id, Name FROM Warehouses ORDER BY SortOrder, Name";

    /// <summary>
    /// Warehouse-type lookup, used by warehouses and by entity types.
    /// </summary>
    const string QWarehouseTypes =
        "SELECT Id, Name FROM WarehouseTypes ORDER BY Name";

    /// <summary>
    /// Numerator lookup, used for both the ticket and order numerator fields of ticket types.
    /// </summary>
    const string QNumerators =
        "SELECT Id, Name FROM Numerators ORDER BY Name";

    /// <summary>
    /// Account lookup, used only by the payment type's target-account field.
    /// </summary>
    const string QAccounts =
        "SELECT Id, Name FROM Accounts ORDER BY Name";

    /// <summary>
    /// Account-type lookup, offered on entity types for the optional customer account.
    /// </summary>
    const string QAccountTypes =
        "SELECT Id, Name FROM AccountTypes ORDER BY SortOrder, Name";

    /// <summary>
    /// Transaction-type lookup, shared by payment types, calculations, taxes and the ticket type's
    /// sale transaction.
    /// </summary>
    const string QTransTypes =
        "SELECT Id, Name FROM AccountTransactionTypes ORDER BY SortOrder, Name";

    /// <summary>
    /// Printer lookup, used by print-job routes and by a terminal's report and transaction
    /// printers.
    /// </summary>
    const string QPrinters =
        "SELECT Id, Name FROM Printers ORDER BY Name";

    /// <summary>
    /// Printer-template lookup, used only by print-job routes.
    /// </summary>
    const string QTemplates =
        "SELECT Id, Name FROM PrinterTemplates ORDER BY Name";

    /// <summary>
    /// Entity-type lookup, used by ticket-type assignments and by entity screens.
    /// </summary>
    const string QEntityTypes =
        "SELECT Id, Name FROM EntityTypes ORDER BY SortOrder, Name";

    /// <summary>
    /// Product lookup. A row saved with 0 means every product, which the fields show through
    /// ZeroText "Tümü".
    /// </summary>
    const string QMenuItems =
        "SELECT Id, Name FROM MenuItems ORDER BY Name";

    // Ürün grubu metni: SambaPOS'ta ayrı bir kod tablosu yok; ürünlerden
    // türetilen bir öneri listesi kullanılır.
    const string SGroupCodes =
        "SELECT DISTINCT GroupCode FROM MenuItems WHERE ISNULL(GroupCode,'')<>'' ORDER BY GroupCode";

    /// <summary>
    /// Suggestion queries return a single text column and drop NULL and empty values, so the
    /// free-text fields only offer values that already exist. This one lists the distinct portion
    /// names.
    /// </summary>
    const string SPortions =
        "SELECT DISTINCT Name FROM MenuItemPortions WHERE ISNULL(Name,'')<>'' ORDER BY Name";

    /// <summary>
    /// Unlike the other suggestion queries this one has no DISTINCT. Each price definition
    /// contributes its own tag, and the tag is marked Unique on the price list screen.
    /// </summary>
    const string SPriceTags =
        "SELECT PriceTag FROM MenuItemPriceDefinitions WHERE ISNULL(PriceTag,'')<>'' ORDER BY PriceTag";

    /// <summary>
    /// Distinct state names, offered for the visible and enabled states of automation buttons.
    /// </summary>
    const string SStates =
        "SELECT DISTINCT Name FROM States WHERE ISNULL(Name,'')<>'' ORDER BY Name";

    /// <summary>
    /// Help text shared by every standard "where it applies" child built through Map.
    /// </summary>
    const string MapHelp =
        "Her şey 'Tümü' ise her yerde geçerlidir. Yalnızca bir departmanda, bir rolde ya da bir adisyon tipinde geçerli olsun istiyorsanız satırı daraltın; birden fazla satır ekleyebilirsiniz.";

    // ---------------------------------------------------------------
    // Fabrikalar
    // ---------------------------------------------------------------

    static FieldDef Name(string label = "Ad", string? help = null) =>
        new()
        {
            Column = "Name",
            Label = label,
            Required = true,
            Unique = true,
            InList = true,
            Help = help
        };

    /// <summary>
    /// Shared sort-order field: an integer that defaults to 0, is shown in the list at width 60,
    /// and takes screen-specific help text.
    /// </summary>
    static FieldDef Sort(string help = "Küçük sayı önce gelir.") =>
        new()
        {
            Column = "SortOrder",
            Label = "Sıra",
            Kind = FieldKind.Int,
            Default = 0,
            Help = help,
            InList = true,
            ListWidth = 60
        };

    /// <summary>Çoğu ayarda "Nerede geçerli" bölümünde görünen dört seçici.</summary>
    static List<FieldDef> MapFields(bool withTerminal = true)
    {
        // Builds a new list on each call, so a screen that adds to or reorders its fields does not
        // change another screen's map.
        var f = new List<FieldDef>();
        // The terminal selector can be left out. Every call in this catalog uses the default, so
        // all map children here include it.
        if (withTerminal)
            f.Add(new FieldDef { Column = "TerminalId", Label = "Terminal", Kind = FieldKind.Lookup, LookupSql = QTerminals, ZeroText = "Tümü" });
        // Each selector stores 0 for "all", shown through ZeroText. A row with all four values at
        // 0 therefore applies everywhere, which is what MapDefaults writes for a new row.
        f.Add(new FieldDef { Column = "DepartmentId", Label = "Departman", Kind = FieldKind.Lookup, LookupSql = QDepartments, ZeroText = "Tümü" });
        f.Add(new FieldDef { Column = "UserRoleId", Label = "Rol", Kind = FieldKind.Lookup, LookupSql = QRoles, ZeroText = "Tümü" });
        f.Add(new FieldDef { Column = "TicketTypeId", Label = "Adisyon tipi", Kind = FieldKind.Lookup, LookupSql = QTicketTypes, ZeroText = "Tümü" });
        // Returns the four selectors in a fixed order: terminal, department, role, then ticket
        // type.
        return f;
    }

    /// <summary>
    /// Starting values for a new map row, all 0 ("all"). The keys match the columns MapFields adds,
    /// and a new dictionary is returned each time so callers can add keys safely.
    /// </summary>
    static Dictionary<string, object?> MapDefaults() => new()
    {
        ["TerminalId"] = 0,
        ["DepartmentId"] = 0,
        ["UserRoleId"] = 0,
        ["TicketTypeId"] = 0
    };

    /// <summary>Standart "nerede geçerli" alt tablosu (XxxMaps).</summary>
    static ChildDef Map(string table, string fk, string title = "Nerede geçerli") => new()
    {
        Key = "map",
        Title = title,
        Help = MapHelp,
        Table = table,
        FkColumn = fk,
        IsMap = true,
        Fields = MapFields(),
        InsertDefaults = MapDefaults()
    };

    /// <summary>
    /// Like Map, but it also narrows by product. The fields are product group (free text), product
    /// (lookup), an optional portion name, and then the four usual selectors.
    /// </summary>
    static ChildDef ProductMap(string table, string fk, bool withPortion) => new()
    {
        Key = "map",
        Title = "Hangi ürünlerde ve nerede",
        IsMap = true,
        Table = table,
        FkColumn = fk,
        Help = "Ürün grubu ve ürün boşsa/Tümü ise tüm ürünlerde geçerlidir. Belirli bir grup (ör. İçecekler) ya da tek bir ürün seçerek daraltın.",
        Fields =
        [
            new()
            {
                // Group code is free text with suggestions from existing products, since products
                // carry their group as text rather than as a key.
                Column = "MenuItemGroupCode",
                Label = "Ürün grubu",
                Kind = FieldKind.TextLookup,
                SuggestSql = SGroupCodes
            },
            new()
            {
                Column = "MenuItemId",
                Label = "Ürün",
                Kind = FieldKind.Lookup,
                LookupSql = QMenuItems,
                ZeroText = "Tümü"
            },
            .. withPortion
                ? new[]
                {
                    new FieldDef
                    {
                        // Portion is only offered when withPortion is true (order tags). Otherwise
                        // an empty array is spread in and the field list keeps the group, product
                        // and selector fields only.
                        Column = "PortionName",
                        Label = "Porsiyon",
                        Kind = FieldKind.TextLookup,
                        SuggestSql = SPortions
                    }
                }
                : System.Array.Empty<FieldDef>(),
            .. MapFields()
        ],
        InsertDefaults = new Dictionary<string, object?>(MapDefaults())
        {
            ["MenuItemId"] = 0
        }
    };

    // ---------------------------------------------------------------
    // Arama / bulma
    // ---------------------------------------------------------------

    public static ModuleDef? Find(string? key) => key == null ? null : All.FirstOrDefault(m => m.Key == key);

    // ---------------------------------------------------------------
    // YAPILANDIRMA — SambaPOS'taki en önemli ayar grupları.
    // ---------------------------------------------------------------
    static List<ModuleDef> Build()
    {
        // Upper bound for the tax rate field, which is entered in percent, so 100 means 100%.
        const int MaxRate = 100;
        // Lower bound for page-count fields, so a screen can never be saved with zero pages.
        const int MinPage = 1;
        // The order in which definitions are added here is the order of All, and Find returns the
        // first match for a key.
        var m = new List<ModuleDef>();

        // ---------------- PARA ----------------
        m.Add(new ModuleDef
        {
            Key = "odeme",
            Title = "Ödeme Türleri",
            Icon = "\uE8C7", // Para
            Table = "PaymentTypes",
            OrderBy = "SortOrder, Name",
            NewName = "Yeni ödeme türü",
            Description =
                "Kasadaki ödeme ekranında çıkan düğmeler: Nakit, Kredi Kartı, Yemek Çeki… " +
                "Yeni bir tür eklediğinizde aynı adda bir ödeme hesabı da açılır; raporlarda bu türle alınan para ayrı görünür.",
            Fields =
            {
                Name("Ödeme türünün adı"),
                new() { Column = "ButtonHeader", Label = "Düğme yazısı", Help = "Boşsa ad yazılır. İki satır için <br/> kullanın (ör. Yemek<br/>Çeki)." },
                new() { Column = "ButtonColor", Label = "Düğme rengi", Kind = FieldKind.Color, InList = true, ListWidth = 90 },
                Sort("Küçük sayı önce gelir."),
                new()
                {
                    Column = "AccountTransactionType_Id",
                    Label = "Hesap hareketi",
                    Kind = FieldKind.Lookup,
                    LookupSql = QTransTypes,
                    Required = true,
                    // Mevcut kurulumların neredeyse tamamında kullanılan şablon:
                    DefaultSql = "SELECT TOP 1 AccountTransactionType_Id FROM PaymentTypes " +
                                 "WHERE AccountTransactionType_Id IS NOT NULL AND Account_Id IS NOT NULL " +
                                 "GROUP BY AccountTransactionType_Id ORDER BY COUNT(*) DESC",
                    Help = "Paranın muhasebede nasıl yazılacağı. Çoğu ödeme türü 'Ödeme Hareketi' kullanır; bilmiyorsanız önerileni bırakın."
                },
                new()
                {
                    Column = "Account_Id",
                    Label = "Ödemenin yazılacağı hesap",
                    Kind = FieldKind.Lookup,
                    LookupSql = QAccounts,
                    NullableLookup = true,
                    ZeroText = "(Yok / yeni kayıtta: aynı adda hesap aç)",
                    Help = "Yeni ödeme türünde boş bırakırsanız ödeme türüyle aynı adda yeni bir hesap açılır (önerilen). 'Müşteri hesabına yaz' türlerinde boştur."
                },
                new() { Column = "FontSize", Label = "Yazı boyutu", Kind = FieldKind.Int, Default = 26, Advanced = true }
            },
            Children =
            {
                Map("PaymentTypeMaps", "PaymentTypeId")
            },
            DeleteChecks =
            {
                new DeleteCheck(
                    "SELECT COUNT(*) FROM Payments WHERE PaymentTypeId=@id",
                    "{0} ödemede kullanılmış (raporlar bozulmasın diye silinmez; düğmeyi gizlemek için 'Nerede geçerli' satırını daraltın)")
            },
            BeforeInsert = async ctx =>
            {
                // A payment account chosen by hand is kept as it is. The hook acts only when the
                // nullable lookup was left empty.
                if (ctx.Values.GetValueOrDefault("Account_Id") != null) return;
                // The chosen transaction type decides which account type the new account gets,
                // through its TargetAccountTypeId.
                var trans = ctx.Values.GetValueOrDefault("AccountTransactionType_Id");
                // Reads the target account type inside the save transaction, through the hook
                // helper.
                var accType = await SambaDb.HookScalarAsync(ctx,
                    "SELECT TargetAccountTypeId FROM AccountTransactionTypes WHERE Id=@t", ("@t", trans));
                // When the transaction type has no target type (null or 0), no account is created
                // and Account_Id stays empty.
                if (accType == null || Convert.ToInt32(accType) == 0) return;

                // The name is trimmed so that "Nakit " and "Nakit" map to the same account. Name
                // is a required field, so it is present in Values.
                var name = Convert.ToString(ctx.Values["Name"])!.Trim();
                // An account is reused only when both the name and the account type match, so the
                // same name under another account type still gets a new account.
                var existing = await SambaDb.HookScalarAsync(ctx,
                    "SELECT TOP 1 Id FROM Accounts WHERE Name=@n AND AccountTypeId=@a", ("@n", name), ("@a", accType));
                // Reusing the existing account keeps the account table from filling with
                // duplicates when a payment type is deleted and created again.
                if (existing != null)
                {
                    // The found Id is written back into Values, so the main insert stores it as
                    // the payment type's Account_Id.
                    ctx.Values["Account_Id"] = existing;
                    ctx.Notes.Add($"Var olan '{name}' hesabı kullanıldı.");
                    return;
                }
                // The new account goes through the tracked insert on the same context and
                // transaction as the payment type. ForeignCurrencyId 0 is written explicitly.
                var id = await ctx.Db.InsertTrackedAsync(ctx, "Accounts", new Dictionary<string, object?>
                {
                    ["Name"] = name,
                    ["AccountTypeId"] = accType,
                    ["ForeignCurrencyId"] = 0
                });
                // The new account's Id is placed into Values before the payment type row is
                // inserted.
                ctx.Values["Account_Id"] = id;
                // Notes collect messages about what the hook did on the user's behalf.
                ctx.Notes.Add($"'{name}' ödeme hesabı açıldı.");
            }
        });

        // Discounts and surcharges screen. The "_button" field has no column of its own: LoadSql
        // reads it from the selector link table, and AfterSave adds or removes the cashier button
        // to match it.
        m.Add(new ModuleDef
        {
            Key = "indirim",
            Title = "İndirim ve Servis Ücreti",
            Icon = "\uE94C", // Etiket
            Table = "CalculationTypes",
            OrderBy = "SortOrder, Name",
            NewName = "Yeni indirim",
            Description =
                "Adisyona uygulanan indirimler ve ek ücretler: % İskonto, Yuvarlama, Servis Ücreti, Teslimat Bedeli… " +
                "'Kasada düğme olarak göster' işaretliyse ödeme ekranında düğmesi çıkar.",
            Fields =
            {
                Name("Adı", "Raporlarda ve adisyonda bu adla görünür."),
                new()
                {
                    Column = "CalculationMethod",
                    Label = "Nasıl hesaplanır",
                    Kind = FieldKind.Choice,
                    Default = 0,
                    InList = true,
                    ListWidth = 170,
                    Choices = new[]
                    {
                        (0, "Adisyon toplamının yüzdesi (%)"),
                        (1, "Önceki hesaplamadan sonraki tutarın yüzdesi (%)"),
                        (2, "Sabit tutar (₺)"),
                        (3, "Adisyon toplamını bu tutara getir"),
                        (4, "Toplamı yuvarla (tutarın katına)")
                    }
                },
                new() { Column = "Amount", Label = "Oran / tutar", Kind = FieldKind.Decimal, Default = 0m, InList = true, ListWidth = 80,
                    Help = "Yüzdeyse oran (10 = %10), sabitse tutar. 0 bırakırsanız kasiyer her seferinde girer." },
                new() { Column = "DecreaseAmount", Label = "Toplamdan düşer (indirim)", Kind = FieldKind.Bool, Default = true,
                    Help = "İşaretli: indirim (toplam azalır). İşaretsiz: ek ücret/servis (toplam artar)." },
                new() { Column = "_button", Label = "Kasada düğme olarak göster", Kind = FieldKind.Bool, Virtual = true, Default = true,
                    LoadSql = "SELECT CASE WHEN EXISTS (SELECT 1 FROM CalculationSelectorCalculationTypes WHERE CalculationType_Id=@id) THEN 1 ELSE 0 END",
                    Help = "Ödeme ekranında bu indirim için düğme çıkar. Kurala bağlı otomatik ücretlerde (ör. teslimat) kapalı bırakın." },
                new() { Column = "ToggleCalculation", Label = "Tekrar basınca kaldır", Kind = FieldKind.Bool,
                    Help = "Düğmeye ikinci kez basılınca indirim kalkar." },
                new() { Column = "MaxAmount", Label = "En fazla tutar (0 = sınırsız)", Kind = FieldKind.Decimal, Default = 0m, Advanced = true },
                new() { Column = "Rounding", Label = "Yuvarlama", Kind = FieldKind.Decimal, Default = 0m, Advanced = true },
                new() { Column = "IncludeTax", Label = "Vergiyi dahil et", Kind = FieldKind.Bool, Advanced = true },
                new() { Column = "UsePlainSum", Label = "Ham toplamı kullan (diğer hesaplamaları hesaba katma)", Kind = FieldKind.Bool, Advanced = true },
                Sort("Küçük sayı önce gelir."),
                new()
                {
                    Column = "AccountTransactionType_Id",
                    Label = "Hesap hareketi",
                    Kind = FieldKind.Lookup,
                    LookupSql = QTransTypes,
                    NullableLookup = true,
                    ZeroText = "(Yeni kayıtta: aynı adda hesap ve hareket aç)",
                    Advanced = true,
                    Help = "Boş bırakırsanız (önerilen) bu indirim için ayrı bir hesap ve hesap hareketi açılır; raporlarda ayrı görünür."
                }
            },
            DeleteChecks =
            {
                new DeleteCheck(
                    "SELECT COUNT(*) FROM Calculations WHERE CalculationTypeId=@id",
                    "{0} adisyonda uygulanmış (geçmiş adisyonlar bozulmasın diye silinmez)")
            },
            BeforeInsert = async ctx =>
            {
                // A transaction type picked by hand skips the automatic account setup.
                if (ctx.Values.GetValueOrDefault("AccountTransactionType_Id") != null) return;
                // If the value is missing, the record is treated as a discount (true), which
                // matches the field's own default.
                var decrease = Convert.ToBoolean(ctx.Values.GetValueOrDefault("DecreaseAmount") ?? true);
                // Uses an existing calculation's transaction type as the template, preferring one
                // with the same direction. For example, with calculations 1 (discount, type 4) and
                // 2 (surcharge, type 9), a new surcharge gets template 9. Ties go to the lowest
                // calculation Id, and the JOIN skips references to transaction types that no
                // longer exist.
                var template = await SambaDb.HookScalarAsync(ctx,
                    "SELECT TOP 1 ct.AccountTransactionType_Id FROM CalculationTypes ct " +
                    "JOIN AccountTransactionTypes t ON t.Id=ct.AccountTransactionType_Id " +
                    "ORDER BY CASE WHEN ct.DecreaseAmount=@d THEN 0 ELSE 1 END, ct.Id", ("@d", decrease));
                // With no existing calculation to copy from, there is no source or target account
                // type to use, so the user must pick one.
                if (template == null)
                    throw new InvalidOperationException("Örnek alınacak bir indirim hesabı bulunamadı. 'Hesap hareketi' alanından birini seçin.");
                // Passing null keeps the template's own target account type. The new transaction
                // type's Id is written into AccountTransactionType_Id.
                await CreateAccountAndTransactionAsync(ctx, Convert.ToInt32(template), null, "AccountTransactionType_Id");
            },
            AfterSave = async ctx =>
            {
                // A missing value counts as "no button". Together with has, it gives four cases,
                // and only the two where they differ change anything.
                var want = Convert.ToBoolean(ctx.Values.GetValueOrDefault("_button") ?? false);
                // has is true if any selector already links to this calculation. In AfterSave
                // ctx.Id is the saved record's Id, for new rows too.
                var has = Convert.ToInt32(await SambaDb.HookScalarAsync(ctx,
                    "SELECT COUNT(*) FROM CalculationSelectorCalculationTypes WHERE CalculationType_Id=@c", ("@c", ctx.Id)) ?? 0) > 0;
                // Adds the three rows in order. The selector comes first because both the map and
                // the link row need its Id.
                if (want && !has)
                {
                    // The button text is the trimmed calculation name, for both Name and
                    // ButtonHeader.
                    var name = Convert.ToString(ctx.Values["Name"])!.Trim();
                    // Creates the cashier button (selector) with font size 30 and sort order 0.
                    var sid = await ctx.Db.InsertTrackedAsync(ctx, "CalculationSelectors", new Dictionary<string, object?>
                    {
                        ["Name"] = name,
                        ["ButtonHeader"] = name,
                        ["FontSize"] = 30,
                        ["SortOrder"] = 0
                    });
                    // Görünürlük için varsayılan eşleme (her yerde).
                    await ctx.Db.InsertTrackedAsync(ctx, "CalculationSelectorMaps", new Dictionary<string, object?>
                    {
                        ["CalculationSelectorId"] = sid,
                        ["TerminalId"] = 0,
                        ["DepartmentId"] = 0,
                        ["UserRoleId"] = 0,
                        ["TicketTypeId"] = 0
                    });
                    // The link row uses the raw tracked insert instead of InsertTrackedAsync, and
                    // no Id is read back from it.
                    await SambaDb.InsertRawTrackedAsync(ctx, "CalculationSelectorCalculationTypes", new Dictionary<string, object?>
                    {
                        ["CalculationSelector_Id"] = sid,
                        ["CalculationType_Id"] = ctx.Id
                    });
                    // The note tells the user that a button was created for them.
                    ctx.Notes.Add("Kasada düğmesi eklendi.");
                }
                else if (!want && has)
                {
                    // Artık hiçbir indirime bağlı olmayan seçici düğmesi kalmasın
                    // (kasada boş düğme çıkar).
                    var only = new List<int>();
                    // Finds the selectors whose only linked calculation is this one. The query has
                    // to run before the links are deleted, because afterwards they can no longer
                    // be found through CalculationType_Id. Selectors shared with other
                    // calculations are left alone.
                    await using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "SELECT s.CalculationSelector_Id FROM CalculationSelectorCalculationTypes s " +
                        "WHERE s.CalculationType_Id=@c AND NOT EXISTS (SELECT 1 FROM CalculationSelectorCalculationTypes o " +
                        "WHERE o.CalculationSelector_Id=s.CalculationSelector_Id AND o.CalculationType_Id<>@c)",
                        ctx.Connection, ctx.Transaction))
                    {
                        // @c is this calculation's Id, used both in the outer filter and in the
                        // NOT EXISTS subquery.
                        cmd.Parameters.AddWithValue("@c", ctx.Id);
                        await using var r = await cmd.ExecuteReaderAsync();
                        while (await r.ReadAsync()) only.Add(r.GetInt32(0));
                    }
                    // Removes every link from this calculation to any selector, including
                    // selectors that other calculations share.
                    await SambaDb.DeleteRawTrackedAsync(ctx, "CalculationSelectorCalculationTypes",
                        "CalculationType_Id=@c", ("@c", ctx.Id));
                    // Deletes only the selectors collected above, which have no other link left.
                    await ctx.Db.DeleteTrackedAsync(ctx, "CalculationSelectors", only);
                    // The note tells the user that the button was removed.
                    ctx.Notes.Add("Kasadaki düğmesi kaldırıldı.");
                }
            }
        });

        // Tax templates. A new tax gets its own account and transaction type unless one is chosen,
        // and ProductMap decides which products it applies to. The portion field is left out here.
        m.Add(new ModuleDef
        {
            Key = "vergi",
            Title = "KDV ve Vergiler",
            Icon = "\uE825", // Hesap makinesi
            Table = "TaxTemplates",
            OrderBy = "SortOrder, Name",
            NewName = "KDV %10",
            Description =
                "Ürünlere uygulanan vergi oranları (KDV %1, %10, %20…). Hangi ürün grubunda geçerli olduğunu " +
                "'Hangi ürünlerde' bölümünden seçin.",
            Warning =
                "Önce 'Adisyon Tipleri' ekranında 'Fiyatlara KDV dahil' seçeneğini kontrol edin. " +
                "Kapalıysa eklediğiniz vergi fiyatın ÜSTÜNE eklenir ve adisyon toplamı artar. " +
                "Türkiye'de menü fiyatları genelde KDV dahildir.",
            Fields =
            {
                Name("Adı", "Ör. KDV %10"),
                new() { Column = "Rate", Label = "Oran (%)", Kind = FieldKind.Decimal, Required = true, Default = 10m, InList = true, ListWidth = 70, Min = 0, Max = MaxRate },
                Sort("Küçük sayı önce gelir."),
                new() { Column = "Rounding", Label = "Yuvarlama (ondalık basamak)", Kind = FieldKind.Int, Default = 0, Advanced = true },
                new() { Column = "IncludeAllCalculations", Label = "İndirim/ücretleri de vergiye kat", Kind = FieldKind.Bool, Advanced = true },
                new()
                {
                    Column = "AccountTransactionType_Id",
                    Label = "Hesap hareketi",
                    Kind = FieldKind.Lookup,
                    LookupSql = QTransTypes,
                    NullableLookup = true,
                    ZeroText = "(Yeni kayıtta: aynı adda vergi hesabı ve hareket aç)",
                    Advanced = true
                }
            },
            Children =
            {
                ProductMap("TaxTemplateMaps", "TaxTemplateId", false)
            },
            BeforeInsert = async ctx =>
            {
                // A transaction type chosen by hand skips the automatic setup.
                if (ctx.Values.GetValueOrDefault("AccountTransactionType_Id") != null) return;
                // Var olan ilk verginin hesap hareketi örnek alınır.
                var template = await SambaDb.HookScalarAsync(ctx,
                    "SELECT TOP 1 AccountTransactionType_Id FROM TaxTemplates WHERE AccountTransactionType_Id IS NOT NULL ORDER BY Id");
                // When another tax exists, its transaction type is the template, and its target
                // account type is reused (null is passed).
                if (template != null)
                {
                    // return stops the fallback below from creating a second account and
                    // transaction type.
                    await CreateAccountAndTransactionAsync(ctx, Convert.ToInt32(template), null, "AccountTransactionType_Id");
                    return;
                }
                // Vergi hiç yoksa: hesap tipini "Vergi Hesapları" olarak kur.
                var calc = await SambaDb.HookScalarAsync(ctx,
                    "SELECT TOP 1 ct.AccountTransactionType_Id FROM CalculationTypes ct WHERE ct.AccountTransactionType_Id IS NOT NULL ORDER BY ct.Id");
                // The fallback template comes from the lowest-Id calculation that has a
                // transaction type. With none at all, the user must choose one.
                if (calc == null)
                    throw new InvalidOperationException("Örnek alınacak bir hesap hareketi bulunamadı. 'Hesap hareketi' alanından birini seçin.");
                // Since the calculation's target type is a discount or fee account, the tax
                // account is put under an account type with this fixed name.
                var typeName = "Vergi Hesapları";
                // An account type with that name is reused, so creating the first tax twice does
                // not make two types.
                var existing = await SambaDb.HookScalarAsync(ctx,
                    "SELECT TOP 1 Id FROM AccountTypes WHERE Name=@n", ("@n", typeName));
                // atype holds either the existing Id or the Id of the newly inserted account type.
                // Both cases are converted to int below.
                var atype = existing ?? await ctx.Db.InsertTrackedAsync(ctx, "AccountTypes", new Dictionary<string, object?>
                {
                    ["Name"] = typeName,
                    ["SortOrder"] = 0,
                    ["DefaultFilterType"] = 0,
                    ["WorkingRule"] = 0
                });
                // The target type is overridden with the tax account type, while the source type,
                // source account and currency still come from the calculation's template.
                await CreateAccountAndTransactionAsync(ctx, Convert.ToInt32(calc), Convert.ToInt32(atype), "AccountTransactionType_Id");
            }
        });

        // ---------------- SATIŞ ----------------
        m.Add(new ModuleDef
        {
            Key = "adisyontipi",
            Title = "Adisyon Tipleri",
            Icon = "\uE8A5", // Belge
            Table = "TicketTypes",
            OrderBy = "SortOrder, Name",
            NewName = "Yeni adisyon tipi",
            Description =
                "Adisyonun türü: Masa Adisyonu, Paket Servis, Gel Al… Her tipin menüsü, numarası ve hangi varlıkları " +
                "(masa, müşteri, paketçi) seçtirdiği ayrıdır.",
            Fields =
            {
                Name("Adı"),
                new() { Column = "ScreenMenuId", Label = "Satış menüsü", Kind = FieldKind.Lookup, LookupSql = QMenus, Required = true, DefaultSql = "SELECT TOP 1 Id FROM ScreenMenus ORDER BY Id" },
                new() { Column = "TaxIncluded", Label = "Fiyatlara KDV dahil", Kind = FieldKind.Bool, InList = true, ListWidth = 90,
                    Help = "Türkiye'de genelde açık olmalı. Kapalıysa tanımlı vergiler fiyatın üstüne eklenir." },
                new() { Column = "AllowZeroPricedProducts", Label = "Sıfır fiyatlı ürün satılabilir", Kind = FieldKind.Bool },
                new() { Column = "PreOrder", Label = "Ön sipariş adisyonu", Kind = FieldKind.Bool, Advanced = true },
                Sort("Küçük sayı önce gelir."),
                new() { Column = "TicketNumerator_Id", Label = "Adisyon numaratörü", Kind = FieldKind.Lookup, LookupSql = QNumerators, Required = true, Advanced = true,
                    DefaultSql = "SELECT TOP 1 TicketNumerator_Id FROM TicketTypes WHERE TicketNumerator_Id IS NOT NULL ORDER BY Id" },
                new() { Column = "OrderNumerator_Id", Label = "Sipariş numaratörü", Kind = FieldKind.Lookup, LookupSql = QNumerators, Required = true, Advanced = true,
                    DefaultSql = "SELECT TOP 1 OrderNumerator_Id FROM TicketTypes WHERE OrderNumerator_Id IS NOT NULL ORDER BY Id" },
                new() { Column = "SaleTransactionType_Id", Label = "Satış hesap hareketi", Kind = FieldKind.Lookup, LookupSql = QTransTypes, Required = true, Advanced = true,
                    DefaultSql = "SELECT TOP 1 SaleTransactionType_Id FROM TicketTypes WHERE SaleTransactionType_Id IS NOT NULL ORDER BY Id" }
            },
            Children =
            {
                new ChildDef
                {
                    // Assignment rows link a ticket type to the entity types it asks for.
                    // SortColumn lets the rows be reordered, and new rows default to
                    // CopyToNewTickets = true.
                    Key = "entities",
                    Title = "Seçilecek varlıklar",
                    Table = "EntityTypeAssignments",
                    FkColumn = "TicketTypeId",
                    OrderBy = "SortOrder, Id",
                    SortColumn = "SortOrder",
                    Help = "Bu adisyon tipinde hangi varlıklar seçilir: Masa, Müşteri, Paketçi… " +
                           "Örn. paket serviste Müşteri ve Paketçi.",
                    Fields =
                    {
                        new FieldDef { Column = "EntityTypeId", Label = "Varlık tipi", Kind = FieldKind.Lookup, LookupSql = QEntityTypes, Required = true },
                        new FieldDef { Column = "AskBeforeCreatingTicket", Label = "Adisyon açılırken sor", Kind = FieldKind.Bool },
                        new FieldDef { Column = "CopyToNewTickets", Label = "Yeni adisyona taşı", Kind = FieldKind.Bool, Default = true }
                    },
                    InsertDefaults = { ["CopyToNewTickets"] = true }
                }
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM Tickets WHERE TicketTypeId=@id", "{0} adisyon bu tipte açılmış"),
                new DeleteCheck("SELECT COUNT(*) FROM Departments WHERE TicketTypeId=@id", "{0} departman bu tipi kullanıyor"),
                new DeleteCheck("SELECT COUNT(*) FROM EntityScreens WHERE TicketTypeId=@id", "{0} masa/varlık ekranı bu tipi kullanıyor")
            },
            AfterSave = async ctx =>
            {
                // Varlık tipi adı atamalarda denormalize saklanıyor;
                // tip adı değişince eski ad kalmasın diye yeniden sabitle.
                await SambaDb.HookExecAsync(ctx,
                    "UPDATE a SET EntityTypeName=t.Name FROM EntityTypeAssignments a " +
                    "JOIN EntityTypes t ON t.Id=a.EntityTypeId WHERE a.TicketTypeId=@id AND ISNULL(a.EntityTypeName,'')<>ISNULL(t.Name,'')",
                    ("@id", ctx.Id));
            }
        });

        // ---------------- KATALOG ----------------
        m.Add(new ModuleDef
        {
            Key = "departman",
            Title = "Departmanlar",
            Icon = "\uE731", // Ev
            Table = "Departments",
            OrderBy = "SortOrder, Name",
            NewName = "Yeni departman",
            Description =
                "Restoranın satış bölümleri (ör. Salon, Bahçe, Paket). Her departmanın adisyon tipi, menüsü, fiyat listesi ve stok deposu ayrıdır. " +
                "Çoğu işletmede tek departman yeterlidir.",
            Fields =
            {
                Name("Departman adı"),
                new() { Column = "TicketTypeId", Label = "Adisyon tipi", Kind = FieldKind.Lookup, LookupSql = QTicketTypes, Required = true, InList = true, ListWidth = 120,
                    DefaultSql = "SELECT TOP 1 Id FROM TicketTypes ORDER BY SortOrder, Id" },
                new() { Column = "ScreenMenuId", Label = "Satış menüsü", Kind = FieldKind.Lookup, LookupSql = QMenus, ZeroText = "(Adisyon tipinin menüsü)" },
                new() { Column = "PriceTag", Label = "Fiyat listesi", Kind = FieldKind.TextLookup, SuggestSql = SPriceTags, MaxLength = 20,
                    Help = "Boşsa normal fiyat. Ör. 'Paket' yazarsanız bu departmanda Paket fiyatları kullanılır." },
                new() { Column = "WarehouseId", Label = "Stok deposu", Kind = FieldKind.Lookup, LookupSql = QWarehouses, Required = true,
                    DefaultSql = "SELECT TOP 1 Id FROM Warehouses ORDER BY SortOrder, Id" },
                Sort("Küçük sayı önce gelir.")
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM Tickets WHERE DepartmentId=@id", "{0} adisyon bu departmanda açılmış"),
                new DeleteCheck("SELECT CASE WHEN (SELECT COUNT(*) FROM Departments) <= 1 THEN 1 ELSE 0 END", "son departman silinemez"),
                new DeleteCheck("SELECT COUNT(*) FROM UserRoles WHERE DepartmentId=@id", "{0} rolün varsayılan departmanı")
            }
        });

        // Price lists are identified by their short PriceTag, which prices store as text. Validate
        // therefore blocks a tag change while prices still use the old tag.
        m.Add(new ModuleDef
        {
            Key = "fiyatlistesi",
            Title = "Fiyat Listeleri",
            Icon = "\uE8EC", // Etiket ile grid
            Table = "MenuItemPriceDefinitions",
            OrderBy = "Name",
            NewName = "Paket",
            Description =
                "Aynı ürün için ikinci bir fiyat: Paket servis fiyatı, Happy Hour, Toptan… " +
                "Listeyi burada tanımlayın, fiyatlarını 'Fiyat Listesi Fiyatları' ekranından girin; departmana bağlayarak devreye alın.",
            Fields =
            {
                Name("Liste adı"),
                new() { Column = "PriceTag", Label = "Etiket (kısa ad)", Required = true, Unique = true, MaxLength = 20, InList = true, ListWidth = 120,
                    Help = "En fazla 20 karakter. Departman ekranında bu etiket seçilir. Fiyatlar bu etiketle saklandığı için sonradan değiştirmeyin." }
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM MenuItemPrices WHERE PriceTag=(SELECT PriceTag FROM MenuItemPriceDefinitions WHERE Id=@id)",
                    "bu listede {0} ürün fiyatı var (önce 'Fiyat Listesi Fiyatları' ekranından temizleyin)")
            },
            Validate = async ctx =>
            {
                // A new list has no stored tag yet, so there is nothing to protect.
                if (ctx.IsNew) return null;
                // Reads the tag as it is stored now, before this save.
                var oldTag = Convert.ToString(await SambaDb.HookScalarAsync(ctx,
                    "SELECT PriceTag FROM MenuItemPriceDefinitions WHERE Id=@id", ("@id", ctx.Id)));
                // The new tag is trimmed, but the stored one is not, before the two are compared.
                var newTag = Convert.ToString(ctx.Values.GetValueOrDefault("PriceTag"))?.Trim();
                // C# string equality is case-sensitive and ordinal. For example, "Paket" to "
                // Paket " counts as unchanged after the trim, but "paket" to "Paket" counts as a
                // change.
                if (oldTag == newTag) return null;
                // Counts the prices still saved under the old tag. A NULL result counts as 0.
                var used = Convert.ToInt32(await SambaDb.HookScalarAsync(ctx,
                    "SELECT COUNT(*) FROM MenuItemPrices WHERE PriceTag=@t", ("@t", oldTag)) ?? 0);
                // Returns null to accept the save, or a message when a rename would cut prices off
                // from the list. For example, 12 saved prices give a message that names 12.
                return used > 0
                    ? $"Bu etikette {used} ürün fiyatı kayıtlı; etiketi değiştirirseniz fiyatlar listeden kopar. Adı değiştirebilirsiniz, etiketi değil."
                    : null;
            }
        });

        // Order-tag groups with a child for their options and a ProductMap that includes portion.
        // New groups get Prefixes set to an empty JSON array.
        m.Add(new ModuleDef
        {
            Key = "siparisetiket",
            Title = "Sipariş Notları ve Ekstralar",
            Icon = "\uE70F", // Not
            Table = "OrderTagGroups",
            OrderBy = "SortOrder, Name",
            NewName = "Pişirme",
            Description =
                "Siparişe eklenen notlar ve ekstralar: 'Acılı', 'Soğansız', 'Ekstra peynir +10 ₺'. " +
                "Bir grup açın, seçeneklerini yazın, hangi ürünlerde çıkacağını seçin. Kasada ürün seçilince düğmeler çıkar.",
            Fields =
            {
                Name("Grup adı", "Ör. Pişirme, Ekstralar, Sos seçimi"),
                new() { Column = "MinSelectedItems", Label = "En az seçim", Kind = FieldKind.Int, Default = 0,
                    Help = "1 yaparsanız seçim zorunlu olur (ör. pişirme derecesi)." },
                new() { Column = "MaxSelectedItems", Label = "En fazla seçim (0 = sınırsız)", Kind = FieldKind.Int, Default = 0 },
                new() { Column = "AddTagPriceToOrderPrice", Label = "Ekstra fiyatını ürün fiyatına ekle", Kind = FieldKind.Bool,
                    Help = "İşaretli: ekstra ayrı satır yerine ürün fiyatına eklenir." },
                new() { Column = "FreeTagging", Label = "Kasiyer serbest not yazabilsin", Kind = FieldKind.Bool },
                new() { Column = "SaveFreeTags", Label = "Yazılan notları listeye kaydet", Kind = FieldKind.Bool },
                Sort("Küçük sayı önce gelir."),
                new() { Column = "ColumnCount", Label = "Düğme sütun sayısı", Kind = FieldKind.Int, Default = 5, Advanced = true },
                new() { Column = "ButtonHeight", Label = "Düğme yüksekliği", Kind = FieldKind.Int, Default = 65, Advanced = true },
                new() { Column = "FontSize", Label = "Yazı boyutu", Kind = FieldKind.Int, Default = 14, Advanced = true },
                new() { Column = "ButtonColor", Label = "Düğme rengi", Kind = FieldKind.Color, Advanced = true },
                new() { Column = "TaxFree", Label = "Vergisiz", Kind = FieldKind.Bool, Advanced = true },
                new() { Column = "Hidden", Label = "Gizli (yalnızca kurallarla kullanılır)", Kind = FieldKind.Bool, Advanced = true }
            },
            Children =
            {
                new ChildDef
                {
                    // Options of the group. SortColumn makes them reorderable, and the
                    // InsertDefaults fill the columns this editor does not show (MenuItemId, Rate,
                    // Amount) along with a max quantity of 1.
                    Key = "tags",
                    Title = "Seçenekler",
                    Table = "OrderTags",
                    FkColumn = "OrderTagGroupId",
                    OrderBy = "SortOrder, Id",
                    SortColumn = "SortOrder",
                    Help = "Her satır bir düğme. Fiyat 0 ise ücretsiz not (Acılı), fiyat girilirse ücretli ekstra (Ekstra peynir 10).",
                    Fields =
                    {
                        new FieldDef { Column = "Name", Label = "Seçenek", Required = true },
                        new FieldDef { Column = "Price", Label = "Fiyat (₺)", Kind = FieldKind.Decimal, Default = 0m },
                        new FieldDef { Column = "MaxQuantity", Label = "En fazla adet", Kind = FieldKind.Int, Default = 1 }
                    },
                    InsertDefaults = { ["MenuItemId"] = 0, ["MaxQuantity"] = 1, ["Rate"] = 0m, ["Amount"] = 0m }
                },
                ProductMap("OrderTagMaps", "OrderTagGroupId", true)
            },
            InsertDefaults = { ["Prefixes"] = "[]" }
        });

        // Ticket tag groups, with a child list of preset values and a standard "where it applies"
        // map.
        m.Add(new ModuleDef
        {
            Key = "adisyonetiket",
            Title = "Adisyon Etiketleri",
            Icon = "\uE70B", // Not listesi
            Table = "TicketTagGroups",
            OrderBy = "SortOrder, Name",
            NewName = "Kişi Sayısı",
            Description =
                "Adisyonun üstüne eklenen bilgiler: 'Ödeme Şekli', 'Müşteri Adı', 'Kişi Sayısı'… " +
                "Adisyon ekranında düğme olarak çıkar; raporlarda filtrelenebilir.",
            Fields =
            {
                Name("Etiket adı"),
                new() { Column = "DataType", Label = "Değer türü", Kind = FieldKind.Choice, Default = 0,
                    Choices = new[] { (0, "Metin"), (1, "Tam sayı"), (2, "Ondalıklı sayı") } },
                new() { Column = "FreeTagging", Label = "Kasiyer serbest değer yazabilsin", Kind = FieldKind.Bool },
                new() { Column = "SaveFreeTags", Label = "Yazılan değerleri listeye kaydet", Kind = FieldKind.Bool },
                new() { Column = "ForceValue", Label = "Değer girmek zorunlu", Kind = FieldKind.Bool },
                new() { Column = "AskBeforeCreatingTicket", Label = "Adisyon açılırken sor", Kind = FieldKind.Bool },
                Sort("Küçük sayı önce gelir."),
                new() { Column = "ButtonColorWhenTagSelected", Label = "Seçiliyken düğme rengi", Kind = FieldKind.Color, Advanced = true },
                new() { Column = "ButtonColorWhenNoTagSelected", Label = "Boşken düğme rengi", Kind = FieldKind.Color, Advanced = true }
            },
            Children =
            {
                new ChildDef
                {
                    // Preset values the cashier can pick. Only the name is edited, and the order
                    // comes from SortOrder.
                    Key = "tags",
                    Title = "Hazır değerler",
                    Table = "TicketTags",
                    FkColumn = "TicketTagGroupId",
                    OrderBy = "SortOrder, Id",
                    SortColumn = "SortOrder",
                    Help = "Kasiyerin tek dokunuşla seçeceği değerler (ör. Nakit, Kredi Kartı).",
                    Fields =
                    {
                        new FieldDef { Column = "Name", Label = "Değer", Required = true }
                    }
                },
                Map("TicketTagMaps", "TicketTagGroupId", "Nerede geçerli")
            }
        });

        // Edit-only screen over menu categories (CanAdd and CanDelete are false). The list is
        // ordered by menu first, so each menu's categories stay together.
        m.Add(new ModuleDef
        {
            Key = "kategorigorunum",
            Title = "Kategori Görünümü",
            Icon = "\uE790", // Düzen
            Table = "ScreenMenuCategories",
            OrderBy = "ScreenMenuId, SortOrder, Id",
            CanAdd = false,
            CanDelete = false,
            Description =
                "Satış ekranındaki kategori ve ürün düğmelerinin görünümü: renk, düğme yüksekliği, yazı boyutu, sütun sayısı, sayfa sayısı. " +
                "Kategori ekleme/silme 'Kategoriler' ekranındadır.",
            Fields =
            {
                new() { Column = "Name", Label = "Kategori adı", Required = true, InList = true },
                new() { Column = "ScreenMenuId", Label = "Menü", Kind = FieldKind.Lookup, LookupSql = QMenus, Required = true, InList = true, ListWidth = 110 },
                new() { Column = "Header", Label = "Düğme yazısı", Help = "Boşsa kategori adı yazılır." },
                Sort("Küçük sayı önce gelir."),
                new() { Column = "MainButtonColor", Label = "Kategori düğmesi rengi", Kind = FieldKind.Color },
                new() { Column = "MainButtonHeight", Label = "Kategori düğmesi yüksekliği", Kind = FieldKind.Int },
                new() { Column = "MainFontSize", Label = "Kategori yazı boyutu", Kind = FieldKind.Decimal },
                new() { Column = "ColumnCount", Label = "Ürün sütun sayısı", Kind = FieldKind.Int, Help = "Bir satırda kaç ürün düğmesi. 0 = otomatik." },
                new() { Column = "MenuItemButtonHeight", Label = "Ürün düğmesi yüksekliği", Kind = FieldKind.Int },
                new() { Column = "MenuItemFontSize", Label = "Ürün yazı boyutu", Kind = FieldKind.Decimal },
                new() { Column = "MenuItemButtonColor", Label = "Ürün düğmesi rengi", Kind = FieldKind.Color },
                new() { Column = "WrapText", Label = "Uzun adları alt satıra kaydır", Kind = FieldKind.Bool },
                new() { Column = "PageCount", Label = "Sayfa sayısı", Kind = FieldKind.Int, Min = MinPage },
                new() { Column = "SortAlphabetically", Label = "Ürünleri alfabetik sırala", Kind = FieldKind.Bool },
                new() { Column = "MostUsedItemsCategory", Label = "Hızlı menü (en çok satanlar)", Kind = FieldKind.Bool },
                new() { Column = "MaxItems", Label = "En fazla ürün (0 = sınırsız)", Kind = FieldKind.Int, Advanced = true },
                new() { Column = "ImagePath", Label = "Kategori resmi (dosya yolu)", Advanced = true },
                new() { Column = "NumeratorType", Label = "Rakam tuş takımı", Kind = FieldKind.Choice, Advanced = true,
                    Choices = new[] { (0, "Yok"), (1, "Küçük"), (2, "Büyük") } },
                new() { Column = "NumberPadPercent", Label = "Tuş takımı yüksekliği (%)", Kind = FieldKind.Int, Advanced = true },
                new() { Column = "SubButtonHeight", Label = "Alt kategori düğme yüksekliği", Kind = FieldKind.Int, Advanced = true },
                new() { Column = "SubButtonRows", Label = "Alt kategori sütun sayısı", Kind = FieldKind.Int, Advanced = true }
            }
        });

        // Menus. The delete checks count the ticket types and departments that still point at the
        // menu.
        m.Add(new ModuleDef
        {
            Key = "menuler",
            Title = "Satış Menüleri",
            Icon = "\uE8FD", // Kitap
            Table = "ScreenMenus",
            OrderBy = "Name",
            NewName = "Yeni menü",
            Description =
                "Satış ekranındaki menüler. Çoğu işletmede tek menü vardır; paket servise ayrı menü isterseniz burada açıp " +
                "adisyon tipine ya da departmana bağlayın.",
            Warning = "Bir menüyü silmek içindeki tüm kategori ve ürün düğmelerini de siler (ürünler ve fiyatlar silinmez). Geri alınabilir.",
            Fields =
            {
                Name("Menü adı"),
                new() { Column = "CategoryColumnCount", Label = "Kategori sütun sayısı", Kind = FieldKind.Int, Default = 1 },
                new() { Column = "CategoryColumnWidthRate", Label = "Kategori alanı genişliği (%)", Kind = FieldKind.Int, Default = 25 }
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM TicketTypes WHERE ScreenMenuId=@id", "{0} adisyon tipi bu menüyü kullanıyor"),
                new DeleteCheck("SELECT COUNT(*) FROM Departments WHERE ScreenMenuId=@id", "{0} departman bu menüyü kullanıyor")
            }
        });

        // Entity types, with a child of custom fields. The delete checks look at entities, screens
        // and ticket-type assignments that use the type.
        m.Add(new ModuleDef
        {
            Key = "varliktipi",
            Title = "Varlık Tipleri",
            Icon = "\uE81E", // Kişi grubu
            Table = "EntityTypes",
            OrderBy = "SortOrder, Name",
            NewName = "Yeni varlık tipi",
            Description =
                "Adisyona bağlanan şeylerin türleri: Masalar, Müşteriler, Paketçiler… Her tipin kendi bilgi alanları olur " +
                "(ör. müşteri için Telefon, Adres).",
            Fields =
            {
                Name("Tip adı (çoğul)", "Ör. Masalar, Müşteriler"),
                new() { Column = "EntityName", Label = "Tekil ad", Help = "Ör. Masa, Müşteri" },
                new() { Column = "PrimaryFieldName", Label = "Ana alan adı", Help = "Kaydın adı yerine görünen başlık (ör. müşteri için Telefon)." },
                Sort("Küçük sayı önce gelir."),
                new() { Column = "AccountTypeId", Label = "Cari hesap tipi", Kind = FieldKind.Lookup, LookupSql = QAccountTypes, ZeroText = "Yok", Advanced = true,
                    Help = "Seçilirse her kayda bir cari hesap açılır (veresiye müşteri gibi)." },
                new() { Column = "DisplayFormat", Label = "Görünüm biçimi", Kind = FieldKind.Code, Advanced = true },
                new() { Column = "WarehouseTypeId", Label = "Depo tipi", Kind = FieldKind.Lookup, LookupSql = QWarehouseTypes, ZeroText = "Yok", Advanced = true },
                new() { Column = "DefaultStates", Label = "Varsayılan durumlar", Advanced = true }
            },
            Children =
            {
                new ChildDef
                {
                    // Custom fields are ordered by Id, with no SortColumn, so they show in the
                    // order they were created.
                    Key = "fields",
                    Title = "Bilgi alanları",
                    Table = "EntityCustomFields",
                    FkColumn = "EntityTypeId",
                    OrderBy = "Id",
                    Help = "Bu tipteki her kayıtta doldurulacak alanlar (ör. Telefon, Adres).",
                    Fields =
                    {
                        new FieldDef { Column = "Name", Label = "Alan adı", Required = true },
                        new FieldDef { Column = "FieldType", Label = "Tür", Kind = FieldKind.Choice, Default = 0,
                            Choices = new[] { (0, "Metin"), (1, "Uzun metin"), (2, "Sayı"), (3, "Sorgu"), (4, "Tarih") } },
                        new FieldDef { Column = "EditingFormat", Label = "Giriş biçimi", Help = "Ör. (###) ### ####" },
                        new FieldDef { Column = "Hidden", Label = "Gizli", Kind = FieldKind.Bool }
                    }
                }
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM Entities WHERE EntityTypeId=@id", "bu tipte {0} kayıt var"),
                new DeleteCheck("SELECT COUNT(*) FROM EntityScreens WHERE EntityTypeId=@id", "{0} ekran bu tipi gösteriyor"),
                new DeleteCheck("SELECT COUNT(*) FROM EntityTypeAssignments WHERE EntityTypeId=@id", "{0} adisyon tipi bu tipi kullanıyor")
            }
        });

        // Entity screens, with a standard "where it applies" map. PageCount uses the shared lower
        // bound of 1.
        m.Add(new ModuleDef
        {
            Key = "varlikekrani",
            Title = "Masa ve Varlık Ekranları",
            Icon = "\uE80A", // Menü
            Table = "EntityScreens",
            OrderBy = "SortOrder, Name",
            NewName = "Bahçe",
            Description =
                "Kasada masaların/müşterilerin seçildiği ekranlar: 'Tüm Masalar', 'Bahçe', 'Müşteri Ara'… " +
                "Düğme yerleşimini (sütun, yükseklik, sayfa) buradan ayarlayın.",
            Fields =
            {
                Name("Ekran adı"),
                new() { Column = "EntityTypeId", Label = "Gösterilen varlık tipi", Kind = FieldKind.Lookup, LookupSql = QEntityTypes, ZeroText = "Yok", InList = true, ListWidth = 110 },
                new() { Column = "TicketTypeId", Label = "Açılacak adisyon tipi", Kind = FieldKind.Lookup, LookupSql = QTicketTypes, ZeroText = "Varsayılan" },
                new() { Column = "DisplayMode", Label = "Görünüm", Kind = FieldKind.Choice, Default = 0,
                    Choices = new[] { (0, "Otomatik (düğmeler)"), (1, "Arama") },
                    Help = "Diğer görünümler (özel pano) SambaPOS'ta ayarlanır; burada korunur." },
                new() { Column = "ColumnCount", Label = "Sütun sayısı", Kind = FieldKind.Int, Default = 7 },
                new() { Column = "RowCount", Label = "Satır sayısı (0 = otomatik)", Kind = FieldKind.Int, Default = 0 },
                new() { Column = "ButtonHeight", Label = "Düğme yüksekliği (0 = otomatik)", Kind = FieldKind.Int, Default = 0 },
                new() { Column = "FontSize", Label = "Yazı boyutu", Kind = FieldKind.Int, Default = 50 },
                new() { Column = "PageCount", Label = "Sayfa sayısı", Kind = FieldKind.Int, Default = 1, Min = MinPage },
                Sort("Küçük sayı önce gelir."),
                new() { Column = "BackgroundColor", Label = "Arka plan rengi", Kind = FieldKind.Color, Advanced = true },
                new() { Column = "ButtonFontSize", Label = "Düğme yazı boyutu", Kind = FieldKind.Int, Advanced = true },
                new() { Column = "AskTicketType", Label = "Adisyon tipini sor", Kind = FieldKind.Bool, Advanced = true },
                new() { Column = "DisplayState", Label = "Gösterilen durum", Advanced = true },
                new() { Column = "StateFilter", Label = "Durum filtresi", Advanced = true }
            },
            Children =
            {
                Map("EntityScreenMaps", "EntityScreenId")
            }
        });

        // ---------------- YÖNETİM ----------------
        m.Add(new ModuleDef
        {
            Key = "kullanici",
            Title = "Kullanıcılar",
            Icon = "\uE77B", // Kişi
            Table = "Users",
            OrderBy = "Name",
            NewName = "Yeni garson",
            Description =
                "SambaPOS'a PIN ile giren kişiler: kasiyer, garson, yönetici. Kullanıcının neleri yapabileceğini rolü belirler (Roller ve Yetkiler ekranı).",
            Warning =
                "'pda', 'EvvoBex', 'MobileCilent' gibi kullanıcılar el terminali, mobil sipariş ve entegrasyonların giriş hesabı olabilir; silmeyin ve PIN'lerini değiştirmeyin.",
            Fields =
            {
                Name("Kullanıcı adı"),
                new()
                {
                    Column = "PinCode", Label = "PIN", Required = true, Unique = true,
                    Help = "SambaPOS'a giriş şifresi (yalnızca rakam önerilir, en az 4 hane)."
                },
                new()
                {
                    Column = "UserRole_Id", Label = "Rol", Kind = FieldKind.Lookup, LookupSql = QRoles,
                    Required = true, InList = true, ListWidth = 120,
                    DefaultSql = "SELECT TOP 1 Id FROM UserRoles WHERE IsAdmin=0 ORDER BY Id"
                }
            },
            InsertDefaults = { ["SevenShiftsEmployeeId"] = 0 },
            DeleteChecks =
            {
                new DeleteCheck(
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM Users u JOIN UserRoles r ON r.Id=u.UserRole_Id WHERE u.Id=@id AND r.IsAdmin=1)\r\n" +
                    "                       AND NOT EXISTS (SELECT 1 FROM Users u JOIN UserRoles r ON r.Id=u.UserRole_Id WHERE u.Id<>@id AND r.IsAdmin=1) THEN 1 ELSE 0 END",
                    "bu, sistemdeki son yönetici kullanıcı")
            },
            Validate = async ctx =>
            {
                // A missing or null PIN becomes "", so it fails the length check below.
                var pin = Convert.ToString(ctx.Values.GetValueOrDefault("PinCode"))?.Trim() ?? "";
                // The length is measured after trimming. For example, "12 3" has 4 characters and
                // passes, while "123 " trims to 3 and fails.
                if (pin.Length < 4) return "PIN en az 4 karakter olmalı.";
                // Son yöneticiyi yönetici olmayan role düşürmeyi engelle.
                if (ctx.IsNew) return null;
                // Checks whether the role chosen in the form is an admin role. An unknown role Id
                // reads as not admin.
                var isAdminNow = Convert.ToBoolean(await SambaDb.HookScalarAsync(ctx,
                    "SELECT IsAdmin FROM UserRoles WHERE Id=@r", ("@r", ctx.Values.GetValueOrDefault("UserRole_Id"))) ?? false);
                // Keeping an admin role, or moving to another admin role, can never remove the
                // last admin.
                if (isAdminNow) return null;
                // Uses the same SQL as the delete check, on the rows as stored before this save.
                // It gives 1 when this user is an admin now and no other user is. For example,
                // with A (admin) and B (cashier), moving A to a cashier role gives 1.
                var isLastAdmin = Convert.ToInt32(await SambaDb.HookScalarAsync(ctx,
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM Users u JOIN UserRoles r ON r.Id=u.UserRole_Id WHERE u.Id=@id AND r.IsAdmin=1)\r\n" +
                    "                       AND NOT EXISTS (SELECT 1 FROM Users u JOIN UserRoles r ON r.Id=u.UserRole_Id WHERE u.Id<>@id AND r.IsAdmin=1) THEN 1 ELSE 0 END",
                    ("@id", ctx.Id)) ?? 0) == 1;
                // The message asks the user to make someone else an admin first. null lets the
                // save go ahead.
                return isLastAdmin
                    ? "Bu, sistemdeki son yönetici kullanıcı. Önce başka bir kullanıcıya yönetici rolü verin."
                    : null;
            },
            NeedsCacheRefresh = true
        });

        // Printers. The share-name field suggests installed printers through WindowsPrinters, and
        // the delete checks look at print routes and at terminals that use the printer.
        m.Add(new ModuleDef
        {
            Key = "yazici",
            Title = "Yazıcı Tanımları",
            Icon = "\uE749", // Yazıcı
            Table = "Printers",
            OrderBy = "Name",
            NewName = "Mutfak Yazıcısı",
            Description =
                "SambaPOS'un yazdırdığı yazıcılar (Adisyon yazıcısı, Mutfak yazıcısı…). " +
                "'Windows yazıcısı' bu bilgisayarda kurulu yazıcının adıdır. Hangi fişin hangi yazıcıya gideceği 'Yazdırma Görevleri' ekranındadır.",
            Fields =
            {
                Name("Yazıcı adı"),
                new()
                {
                    Column = "ShareName",
                    Label = "Windows yazıcısı",
                    Kind = FieldKind.TextLookup,
                    InList = true,
                    ListWidth = 160,
                    SuggestProvider = WindowsPrinters,
                    Help = "Listeden seçin ya da ağ yazıcısı için \\\\BILGISAYAR\\Yazici yazın."
                },
                new() { Column = "PrinterType", Label = "Yazıcı türü", Kind = FieldKind.Choice, Default = 0,
                    Choices = new[] { (0, "Fiş yazıcısı (termal)"), (1, "Metin yazıcısı"), (2, "HTML yazıcısı"), (3, "Port yazıcısı") },
                    Help = "Termal fiş yazıcıları için 'Fiş yazıcısı'. Diğer türler (özel/ESC) SambaPOS'ta ayarlanır; burada korunur." },
                new() { Column = "CharsPerLine", Label = "Satır başına karakter", Kind = FieldKind.Int, Default = 42,
                    Help = "80 mm kâğıt: 42-48, 58 mm kâğıt: 32." },
                new() { Column = "CodePage", Label = "Kod sayfası", Kind = FieldKind.Int, Default = 857,
                    Help = "Türkçe karakterler için 857 (DOS Türkçe) ya da 1254 (Windows Türkçe)." },
                new() { Column = "PageHeight", Label = "Sayfa yüksekliği", Kind = FieldKind.Int, Default = 0, Advanced = true },
                new() { Column = "CharReplacement", Label = "Karakter değiştirme", Kind = FieldKind.Code, Advanced = true,
                    Help = "Yazıcının basamadığı harfler için: ş=s,Ş=S gibi." }
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM PrinterMaps WHERE PrinterId=@id", "{0} yazdırma yönlendirmesi bu yazıcıyı kullanıyor"),
                new DeleteCheck("SELECT COUNT(*) FROM Terminals WHERE ReportPrinterId=@id OR TransactionPrinterId=@id", "{0} terminal bu yazıcıyı kullanıyor")
            }
        });

        // Print jobs, with a child of routes. Each route picks a printer and a template and can
        // narrow by product group, product, department and ticket type.
        m.Add(new ModuleDef
        {
            Key = "yazdirmagorev",
            Title = "Yazdırma Görevleri",
            Icon = "\uE8AB", // Belge taraması
            Table = "PrintJobs",
            OrderBy = "Name",
            NewName = "Yeni yazdırma görevi",
            Description =
                "Neyin nereye yazdırılacağı: 'Hesap Yaz' → Adisyon yazıcısı, 'Siparişleri Mutfağa Yazdır' → Mutfak yazıcısı. " +
                "Her satır bir yönlendirmedir: istersen ürün grubuna göre (İçecekler → bar yazıcısı) ayırabilirsin.",
            Fields =
            {
                Name("Görev adı", "Kurallar bu görevi adıyla çağırır; adını değiştirirseniz kuralları da güncellemeniz gerekir."),
                new() { Column = "WhatToPrint", Label = "Ne yazdırılsın", Kind = FieldKind.Choice, Default = 0,
                    Choices = new[]
                    {
                        (0, "Tüm adisyon"),
                        (1, "Son siparişler (yazıcı satır sayısı kadar)"),
                        (2, "Son ödenen siparişler"),
                        (3, "Siparişler adetlerine göre"),
                        (4, "Her adet ayrı fiş")
                    } },
                new() { Column = "ExcludeTax", Label = "Vergiyi gösterme", Kind = FieldKind.Bool, Advanced = true }
            },
            Children =
            {
                new ChildDef
                {
                    // Route rows have no terminal or role filter. The InsertDefaults set their
                    // three id filters to 0, meaning all.
                    Key = "maps",
                    Title = "Yönlendirmeler (hangi yazıcı, hangi şablon)",
                    Table = "PrinterMaps",
                    FkColumn = "PrintJobId",
                    OrderBy = "Id",
                    Help = "Ürün grubu boşsa tüm ürünler. Aynı görevde İçecekler için bar yazıcısı, diğerleri için mutfak yazıcısı gibi birden fazla satır olabilir.",
                    Fields =
                    {
                        new FieldDef { Column = "PrinterId", Label = "Yazıcı", Kind = FieldKind.Lookup, LookupSql = QPrinters, Required = true },
                        new FieldDef { Column = "PrinterTemplateId", Label = "Şablon", Kind = FieldKind.Lookup, LookupSql = QTemplates, Required = true },
                        new FieldDef { Column = "MenuItemGroupCode", Label = "Ürün grubu", Kind = FieldKind.TextLookup, SuggestSql = SGroupCodes },
                        new FieldDef { Column = "MenuItemId", Label = "Ürün", Kind = FieldKind.Lookup, LookupSql = QMenuItems, ZeroText = "Tümü" },
                        new FieldDef { Column = "DepartmentId", Label = "Departman", Kind = FieldKind.Lookup, LookupSql = QDepartments, ZeroText = "Tümü" },
                        new FieldDef { Column = "TicketTypeId", Label = "Adisyon tipi", Kind = FieldKind.Lookup, LookupSql = QTicketTypes, ZeroText = "Tümü" }
                    },
                    InsertDefaults = { ["MenuItemId"] = 0, ["DepartmentId"] = 0, ["TicketTypeId"] = 0 }
                }
            }
        });

        // Printer templates. Preview asks the editor for a template preview, and the delete check
        // counts the routes that use the template.
        m.Add(new ModuleDef
        {
            Key = "yazicisablon",
            Title = "Yazıcı Şablonları",
            Icon = "\uE8A1", // Filtrele / satırlar
            Table = "PrinterTemplates",
            OrderBy = "Name",
            NewName = "Yeni şablon",
            Preview = "printerTemplate",
            Description =
                "Fişin üzerinde ne yazacağı: işletme adı, başlık, satırlar, toplam, alt bilgi. " +
                "[Bölüm] başlıkları ve {ETİKET} alanları SambaPOS şablon dilidir; değiştirmeden önce 'Kopyala' ile yedek şablon alın.",
            Fields =
            {
                Name("Şablon adı"),
                new() { Column = "Template", Label = "Şablon", Kind = FieldKind.Code,
                    Help = "Ör. [LAYOUT] bölümünde <T>İŞLETME ADI satırı başlık yazar; {TICKET NO}, {TOTAL AMOUNT} gibi alanlar adisyondan dolar." },
                new() { Column = "MergeLinesMethod", Label = "Aynı satırları birleştir", Kind = FieldKind.Choice, Default = 0,
                    Choices = new[] { (0, "Birleştirme"), (1, "Birleştir") },
                    Advanced = true, Help = "Aynı ürünün satırlarını tek satırda toplar. Diğer değerler SambaPOS'ta ayarlanır." }
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM PrinterMaps WHERE PrinterTemplateId=@id", "{0} yazdırma yönlendirmesi bu şablonu kullanıyor")
            }
        });

        // Terminals. The report and transaction printers use 0 for none, and the delete check
        // counts tickets opened on the terminal.
        m.Add(new ModuleDef
        {
            Key = "terminal",
            Title = "Terminaller",
            Icon = "\uE7F8", // Monitör
            Table = "Terminals",
            OrderBy = "Name",
            NewName = "Kasa 2",
            Description =
                "SambaPOS'un kurulu olduğu her bilgisayar bir terminaldir (Kasa, Bar, Mutfak…). " +
                "Rapor ve işlem fişlerinin hangi yazıcıdan çıkacağı burada seçilir.",
            Fields =
            {
                Name("Terminal adı", "SambaPOS'un o bilgisayarda kullandığı terminal adıyla aynı olmalı."),
                new() { Column = "IsDefault", Label = "Varsayılan terminal", Kind = FieldKind.Bool, InList = true, ListWidth = 90 },
                new() { Column = "AutoLogout", Label = "Her işlemden sonra kullanıcı çıkışı", Kind = FieldKind.Bool },
                new() { Column = "ReportPrinterId", Label = "Rapor yazıcısı", Kind = FieldKind.Lookup, LookupSql = QPrinters, ZeroText = "Yok" },
                new() { Column = "TransactionPrinterId", Label = "İşlem fişi yazıcısı", Kind = FieldKind.Lookup, LookupSql = QPrinters, ZeroText = "Yok" }
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM Tickets WHERE TerminalId=@id", "{0} adisyon bu terminalde açılmış")
            }
        });

        // Automation buttons. The delete checks find rules and menu buttons that refer to the
        // command by its name.
        m.Add(new ModuleDef
        {
            Key = "otomasyon",
            Title = "Otomasyon Düğmeleri",
            Icon = "\uE945",
            Table = "AutomationCommands",
            OrderBy = "SortOrder, Name",
            NewName = "Yeni düğme",
            Description =
                "SambaPOS'taki özel düğmeler ('Hesap Yaz', 'İkram', 'Kilidi Kaldır'…). Düğmenin ne yapacağını kurallar belirler; " +
                "burada yazısını, rengini, sırasını ve hangi ekranda görüneceğini değiştirirsiniz.",
            Warning =
                "Kurallar düğmeyi ADIYLA tanır. Adı değiştirirseniz düğme çalışmaz; yalnızca 'Düğme yazısı'nı değiştirin.",
            Fields =
            {
                Name("Komut adı (kurallar bu adı kullanır)"),
                new() { Column = "ButtonHeader", Label = "Düğme yazısı", Help = "Kasada görünen yazı. İki satır için <br/>." },
                new() { Column = "Color", Label = "Düğme rengi", Kind = FieldKind.Color, InList = true, ListWidth = 90 },
                new() { Column = "FontSize", Label = "Yazı boyutu", Kind = FieldKind.Int, Default = 26 },
                Sort("Küçük sayı önce; eksi değerler en başa alır."),
                new() { Column = "Category", Label = "Kategori", Advanced = true },
                new() { Column = "Values", Label = "Değerler (her satıra bir; dönüşümlü)", Kind = FieldKind.MultiLine, Advanced = true },
                new() { Column = "ToggleValues", Label = "Değerler arasında dönüşümlü geç", Kind = FieldKind.Bool, Advanced = true },
                new() { Column = "ExecuteOnce", Label = "Tek sefer çalıştır", Kind = FieldKind.Bool, Advanced = true },
                new() { Column = "ClearSelection", Label = "Çalıştırınca seçimi temizle", Kind = FieldKind.Bool, Advanced = true },
                new() { Column = "AskTextInput", Label = "Metin girişi iste", Kind = FieldKind.Bool, Advanced = true },
                new() { Column = "AskNumericInput", Label = "Sayı girişi iste", Kind = FieldKind.Bool, Advanced = true }
            },
            Children =
            {
                new ChildDef
                {
                    // Placement rows: where the button is shown, the state filters, then the four
                    // usual selectors. New rows are visible on the ticket screen in every state
                    // ("*") and in every place (all selectors 0).
                    Key = "map",
                    Title = "Nerede görünsün",
                    Table = "AutomationCommandMaps",
                    FkColumn = "AutomationCommandId",
                    IsMap = true,
                    OrderBy = "Id",
                    Help = "Düğmenin çıkacağı yer (adisyon ekranı, ödeme ekranı, sipariş seçiliyken…) ve hangi terminal/departman/rolde. " +
                           "'Görünür durumlar' * ise her durumda görünür.",
                    Fields =
                    [
                        new() { Column = "DisplayOnTicket", Label = "Adisyon ekranında", Kind = FieldKind.Bool, Default = true },
                        new() { Column = "DisplayOnPayment", Label = "Ödeme ekranında", Kind = FieldKind.Bool },
                        new() { Column = "DisplayOnOrders", Label = "Sipariş seçilince", Kind = FieldKind.Bool },
                        new() { Column = "DisplayUnderTicket", Label = "Adisyon altında", Kind = FieldKind.Bool },
                        new() { Column = "DisplayOnTicketList", Label = "Adisyon listesinde", Kind = FieldKind.Bool },
                        new() { Column = "DisplayOnNavigation", Label = "Ana ekranda", Kind = FieldKind.Bool },
                        new() { Column = "VisibleStates", Label = "Görünür durumlar", Kind = FieldKind.TextLookup, SuggestSql = SStates, Default = "*" },
                        new() { Column = "EnabledStates", Label = "Etkin durumlar", Kind = FieldKind.TextLookup, SuggestSql = SStates },
                        .. MapFields()
                    ],
                    InsertDefaults = { ["DisplayOnTicket"] = true, ["VisibleStates"] = "*", ["TerminalId"] = 0, ["DepartmentId"] = 0, ["UserRoleId"] = 0, ["TicketTypeId"] = 0 }
                }
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM AppRules WHERE EventName='AutomationCommandExecuted' AND EventConstraints LIKE '%' + (SELECT Name FROM AutomationCommands WHERE Id=@id) + '%'",
                    "{0} kural bu düğmeye bağlı"),
                new DeleteCheck("SELECT COUNT(*) FROM ScreenMenuItems WHERE AutomationCommand=(SELECT Name FROM AutomationCommands WHERE Id=@id)",
                    "{0} menü düğmesi bu komutu çalıştırıyor")
            }
        });

        // Numerators. The stored Number is the last number that was issued and cannot go below 0.
        // NumberFormat keeps an empty value as "" instead of null.
        m.Add(new ModuleDef
        {
            Key = "numarator",
            Title = "Numaratörler",
            Icon = "\uE75F", // Saat/sayaç
            Table = "Numerators",
            OrderBy = "Name",
            NewName = "Yeni numaratör",
            Description =
                "Adisyon ve sipariş numaralarını veren sayaçlar. 'Son numara' bir sonraki adisyonun bir eksiğidir; " +
                "biçim ile numaraya ön ek verebilirsiniz (ör. A-#).",
            Warning =
                "Numarayı geriye almak aynı adisyon numarasının ikinci kez verilmesine yol açar. Yalnızca yeni yıla/döneme sıfırlarken değiştirin.",
            Fields =
            {
                Name("Numaratör adı"),
                new() { Column = "Number", Label = "Son verilen numara", Kind = FieldKind.Int, Default = 0, InList = true, ListWidth = 90, Min = 0 },
                new() { Column = "NumberFormat", Label = "Biçim", Default = "#", Help = "# yerine numara gelir. Ör. A-# → A-125", EmptyAsEmptyString = true }
            },
            NeedsCacheRefresh = false
        });

        // Warehouses. The delete checks count departments and orders that refer to the warehouse.
        m.Add(new ModuleDef
        {
            Key = "depo",
            Title = "Depolar",
            Icon = "\uE7B8", // Kutu
            Table = "Warehouses",
            OrderBy = "SortOrder, Name",
            NewName = "Yeni depo",
            Description = "Stokların tutulduğu yerler (Ana depo, Bar, Mutfak). Departman satış yaptıkça kendi deposundan stok düşer.",
            Fields =
            {
                Name("Depo adı"),
                new() { Column = "WarehouseTypeId", Label = "Depo tipi", Kind = FieldKind.Lookup, LookupSql = QWarehouseTypes, Required = true,
                    DefaultSql = "SELECT TOP 1 Id FROM WarehouseTypes ORDER BY Id" },
                Sort("Küçük sayı önce gelir.")
            },
            DeleteChecks =
            {
                new DeleteCheck("SELECT COUNT(*) FROM Departments WHERE WarehouseId=@id", "{0} departman bu depoyu kullanıyor"),
                new DeleteCheck("SELECT COUNT(*) FROM Orders WHERE WarehouseId=@id", "{0} satış bu depodan düşmüş")
            }
        });

        // Program settings as name and value pairs. Names are locked once saved, and Explain adds
        // a hint for each row based on its name.
        m.Add(new ModuleDef
        {
            Key = "ayarlar",
            Title = "Program Ayarları",
            Icon = "\uE713", // Dişli
            Table = "ProgramSettingValues",
            OrderBy = "Name",
            NewName = "YeniAyar",
            Description =
                "SambaPOS'un ve otomasyon kurallarının sakladığı değerler. Listede her ayarın ne işe yaradığı yazar. " +
                "Çoğunu değiştirmeniz gerekmez; en sık kullanılan 'Ödeme ekranı hazır tutarları'dır (PaymentScreenValues).",
            LockNameOnEdit = true,
            Fields =
            {
                Name("Ayar adı", "SambaPOS ayarı adıyla bulur; var olan ayarın adı değiştirilemez."),
                new() { Column = "Value", Label = "Değer", Kind = FieldKind.MultiLine, InList = true }
            },
            NeedsCacheRefresh = true,
            // Listede her ayarın adına göre açıklaması gösterilir.
            Explain = r => SettingHint(Convert.ToString(r["Name"]) ?? "")
        });

        // Returns the screens in the order they were added. All copies them once, at type
        // initialization.
        return m;
    }

    /// <summary>Bilinen ayarlar için tam açıklama; bilinmeyenlerde tek genel açıklama.</summary>
    public static string SettingHint(string name) => name switch
    {
        "PaymentScreenValues" => "Ödeme ekranındaki hazır tutar düğmeleri. Virgülle yazın: 10,20,50,100,200 (boşsa 1,5,10,20,50,100).",
        "AutoRoundDiscount" => "Ödemede otomatik yuvarlama tutarı (ör. 1 = kuruşlar yuvarlanır). Boş = yuvarlama yok.",
        "UserInfo" => "SambaPOS ayarlarındaki 'Kullanıcı Bilgileri' (işletme bilgisi).",
        "AppKey" => "SambaPOS kurulum kimliği — değiştirmeyin.",
        "UserName" or "Password" => "SambaPOS hesabı / lisans bilgisi — değiştirmeyin.",
        "GatherTelemetryData" or "GatherDetailedTelemetryData" => "SambaPOS'a kullanım istatistiği gönderme ayarı.",
        "CalleridTelNo" => "Arayan numara (Caller ID) cihazının son yakaladığı numara; kurallar kullanır.",
        "CurrencyDecimals" => "Para tutarlarının ondalık basamak sayısı (SambaPOS 5 ayarı; boş = varsayılan).",
        "MergeTicketLines" => "Adisyonda aynı ürün satırlarının birleştirilmesi (SambaPOS 5 ayarı).",
        "PaymentScreenCommandButtonHeight" => "Ödeme ekranındaki komut düğmelerinin yüksekliği.",
        "PaymentScreenCommandButtonColumns" => "Ödeme ekranındaki komut düğmelerinin sütun sayısı.",
        "WorkPeriodStart" or "AutoDecimals" => "SambaPOS'un iç ayarı — değiştirmeyin.",
        "WeightBarcodePrefix" => "Terazi barkodu ön eki (ör. 27, 28).",
        "WeightBarcodeItemLength" => "Terazi barkodunda ürün kodunun uzunluğu.",
        "WeightBarcodeQuantityLength" => "Terazi barkodunda miktarın uzunluğu.",
        "QuantitySeparators" => "Kasada miktar girerken kullanılan ayırıcılar (ör. x, *).",
        _ => "Bir otomasyon kuralının sakladığı değer (kural bunu okur/yazar). Hangi kural olduğunu bilmiyorsanız değiştirmeyin."
    };

    /// <summary>
    /// Supplies the suggestions for the printer share-name field.
    /// </summary>
    static System.Collections.Generic.IEnumerable<string> WindowsPrinters()
    {
        // Any error while reading the installed printers gives an empty list, so the field still
        // accepts typed text.
        try
        {
            // The collection is copied into a list so that the enumeration runs inside the try
            // block.
            var list = new List<string>();
            // Each item is the name of one installed printer.
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) list.Add(p);
            // Returns the printer names in the order the system gives them.
            return list;
        }
        catch
        {
            // Falls back to no suggestions on any exception.
            return System.Array.Empty<string>();
        }
    }

    /// <summary>
    /// Vergi/indirim ekleyince arkasında gerekli hesap ve hesap hareketi de kurulur.
    /// Önce var olan bir hesap hareketinin ayarları örnek alınır.
    /// </summary>
    /// <param name="templateTransactionTypeId">Örnek alınacak hesap hareketi</param>
    /// <param name="targetAccountType">Hesabın tipi (null = örnek hareketinkini kullan)</param>
    /// <param name="valueColumn">Yeni hareketi yazacağımız FK sütunu (ör. AccountTransactionType_Id)</param>
    static async Task CreateAccountAndTransactionAsync(
        DefHookContext ctx, int templateTransactionTypeId, int? targetAccountType, string valueColumn)
    {
        // The trimmed name is used for the account, and with " Hareketi" added for the transaction
        // type.
        var name = Convert.ToString(ctx.Values["Name"])!.Trim();

        // These start at 0, but all four are set from the template row before they are used.
        int srcType = 0, dstType = 0, srcAcc = 0, cur = 0;
        // Reads the template's source type, target type, default source account and currency
        // inside the save transaction.
        await using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT SourceAccountTypeId, TargetAccountTypeId, DefaultSourceAccountId, ForeignCurrencyId FROM AccountTransactionTypes WHERE Id=@t",
            ctx.Connection, ctx.Transaction))
        {
            // @t is the transaction type chosen as the template by the calling hook.
            cmd.Parameters.AddWithValue("@t", templateTransactionTypeId);
            // Opens a reader on the template query.
            await using var r = await cmd.ExecuteReaderAsync();
            // A template Id with no row stops the whole insert with an error.
            if (!await r.ReadAsync())
                throw new InvalidOperationException("Örnek hesap hareketi bulunamadı.");
            // The source account type is copied into the new transaction type.
            srcType = r.GetInt32(0);
            // The target type is taken from the template unless the caller overrides it.
            dstType = r.GetInt32(1);
            // The default source account is copied from the template.
            srcAcc = r.GetInt32(2);
            // The currency is copied from the template.
            cur = r.GetInt32(3);
        }
        // A non-null targetAccountType wins. The tax hook uses this to put its account under the
        // tax account type.
        dstType = targetAccountType ?? dstType;

        // Hesap: aynı ada sahipse yenisini açma.
        var existing = await SambaDb.HookScalarAsync(ctx,
            "SELECT TOP 1 Id FROM Accounts WHERE Name=@n AND AccountTypeId=@a", ("@n", name), ("@a", dstType));
        // The account is reused when the name and type both match. Otherwise a new one is inserted
        // with currency 0, and its Id is used as the default target.
        var accountId = existing != null
            ? Convert.ToInt32(existing)
            : await ctx.Db.InsertTrackedAsync(ctx, "Accounts", new Dictionary<string, object?>
            {
                ["Name"] = name, ["AccountTypeId"] = dstType, ["ForeignCurrencyId"] = 0
            });

        // Hesap hareketi.
        var ttName = name + " Hareketi";
        // The transaction type is matched by name only. For example, "Servis" looks for "Servis
        // Hareketi", and if that exists it is reused as it is, with its accounts left unchanged.
        var ttExisting = await SambaDb.HookScalarAsync(ctx,
            "SELECT TOP 1 Id FROM AccountTransactionTypes WHERE Name=@n", ("@n", ttName));
        // A new transaction type copies the source type, the source account and the currency from
        // the template, and points its default target at the account above.
        var ttId = ttExisting != null
            ? Convert.ToInt32(ttExisting)
            : await ctx.Db.InsertTrackedAsync(ctx, "AccountTransactionTypes", new Dictionary<string, object?>
            {
                ["Name"] = ttName,
                ["SourceAccountTypeId"] = srcType,
                ["TargetAccountTypeId"] = dstType,
                ["DefaultSourceAccountId"] = srcAcc,
                ["DefaultTargetAccountId"] = accountId,
                ["ForeignCurrencyId"] = cur,
                ["SortOrder"] = 0
            });

        // Writes the transaction type Id into the caller's column, so the main insert saves the
        // link.
        ctx.Values[valueColumn] = ttId;
        // The note reports the account and transaction type names to the user.
        ctx.Notes.Add($"'{name}' hesabı ve '{ttName}' açıldı.");
    }

    /// <summary>
    /// Static initializers run in text order, so All is built from Build plus the single definition
    /// from ModuleCatalogRoles.Build. Find reads it and returns the first screen whose key matches.
    /// </summary>
    public static readonly IReadOnlyList<ModuleDef> All = Build().Append(ModuleCatalogRoles.Build()).ToList();
}
