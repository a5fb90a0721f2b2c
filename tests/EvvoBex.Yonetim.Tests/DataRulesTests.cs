using System.Globalization;
using System.Text.Json;
using EvvoBex.Yonetim.Core;
using Xunit;

namespace EvvoBex.Yonetim.Tests;

public sealed class DataRulesTests
{
    [Theory]
    [InlineData(10.15, "percent", 10, 0, 11.17)]       // 11.165: halves go up, not to even
    [InlineData(10, "add", 2.5, 0, 12.5)]
    [InlineData(99, "set", 12.2496, 0.5, 12.5)]        // 12.25 first, then 24.5 steps go up to 25
    [InlineData(10, "percent", -150, 0, 0)]            // never below zero
    [InlineData(10, "other", 5, 0, 10)]
    public void Bulk_price_applies_its_mode_then_rounds_and_stays_at_zero_or_above(double old, string mode, double value, double roundTo, double expected)
    {
        // Unknown modes keep the old price. The result is rounded to cents half away from zero,
        // then up to a multiple of roundTo when that is non-zero, and clamped at zero.
        Assert.Equal((decimal)expected, SambaDb.BulkNewPrice((decimal)old, mode, (decimal)value, (decimal)roundTo));
    }

    [Fact]
    public void Undo_snapshot_values_come_back_as_their_type_and_value()
    {
        object[] values =
        {
            int.MinValue, long.MaxValue, (short)-7, (byte)255, 1234.50m, 0.1 + 0.2, 0.1f, true, false,
            new DateTime(2024, 2, 29, 23, 59, 58, DateTimeKind.Utc).AddTicks(1234567), Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff"),
            new byte[] { 0, 1, 255 }, "İğüşö 1,5",
        };
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");   // read back the same whatever the machine locale
        try
        {
            foreach (var v in values)
            {
                var back = ColVal.From("c", v).ToValue();
                // The type is checked separately so, for example, a short coming back as an int
                // fails.
                Assert.Equal(v.GetType(), back?.GetType());
                Assert.Equal(v, back);
            }
            // DateTime equality ignores Kind, so Kind is asserted on its own.
            Assert.Equal(DateTimeKind.Utc, ((DateTime)ColVal.From("c", values[9]).ToValue()!).Kind);
        }
        finally { CultureInfo.CurrentCulture = culture; }

        // Both null and DBNull read back as null.
        Assert.Null(ColVal.From("c", null).ToValue());
        Assert.Null(ColVal.From("c", DBNull.Value).ToValue());
    }

    [Fact]
    public void Free_state_is_written_in_the_shape_the_state_readers_match()
    {
        var json = SambaDb.FreeStateJson("Boş");

        // The clearing UPDATE and the usage count find rows with LIKE '%"SN":"Status"%'.
        Assert.Contains("\"SN\":\"Status\"", json);
        using var doc = JsonDocument.Parse(json);
        var state = Assert.Single(doc.RootElement.EnumerateArray());
        Assert.Equal(("Status", "Boş"), (state.GetProperty("SN").GetString(), state.GetProperty("S").GetString()));
    }
}
