/*
 * Provides a quick product-entry form: barcode, name, price and category on a chosen menu, with
 * optional extra portions, stock card and image. Entering a barcode looks it up. A hit sets QaHit
 * and switches to update mode, where saving only changes that portion's price; otherwise saving
 * creates a product through QuickAddAsync. Each save writes an undoable log entry, inserts a row
 * at the top of QaSession, clears the form while keeping the category, and reloads the menu. QaHit
 * and _qaHitBarcode tie update mode to the barcode it was found for, so editing the barcode drops
 * the hit.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim;

public sealed partial class MainViewModel
{
    // ================= Hızlı Ürün Kaydı (barkod + ad + fiyat) =================

    /// <summary>Hedef sayfa (menü). SambaPOS'ta her menü kendi kategorilerine sahiptir.</summary>
    public ScreenMenu? QaMenu
    {
        get => _qaMenu;
        // The load is not awaited. Its errors are caught inside LoadQaCategoriesAsync and shown in
        // Status.
        set { if (SetProperty(ref _qaMenu, value)) _ = LoadQaCategoriesAsync(); }
    }

    public string QaCategory
    {
        get => _qaCategory;
        set => SetProperty(ref _qaCategory, value);
    }

    public string QaBarcode
    {
        get => _qaBarcode;
        set
        {
            // The hit is dropped only when the trimmed text differs from the barcode it was found
            // for, so adding trailing spaces keeps update mode. Dropping it returns the form to
            // new-product mode.
            if (SetProperty(ref _qaBarcode, value) && QaHit != null && value.Trim() != _qaHitBarcode)
                QaHit = null; // barkod değişti → eski eşleşmeyi düşür
        }
    }

    public string QaName
    {
        get => _qaName;
        set => SetProperty(ref _qaName, value);
    }

    public string QaPrice
    {
        get => _qaPrice;
        set => SetProperty(ref _qaPrice, value);
    }

    public string QaPortionName
    {
        get => _qaPortionName;
        set => SetProperty(ref _qaPortionName, value);
    }

    public bool QaAddToMenu
    {
        get => _qaAddToMenu;
        set => SetProperty(ref _qaAddToMenu, value);
    }

    public bool QaCreateStock
    {
        get => _qaCreateStock;
        set => SetProperty(ref _qaCreateStock, value);
    }

    public string QaStockUnit
    {
        get => _qaStockUnit;
        set => SetProperty(ref _qaStockUnit, value);
    }

    public string? QaImageFile
    {
        get => _qaImageFile;
        set
        {
            if (SetProperty(ref _qaImageFile, value))
            {
                // Both values are derived from QaImageFile and raise nothing themselves.
                OnPropertyChanged(nameof(QaImagePreview));
                OnPropertyChanged(nameof(QaImageText));
            }
        }
    }

    public ImageSource? QaImagePreview => ImageStore.Load(QaImageFile);

    public string QaImageText
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(QaImageFile)) return Path.GetFileName(QaImageFile);
            return "Resim seçilmedi (isteğe bağlı)";
        }
    }

    /// <summary>Girilen barkodla eşleşen mevcut kart varsa dolu: o ürünün fiyatı güncellenir.</summary>
    public BarcodeHit? QaHit
    {
        get => _qaHit;
        set
        {
            // The mode text, the update flag and the button caption all derive from QaHit, so each
            // must be raised whenever the hit changes.
            if (SetProperty(ref _qaHit, value))
            {
                OnPropertyChanged(nameof(QaModeText));
                OnPropertyChanged(nameof(QaIsUpdate));
                OnPropertyChanged(nameof(QaSaveText));
            }
        }
    }

    public bool QaIsUpdate => QaHit != null;

    public string QaModeText
    {
        get
        {
            if (QaHit != null)
                return $"Bu barkod zaten var: \"{QaHit.Name}\" ({QaHit.Category}) · şu anki fiyat {Money(QaHit.Price)}. Yeni fiyatı yazıp Enter'a basın (fiyat güncellenir).";
            return "Barkod okutun ya da doğrudan ürün adını yazın. Enter bir sonraki alana geçer; fiyatta Enter kaydeder.";
        }
    }

    public string QaSaveText => QaHit != null ? "💾  Fiyatı Güncelle (Enter)" : "💾  Kaydet ve Yeni (Enter)";

    public string ImageFolderText =>
        "Resim klasörü: " + ImageStore.FolderOf(_cfg);

    public IAsyncRelayCommand QaSaveCommand => _qaSave ??= new AsyncRelayCommand(QaSaveAsync);
    /// <summary>
    /// Keeping the category lets several products go into the same category in a row.
    /// </summary>
    public IRelayCommand QaClearCommand => _qaClear ??= new RelayCommand(() => QaClear(keepCategory: true));
    public IRelayCommand QaPickImageCommand => _qaPick ??= new RelayCommand(() =>
    {
        var file = PickImageFile();
        if (file != null) QaImageFile = file;
    });
    public IRelayCommand QaClearImageCommand => _qaNoImg ??= new RelayCommand(() => QaImageFile = null);
    public IRelayCommand QaAddExtraPortionCommand => _qaAddPor ??= new RelayCommand(() =>
        QaExtraPortions.Add(new PortionEdit { Name = "", Multiplier = 1 }));
    public IRelayCommand<PortionEdit> QaRemoveExtraPortionCommand => _qaDelPor ??= new RelayCommand<PortionEdit>(p =>
    {
        if (p != null) QaExtraPortions.Remove(p);
    });
    public IAsyncRelayCommand<QuickRow> QaUndoRowCommand => _qaUndo ??= new AsyncRelayCommand<QuickRow>(QaUndoRowAsync);
    public IRelayCommand ChangeImageFolderCommand => _imgFolder ??= new RelayCommand(ChangeImageFolder);

    /// <summary>Hızlı kayıt sekmesi açılınca: menü listesi ve seçili menünün kategorileri yüklenir.</summary>
    public async Task InitQuickAddAsync()
    {
        if (QaMenus.Count == 0)
        {
            // Only menus with a positive Id are offered.
            foreach (var m in ScreenMenus.Where(m => m.Id > 0)) QaMenus.Add(m);
            // The menu already selected elsewhere in the view model is preferred; otherwise the
            // first menu is used.
            QaMenu = QaMenus.FirstOrDefault(m => _selectedMenu != null && m.Id == _selectedMenu.Id) ?? QaMenus.FirstOrDefault();
            // The category load is left to the QaMenu setter, which starts it only when the
            // assigned menu differs from the current one.
            return; // menü seçilince setter kategorileri yükler
        }
        // Menüler zaten yüklü; kategoriler tazelensin.
        await LoadQaCategoriesAsync();
    }

    private async Task LoadQaCategoriesAsync()
    {
        try
        {
            var keep = QaCategory; // menü değişse de yazdıklarımız silinmesin
            QaCategories.Clear();
            foreach (var c in await _db.GetCategoriesAsync(QaMenu?.Id))
                QaCategories.Add(c.Name);
            // A typed category is kept even if the new menu lacks it. Otherwise the first category
            // is used, or "" when the menu has none.
            QaCategory = string.IsNullOrWhiteSpace(keep) ? QaCategories.FirstOrDefault() ?? "" : keep;
        }
        catch (Exception ex)
        {
            Status = "Kategoriler yüklenemedi: " + ex.Message;
        }
    }

    /// <summary>Barkod okutulduğunda/değiştiğinde çağrılır: doluysa ürün bilgisini yükler (fiyat düzenleme için).</summary>
    public async Task<bool> QaBarcodeEnteredAsync()
    {
        var bc = (QaBarcode ?? "").Trim();
        if (bc.Length == 0)
        {
            QaHit = null;
            return false;
        }
        try
        {
            var hit = await _db.FindByBarcodeAsync(bc);
            // The looked-up barcode is recorded even for a miss, so the QaBarcode setter has the
            // right value to compare later edits against.
            _qaHitBarcode = bc;
            QaHit = hit;
            if (hit != null)
            {
                QaName = hit.Name;
                // Fills the price field with two decimals in TR formatting, ready to be edited and
                // saved as the new price.
                QaPrice = hit.Price.ToString("0.00", TR);
                Status = QaModeText;
                return true;
            }
            // For a new barcode the typed name is left as is; the prompt appears only when no name
            // exists yet.
            if (string.IsNullOrWhiteSpace(QaName))
                Status = "Yeni barkod. Ürün adını yazın.";
            return false;
        }
        catch (Exception ex)
        {
            Status = "Barkod aranamadı: " + ex.Message;
            return false;
        }
    }

    /// <summary>Enter → tek tuşla kaydet ve yeni ürüne geç. true ise odak yeniden barkod alanına dönmeli.</summary>
    public async Task<bool> QaSaveAsync()
    {
        // A blank price saves as 0. Only a non-empty price that fails to parse stops the save.
        if (!TryParsePrice(QaPrice, out var price))
        {
            if (!string.IsNullOrWhiteSpace(QaPrice)) { Status = "Geçersiz fiyat. Örnek: 25,50"; return false; }
            price = 0;
        }
        var ok = false;
        var hit = QaHit;
        // In update mode, the name, category, portion, image and stock fields are not used. The
        // return value does not depend on whether the update succeeded.
        if (hit != null) // bilinen kart → sadece fiyat
        {
            await QaUpdatePriceAsync(hit, price);
            return true; // işlem bitti; odak barkoda
        }

        var name = (QaName ?? "").Trim();
        var cat = (QaCategory ?? "").Trim();
        if (name.Length == 0) { Status = "Ürün adını yazın."; return false; }
        if (cat.Length == 0) { Status = "Kategori seçin ya da yeni bir kategori adı yazın."; return false; }

        // Extra portions become trimmed (name, price) pairs, and those with a blank name are
        // dropped.
        var extras = QaExtraPortions
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => (p.Name.Trim(), p.Price))
            .ToList();
        // Yeni bir kategori adı yazılmışsa ve menüye eklenecekse onay alınır — yanlış kategori yazımı kalıcı kayıt üretmesin.
        if (!QaCategories.Any(c => c.Equals(cat, StringComparison.CurrentCultureIgnoreCase))
            && QaAddToMenu
            && System.Windows.MessageBox.Show(
                "\"" + cat + "\" adında bir kategori yok. Oluşturulup ürün oraya eklensin mi?",
                "Yeni kategori", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;

        await Run(async () =>
        {
            // Resim, resim klasörüne kopyalanır — hata ürünü engellemesin.
            string? imagePath = null;
            var imgNote = "";
            // An image is copied only for products added to the menu. A copy failure goes into the
            // note and does not stop the add.
            if (QaAddToMenu && !string.IsNullOrWhiteSpace(QaImageFile))
            {
                try
                {
                    imagePath = ImageStore.SaveResized(QaImageFile, name, ImageStore.FolderOf(_cfg));
                    imgNote = "resimli";
                }
                catch (Exception ex)
                {
                    imgNote = "resim eklenemedi: " + ex.Message;
                }
            }
            // MenuId is 0 when no menu is chosen. The barcode is passed untrimmed.
            var result = await _db.QuickAddAsync(new QuickAddRequest
            {
                MenuId = QaMenu?.Id ?? 0,
                Category = cat,
                Name = name,
                Barcode = QaBarcode,
                Price = price,
                PortionName = QaPortionName,
                ExtraPortions = extras,
                AddToMenu = QaAddToMenu,
                CreateStock = QaCreateStock,
                StockUnit = QaStockUnit,
                ImagePath = imagePath,
            });
            // These parts form the note used by both the log entry and the session row.
            var parts = new System.Collections.Generic.List<string>();
            if (result.CategoryCreated) parts.Add("yeni kategori");
            if (extras.Count > 0) parts.Add($"+{extras.Count} porsiyon");
            if (result.InventoryItemId.HasValue) parts.Add("stok kartı + reçete");
            if (!QaAddToMenu) parts.Add("menüye eklenmedi");
            if (imgNote.Length > 0) parts.Add(imgNote);

            // The request result is the undo data of a "quickAdded" entry. The returned entry is
            // kept for the session row.
            var entry = AuditLog.Write("Ürün eklendi (hızlı)",
                $"\"{name}\" · {Money(price)} → {cat}" +
                (QaBarcode.Trim().Length > 0 ? " · barkod " + QaBarcode.Trim() : "") +
                (parts.Count > 0 ? " · " + string.Join(", ", parts) : ""),
                undoable: true, "quickAdded", result);
            // Inserting at index 0 keeps the newest row first. Entry lets QaUndoRowAsync undo it
            // later.
            QaSession.Insert(0, new QuickRow
            {
                Time = DateTime.Now.ToString("HH:mm:ss"),
                Name = name,
                Category = cat,
                PriceText = Money(price),
                Note = string.Join(", ", parts),
                Entry = entry,
            });
            // Categories are reloaded only when a new one was made. The typed category survives
            // the reload because it is non-empty.
            if (result.CategoryCreated) await LoadQaCategoriesAsync();
            QaClear(keepCategory: true);
            // ok becomes true only if the add, the log entry and the form reset ran, so a failed
            // add keeps focus where it was.
            ok = true; // odak barkod alanına (sonraki okutma)
            await ReloadMenuAsync();
            Status = $"✓ \"{name}\" eklendi. " + await CacheNoteAsync();
        }, "Ürün eklenemedi");
        return ok;
    }

    private async Task QaUpdatePriceAsync(BarcodeHit hit, decimal price)
    {
        await Run(async () =>
        {
            // Only the price of the hit's portion changes; name, category, portions and image stay.
            var old = await _db.UpdatePlainPriceAsync(hit.PortionId, price, default);
            // One PriceUndo holding the old and new price is the undo data. The session row below
            // gets no Entry, so QaUndoRowAsync ignores it.
            AuditLog.Write("Fiyat değiştirildi",
                $"\"{hit.Name}\": {(old.HasValue ? Money(old.Value) : "fiyat yoktu")} → {Money(price)}" +
                (string.IsNullOrWhiteSpace(QaBarcode) ? "" : " · barkod " + QaBarcode.Trim()),
                undoable: true, "prices", new System.Collections.Generic.List<PriceUndo> { new PriceUndo(hit.PortionId, old, price) });
            QaSession.Insert(0, new QuickRow
            {
                Time = DateTime.Now.ToString("HH:mm:ss"),
                Name = hit.Name,
                Category = hit.Category,
                PriceText = Money(price),
                Note = "fiyat güncellendi",
            });
            await ReloadMenuAsync();
            Status = $"✓ \"{hit.Name}\" fiyatı güncellendi: {Money(price)}. " + await CacheNoteAsync();
            // The form is cleared only after the reload and status update, so the hit stays
            // visible if an earlier step fails.
            QaClear(keepCategory: true);
        }, "Fiyat güncellenemedi");
    }

    private void QaClear(bool keepCategory)
    {
        // QaHit is cleared before QaBarcode so the barcode setter finds no hit to drop.
        // _qaHitBarcode is reset so no stale comparison remains.
        QaHit = null;
        _qaHitBarcode = "";
        QaBarcode = "";
        QaName = "";
        QaPrice = "";
        QaImageFile = null;
        QaExtraPortions.Clear();
        QaPortionName = "Normal";
        // With keepCategory false, the category falls back to the first one in the list, or ""
        // when the list is empty.
        if (!keepCategory) QaCategory = QaCategories.FirstOrDefault() ?? "";
    }

    /// <summary>Oturum listesindeki bir satır geri alınırsa: işlem geçmişindeki kaydıyla birlikte geri alınır.</summary>
    private async Task QaUndoRowAsync(QuickRow? row)
    {
        if (row?.Entry == null) return;
        // Geçmişteki girdinin güncel hali tercih edilir; yoksa satırdaki anlık görüntü yeterli.
        var fresh = AuditLog.ReadLatest(5000).FirstOrDefault(e => e.Id == row.Entry.Id) ?? row.Entry;
        // An entry that can no longer be undone is treated as already undone, and the row is
        // marked to match.
        if (!fresh.CanUndo)
        {
            row.Undone = true;
            Status = "Bu işlem zaten geri alınmış.";
            return;
        }
        await UndoAsync(fresh);
        // Geri alma başarılıysa girdi işaretlenmiştir; satır da işaretlensin.
        if (AuditLog.ReadLatest(5000).FirstOrDefault(e => e.Id == row.Entry.Id)?.Undone == true)
        {
            row.Undone = true;
            row.Note = "↶ geri alındı";
        }
    }

    private static string? PickImageFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Buton resmi seç",
            Filter = "Resimler (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp",
        };
        // ShowDialog returns a nullable bool, so anything but true, including a cancel, gives
        // null.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    private void ChangeImageFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Buton resimlerinin kaydedileceği klasör (çok kasada paylaşılan ağ klasörü)",
            InitialDirectory = ImageStore.FolderOf(_cfg),
        };
        // Cancelling leaves the configuration untouched.
        if (dlg.ShowDialog() != true) return;
        _cfg.ImageFolder = dlg.FolderName;
        // Saved at once, so later ImageStore.FolderOf(_cfg) calls and later runs use the new
        // folder.
        ConfigStore.Save(_cfg);
        OnPropertyChanged(nameof(ImageFolderText));
        // A path not starting with "\\" is not a network share, so a hint about picking a shared
        // folder is appended.
        Status = "Resim klasörü: " + dlg.FolderName + (dlg.FolderName.StartsWith(@"\\") ? "" : "  (birden çok kasa varsa paylaşılan bir ağ klasörü seçin: \\\\BILGISAYAR\\Klasor)");
    }
}
