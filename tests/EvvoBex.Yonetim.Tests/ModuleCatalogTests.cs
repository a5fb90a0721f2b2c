using System.Globalization;
using System.Text.RegularExpressions;
using EvvoBex.Yonetim.Core;
using Xunit;

namespace EvvoBex.Yonetim.Tests;

public sealed class ModuleCatalogTests
{
    [Fact]
    public void Every_screen_finds_its_definition_and_its_rules_hold()
    {
        Assert.NotEmpty(ModuleCatalog.All);
        foreach (var m in ModuleCatalog.All)
            CheckScreen(m);
    }

    private static void CheckScreen(ModuleDef m)
    {
        // Find must return the very instance, so each key leads to exactly one screen.
        Assert.Same(m, ModuleCatalog.Find(m.Key));
        Assert.NotEmpty(m.Title);
        Assert.Matches("^[A-Za-z]+$", m.Table);
        Assert.NotEmpty(m.Fields);
        foreach (var f in m.Fields.Concat(m.Children.SelectMany(c => c.Fields)))
        {
            if (f.Kind == FieldKind.Lookup) Assert.False(string.IsNullOrEmpty(f.LookupSql), f.Column);
            if (f.Kind == FieldKind.Choice) Assert.NotEmpty(f.Choices);
            if (f.Kind == FieldKind.TextLookup) Assert.True(f.SuggestSql != null || f.SuggestProvider != null, f.Column);
        }
        // Column names must be unique, ignoring case.
        Assert.Equal(m.Fields.Count, m.Fields.Select(f => f.Column).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(m.Children, c => Assert.False(c.Table.Length == 0 || c.FkColumn.Length == 0, c.Key));
        foreach (var chk in m.DeleteChecks)
        {
            // DeleteBlockersAsync passes only @id, and formats the count into the message.
            Assert.StartsWith("SELECT", chk.Sql);
            // Every parameter named in the check must be @id.
            Assert.All(Regex.Matches(chk.Sql, @"@\w+"), p => Assert.Equal("@id", p.Value));
            // Only one format argument is passed, so a {1} would make string.Format throw
            // FormatException.
            Assert.DoesNotContain("{1}", chk.Message);
            var text = string.Format(new CultureInfo("tr-TR"), chk.Message, 3);
            // A message without {0} still formats; it just omits the count.
            if (chk.Message.Contains("{0}")) Assert.Contains("3", text);
        }
    }

    [Fact]
    public void Catalogue_holds_each_screen_once_and_unknown_keys_find_nothing()
    {
        var keys = ModuleCatalog.All.Select(m => m.Key).ToList();
        Assert.Equal(keys.Count, keys.Distinct().Count());
        Assert.Null(ModuleCatalog.Find(null));
        Assert.Null(ModuleCatalog.Find("yok"));
        Assert.Null(ModuleCatalog.Find(""));
    }

    [Fact]
    public void Role_screen_has_one_permission_field_per_catalogue_permission()
    {
        // ToDictionary throws on a duplicate column, and the indexer below throws if a permission
        // has no field.
        var fields = ModuleCatalog.Find("rol")!.Fields.ToDictionary(f => f.Column);

        Assert.NotEmpty(ModuleCatalogRoles.Catalog);
        foreach (var (perm, _, title, deniedByDefault) in ModuleCatalogRoles.Catalog)
        {
            var f = fields["_perm_" + perm];
            Assert.True(f.Virtual && f.Kind == FieldKind.Bool, perm);
            // Default is the negation of deniedByDefault, boxed because Default is an object.
            Assert.Equal((title, (object)!deniedByDefault), (f.Label, f.Default!));
            Assert.Contains($"Name='{perm}'", f.LoadSql);
            // A missing row loads as the default: allowed for ordinary permissions, denied for the version-5 ones.
            Assert.EndsWith(deniedByDefault ? "THEN 1 ELSE 0 END" : "THEN 0 ELSE 1 END", f.LoadSql);
        }
    }

    [Fact]
    public void Settings_list_explains_each_setting_by_name()
    {
        static string Explain(string name)
        {
            var row = new DefRow { Id = 1 };
            row["Name"] = name;
            return ModuleCatalog.Find("ayarlar")!.Explain!(row);
        }

        Assert.Equal("Terazi barkodu ön eki (ör. 27, 28).", Explain("WeightBarcodePrefix"));
        // A name the list does not know, such as a rule's counter, gets the general hint.
        Assert.Equal("Bir otomasyon kuralının sakladığı değer (kural bunu okur/yazar). Hangi kural olduğunu bilmiyorsanız değiştirmeyin.",
            Explain("KuralSayaci"));
    }
}
