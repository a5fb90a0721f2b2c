using System.Globalization;
using System.Text.RegularExpressions;
using EvvoBex.Yonetim.Core;
using Xunit;

namespace EvvoBex.Yonetim.Tests;

public sealed class ModuleCatalogTests
{
    private static readonly string[] Keys =
    {
        "odeme", "indirim", "vergi", "adisyontipi", "departman", "fiyatlistesi", "siparisetiket", "adisyonetiket",
        "kategorigorunum", "menuler", "varliktipi", "varlikekrani", "kullanici", "rol", "yazici", "yazdirmagorev",
        "yazicisablon", "terminal", "otomasyon", "numarator", "depo", "ayarlar",
    };

    public static TheoryData<string> ScreenKeys => new(Keys);

    [Theory]
    [MemberData(nameof(ScreenKeys))]
    public void Every_screen_finds_its_definition_and_its_rules_hold(string key)
    {
        var m = ModuleCatalog.Find(key);

        Assert.NotNull(m);
        Assert.Equal(key, m.Key);
        Assert.NotEmpty(m.Title);
        Assert.Matches("^[A-Za-z]+$", m.Table);
        Assert.NotEmpty(m.Fields);
        foreach (var f in m.Fields.Concat(m.Children.SelectMany(c => c.Fields)))
        {
            if (f.Kind == FieldKind.Lookup) Assert.False(string.IsNullOrEmpty(f.LookupSql), f.Column);
            if (f.Kind == FieldKind.Choice) Assert.NotEmpty(f.Choices);
            if (f.Kind == FieldKind.TextLookup) Assert.True(f.SuggestSql != null || f.SuggestProvider != null, f.Column);
        }
        Assert.Equal(m.Fields.Count, m.Fields.Select(f => f.Column).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(m.Children, c => Assert.False(c.Table.Length == 0 || c.FkColumn.Length == 0, c.Key));
        foreach (var chk in m.DeleteChecks)
        {
            // DeleteBlockersAsync passes only @id, and formats the count into the message.
            Assert.StartsWith("SELECT", chk.Sql);
            Assert.All(Regex.Matches(chk.Sql, @"@\w+"), p => Assert.Equal("@id", p.Value));
            Assert.DoesNotContain("{1}", chk.Message);
            var text = string.Format(new CultureInfo("tr-TR"), chk.Message, 3);
            if (chk.Message.Contains("{0}")) Assert.Contains("3", text);
        }
    }

    [Fact]
    public void Catalogue_holds_each_screen_once_and_unknown_keys_find_nothing()
    {
        Assert.Equal(Keys.Order(), ModuleCatalog.All.Select(m => m.Key).Order());
        Assert.Null(ModuleCatalog.Find(null));
        Assert.Null(ModuleCatalog.Find("yok"));
        Assert.Null(ModuleCatalog.Find(""));
    }

    [Theory]
    [InlineData("odeme", "BeforeInsert")]
    [InlineData("indirim", "BeforeInsert")]
    [InlineData("indirim", "AfterSave")]
    [InlineData("vergi", "BeforeInsert")]
    [InlineData("adisyontipi", "AfterSave")]
    [InlineData("fiyatlistesi", "Validate")]
    [InlineData("kullanici", "Validate")]
    [InlineData("rol", "Validate")]
    [InlineData("rol", "AfterSave")]
    [InlineData("ayarlar", "Explain")]
    public void Screens_with_hooks_keep_them(string key, string hook)
    {
        var m = ModuleCatalog.Find(key)!;

        object? h = hook switch
        {
            "BeforeInsert" => m.BeforeInsert,
            "AfterSave" => m.AfterSave,
            "Validate" => m.Validate,
            _ => m.Explain,
        };
        Assert.NotNull(h);
    }

    [Fact]
    public void Role_screen_has_one_permission_field_per_catalogue_permission()
    {
        var fields = ModuleCatalog.Find("rol")!.Fields.ToDictionary(f => f.Column);

        Assert.NotEmpty(ModuleCatalogRoles.Catalog);
        foreach (var (perm, _, title, sambapos5) in ModuleCatalogRoles.Catalog)
        {
            var f = fields["_perm_" + perm];
            Assert.True(f.Virtual && f.Kind == FieldKind.Bool, perm);
            Assert.Equal((title, (object)!sambapos5), (f.Label, f.Default!));
            Assert.Contains($"Name='{perm}'", f.LoadSql);
            // A missing row loads as the default: allowed for ordinary permissions, denied for SambaPOS 5 ones.
            Assert.EndsWith(sambapos5 ? "THEN 1 ELSE 0 END" : "THEN 0 ELSE 1 END", f.LoadSql);
        }
    }

    [Theory]
    [InlineData("AppKey", "SambaPOS kurulum kimliği — değiştirmeyin.")]
    [InlineData("Password", "SambaPOS hesabı / lisans bilgisi — değiştirmeyin.")]
    [InlineData("KuralSayaci", "Bir otomasyon kuralının sakladığı değer (kural bunu okur/yazar). Hangi kural olduğunu bilmiyorsanız değiştirmeyin.")]
    public void Settings_list_explains_each_setting_by_name(string name, string hint)
    {
        var row = new DefRow { Id = 1 };
        row["Name"] = name;

        Assert.Equal(hint, ModuleCatalog.Find("ayarlar")!.Explain!(row));
    }
}
