/*
 * Drives the main window of a business-card reader: it loads the window markup, wires buttons,
 * mouse and keys to async handlers, and keeps one shared busy flag that every entry point checks
 * while recognition or file work runs. A single card goes through Read into six editable fields
 * and is appended to a file by Save. Multi-card scans, PDFs, camera batches and imported address
 * books go through ShowSheetPage instead, where frames are kept per page. ReadTable then turns
 * those frames into ReviewRow entries in a grid for editing, duplicate merging and one combined
 * save. SheetPanel, TablePanel and ContactPanel are switched by visibility, and SelectingRegions
 * and TableVisible read that visibility back as mode state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using RotateFlipType = System.Drawing.RotateFlipType;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using Window = System.Windows.Window;

namespace Wizytownik
{
    internal sealed class Editor
    {
        /// <summary>
        /// Window built from the embedded markup; every named control is looked up on it through
        /// Find, so control names here must match the markup.
        /// </summary>
        public readonly Window Window;
        /// <summary>
        /// The six contact boxes in the order First, Last, Company, Phone, Address, Email.
        /// SetFields copies Contact.Fields into them by position, so this order has to match that
        /// array.
        /// </summary>
        private readonly TextBox[] fields;
        private readonly TextBlock status;
        /// <summary>
        /// Full-size bitmap of the single card on screen, owned by the editor: Read disposes the
        /// old one before taking a new one, ClearContact drops it, and Closed disposes whatever is
        /// left.
        /// </summary>
        private Bitmap image;
        private string contactPath;
        /// <summary>
        /// True while an async operation runs. Controls disables inputs from it and most handlers
        /// return early when it is set, so every path that sets it resets it in a finally.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Raised only while SetFields writes the boxes, so the TextChanged handler can tell
        /// program fills from typing.
        /// </summary>
        private bool settingFields;
        /// <summary>
        /// Set when the user types after the last program fill; MayDiscard uses it to decide
        /// whether replacing the fields needs a confirmation.
        /// </summary>
        private bool edited;
        private bool cropMode;
        /// <summary>
        /// Mouse-down point of a crop drag in PreviewArea coordinates; null when no crop drag is in
        /// progress.
        /// </summary>
        private Point? start;

        internal Editor() {
            // The markup comes from an embedded resource stream, which is disposed in the finally
            // even when XamlReader.Load throws.
            var xaml = typeof(Editor).Assembly.GetManifestResourceStream("Main.xaml");
            try { Window = (Window)System.Windows.Markup.XamlReader.Load(xaml); }
            finally { if (xaml != null) xaml.Dispose(); }
            Window.Title = "Wizytownik 1.009.000";
            Find<Button>("AboutButton").Click += (s, e) => Release.CreateAbout(Window).ShowDialog();
            // Find is used as a method group, so each name maps to the text box with that name; a
            // name missing from the markup gives a null entry.
            fields = new[] { "First", "Last", "Company", "Phone", "Address", "Email" }.Select(Find<TextBox>).ToArray();
            status = Find<TextBlock>("Status");
            // Only typing marks the contact as edited, because SetFields raises settingFields
            // first. Controls runs on every change so Save becomes enabled once any field has
            // text.
            foreach (var field in fields) field.TextChanged += (s, e) => { if (!settingFields) edited = true; Controls(); };
            Find<Button>("OpenButton").Click += async (s, e) => await Open();
            Find<Button>("CameraButton").Click += async (s, e) => await Camera();
            Find<Button>("ScanButton").Click += async (s, e) => await Scan();
            Find<Button>("RotateButton").Click += async (s, e) => await Rotate();
            Find<Button>("CropButton").Click += (s, e) => ToggleCrop();
            Find<Button>("SaveButton").Click += (s, e) => Save();
            Find<Button>("FileButton").Click += (s, e) => ChooseFile();
            var previewArea = Find<Grid>("PreviewArea");
            previewArea.MouseLeftButtonDown += StartCrop;
            previewArea.MouseMove += MoveCrop;
            previewArea.MouseLeftButtonUp += FinishCrop;
            // When capture is lost, the pending crop start is dropped and the selection hidden, so
            // a later mouse-up cannot finish a stale drag.
            previewArea.LostMouseCapture += delegate { start = null; Find<System.Windows.Shapes.Rectangle>("Selection").Visibility = Visibility.Collapsed; };
            // Escape cancels crop mode before the busy check, so it also works while work is
            // running. Ctrl shortcuts run only when idle and with Ctrl alone held.
            Window.PreviewKeyDown += async (sender, e) => {
                if (e.Key == Key.Escape && cropMode) { EndCrop(); status.Text = "Anulowano przycinanie."; e.Handled = true; }
                if (busy || Keyboard.Modifiers != ModifierKeys.Control) return;
                if (e.Key == Key.O) { e.Handled = true; await Open(); }
                // Ctrl+S saves the whole table while it is shown. Otherwise it saves the single
                // contact, but only when the fields hold data and the frame editor is hidden.
                if (e.Key == Key.S && TableVisible) { e.Handled = true; SaveTable(); }
                else if (e.Key == Key.S && HasData() && !SelectingRegions) { e.Handled = true; Save(); }
            };
            // Closing is refused while busy. Otherwise MayDiscard runs with closing set, which can
            // ask about unsaved book changes, an open sheet or a typed contact.
            Window.Closing += (s, e) => e.Cancel = busy || !MayDiscard(false, true);
            // Releases the bitmaps and the input batch this editor owns once the window is gone.
            Window.Closed += delegate { if (image != null) image.Dispose(); if (sheet != null) sheet.Dispose(); if (inputs != null) inputs.Dispose(); };
            // The handler setup has to run before UpdateDestination and Controls, which read the
            // buttons those setups configure.
            SetupSheetControls();
            SetupReview();
            UpdateDestination();
            Controls();
        }

        /// <summary>
        /// Casts FindName's result; a missing name returns null, not an exception.
        /// </summary>
        private T Find<T>(string name) where T : class { return (T)Window.FindName(name); }

        /// <summary>
        /// True when at least one of the six boxes holds non-whitespace text.
        /// </summary>
        private bool HasData() { return fields.Any(f => !string.IsNullOrWhiteSpace(f.Text)); }

        /// <summary>
        /// Recomputes enabled states from busy, image, sheet and book state; callers run it after
        /// every state change. BatchMode is locked while a sheet is open or a book is loaded,
        /// because those paths always work in batch mode.
        /// </summary>
        private void Controls() {
            foreach (var name in new[] { "ScanButton", "OpenButton", "FileButton", "ImportBook", "CameraButton" })
                Find<Button>(name).IsEnabled = !busy;
            foreach (var name in new[] { "RotateButton", "CropButton" }) Find<Button>(name).IsEnabled = !busy && image != null;
            Find<Button>("SaveButton").IsEnabled = !busy && HasData();
            Find<StackPanel>("FieldsPanel").IsEnabled = !busy;
            Find<CheckBox>("BatchMode").IsEnabled = !busy && sheet == null && !WorkingWithBook;
        }

        /// <summary>
        /// Decides whether the current work may be replaced. With a book in the table and not
        /// closing, it only commits the open cell. When closing with a book and no sheet, it asks
        /// if any row is new, merged away or changed from its original fields. An open sheet always
        /// asks unless reprocess is set. Otherwise it falls through to the single-contact check.
        /// </summary>
        private bool MayDiscard(bool reprocess, bool closing = false) {
            if (!reprocess && WorkingWithBook && TableVisible && !closing) return FinishCell();
            if (closing && WorkingWithBook && sheet == null &&
                review.Any(r => r.Record == null || r.MergedInto != null || !r.Data.Fields.SequenceEqual(r.OriginalFields)))
                return MessageBox.Show(Window, "Zamknąć program bez zapisania zmian w kontaktach?",
                    "Wizytownik", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
            if (!reprocess && sheet != null)
                return MessageBox.Show(Window, "Zakończyć pracę z tym materiałem bez zapisywania kontaktów?", "Wizytownik", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
            // Re-reading asks only when the user typed; leaving asks when the user typed or the
            // boxes still hold data. Example: OCR filled four fields and nothing was typed, so
            // Rotate proceeds silently while opening a new file asks first.
            if (reprocess ? !edited : !edited && !HasData()) return true;
            var text = reprocess ? "Ponowny odczyt zastąpi ręczne poprawki. Kontynuować?" : "Pominąć bieżący kontakt bez zapisu?";
            return MessageBox.Show(Window, text, "Wizytownik", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// values must have at least six entries. The finally clears edited even if an assignment
        /// throws, so freshly recognised text always counts as untouched.
        /// </summary>
        private void SetFields(string[] values) {
            settingFields = true;
            try { for (int i = 0; i < fields.Length; i++) fields[i].Text = values[i]; } finally { settingFields = false; edited = false; }
        }

        /// <summary>
        /// Puts the message in the status bar and repeats it in a box with the innermost
        /// exception's message appended.
        /// </summary>
        private void Error(string message, Exception ex) { status.Text = message; MessageBox.Show(Window, message + "\n\n" + ex.GetBaseException().Message, "Wizytownik", MessageBoxButton.OK, MessageBoxImage.Asterisk); }

        private static OpenFileDialog CreateInputDialog() {
            return new OpenFileDialog {
                Title = "Wybierz PDF-y i zdjęcia z wizytówkami", Multiselect = true,
                Filter = "PDF-y i obrazy|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|Dokumenty PDF (*.pdf)|*.pdf|Obrazy|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff"
            };
        }

        /// <summary>
        /// OpenFiles checks MayDiscard itself, and only after the files have been loaded, so
        /// cancelling this dialog leaves everything as it was.
        /// </summary>
        private async Task Open() {
            var open = CreateInputDialog();
            if (open.ShowDialog(Window) == true) await OpenFiles(open.FileNames);
        }

        private async Task Scan() {
            // Asks before scanning so an unsaved contact or open sheet is not lost after the
            // scanner returns.
            if (!MayDiscard(false)) return;
            Bitmap scan = null;
            busy = true; Controls(); status.Text = "Wybierz skaner i obejmij skanem wszystkie wizytówki.";
            dynamic dialog = null, file = null, fileData = null;
            try {
                // ProgID lookup with throwOnError set, so a machine without the WIA automation
                // library ends in the catch below with a readable message.
                var dialogType = Type.GetTypeFromProgID("WIA.CommonDialog", true);
                dialog = Activator.CreateInstance(dialogType);
                file = dialog.ShowAcquireImage(1, 1, 0x00020000, "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}", true, true, false);
                // A null result means the user closed the scanner dialog; scan then stays null and
                // the status reports cancellation.
                if (file != null) {
                    fileData = file.FileData;
                    // The image bytes are decoded with System.Drawing and passed through
                    // Images.Scale; only the scaled copy is kept, and the decoded source is
                    // disposed by the using.
                    var data = (byte[])fileData.BinaryData;
                    using (var raw = new MemoryStream(data))
                    using (var source = System.Drawing.Image.FromStream(raw)) scan = Images.Scale(source, 6000);
                }
                if (scan == null) status.Text = "Anulowano skanowanie.";
            } catch (Exception ex) {
                Error("Nie udało się pobrać skanu przez WIA. Możesz otworzyć obraz lub PDF zapisany w programie skanera.", ex);
            } finally {
                // Every COM object obtained above is released on every path, including when the
                // dialog threw. The IsComObject check skips the nulls left by an early failure.
                foreach (object com in new[] { fileData, file, dialog })
                    if (com != null && Marshal.IsComObject(com)) Marshal.FinalReleaseComObject(com);
                busy = false; Controls();
            }
            // LoadScan runs after busy has been cleared, because the sheet and single-card paths
            // it calls set and clear busy themselves.
            if (scan != null) await LoadScan(scan);
        }

        /// <summary>
        /// Makes a WPF image for display: downscales through Images.Scale, encodes PNG into memory
        /// and loads it with OnLoad so the stream can be disposed right away. Freeze makes the
        /// result read-only and shareable; the original bitmap is not kept by it.
        /// </summary>
        private static BitmapImage PreviewSource(Bitmap original) {
            using (var shown = Images.Scale(original, 1800)) using (var stream = new MemoryStream()) {
                shown.Save(stream, ImageFormat.Png); stream.Position = 0;
                var pngImage = new BitmapImage();
                pngImage.BeginInit(); pngImage.CacheOption = BitmapCacheOption.OnLoad; pngImage.StreamSource = stream; pngImage.EndInit(); pngImage.Freeze();
                return pngImage;
            }
        }

        /// <summary>
        /// Takes ownership of next, disposes the previous image, clears fields and raw text, shows
        /// the preview, then runs recognition on a worker and parses the text into fields. busy
        /// stays set for the whole run and is cleared in the finally.
        /// </summary>
        private async Task Read(Bitmap next) {
            EndCrop();
            busy = true;
            if (image != null) image.Dispose();
            image = next;
            SetFields(new Contact().Fields);
            Find<TextBox>("RawText").Clear();
            Find<TabControl>("Tabs").SelectedIndex = 0;
            Controls();
            status.Text = "Odczytuję tekst z wizytówki…";
            try {
                Find<Image>("Preview").Source = PreviewSource(image);
                Find<TextBlock>("EmptyPreview").Visibility = Visibility.Collapsed;
                // The recognition task reads image on a worker thread. busy keeps Rotate and crop,
                // which would replace or dispose image, disabled until it finishes.
                string text = await Task.Run(() => Recognition.Read(image));
                Find<TextBox>("RawText").Text = text; SetFields(ContactReader.Parse(text).Fields);
                // The count of non-empty boxes picks the message. Example: four filled boxes
                // produce a "4 of 6" prompt to check against the image, and zero boxes produce
                // advice to crop, rotate or type.
                int filled = fields.Count(f => !string.IsNullOrWhiteSpace(f.Text));
                status.Text = filled > 0 ? "Uzupełnione pola: " + filled + " z 6. Porównaj dane z obrazem i zapisz kontakt."
                                         : "Nie rozpoznano pól. Przytnij obraz do wizytówki, obróć go lub wpisz dane ręcznie.";
            } catch (Exception ex) {
                Error("Nie udało się odczytać danych. Możesz wpisać kontakt ręcznie.", ex);
            } finally {
                busy = false; Controls();
            }
        }

        private async Task Rotate() {
            // MayDiscard with reprocess asks only when manual edits would be overwritten.
            if (image == null || !MayDiscard(true)) return;
            // Rotates a clone 90 degrees clockwise and hands it to Read, which then disposes the
            // current image.
            var turned = (Bitmap)image.Clone(); turned.RotateFlip(RotateFlipType.Rotate90FlipNone); await Read(turned);
        }

        private void EndCrop() {
            // Releasing capture also raises LostMouseCapture on PreviewArea, which clears start a
            // second time; both paths leave the same state.
            cropMode = false; start = null; Find<Grid>("PreviewArea").ReleaseMouseCapture(); Find<System.Windows.Shapes.Rectangle>("Selection").Visibility = Visibility.Collapsed;
            Find<Button>("CropButton").Content = "Przytnij…"; Find<Grid>("PreviewArea").Cursor = Cursors.Arrow;
        }

        private void ToggleCrop() {
            // A second click on the crop button cancels, so the button toggles between starting
            // and aborting.
            if (cropMode) { EndCrop(); status.Text = "Anulowano przycinanie."; return; }
            // Crop selection works on the preview, so the first tab is brought forward before
            // drawing starts.
            Find<TabControl>("Tabs").SelectedIndex = 0;
            cropMode = true; Find<Button>("CropButton").Content = "Anuluj przycinanie";
            Find<Grid>("PreviewArea").Cursor = Cursors.Cross;
            status.Text = "Przeciągnij myszą od jednego rogu wizytówki do przeciwległego. Esc anuluje.";
        }

        /// <summary>
        /// Computes where the preview image sits inside PreviewArea, assuming uniform scaling
        /// centred in the area. Example: area 800x600 and image 4000x2000 give fit min(0.2, 0.3) =
        /// 0.2, so 800x400 at (0, 100).
        /// </summary>
        private Rect Bounds() {
            var area = Find<Grid>("PreviewArea");
            double fit = Math.Min(area.ActualWidth / image.Width, area.ActualHeight / image.Height);
            double width = image.Width * fit, height = image.Height * fit;
            return new Rect((area.ActualWidth - width) / 2, (area.ActualHeight - height) / 2, width, height);
        }

        /// <summary>
        /// Rectangle from the drag start to p, clipped to the visible picture; Rect.Intersect
        /// leaves it empty when the drag lies wholly outside.
        /// </summary>
        private Rect CropRect(Point p) {
            var picture = Bounds();
            var rect = new Rect(start.Value, p);
            rect.Intersect(picture);
            return rect;
        }

        private void StartCrop(object sender, MouseButtonEventArgs e) {
            if (busy || !cropMode) return;
            var area = (Grid)sender;
            Point p = e.GetPosition(area);
            // A drag can only start on the picture itself, not on the letterbox margins around it.
            if (!Bounds().Contains(p)) return;
            // Capturing the mouse keeps move and up events coming here even when the pointer
            // leaves the area.
            start = p; area.CaptureMouse(); e.Handled = true;
        }

        private void MoveCrop(object sender, MouseEventArgs e) {
            // Empty rectangles are ignored so the selection keeps its last valid shape while the
            // pointer is outside the picture.
            if (start == null) return; var rect = CropRect(e.GetPosition((Grid)sender)); if (rect.IsEmpty) return;
            var selection = Find<System.Windows.Shapes.Rectangle>("Selection");
            Canvas.SetLeft(selection, rect.X); Canvas.SetTop(selection, rect.Y);
            selection.Width = rect.Width; selection.Height = rect.Height; selection.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Crop state is ended before validation, so any outcome leaves crop mode. A selection
        /// under 8 display pixels in either direction is rejected.
        /// </summary>
        private async void FinishCrop(object sender, MouseButtonEventArgs e) {
            if (!start.HasValue) return;
            var rect = CropRect(e.GetPosition((Grid)sender)); var picture = Bounds();
            EndCrop();
            if (rect.IsEmpty || rect.Width < 8 || rect.Height < 8) { status.Text = "Zaznacz większy fragment wizytówki."; return; }
            if (!MayDiscard(true)) return;
            // Maps display pixels to bitmap pixels. Example: the picture shown 800 wide for a
            // 4000-pixel image gives scale 5, so a selection starting 100 px into the picture and
            // 50 px wide becomes x = 500, width 250.
            double scale = image.Width / picture.Width;
            int x = Math.Max(0, (int)Math.Floor((rect.X - picture.X) * scale));
            int y = Math.Max(0, (int)Math.Floor((rect.Y - picture.Y) * scale));
            // Origin is floored and size rounded up so the cut covers the whole selection, and the
            // size is clamped so the rectangle never leaves the bitmap.
            var cut = new Rectangle(x, y, Math.Min(image.Width - x, (int)Math.Ceiling(rect.Width * scale)), Math.Min(image.Height - y, (int)Math.Ceiling(rect.Height * scale)));
            // Clone copies the region into a new bitmap, which Read then owns while disposing the
            // old image.
            await Read(image.Clone(cut, image.PixelFormat));
        }

        /// <summary>
        /// Fills the destination labels for form and table mode. The table button says update when
        /// the target path is one of the loaded address books.
        /// </summary>
        private void UpdateDestination() {
            var target = Find<TextBlock>("Destination");
            target.Text = contactPath == null ? "Format dla iPhone’a i Androida: vCard (.vcf)." : "Plik kontaktów: " + contactPath;
            target.ToolTip = contactPath;
            var tableTarget = Find<TextBlock>("TableDestination");
            tableTarget.Text = HasVcfPath ? Path.GetFileName(contactPath) : "Przy zapisie wybierzesz plik .vcf.";
            tableTarget.ToolTip = HasVcfPath ? contactPath : null;
            bool book = WorkingWithBook && HasVcfPath && books.ContainsKey(contactPath);
            Find<Button>("SaveTable").Content = book ? "Zaktualizuj VCF" : "Zapisz wszystkie do VCF";
            if (book) tableTarget.Text = "Aktualizacja: " + Path.GetFileName(contactPath);
            Find<Button>("SaveTable").ToolTip = book ? "Zapisz scalenia i nowe kontakty. Odznaczone wpisy z tego pliku zachowają pierwotne dane." : null;
        }

        /// <summary>
        /// OverwritePrompt is off because single contacts are appended to an existing file.
        /// Path.GetExtension returns null for a null path, so the filter index falls back to vCard.
        /// </summary>
        private SaveFileDialog CreateFileDialog() {
            var dialog = new SaveFileDialog { Title = "Wybierz plik do dopisywania kontaktów",
                Filter = "Kontakty telefonu – vCard (*.vcf)|*.vcf|Tabela CSV (*.csv)|*.csv",
                FileName = contactPath == null ? "Kontakty" : Path.GetFileNameWithoutExtension(contactPath),
                FilterIndex = string.Equals(Path.GetExtension(contactPath), ".csv", StringComparison.OrdinalIgnoreCase) ? 2 : 1,
                AddExtension = true, OverwritePrompt = false };
            if (contactPath != null) dialog.InitialDirectory = Path.GetDirectoryName(contactPath);
            return dialog;
        }

        /// <summary>
        /// Lets the user pick the target file; vcfOnly limits the choice to vCard for table saves.
        /// It returns false on cancel, on a wrong extension or when the chosen file cannot be read.
        /// </summary>
        private bool ChooseFile(bool vcfOnly = false) {
            var dialog = CreateFileDialog();
            if (vcfOnly) { dialog.Filter = "Kontakty telefonu – vCard (*.vcf)|*.vcf"; dialog.FilterIndex = 1; dialog.DefaultExt = ".vcf"; }
            if (vcfOnly && WorkingWithBook) {
                dialog.Title = "Zapisz książkę adresową";
                dialog.OverwritePrompt = true;
            }
            if (dialog.ShowDialog(Window) != true) return false;
            // A name typed without an extension gets one from the selected filter, so choosing the
            // CSV filter and typing a bare name yields .csv.
            var chosen = dialog.FileName; if (string.IsNullOrEmpty(Path.GetExtension(chosen))) chosen += dialog.FilterIndex == 2 ? ".csv" : ".vcf";
            var extension = Path.GetExtension(chosen);
            // Accepts .vcf always and .csv only when vcfOnly is off; anything else is refused
            // before contactPath changes.
            if (!string.Equals(extension, ".vcf", StringComparison.OrdinalIgnoreCase) &&
                (vcfOnly || !string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase))) {
                MessageBox.Show(Window, vcfOnly ? "Wybierz plik z rozszerzeniem .vcf." : "Wybierz rozszerzenie .vcf albo .csv.",
                    "Wizytownik"); return false;
            }
            if (WorkingWithBook) {
                if (vcfOnly) {
                    try {
                        // When a book is saved to another existing file, that file is hashed now.
                        // SaveBook later passes this hash as the known state of that path. Loaded
                        // books and not-yet-existing files leave the hash null.
                        approvedCopyHash = null;
                        if (!books.ContainsKey(chosen) && File.Exists(chosen)) using (var raw = File.OpenRead(chosen)) approvedCopyHash = AddressBook.Hash(raw);
                        approvedCopyPath = chosen;
                    } catch (Exception ex) {
                        Error("Nie udało się otworzyć wybranego pliku.", ex); return false;
                    }
                }
            }
            // contactPath changes only after every check has passed, so a refused or failed choice
            // keeps the previous target.
            contactPath = chosen;
            UpdateDestination(); return true;
        }

        private void Save() {
            // Save is a no-op with all boxes empty. A missing target opens the file dialog first,
            // and cancelling it aborts the save.
            if (!HasData()) return;
            if (contactPath == null && !ChooseFile()) return;
            try {
                var data = new Contact { First = fields[0].Text.Trim(), Last = fields[1].Text.Trim(), Company = fields[2].Text.Trim(),
                                         Phone = fields[3].Text.Trim(), Address = fields[4].Text.Trim(), Email = fields[5].Text.Trim() };
                // The extension picks the format: .csv appends a table line, anything else appends
                // a vCard entry.
                if (string.Equals(Path.GetExtension(contactPath), ".csv", StringComparison.OrdinalIgnoreCase))
                    ContactCsv.Append(contactPath, data.Fields);
                else VCardFile.Append(contactPath, data);
            } catch (Exception ex) { Error("Nie udało się dopisać kontaktu. Możesz poprawić dane lub wybrać inny plik.", ex); return; }
            // The form is cleared only after a successful append, so a failed write leaves the
            // data in place for another try.
            ClearContact();
            status.Text = "Zapisano kontakt w pliku „" + Path.GetFileName(contactPath) + "”.";
        }

        private void ClearContact() {
            // Clearing ends any crop in progress and disposes the card bitmap; Controls then
            // disables the image buttons.
            EndCrop(); SetFields(new Contact().Fields); Find<TextBox>("RawText").Clear();
            Find<Image>("Preview").Source = null; Find<TextBlock>("EmptyPreview").Visibility = Visibility.Visible;
            if (image != null) { image.Dispose(); image = null; }
            Find<TabControl>("Tabs").SelectedIndex = 0; Controls();
        }

        // Obszar pracy: jedna lub więcej wizytówek na skanie.
        private readonly List<Rectangle> regions = new List<Rectangle>();
        /// <summary>
        /// Frames from the last read, stored as fractions of sheet width and height so they can be
        /// laid onto pages of another pixel size.
        /// </summary>
        private Rect[] lastLayout = new Rect[0];
        /// <summary>
        /// Width-to-height ratio of the sheet that lastLayout came from; CanReuse compares new
        /// sheets against it.
        /// </summary>
        private double lastAspect;
        /// <summary>
        /// Snapshots of the frame list taken before each change; UndoRegionEdit pops them.
        /// </summary>
        private readonly Stack<Rectangle[]> undoRegions = new Stack<Rectangle[]>();
        /// <summary>
        /// Full bitmap of the current page, owned here and disposed whenever it is replaced or
        /// reset.
        /// </summary>
        private Bitmap sheet;
        /// <summary>
        /// Display point where a frame drag began; null when no drag is in progress.
        /// </summary>
        private Point? regionStart;
        /// <summary>
        /// Index of the frame being moved or resized, or -1 while a new frame is drawn.
        /// </summary>
        private int dragRegion = -1;
        private Grip dragGrip;
        /// <summary>
        /// Edge flags combine into corners, such as Left with Top. Move is zero, meaning a body
        /// drag with no edge.
        /// </summary>
        [Flags] private enum Grip { Move = 0, Left = 1, Right = 2, Top = 4, Bottom = 8 }

        /// <summary>
        /// Frame-editing mode is read from SheetPanel visibility, not kept as a separate flag.
        /// </summary>
        private bool SelectingRegions { get { return Find<Grid>("SheetPanel").Visibility == Visibility.Visible; } }

        private void SetupSheetControls() {
            var area = Find<Grid>("SheetArea");
            // A resize changes the display mapping, so a drag in progress is dropped and frames
            // are redrawn without replacing the status text.
            area.SizeChanged += delegate { if (SelectingRegions) { CancelDrag(); DrawRegions(false); } };
            area.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                var p = e.GetPosition(area);
                // Holding Shift forces a new frame even when the press lands on an existing one.
                if (!BeginRegionDrag(p, (Keyboard.Modifiers & ModifierKeys.Shift) != 0)) return;
                area.CaptureMouse(); e.Handled = true;
            };
            area.MouseMove += delegate(object sender, MouseEventArgs e) {
                if (sheet == null || busy) return;
                var p = e.GetPosition(area);
                // When not dragging, only the cursor is updated, to show whether a press would
                // resize, move or draw.
                if (regionStart == null) {
                    Grip grip; area.Cursor = HitRegion(p, out grip) < 0 ? Cursors.Cross : CursorFor(grip); return;
                }
                // A new frame is previewed clipped to the sheet, while an edited frame goes
                // through EditedRegion in bitmap pixels and back, so the draft shows the same
                // clamping the commit will apply.
                var shown = dragRegion < 0 ? Rect.Intersect(SheetBounds(), new Rect(regionStart.Value, p))
                                           : DisplayRect(EditedRegion(p));
                if (!shown.IsEmpty) Place(Find<System.Windows.Shapes.Rectangle>("DraftRegion"), shown);
            };
            area.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e) {
                if (regionStart == null) return;
                CommitRegionDrag(e.GetPosition(area)); e.Handled = true;
            };
            // Losing capture clears the drag and hides the draft, so a drag cannot be committed
            // after focus leaves the area.
            area.LostMouseCapture += delegate { regionStart = null; Find<System.Windows.Shapes.Rectangle>("DraftRegion").Visibility = Visibility.Collapsed; };
            area.MouseRightButtonUp += delegate(object sender, MouseButtonEventArgs e) {
                if (sheet == null || busy || regionStart != null) return;
                var p = e.GetPosition(area);
                // FindLastIndex picks the frame drawn last, which is painted on top, when frames
                // overlap.
                int hit = regions.FindLastIndex(r => DisplayRect(r).Contains(p));
                // The list is snapshotted before removal so Ctrl+Z can bring the frame back.
                if (hit >= 0) { RememberRegions(); regions.RemoveAt(hit); DrawRegions(); }
                e.Handled = true;
            };
            Find<Button>("UndoRegion").Click += delegate { UndoRegionEdit(); };
            Find<Button>("ReuseRegions").Click += delegate { ReuseLayout(); };
            Find<Button>("ReadRegions").Click += async delegate { await ReviewRegions(); };
            Window.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key == Key.Escape && SelectingRegions && regionStart != null) { CancelDrag(); e.Handled = true; }
                // Ctrl+Z cancels any drag first, so the undo does not mix with a half-finished
                // edit.
                if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control && SelectingRegions && !busy) {
                    CancelDrag(); UndoRegionEdit(); e.Handled = true;
                }
            };
        }

        private async Task LoadScan(Bitmap next) {
            PrepareScan();
            // Without a book or batch mode the scan goes to single-card reading. PrepareScan has
            // already kept or cleared table rows according to book mode.
            if (!WorkingWithBook && Find<CheckBox>("BatchMode").IsChecked != true) { await Read(next); return; }
            ClearContact(); await ShowSheetPage(next, 0);
        }

        /// <summary>
        /// Takes ownership of next and disposes the previous sheet. A page seen before gets its
        /// stored frames back; otherwise the detector runs on a worker.
        /// </summary>
        private async Task ShowSheetPage(Bitmap next, int index) {
            CancelDrag();
            Find<Grid>("ContactPanel").Visibility = Visibility.Collapsed;
            Find<Grid>("SheetPanel").Visibility = Visibility.Visible;
            Find<Image>("SheetImage").Source = PreviewSource(next);
            // Both the frame list and its undo history belong to one page, so both are cleared
            // when the page changes.
            regions.Clear(); undoRegions.Clear();
            if (sheet != null) { sheet.Dispose(); }
            sheet = next; pageIndex = index;
            busy = true; Controls();
            Find<Grid>("SheetPanel").IsEnabled = false;
            status.Text = "Wykrywam wizytówki na skanie…";
            bool detectionFailed = false;
            try {
                PageMarks marks;
                if (pageMarks.TryGetValue(index, out marks))
                    regions.AddRange(marks.Boxes);
                else regions.AddRange(await Task.Run(delegate { return CardDetector.Detect(next); }));
            } catch (Exception) { detectionFailed = true; }
            finally {
                // busy is cleared before DrawRegions because DrawRegions does nothing while busy
                // is set.
                busy = false; Find<Grid>("SheetPanel").IsEnabled = true; DrawRegions(); Controls();
                if (detectionFailed) status.Text = "Wykrywanie nie powiodło się. Możesz zaznaczyć wizytówki ręcznie.";
            }
        }

        /// <summary>
        /// When a book is loaded, its rows survive a new scan; otherwise all review state is
        /// dropped.
        /// </summary>
        private void PrepareScan() { ResetScanSurface(WorkingWithBook); }

        private void ResetSheet() { ResetScanSurface(false); }

        /// <summary>
        /// Returns the UI to form mode, disposes the sheet and clears frames. keepContacts keeps
        /// review rows but marks them with Page -1, so later reads treat them as page-independent.
        /// </summary>
        private void ResetScanSurface(bool keepContacts) {
            CancelDrag();
            Find<Grid>("SheetPanel").Visibility = Visibility.Collapsed;
            Find<Grid>("ContactPanel").Visibility = Visibility.Visible;
            Find<Image>("SheetImage").Source = null;
            Find<Canvas>("RegionsLayer").Children.Clear();
            if (sheet != null) { sheet.Dispose(); sheet = null; }
            regions.Clear(); undoRegions.Clear();
            ClearReview(keepContacts);
        }

        private void CancelDrag() {
            regionStart = null; dragRegion = -1; Find<System.Windows.Shapes.Rectangle>("DraftRegion").Visibility = Visibility.Collapsed;
            // Releasing capture raises LostMouseCapture, which clears the draft too; the explicit
            // resets cover the case where nothing was captured.
            var area = Find<Grid>("SheetArea"); if (area.IsMouseCaptured) area.ReleaseMouseCapture();
        }

        /// <summary>
        /// Same uniform fit and centring as Bounds, computed for the sheet inside SheetArea.
        /// </summary>
        private Rect SheetBounds() {
            var area = Find<Grid>("SheetArea");
            double fit = Math.Min(area.ActualWidth / sheet.Width, area.ActualHeight / sheet.Height);
            double width = sheet.Width * fit, height = sheet.Height * fit;
            return new Rect((area.ActualWidth - width) / 2, (area.ActualHeight - height) / 2, width, height);
        }

        /// <summary>
        /// Maps a frame in bitmap pixels to display coordinates. Example: the sheet shown 1000 wide
        /// for 5000 pixels gives fit 0.2, so a frame at X 1000 appears 200 px right of the
        /// picture's left edge.
        /// </summary>
        private Rect DisplayRect(Rectangle region) {
            var bounds = SheetBounds(); double fit = bounds.Width / sheet.Width;
            return new Rect(bounds.X + region.X * fit, bounds.Y + region.Y * fit, region.Width * fit, region.Height * fit);
        }

        private static void Place(FrameworkElement element, Rect r) { Canvas.SetLeft(element, r.X); Canvas.SetTop(element, r.Y);
                                                             element.Width = r.Width; element.Height = r.Height; element.Visibility = Visibility.Visible; }
        private void RememberRegions() { undoRegions.Push(regions.ToArray()); }

        /// <summary>
        /// Does nothing with an empty history; otherwise replaces the frame list with the last
        /// snapshot.
        /// </summary>
        private void UndoRegionEdit() {
            if (undoRegions.Count == 0) return;
            regions.Clear(); regions.AddRange(undoRegions.Pop());
            DrawRegions();
        }

        /// <summary>
        /// Finds what a press at p would grab, scanning from the topmost frame down. An edge hit on
        /// any frame returns at once with its grip. A body hit is only remembered for the first
        /// frame containing p, and the scan goes on in case a lower frame's edge is closer.
        /// </summary>
        private int HitRegion(Point p, out Grip grip) {
            int body = -1;
            for (int i = regions.Count - 1; i >= 0; i--) {
                var r = DisplayRect(regions[i]);
                // The grab margin is at most 6 px and at most a third of the shorter side, so
                // small frames keep a middle area for moving. Example: a 60x12 frame gets a 4 px
                // margin.
                double margin = Math.Min(6, Math.Min(r.Width, r.Height) / 3); var near = r; near.Inflate(margin, margin);
                if (!near.Contains(p)) continue;
                grip = Grip.Move;
                // Left is tested before Right and Top before Bottom, so in very thin frames the
                // left or top edge wins.
                if (Math.Abs(p.X - r.Left) <= margin) grip |= Grip.Left; else if (Math.Abs(p.X - r.Right) <= margin) grip |= Grip.Right;
                if (Math.Abs(p.Y - r.Top) <= margin) grip |= Grip.Top; else if (Math.Abs(p.Y - r.Bottom) <= margin) grip |= Grip.Bottom;
                if (grip != Grip.Move) return i;
                if (r.Contains(p) && body < 0) body = i;
            }
            // body is -1 when p is inside no frame, which callers treat as drawing a new frame.
            grip = Grip.Move; return body;
        }

        private static Cursor CursorFor(Grip grip) {
            switch (grip) {
            case Grip.Left: case Grip.Right: return Cursors.SizeWE;
            case Grip.Top: case Grip.Bottom: return Cursors.SizeNS;
            // Diagonal corners share a cursor: top-left with bottom-right, and top-right with
            // bottom-left.
            case Grip.Left | Grip.Top: case Grip.Right | Grip.Bottom: return Cursors.SizeNWSE;
            case Grip.Right | Grip.Top: case Grip.Left | Grip.Bottom: return Cursors.SizeNESW;
            default: return Cursors.SizeAll;
            }
        }

        /// <summary>
        /// Records what the drag will do. It returns false, and the caller skips capturing, when no
        /// frame is hit and the press lies outside the picture.
        /// </summary>
        private bool BeginRegionDrag(Point p, bool forceNew) {
            if (sheet == null || busy) return false;
            dragRegion = forceNew ? -1 : HitRegion(p, out dragGrip);
            if (dragRegion < 0 && !SheetBounds().Contains(p)) return false;
            regionStart = p; return true;
        }

        /// <summary>
        /// Rectangle is a struct, so r is a copy and the stored frame only changes on commit. The
        /// display delta is converted to bitmap pixels before clamping.
        /// </summary>
        private Rectangle EditedRegion(Point p) {
            var r = regions[dragRegion];
            double fit = sheet.Width / SheetBounds().Width;
            int dx = (int)Math.Round((p.X - regionStart.Value.X) * fit), dy = (int)Math.Round((p.Y - regionStart.Value.Y) * fit);
            if (dragGrip == Grip.Move) {
                // Moves are clamped so the frame stays on the sheet. Example: Left 100 and dx -300
                // give an offset of max(-100, -300) = -100, putting the frame at the left edge.
                r.Offset(Math.Max(-r.Left, Math.Min(sheet.Width - r.Right, dx)), Math.Max(-r.Top, Math.Min(sheet.Height - r.Bottom, dy)));
                return r;
            }
            const double minimum = 8;
            // The minimum size is 8 display pixels converted to bitmap pixels, but never more than
            // the frame's current size. Example: fit 5 gives a minimum of 40 px, while a frame
            // already 30 px wide keeps 30.
            int minWidth = Math.Min(r.Width, Math.Max(1, (int)Math.Ceiling(minimum * fit))), minHeight = Math.Min(r.Height, Math.Max(1, (int)Math.Ceiling(minimum * fit)));
            int left = r.Left, right = r.Right, top = r.Top, bottom = r.Bottom;
            if ((dragGrip & Grip.Left) != 0) left = Math.Max(0, Math.Min(right - minWidth, left + dx));
            if ((dragGrip & Grip.Right) != 0) right = Math.Max(left + minWidth, Math.Min(sheet.Width, right + dx));
            if ((dragGrip & Grip.Top) != 0) top = Math.Max(0, Math.Min(bottom - minHeight, top + dy));
            if ((dragGrip & Grip.Bottom) != 0) bottom = Math.Max(top + minHeight, Math.Min(sheet.Height, bottom + dy));
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Commits an edit or a new frame. The frame index is read before CancelDrag resets it, and
        /// a snapshot is taken only when the frame really changed.
        /// </summary>
        private void CommitRegionDrag(Point to) {
            if (regionStart == null) return;
            var from = regionStart.Value;
            int editing = dragRegion;
            if (editing >= 0) {
                var edited = EditedRegion(to);
                if (edited != regions[editing]) { RememberRegions(); regions[editing] = edited; }
            }
            CancelDrag();
            if (editing < 0) AddRegion(from, to); else DrawRegions();
        }

        /// <summary>
        /// Converts a drawn display rectangle into a frame. It is clipped to the picture and must
        /// be at least 6 display pixels on each side; origin is floored and far edges rounded up so
        /// the frame covers the drawn area.
        /// </summary>
        private void AddRegion(Point from, Point to) {
            var screen = SheetBounds();
            var drawn = Rect.Intersect(screen, new Rect(from, to));
            if (drawn.IsEmpty || drawn.Width < 6 || drawn.Height < 6) {
                status.Text = "Przeciągnij myszą, obejmując całą wizytówkę."; return;
            }
            double scale = sheet.Width / screen.Width;
            var r = Rectangle.FromLTRB(Math.Max(0, (int)Math.Floor((drawn.Left - screen.Left) * scale)), Math.Max(0, (int)Math.Floor((drawn.Top - screen.Top) * scale)),
                                       Math.Min(sheet.Width, (int)Math.Ceiling((drawn.Right - screen.Left) * scale)), Math.Min(sheet.Height, (int)Math.Ceiling((drawn.Bottom - screen.Top) * scale)));
            // An identical frame is not added twice, which also keeps duplicate keys out of the
            // page's stored boxes.
            if (!regions.Contains(r)) { RememberRegions(); regions.Add(r); }
            DrawRegions();
        }

        /// <summary>
        /// A layout is offered only when the new sheet's aspect ratio is within 5% of the old one.
        /// Example: 1.414 against 1.45 gives a ratio of about 1.025, so it is offered.
        /// </summary>
        private bool CanReuse() {
            return lastLayout.Length > 0 && Math.Abs((double)sheet.Width / sheet.Height / lastAspect - 1) < 0.05;
        }

        /// <summary>
        /// Scales the stored fractions back to this sheet's pixels and drops frames that round to
        /// zero width or height; the old list is snapshotted first.
        /// </summary>
        private void ReuseLayout() {
            if (sheet == null || busy || !CanReuse()) return;
            RememberRegions(); regions.Clear();
            foreach (var rect in lastLayout)
                regions.Add(Rectangle.FromLTRB((int)Math.Round(rect.Left * sheet.Width), (int)Math.Round(rect.Top * sheet.Height),
                                               (int)Math.Round(rect.Right * sheet.Width), (int)Math.Round(rect.Bottom * sheet.Height)));
            regions.RemoveAll(r => r.Width < 1 || r.Height < 1);
            DrawRegions();
        }

        /// <summary>
        /// Rebuilds the overlay from scratch on every call and does nothing while busy. Each frame
        /// gets a tinted box, a number badge and four corner handles.
        /// </summary>
        private void DrawRegions(bool updateStatus = true) {
            if (sheet == null || !SelectingRegions || busy) return;
            var layer = Find<Canvas>("RegionsLayer"); layer.Children.Clear();
            for (int i = 0; i < regions.Count; i++) {
                Rect shown = DisplayRect(regions[i]);
                var rectangle = new System.Windows.Shapes.Rectangle { Stroke = Brushes.SeaGreen, StrokeThickness = 2,
                                                Fill = new SolidColorBrush(Color.FromArgb(24, 34, 120, 78)) };
                Place(rectangle, shown);
                layer.Children.Add(rectangle);
                var badge = new Border { Background = Brushes.DarkGreen, Padding = new Thickness(5, 1, 5, 1) };
                badge.Child = new TextBlock { Text = (i + 1).ToString(), Foreground = Brushes.White, FontWeight = FontWeights.Bold };
                // The badge sits above the frame when there are 21 px of room, otherwise inside
                // its top-left corner.
                Canvas.SetLeft(badge, shown.Left + 4); Canvas.SetTop(badge, shown.Top >= 21 ? shown.Top - 21 : shown.Top + 4);
                layer.Children.Add(badge);
                foreach (double x in new[] { shown.Left, shown.Right }) foreach (double y in new[] { shown.Top, shown.Bottom }) {
                    var handle = new System.Windows.Shapes.Rectangle { Stroke = Brushes.SeaGreen, Fill = Brushes.White }; Place(handle, new Rect(x - 3, y - 3, 6, 6)); layer.Children.Add(handle);
                }
            }
            Find<Button>("UndoRegion").IsEnabled = undoRegions.Count > 0;
            // In a document batch this label is replaced below, because reading then covers all
            // pages rather than only this one.
            Find<Button>("ReadRegions").Content = regions.Count == 0 ? "Odczytaj cały obraz" : "Odczytaj zaznaczone (" + regions.Count + ")";
            Find<Button>("ReuseRegions").Visibility = CanReuse() ? Visibility.Visible : Visibility.Collapsed;
            Find<StackPanel>("PageNav").Visibility = DocumentBatch ? Visibility.Visible : Visibility.Collapsed;
            if (DocumentBatch) {
                // pageIndex always points into inputs.Pages here, since ShowSheetPage sets it
                // together with the sheet.
                var current = inputs.Pages[pageIndex]; var fileLabel = Find<TextBlock>("PageFile");
                fileLabel.Text = "Plik " + current.FileNumber + " z " + inputs.FileCount + " · " + current.Name;
                fileLabel.ToolTip = current.Path;
                Find<TextBlock>("PageLabel").Text = current.Pdf == null ? "Zdjęcie" : "Strona " + current.Number + " z " + current.FilePages;
                Find<Button>("PrevPage").IsEnabled = pageIndex > 0; Find<Button>("NextPage").IsEnabled = pageIndex + 1 < PageCount;
                Find<Button>("ReadRegions").Content = inputs.FileCount > 1 ? "Odczytaj wszystkie pliki" : "Odczytaj cały PDF";
            }
            // Callers pass false when redrawing after a resize, so status messages from other
            // operations are not replaced.
            if (!updateStatus) return;
            status.Text = regions.Count == 0
                ? "Brak ramek. Przeciągnij myszą wokół każdej wizytówki lub odczytaj cały obraz."
                : "Ramki: " + regions.Count + ". Przeciągnij środek, aby przesunąć ramkę, lub krawędź, aby zmienić rozmiar. Przeciągnij na tle, aby dodać ramkę. Prawy klik usuwa.";
        }

        /// <summary>
        /// Files and pages of the current batch; null for a single scan. It is owned here and
        /// disposed on reset or close.
        /// </summary>
        private InputBatch inputs;
        private int pageIndex;
        /// <summary>
        /// Created for each long read or open so the Cancel button can stop it, and disposed in
        /// that operation's finally.
        /// </summary>
        private CancellationTokenSource cancelRead;
        /// <summary>
        /// Render failures by page index, shown together with the batch's own issues in the
        /// import-errors box.
        /// </summary>
        private readonly Dictionary<int, string> pageErrors = new Dictionary<int, string>();
        /// <summary>
        /// Frames saved for one page. SkipEmpty marks a page the user cleared on purpose, so
        /// reading skips it instead of reading the whole page.
        /// </summary>
        private sealed class PageMarks { public Rectangle[] Boxes; public bool SkipEmpty; }
        private readonly Dictionary<int, PageMarks> pageMarks = new Dictionary<int, PageMarks>();
        private List<ReviewRow> review = new List<ReviewRow>();
        /// <summary>
        /// Zoom factors for the row photo; index 0 means fit to the host.
        /// </summary>
        private readonly double[] rowScales = { 1, 1.5, 2, 3, 4, 6 };
        private int rowScaleIndex;
        /// <summary>
        /// Holds what UndoMerge needs: the primary's data before and after the merge, the rows
        /// hidden by it, and its Include state on both sides.
        /// </summary>
        private sealed class MergeEdit {
            public ReviewRow Primary;
            public List<ReviewRow> Others;
            public Contact Before, After;
            public bool WasIncluded, NowIncluded;
        }
        private readonly Stack<MergeEdit> merges = new Stack<MergeEdit>();
        private List<DuplicateGroup> duplicates = new List<DuplicateGroup>();
        /// <summary>
        /// Loaded address books keyed by full path, compared without case.
        /// </summary>
        private readonly Dictionary<string, AddressBook> books = new Dictionary<string, AddressBook>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A target file approved in ChooseFile and its content hash at that moment; SaveBook uses
        /// the hash only when the path still matches.
        /// </summary>
        private string approvedCopyPath, approvedCopyHash;

        private async Task ReviewRegions() {
            if (!SelectingRegions || sheet == null || busy) return; CancelDrag();
            // Saves the current frames as fractions for reuse on later pages. Example: on a
            // 2000x1000 sheet, a frame at (500, 250) sized 1000x500 becomes (0.25, 0.25, 0.5,
            // 0.5).
            if (regions.Count > 0) { lastAspect = (double)sheet.Width / sheet.Height; lastLayout = regions.Select(r => new Rect((double)r.X / sheet.Width, (double)r.Y / sheet.Height, (double)r.Width / sheet.Width, (double)r.Height / sheet.Height)).ToArray(); }
            await ReadTable();
        }

        /// <summary>
        /// A batch counts as a document when it has several files or its first page comes from a
        /// PDF; this enables page navigation and empty-page skipping.
        /// </summary>
        private bool DocumentBatch { get { return inputs != null && (inputs.FileCount > 1 || inputs.Pages[0].Pdf != null); } }

        /// <summary>
        /// One page when there is no batch, meaning a lone scan held in sheet.
        /// </summary>
        private int PageCount { get { return inputs == null ? 1 : inputs.Pages.Count; } }

        private bool TableVisible { get { return Find<Grid>("TablePanel").Visibility == Visibility.Visible; } }

        private bool HasVcfPath { get { return string.Equals(Path.GetExtension(contactPath), ".vcf", StringComparison.OrdinalIgnoreCase); } }

        private void SetupReview() {
            SetupMerging();
            Find<Button>("ImportBook").Click += async delegate { await ChooseBook(); };
            Find<Button>("PrevPage").Click += async delegate { await NavigatePage(pageIndex - 1); };
            Find<Button>("NextPage").Click += async delegate { await NavigatePage(pageIndex + 1); };
            // Cancel only sets the token; the running loop stops at its next check.
            Find<Button>("CancelBatch").Click += delegate { if (cancelRead != null) cancelRead.Cancel(); };
            Find<Button>("InputIssues").Click += delegate {
                if (inputs != null) MessageBox.Show(Window, string.Join("\n\n", inputs.Issues.Concat(
                    pageErrors.OrderBy(p => p.Key).Select(p => p.Value))), "Błędy importu", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            };
            Find<Button>("SaveTable").Click += delegate { SaveTable(); };
            Find<Button>("TableFile").Click += delegate { ChooseFile(true); };
            Find<Button>("BackToFrames").Click += async delegate { await BackToFrames(); };
            Find<Button>("RotateRow").Click += async delegate { await RotateRow(); };
            Find<Button>("RowLarger").Click += delegate { SetRowScale(rowScaleIndex + 1); };
            Find<Button>("RowSmaller").Click += delegate { SetRowScale(rowScaleIndex - 1); };
            Find<Button>("RowFit").Click += delegate { SetRowScale(0); };
            Find<Grid>("RowPhotoHost").SizeChanged += delegate { SetRowScale(rowScaleIndex); };
            Find<DataGrid>("ContactsGrid").SelectionChanged += delegate { ShowRow(); };
        }

        /// <summary>
        /// Hides the table and clears page state. keepContacts keeps rows but detaches them from
        /// pages; otherwise all rows, merges, duplicates and books go too.
        /// </summary>
        private void ClearReview(bool keepContacts) {
            Find<Grid>("TablePanel").Visibility = Visibility.Collapsed;
            Find<DataGrid>("ContactsGrid").ItemsSource = null;
            Find<Image>("RowImage").Source = null;
            // Page -1 rows are kept as they are by ReadTable, not matched to frames.
            if (keepContacts) foreach (var row in review) row.Page = -1;
            else { review.Clear(); duplicates.Clear(); merges.Clear(); books.Clear(); approvedCopyPath = approvedCopyHash = null; }
            Find<Button>("UndoMerge").Visibility = Visibility.Collapsed;
            pageMarks.Clear(); pageIndex = 0;
            if (inputs != null) { inputs.Dispose(); inputs = null; }
            pageErrors.Clear(); UpdateIssues();
        }

        private void UpdateIssues() {
            int count = (inputs == null ? 0 : inputs.Issues.Count) + pageErrors.Count;
            var button = Find<Button>("InputIssues"); button.Content = "Błędy importu (" + count + ")";
            button.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Without a batch the only page is the scan itself.
        /// </summary>
        private string PageName(int index) { return inputs != null ? inputs.Pages[index].Label : "Skan"; }

        /// <summary>
        /// Loads files on workers, records unreadable files as issues, and renders the first page
        /// that works as the preview. MayDiscard is asked only after loading succeeds, and a cancel
        /// or refusal leaves the current work untouched.
        /// </summary>
        private async Task OpenFiles(string[] paths) {
            if (busy || paths.Length == 0) return;
            // Paths are made absolute and de-duplicated without case, so picking one file twice
            // adds it once.
            var files = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var next = new InputBatch(); Bitmap preview = null;
            busy = true; Controls();
            cancelRead = new CancellationTokenSource();
            Find<Button>("CancelBatch").Visibility = Visibility.Visible;
            Find<Grid>("SheetPanel").IsEnabled = false; Find<Grid>("TablePanel").IsEnabled = false;
            try {
                for (int i = 0; i < files.Length; i++) {
                    cancelRead.Token.ThrowIfCancellationRequested();
                    var path = files[i];
                    status.Text = "Otwieram plik " + (i + 1) + " z " + files.Length + " · " + Path.GetFileName(path);
                    try { await Task.Run(() => next.Add(path)); }
                    catch (Exception ex) { next.Issues.Add(path + "\n" + ex.GetBaseException().Message); }
                }
                var failedPages = new Dictionary<int, string>();
                int first;
                for (first = 0; first < next.Pages.Count; first++) {
                    cancelRead.Token.ThrowIfCancellationRequested();
                    var page = next.Pages[first];
                    try { preview = await Task.Run(() => page.Render()); break; }
                    catch (Exception ex) { failedPages[first] = page.Label + "\n" + ex.GetBaseException().Message; }
                }
                cancelRead.Token.ThrowIfCancellationRequested();
                // When no page renders at all, one exception carries every collected message into
                // the error box.
                if (preview == null) throw new InvalidDataException(string.Join("\n\n", next.Issues.Concat(failedPages.Values)));
                if (!MayDiscard(false)) { status.Text = "Anulowano otwieranie plików."; return; }
                PrepareScan(); ClearContact();
                // Ownership of the preview moves to firstSheet and preview is nulled, so the
                // finally does not dispose a bitmap that is still in use.
                var firstSheet = preview; preview = null;
                Find<Button>("CancelBatch").Visibility = Visibility.Collapsed;
                // One image file with no book and batch mode off goes to single-card reading;
                // everything else opens the frame editor.
                if (!WorkingWithBook && files.Length == 1 && next.Pages[0].Pdf == null && Find<CheckBox>("BatchMode").IsChecked != true)
                    await Read(firstSheet);
                else {
                    // next is nulled once inputs takes it over, so the finally does not dispose
                    // the live batch.
                    inputs = next; next = null;
                    // Page errors are copied after PrepareScan, whose ClearReview empties
                    // pageErrors.
                    foreach (var page in failedPages) pageErrors.Add(page.Key, page.Value);
                    Find<CheckBox>("BatchMode").IsChecked = true; UpdateIssues();
                    await ShowSheetPage(firstSheet, first);
                }
            } catch (OperationCanceledException) { status.Text = "Anulowano otwieranie plików.";
            } catch (Exception ex) { Error("Nie udało się wczytać plików. Dla dokumentu chronionego hasłem wybierz odblokowaną kopię.", ex);
            } finally {
                if (preview != null) preview.Dispose(); if (next != null) next.Dispose();
                cancelRead.Dispose(); cancelRead = null;
                Find<Button>("CancelBatch").Visibility = Visibility.Collapsed;
                Find<Grid>("SheetPanel").IsEnabled = true; Find<Grid>("TablePanel").IsEnabled = true;
                busy = false; Controls();
            }
        }

        /// <summary>
        /// Saves the current page's frames before leaving it. Distinct keeps equal boxes from
        /// clashing as keys in ReadTable. SkipEmpty is set only in document batches for a page left
        /// with no frames after edits, or one already marked. Example: the detector found two
        /// frames, the user deletes both, so the page is skipped rather than read whole.
        /// </summary>
        private void StorePage() {
            pageMarks[pageIndex] = new PageMarks {
                Boxes = regions.Distinct().ToArray(),
                SkipEmpty = DocumentBatch && regions.Count == 0 && (undoRegions.Count > 0 ||
                    (pageMarks.TryGetValue(pageIndex, out var old) && old.SkipEmpty))
            };
        }

        /// <summary>
        /// Saves the current page, then walks toward the target, skipping pages that fail to render
        /// and recording their errors, until one is shown.
        /// </summary>
        private async Task NavigatePage(int index) {
            if (busy || inputs == null || index < 0 || index >= PageCount || index == pageIndex) return;
            StorePage();
            busy = true; Controls(); Find<Grid>("SheetPanel").IsEnabled = false;
            for (int step = index > pageIndex ? 1 : -1; index >= 0 && index < PageCount; index += step) {
                status.Text = "Otwieram " + PageName(index) + "…";
                Bitmap page;
                try { page = await Task.Run(() => inputs.Pages[index].Render()); }
                catch (Exception ex) { pageErrors[index] = PageName(index) + "\n" + ex.GetBaseException().Message; continue; }
                try {
                    await ShowSheetPage(page, index); pageErrors.Remove(index); break;
                } catch (Exception ex) { Error("Nie udało się wyświetlić podglądu.", ex); break; }
            }
            // The loop ran past the last page in that direction without showing one, so the user
            // is pointed to the error list.
            if (index < 0 || index >= PageCount) status.Text = "Nie udało się wyświetlić dalszych stron. Szczegóły znajdziesz w błędach importu.";
            busy = false; Controls(); UpdateIssues(); Find<Grid>("SheetPanel").IsEnabled = true;
        }

        /// <summary>
        /// Reads every page into review rows. Rows already read for the same page and box are
        /// reused, so unchanged frames are not recognised again and their edits survive. Rows with
        /// Page below zero, such as book entries, are kept ahead of the new ones.
        /// </summary>
        private async Task ReadTable() {
            StorePage();
            busy = true; Controls(); Find<Grid>("SheetPanel").IsEnabled = false;
            cancelRead = new CancellationTokenSource();
            Find<Button>("CancelBatch").Visibility = Visibility.Visible;
            int pages = PageCount, skipped = 0;
            // The key is page plus box, relying on Rectangle value equality; StorePage's Distinct
            // keeps the keys unique.
            var previous = review.Where(r => r.Page >= 0).ToDictionary(r => Tuple.Create(r.Page, r.Box));
            var next = review.Where(r => r.Page < 0).ToList();
            try {
                for (int page = 0; page < pages; page++) {
                    cancelRead.Token.ThrowIfCancellationRequested();
                    status.Text = "Odczytuję: " + PageName(page) + " (" + (page + 1) + "/" + pages + ")";
                    // The current page reuses sheet instead of rendering again; the finally below
                    // disposes only rendered copies.
                    Bitmap pageImage; try { pageImage = page == pageIndex ? sheet : await Task.Run(delegate { return inputs.Pages[page].Render(); }); pageErrors.Remove(page); }
                    catch (Exception ex) { pageErrors[page] = PageName(page) + "\n" + ex.GetBaseException().Message; continue; }
                    try {
                        PageMarks marks;
                        // Pages never visited are detected here, and their frames are stored so
                        // later reads and visits match.
                        if (!pageMarks.TryGetValue(page, out marks)) {
                            marks = new PageMarks { Boxes = (await Task.Run(delegate { return CardDetector.Detect(pageImage); })).ToArray() };
                            pageMarks[page] = marks;
                        }
                        if (marks.SkipEmpty) { skipped++; continue; }
                        bool useWholePage = marks.Boxes.Length == 0;
                        // A page with no frames is read as one box covering the whole image.
                        var boxes = !useWholePage ? marks.Boxes : new[] { new Rectangle(0, 0, pageImage.Width, pageImage.Height) };
                        for (int c = 0; c < boxes.Length; c++) {
                            cancelRead.Token.ThrowIfCancellationRequested();
                            status.Text = PageName(page) + " · wizytówka " + (c + 1) + " z " + boxes.Length + "…";
                            var box = boxes[c];
                            ReviewRow row;
                            if (!previous.TryGetValue(Tuple.Create(page, box), out row)) {
                                using (var card = pageImage.Clone(box, pageImage.PixelFormat)) row = await Task.Run(delegate { return ReadRow(card); });
                            }
                            // In a document batch, a whole-page read that yields no text and no
                            // fields is counted as skipped rather than listed as an empty contact.
                            if (useWholePage && DocumentBatch && string.IsNullOrWhiteSpace(row.Text) && !row.Data.Fields.Any(s => !string.IsNullOrWhiteSpace(s))) { skipped++; continue; }
                            var source = inputs == null ? null : inputs.Pages[page];
                            row.FileName = source == null ? "Skan" : source.Name; row.FilePath = source == null ? "Skan" : source.Path;
                            row.FilePage = source == null ? 1 : source.Number; row.Page = page;
                            row.Number = c + 1; row.Box = box;
                            next.Add(row);
                        }
                    } finally { if (pageImage != sheet) pageImage.Dispose(); }
                }
                cancelRead.Token.ThrowIfCancellationRequested();
                if (next.Count == 0) { status.Text = "Brak kontaktów do wyświetlenia. Zaznacz wizytówkę na stronie i powtórz odczyt."; return; }
                // Merge links are fixed up before review is replaced, so undo entries only refer
                // to rows still present.
                RestoreMergeLinks(next);
                review = next;
                Find<Grid>("SheetPanel").Visibility = Visibility.Collapsed; Find<Grid>("TablePanel").Visibility = Visibility.Visible;
                // skipped counts pages left out on purpose and blank whole pages, not pages that
                // failed to render.
                DisplayReview(null); status.Text = "Kliknij dwukrotnie komórkę, aby ją poprawić. Odznacz wiersze, które chcesz pominąć." + (skipped > 0 ? " Pominięte strony: " + skipped + "." : "");
                UpdateDestination();
            } catch (OperationCanceledException) { status.Text = "Anulowano odczyt. Zaznaczenia są gotowe do ponownego użycia.";
            } catch (Exception ex) { Error("Nie udało się odczytać materiału. Możesz ponowić odczyt.", ex);
            } finally { cancelRead.Dispose(); cancelRead = null; Find<Button>("CancelBatch").Visibility = Visibility.Collapsed; Find<Grid>("SheetPanel").IsEnabled = true; busy = false; Controls(); UpdateIssues(); }
        }

        /// <summary>
        /// Static and run on a worker. It builds a JPEG thumbnail, recognises and parses the text,
        /// and keeps OriginalFields to detect later edits. A recognition failure puts the message
        /// in Text and leaves Data as an empty contact.
        /// </summary>
        private static async Task<ReviewRow> ReadRow(Bitmap card) {
            ReviewRow row = new ReviewRow { Include = true, Data = new Contact() };
            using (var small = Images.Scale(card, 2400)) using (var raw = new MemoryStream()) {
                small.Save(raw, ImageFormat.Jpeg); row.Thumbnail = raw.ToArray();
            }
            try { row.Text = await Recognition.Read(card).ConfigureAwait(false); row.Data = ContactReader.Parse(row.Text); }
            catch (Exception ex) { row.Text = "Błąd odczytu. Możesz wpisać dane w tabeli.\n" + ex.GetBaseException().Message; }
            row.OriginalFields = row.Data.Fields;
            return row;
        }

        /// <summary>Obraca źródłową kopię bieżącej ramki i ponownie odczytuje dane.</summary>
        private async Task RotateRow() {
            // Only rows cut from a page can be rotated, and any open cell edit is committed first.
            var grid = Find<DataGrid>("ContactsGrid"); var row = grid.SelectedItem as ReviewRow;
            if (busy || !FinishCell() || row == null || row.Page < 0) return;
            // Asks only when the row's fields differ from what was last read.
            if (!row.Data.Fields.SequenceEqual(row.OriginalFields) && MessageBox.Show(Window, "Ponowny odczyt zastąpi ręczne poprawki w tym wierszu. Kontynuować?", "Wizytownik", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            busy = true; Controls(); Find<Grid>("TablePanel").IsEnabled = false; status.Text = "Ponownie odczytuję wizytówkę " + row.Location + "…";
            try {
                // The current page reuses sheet; other pages are rendered again and disposed in
                // the inner finally.
                Bitmap page = row.Page == pageIndex ? sheet : await Task.Run(delegate { return inputs.Pages[row.Page].Render(); });
                try {
                    using (var clone = page.Clone(row.Box, page.PixelFormat)) {
                        // The turn count is cumulative and applied to a fresh, unrotated crop each
                        // time. Example: after three clicks turns is 3, a 270-degree turn, and a
                        // fourth click returns to 0.
                        int turns = (row.QuarterTurns + 1) % 4;
                        var rotations = new[] { RotateFlipType.RotateNoneFlipNone, RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate270FlipNone };
                        clone.RotateFlip(rotations[turns]); var updated = await Task.Run(delegate { return ReadRow(clone); });
                        row.Data = updated.Data; row.OriginalFields = updated.OriginalFields; row.Text = updated.Text; row.Thumbnail = updated.Thumbnail; row.QuarterTurns = turns;
                    }
                } finally { if (page != sheet) page.Dispose(); }
                // Items.Refresh redraws the changed row, and duplicates are recomputed because the
                // contact data may have changed.
                grid.Items.Refresh(); grid.SelectedItem = row; ShowRow(); UpdateDuplicates();
                status.Text = "Sprawdź dane po obróceniu wizytówki.";
            } catch (Exception ex) { Error("Nie udało się obrócić wizytówki.", ex); }
            finally { busy = false; Controls(); Find<Grid>("TablePanel").IsEnabled = true; }
        }

        /// <summary>
        /// Clamps the zoom index, updates the zoom buttons and label, then sizes the photo from its
        /// fit-to-host size. Example: host 400x300 and a 2400x1200 thumbnail give fit min(0.167,
        /// 0.25), so 400x200 at 100% and 800x400 at 200%.
        /// </summary>
        private void SetRowScale(int index) {
            rowScaleIndex = Math.Max(0, Math.Min(rowScales.Length - 1, index));
            var image = Find<Image>("RowImage");
            var source = image.Source as BitmapSource;
            Find<StackPanel>("RowZoomTools").IsEnabled = source != null;
            Find<Button>("RowSmaller").IsEnabled = rowScaleIndex > 0;
            Find<Button>("RowLarger").IsEnabled = rowScaleIndex < rowScales.Length - 1;
            Find<TextBlock>("RowZoomLabel").Text = (rowScales[rowScaleIndex] * 100).ToString("0") + "%";
            if (source == null) return;
            var host = Find<Grid>("RowPhotoHost");
            double fit = Math.Min(host.ActualWidth / source.PixelWidth, host.ActualHeight / source.PixelHeight);
            image.Width = Math.Floor(source.PixelWidth * fit * rowScales[rowScaleIndex]);
            image.Height = Math.Floor(source.PixelHeight * fit * rowScales[rowScaleIndex]);
            // Returning to fit scrolls back to the top-left so the photo is not shown off-centre.
            if (rowScaleIndex == 0) Find<ScrollViewer>("RowScroll").ScrollToHome();
        }

        /// <summary>
        /// Shows the selected row's source label, raw text and thumbnail. Rows from a loaded book
        /// show their position in the book instead of a card location.
        /// </summary>
        private void ShowRow() {
            var row = Find<DataGrid>("ContactsGrid").SelectedItem as ReviewRow;
            var image = Find<Image>("RowImage"); image.Source = null;
            var title = Find<TextBlock>("SourceTitle");
            title.Text = row == null ? "" : (row.Record != null ? row.FileName + " · zapisany kontakt " + row.Number : row.FileName + " · " + row.Location);
            title.ToolTip = row == null ? null : row.FilePath;
            Find<TextBox>("RowText").Text = row == null ? "" : row.Text;
            Find<Button>("RotateRow").IsEnabled = row != null && row.Page >= 0;
            if (row == null || row.Thumbnail == null) { SetRowScale(0); return; }
            // OnLoad decodes the bytes at once, so the stream can be disposed; Freeze makes the
            // image shareable.
            using (var raw = new MemoryStream(row.Thumbnail)) {
                var preview = new BitmapImage(); preview.BeginInit(); preview.CacheOption = BitmapCacheOption.OnLoad;
                preview.StreamSource = raw; preview.EndInit(); preview.Freeze(); image.Source = preview;
            }
            SetRowScale(0);
        }

        /// <summary>
        /// Commits the open cell and then its row. It returns false when a commit is refused, and
        /// callers then stop so unfinished input is not lost.
        /// </summary>
        private bool FinishCell() {
            var grid = Find<DataGrid>("ContactsGrid");
            return grid.CommitEdit(DataGridEditingUnit.Cell, true) && grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private async Task BackToFrames() {
            // Going back needs the page bitmap, so it is not possible when the table came only
            // from a book.
            if (busy || sheet == null || !FinishCell()) return;
            var row = Find<DataGrid>("ContactsGrid").SelectedItem as ReviewRow;
            Find<Grid>("TablePanel").Visibility = Visibility.Collapsed; Find<Grid>("SheetPanel").Visibility = Visibility.Visible;
            DrawRegions(true);
            // Jumps to the selected row's page so its frames can be adjusted.
            if (row != null && row.Page >= 0 && inputs != null) await NavigatePage(row.Page);
        }

        /// <summary>
        /// Saves included rows that were not merged away. A new row with all fields blank stops the
        /// save and is selected. A book is written whole through SaveBook; otherwise the rows are
        /// appended as vCards.
        /// </summary>
        private void SaveTable() {
            if (!TableVisible || busy || !FinishCell()) return;
            var rows = review.Where(row => row.MergedInto == null && row.Include).ToList();
            if (rows.Count == 0) { status.Text = "Zaznacz co najmniej jeden kontakt w kolumnie Zapisz."; return; }
            var blank = rows.FirstOrDefault(row => row.Record == null && !row.Data.Fields.Any(s => !string.IsNullOrWhiteSpace(s)));
            if (blank != null) { var grid = Find<DataGrid>("ContactsGrid"); grid.SelectedItem = blank; grid.ScrollIntoView(blank); status.Text = "Uzupełnij pusty wiersz " + blank.Location + " albo odznacz go w kolumnie Zapisz."; return; }
            if (!HasVcfPath && !ChooseFile(true)) return;
            try {
                if (WorkingWithBook) SaveBook();
                else VCardFile.AppendMany(contactPath, rows.Select(r => r.Data));
            } catch (Exception ex) { Error("Nie udało się zapisać kontaktów. Twoje poprawki są nadal w tabeli.", ex); return; }
            // Counted before ResetSheet disposes the batch and clears the page errors.
            int skipped = (inputs == null ? 0 : inputs.Issues.Count) + pageErrors.Count;
            ResetSheet(); ClearContact();
            status.Text = "Zapisano kontakty (" + rows.Count + ") w pliku „" + Path.GetFileName(contactPath) + "”." + (skipped == 0 ? "" : " Liczba pominiętych plików lub stron z błędem: " + skipped + ".");
        }

        /// <summary>
        /// Keeps the duplicate list current while editing: typing in the phone or e-mail columns
        /// restarts a 200 ms timer, so checks run only after a pause.
        /// </summary>
        private void SetupMerging() {
            var grid = Find<DataGrid>("ContactsGrid");
            var editDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            editDelay.Tick += delegate { editDelay.Stop(); UpdateDuplicates(); };
            grid.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(delegate {
                var column = grid.CurrentColumn;
                // Columns are matched by their displayed header text, so renaming a header in the
                // markup stops the live check for it.
                if (column != null && (Equals(column.Header, "Telefon") || Equals(column.Header, "E-mail"))) {
                    editDelay.Stop(); editDelay.Start();
                }
            }));
            // Deferred at background priority so the check runs after the edited value has been
            // written into the row.
            grid.CellEditEnding += delegate { Window.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)UpdateDuplicates); };
            Find<Button>("DuplicatesButton").Click += delegate {
                if (!FinishCell()) return;
                // Refreshed before the dialog opens so it never shows groups that are out of date.
                UpdateDuplicates(); if (duplicates.Count == 0) return;
                var dialog = new MergeDialog(Window, duplicates, grid.SelectedItem as ReviewRow);
                bool? ok = dialog.Window.ShowDialog();
                if (ok == true) MergeRows(dialog.Selected, dialog.Result);
            };
            Find<Button>("UndoMerge").Click += delegate { if (FinishCell()) UndoMerge(); };
        }

        /// <summary>
        /// Finds duplicate groups among rows not merged away and flags each row that belongs to
        /// one. Rows from a loaded book are passed first, since ordering by Record == null puts
        /// false before true.
        /// </summary>
        private void UpdateDuplicates() {
            if (!TableVisible) return;
            var active = review.Where(r => r.MergedInto == null).ToList();
            duplicates = DuplicateFinder.Find(active.OrderBy(r => r.Record == null).ToList());
            var marked = new HashSet<ReviewRow>(duplicates.SelectMany(g => g.Rows));
            foreach (var row in active) row.HasDuplicate = marked.Contains(row);
            var button = Find<Button>("DuplicatesButton"); button.Content = "Duplikaty (" + duplicates.Count + ")"; button.IsEnabled = duplicates.Count > 0;
        }

        /// <summary>
        /// Shows only rows not merged away and keeps the requested selection when it is still
        /// visible, falling back to the first row.
        /// </summary>
        private void DisplayReview(ReviewRow selected) {
            var active = review.Where(r => r.MergedInto == null).ToList();
            var grid = Find<DataGrid>("ContactsGrid");
            grid.ItemsSource = active;
            grid.SelectedItem = selected != null && active.Contains(selected) ? selected : active.FirstOrDefault();
            Find<TextBlock>("TableTitle").Text = "Kontakty (" + active.Count + ")";
            Find<Button>("UndoMerge").Visibility = merges.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Find<Button>("BackToFrames").Visibility = sheet == null ? Visibility.Collapsed : Visibility.Visible;
            UpdateDuplicates();
        }

        /// <summary>
        /// The first selected row becomes the primary and takes the result; the others are hidden
        /// by linking them to it. The primary is included when any selected row was.
        /// </summary>
        private void MergeRows(List<ReviewRow> selected, Contact result) {
            if (selected.Count < 2 || !selected.All(r => review.Contains(r) && r.MergedInto == null)) return;
            var primary = selected[0];
            var edit = new MergeEdit {
                Primary = primary, Others = selected.Skip(1).ToList(), Before = primary.Data, After = Contact.FromFields(result.Fields),
                WasIncluded = primary.Include, NowIncluded = selected.Any(r => r.Include)
            };
            foreach (var other in edit.Others) other.MergedInto = primary;
            primary.Data = result; primary.Include = edit.NowIncluded; merges.Push(edit); DisplayReview(primary);
            status.Text = "Scalono wpisy (" + selected.Count + ") w jeden kontakt. Możesz poprawić wynik w tabeli.";
        }

        /// <summary>
        /// Reverts only fields still equal to the merged value, keeping edits made after the merge.
        /// Example: a merge sets Phone to A and the user then types B; undo keeps B and restores
        /// the rest. Include is restored only if it was not changed since.
        /// </summary>
        private void UndoMerge() {
            if (merges.Count == 0) return;
            var edit = merges.Pop(); var fields = edit.Primary.Data.Fields;
            var before = edit.Before.Fields; var after = edit.After.Fields;
            for (int i = 0; i < fields.Length; i++) if (fields[i] == after[i]) fields[i] = before[i];
            edit.Primary.Data = Contact.FromFields(fields);
            if (edit.Primary.Include == edit.NowIncluded) edit.Primary.Include = edit.WasIncluded;
            foreach (var other in edit.Others) other.MergedInto = null;
            DisplayReview(edit.Primary); status.Text = "Cofnięto scalenie. Wpisy są ponownie widoczne w tabeli.";
        }

        /// <summary>
        /// Keeps merge history valid after a re-read. Links to primaries no longer present are
        /// cleared, and entries are rebuilt oldest first so the newest stays on top.
        /// </summary>
        private void RestoreMergeLinks(List<ReviewRow> rows) {
            if (merges.Count == 0) return;
            var present = new HashSet<ReviewRow>(rows);
            foreach (var row in rows)
                if (row.MergedInto != null && !present.Contains(row.MergedInto)) row.MergedInto = null;
            var kept = merges.Reverse().Where(e => present.Contains(e.Primary)).ToList();
            merges.Clear();
            foreach (var edit in kept) {
                edit.Others.RemoveAll(r => !present.Contains(r)); merges.Push(edit);
            }
        }

        /// <summary>
        /// Book mode lasts while at least one address book is loaded.
        /// </summary>
        private bool WorkingWithBook { get { return books.Count > 0; } }

        private async Task ChooseBook() {
            if (busy) return;
            var open = new OpenFileDialog {
                Title = "Wczytaj książkę adresową do porównania",
                Filter = "Książka adresowa vCard (*.vcf)|*.vcf"
            };
            if (open.ShowDialog(Window) == true) await ImportBook(open.FileName);
        }

        /// <summary>
        /// Loads a vCard address book on a worker and appends its records as page-independent rows.
        /// The first book loaded becomes the save target, and a contact in the form is moved into
        /// the table first.
        /// </summary>
        private async Task ImportBook(string path) {
            if (busy || (TableVisible && !FinishCell())) return;
            path = Path.GetFullPath(path);
            // Paths are full and compared without case, so the same book cannot be added twice.
            if (books.ContainsKey(path)) { status.Text = "Ta książka adresowa jest już w tabeli."; return; }
            busy = true; Controls(); Find<Grid>("SheetPanel").IsEnabled = false; Find<Grid>("TablePanel").IsEnabled = false;
            try {
                var book = await Task.Run(delegate { return AddressBook.Open(path); });
                KeepFormContact(); Find<CheckBox>("BatchMode").IsChecked = true;
                if (!WorkingWithBook) { contactPath = path; approvedCopyPath = approvedCopyHash = null; }
                books.Add(path, book);
                // Each record keeps its original fields, so the close check and SaveBook can tell
                // untouched entries from changed ones.
                var imported = book.Records.Select((record, i) => new ReviewRow {
                    Record = record, Book = book, Data = Contact.FromFields(record.Original), OriginalFields = record.Original,
                    Include = true, Page = -1, Number = i + 1, FileName = Path.GetFileName(path), FilePath = path,
                    Text = string.Join("\n", record.Original.Where(s => s.Length > 0))
                }).ToList();
                review.AddRange(imported);
                // While the frame editor is open, the rows wait there and appear after the next
                // read.
                if (!SelectingRegions) {
                    Find<Grid>("ContactPanel").Visibility = Visibility.Collapsed; Find<Grid>("TablePanel").Visibility = Visibility.Visible;
                    DisplayReview(imported[0]);
                }
                UpdateDestination();
                status.Text = "Wczytano kontakty z VCF (" + imported.Count + "). " +
                              (SelectingRegions ? "Odczytaj wizytówki, aby porównać je z książką." : "Możesz dodać skan lub otworzyć pliki z wizytówkami.");
            } catch (Exception ex) { status.Text = "Nie udało się wczytać VCF. " + ex.GetBaseException().Message;
            } finally { busy = false; Controls(); Find<Grid>("TablePanel").IsEnabled = true; Find<Grid>("SheetPanel").IsEnabled = true; }
        }

        /// <summary>
        /// Turns the contact in the form into a table row, with a small thumbnail, before switching
        /// to table work. It does nothing in table or frame mode, or when the form is empty.
        /// </summary>
        private void KeepFormContact() {
            if (TableVisible || SelectingRegions || !HasData()) return;
            var data = Contact.FromFields(fields.Select(f => f.Text.Trim()).ToArray());
            var row = new ReviewRow { Data = data, OriginalFields = data.Fields, Include = true, Page = -1, Number = 1,
                                      FileName = "Bieżąca wizytówka", Text = Find<TextBox>("RawText").Text };
            if (image != null) { using (var small = Images.Scale(image, 900)) using (var raw = new MemoryStream()) {
                small.Save(raw, ImageFormat.Jpeg); row.Thumbnail = raw.ToArray(); } }
            review.Add(row); ClearContact();
        }

        private void SaveBook() {
            // Finds the loaded book for the target path. Keys are full paths, so the path is made
            // full before lookup.
            AddressBook book; books.TryGetValue(Path.GetFullPath(contactPath), out book);
            // The known state is the loaded book's fingerprint, or else the hash taken when this
            // exact path was approved, or null for a new file.
            string known = book != null ? book.Fingerprint :
                (string.Equals(contactPath, approvedCopyPath, StringComparison.OrdinalIgnoreCase) ? approvedCopyHash : null);
            BookExport.Save(contactPath, review, book, known);
        }

        private async Task Camera() {
            // An open cell edit is committed first, so camera work cannot drop it.
            if (busy || (TableVisible && !FinishCell())) return;
            try {
                var capture = new CaptureDialog(Window);
                if (capture.Window.ShowDialog() == true) await AddPhotos(capture.Photos);
            } catch (Exception ex) { Error("Nie udało się dodać zdjęć z aparatu.", ex); }
        }

        /// <summary>
        /// Adds camera photos as pages. A lone scan already on screen is turned into a PNG page
        /// first so it stays in the batch. The current page's frames are stored before the view
        /// moves to the first new photo.
        /// </summary>
        private async Task AddPhotos(List<Photo> photos) {
            if (photos.Count == 0) return;
            Bitmap preview;
            // The first photo is decoded here as the preview bitmap, which ShowSheetPage then
            // takes over as the sheet.
            using (var raw = new MemoryStream(photos[0].Jpeg)) preview = Images.Read(raw);
            KeepFormContact();
            if (sheet != null) StorePage();
            if (inputs == null) {
                inputs = new InputBatch();
                if (sheet != null) using (var raw = new MemoryStream()) { sheet.Save(raw, ImageFormat.Png);
                    inputs.AddPhoto("Skan.png", raw.ToArray()); }
            }
            // Index of the first new page, which is the one shown after the photos are added.
            int first = inputs.Pages.Count;
            // Each photo is named from its source plus a running file number, so pages from
            // several captures stay distinct.
            foreach (var photo in photos) inputs.AddPhoto(photo.Source + " " + (inputs.FileCount + 1) + ".jpg", photo.Jpeg);
            Find<Grid>("TablePanel").Visibility = Visibility.Collapsed; Find<CheckBox>("BatchMode").IsChecked = true;
            await ShowSheetPage(preview, first);
        }
    }
}
