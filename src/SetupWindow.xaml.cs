/*
 * Drives the first-run connection setup. The constructor fills the form from any saved config.
 * Auto-detect or the database picker can refill it, and a connection test must pass before saving
 * is enabled. Saving stores the config with its password and message-server settings, opens
 * MainWindow and closes this window. The fields _cfg, _detectedPassword and _msgPin hold values
 * loaded or detected earlier, used as fallbacks when the matching input is left empty.
 */
using System.Windows;
using System.Windows.Media;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Base config that CollectConfig copies, so fields this window does not edit keep their loaded
    /// values when saved.
    /// </summary>
    private AppConfig _cfg = new();
    /// <summary>
    /// Password from the saved config, auto-detect or the picker; used whenever the password box is
    /// empty.
    /// </summary>
    private string _detectedPassword = "";
    /// <summary>
    /// Saved message PIN; used when the PIN box is left empty, so it need not be retyped.
    /// </summary>
    private string _msgPin = "";

    public SetupWindow()
    {
        InitializeComponent();

        // Load returns null when nothing is saved; the fields then keep their XAML defaults.
        var existing = ConfigStore.Load();
        if (existing is not null)
        {
            _cfg = existing;
            TxtServer.Text = existing.Server;
            TxtDatabase.Text = existing.Database;
            TxtUser.Text = existing.User;
            RbWin.IsChecked = existing.WindowsAuth;
            RbSql.IsChecked = !existing.WindowsAuth;
            _detectedPassword = ConfigStore.GetPassword(existing);

            // A stored port of 0 or less shows as 9000, the same default ApplyMessageSettings
            // applies on save.
            TxtMsgPort.Text = (existing.MessagePort <= 0 ? 9000 : existing.MessagePort).ToString();
            TxtMsgClient.Text = string.IsNullOrWhiteSpace(existing.MessageClient) ? "pda" : existing.MessageClient;
            TxtMsgUser.Text = string.IsNullOrWhiteSpace(existing.MessageUser) ? "pda" : existing.MessageUser;
            _msgPin = ConfigStore.GetMessagePass(existing);
            // With a PIN on record only a notice is shown; without one the message section is
            // expanded so it gets filled in.
            if (_msgPin.Length > 0)
                TxtMsgResult.Text = "PIN kayıtlı (değiştirmek için yenisini yazın).";
            else
                MsgExpander.IsExpanded = true;
        }
        else
        {
            MsgExpander.IsExpanded = false;
        }
        UpdateCredVisibility();
    }

    private void Auth_Changed(object sender, RoutedEventArgs e) => UpdateCredVisibility();

    private void UpdateCredVisibility()
    {
        // Guards against running before SqlCreds exists, as the radio events may fire while the
        // window is still being built.
        if (SqlCreds is not null)
            SqlCreds.Visibility = RbSql.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AutoDetect_Click(object sender, RoutedEventArgs e)
    {
        // Returns null when no settings file is found; otherwise a config and password pair.
        var found = ConfigStore.AutoDetect();
        if (found is null)
        {
            ShowResult(false, "Bu bilgisayarda SambaPOS ayar dosyası (SambaSettings.txt) bulunamadı. Bilgileri elle girin.");
            return;
        }

        var (cfg, pass) = found.Value;
        TxtServer.Text = cfg.Server;
        TxtDatabase.Text = cfg.Database;
        RbWin.IsChecked = cfg.WindowsAuth;
        RbSql.IsChecked = !cfg.WindowsAuth;
        TxtUser.Text = cfg.User;
        _detectedPassword = pass;
        // An empty detected password leaves the password box as it is rather than clearing what
        // the user typed.
        if (!string.IsNullOrEmpty(pass)) TxtPass.Password = pass;
        UpdateCredVisibility();
        ShowResult(true, "SambaPOS bulundu ve bağlantı bilgileri dolduruldu. Şimdi 'Bağlantıyı Test Et'e basın.");
    }

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        // The user name is passed only for SQL authentication; Windows authentication passes null.
        var dlg = new DbPickerWindow(RbSql.IsChecked == true ? TxtUser.Text : null) { Owner = this };
        // Cancelling or choosing nothing leaves all fields untouched.
        if (dlg.ShowDialog() != true || dlg.Selected is not { } db) return;

        TxtServer.Text = db.Server;
        TxtDatabase.Text = db.Database;
        RbWin.IsChecked = db.WindowsAuth;
        RbSql.IsChecked = !db.WindowsAuth;
        TxtUser.Text = db.User;
        _detectedPassword = db.Password;
        TxtPass.Password = db.Password;
        UpdateCredVisibility();
        // Doğrulamayı otomatik koş; başarılıysa Kaydet açılır.
        Test_Click(this, new RoutedEventArgs());
    }

    private AppConfig CollectConfig()
    {
        // Serializing and deserializing gives a deep copy, so edits never reach _cfg itself.
        var c = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(
            System.Text.Json.JsonSerializer.Serialize(_cfg)) ?? new AppConfig();
        c.Server = TxtServer.Text.Trim();
        // An empty database name falls back to "SambaPOS5".
        c.Database = string.IsNullOrWhiteSpace(TxtDatabase.Text) ? "SambaPOS5" : TxtDatabase.Text.Trim();
        c.WindowsAuth = RbWin.IsChecked == true;
        c.User = TxtUser.Text.Trim();
        return c;
    }

    /// <summary>
    /// A typed password takes priority over the detected or saved one.
    /// </summary>
    private string CollectPassword() =>
        !string.IsNullOrEmpty(TxtPass.Password) ? TxtPass.Password : _detectedPassword;

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        var cfg = CollectConfig();
        if (string.IsNullOrWhiteSpace(cfg.Server))
        {
            ShowResult(false, "Lütfen SQL Server adını girin.");
            return;
        }

        // The button stays disabled while the test runs so tests cannot overlap; finally restores
        // it even if TestAsync throws.
        BtnTest.IsEnabled = false;
        BtnTest.Content = "Deneniyor…";
        try
        {
            var db = new SambaDb(cfg, CollectPassword());
            var (ok, msg) = await db.TestAsync();
            ShowResult(ok, msg);
            // A failed test disables Save again, so only the last test result counts.
            BtnSave.IsEnabled = ok;
        }
        finally
        {
            BtnTest.IsEnabled = true;
            BtnTest.Content = "Bağlantıyı Test Et";
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var cfg = CollectConfig();
        // The password is attached to cfg before Save so it is written with the rest of the
        // config.
        ConfigStore.SetPassword(cfg, CollectPassword());
        ApplyMessageSettings(cfg);
        ConfigStore.Save(cfg);

        var main = new MainWindow();
        // The new window becomes the application's main window before this one closes.
        Application.Current.MainWindow = main;
        main.Show();
        Close();
    }

    private void ApplyMessageSettings(AppConfig cfg)
    {
        // A non-numeric or non-positive port becomes 9000, e.g. "abc" or "-5" both give 9000.
        cfg.MessagePort = int.TryParse(TxtMsgPort.Text.Trim(), out var p) && p > 0 ? p : 9000;
        cfg.MessageClient = string.IsNullOrWhiteSpace(TxtMsgClient.Text) ? "pda" : TxtMsgClient.Text.Trim();
        cfg.MessageUser = string.IsNullOrWhiteSpace(TxtMsgUser.Text) ? "pda" : TxtMsgUser.Text.Trim();
        // A newly typed PIN replaces the saved one; otherwise the saved PIN is kept.
        var pin = TxtMsgPin.Password.Length > 0 ? TxtMsgPin.Password : _msgPin;
        ConfigStore.SetMessagePass(cfg, pin);
    }

    /// <summary>
    /// Tests the message server with the current form values without saving anything.
    /// </summary>
    private async void MsgTest_Click(object sender, RoutedEventArgs e)
    {
        var cfg = CollectConfig();
        ApplyMessageSettings(cfg);
        var pin = TxtMsgPin.Password.Length > 0 ? TxtMsgPin.Password : _msgPin;
        if (pin.Length == 0) { TxtMsgResult.Text = "PIN yazın."; return; }

        TxtMsgResult.Text = "Deneniyor…";
        var ok = await SambaMessageServer.RefreshAsync(cfg, pin);
        TxtMsgResult.Foreground = new SolidColorBrush(ok ? Color.FromRgb(20, 122, 61) : Color.FromRgb(185, 28, 28));
        TxtMsgResult.Text = ok
            ? "✓ Çalışıyor: kasalara yenileme gönderildi."
            : "Olmadı: Mesaj Sunucusu kapalı olabilir, port/kullanıcı/PIN yanlış olabilir.";
    }

    /// <summary>
    /// Shows the result box with success or failure colours chosen by ok.
    /// </summary>
    private void ShowResult(bool ok, string msg)
    {
        ResultBox.Visibility = Visibility.Visible;
        ResultBox.Background = new SolidColorBrush(ok ? Color.FromRgb(230, 247, 236) : Color.FromRgb(253, 236, 236));
        TxtResult.Foreground = new SolidColorBrush(ok ? Color.FromRgb(20, 122, 61) : Color.FromRgb(185, 28, 28));
        TxtResult.Text = msg;
    }
}
