/*
 * Edits the button look of the selected product: a colour and an image path, read from the
 * database, previewed live and written back. LoadLookAsync clears every field before reading, so a
 * null product or a failed read shows defaults instead of the previous product's look. The colour
 * and image setters raise the derived preview properties. Saving reads and writes the same fields
 * that loading fills, and records an undoable log entry.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim;

public sealed partial class MainViewModel
{
    // ================= Buton Renk & Resim (Görünüm) =================

    public string LookColor
    {
        get => _lookColor;
        // LookColorText is not raised here, so code that changes the colour raises it itself, as
        // SetLookColorCommand and LoadLookAsync do.
        set { if (SetProperty(ref _lookColor, value)) OnPropertyChanged(nameof(LookPreviewBrush)); }
    }

    public string LookImage
    {
        get => _lookImage;
        set { if (SetProperty(ref _lookImage, value)) { OnPropertyChanged(nameof(LookPreviewImage)); OnPropertyChanged(nameof(LookImageText)); } }
    }

    public bool LookHasButton
    {
        get => _lookHasButton;
        set => SetProperty(ref _lookHasButton, value);
    }

    /// <summary>
    /// The chain moves on each time BrushOf returns null. With an empty LookColor and a set
    /// category colour, the category brush is shown; with neither, a fixed RGB brush is used.
    /// </summary>
    public Brush LookPreviewBrush => ImageStore.BrushOf(LookColor)
        ?? ImageStore.BrushOf(_lookCatColor)
        ?? new SolidColorBrush(Color.FromRgb(124, 192, 124));
    public ImageSource? LookPreviewImage => ImageStore.Load(LookImage);
    public string LookColorText =>
        !string.IsNullOrWhiteSpace(LookColor) ? LookColor
        : !string.IsNullOrWhiteSpace(_lookCatColor) ? "varsayılan (kategori rengi)" : "varsayılan";
    /// <summary>
    /// For an existing "C:\img\cola.png" this shows "cola.png". If the file has gone, the same name
    /// gets a warning prefix. An empty path shows "Resim yok".
    /// </summary>
    public string LookImageText =>
        !string.IsNullOrWhiteSpace(LookImage)
        ? (File.Exists(LookImage) ? Path.GetFileName(LookImage) : "⚠ dosya bulunamadı: " + Path.GetFileName(LookImage))
        : "Resim yok";

    public IRelayCommand<string?> SetLookColorCommand => _setColor ??= new RelayCommand<string?>(hex =>
    {
        // A null argument becomes "", which the brush and text treat as "use the default".
        LookColor = hex ?? "";
        OnPropertyChanged(nameof(LookColorText));   // renk sıfırlanınca kategori geri-düşüşü metinde de görünsün
    });
    public IRelayCommand LookPickImageCommand => _lookPick ??= new RelayCommand(() =>
    {
        var file = PickImageFile();
        // Returns when the dialog is cancelled or no product is selected, because the copied file
        // is named after the product.
        if (file == null || SelectedProduct == null) return;
        try
        {
            // The path returned by SaveResized is stored, not the picked one. On failure only
            // Status changes and LookImage keeps its old value.
            LookImage = ImageStore.SaveResized(file, SelectedProduct.Name, ImageStore.FolderOf(_cfg));
        }
        catch (System.Exception ex)
        {
            Status = "Resim kopyalanamadı: " + ex.Message;
        }
    });
    public IRelayCommand LookClearImageCommand => _lookNoImg ??= new RelayCommand(() => LookImage = "");
    public IAsyncRelayCommand SaveLookCommand => _saveLook ??= new AsyncRelayCommand(SaveLookAsync);

    /// <summary>Seçili ürünün buton rengi, resmi ve kategori rengi okunur.</summary>
    private async Task LoadLookAsync(Product? p)
    {
        // _lookCatColor is a plain field, so it is reset here and the previews are raised at the
        // end.
        _lookCatColor = "";
        LookColor = "";
        LookImage = "";
        LookHasButton = false;
        if (p is not null)
            await Run(async () =>
            {
                var look = await _db.GetItemLookAsync(p.ItemId, p.CategoryId);
                _lookCatColor = look.CategoryItemColor ?? "";
                LookColor = look.Color;
                LookImage = look.ImagePath ?? "";
                LookHasButton = look.HasButton;
            }, "Buton görünümü okunamadı");
        // Needed because changing _lookCatColor notifies nothing, and the LookColor setter fires
        // only when its value actually changes.
        OnPropertyChanged(nameof(LookPreviewBrush));
        OnPropertyChanged(nameof(LookColorText));
    }

    /// <summary>
    /// The item's screen-menu rows are snapshotted first and logged as "rowsUpdate", so undo writes
    /// the old colour and image back.
    /// </summary>
    private async Task SaveLookAsync()
    {
        if (SelectedProduct is not { } p) return;
        await Run(async () =>
        {
            var snap = await _db.SnapshotScreenItemsAsync(new[] { p.ItemId });
            var n = await _db.SetItemLookAsync(p.ItemId, LookColor, LookImage);
            // The display texts are logged, so an empty colour appears as "varsayılan" rather than
            // blank.
            AuditLog.Write("Buton görünümü değişti", $"\"{p.Name}\": renk {LookColorText} · resim {LookImageText}",
                true, "rowsUpdate", snap);
            // n is the count returned by SetItemLookAsync, shown as the number of buttons changed.
            Status = $"\"{p.Name}\" buton görünümü kaydedildi ({n} buton). " + await CacheNoteAsync();
        }, "Buton görünümü kaydedilemedi");
    }
}
