using System.Windows;
using System.Windows.Input;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim;

/// <summary>Bu bilgisayarda ve ağda POS veritabanlarını arar; seçileni <see cref="Selected"/> ile verir.</summary>
public partial class DbPickerWindow : Window
{
    /// <summary>
    /// One token source lives for the whole window. Closing the window cancels it, which stops a
    /// scan still in progress.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Seçilen veritabanı; pencere <c>true</c> ile kapanınca dolu.</summary>
    public FoundDb? Selected { get; private set; }

    /// <summary>sqlUser: Windows oturumunun yanında taramada denenecek SQL kullanıcısı (yoksa null).</summary>
    public DbPickerWindow(string? sqlUser)
    {
        InitializeComponent();
        TxtUser.Text = sqlUser ?? "";
        Loaded += async (_, _) => await ScanAsync();
        Closed += (_, _) => _cts.Cancel();
    }

    private async Task ScanAsync()
    {
        // Both buttons are disabled during the scan. Only Scan is enabled again afterwards, and
        // Select waits until a database is picked in the tree.
        BtnScan.IsEnabled = false;
        BtnSelect.IsEnabled = false;
        Tree.ItemsSource = null;
        var progress = new Progress<string>(s => TxtStatus.Text = s);
        try
        {
            // A cancelled scan ends silently, so the status keeps the last progress message.
            var servers = await DbDiscovery.ScanAsync(TxtUser.Text, TxtPass.Password, includeNetwork: true, progress, _cts.Token);
            Tree.ItemsSource = servers;
            var dbs = servers.Sum(s => s.Databases.Count);
            TxtStatus.Text = dbs == 0
                ? $"{servers.Count} sunucu tarandı, POS veritabanı bulunamadı. SQL kullanıcısı ve şifresini yazıp yeniden tarayın."
                : $"{servers.Count} sunucuda {dbs} POS veritabanı bulundu. Birini seçin.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { TxtStatus.Text = "Tarama başarısız: " + ex.Message; }
        finally { BtnScan.IsEnabled = true; }
    }

    private async void Scan_Click(object sender, RoutedEventArgs e) => await ScanAsync();

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        => BtnSelect.IsEnabled = Tree.SelectedItem is FoundDb;

    private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Tree.SelectedItem is FoundDb) Select_Click(sender, e);
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (Tree.SelectedItem is not FoundDb db) return;
        Selected = db;
        // Setting DialogResult closes the window, so Selected has to be assigned first.
        DialogResult = true;
    }
}
