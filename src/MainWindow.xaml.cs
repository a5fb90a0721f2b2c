/*
 * Code-behind for the main window. It switches the visible content panel from the left navigation
 * list and gives hosted views their view models on first visit. It also adapts the sidebar and
 * dashboard to the window width and runs the Enter-key flows for quick product entry and purchase
 * lines. A guided tour plays scripted step records against live controls, using a shaded overlay,
 * a moving ring and a caption bubble. A TaskCompletionSource and a CancellationTokenSource link
 * the tour loop to its "next", pause and close buttons. SelectNav is the entry point for
 * navigation: it sets the list selection, and the selection-changed handler then calls Navigate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using EvvoBex.Yonetim.Core;
using EvvoBex.Yonetim.Views;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace EvvoBex.Yonetim;

public partial class MainWindow : Window
{
    // ── Anlatım turu ─────────────────────────────────
    private CancellationTokenSource? _tourCts;

    // Adımlar kısa bir süre sonra kendiliğinden geçer; "İleri" ile hemen geçilir.
    // Duraklatılınca geri sayım durur ama geçerli adım sonuna kadar oynar, sonra
    // dokunulana kadar beklenir. Son adımda tur her zaman dokunulmayı bekler.
    private TaskCompletionSource<bool>? _tourNext;
    /// <summary>
    /// When true, the automatic countdown in WaitNextAsync stops advancing. TourPause_Click toggles
    /// it, and StartTour resets it for each new tour.
    /// </summary>
    private bool _tourPaused;
    /// <summary>
    /// Set by any step that changed form data: a new record, typed text, a picked option, a toggled
    /// flag or added child rows. On the final step it turns the pause button into "Formu temizle"
    /// with Tag "clear" instead of a replay button.
    /// </summary>
    private bool _tourLeavesForm;

    /// <summary>
    /// Capture mode is on only when the environment variable holds a non-empty string; unset and
    /// empty both give null.
    /// </summary>
    private static string? CaptureDir =>
        Environment.GetEnvironmentVariable("MIMERO_YONETIM_EKRAN_KAYDI") is { Length: > 0 } dir ? dir : null;

    /// <summary>Ekran kaydı istenmişse pencereyi verilen boyutta sol üst köşeye
    /// yerleştirir.</summary>
    private void PrepareCaptureWindow()
    {
        // Without a capture directory the window keeps its normal placement and size.
        if (CaptureDir is null) return;
        // The window is set to Normal first, because a maximized window does not show the explicit
        // Width, Height, Left and Top set below.
        WindowState = WindowState.Normal;
        // The value has the form WIDTHxHEIGHT: the default "1600x900" splits into "1600" and
        // "900", giving a 1600 by 900 window at the top-left corner.
        var size = (Environment.GetEnvironmentVariable("MIMERO_YONETIM_EKRAN_BOYUT") ?? "1600x900").Split('x');
        Width = double.Parse(size[0]);
        Height = double.Parse(size[1]);
        Left = 0; Top = 0;
    }

    /// <summary>
    /// Called only from the Loaded handler when CaptureDir is set, after the data and dashboard
    /// have loaded. Each list entry is a nav key with an optional ":index" suffix that selects a
    /// row on a definition screen. The fixed delays give the asynchronous card and list loads time
    /// to finish before each shot. The window closes itself after the last shot.
    /// </summary>
    private async Task RunCaptureAsync()
    {
        string dir = CaptureDir!;
        Directory.CreateDirectory(dir);
        // The default list is "overview" alone. Entries are trimmed and empty ones dropped, so
        // "overview, odeme:2," yields two keys.
        var list = (Environment.GetEnvironmentVariable("MIMERO_YONETIM_EKRAN_LISTESI") ?? "overview")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        foreach (string key in list)
        {
            // This key is not a menu screen, so the clear-data window is shot instead of the main
            // window.
            if (key == "hareketsil")           // silme penceresi menüdeki bir ekran değil
            {
                // The window is shown non-modally so the loop keeps running and can snapshot it.
                // Its height is at least 780 or the work-area height, whichever is larger.
                var w = new ClearDataWindow(_vm.Db) { Owner = this, Left = 0, Top = 0,
                    Height = Math.Max(780, SystemParameters.WorkArea.Height) };
                w.Show();
                await Task.Delay(3500);
                // The window is passed explicitly so the snapshot renders the dialog's content
                // rather than the main window.
                SaveSnapshot(Path.Combine(dir, key + ".png"), w);
                w.Close();
                continue;
            }
            // The part before the colon is the nav key; the optional second part is a row index.
            var parts = key.Split(':');
            SelectNav(parts[0]);
            await Task.Delay(2500);                     // kartlar yüklensin
            if (parts.Length > 1)
            {
                var defVm = _vm.GetDefVm(parts[0]);
                if (defVm is not null && defVm.Rows.Count > 0)
                {
                    // The index is clamped to the last row: "odeme:5" on a screen with 3 rows
                    // selects index 2. The suffix must be numeric for int.Parse.
                    int idx = Math.Min(defVm.Rows.Count - 1, int.Parse(parts[1]));
                    // Setting Selected loads that row into the editor card, which the next delay
                    // waits for.
                    defVm.Selected = defVm.Rows[idx];
                    await Task.Delay(1800);             // kart yenilesin
                }
            }
            // The colon is not kept in file names, so "odeme:2" is saved as "odeme_2.png".
            SaveSnapshot(Path.Combine(dir, key.Replace(':', '_') + ".png"));
        }
        // Closing the window ends capture mode once every listed screen has been saved.
        Close();
    }

    /// <summary>
    /// Renders the root content element of the given window, or of this window by default, into a
    /// 96-DPI Pbgra32 bitmap. The bitmap is sized to the element's rounded-up actual size, and the
    /// result is written as PNG, replacing any existing file. The window chrome is not included
    /// because only Content is rendered.
    /// </summary>
    private void SaveSnapshot(string file, Window? win = null)
    {
        win ??= this;
        // UpdateLayout runs any pending layout first, so ActualWidth and ActualHeight reflect the
        // current window size.
        win.UpdateLayout();
        var content = (FrameworkElement)win.Content!;
        // Sizes are rounded up so nothing is cut off: a content width of 1583.4 gives a 1584-pixel
        // bitmap.
        int w = (int)Math.Ceiling(content.ActualWidth), h = (int)Math.Ceiling(content.ActualHeight);
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        // Measuring and arranging at the origin puts the content at 0,0 of the bitmap, so an
        // offset does not shift the rendered image.
        content.Measure(new Size(w, h));
        content.Arrange(new Rect(0, 0, w, h));
        rtb.Render(content);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(file);
        enc.Save(fs);
    }

    /// <summary>Anlatım turu: ekranlar + şablon adımlar, kaydetmeden biter.</summary>
    private static List<TStep>? TourScript(string key) => key switch
    {
        "baslarken" => new()
        {
            new TNav("odeme", "Soldaki menüden bir ekran seçiyorum: 'Ödeme Türleri'. Her iş için menüde bir ekran var."),
            new TPoint("list", "Solda o ekrandaki kayıtlar listelenir. Değiştirmek istediğinizi buradan seçersiniz."),
            new TPoint("new", "Yeni bir şey eklemek için 'Yeni' düğmesine basılır."),
            new TPoint("undo", "Yanlış bir şey yaparsanız buradaki 'Geri al' son işlemi geri alır (Ctrl+Z)."),
            new TPoint("refresh", "Değişiklikler kasalara kendiliğinden gider; isterseniz 'Kasaları yenile' ile hemen gönderirsiniz."),
            new TPoint("help", "Takıldığınız her ekranda 'Nasıl yapılır?' düğmesi o ekranın anlatımını açar."),
        },
        "urunekle" => new()
        {
            new TNav("quickadd", "Menüden 'Ürün Ekle' ekranını açıyorum."),
            new TType("qa:category", "İçecekler", "Kategoriyi yazıyorum. Listede yoksa kaydederken kendiliğinden açılır."),
            new TType("qa:name", "Şalgam (deneme)", "Ürünün adını yazıyorum."),
            new TType("qa:price", "30", "Fiyatını yazıyorum."),
            new TEnd("qa:save", "Gerçekte burada Enter'a ya da bu düğmeye basarsınız; ürün kaydedilir ve sıradaki ürüne geçilir. Gösteri kaydetmedi."),
        },
        "masa" => new()
        {
            new TNav("masalar", "Menüden 'Masalar' ekranını açıyorum."),
            new TType("masa:prefix", "Bahçe ", "Toplu eklemek için önek yazıyorum: 'Bahçe '."),
            new TType("masa:count", "10", "Kaç masa ekleneceğini yazıyorum: 10 → Bahçe 1 … Bahçe 10."),
            new TEnd("masa:add", "Gerçekte bu düğmeye basarsınız; masalar SambaPOS masa ekranına eklenir. Gösteri eklemedi."),
        },
        "garson" => new()
        {
            new TNav("kullanici", "Menüden 'Kullanıcılar' ekranını açıyorum."),
            new TPress("new", "'Yeni' düğmesine basıyorum: sağda boş form açılır."),
            new TType("Name", "Ahmet (deneme)", "Kişinin adını yazıyorum."),
            new TType("PinCode", "4821", "SambaPOS'a giriş PIN'ini yazıyorum (en az 4 hane, başkasında olmayan)."),
            new TPick("UserRole_Id", "", "Rolünü seçiyorum (neleri yapabileceğini rol belirler)."),
            new TEnd("save", "Gerçekte şimdi Kaydet'e basarsınız; kişi SambaPOS'a bu PIN ile girebilir. Gösteri kaydetmedi."),
        },
        "odeme" => new()
        {
            new TNav("odeme", "Menüden 'Ödeme Türleri' ekranını açıyorum."),
            new TPress("new", "'Yeni' düğmesine basıyorum."),
            new TType("Name", "Multinet (deneme)", "Ödeme türünün adını yazıyorum. Kasadaki düğmede bu ad yazar."),
            new TType("ButtonColor", "#FF1E88E5", "Düğmeye renk veriyorum (renk kutularından birine tıklamak da olur)."),
            new TPoint("field:Account_Id", "Bu alanı boş bırakıyorum: aynı adda ödeme hesabı kendiliğinden açılır."),
            new TEnd("save", "Gerçekte Kaydet'e basarsınız; kasadaki ödeme ekranında yeni düğme çıkar. Gösteri kaydetmedi."),
        },
        "siparisnotu" => new()
        {
            new TNav("siparisetiket", "Menüden 'Sipariş Notları ve Ekstralar' ekranını açıyorum."),
            new TPress("new", "'Yeni' düğmesine basıyorum."),
            new TType("Name", "Ekstralar (deneme)", "Grubun adını yazıyorum."),
            new TRow("tags", new[] { ("Name", "Ekstra peynir"), ("Price", "15") },
                     "'Seçenekler' bölümüne satır ekliyorum: Ekstra peynir, 15 ₺ (ücretli ekstra)."),
            new TRow("tags", new[] { ("Name", "Acılı"), ("Price", "0") },
                     "Bir satır daha: Acılı, 0 ₺ (ücretsiz not)."),
            new TPoint("child:map", "Bu bölümde hangi ürünlerde çıkacağını seçersiniz. 'Tümü' kalırsa her üründe çıkar."),
            new TEnd("save", "Gerçekte Kaydet'e basarsınız; kasada ürün seçince bu düğmeler çıkar. Gösteri kaydetmedi."),
        },
        "indirim" => new()
        {
            new TNav("indirim", "Menüden 'İndirim ve Servis Ücreti' ekranını açıyorum."),
            new TPress("new", "'Yeni' düğmesine basıyorum."),
            new TType("Name", "%10 Öğrenci (deneme)", "Adını yazıyorum; adisyonda ve raporda bu ad görünür."),
            new TPick("CalculationMethod", "yüzdesi", "Hesaplama şeklini seçiyorum: adisyon toplamının yüzdesi."),
            new TType("Amount", "10", "Oranı yazıyorum: 10 = %10."),
            new TToggle("DecreaseAmount", true, "İndirim olduğu için 'Toplamdan düşer' açık. Servis ücretinde kapatılır."),
            new TToggle("_button", true, "'Kasada düğme olarak göster' açık: ödeme ekranında düğmesi çıkar."),
            new TEnd("save", "Gerçekte Kaydet'e basarsınız. Gösteri kaydetmedi."),
        },
        "yazici" => new()
        {
            new TNav("yazici", "Menüden 'Yazıcı Tanımları' ekranını açıyorum."),
            new TSelect("Mutfak", "Listeden mutfak yazıcısını seçiyorum."),
            new TPoint("field:ShareName", "Bu alanda bilgisayarda kurulu yazıcılardan mutfaktakini seçersiniz."),
            new TNav("yazdirmagorev", "Sonra 'Yazdırma Görevleri' ekranına geçiyorum."),
            new TSelect("Mutfa", "Siparişleri mutfağa yazdıran görevi seçiyorum."),
            new TPoint("child:maps", "Bu satırlarda hangi yazıcıya ve hangi şablonla yazdırılacağı seçilir. İçecekleri bara göndermek için ürün grubu 'İçecekler' olan ikinci bir satır eklenir."),
            new TEnd("save", "Değiştirdiyseniz Kaydet'e basarsınız. Gösteri hiçbir şeyi değiştirmedi."),
        },
        "sablon" => new()
        {
            new TNav("yazicisablon", "Menüden 'Yazıcı Şablonları' ekranını açıyorum."),
            new TSelect("Adisyon", "Adisyon şablonunu seçiyorum."),
            new TPoint("field:Template", "Fişin üstünde ne yazacağı burada. <T> ile başlayan satır büyük başlıktır; işletme adınızı oraya yazarsınız."),
            new TPoint("preview", "Altta fişin örnek bir adisyonla nasıl çıkacağı görünür; yazdıkça önizleme değişir."),
            new TPoint("copy", "Değiştirmeden önce 'Kopyala' ile yedek şablon almanız önerilir."),
        },
        "gerial" => new()
        {
            new TPoint("undo", "Son yaptığınız işlemi geri almak için bu düğmeye basarsınız (Ctrl+Z)."),
            new TNav("history", "Daha eskileri için 'İşlem Geçmişi' ekranını açıyorum."),
            new TPoint("history:grid", "Yapılan her değişiklik burada: tarih, ne yapıldığı, kim yaptığı."),
            new TEnd("history:undo", "Geri almak istediğiniz satırı seçip bu düğmeye basarsınız. Önce ne geri alınacağı gösterilir."),
        },
        "yedek" => new()
        {
            new TNav("backup", "Menüden 'Yedekleme' ekranını açıyorum."),
            new TEnd("backup:now", "Bu düğme SambaPOS veritabanının tam yedeğini alır. Riskli işlemlerden önce program bunu kendiliğinden de yapar."),
        },
        "rol" => new()
        {
            new TNav("rol", "Menüden 'Roller ve Yetkiler' ekranını açıyorum."),
            new TPress("new", "'Yeni' düğmesine basıyorum."),
            new TType("Name", "Garson (deneme)", "Rolün adını yazıyorum."),
            new TToggle("_perm_OpenReports", false, "Garson raporları görmesin: 'Raporları açabilir' yetkisini kapatıyorum."),
            new TToggle("_perm_ChangeItemPrice", false, "Satışta fiyat değiştiremesin: bu yetkiyi de kapatıyorum."),
            new TEnd("save", "Gerçekte Kaydet'e basarsınız; sonra Kullanıcılar ekranında kişiye bu rolü verirsiniz. Gösteri kaydetmedi."),
        },
        "paketfiyat" => new()
        {
            new TNav("fiyatlistesi", "Menüden 'Fiyat Listeleri' ekranını açıyorum."),
            new TPress("new", "'Yeni' düğmesine basıyorum."),
            new TType("Name", "Paket (deneme)", "Listenin adını yazıyorum."),
            new TType("PriceTag", "Paket", "Kısa etiketini yazıyorum; departman bu etiketle bağlanır."),
            new TEnd("save", "Gerçekte Kaydet'e basar, sonra 'Fiyat Listesi Fiyatları' ekranında paket fiyatlarını girersiniz. Gösteri kaydetmedi."),
        },
        "rapor" => new()
        {
            new TNav("raporlar", "Menüden 'Raporlar' ekranını açıyorum; bugünün raporu hemen gelir."),
            new TPoint("report:presets", "Buradan tarihi seçersiniz: Bugün, Dün, Son iş günü, Bu ay…"),
            new TPoint("report:tabs", "Sekmeler: Özet, Ürünler, Ürün grupları, Saatlik, Garsonlar, Adisyon tipleri, İkram ve iptal."),
            new TEnd("report:export", "Açık sekmeyi Excel'e almak için bu düğmeye basarsınız."),
        },
        _ => null,
    };

    /// <summary>İstenen konunun anlatım turunu başlatır; rehber de bunu çağırır.</summary>
    public async void StartTour(string key)
    {
        // An unknown key returns null here and nothing changes; any tour already running carries
        // on.
        var script = TourScript(key);
        if (script is null) return;
        // Cancelling the previous token ends that tour's pending await. Its finally block then
        // sees that _tourCts no longer equals its own source, so it leaves the overlay open for
        // this tour.
        _tourCts?.Cancel();
        var cts = _tourCts = new CancellationTokenSource();
        // Pause and form state belong to a single tour, so both are reset before the first step.
        _tourPaused = false;
        _tourLeavesForm = false;
        TourPauseBtn.Content = "Duraklat";
        // A tour replaced on its final step leaves its end action here; this tour's pause button
        // must pause, not run that action.
        TourPauseBtn.Tag = null;
        // The buttons may still carry the "Bitir" and replay labels from the end of the previous
        // tour.
        TourNextBtn.Content = "İleri ▶";
        TourLayer.Visibility = Visibility.Visible;
        try
        {
            for (int i = 0; i < script.Count; i++)
            {
                // Cancellation is checked between steps; within a step, the cancellable delays
                // throw instead.
                if (cts.IsCancellationRequested) break;
                var step = script[i];
                // The step counter is one-based: the third of six steps shows "Adım 3 / 6".
                TourStepText.Text = $"Adım {i + 1} / {script.Count}";
                TourCaption.Text = step.Text;
                // RunStepAsync throws OperationCanceledException from its delays once the token is
                // cancelled; the catch below swallows it, and the finally block decides whether to
                // hide the overlay.
                await RunStepAsync(step, cts.Token);     // adım bitince turun bekleme hali kurulur
                // Son adım: tur kurulu kalır, "Bitir" bunu kapatır.
                if (step is TEnd || i == script.Count - 1)
                {
                    // A TEnd step ends the tour even when it is not last. A script whose last step
                    // is a TPoint, as in "sablon", ends through the index check.
                    TourNextBtn.Content = "Bitir";
                    TourPauseBtn.Content = _tourLeavesForm ? "Formu temizle" : "Tekrar göster";
                    // TourPause_Click reads this Tag: "clear" makes the button discard the tour's
                    // form input, and a tour key makes it replay that tour.
                    TourPauseBtn.Tag = _tourLeavesForm ? "clear" : key;
                    // This final wait ignores the countdown and pause. Only "Bitir", the
                    // pause-button action, or cancellation releases it, after which the loop
                    // breaks and the finally block runs.
                    await WaitNextAsync(cts.Token, manual: true);
                    break;
                }
                // Between ordinary steps the tour advances automatically unless it is paused.
                await WaitNextAsync(cts.Token, manual: false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _vm.Status = $"Gösteri durdu: {ex.Message}"; }
        finally
        {
            // Yerine yenisi başladıysa katmanı o kullanıyor: kapatma.
            if (ReferenceEquals(_tourCts, cts))
            {
                // This runs only when no newer tour has taken over, so a replaced tour never hides
                // the overlay of its successor.
                TourLayer.Visibility = Visibility.Collapsed;
                TourPauseBtn.Tag = null;                 // tekrar tuşu için bekleyen anlatım
            }
        }
    }

    /// Sonraki adıma geçiş burada beklenir: zaman aşımı + "İleri" + duraklat. Elle
    /// beklenen ya da duraklatılmış adımda yalnız "İleri" geçirir; öbürlerinde kısa
    /// geri sayım koşar, bu arada duraklatılırsa dokunulana kadar beklenir. Her
    /// beklemede yeni bir TCS kurulur.
    private async Task WaitNextAsync(CancellationToken ct, bool manual)
    {
        // Each wait gets a fresh TaskCompletionSource, so a "next" click that completed an earlier
        // wait cannot skip this one. Clicks made while a step is still running hit an already
        // completed source and are lost.
        _tourNext = new TaskCompletionSource<bool>();
        // When the token is cancelled, the registration cancels the current source and awaiting it
        // throws. The using statement removes the registration when this method returns.
        using var _ = ct.Register(() => _tourNext.TrySetCanceled());
        // The final step and a step begun while paused wait only for an explicit click.
        if (manual || _tourPaused)
        {
            await _tourNext.Task;                                       // siz dokunana kadar
            return;
        }
        // If the 2.6 s delay is cancelled, WhenAny completes without throwing; the
        // ThrowIfCancellationRequested call below turns that into an exception.
        await Task.WhenAny(Task.Delay(2600, ct), _tourNext.Task);       // önce "sonraki" sayacı
        // If pause was pressed during the countdown, this polls every 200 ms until "next" is
        // clicked or pause is pressed again to resume.
        while (_tourPaused && !_tourNext.Task.IsCompleted)              // durmuşsa: siz dokunana kadar
            await Task.WhenAny(Task.Delay(200, ct), _tourNext.Task);
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Completes the current wait. TrySetResult does nothing when that wait is already completed or
    /// cancelled, so extra or early clicks are harmless.
    /// </summary>
    private void TourNext_Click(object sender, RoutedEventArgs e) => _tourNext?.TrySetResult(true);

    /// <summary>
    /// The button has three roles, chosen by its Tag. "clear" discards the tour's form input and
    /// finishes the tour. A tour key replays that tour. With no Tag it toggles pause.
    /// </summary>
    private void TourPause_Click(object sender, RoutedEventArgs e)
    {
        // Gösteri formu doldurduysa "Formu temizle" girilenleri geri alır; yarım
        // kalan form sürpriz bir kayda dönüşmesin.
        if (TourPauseBtn.Tag is "clear")
        {
            // These act on whichever screen is current, which at the final step is the last screen
            // the tour opened. The definition editor's cancel command discards the unsaved form.
            if (DefHost.DataContext is DefEditorViewModel de) de.CancelCommand.Execute(null);
            if (_vm.CurrentNav?.Key == "quickadd") _vm.QaClearCommand.Execute(null);
            if (_vm.CurrentNav?.Key == "masalar")
            {
                // The chained assignment empties both bulk-table boxes that the "masa" tour typed
                // into.
                _vm.BulkMasaPrefix = _vm.BulkMasaCount = "";
            }
            // After the form is cleared the tour finishes just as "Bitir" would.
            _tourNext?.TrySetResult(true);
            return;
        }
        // Gösterim bitti, düğme "Tekrar göster": aynı anlatımı yeniden başlatır.
        if (TourPauseBtn.Tag is string again)
        {
            // The Tag is cleared before the restart. StartTour then cancels the finished tour,
            // whose finally block sees the new source and keeps the overlay visible.
            TourPauseBtn.Tag = null;
            StartTour(again);
            return;
        }
        // Pausing affects only the automatic waits. RunStepAsync does not check the flag, so the
        // step in progress still plays to its end.
        _tourPaused = !_tourPaused;                          // duraklat: sonraki adıma geçmesin
        TourPauseBtn.Content = _tourPaused ? "Devam et" : "Duraklat";
    }

    private void TourClose_Click(object sender, RoutedEventArgs e)
    {
        // The overlay is hidden at once, without waiting for the tour's finally block, which would
        // hide it as well.
        _tourCts?.Cancel();
        TourLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Waits until the dispatcher reaches ContextIdle, which lets pending layout and rendering run,
    /// and then waits a further fixed time. Only the second wait observes the token.
    /// </summary>
    private async Task Settle(CancellationToken ct, int ms = 350)
    {
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        await Task.Delay(ms, ct);
    }

    /// <summary>
    /// Plays one step against the live controls and view models. Save commands are never executed;
    /// every step only highlights, navigates, selects or fills values.
    /// </summary>
    private async Task RunStepAsync(TStep step, CancellationToken ct)
    {
        switch (step)
        {
            case TNav n:
                var navTarget = FindNavContainer(n.Key);
                // The menu row is highlighted first and shown for 900 ms, then the screen is
                // actually opened.
                if (navTarget is not null) { await Highlight(navTarget, ct); await Task.Delay(900, ct); }
                SelectNav(n.Key);
                await Settle(ct, 1500);   // kart yüklenir
                // The new screen has no target yet, so the ring is removed and the bubble is
                // centred.
                Highlight(null);
                break;
            case TPoint p:
                var pt = await ResolveAsync(p.Target, ct);
                await Highlight(pt, ct);
                break;
            case TEnd e:
                var et = await ResolveAsync(e.Target, ct);
                await Highlight(et, ct);
                break;
            case TPress pr:
                var b = await ResolveAsync(pr.Target, ct);
                await Highlight(b, ct);
                await Task.Delay(900, ct);
                // Only a "new" target on a definition screen, and only when the command can run,
                // creates a record. Any other TPress target is just highlighted.
                if (pr.Target == "new" && DefHost.DataContext is DefEditorViewModel vmNew
                    && vmNew.NewCommand.CanExecute(null))
                {
                    await vmNew.NewCommand.ExecuteAsync(null);
                    _tourLeavesForm = true;
                }
                await Settle(ct, 600);
                break;
            case TSelect sel:
                // Row selection exists only on definition screens; elsewhere the step does
                // nothing.
                if (DefHost.DataContext is not DefEditorViewModel selVm) break;
                await Highlight(DefHost.ListElement, ct);
                // Match is a case-insensitive substring under the current culture, so "Mutfa"
                // matches a row named "Mutfak". With no match the first row is used, and an empty
                // list ends the step.
                var selRow = selVm.Rows.FirstOrDefault(r => r.Name.Contains(sel.Match, StringComparison.CurrentCultureIgnoreCase))
                          ?? selVm.Rows.FirstOrDefault();
                if (selRow is null) break;
                await Task.Delay(700, ct);                                 // önce liste vurgulanır
                selVm.Selected = selRow;
                await Settle(ct, 900);                                    // kart doldu
                break;
            case TType tt:
                // A plain column name gets the "field:" prefix for locating its editor, while
                // names like "qa:name" are used unchanged. TypeAsync receives the raw name.
                var ttField = await ResolveAsync(tt.Field.Contains(':') ? tt.Field : "field:" + tt.Field, ct);
                await Highlight(ttField, ct);
                await TypeAsync(tt.Field, tt.Value, ct);
                break;
            case TPick pick:
                {
                    var el = await ResolveAsync("field:" + pick.Field, ct);
                    await Highlight(el, ct);
                    await Task.Delay(600, ct);
                    var f = FindField(pick.Field);
                    if (f is not null && f.Options.Count > 0)
                    {
                        // A named option is matched by a case-insensitive substring. An empty
                        // option name picks the first option whose Id is not 0. If nothing
                        // matches, the first option is used.
                        var opt = pick.Option.Length > 0
                            ? f.Options.FirstOrDefault(o => o.Name.Contains(pick.Option, StringComparison.CurrentCultureIgnoreCase))
                            : f.Options.FirstOrDefault(o => o.Id != 0);
                        f.SelectedOption = opt ?? f.Options[0];
                        _tourLeavesForm = true;
                    }
                    break;
                }
            case TToggle tg:
                {
                    var el = await ResolveAsync("field:" + tg.Field, ct);
                    await Highlight(el, ct);
                    await Task.Delay(600, ct);
                    var f = FindField(tg.Field);
                    // Toggles are written straight to the field's Bool value. A column that cannot
                    // be found is skipped without marking the form as changed.
                    if (f is not null) { f.Bool = tg.Value; _tourLeavesForm = true; }
                    break;
                }
            case TRow tr:
                {
                    if (DefHost.DataContext is not DefEditorViewModel vm) break;
                    // The child section is found by its definition key, such as "tags" or "map".
                    var ch = vm.Children.FirstOrDefault(c => c.Def.Key == tr.Child);
                    if (ch is null) break;
                    await Highlight(DefHost.ChildGrid(tr.Child), ct);
                    await Task.Delay(500, ct);
                    // The row added by the command is taken to be the last one in Rows, and the
                    // values are written into it.
                    ch.AddCommand.Execute(null);
                    var row = ch.Rows.Last();
                    foreach (var (col, val) in tr.Values)
                    {
                        var fieldKind = ch.Def.Fields.FirstOrDefault(x => x.Column == col)?.Kind;
                        // Text-like columns are filled one character at a time, 55 ms apart:
                        // "Ekstra peynir", with 13 characters, takes about 0.7 s. Other kinds are
                        // set in one assignment.
                        if (fieldKind is FieldKind.Text or FieldKind.Int or FieldKind.Color or FieldKind.TextLookup)
                        {
                            // harfleri tek tek — izlerken "sipariş notu" yazılır gibi oluyor
                            for (int i = 1; i <= val.Length; i++)
                            {
                                row[col] = val[..i];
                                await Task.Delay(55, ct);
                            }
                        }
                        else
                            row[col] = val;
                    }
                    _tourLeavesForm = true;
                    await Settle(ct, 300);
                    // The grid has grown by a row, so it is highlighted again to fit the ring to
                    // its new size.
                    await Highlight(DefHost.ChildGrid(tr.Child), ct);
                    break;
                }
        }
    }

    /// <summary>
    /// Looks the column up among the basic fields and then the advanced fields, ignoring case. It
    /// returns null when the current screen is not a definition editor or the column is missing.
    /// </summary>
    private FieldVM? FindField(string column)
    {
        if (DefHost.DataContext is not DefEditorViewModel vm) return null;
        return vm.Fields.Concat(vm.AdvancedFields).FirstOrDefault(f => f.Def.Column.Equals(column, StringComparison.OrdinalIgnoreCase));
    }

    /// Yazılı alanlar harfleri tek tek girer (62847 değil — 6-2-8-4-7 ve arada biraz durur).
    private async Task TypeAsync(string field, string value, CancellationToken ct)
    {
        // Quick-add and bulk-table boxes are bound to view-model properties, so typing sets those
        // properties directly. Any other name is treated as a definition-editor column.
        Action<string>? set = field switch
        {
            "qa:category" => v => _vm.QaCategory = v,
            "qa:name" => v => _vm.QaName = v,
            "qa:price" => v => _vm.QaPrice = v,
            "masa:prefix" => v => _vm.BulkMasaPrefix = v,
            "masa:count" => v => _vm.BulkMasaCount = v,
            _ => null,
        };
        if (set is null)
        {
            var f = FindField(field);
            if (f is not null)
            {
                // An advanced field sits inside the collapsed advanced section, so that section is
                // expanded to keep the typing visible.
                if (f.Def.Advanced) DefHost.ExpandAdvanced();
                set = v => f.Text = v;
                _tourLeavesForm = true;
            }
        }
        else _tourLeavesForm = true;
        // A name that matches neither a box nor a field types nothing.
        if (set is null) return;

        set("");
        // The field is cleared first, then grows one prefix at a time: "30" becomes "", "3", "30",
        // with 70 ms between steps.
        for (int i = 1; i <= value.Length; i++)
        {
            set(value[..i]);
            await Task.Delay(70, ct);
        }
    }

    /// <summary>
    /// Maps a step target name to the control it refers to. "field:" and "child:" targets are
    /// looked up by the text after the six-character prefix. Any other unknown name gives null,
    /// which Highlight shows as a centred bubble with no ring.
    /// </summary>
    private async Task<FrameworkElement?> ResolveAsync(string target, CancellationToken ct)
    {
        // The short settle lets a freshly opened screen finish layout before its controls are
        // looked up.
        await Settle(ct, 150);                                     // pencere oturmadan adres arama
        FrameworkElement? el = target switch
        {
            "new" => DefHost.NewButton,
            "save" => DefHost.SaveButton,
            "list" => DefHost.ListElement,
            "preview" => DefHost.PreviewElement,
            "copy" => FindByContent(DefHost, "Kopyala"),
            "undo" => UndoBtn,
            "refresh" => RefreshBtn,
            "help" => HelpBtn,
            "qa:category" => QaCategoryBox,
            "qa:name" => QaNameBox,
            "qa:price" => QaPriceBox,
            "qa:save" => QaSaveBtn,
            "masa:prefix" => MasaPrefixBox,
            "masa:count" => MasaCountBox,
            "masa:add" => MasaBulkBtn,
            "history:grid" => HistoryGrid,
            "history:undo" => UndoSelectedBtn,
            "backup:now" => BackupNowBtn,
            "report:presets" => ReportsHost.PresetsElement,
            "report:tabs" => ReportsHost.TabsElement,
            "report:export" => ReportsHost.ExportElement,
            _ when target.StartsWith("field:") => DefHost.FieldEditor(target[6..]),
            _ when target.StartsWith("child:") => DefHost.ChildGrid(target[6..]),
            _ => null,
        };
        // A field editor inside the collapsed advanced section is not found on the first lookup.
        // For an advanced field the section is expanded, left to settle, and the lookup is
        // repeated.
        if (el is null && target.StartsWith("field:"))
        {
            var col = target[6..];
            var f = FindField(col);
            if (f?.Def?.Advanced == true)                       // alan gelişmiş ayarlar içinde olabilir
            {
                DefHost.ExpandAdvanced();
                await Settle(ct, 300);
                el = DefHost.FieldEditor(col);
            }
        }
        return el;
    }

    /// <summary>
    /// A depth-first, pre-order search of the visual tree that returns the first visible Button
    /// whose subtree holds a TextBlock with exactly this text. Buttons earlier in the tree win.
    /// </summary>
    private static FrameworkElement? FindByContent(DependencyObject root, string text)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Button b && b.IsVisible && ContainsText(b, text)) return b;
            if (FindByContent(child, text) is { } f) return f;
        }
        return null;
    }

    /// <summary>
    /// Matching is exact and case-sensitive against each TextBlock's Text, searched through the
    /// whole subtree.
    /// </summary>
    private static bool ContainsText(DependencyObject d, string text)
    {
        if (d is TextBlock t && t.Text == text) return true;
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            if (ContainsText(VisualTreeHelper.GetChild(d, i), text)) return true;
        return false;
    }

    /// Soldaki listede o maddenin satırı — satır görünüme kaydırılır.
    private FrameworkElement? FindNavContainer(string key)
    {
        // ScrollIntoView and UpdateLayout run before the lookup, so rows that were scrolled out of
        // view also have a container for ContainerFromItem to return.
        foreach (var obj in NavList.Items)
        {
            if (obj is NavItem item && item.Key == key)
            {
                NavList.ScrollIntoView(item);
                NavList.UpdateLayout();
                return NavList.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            }
        }
        return null;
    }

    /// <summary>Öğeyi görünüme getirip çerçeveyi oraya kaydırır. null → çerçeve
    /// görünmez ve balonu pencerenin ortasındadır (kart geçişlerinde hedef yoktur).</summary>
    private async Task Highlight(FrameworkElement? el, CancellationToken ct)
    {
        // BringIntoView scrolls the element into view. The highlight is measured only after a 250
        // ms settle, so the ring lands on the final position rather than one from mid-scroll.
        if (el is not null && el.IsVisible)
        {
            el.BringIntoView();
            await Settle(ct, 250);   // kayma bitsin, sonra ölçülsün
        }
        Highlight(el);
    }

    /// <summary>
    /// Draws the overlay in the coordinate space of the window's root content. The shade covers the
    /// whole page with a rounded hole over the target, the ring moves to the target, and the bubble
    /// is placed beside it. A missing, hidden or zero-width target gives a full shade and a centred
    /// bubble.
    /// </summary>
    private void Highlight(FrameworkElement? el)
    {
        var page = (FrameworkElement)Content!;
        double w = page.ActualWidth, h = page.ActualHeight;
        var full = new RectangleGeometry(new Rect(0, 0, w, h));
        Rect r;
        if (el is not null && el.IsVisible && el.ActualWidth > 0)
        {
            // TransformToAncestor throws when the element is not under the page in the visual
            // tree; that case is treated like a missing target.
            try { r = el.TransformToAncestor(page).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight)); }
            catch { r = Rect.Empty; }
        }
        else r = Rect.Empty;

        if (r.IsEmpty)                                        // hedefe gelinmedi → balon ortada
        {
            TourShade.Data = full;
            TourRing.Visibility = Visibility.Collapsed;
            // Centring example: a 1600-wide page with a 360-wide bubble gives left 620. Top is 90
            // above the middle, and both are at least 16.
            Canvas.SetLeft(TourBubble, Math.Max(16, (w - TourBubble.Width) / 2));
            Canvas.SetTop(TourBubble, Math.Max(16, h / 2 - 90));
            return;
        }

        // The hole and the ring extend 6 px past the target on each side, and the hole has 10 px
        // rounded corners.
        r.Inflate(6, 6);
        TourShade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, full,
            new RectangleGeometry(r, 10, 10));
        TourRing.Visibility = Visibility.Visible;
        AnimateTo(TourRing, r);

        // Balon: odağın sağı, olmadı solu, olmadı altı, olmadı üstü.
        TourBubble.UpdateLayout();
        // The height used for placement is at least 150, so a bubble not yet laid out still gets
        // room.
        double bw = TourBubble.Width, bh = Math.Max(TourBubble.ActualHeight, 150);
        double left, top;
        // Example on a 1600-wide page with bw 360 and a target spanning 1100 to 1300: the right
        // side needs 1678, more than 1600. The left side gives 1100 - 18 - 360 = 722, which is
        // positive, so the bubble sits at 722.
        if (r.Right + 18 + bw < w) { left = r.Right + 18; top = r.Top; }
        else if (r.Left - 18 - bw > 0) { left = r.Left - 18 - bw; top = r.Top; }
        else if (r.Bottom + 14 + bh < h) { left = r.Left; top = r.Bottom + 14; }
        else { left = r.Left; top = r.Top - 14 - bh; }
        // This keeps a 12 px margin from the page edges. The inner Math.Max stops the upper bound
        // from falling below 12 on a page narrower than the bubble, which would make Math.Clamp
        // throw.
        left = Math.Clamp(left, 12, Math.Max(12, w - bw - 12));
        top = Math.Clamp(top, 12, Math.Max(12, h - bh - 12));
        Canvas.SetLeft(TourBubble, left);
        Canvas.SetTop(TourBubble, top);
    }

    /// Çerçeve önceki yerinden yeni hedefe kayar.
    private static void AnimateTo(FrameworkElement ring, Rect r)
    {
        // Slides the ring over 260 ms with an ease-out curve from its current position and size.
        // On the first use Left, Top, Width and Height are NaN, so each animation starts at the
        // target and the ring appears there at once.
        var dur = new Duration(TimeSpan.FromMilliseconds(260));
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        double fromX = double.IsNaN(Canvas.GetLeft(ring)) ? r.X : Canvas.GetLeft(ring);
        double fromY = double.IsNaN(Canvas.GetTop(ring)) ? r.Y : Canvas.GetTop(ring);
        ring.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(fromX, r.X, dur) { EasingFunction = ease });
        ring.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(fromY, r.Y, dur) { EasingFunction = ease });
        ring.BeginAnimation(WidthProperty, new DoubleAnimation(double.IsNaN(ring.Width) ? r.Width : ring.Width, r.Width, dur) { EasingFunction = ease });
        ring.BeginAnimation(HeightProperty, new DoubleAnimation(double.IsNaN(ring.Height) ? r.Height : ring.Height, r.Height, dur) { EasingFunction = ease });
    }
    /// <summary>
    /// Single window-wide view model. It holds navigation state, the quick-add and purchase inputs,
    /// and the child view models handed to the hosts in Navigate.
    /// </summary>
    private readonly MainViewModel _vm = new();
    private bool _userCompact;          // geniş ekranda daraltma/genişletme
    private bool _ready;                // ilk yüklenene dek yenileme boşuna başlamasın
    private bool _narrowOpen;           // ekran çok dar: menü düğmeyle açılır
    private bool _mediumExpanded;       // orta ekran: küçük menü açıksa kapanır
    /// <summary>
    /// Maps nav keys to panels inside LegacyScroll; Navigate shows only the panel whose key matches
    /// and collapses the rest.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _legacy;

    public MainWindow()
    {
        // InitializeComponent must run first, so the named elements exist before DataContext and
        // the callbacks use them.
        InitializeComponent();
        DataContext = _vm;
        // The guide view gets its own view model and calls back into the window to open screens
        // and start tours.
        GuideHost.DataContext = _vm.Guide;
        _vm.Guide.Navigate = key => SelectNav(key);
        _vm.Guide.StartTour = key => StartTour(key);
        _legacy = new()
        {
            ["products"]    = PanelProducts,    ["quickadd"]   = PanelQuickAdd,
            ["categories"]  = PanelCategories,  ["bulk"]       = PanelBulk,
            ["offmenu"]     = PanelOffMenu,     ["csv"]        = PanelCsv,
            ["stock"]       = PanelStock,       ["purchase"]   = PanelPurchase,
            ["masalar"]     = PanelMasalar,     ["printers"]   = PanelPrinters,
            ["backup"]      = PanelBackup,      ["history"]    = PanelHistory,
            ["bakim"]       = PanelBakim,
        };
        // Capture sizing is applied before the window is shown, so the first layout already uses
        // the requested size.
        PrepareCaptureWindow();
        Loaded += async (_, _) =>
        {
            // Overview is selected while _ready is still false, so Navigate does not start a
            // dashboard load before InitAsync. The load is run explicitly once initialisation has
            // finished.
            SelectNav("overview");
            _ready = true;
            await _vm.InitAsync();
            _vm.UpdateDbBadge();
            await _vm.LoadDashboardAsync();
            // Capture runs only after the data and dashboard are loaded, then closes the window.
            if (CaptureDir is not null) await RunCaptureAsync();
            // Açılıştan birkaç saniye sonra çalışma belleği kırpılır.
            _ = Task.Delay(3000).ContinueWith(_ => PcInfo.TrimSelf());
        };
        // Any pending refresh is flushed before the window closes.
        Closing += (_, _) => _vm.FlushPendingRefreshOnExit();
        // The legacy panel width follows the content area whenever that area resizes.
        ContentArea.SizeChanged += (_, _) => FitLegacy();
        // Pencere küçültülünce de bellek kırpılır.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) PcInfo.TrimSelf(); };
    }

    // ------------------------------------------------------------------
    // Sol menü: gezinme
    // ------------------------------------------------------------------
    private void SelectNav(string key)
    {
        // Selecting the item raises NavList_SelectionChanged, which calls Navigate; that is how
        // every screen switch is carried out.
        foreach (var obj in NavList.Items)
        {
            if (obj is NavItem item && item.Key == key)
            {
                NavList.SelectedItem = item;
                NavList.ScrollIntoView(item);
                return;
            }
        }
        // Madde bulunamadıysa menü araması listeyi süzüyor olabilir: aramayı
        // temizleyip yeniden dene. Rehber ve tur buna güvenir.
        if (_vm.NavSearch.Length > 0)
        {
            // Clearing the search lets the filtered list show all items again. The retry runs with
            // an empty search, so the recursion goes at most one level deep.
            _vm.NavSearch = "";
            SelectNav(key);
        }
    }

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavList.SelectedItem is NavItem n) Navigate(n);
    }

    /// <summary>
    /// Opens the guide screen. The guide topic is set to match the current page when one exists;
    /// otherwise the previously selected topic stays.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e)
    {
        // Rehber açık ekranın anlatımıyla açılır (yoksa seçili konu kalır).
        _vm.Guide.Selected = GuideData.ForPage(_vm.CurrentNav?.Key) ?? _vm.Guide.Selected;
        SelectNav("egitim");
    }

    private void Quick_Click(object sender, RoutedEventArgs e)
    {
        // Quick-access buttons carry their target nav key in Tag.
        if (sender is FrameworkElement { Tag: string key }) SelectNav(key);
    }

    private void Navigate(NavItem n)
    {
        // CurrentNav is updated before the panels switch.
        _vm.CurrentNav = n;
        var key = n.Key;

        // Every host is collapsed unless its key matches, so exactly one content area stays
        // visible per key, apart from definition screens handled below.
        PanelOverview.Visibility = key == "overview" ? Visibility.Visible : Visibility.Collapsed;
        bool legacy = _legacy.ContainsKey(key);
        LegacyScroll.Visibility = legacy ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (k, el) in _legacy)
            el.Visibility = k == key ? Visibility.Visible : Visibility.Collapsed;

        GuideHost.Visibility = key == "egitim" ? Visibility.Visible : Visibility.Collapsed;
        // Hosts get their view model only on first visit, so it is not built or bound before it is
        // needed; until then they inherit the window's.
        if (key == "pc" && PcHost.DataContext == _vm) PcHost.DataContext = _vm.Pc;
        PcHost.Visibility = key == "pc" ? Visibility.Visible : Visibility.Collapsed;
        if (key == "raporlar" && ReportsHost.DataContext == _vm) ReportsHost.DataContext = _vm.Reports;
        ReportsHost.Visibility = key == "raporlar" ? Visibility.Visible : Visibility.Collapsed;
        if (key == "adisyonlar" && TicketsHost.DataContext == _vm) TicketsHost.DataContext = _vm.TicketsVm;
        TicketsHost.Visibility = key == "adisyonlar" ? Visibility.Visible : Visibility.Collapsed;
        if (key == "musteriler" && EntitiesHost.DataContext == _vm) EntitiesHost.DataContext = _vm.EntitiesVm;
        EntitiesHost.Visibility = key == "musteriler" ? Visibility.Visible : Visibility.Collapsed;
        if (key == "kurallar" && RulesHost.DataContext == _vm) RulesHost.DataContext = _vm.RulesVm;
        RulesHost.Visibility = key == "kurallar" ? Visibility.Visible : Visibility.Collapsed;
        // The price grid also receives a navigation callback, wired only once on its first visit.
        if (key == "fiyatgrid" && PriceGridHost.DataContext == _vm)
        {
            _vm.PriceGridVm.Navigate = k => SelectNav(k);
            PriceGridHost.DataContext = _vm.PriceGridVm;
        }
        PriceGridHost.Visibility = key == "fiyatgrid" ? Visibility.Visible : Visibility.Collapsed;

        // GetDefVm returns null for screens that are not generic definition editors; a non-null
        // result makes DefHost the visible host.
        var defVm = _vm.GetDefVm(key);
        DefHost.Visibility = defVm is not null ? Visibility.Visible : Visibility.Collapsed;
        if (defVm is not null)
        {
            // The DataContext is reassigned only when it changes, so returning to the same screen
            // keeps its current binding.
            if (!ReferenceEquals(DefHost.DataContext, defVm)) DefHost.DataContext = defVm;
            // Activation starts without being awaited, so the screen appears at once while its
            // rows load.
            defVm.ActivateAsync();
        }

        // _ready keeps the very first overview selection from loading the dashboard; later visits
        // reload it.
        if (key == "overview" && _ready) _ = _vm.LoadDashboardAsync();    // gezinince kartlar taze olsun
        if (key == "quickadd")
        {
            _ = _vm.InitQuickAddAsync();
            // Focus is deferred to Input priority so it runs after the panel has become visible
            // and can accept focus.
            Dispatcher.BeginInvoke(() => QaBarcodeBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }
        if (key == "bulk") _ = _vm.LoadBulkScopeAsync();
        if (key == "offmenu") _ = _vm.LoadOffMenuAsync();
        if (key == "backup") _ = _vm.LoadBackupsAsync();
        if (key == "history") _vm.LoadHistory();
        if (key == "bakim") _ = _vm.LoadHealthAsync();
        if (key == "stock") _ = _vm.LoadStockAsync();
        if (key == "purchase")
        {
            _ = _vm.InitPurchaseAsync();
            Dispatcher.BeginInvoke(() => PlItemBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }
        // Tables, printers and routing maps load only while their collections are empty; later
        // visits reuse what is already loaded.
        if (key == "masalar" && _vm.Masalar.Count == 0) _ = _vm.LoadMasalarAsync();
        if (key == "printers")
        {
            if (_vm.Printers.Count == 0) _ = _vm.LoadPrintersAsync();
            if (_vm.PrinterMaps.Count == 0) _ = _vm.LoadRoutingAsync();
        }
        CloseNarrowMenu();      // dar ekranda hedefi gösterecek şekilde çekmecedeki liste kapanır
    }

    // ------------------------------------------------------------------
    // Responsive: sol menüyü daralt / genişlet
    // ------------------------------------------------------------------
    // Üç durum: dar ekranda menü çekmece olarak açılıp kapanır; orta genişlikte
    // menü varsayılan olarak daraltılmıştır, düğme genişletir; geniş ekranda
    // düğme menüyü daraltır ya da genişletir.
    private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        // Width thresholds are 760 and 1180. On narrow windows the drawer opens when the side
        // column is currently 0 wide and closes otherwise. Medium and wide windows each keep their
        // own flag.
        double w = ActualWidth;
        if (w < 760) _narrowOpen = SideCol.Width.Value == 0;
        else if (w < 1180) _mediumExpanded = !_mediumExpanded;
        else _userCompact = !_userCompact;
        ApplyLayout();
    }

    void CloseNarrowMenu()
    {
        // Only an open drawer on a narrow window is closed; on wider windows the menu stays as it
        // is.
        if (ActualWidth < 760 && _narrowOpen)
        {
            _narrowOpen = false;
            ApplyLayout();
        }
    }

    void ApplyLayout()
    {
        // The side column is 264 wide when expanded and 66 when compact. On narrow windows it is
        // 264 or 0.
        double w = ActualWidth;
        if (w < 760)
        {
            // Dar ekran: menü çekmece; kapalıyken gövde bütün genişliği kullanır.
            SideCol.Width = new GridLength(_narrowOpen ? 264 : 0);
            NavList.Tag = null;
            MenuBtn.Visibility = _narrowOpen ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            // On medium widths the menu is compact unless expanded by the button. On wide widths
            // it is expanded unless the user made it compact.
            bool compact = w < 1180 ? !_mediumExpanded : _userCompact;
            SideCol.Width = new GridLength(compact ? 66 : 264);
            NavList.Tag = compact ? "compact" : null;
            MenuBtn.Visibility = Visibility.Collapsed;
        }
        // The threshold of 100 lies between 66 and 264, so only the full-width menu shows the
        // brand, search, connection box and logo.
        bool full = SideCol.Width.Value > 100;          // Logo ve bağlantı bilgisi de küçülürken gitsin
        BrandText.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        NavSearchBox.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        ConnBox.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        Logo.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // ApplyLayout runs first, so the side column width used below is current.
        double w = ActualWidth;
        ApplyLayout();

        // Dar pencerede üst düğmelerde yalnız ikon kalır.
        bool iconsOnly = w < 980;
        UndoText.Visibility = iconsOnly ? Visibility.Collapsed : Visibility.Visible;
        HelpText.Visibility = iconsOnly ? Visibility.Collapsed : Visibility.Visible;
        RefreshText.Visibility = iconsOnly ? Visibility.Collapsed : Visibility.Visible;

        // Gösterge kutuları gövde genişliğine göre 4, 2 ya da 1 sütun.
        double cw = ContentArea.ActualWidth > 0 ? ContentArea.ActualWidth : w - SideCol.Width.Value;
        // The body width sets the KPI column count: 1200 gives 4 columns, 800 gives 2, and 500
        // gives 1.
        KpiGrid.Columns = cw > 1100 ? 4 : cw > 560 ? 2 : 1;

        // Dar gövdede gösterge kartları tek sütunda alt alta dizilir.
        bool dashNarrow = cw < 820;
        System.Windows.Controls.Grid.SetColumn(CardPay, dashNarrow ? 0 : 1);
        System.Windows.Controls.Grid.SetRow(CardPay, dashNarrow ? 1 : 0);
        System.Windows.Controls.Grid.SetColumn(CardTop, 0);
        System.Windows.Controls.Grid.SetRow(CardTop, dashNarrow ? 2 : 1);
        System.Windows.Controls.Grid.SetColumn(CardQuick, dashNarrow ? 0 : 1);
        System.Windows.Controls.Grid.SetRow(CardQuick, dashNarrow ? 3 : 1);
        DashRow2.ColumnDefinitions[1].Width = dashNarrow ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
        while (DashRow2.RowDefinitions.Count < 4) DashRow2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Hızlı erişim düğmeleri çok dar gövdede tek sütun.
        QuickGrid.Columns = cw < 420 ? 1 : 2;

        FitLegacy();
    }

    // ------------------------------------------------------------------
    // Eski ekranlar en az 980 genişlikte; gövde daha genişse gövde kadar.
    // ------------------------------------------------------------------
    private void FitLegacy()
    {
        // A content area with no width yet, before the first layout, is skipped.
        double w = ContentArea.ActualWidth;
        if (w <= 0) return;
        // Legacy panels are at least 980 wide: a 1200-wide body gives 1200, and a 700-wide body
        // gives 980.
        LegacyPanels.Width = Math.Max(980, w);
    }

    // ------------------------------------------------------------------
    // Ürünler — seçili ürünlere toplu işlem
    // ------------------------------------------------------------------
    /// Listede işaretli ürünler ve tablodaki seçili satırlar.
    private System.Collections.Generic.List<int> CheckedOrSelectedItemIds()
    {
        // Collects ids from the checked flag on each product and from the grid's selected rows. An
        // item that is both checked and selected is added twice.
        var ids = new System.Collections.Generic.List<int>();
        foreach (var p in _vm.Products) if (p.IsSelected) ids.Add(p.ItemId);
        if (ProductsGrid is not null)
            foreach (var it in ProductsGrid.SelectedItems)
                if (it is Product p) ids.Add(p.ItemId);
        return ids;
    }

    /// <summary>
    /// Both actions start without being awaited; the view model receives the collected ids.
    /// </summary>
    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        => _ = _vm.DeleteByIdsAsync(CheckedOrSelectedItemIds());
    private void HideSelected_Click(object sender, RoutedEventArgs e)
        => _ = _vm.HideByIdsAsync(CheckedOrSelectedItemIds());

    // ------------------------------------------------------------------
    // Ürün Ekle — Enter ile sıra: barkod → isim → fiyat → kaydet; Esc formu temizler
    // ------------------------------------------------------------------
    private async void QaBarcode_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape clears the quick-add form from the barcode box as well.
        if (e.Key == Key.Escape) { _vm.QaClearCommand.Execute(null); e.Handled = true; return; }
        if (e.Key != Key.Return) return;
        e.Handled = true;
        // A true result means the barcode was recognised and the other inputs were filled in, so
        // focus jumps to price. Otherwise the name has to be entered next.
        if (await _vm.QaBarcodeEnteredAsync())
        {
            QaPriceBox.Focus();                                 // barkod tanındı: girdiler kendiliğinden doldu
            QaPriceBox.SelectAll();
        }
        else
            QaNameBox.Focus();
    }

    private void QaName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { _vm.QaClearCommand.Execute(null); QaBarcodeBox.Focus(); e.Handled = true; return; }
        if (e.Key != Key.Return) return;
        e.Handled = true;
        QaPriceBox.Focus();
        QaPriceBox.SelectAll();
    }

    private async void QaPrice_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { _vm.QaClearCommand.Execute(null); QaBarcodeBox.Focus(); e.Handled = true; return; }
        if (e.Key != Key.Return) return;
        e.Handled = true;
        await QaSaveAndRefocus();
    }

    private async void QaSave_Click(object sender, RoutedEventArgs e) => await QaSaveAndRefocus();

    private async Task QaSaveAndRefocus()
    {
        // Focus returns to the barcode box only after a successful save; after a failure it stays
        // where it is, so the input can be corrected.
        if (await _vm.QaSaveAsync()) QaBarcodeBox.Focus();
    }

    private void PlItem_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        e.Handled = true;
        // Focus moves to quantity only when the item was found; otherwise it stays in the item
        // box.
        if (_vm.FindPurchaseItem()) { PlQtyBox.Focus(); PlQtyBox.SelectAll(); }
    }

    private void PlQty_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        e.Handled = true;
        PlPriceBox.Focus();
        PlPriceBox.SelectAll();
    }

    private async void PlPrice_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        e.Handled = true;
        await PlAddAndRefocus();
    }

    private async void PlAdd_Click(object sender, RoutedEventArgs e) => await PlAddAndRefocus();

    private async Task PlAddAndRefocus()
    {
        // Focus returns to the item box only after the line was added.
        if (await _vm.AddPurchaseLineAsync()) PlItemBox.Focus();
    }

    // ------------------------------------------------------------------
    // Veritabanı: yanlış buldunuz mu? Değiştirin — kurulum ekranına dönülmez
    // ------------------------------------------------------------------
    private void SwitchDb_Click(object sender, RoutedEventArgs e)
    {
        // With no saved configuration a fresh one is used, and the picker opens with no preset
        // user.
        var cfg = ConfigStore.Load() ?? new AppConfig();
        // A user name is passed only for SQL authentication; with Windows authentication the
        // picker gets null.
        var picker = new DbPickerWindow(cfg.WindowsAuth ? null : cfg.User) { Owner = this };
        // A cancelled dialog or no selection leaves the configuration unchanged.
        if (picker.ShowDialog() != true || picker.Selected is not { } db) return;
        cfg.Server = db.Server; cfg.Database = db.Database;
        cfg.WindowsAuth = db.WindowsAuth; cfg.User = db.User;
        ConfigStore.SetPassword(cfg, db.Password);
        ConfigStore.Save(cfg);
        // A new window is opened on the new database and set as the application's main window
        // before this one closes.
        var next = new MainWindow();                  // yeni pencere yeni veritabanıyla açılır
        System.Windows.Application.Current.MainWindow = next;
        next.Show();
        Close();
    }

    private async void ClearData_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is modal; Cleared reports whether data was actually removed.
        var win = new ClearDataWindow(_vm.Db) { Owner = this };
        win.ShowDialog();
        // If nothing was cleared, the dashboard and health data are left as they are.
        if (!win.Cleared) return;
        // Hareketler sıfırlandı: açık ekrandaki kartlar da sıfırlansın.
        await _vm.LoadDashboardAsync();
        await _vm.RefreshHealthCommand.ExecuteAsync(null);
    }

    private void ChangeConn_Click(object sender, RoutedEventArgs e)
    {
        // The setup window becomes the application's main window before this one closes.
        var win = new SetupWindow();
        System.Windows.Application.Current.MainWindow = win;
        win.Show();
        Close();
    }

    // ── Tur adımları ─────────────────────────────────
    private abstract record TStep(string Text);
    /// <summary>
    /// Step records for the tour. Nav keys go to SelectNav. Target names go to ResolveAsync. Field
    /// names are either editor columns or the "qa:"/"masa:" names known to TypeAsync.
    /// </summary>
    private sealed record TNav(string Key, string Text) : TStep(Text);
    private sealed record TPoint(string Target, string Text) : TStep(Text);
    private sealed record TPress(string Target, string Text) : TStep(Text);
    /// <summary>
    /// Value is typed into Field one prefix at a time.
    /// </summary>
    private sealed record TType(string Field, string Value, string Text) : TStep(Text);
    /// <summary>
    /// An empty Option means the first option whose Id is not 0.
    /// </summary>
    private sealed record TPick(string Field, string Option, string Text) : TStep(Text);
    private sealed record TToggle(string Field, bool Value, string Text) : TStep(Text);
    /// <summary>
    /// Child is a child-section key; Values are column and value pairs written into one newly added
    /// row.
    /// </summary>
    private sealed record TRow(string Child, (string, string)[] Values, string Text) : TStep(Text);
    /// <summary>
    /// Match is a case-insensitive substring of a row name, falling back to the first row.
    /// </summary>
    private sealed record TSelect(string Match, string Text) : TStep(Text);
    /// <summary>
    /// Highlights Target and then ends the tour, waiting for "Bitir" or the pause-button action.
    /// </summary>
    private sealed record TEnd(string Target, string Text) : TStep(Text);
}
