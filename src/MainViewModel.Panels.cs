/*
 * Backs the management screens for a point-of-sale menu database: category and table editing, bulk
 * and CSV price changes, print routing, off-menu products, backups, and product, portion and
 * delete/hide flows. Nearly every write follows one path: validate the edited fields, ask for
 * confirmation, take an automatic backup for risky steps, then call _db inside Run with a failure
 * message. After the write it logs an audit entry carrying an undo kind and payload, reloads the
 * affected lists and writes Status. Selections are remembered by Id before a reload and found
 * again afterwards, because reloads rebuild the lists with new objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoBex.Yonetim.Core;
using EvvoBex.Yonetim.Views;

namespace EvvoBex.Yonetim
{
    public sealed partial class MainViewModel : ObservableObject, IHost
    {
        /// <summary>
        /// Choosing a category copies its name into the rename box and re-evaluates the four
        /// commands that depend on having a selection.
        /// </summary>
        public Category SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // SetProperty returns false when the same category is set again, so an unchanged
                // selection does not overwrite text the user is typing into the rename box.
                if (SetProperty(ref _selectedCategory, value))
                {
                    // A null selection empties the rename box instead of leaving the previous
                    // category's name in it.
                    CategoryNameEdit = value?.Name ?? "";
                    RenameCategoryCommand.NotifyCanExecuteChanged();
                    MoveCategoryUpCommand.NotifyCanExecuteChanged();
                    MoveCategoryDownCommand.NotifyCanExecuteChanged();
                    DeleteCategoryCommand.NotifyCanExecuteChanged();
                }
            }
        }
        public string CategoryNameEdit { get => _categoryNameEdit; set => SetProperty(ref _categoryNameEdit, value); }
        public string NewCategoryName
        {
            get => _newCategoryName;
            // The add button's enabled state follows this text, so each change of the text
            // re-evaluates it.
            set { if (SetProperty(ref _newCategoryName, value)) AddCategoryCommand.NotifyCanExecuteChanged(); }
        }

        /// <summary>
        /// Rejects a blank or unchanged name with a status message before touching the database. On
        /// success it reloads and reselects the renamed category.
        /// </summary>
        private async Task RenameCategoryAsync()
        {
            // The pattern captures the current selection into c, so every step below still refers
            // to this category after the reload replaces SelectedCategory.
            if (SelectedCategory is not { } c) return;
            var name = (CategoryNameEdit ?? "").Trim();
            if (name.Length == 0) { Status = "Kategori adı boş olamaz."; return; }
            if (name == c.Name) { Status = "Kategori adı zaten aynı."; return; }
            await Run(async () =>
            {
                await _db.RenameCategoryAsync(c.Id, name);
                // c.Name is still the old name here because c was captured before the reload, so
                // the undo payload holds the id with both old and new names.
                AuditLog.Write("Kategori adı değiştirildi", $"\"{c.Name}\" → \"{name}\"", true, "catRename", new RenameUndo(c.Id, c.Name, name));
                await ReloadMenuAsync();
                // The reload builds new Category objects, so the selection is found again by Id;
                // if the row has vanished, the selection becomes null.
                SelectedCategory = Categories.FirstOrDefault(x => x.Id == c.Id);
                Status = $"Kategori adı değiştirildi → \"{name}\". " + await CacheNoteAsync();
            }, "Kategori adı değiştirilemedi");
        }

        /// <summary>
        /// A negative dir moves the category up and any other value moves it down, as the status
        /// and log texts show. The before-snapshot becomes the undo payload.
        /// </summary>
        private async Task MoveCategoryAsync(int dir)
        {
            if (SelectedCategory is not { } c) return;
            await Run(async () =>
            {
                // The whole menu's order is kept, because the move renumbers every category in it.
                var before = await _db.SnapshotCategorySortAsync(c.Id);
                await _db.MoveCategoryAsync(c.Id, dir);
                // The whole-menu snapshot taken above is the "sortOrders" undo payload, so undo
                // restores every category's position and not only the moved one.
                AuditLog.Write("Kategori sırası değiştirildi", $"\"{c.Name}\" {(dir < 0 ? "yukarı" : "aşağı")} taşındı", true, "sortOrders", before);
                await ReloadMenuAsync();
                SelectedCategory = Categories.FirstOrDefault(x => x.Id == c.Id);
                Status = $"\"{c.Name}\" {(dir < 0 ? "yukarı" : "aşağı")} taşındı. " + await CacheNoteAsync();
            }, "Kategori taşınamadı");
        }

        /// <summary>
        /// A blank name returns silently with no status message. After a successful insert the new
        /// category is selected.
        /// </summary>
        private async Task AddCategoryAsync()
        {
            var name = (NewCategoryName ?? "").Trim();
            if (name.Length == 0) return;
            await Run(async () =>
            {
                // "Tüm menüler" (Id 0) leaves the choice of menu to SambaDb.AddCategoryAsync.
                int id = await _db.AddCategoryAsync(SelectedMenu?.Id ?? 0, name);
                // The id returned by the insert is the whole "catAdded" payload; undo only needs
                // to know which row to remove.
                AuditLog.Write("Kategori eklendi", $"\"{name}\"", true, "catAdded", id);
                // Clearing the box through the property also re-evaluates AddCategoryCommand via
                // its setter.
                NewCategoryName = "";
                await ReloadMenuAsync();
                // The new category is picked out of the reloaded list by the id the insert
                // returned.
                SelectedCategory = Categories.FirstOrDefault(x => x.Id == id);
                Status = $"Kategori eklendi: \"{name}\". " + await CacheNoteAsync();
            }, "Kategori eklenemedi");
        }

        /// <summary>
        /// Deletion needs the user's confirmation and a successful or waived automatic backup
        /// before anything is removed.
        /// </summary>
        private async Task DeleteCategoryAsync()
        {
            if (SelectedCategory is not { } c) return;
            // Any answer other than OK, including closing the dialog, cancels before the backup
            // step.
            if (MessageBox.Show(
                $"\"{c.Name}\" kategorisi silinsin mi?\n\nİçindeki {c.ProductCount} ürünün bu kategorideki menü butonu da kaldırılır; ürünler, fiyatları ve satış geçmişi silinmez.",
                "Kategori sil", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            // When EnsureBackupAsync returns false, the user refused to go on without a backup,
            // and nothing is deleted.
            if (!await EnsureBackupAsync($"\"{c.Name}\" kategorisini silme")) return;
            await Run(async () =>
            {
                // The category row and its screen items are snapshotted before the delete, so the
                // "restoreRows" entry brings both back under their old ids.
                var snap = await _db.SnapshotCategoryAsync(c.Id);
                await _db.DeleteCategoryAsync(c.Id);
                AuditLog.Write("Kategori silindi", $"\"{c.Name}\" ({c.ProductCount} ürün butonu)", true, "restoreRows", snap);
                await ReloadMenuAsync();
                // The status points the user to undo, which works from the snapshot logged above.
                Status = $"\"{c.Name}\" silindi (Geri Al ile geri getirilebilir). " + await CacheNoteAsync();
            }, "Kategori silinemedi");
        }
        public MasaRow SelectedMasa
        {
            get => _selectedMasa;
            // Removing a table needs a selection, so the remove command is re-evaluated when the
            // selection changes.
            set { if (SetProperty(ref _selectedMasa, value)) RemoveMasaCommand.NotifyCanExecuteChanged(); }
        }
        /// <summary>
        /// Each of these three setters re-evaluates the add command that depends on the text.
        /// </summary>
        public string NewMasaName { get => _newMasaName; set { if (SetProperty(ref _newMasaName, value)) AddMasaCommand.NotifyCanExecuteChanged(); } }
        public string BulkMasaPrefix { get => _bulkMasaPrefix; set { if (SetProperty(ref _bulkMasaPrefix, value)) AddMasasBulkCommand.NotifyCanExecuteChanged(); } }
        public string BulkMasaCount { get => _bulkMasaCount; set { if (SetProperty(ref _bulkMasaCount, value)) AddMasasBulkCommand.NotifyCanExecuteChanged(); } }

        /// <summary>"Masalar" varlık tipindeki masaları yükler.</summary>
        public async Task LoadMasalarAsync()
        {
            // The list is cleared and refilled inside Run, so the count in Status reflects what
            // the database returned this time.
            await Run(async () =>
            {
                Masalar.Clear();
                // The database returns (id, name) pairs, which are wrapped in MasaRow for binding.
                foreach (var (id, name) in await _db.GetMasalarAsync()) Masalar.Add(new MasaRow { Id = id, Name = name });
                Status = $"{Masalar.Count} masa.";
            }, "Masalar yüklenemedi");
        }

        /// <summary>
        /// Adds one table by its trimmed name and logs its id for undo.
        /// </summary>
        private async Task AddMasaAsync()
        {
            var name = NewMasaName.Trim();
            await Run(async () =>
            {
                int id = await _db.AddMasaAsync(name);
                // The payload is a one-item id list under the same kind the bulk add uses, so one
                // undo path removes tables added either way.
                AuditLog.Write("Masa eklendi", $"\"{name}\"", true, UndoKinds.MasasAdded, new List<int> { id });
                NewMasaName = "";
                await LoadMasalarAsync();
                Status = $"✓ Masa eklendi: \"{name}\". " + await CacheNoteAsync();
            }, "Masa eklenemedi");
        }

        private async Task AddMasasBulkAsync()
        {
            // Non-numeric text, zero or a negative count returns silently without a status
            // message.
            if (!int.TryParse(BulkMasaCount, out var count) || count <= 0) return;
            // Names run from 1 to the count after the prefix ("Bahçe " + 10 → Bahçe 1 … Bahçe 10);
            // names that already exist are skipped by the database layer.
            var names = Enumerable.Range(1, count).Select(i => BulkMasaPrefix + i).ToList();
            await Run(async () =>
            {
                // The returned collection holds only the tables actually created; its Count is
                // compared with the requested count below.
                var added = await _db.AddMasasBulkAsync(names);
                // When every name already existed, nothing is logged, so there is no empty undo
                // entry.
                if (added.Count > 0)
                    AuditLog.Write("Toplu masa eklendi", $"{added.Count} masa: {names.First()} … {names.Last()}", true, UndoKinds.MasasAdded, added);
                await LoadMasalarAsync();
                // Example: count 10 with 7 created gives "✓ 7 masa eklendi (3 ad zaten vardı). "
                // followed by the cache note; with 0 created the cache note is left off.
                Status = $"✓ {added.Count} masa eklendi" + (added.Count < count ? $" ({count - added.Count} ad zaten vardı)" : "") + ". "
                    + (added.Count > 0 ? await CacheNoteAsync() : "");
            }, "Masalar eklenemedi");
        }

        /// <summary>
        /// Removes the selected table after confirmation. Unlike category deletion, there is no
        /// automatic backup step, and undo relies on the snapshot alone.
        /// </summary>
        private async Task RemoveMasaAsync()
        {
            if (SelectedMasa is not { } m) return;
            if (MessageBox.Show($"\"{m.Name}\" masası silinsin mi?\n\nMasa ekranındaki düğmesi de kaldırılır. İşlem Geçmişi'nden geri alınabilir.",
                "Masa sil", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            await Run(async () =>
            {
                // The snapshot is taken before the delete, so the "restoreRows" entry can bring the
                // table, its screen buttons and state values back.
                var snap = await _db.SnapshotMasaAsync(m.Id);
                await _db.RemoveMasaAsync(m.Id);
                AuditLog.Write("Masa silindi", $"\"{m.Name}\"", true, UndoKinds.Restore, snap);
                await LoadMasalarAsync();
                Status = $"✓ Masa silindi: \"{m.Name}\". " + await CacheNoteAsync();
            }, "Masa silinemedi");
        }

        // Toplu fiyat
        public Category SelectedBulkTarget
        {
            get => _selectedBulkTarget;
            // Changing the scope reloads the base prices; the call is not awaited, so the setter
            // returns before the load finishes.
            set { if (SetProperty(ref _selectedBulkTarget, value)) LoadBulkScopeAsync(); }
        }
        /// <summary>
        /// Mode, value and rounding changes only recompute the preview from the cached base prices,
        /// without a database round trip.
        /// </summary>
        public int BulkModeIndex { get => _bulkModeIndex; set { if (SetProperty(ref _bulkModeIndex, value)) RecomputeBulk(); } }
        public string BulkValue { get => _bulkValue; set { if (SetProperty(ref _bulkValue, value)) RecomputeBulk(); } }
        public int RoundIndex { get => _roundIndex; set { if (SetProperty(ref _roundIndex, value)) RecomputeBulk(); } }

        /// <summary>BulkModes sırasıyla SambaDb.PreviewBulkPriceAsync'in mod adları.</summary>
        private static readonly string[] BulkModeKeys = ["percent", "add", "set"];

        /// <summary>
        /// The first bulk target has Id 0 and stands for the whole menu, so it maps to no category
        /// filter.
        /// </summary>
        private int? BulkCategoryId() => SelectedBulkTarget is { Id: > 0 } t ? t.Id : null;
        /// <summary>
        /// A menu filter applies only when no category is chosen and a real menu (Id &gt; 0) is
        /// selected. Example: target 0 with menu 3 gives (menu 3, no category); target 12 gives (no
        /// menu, category 12); target 0 with "Tüm menüler" gives neither.
        /// </summary>
        private int? BulkMenuId() => BulkCategoryId() is null && SelectedMenu is { Id: > 0 } m ? m.Id : null;
        /// <summary>
        /// Index 0 or below means no rounding (0); any other index parses that option's text with
        /// the TR format provider.
        /// </summary>
        private decimal BulkRoundTo() => RoundIndex <= 0 ? 0m : decimal.Parse(RoundOptions[RoundIndex], TR);

        /// <summary>Seçili kapsamın (tüm menü ya da bir kategori) temel fiyatlarını okur ve önizlemeyi yeniden hesaplar.</summary>
        public async Task LoadBulkScopeAsync()
        {
            // A reload clears BulkTargets, and the combo box then writes null here; nothing is chosen.
            if (SelectedBulkTarget is null) return;
            // The rows read here become _bulkBase, the untouched prices that every later recompute
            // starts from.
            await Run(async () =>
            {
                // An unknown mode leaves every price as it is, so these rows hold the current prices.
                var rows = await _db.PreviewBulkPriceAsync(BulkMenuId(), BulkCategoryId(), "", 0m, 0m);
                // The base is replaced in place rather than reassigned, so RecomputeBulk always
                // reads the latest scope.
                _bulkBase.Clear();
                _bulkBase.AddRange(rows);
                RecomputeBulk();
                Status = $"{_bulkBase.Count} fiyat · {SelectedBulkTarget?.Name}";
            }, "Fiyatlar okunamadı");
        }

        /// <summary>Önizlemeyi _bulkBase'ten mod, değer ve yuvarlamaya göre yeniden hesaplar; değer geçersizse fiyatlar aynı kalır.</summary>
        private void RecomputeBulk()
        {
            // An unparsable value leaves ok false, and then every preview row keeps New equal to
            // Old, so Apply finds nothing to change.
            bool ok = TryParsePrice(BulkValue, out var value);
            decimal round = BulkRoundTo();
            // The preview is rebuilt from scratch each time; rows are copied, so the cached base
            // is never modified.
            BulkPreview.Clear();
            foreach (var b in _bulkBase)
                BulkPreview.Add(new BulkPriceRow
                {
                    PriceId = b.PriceId, Product = b.Product, Portion = b.Portion, Old = b.Old,
                    New = ok ? SambaDb.BulkNewPrice(b.Old, BulkModeKeys[BulkModeIndex], value, round) : b.Old,
                });
        }

        /// <summary>
        /// Unlike RecomputeBulk, this asks the database to compute the preview with the real mode,
        /// value and rounding. Its rows replace both the base and the preview.
        /// </summary>
        private async Task PreviewBulkAsync()
        {
            // An invalid value stops here with an example of accepted input, before any database
            // call.
            if (!TryParsePrice(BulkValue, out var value)) { Status = "Geçersiz değer. Örnek: 10 ya da 2,50"; return; }
            await Run(async () =>
            {
                var rows = await _db.PreviewBulkPriceAsync(BulkMenuId(), BulkCategoryId(), BulkModeKeys[BulkModeIndex], value, BulkRoundTo());
                _bulkBase.Clear();
                _bulkBase.AddRange(rows);
                BulkPreview.Clear();
                foreach (var r in rows) BulkPreview.Add(r);
                // Example: 40 rows where 25 get a new value gives "40 fiyat · 25 tanesi
                // değişecek.".
                Status = $"{rows.Count} fiyat · {rows.Count(r => r.New != r.Old)} tanesi değişecek.";
            }, "Önizleme hazırlanamadı");
        }

        private async Task ApplyBulkAsync()
        {
            // Only rows whose price actually changes are sent, so the count in the confirmation
            // matches what is written.
            var rows = BulkPreview.Where(r => r.New != r.Old).ToList();
            // An empty list means no value was entered or the value changes nothing, for example a
            // 0 percent change.
            if (rows.Count == 0) { Status = "Değişecek fiyat yok: değer girip önizleyin."; return; }
            var scope = SelectedBulkTarget?.Name ?? "";
            if (MessageBox.Show($"{scope}\n{rows.Count} fiyat değişecek ({BulkModes[BulkModeIndex]}: {BulkValue}).\n\nUygulansın mı?",
                "Toplu fiyat", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // A refused or failed backup that the user will not waive stops the apply before any
            // price is written.
            if (!await EnsureBackupAsync("Toplu fiyat değişikliği")) return;
            await Run(async () =>
            {
                int n = await _db.ApplyBulkPriceAsync(rows);
                // The undo payload keeps each price id with its old and new value, so undo can put
                // back exactly the rows written.
                AuditLog.Write("Toplu fiyat değiştirildi", $"{scope} · {BulkModes[BulkModeIndex]}: {BulkValue} · {n} fiyat", true, "pricesById",
                    rows.Select(r => new PriceIdUndo(r.PriceId, r.Old, r.New)).ToList());
                // The preview is emptied so the same change cannot be applied twice by accident.
                _bulkBase.Clear();
                BulkPreview.Clear();
                // The reload refreshes the product grid and also resets the bulk target to the
                // whole menu.
                await ReloadMenuAsync();
                Status = $"{n} fiyat güncellendi (geri alınabilir). " + await CacheNoteAsync();
            }, "Toplu fiyat uygulanamadı");
        }

        // Yazıcı eşleme
        public PrinterMapRow SelectedPrinterMap
        {
            get => _selectedPrinterMap;
            set
            {
                // On a new selection, the printer and template editors are filled from the ref
                // lists by the row's ids; an id not found in the lists leaves that editor null.
                if (SetProperty(ref _selectedPrinterMap, value))
                {
                    MapPrinter = value == null ? null : FindRef(PrinterRefs, value.PrinterId);
                    MapTemplate = value == null ? null : FindRef(TemplateRefs, value.TemplateId);
                    // MapHeader is computed from the selection, so its change has to be raised by
                    // hand.
                    OnPropertyChanged(nameof(MapHeader));
                    SaveMapCommand.NotifyCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// Save depends on the selection and both editors, so editor changes re-evaluate it too.
        /// </summary>
        public NamedRef MapPrinter { get => _mapPrinter; set { if (SetProperty(ref _mapPrinter, value)) SaveMapCommand.NotifyCanExecuteChanged(); } }
        public NamedRef MapTemplate { get => _mapTemplate; set { if (SetProperty(ref _mapTemplate, value)) SaveMapCommand.NotifyCanExecuteChanged(); } }
        /// <summary>
        /// With no selection the header shows a prompt to choose a print job.
        /// </summary>
        public string MapHeader => SelectedPrinterMap?.Display ?? "Bir yazdırma görevi seçin";
        /// <summary>
        /// The test print needs a chosen Windows printer name, so the command is re-evaluated here.
        /// </summary>
        public string SelectedWindowsPrinter { get => _selectedWindowsPrinter; set { if (SetProperty(ref _selectedWindowsPrinter, value)) TestPrintCommand.NotifyCanExecuteChanged(); } }

        /// <summary>POS yazıcı tanımlarını ve Windows yazıcılarını yükler.</summary>
        public async Task LoadPrintersAsync()
        {
            await Run(async () =>
            {
                Printers.Clear();
                // POS printer definitions come from the database as (id, name, type, port) tuples.
                foreach (var (id, name, type, port) in await _db.GetPrintersAsync())
                    Printers.Add(new PrinterRow { Id = id, Name = name, Type = type, Port = port });
                WindowsPrinters.Clear();
                // Windows printers come from the static SambaDb helper, not from _db.
                foreach (var w in SambaDb.GetWindowsPrinters()) WindowsPrinters.Add(w);
                Status = $"{Printers.Count} yazıcı tanımı · {WindowsPrinters.Count} Windows yazıcısı.";
            }, "Yazıcılar yüklenemedi");
        }

        /// <summary>Yazdırma yönlendirmelerini, yazıcı ve şablon seçeneklerini yükler.</summary>
        public async Task LoadRoutingAsync()
        {
            await Run(async () =>
            {
                // The reload replaces every row, so the selection is found again by Id; the refs
                // are loaded first because the selection fills its editors from them.
                int? keep = SelectedPrinterMap?.Id;
                // Clearing the selection first also empties the two editors through the setter, so
                // they never point at refs that are about to be removed.
                SelectedPrinterMap = null;
                PrinterRefs.Clear();
                foreach (var r in await _db.GetPrinterRefsAsync()) PrinterRefs.Add(r);
                TemplateRefs.Clear();
                foreach (var t in await _db.GetPrinterTemplatesAsync()) TemplateRefs.Add(t);
                PrinterMaps.Clear();
                foreach (var m in await _db.GetPrinterMapsAsync()) PrinterMaps.Add(m);
                // If the remembered row no longer exists, the selection stays null and the editors
                // stay empty.
                if (keep is int k) SelectedPrinterMap = PrinterMaps.FirstOrDefault(m => m.Id == k);
                Status = $"{PrinterMaps.Count} yazdırma yönlendirmesi.";
            }, "Yazdırma yönlendirmeleri yüklenemedi");
        }

        /// <summary>
        /// Needs a selected routing row and both editors filled; otherwise it returns silently.
        /// </summary>
        private async Task SaveMapAsync()
        {
            if (SelectedPrinterMap is not { } map || MapPrinter is not { } pr || MapTemplate is not { } tp) return;
            // Picking the same printer and template that are already stored is reported and
            // skipped.
            if (pr.Id == map.PrinterId && tp.Id == map.TemplateId) { Status = "Yönlendirme zaten aynı."; return; }
            await Run(async () =>
            {
                await _db.UpdatePrinterMapAsync(map.Id, pr.Id, tp.Id);
                AuditLog.Write("Yazdırma yönlendirmesi değiştirildi",
                    $"{map.Display}: {map.PrinterName} / {map.TemplateName} → {pr.Name} / {tp.Name}",
                    true, UndoKinds.PrinterMap, new PrinterMapUndo(map.Id, map.PrinterId, map.TemplateId, pr.Id, tp.Id));
                // LoadRoutingAsync re-finds the selection by Id, so the editors show the values
                // just saved.
                await LoadRoutingAsync();
                // map is the object captured before the reload, so its Display text is still
                // available here.
                Status = $"✓ Yönlendirme kaydedildi: {map.Display} → {pr.Name} / {tp.Name}. " + await CacheNoteAsync();
            }, "Yönlendirme kaydedilemedi");
        }

        /// <summary>
        /// Runs synchronously outside Run; any exception from the test print is turned into a
        /// status message instead of propagating.
        /// </summary>
        private void TestPrintSelected()
        {
            var name = SelectedWindowsPrinter;
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                TestPrint.Print(name);
                Status = $"✓ Test sayfası gönderildi: {name}";
            }
            catch (Exception ex) { Status = "Test sayfası yazdırılamadı: " + ex.Message; }
        }

        // Pasife alınan ürünler
        public OffMenuProduct SelectedOffMenu { get => _selectedOffMenu; set { if (SetProperty(ref _selectedOffMenu, value)) ReAddToMenuCommand.NotifyCanExecuteChanged(); } }
        /// <summary>
        /// Re-adding needs both a product and a target category, so either change re-evaluates the
        /// command.
        /// </summary>
        public Category ReAddCategory { get => _reAddCategory; set { if (SetProperty(ref _reAddCategory, value)) ReAddToMenuCommand.NotifyCanExecuteChanged(); } }

        /// <summary>Hiçbir menüde butonu olmayan ürünleri yükler.</summary>
        public async Task LoadOffMenuAsync()
        {
            // Lists products that have no button on any menu; the count also feeds the overview.
            await Run(async () =>
            {
                OffMenu.Clear();
                foreach (var p in await _db.GetOffMenuProductsAsync()) OffMenu.Add(p);
                // OffMenuCount is kept in step with the list; RefreshOverviewExtrasAsync sets it
                // as well.
                OffMenuCount = OffMenu.Count;
                Status = $"Menüde olmayan {OffMenu.Count} ürün.";
            }, "Menü dışı ürünler okunamadı");
        }

        private async Task ReAddToMenuAsync()
        {
            if (SelectedOffMenu is not { } p || ReAddCategory is not { } c) return;
            await Run(async () =>
            {
                // A new screen-menu button for the product is created in the chosen category.
                await _db.AddScreenMenuItemAsync(c.Id, p.ItemId);
                // The payload pairs the product with the category, so undo can find the button
                // that was added.
                AuditLog.Write("Ürün menüye geri eklendi", $"\"{p.Name}\" → {c.Name}", true, "menuAdded", new MenuAddUndo(p.ItemId, c.Id));
                // Both lists are reloaded, because the product now appears in the menu and leaves
                // the off-menu list.
                await ReloadMenuAsync();
                await LoadOffMenuAsync();
                Status = $"\"{p.Name}\" \"{c.Name}\" kategorisine eklendi. " + await CacheNoteAsync();
            }, "Menüye eklenemedi");
        }

        // Veri aktarım
        public string ImportFile { get => _importFile; set => SetProperty(ref _importFile, value); }
        public string ImportSummary { get => _importSummary; set => SetProperty(ref _importSummary, value); }

        /// <summary>
        /// Exports Products, the rows loaded for the selected menu, so the grid's search filter
        /// does not narrow the file.
        /// </summary>
        private void ExportCsv()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "fiyatlar.csv" };
            // A cancelled dialog returns without changing Status.
            if (dlg.ShowDialog() != true) return;
            try
            {
                CsvPrices.Export(Products, dlg.FileName);
                Status = $"{Products.Count} satır dışa aktarıldı → {dlg.FileName}";
            }
            catch (Exception ex) { Status = "Dışa aktarılamadı: " + ex.Message; }
        }

        /// <summary>
        /// Reads the chosen file into a preview that is compared with a copy of the loaded
        /// products; nothing is written yet.
        /// </summary>
        private void ImportCsv()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV (*.csv;*.txt)|*.csv;*.txt|Tüm dosyalar|*.*" };
            if (dlg.ShowDialog() != true) return;
            ImportFile = dlg.FileName;
            // The preview is cleared before reading, so a failed read leaves it empty rather than
            // showing the previous file.
            ImportPreview.Clear();
            try
            {
                foreach (var r in CsvPrices.Preview(dlg.FileName, Products.ToList())) ImportPreview.Add(r);
                ImportSummary = $"{ImportPreview.Count} satır okundu · {ImportPreview.Count(r => r.WillApply)} fiyat güncellenecek.";
            }
            catch (Exception ex) { ImportSummary = "Dosya okunamadı: " + ex.Message; }
            // This runs after both success and failure, so the apply button always matches the
            // current preview.
            ApplyImportCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Applies only preview rows marked WillApply, after confirmation and the automatic-backup
        /// step.
        /// </summary>
        private async Task ApplyImportAsync()
        {
            var rows = ImportPreview.Where(r => r.WillApply).ToList();
            if (rows.Count == 0) return;
            if (MessageBox.Show($"{rows.Count} fiyat CSV dosyasındaki değerle güncellensin mi?",
                "CSV fiyat aktarımı", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            if (!await EnsureBackupAsync("CSV fiyat aktarımı")) return;
            await Run(async () =>
            {
                // New is assumed to hold a value on every WillApply row, and the ! operator relies
                // on that.
                var items = rows.Select(r => (PortionId: r.PortionId, Price: r.New!.Value)).ToList();
                // The untagged prices are read first, so undo can also remove a price that did
                // not exist before; a portion listed twice keeps the last price, as the write does.
                var olds = await _db.GetNormalPricesAsync(items.Select(i => i.PortionId));
                int n = await _db.ApplyPortionPricesAsync(items);
                // Example: items [(5, 10), (5, 12)] give one PriceUndo(5, olds[5], 12); olds must
                // contain every portion id, or the indexer throws.
                var undo = items.GroupBy(i => i.PortionId).Select(g => new PriceUndo(g.Key, olds[g.Key], g.Last().Price)).ToList();
                // Only the file name, not the full path, goes into the log text.
                AuditLog.Write("CSV ile fiyat aktarıldı", $"{n} fiyat · {System.IO.Path.GetFileName(ImportFile)}", true, "prices", undo);
                // Emptying the preview and re-evaluating the command keeps the same file from
                // being applied twice.
                ImportPreview.Clear();
                ImportSummary = $"{n} fiyat uygulandı.";
                ApplyImportCommand.NotifyCanExecuteChanged();
                await ReloadMenuAsync();
                Status = $"{n} fiyat CSV'den güncellendi (geri alınabilir). " + await CacheNoteAsync();
            }, "CSV uygulanamadı");
        }

        // Ayarlar / geçmiş
        public bool AutoBackup { get => _cfg.AutoBackupBeforeRisky; set { if (_cfg.AutoBackupBeforeRisky != value) { _cfg.AutoBackupBeforeRisky = value; ConfigStore.Save(_cfg); OnPropertyChanged(); } } }
        /// <summary>
        /// Undo needs a selected history entry, so selection changes re-evaluate the command.
        /// </summary>
        public AuditEntry SelectedHistory { get => _selectedHistory; set { if (SetProperty(ref _selectedHistory, value)) UndoSelectedCommand.NotifyCanExecuteChanged(); } }
        /// <summary>
        /// Each change of the search text re-runs the filter on the history view.
        /// </summary>
        public string HistorySearch { get => _historySearch; set { if (SetProperty(ref _historySearch, value)) HistoryView.Refresh(); } }
        public string HistoryFile => AuditLog.FilePath;

        // ---------------- yardımcılar ----------------

        private static NamedRef? FindRef(IEnumerable<NamedRef> list, int id)
        {
            // Returns the first ref with a matching Id, or null when none matches.
            foreach (var r in list) if (r.Id == id) return r;
            return null;
        }

        /// <summary>
        /// Items that are not Product are hidden. Blank search text shows every product.
        /// </summary>
        private bool FilterProduct(object o)
        {
            if (o is not Product p) return false;
            if (string.IsNullOrWhiteSpace(_search)) return true;
            // The search text is trimmed and matched as a case-insensitive substring of name,
            // category or barcode.
            var s = _search.Trim();
            return p.Name.Contains(s, StringComparison.OrdinalIgnoreCase)
                || p.Category.Contains(s, StringComparison.OrdinalIgnoreCase)
                || p.Barcode.Contains(s, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hides anything that is not an AuditEntry. Action, Detail and User are matched ignoring
        /// case; TimeText uses the ordinal, case-sensitive Contains.
        /// </summary>
        private bool FilterHistory(object o)
        {
            if (o is not AuditEntry e) return false;
            if (string.IsNullOrWhiteSpace(_historySearch)) return true;
            var s = _historySearch.Trim();
            return e.Action.Contains(s, StringComparison.OrdinalIgnoreCase)
                || e.Detail.Contains(s, StringComparison.OrdinalIgnoreCase)
                || e.User.Contains(s, StringComparison.OrdinalIgnoreCase)
                || e.TimeText.Contains(s);
        }

        /// <summary>
        /// Startup sequence. Menus come first because ReloadMenuAsync reads the selected menu. The
        /// overview comes next because it supplies the database name for the audit log. The extras
        /// load last.
        /// </summary>
        public async Task InitAsync()
        {
            Busy = true;
            Status = "Yükleniyor…";
            try
            {
                ScreenMenus.Clear();
                // Id 0 is the "all menus" entry, which ReloadMenuAsync turns into a null menu
                // filter.
                ScreenMenus.Add(new ScreenMenu { Id = 0, Name = "Tüm menüler" });
                foreach (var m in await _db.GetScreenMenusAsync()) ScreenMenus.Add(m);
                // Setting the backing field skips the SelectedMenu setter, and the change is
                // announced by hand on the next line.
                _selectedMenu = ScreenMenus[0];
                OnPropertyChanged(nameof(SelectedMenu));

                Overview = await _db.GetOverviewAsync();
                // The audit log's database is set before the reload and before any later entry is
                // written.
                AuditLog.Database = Overview.Database;
                await ReloadMenuAsync();

                await RefreshOverviewExtrasAsync();
            }
            catch (Exception ex) { Status = "Hata: " + ex.Message; }
            finally { Busy = false; }
        }

        /// <summary>
        /// Three independent refreshes: last backup, last logged action and off-menu count. A
        /// failure in one leaves the others running.
        /// </summary>
        private async Task RefreshOverviewExtrasAsync()
        {
            try
            {
                // Only one backup entry is requested; an empty result means no backup is on
                // record.
                var last = (await _db.GetBackupsAsync(1)).FirstOrDefault();
                LastBackupText = last == null ? "Hiç yedek alınmamış" : $"{last.FinishedText} · {last.SizeText}";
            }
            catch { LastBackupText = "Okunamadı (msdb erişimi yok)"; }

            var la = AuditLog.Last();
            // With no log entry yet, a placeholder is shown.
            LastActionText = la == null ? "Henüz işlem yok" : $"{la.TimeText} · {la.Action}";

            try
            {
                // If this fails, the previous OffMenuCount is kept.
                OffMenuCount = (await _db.GetOffMenuProductsAsync()).Count;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds products, categories and bulk targets for the selected menu, keeping the user's
        /// category choices where they still exist.
        /// </summary>
        private async Task ReloadMenuAsync()
        {
            Busy = true;
            try
            {
                // The "all menus" entry (Id 0) or no selection becomes null, meaning no menu
                // filter.
                int? mid = (_selectedMenu != null && _selectedMenu.Id != 0) ? _selectedMenu.Id : null;
                Products.Clear();
                foreach (var p in await _db.GetProductsAsync(mid, null)) Products.Add(p);
                // Refresh re-applies the current filter and sort to the rebuilt product list.
                ProductsView.Refresh();

                // The bound boxes lose their items when the list is rebuilt, so the choices are
                // kept by Id.
                int? addId = SelectedAddCategory?.Id, bulkId = BulkProductCategory?.Id, reAddId = ReAddCategory?.Id;
                Categories.Clear();
                foreach (var c in await _db.GetCategoriesAsync(mid)) Categories.Add(c);
                BulkTargets.Clear();
                // Id 0 is the whole-menu target that BulkCategoryId maps to no category.
                BulkTargets.Add(new Category { Id = 0, Name = "★ Tüm menü (tüm kategoriler)" });
                foreach (var c in Categories) BulkTargets.Add(c);
                // The backing field is set directly, so the SelectedBulkTarget setter does not
                // start LoadBulkScopeAsync during the reload.
                _selectedBulkTarget = BulkTargets[0];
                OnPropertyChanged(nameof(SelectedBulkTarget));

                // A reload keeps a choice the user already made; the first category is the default.
                SelectedAddCategory = Categories.FirstOrDefault(c => c.Id == addId) ?? Categories.FirstOrDefault();
                BulkProductCategory = Categories.FirstOrDefault(c => c.Id == bulkId) ?? Categories.FirstOrDefault();
                ReAddCategory = Categories.FirstOrDefault(c => c.Id == reAddId) ?? Categories.FirstOrDefault();

                Status = $"{Products.Count} satır · {Categories.Count} kategori yüklendi.";
            }
            catch (Exception ex) { Status = "Hata: " + ex.Message; }
            finally { Busy = false; }
        }

        /// <summary>Riskli bir işlemden önce otomatik yedek. Başarısız olursa yine de devam edilsin mi ister.</summary>
        public async Task<bool> EnsureBackupAsync(string reason)
        {
            // With automatic backup turned off, the caller goes ahead straight away.
            if (!_cfg.AutoBackupBeforeRisky) return true;
            // Within the cooldown no new backup is taken. Example: cooldown 10 and the last backup
            // 4 minutes ago gives 4 < 10, so it returns true. A negative setting is treated as 0.
            if ((DateTime.Now - _lastAutoBackup).TotalMinutes < Math.Max(0, _cfg.AutoBackupCooldownMinutes)) return true;
            Status = "Güvenlik yedeği alınıyor…";
            try
            {
                var file = await _db.BackupAsync("Otomatik: " + reason);
                // The timestamp is updated only after a successful backup, so a failed attempt
                // does not start the cooldown.
                _lastAutoBackup = DateTime.Now;
                AuditLog.Write("Otomatik yedek", reason + " öncesi → " + file, true);
                return true;
            }
            catch (Exception ex)
            {
                // The exception is turned into a readable message for both the log and the dialog.
                var msg = SambaDb.FriendlyBackupError(ex);
                AuditLog.Write("Otomatik yedek", reason + " öncesi yedek alınamadı: " + msg, false);
                // Yes lets the risky step go ahead without a backup; No makes the caller stop.
                return MessageBox.Show(
                    "İşlemden önce güvenlik yedeği alınamadı:\n\n" + msg +
                    "\n\nYedeksiz devam edilsin mi? (İşlem yine de geri alınabilir.)",
                    "Yedek alınamadı", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            }
        }

        /// <summary>"Şimdi yedekle": tam yedek alır, listeyi ve genel bakıştaki son yedeği yeniler.</summary>
        private async Task BackupNowAsync()
        {
            // A manual backup ignores the automatic-backup setting and cooldown and never touches
            // _lastAutoBackup.
            Busy = true;
            Status = "Yedek alınıyor…";
            try
            {
                var file = await _db.BackupAsync("Elle alınan yedek");
                AuditLog.Write("Yedek alındı", file, false);
                // The backup list and the overview's last-backup text are both refreshed, so the
                // new file shows up in both places.
                await LoadBackupsAsync();
                await RefreshOverviewExtrasAsync();
                Status = "✓ Yedek alındı: " + file;
            }
            catch (Exception ex) { Status = "Yedek alınamadı: " + SambaDb.FriendlyBackupError(ex); }
            finally { Busy = false; }
        }

        /// <summary>Bu veritabanının yedeklerini SQL Server yedek geçmişinden listeler.</summary>
        public async Task LoadBackupsAsync()
            => await Run(async () =>
            {
                // The list is cleared and refilled; a failure is reported through Run with the
                // msdb message.
                Backups.Clear();
                foreach (var b in await _db.GetBackupsAsync()) Backups.Add(b);
            }, "Yedek listesi okunamadı (msdb erişimi yok)");

        /// <summary>
        /// Formats with group separators and two decimals using the TR format provider, then adds
        /// the lira sign.
        /// </summary>
        private static string Money(decimal v) => v.ToString("#,##0.00", TR) + " ₺";

        // ---------------- fiyat düzenleme ----------------

        private async Task SavePriceAsync()
        {
            // Saves the edited price for the selected product's portion after validation and
            // confirmation.
            if (SelectedProduct is not { } p) return;
            if (!TryParsePrice(PriceEdit, out var np)) { Status = "Geçersiz fiyat. Örnek: 25,50"; return; }
            // A price equal to the current one is reported and not written.
            if (np == p.Price) { Status = "Fiyat zaten aynı."; return; }

            if (MessageBox.Show($"\"{p.Name}\" ({p.PortionText})\n{p.PriceText}  →  {Money(np)}\n\nKaydedilsin mi?",
                "Fiyat güncelle", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            await Run(async () =>
            {
                // The call returns the previous price, or null when the portion had none; that
                // value goes into both the log and the undo payload.
                var old = await _db.UpdatePlainPriceAsync(p.PortionId, np, default);
                AuditLog.Write("Fiyat değiştirildi", $"{p.Name} ({p.PortionText}): {(old.HasValue ? Money(old.Value) : "fiyat yoktu")} → {Money(np)}",
                    true, "prices", new List<PriceUndo> { new PriceUndo(p.PortionId, old, np) });
                await ReloadMenuAsync();
                Status = $"Fiyat güncellendi ({(old.HasValue ? old.Value.ToString("0.00") : "yoktu")} → {np:0.00}). " + await CacheNoteAsync();
            }, "Fiyat güncellenemedi");
        }

        // ---------------- çoklu porsiyon ----------------

        private async Task LoadPortionsAsync(Product? p)
        {
            // Ids marked for deletion belong to the previously loaded product, so they are dropped
            // before loading another.
            _deletedPortionIds.Clear();
            Portions.Clear();
            SelectedPortion = null;
            // With no product, the portion editor stays empty.
            if (p is null) return;
            await Run(async () =>
            {
                foreach (var (pid, pname, mult, price) in await _db.GetPortionsAsync(p.ItemId))
                    Portions.Add(new PortionEdit { Id = pid, Name = pname, Multiplier = mult, Price = price });
            }, "Porsiyonlar yüklenemedi");
        }

        private void AddPortion()
        {
            // Id 0 marks a portion not yet in the database. The first portion of an empty list is
            // named "Normal", and later ones start blank.
            var pe = new PortionEdit { Id = 0, Name = Portions.Count == 0 ? "Normal" : "", Multiplier = 1, Price = 0m };
            Portions.Add(pe);
            SelectedPortion = pe;
        }

        private void DeletePortion()
        {
            if (SelectedPortion is not { } pe) return;
            // The last portion cannot be removed, because a product needs at least one.
            if (Portions.Count <= 1) { Status = "Üründe en az bir porsiyon kalmalı."; return; }
            // Only stored portions (Id > 0) are remembered for deletion on save; a new unsaved one
            // is simply dropped from the list.
            if (pe.Id > 0) _deletedPortionIds.Add(pe.Id);
            Portions.Remove(pe);
            SelectedPortion = null;
        }

        // ---------------- ürün düzenleme (ad + barkod + porsiyonlar) ----------------

        private async Task SaveProductAsync()
        {
            if (SelectedProduct is not { } p) return;

            var name = (ProductNameEdit ?? "").Trim();
            if (name.Length == 0) { Status = "Ürün adı boş olamaz."; return; }
            // Portions with a blank name do not count towards the required one.
            if (Portions.Count(x => !string.IsNullOrWhiteSpace(x.Name)) == 0) { Status = "En az bir porsiyon olmalı."; return; }
            // Duplicates are found on trimmed names, ignoring case under the current culture.
            // Example: "Büyük" and "büyük " are reported as "Büyük".
            var dup = Portions.Where(x => !string.IsNullOrWhiteSpace(x.Name)).GroupBy(x => x.Name.Trim(), StringComparer.CurrentCultureIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dup.Count > 0) { Status = "Aynı adda iki porsiyon olamaz: " + string.Join(", ", dup); return; }

            // The product id is kept in a local, because the reload below replaces
            // SelectedProduct.
            int keepId = p.ItemId;
            await Run(async () =>
            {
                // The snapshot is taken before any change, so its Name is the old name used in the
                // log and for undo.
                var snap = await _db.SnapshotProductEditAsync(keepId, name);

                // Portions go first: their open-ticket check may refuse, and then nothing is saved.
                await _db.SavePortionsAsync(keepId,
                    Portions.Select(x => (x.Id, x.Name, x.Multiplier, x.Price)),
                    _deletedPortionIds.ToList());
                // Name, group code and barcode are written only after the portions were accepted.
                await _db.UpdateProductAsync(keepId, name, p.GroupCode, ProductBarcodeEdit);

                // The summary text is built before the reload replaces the Portions collection.
                var pText = string.Join(", ", Portions.Select(x => x.Name + " " + Money(x.Price)));
                // Counted now: the reload below replaces the portions.
                var portionCount = Portions.Count;
                AuditLog.Write("Ürün düzenlendi",
                    $"\"{snap.Name}\" → \"{name}\" · barkod: {ProductBarcodeEdit} · porsiyonlar: {pText}",
                    true, "productEdit", snap);

                await ReloadMenuAsync();
                // The saved product is selected again by ItemId; if several rows share it, the
                // first is chosen.
                foreach (var q in Products)
                    if (q.ItemId == keepId) { SelectedProduct = q; break; }
                Status = $"Kaydedildi → \"{name}\" ({portionCount} porsiyon). " + await CacheNoteAsync();
            }, "Kaydedilemedi");
        }

        // ---------------- ürün ekleme / taşıma / çift buton ----------------

        private async Task AddProductAsync()
        {
            if (SelectedAddCategory is not { } cat) return;
            var name = (NewProductName ?? "").Trim();
            // A blank price means 0; text that does not parse stops with an example of the
            // accepted format.
            decimal price = 0;
            if (!string.IsNullOrWhiteSpace(NewProductPrice) && !TryParsePrice(NewProductPrice, out price))
            { Status = "Geçersiz fiyat. Örnek: 25,50"; return; }
            await Run(async () =>
            {
                var id = await _db.AddProductAsync(cat.Id, name, price);
                // The id is logged as a one-item list under the same kind the bulk add uses.
                AuditLog.Write("Ürün eklendi", $"\"{name}\" · {Money(price)} → {cat.Name}", true, "productsAdded", new List<int> { id });
                NewProductName = "";
                NewProductPrice = "";
                await ReloadMenuAsync();
                Status = $"\"{name}\" eklendi → {cat.Name}. " + await CacheNoteAsync();
            }, "Ürün eklenemedi");
        }

        /// <summary>Her satır bir ürün: "Ad;Fiyat" ya da "Ad[Tab]Fiyat" (Excel'den yapıştırma); fiyatsız satır 0 ₺.</summary>
        private async Task AddProductsBulkAsync()
        {
            if (BulkProductCategory is not { } cat) return;
            var items = new List<(string Name, decimal Price)>();
            // Lines are split on '\n', and Trim removes a trailing '\r' from Windows line endings.
            foreach (var raw in (BulkProductText ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                var name = line;
                decimal price = 0;
                // The last tab or semicolon splits the line, so earlier separators stay in the
                // name. Example: "Çay;Büyük;12,50" gives name "Çay;Büyük" and price text "12,50".
                var cut = line.LastIndexOfAny(new[] { '\t', ';' });
                if (cut >= 0)
                {
                    name = line[..cut].Trim();
                    var pt = line[(cut + 1)..].Trim();
                    // One unreadable price aborts the whole batch before anything is saved.
                    if (pt.Length > 0 && !TryParsePrice(pt, out price)) { Status = "Fiyat okunamadı: " + line; return; }
                }
                // Lines whose name part is empty, such as ";5", are skipped.
                if (name.Length > 0) items.Add((name, price));
            }
            if (items.Count == 0) { Status = "Eklenecek ürün yok: her satıra bir ürün yazın (Ad;Fiyat)."; return; }
            await Run(async () =>
            {
                // The returned ids become the undo payload, so undo removes exactly the products
                // created here.
                var ids = await _db.AddProductsBulkAsync(cat.Id, items);
                AuditLog.Write("Ürünler eklendi (toplu)", $"{ids.Count} ürün → {cat.Name}: " + string.Join(", ", items.Select(i => i.Name)),
                    true, "productsAdded", ids);
                BulkProductText = "";
                await ReloadMenuAsync();
                Status = $"{ids.Count} ürün eklendi → {cat.Name}. " + await CacheNoteAsync();
            }, "Ürünler eklenemedi");
        }

        private async Task MoveProductAsync()
        {
            if (SelectedProduct is not { } p || MoveTargetCategory is not { } target) return;
            // Moving a product to its own category is reported and skipped.
            if (target.Id == p.CategoryId) { Status = "Ürün zaten bu kategoride."; return; }
            await Run(async () =>
            {
                // The move returns its own undo payload, which is logged as it is.
                var undo = await _db.MoveScreenItemAsync(p.ScreenMenuItemId, target.Id);
                AuditLog.Write("Ürün taşındı", $"\"{p.Name}\": {p.Category} → {target.Name}", true, "moveItem", undo);
                await ReloadMenuAsync();
                Status = $"\"{p.Name}\" → {target.Name} taşındı. " + await CacheNoteAsync();
            }, "Ürün taşınamadı");
        }

        private async Task FixDuplicatesAsync()
        {
            await Run(async () =>
            {
                // The snapshot is taken before asking, and it doubles as the count shown in the
                // confirmation.
                var snap = await _db.SnapshotDuplicateScreenItemsAsync();
                // This return leaves only the lambda; nothing is deleted or logged.
                if (snap.Count == 0) { Status = "Aynı kategoride çift menü butonu yok."; return; }
                if (MessageBox.Show($"Aynı kategoride birden çok kez duran {snap.Count} menü butonu silinsin mi?\n\nHer üründen ilk buton kalır.",
                    "Çift butonlar", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                var n = await _db.FixDuplicateScreenItemsAsync();
                AuditLog.Write("Çift menü butonları silindi", $"{n} buton", true, "restoreRows", snap);
                await ReloadMenuAsync();
                Status = $"{n} çift menü butonu silindi. " + await CacheNoteAsync();
            }, "Çift butonlar silinemedi");
        }

        private async Task DeleteProductAsync()
        {
            if (SelectedProduct is not { } p) return;
            await DeleteOrHideAsync(new List<int> { p.ItemId }, $"\"{p.Name}\"");
        }

        /// <summary>Seçili/işaretli ürünleri toplu siler veya pasife alır.</summary>
        public async Task DeleteByIdsAsync(List<int> ids)
        {
            // Duplicates are removed, so the "N ürün" label and the checks count each product
            // once.
            ids = ids.Distinct().ToList();
            if (ids.Count == 0) { Status = "Silmek için satırları seçin (Ctrl ile çoklu) ya da kutucukları işaretleyin."; return; }
            await DeleteOrHideAsync(ids, $"{ids.Count} ürün");
        }

        private async Task DeleteOrHideAsync(List<int> ids, string label)
        {
            var open = new List<(int Id, string Name, int Count)>();
            // If the open-ticket check fails, the list stays empty and the flow goes on as if no
            // product were on an open ticket.
            try { open = await _db.GetOpenTicketUsageAsync(ids); } catch { }
            // A product on an open ticket is never deleted here: Yes hides every given product,
            // and any other answer does nothing.
            if (open.Count > 0)
            {
                // Only the first eight affected products are listed, to keep the dialog short.
                var detail = string.Join("\n", open.Take(8).Select(o => $"  • {o.Name} ({o.Count} sipariş)"));
                var answer = MessageBox.Show(
                    $"Şu an AÇIK adisyonda olan ürün var:\n\n{detail}\n\nAçık adisyondaki ürün silinemez; SambaPOS o adisyonu hesaplarken hataya düşer.\n\nBunun yerine menüden kaldırılsın mı (pasife al)? Ürün POS'ta görünmez, açık adisyon etkilenmez; adisyon kapandıktan sonra isterseniz silebilirsiniz.",
                    "Ürün açık adisyonda", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer == MessageBoxResult.Yes) await HideProductsAsync(ids, label);
                return;
            }
            int sold = 0;
            // The sales counts are added up per product; if a call fails partway, the sum so far
            // is kept and only the general question is asked.
            try { foreach (var id in ids) sold += await _db.GetOrderCountAsync(id); }
            catch { /* POS veritabanına erişilemiyorsa sadece genel onay sorulur */ }
            // The meaning of Yes and No swaps: with past sales Yes hides, and without sales Yes
            // deletes.
            var msg = sold > 0
                ? $"{label} için geçmişte {sold} satış satırı var.\n\n" +
                  "Öneri: SİLMEK yerine MENÜDEN KALDIRIN (pasife alın): ürün POS'ta görünmez, satış raporları bozulmaz, istediğiniz zaman geri eklenir.\n\n" +
                  "Evet = Menüden kaldır (önerilen)\nHayır = Yine de tamamen sil\nİptal = Vazgeç"
                : $"{label} TAMAMEN silinsin mi?\n\nFiyat, porsiyon ve menü butonu da silinir.\n\n" +
                  "Evet = Tamamen sil\nHayır = Silme, sadece menüden kaldır (pasife al)\nİptal = Vazgeç";
            var ans = MessageBox.Show(msg, "Ürün sil", MessageBoxButton.YesNoCancel,
                sold > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question);
            if (ans == MessageBoxResult.Cancel) return;
            // Example: sold 3 with Yes hides, and sold 0 with No hides; sold 3 with No, or sold 0
            // with Yes, goes on to full deletion.
            if ((sold > 0 && ans == MessageBoxResult.Yes) || (sold == 0 && ans == MessageBoxResult.No))
            { await HideProductsAsync(ids, label); return; }
            // The automatic backup is needed only on the full-delete path; hiding skips it.
            if (!await EnsureBackupAsync(label + " silme")) return;

            await Run(async () =>
            {
                var snap = await _db.SnapshotProductsAsync(ids);
                // Names for the log are taken from the snapshot rows of the MenuItems table, so
                // they show what was actually removed.
                var names = string.Join(", ", snap.Where(s => s.Table == "MenuItems").Select(s => Convert.ToString(s.Get("Name"))));
                var n = await _db.DeleteProductsBulkAsync(ids);
                AuditLog.Write("Ürün silindi", $"{n} ürün: {names}", true, "restoreRows", snap);
                await ReloadMenuAsync();
                Status = $"{n} ürün silindi (Geri Al ile geri getirilebilir). " + await CacheNoteAsync();
            }, "Silme başarısız");
        }

        // ---------------- pasife al / geri al ----------------

        private async Task HideSelectedProductAsync()
        {
            // Hides the selected product after its own confirmation; this path skips the
            // open-ticket and sales checks.
            if (SelectedProduct is not { } p) return;
            if (MessageBox.Show(
                $"\"{p.Name}\" menüden kaldırılsın mı (pasife al)?\n\nÜrün, fiyatları ve satış geçmişi silinmez; POS'ta görünmez. \"Pasif Ürünler\" ekranından geri eklenebilir.",
                "Pasife al", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            await HideProductsAsync(new List<int> { p.ItemId }, $"\"{p.Name}\"");
        }

        /// <summary>Seçili/işaretli ürünleri onay alıp menüden kaldırır (pasife alır).</summary>
        public async Task HideByIdsAsync(List<int> ids)
        {
            // Duplicates are removed, so the confirmation count matches the distinct products that
            // will be hidden.
            ids = ids.Distinct().ToList();
            if (ids.Count == 0) { Status = "Gizlemek için satırları seçin (Ctrl ile çoklu) ya da kutucukları işaretleyin."; return; }
            if (MessageBox.Show(
                $"{ids.Count} ürün menüden kaldırılsın mı (pasife al)?\n\nÜrünler, fiyatları ve satış geçmişi silinmez; POS'ta görünmez. \"Pasif Ürünler\" ekranından geri eklenebilir.",
                "Pasife al", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            await HideProductsAsync(ids, $"{ids.Count} ürün");
        }

        /// <summary>
        /// Only the screen-menu buttons are removed; their snapshot is logged as "restoreRows" so undo
        /// puts them back.
        /// </summary>
        private async Task HideProductsAsync(List<int> ids, string label)
        {
            await Run(async () =>
            {
                // The screen buttons are snapshotted before removal; the returned count n is the
                // number of buttons removed, not products.
                var snap = await _db.SnapshotScreenItemsAsync(ids);
                var n = await _db.RemoveFromMenuAsync(ids);
                AuditLog.Write("Ürün menüden kaldırıldı", $"{label}: {n} menü butonu", true, "restoreRows", snap);
                await ReloadMenuAsync();
                Status = $"{label} menüden kaldırıldı (pasife alındı; Geri Al ile geri getirilebilir). " + await CacheNoteAsync();
            }, "Pasife alınamadı");
        }
    }
}
