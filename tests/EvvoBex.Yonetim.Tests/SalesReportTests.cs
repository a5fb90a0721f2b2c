using System.Globalization;
using EvvoBex.Yonetim.Core;
using Xunit;

namespace EvvoBex.Yonetim.Tests;

public sealed class SalesReportTests
{
    [Theory]
    [InlineData(0, 150, "0")]
    [InlineData(3, 100, "33.333333333333333333333333333")]   // not rounded
    public void Average_ticket_is_total_over_tickets_and_zero_without_tickets(int tickets, int total, string average)
    {
        // Decimal division keeps about 28 to 29 significant digits: 100 / 3 gives 33 followed by
        // 27 threes after the point. Zero tickets give 0 instead of throwing
        // DivideByZeroException.
        Assert.Equal(decimal.Parse(average, CultureInfo.InvariantCulture), new SalesReport { Tickets = tickets, Total = total }.Average);
    }

    [Fact]
    public void Calculations_split_into_negative_discounts_and_positive_services()
    {
        var r = new SalesReport();
        r.Calculations.AddRange(new RepRow[] { new("İskonto %10", 3, -45.5m), new("Yuvarlama", 1, -0.5m), new("Boş", 1, 0m), new("Servis", 2, 30m) });
        r.Payments.AddRange(new RepRow[] { new("Nakit", 4, 100m), new("Kredi Kartı", 2, 250.25m) });

        // Discounts sum only the negative rows: -45.5 + -0.5 = -46. The zero row counts as
        // neither. Payments: 100 + 250.25 = 350.25.
        Assert.Equal((-46m, 30m, 350.25m), (r.Discounts, r.Services, r.PaymentTotal));
    }
}
