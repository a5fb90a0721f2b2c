/*
 * Builds a small receipt-style test page in memory and sends it to the named Windows printer.
 * Print opens that queue through the local print server and fills a fixed-width StackPanel with
 * lines through the local Txt helper. It then runs a layout pass and passes the panel to
 * PrintDialog.PrintVisual without ever showing the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Printing;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// WPF'in PrintVisual'i üzerinden, verilen yazıcıya küçük bir test baskısı bastırır.
/// </summary>
public static class TestPrint
{
    public static void Print(string windowsPrinterName)
    {
        using var localServer = new LocalPrintServer();
        using var queue = localServer.GetPrintQueue(windowsPrinterName);
        var dialog = new PrintDialog { PrintQueue = queue };

        var panel = new StackPanel { Width = 280, Margin = new Thickness(4) };
        Txt("EvvoBex",               18, FontWeights.Bold,     TextAlignment.Center);
        Txt("Yönetim Merkezi · Yazıcı Testi", 12, FontWeights.SemiBold, TextAlignment.Center);
        Txt(new string('-', 40),       12, FontWeights.Normal,   TextAlignment.Center);
        Txt($"Yazıcı: {windowsPrinterName}",   12, FontWeights.Normal, TextAlignment.Left);
        Txt($"Bilgisayar: {Environment.MachineName}", 12, FontWeights.Normal, TextAlignment.Left);
        Txt($"Tarih: {DateTime.Now:dd.MM.yyyy HH:mm:ss}", 12, FontWeights.Normal, TextAlignment.Left);
        Txt(new string('-', 40),       12, FontWeights.Normal,   TextAlignment.Center);
        Txt("Türkçe karakter testi:",  12, FontWeights.SemiBold, TextAlignment.Left);
        Txt("ÇĞİÖŞÜ  çğıöşü  ₺ 1.234,56", 12, FontWeights.Normal, TextAlignment.Left);
        Txt(new string('-', 40),       12, FontWeights.Normal,   TextAlignment.Center);
        Txt("Bu sayfa düzgün çıktıysa yazıcı hazırdır.", 11, FontWeights.Normal, TextAlignment.Center);

        // The width of 288 is the 280 panel width plus the 4-unit margin on both sides. The
        // infinite height lets the panel grow to fit every wrapped line.
        panel.Measure(new Size(288, double.PositiveInfinity));
        // Arranging at the measured size gives the visual real bounds. A panel that belongs to no
        // window gets no layout on its own, so without this it would print empty.
        panel.Arrange(new Rect(panel.DesiredSize));
        panel.UpdateLayout();

        dialog.PrintVisual(panel, "EvvoBex yazıcı testi");

        // Each call appends one line, so lines print in call order. Wrapping keeps long printer or
        // machine names inside the 280-unit width.
        void Txt(string text, double size, FontWeight weight, TextAlignment align)
        {
            panel.Children.Add(new TextBlock
            {
                Text             = text,
                FontSize         = size,
                FontWeight       = weight,
                TextAlignment    = align,
                TextWrapping     = TextWrapping.Wrap,
                FontFamily       = new FontFamily("Segoe UI"),
                Foreground       = Brushes.Black
            });
        }
    }
}
