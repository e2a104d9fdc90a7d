/*
 * Hosts the scanning workspace: the window builds its controls in code and sends every button
 * through one wrapper that shows errors. Changes to the page list go through ChangeList, which
 * checkpoints WorkspaceHistory and swaps in a new list. Edits to page images record the indices
 * they touched instead, and Step undoes or redoes whichever kind the newest entry is. Background
 * work runs in Busy, whose cancellation source is shared by the Cancel button and window closing.
 * After each change, Refresh rebuilds the rows and Autosave queues a snapshot to the recovery
 * file, which Recover offers to reopen on the next load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace WelsaTec.Scan
{
    /// <summary>
    /// The main window: the page list with its organize, enhance and output commands. Long work runs
    /// off the UI thread while the window is disabled, so only the UI thread ever changes the pages.
    /// </summary>
    internal sealed class ScanWindow : Window
    {
        /// <summary>
        /// File dialog filters as description|pattern pairs, with the pattern itself shown as the
        /// description.
        /// </summary>
        private const string ProjectFilter = "*.uvscan|*.uvscan", ProfileFilter = "*.uvprofile|*.uvprofile";
        /// <summary>
        /// Shared with the caller and saved on a normal close; the checkboxes, sliders and combo
        /// boxes write into it the moment they change.
        /// </summary>
        private readonly AppSettings settings;
        /// <summary>
        /// Keyed by the page's CurrentPng array, which an edit replaces rather than changes, so a
        /// thumbnail is decoded once per image state.
        /// </summary>
        private readonly ConditionalWeakTable<byte[], BitmapSource> thumbnails = new ConditionalWeakTable<byte[], BitmapSource>();
        /// <summary>
        /// Never changed in place. ChangeList, Step and Open each assign a new list, so copies
        /// handed to background jobs or history checkpoints are not disturbed by later list
        /// changes.
        /// </summary>
        private List<PageDocument> pages = new List<PageDocument>();
        /// <summary>
        /// Holds page-list states only; Open replaces it with the history stored in a project.
        /// </summary>
        private WorkspaceHistory history = new WorkspaceHistory();
        /// <summary>
        /// One entry per change, newest last: null for a page-list change kept in history, or the
        /// indices of the pages edited. Each undo restores the layout the next older entry was
        /// made in, so the indices stay valid even across list changes.
        /// </summary>
        private List<int[]> undoSteps = new List<int[]>(), redoSteps = new List<int[]>();
        /// <summary>
        /// Supplies acquisition, PDF metadata, OCR and security settings; ScanSetup updates only
        /// its acquisition part.
        /// </summary>
        private ScanProfile profile = new ScanProfile();
        private string profilePath;
        /// <summary>
        /// Unlike the other filter choices, grayscale and blackWhite live only in the window: they
        /// start unchecked and are not saved with the settings. closed stops Autosave once closing
        /// has begun.
        /// </summary>
        private bool grayscale, blackWhite, closed;
        /// <summary>
        /// The source of the job Busy is running, or null when idle; Cancel and Closing cancel
        /// through it.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// The tail of the autosave chain. It starts as a completed task, so the first snapshot is
        /// written at once.
        /// </summary>
        private Task autosave = Task.FromResult(0);
        private ListBox list;
        private TextBlock status;
        private Button cancel;
        private DockPanel work;
        /// <summary>
        /// Drag state: where the press happened, the row under it, and whether the press deferred
        /// the selection change until release.
        /// </summary>
        private Point dragStart;
        private PageRow dragRow;
        private bool keepSelection;

        public ScanWindow(AppSettings settings)
        {
            this.settings = settings;
            // Fits the window inside the work area with a small margin on screens smaller than
            // 1280 by 860.
            Width = Math.Min(1280, SystemParameters.WorkArea.Width - 32); Height = Math.Min(860, SystemParameters.WorkArea.Height - 32);
            MinWidth = 760; MinHeight = 520; WindowStartupLocation = WindowStartupLocation.CenterScreen; FontFamily = new FontFamily("Segoe UI"); FontSize = 16; Background = Brushes.White;
            Build();
            // Goes through Run so a failure while reopening the recovery file shows a message
            // instead of escaping the Loaded event.
            Loaded += delegate { Run(Recover); };
            Closing += delegate
            {
                // A clean close: stop running work, let queued autosaves finish, then drop the
                // recovery copy and keep the settings.
                if (cancellation != null) cancellation.Cancel();
                // Set before anything else, so jobs that end after the cancel call Autosave
                // without queueing a new snapshot.
                closed = true;
                // The action wrapper runs synchronously inside Closing. The window therefore waits
                // for queued snapshots before deleting the recovery file; deleting first would let
                // a pending write create it again.
                Run(() => { autosave.Wait(); if (File.Exists(ScanProject.RecoveryPath)) File.Delete(ScanProject.RecoveryPath); settings.Save(); });
            };
        }

        /// <summary>
        /// Puts the system high-contrast colours on the panel and every control inside it, as
        /// resource references so they follow a later theme change.
        /// </summary>
        public static void ApplyHighContrast(Panel root) { Paint(root); }

        /// <summary>
        /// Buttons get the control brushes and other controls the window brushes, so buttons stand
        /// apart from input fields in every high-contrast theme.
        /// </summary>
        private static void Paint(DependencyObject node)
        {
            if (node is Panel panel) panel.SetResourceReference(Panel.BackgroundProperty, SystemColors.WindowBrushKey);
            else if (node is Border border) { border.SetResourceReference(Border.BackgroundProperty, SystemColors.WindowBrushKey); border.SetResourceReference(Border.BorderBrushProperty, SystemColors.WindowTextBrushKey); }
            else if (node is Control control)
            {
                bool button = control is System.Windows.Controls.Primitives.ButtonBase;
                control.SetResourceReference(Control.BackgroundProperty, button ? SystemColors.ControlBrushKey : SystemColors.WindowBrushKey);
                control.SetResourceReference(Control.ForegroundProperty, button ? SystemColors.ControlTextBrushKey : SystemColors.WindowTextBrushKey);
                control.SetResourceReference(Control.BorderBrushProperty, SystemColors.WindowTextBrushKey);
            }
            else if (node is TextBlock text) text.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.WindowTextBrushKey);
            else if (node is System.Windows.Shapes.Shape shape) shape.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, SystemColors.HighlightBrushKey);
            // Walks the logical tree, which covers content set in code, such as the side panel
            // inside its ScrollViewer.
            foreach (object child in LogicalTreeHelper.GetChildren(node)) if (child is DependencyObject d) Paint(d);
        }

        /// <summary>
        /// Builds every control with the current language; a language change calls it again. All
        /// state lives in fields, so only the selection needs carrying over.
        /// </summary>
        private void Build()
        {
            // Taken before the old list box is replaced; on the first call there is no list box
            // yet, so nothing is selected.
            var keep = list == null ? new List<PageDocument>() : SelectedPages();
            Title = L.T("app");
            // Screen readers announce each row by its "Page N" label instead of the row object's
            // type name.
            var rowStyle = new Style(typeof(ListBoxItem)); rowStyle.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding("Label")));
            list = new ListBox { SelectionMode = SelectionMode.Extended, AllowDrop = true, Margin = new Thickness(12, 6, 6, 6), ItemTemplate = RowTemplate(), ItemContainerStyle = rowStyle };
            AutomationProperties.SetName(list, L.T("pages"));
            list.SelectionChanged += delegate { UpdateStatus(); };
            // The preview handlers run before the ListBox's own selection handling, which lets
            // PressRow stop a click from collapsing a multiple selection.
            list.PreviewMouseLeftButtonDown += PressRow; list.PreviewMouseLeftButtonUp += ReleaseRow; list.PreviewMouseMove += DragRow; list.Drop += DropRow;
            status = new TextBlock { FontSize = 16, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            // Hidden until Busy shows it; cancelling ends the running job through its token.
            cancel = Button(L.T("cancel"), false); cancel.Visibility = Visibility.Collapsed; cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); };

            var top = new WrapPanel { Margin = new Thickness(4, 6, 12, 0) };
            foreach (var b in new[] {
                Command("scan", true, Scan), Command("scan_setup", false, ScanSetup), Command("import", false, Import),
                Command("open_project", false, OpenProject), Command("save_project", false, SaveProject), Command("save_pdf", true, SavePdf),
                Command("export_images", false, ExportImages), Command("undo", false, () => Step(true)), Command("redo", false, () => Step(false)) })
                top.Children.Add(b);

            var side = new StackPanel { Margin = new Thickness(6, 0, 12, 12) };
            side.Children.Add(Heading("enhance"));
            // Each checkbox writes straight into settings, so Options reads the latest choices and
            // they are saved on close.
            side.Children.Add(Check("deskew", settings.Deskew, v => settings.Deskew = v));
            side.Children.Add(Check("crop_white", settings.CropWhite, v => settings.CropWhite = v));
            side.Children.Add(Check("clean_background", settings.CleanBackground, v => settings.CleanBackground = v));
            side.Children.Add(Check("grayscale", grayscale, v => grayscale = v));
            side.Children.Add(Check("blackwhite", blackWhite, v => blackWhite = v));
            side.Children.Add(Check("remove_blank", settings.RemoveBlank, v => settings.RemoveBlank = v));
            side.Children.Add(Check("remove_punch_holes", settings.RemovePunchHoles, v => settings.RemovePunchHoles = v));
            side.Children.Add(Check("remove_borders", settings.RemoveBorders, v => settings.RemoveBorders = v));
            side.Children.Add(Check("descreen", settings.Descreen, v => settings.Descreen = v));
            // Both sliders range from -100 to 100, the range BrightnessContrast expects for its
            // percent-style inputs.
            side.Children.Add(Scale("brightness", -100, 100, settings.Brightness, v => settings.Brightness = v));
            side.Children.Add(Scale("contrast", -100, 100, settings.Contrast, v => settings.Contrast = v));
            side.Children.Add(Command("preview", false, Preview));
            side.Children.Add(Command("apply_selected", true, Enhance));
            side.Children.Add(Command("manual_crop", false, Crop));
            side.Children.Add(Command("reset", false, Reset));
            side.Children.Add(Heading("organize"));
            // PageOrder receives the current list copy and the selected page objects; -1 moves the
            // selection one place towards the start.
            side.Children.Add(Command("move_up", false, () => Organize((current, selected) => PageOrder.MoveByOne(current, selected, -1))));
            side.Children.Add(Command("move_down", false, () => Organize((current, selected) => PageOrder.MoveByOne(current, selected, 1))));
            // Puts a clone right after each selected page. Selected pages are matched by object
            // identity, so a page listed twice is copied at each position.
            side.Children.Add(Command("duplicate", false, () => Organize((current, selected) => current.SelectMany(p => selected.Contains(p) ? new[] { p, p.Clone() } : new[] { p }).ToList())));
            side.Children.Add(Command("delete", false, Delete));
            // Reverse and both interleave commands act on the whole list and ignore the selection.
            side.Children.Add(Command("reverse", false, () => ChangeList(null, (current, token) => Enumerable.Reverse(current).ToList())));
            side.Children.Add(Command("interleave", false, () => ChangeList(null, (current, token) => Interleave(current, false))));
            side.Children.Add(Command("alt_interleave", false, () => ChangeList(null, (current, token) => Interleave(current, true))));
            side.Children.Add(Heading("pdf_options"));
            // JPEG quality from 30 to 100, used for the size estimate and for PdfWriter.
            side.Children.Add(Scale("quality", 30, 100, settings.JpegQuality, v => settings.JpegQuality = v));
            var size = Combo("page_size");
            // The Tag holds the stored value and the Content its display text; only "Match" is
            // translated.
            foreach (string value in new[] { "A4", "Letter", "Match" }) size.Items.Add(new ComboBoxItem { Content = value == "Match" ? L.T("match_image") : value, Tag = value });
            // PdfWriter treats any other stored value as Match, so that is what is shown for it.
            size.SelectedItem = size.Items.Cast<ComboBoxItem>().FirstOrDefault(x => string.Equals((string)x.Tag, settings.PageSize, StringComparison.OrdinalIgnoreCase)) ?? size.Items[2];
            // Stores the tag ("A4", "Letter" or "Match"), never the translated text.
            size.SelectionChanged += delegate { settings.PageSize = (string)((ComboBoxItem)size.SelectedItem).Tag; };
            side.Children.Add(Label("page_size")); side.Children.Add(size);
            side.Children.Add(Command("load_profile", false, () => { LoadProfile(); }));
            side.Children.Add(Command("save_profile", false, SaveProfile));
            side.Children.Add(Command("rename_profile", false, RenameProfile));
            var language = Combo("language");
            foreach (string name in L.LanguageNames) language.Items.Add(name);
            // FindIndex returns -1 for an unknown language code, which Math.Max turns into the
            // first entry.
            language.SelectedIndex = Math.Max(0, Array.FindIndex(L.SupportedLanguages, x => string.Equals(x, L.Language, StringComparison.OrdinalIgnoreCase)));
            language.SelectionChanged += delegate
            {
                // The items come from LanguageNames and the code is looked up by index in
                // SupportedLanguages, so both arrays must be in the same order.
                string code = L.SupportedLanguages[language.SelectedIndex];
                L.UseLanguage(code); settings.Language = code;
                // Rebuilt after the event, not while the old combo box is still handling it.
                Dispatcher.BeginInvoke(new Action(Build));
            };
            side.Children.Add(Label("language")); side.Children.Add(language);

            // The side panel scrolls on its own, so its commands stay reachable in a short window.
            var sideScroll = new ScrollViewer { Content = side, Width = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            work = new DockPanel();
            DockPanel.SetDock(top, Dock.Top); work.Children.Add(top);
            DockPanel.SetDock(sideScroll, Dock.Right); work.Children.Add(sideScroll);
            work.Children.Add(list);
            var bottom = new DockPanel { Margin = new Thickness(12, 0, 12, 8) };
            DockPanel.SetDock(cancel, Dock.Right); bottom.Children.Add(cancel); bottom.Children.Add(status);
            var root = new DockPanel { Background = Brushes.White };
            DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom); root.Children.Add(work);
            Content = root;
            // Checked again on every rebuild, so a language change keeps the high-contrast
            // brushes.
            if (SystemParameters.HighContrast) ApplyHighContrast(root);
            // Rows are matched by page object, so the new list box selects the same pages as
            // before.
            Refresh(keep);
        }

        /// <summary>
        /// Run from Loaded. Answering No deletes the recovery file, so the question is not asked
        /// again on the next start.
        /// </summary>
        private async Task Recover()
        {
            string path = ScanProject.RecoveryPath;
            if (!File.Exists(path)) return;
            if (MessageBox.Show(this, L.T("recover_prompt"), L.T("app"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) await Open(path);
            else File.Delete(path);
        }

        private async Task Scan()
        {
            // Stops early with a status message when no scanner is found, before the system dialog
            // would open.
            if (WiaScanner.ListDevices().Count == 0) { status.Text = L.T("device_unavailable"); return; }
            // The system dialog is modal and needs this STA thread; only loading the page runs in
            // the background.
            string file = WiaScanner.AcquireWithSystemDialog();
            // temporary is true, so the file written by the dialog is deleted once its page is
            // loaded.
            if (file != null) await AddFiles("importing", token => new[] { file }, true);
        }

        private async Task ScanSetup()
        {
            // The dialog starts from the current profile's values.
            var dialog = new ScanSetupDialog(this, profile);
            if (dialog.ShowDialog() != true) return;
            var chosen = dialog.Profile;
            // The dialog sets only acquisition, so the profile keeps its PDF, OCR and security
            // settings.
            profile.Device = chosen.Device; profile.Source = chosen.Source; profile.Dpi = chosen.Dpi; profile.ColorMode = chosen.ColorMode; profile.PageSize = chosen.PageSize; profile.Duplex = chosen.Duplex; profile.MaximumPages = chosen.MaximumPages;
            // AcquireBatch runs inside the background job with its token, so Cancel can stop a
            // batch scan and every page already loaded arrives as one list change.
            await AddFiles("scanning", token => WiaScanner.AcquireBatch(chosen, token), true);
        }

        private async Task Import()
        {
            // PDFs are listed along with the image types; AddFiles sends them to PdfImportBroker.
            string[] files = Pick(new OpenFileDialog { Multiselect = true }, "import", L.T("files_filter") + "|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.gif;*.pdf");
            if (files != null) await AddFiles("importing", token => files, false);
        }

        /// <summary>
        /// Appends the pages of each file as one list change. Temporary scanner files are deleted
        /// whether loading succeeds, fails or is cancelled.
        /// </summary>
        private Task AddFiles(string busyKey, Func<CancellationToken, IList<string>> acquire, bool temporary)
        {
            // Acquisition runs inside the change, so it happens off the UI thread and can be
            // cancelled.
            return ChangeList(busyKey, (current, token) =>
            {
                IList<string> files = acquire(token);
                try
                {
                    foreach (string file in files)
                    {
                        token.ThrowIfCancellationRequested();
                        // Chosen by file extension only; each PDF can add several pages, an image
                        // file whatever PageDocument.Load returns.
                        current.AddRange(file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? PdfImportBroker.Import(file, token) : PageDocument.Load(file));
                    }
                    return current;
                }
                finally { if (temporary) foreach (string file in files) try { File.Delete(file); } catch { } }
            });
        }

        private async Task Preview()
        {
            // Only the first selected page is previewed, but accepting applies the options to the
            // whole selection.
            var selected = Need(); if (selected.Count == 0) return;
            bool apply;
            // The bitmap is disposed as soon as the dialog closes, before Enhance opens each page
            // again.
            using (var image = pages[selected[0]].OpenBitmap()) apply = new EnhancementPreviewDialog(this, image, Options()).ShowDialog() == true;
            if (apply) await Enhance();
        }

        /// <summary>
        /// Filters each selected page as one page edit; blank pages found on the way are then
        /// dropped as a separate list change, so undo first brings them back.
        /// </summary>
        private async Task Enhance()
        {
            var selected = Need(); if (selected.Count == 0) return;
            // Read on the UI thread before the job starts, so the background loop never touches
            // settings or controls.
            var options = Options(); bool removeBlank = settings.RemoveBlank;
            // Pages are captured as objects; done records their list indices for the undo step.
            var targets = selected.Select(i => pages[i]).ToList();
            var done = new List<int>(); var blank = new List<PageDocument>();
            try
            {
                await Busy("processing", token =>
                {
                    for (int n = 0; n < targets.Count; n++)
                    {
                        token.ThrowIfCancellationRequested();
                        using (var image = targets[n].OpenBitmap())
                        using (var result = ImageProcessor.Apply(image, options, token))
                        {
                            // Replace runs while result is still open, and the blank test reads
                            // the enhanced image, not the original.
                            targets[n].Replace(result); done.Add(selected[n]);
                            // The same threshold as the command line's --scan.
                            if (removeBlank && ImageProcessor.IsBlank(result, 0.0012)) blank.Add(targets[n]);
                        }
                    }
                });
            }
            // Pages already replaced before a cancel or failure stay edited and undoable.
            finally { Edited(done.ToArray()); }
            // Reached only after every page finished, so a cancel keeps the blank pages found so
            // far.
            if (blank.Count == 0) return;
            // Matched by object identity. The change runs at once on the UI thread, and its null
            // undo entry lands above the page-edit entry.
            await ChangeList(null, (current, token) => current.Where(p => !blank.Contains(p)).ToList());
            status.Text = string.Format(L.T("blank_removed"), blank.Count);
        }

        /// <summary>
        /// Manual crop of the first selected page, recorded as a page edit.
        /// </summary>
        private void Crop()
        {
            var selected = Need(); if (selected.Count == 0) return;
            int index = selected[0];
            using (var image = pages[index].OpenBitmap())
            {
                var dialog = new ManualCropDialog(image);
                if (dialog.ShowDialog() != true) return;
                // The copy keeps the source pixel format; Replace is given it before both bitmaps
                // are disposed.
                using (var part = image.Clone(dialog.CropRectangle, image.PixelFormat)) pages[index].Replace(part);
            }
            Edited(new[] { index });
        }

        private void Reset()
        {
            // Unmodified pages record no undo step in Reset, so they are left out of this one too.
            var done = Need().Where(i => pages[i].Modified).ToArray();
            // Each page returns to its original image through its own history, so Edited records
            // the step like any other edit.
            foreach (int i in done) pages[i].Reset();
            Edited(done);
        }

        private void Edited(int[] indices)
        {
            // An empty edit records nothing, so a cancel before the first page leaves both stacks
            // as they were.
            if (indices.Length == 0) return;
            // A new edit discards the redo stack, as ChangeList does for list changes.
            undoSteps.Add(indices); redoSteps.Clear();
            Refresh(SelectedPages()); Autosave();
        }

        /// <summary>
        /// Undoes or redoes the newest step in its own history: page edits through each page,
        /// list changes through WorkspaceHistory.
        /// </summary>
        private void Step(bool undo)
        {
            // Example: edit page 2, then reverse the list, so undoSteps ends in [1], null. The
            // first undo pops null and asks the history for the unreversed list. The second pops
            // [1] and undoes the page that is again at index 1.
            var from = undo ? undoSteps : redoSteps;
            if (from.Count == 0) return;
            int[] edited = from[from.Count - 1]; from.RemoveAt(from.Count - 1);
            // When the history returns null, the current list is kept.
            if (edited == null) pages = (undo ? history.Undo(pages) : history.Redo(pages)) ?? pages;
            else foreach (int i in edited.Where(i => i < pages.Count)) { if (undo) pages[i].Undo(); else pages[i].Redo(); }
            (undo ? redoSteps : undoSteps).Add(edited);
            Refresh(SelectedPages()); Autosave();
        }

        private Task Delete()
        {
            // Asks only when something is selected; with nothing selected, Organize leaves the
            // select-a-page prompt in the status.
            if (list.SelectedItems.Count > 0 && MessageBox.Show(this, L.T("confirm_delete"), L.T("delete"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return Task.CompletedTask;
            // The pages that are not selected remain, compared by object identity.
            return Organize((current, selected) => current.Where(p => !selected.Contains(p)).ToList());
        }

        /// <summary>
        /// A list change made from the selected pages.
        /// </summary>
        private Task Organize(Func<List<PageDocument>, List<PageDocument>, List<PageDocument>> order)
        {
            // Captured as objects, since the change works on a copy of the list whose indices may
            // shift.
            var selected = Need().Select(i => pages[i]).ToList();
            return selected.Count == 0 ? Task.CompletedTask : ChangeList(null, (current, token) => order(current, selected));
        }

        /// <summary>
        /// Pairs the first half with the second half, as --project-organize does: 1..6 gives
        /// 1,4,2,5,3,6, or 1,6,2,5,3,4 with the backs reversed.
        /// </summary>
        private static List<PageDocument> Interleave(List<PageDocument> current, bool reversedBacks)
        {
            // Thrown inside ChangeList, which discards the checkpoint; Run then shows the message.
            if (current.Count % 2 != 0) throw new InvalidOperationException("SCAN-E021 Interleave requires an even page count.");
            int half = current.Count / 2;
            var backs = current.Skip(half).ToList(); if (reversedBacks) backs.Reverse();
            // With half = 3, i = 0..2 yields current[0], backs[0], current[1], backs[1], and so
            // on.
            return Enumerable.Range(0, half).SelectMany(i => new[] { current[i], backs[i] }).ToList();
        }

        /// <summary>
        /// Every change to the page list: a history checkpoint first, then the change on a copy of
        /// the list (in the background when busyKey is set). A failed, cancelled or empty change
        /// discards the checkpoint again.
        /// </summary>
        private async Task ChangeList(string busyKey, Func<List<PageDocument>, CancellationToken, List<PageDocument>> change)
        {
            // The change receives a copy of the list, so a failure halfway leaves pages untouched.
            var keep = SelectedPages(); var current = pages.ToList(); List<PageDocument> next = null;
            // The checkpoint comes before the change, so the history can undo to the list as it
            // was; a new change also forfeits redo.
            history.Checkpoint(pages); redoSteps.Clear();
            try
            {
                // Without a busy key the change runs on the UI thread with a token that is never
                // cancelled.
                if (busyKey == null) next = change(current, CancellationToken.None);
                else await Busy(busyKey, token => next = change(current, token));
            }
            // The live list was never touched, so the restored copy RollbackDiscard returns is
            // not needed.
            catch { history.RollbackDiscard(); throw; }
            // The same pages in the same order count as no change: the checkpoint is dropped and
            // no undo entry is added.
            if (next.SequenceEqual(pages)) { history.RollbackDiscard(); return; }
            // A null entry marks a list change for Step.
            pages = next; undoSteps.Add(null);
            Refresh(keep); Autosave();
        }

        private async Task SavePdf()
        {
            if (pages.Count == 0) { status.Text = L.T("no_pages"); return; }
            // Pick returns null when the dialog is cancelled, and the null-conditional index
            // passes that on.
            string path = Pick(new SaveFileDialog(), "save_pdf", "*.pdf|*.pdf")?[0]; if (path == null) return;
            // Copied on the UI thread, so the background jobs read a fixed list of pages and a
            // fixed quality.
            var all = pages.ToList(); int quality = settings.JpegQuality; long bytes = 0;
            // The estimate can take a while, so it runs as a cancellable job before the question
            // is asked.
            await Busy("processing", token => { bytes = PdfWriter.EstimateBytes(all, quality); token.ThrowIfCancellationRequested(); });
            // Shown in binary megabytes: 3,670,016 bytes / 1,048,576 gives "3.5 MB".
            if (MessageBox.Show(this, L.T("estimate") + ": " + (bytes / 1048576.0).ToString("0.0") + " MB", L.T("save_pdf"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
            var p = profile;
            // Quality and page size come from the window settings; metadata, passwords, OCR and
            // permissions come from the profile.
            var options = new PdfOptions { JpegQuality = quality, PageSize = settings.PageSize, Title = p.Title, Author = p.Author, Subject = p.Subject, Keywords = p.Keywords,
                Password = p.Password, OwnerPassword = p.OwnerPassword, AnnotationText = p.AnnotationText, AnnotationMode = p.AnnotationMode, OcrLanguage = p.OcrLanguage,
                Searchable = p.SearchablePdf, PdfA = p.PdfA, AllowPrinting = p.AllowPrinting, AllowCopying = p.AllowCopying, AllowModifying = p.AllowModifying, AllowAnnotations = p.AllowAnnotations };
            await Busy("saving", token => PdfWriter.Save(path, all, options, token));
            status.Text = L.T("saved");
        }

        /// <summary>
        /// Writes the selected pages as name-NNN.png beside the chosen name, NNN being the page
        /// number, all or none.
        /// </summary>
        private async Task ExportImages()
        {
            var selected = Need(); if (selected.Count == 0) return;
            string path = Pick(new SaveFileDialog { FileName = "page.png" }, "export_images", "*.png|*.png")?[0]; if (path == null) return;
            // Example: choosing "C:\out\scan.png" gives the stem "C:\out\scan"; selected pages 1
            // and 3 become scan-001.png and scan-003.png.
            string stem = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            // "D3" pads to at least three digits, so page 1000 is written as 1000. The page's
            // current PNG bytes are written unchanged.
            var items = selected.Select(i => new AtomicFile.BatchItem(stem + "-" + (i + 1).ToString("D3") + ".png", pages[i].CurrentPng)).ToList();
            await Busy("saving", token => AtomicFile.WriteBatch(items, token));
            status.Text = L.T("saved");
        }

        private async Task OpenProject()
        {
            string path = Pick(new OpenFileDialog(), "open_project", ProjectFilter)?[0];
            if (path != null) await Open(path);
        }

        private async Task Open(string path)
        {
            ScanProject.Session session = null;
            // Loading runs in the background; the session reaches the UI thread only after the job
            // succeeds.
            await Busy("importing", token => { session = ScanProject.LoadSession(path); token.ThrowIfCancellationRequested(); });
            // Only reached when loading succeeded, so a failed open leaves the current workspace
            // as it was.
            pages = session.Pages; history = session.History;
            // A saved history holds list states only, so each of its steps is a list change.
            undoSteps = Enumerable.Repeat<int[]>(null, history.UndoCount).ToList(); redoSteps = Enumerable.Repeat<int[]>(null, history.RedoCount).ToList();
            // The selection is cleared, because none of the loaded pages were shown before.
            // Autosave then makes the opened project the recovery copy.
            Refresh(new PageDocument[0]); Autosave();
        }

        private async Task SaveProject()
        {
            string path = Pick(new SaveFileDialog(), "save_project", ProjectFilter)?[0]; if (path == null) return;
            // The history is copied on the UI thread, so the save does not see undo or redo made
            // while it runs.
            var current = pages.ToList(); var copy = history.Copy();
            await Busy("saving", token => ScanProject.Save(path, current, copy));
            status.Text = L.T("project_saved");
        }

        /// <summary>
        /// Returns false when the dialog is cancelled, so RenameProfile can stop.
        /// </summary>
        private bool LoadProfile()
        {
            string path = Pick(new OpenFileDialog(), "load_profile", ProfileFilter)?[0]; if (path == null) return false;
            profile = ScanProfile.Load(path); profilePath = path;
            return true;
        }

        private void SaveProfile()
        {
            // Suggests the profile's name as the file name.
            string path = Pick(new SaveFileDialog { FileName = profile.Name }, "save_profile", ProfileFilter)?[0]; if (path == null) return;
            profile.Save(path); profilePath = path; status.Text = L.T("saved");
        }

        /// <summary>
        /// Renames the current profile's file (asking for one when none is loaded); the profile's
        /// Name becomes the new file name without extension.
        /// </summary>
        private void RenameProfile()
        {
            // With no profile file yet, the user picks one first; cancelling that ends the rename.
            if (profilePath == null && !LoadProfile()) return;
            string path = Pick(new SaveFileDialog { InitialDirectory = Path.GetDirectoryName(profilePath), FileName = Path.GetFileName(profilePath) }, "rename_profile", ProfileFilter)?[0]; if (path == null) return;
            // Read back from its file, so the renamed file holds the stored settings with only
            // Name changed; the window's profile keeps its other in-memory values.
            var renamed = ScanProfile.Load(profilePath); renamed.Name = Path.GetFileNameWithoutExtension(path);
            AtomicFile.RenameWithContent(profilePath, path, renamed.Serialize());
            // The old path is no longer used after the rename.
            profilePath = path; profile.Name = renamed.Name; status.Text = L.T("saved");
        }

        private EnhanceOptions Options()
        {
            // A snapshot of the current choices, fixed for the length of one preview or enhance
            // run.
            return new EnhanceOptions { Deskew = settings.Deskew, CropWhite = settings.CropWhite, CleanBackground = settings.CleanBackground, Grayscale = grayscale, BlackWhite = blackWhite,
                RemovePunchHoles = settings.RemovePunchHoles, RemoveBorders = settings.RemoveBorders, Descreen = settings.Descreen, Brightness = settings.Brightness, Contrast = settings.Contrast };
        }

        /// <summary>
        /// Runs the job on the thread pool with the window disabled and Cancel shown; the caller
        /// continues on the UI thread.
        /// </summary>
        private async Task Busy(string key, Action<CancellationToken> job)
        {
            // A new source for each job; it is disposed when the job ends, after the field stops
            // pointing at it.
            using (var source = new CancellationTokenSource())
            {
                // Disabling work blocks every other command, while the Cancel button outside it
                // stays usable.
                cancellation = source; work.IsEnabled = false; cancel.Visibility = Visibility.Visible; status.Text = L.T(key);
                // The job runs on the thread pool, and the await returns to the UI thread.
                // Exceptions, including cancellation, pass through to the caller after the finally
                // restores the window.
                try { await Task.Run(() => job(source.Token)); }
                finally { cancellation = null; work.IsEnabled = true; cancel.Visibility = Visibility.Collapsed; UpdateStatus(); }
            }
        }

        /// <summary>
        /// Captures the workspace on the UI thread and writes it in the background. Saves are
        /// chained so an older snapshot never lands after a newer one; a failed autosave is
        /// ignored.
        /// </summary>
        private void Autosave()
        {
            // After closing begins, no new snapshot is queued, so the deletion in Closing is
            // final.
            if (closed) return;
            // Pages and history are captured on the UI thread, so the background write sees one
            // consistent state.
            var data = ScanProject.Capture(pages); var copy = history.Copy(); string path = ScanProject.RecoveryPath;
            // ContinueWith runs whether the earlier save succeeded or failed. Swallowing errors
            // keeps the chain going, and the writes run on the thread pool one after another.
            autosave = autosave.ContinueWith(previous => { try { ScanProject.SaveSnapshot(path, data, copy); } catch { } }, TaskScheduler.Default);
        }

        /// <summary>
        /// Wraps a plain action so synchronous commands get the same error handling.
        /// </summary>
        private void Run(Action action) { Run(() => { action(); return Task.CompletedTask; }); }

        /// <summary>
        /// Every command runs through here: a cancel ends quietly and any error is shown, so the
        /// window never crashes.
        /// </summary>
        private async void Run(Func<Task> action)
        {
            // TaskCanceledException derives from OperationCanceledException, so cancelled tasks
            // end quietly too.
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { MessageBox.Show(this, L.T("error") + Environment.NewLine + ex.Message, L.T("app"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Refresh(IEnumerable<PageDocument> select)
        {
            var keep = new HashSet<PageDocument>(select);
            // New row objects are made on every refresh, so selection is restored by page. A page
            // whose PNG bytes did not change reuses its cached thumbnail.
            var rows = pages.Select((p, i) => new PageRow { Page = p, Thumbnail = thumbnails.GetValue(p.CurrentPng, Thumbnail), Label = L.T("page") + " " + (i + 1), Detail = p.SourceName + (p.Modified ? " · " + L.T("modified") : "") }).ToList();
            list.ItemsSource = rows;
            // Adding to SelectedItems works because the list box allows extended selection.
            foreach (var row in rows) if (keep.Contains(row.Page)) list.SelectedItems.Add(row);
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            int count = list.SelectedItems.Count;
            // An empty workspace takes precedence over the selection count, and "ready" is shown
            // only when pages exist but none are selected.
            status.Text = pages.Count == 0 ? L.T("no_pages") + " · " + L.T("add_pages") : count > 0 ? string.Format(L.T("selected_count"), count) : L.T("ready");
        }

        /// <summary>
        /// Indices of the selected pages in page order; with none selected, the status asks for a
        /// selection.
        /// </summary>
        private List<int> Need()
        {
            // Sorted by position so commands act in page order whatever order the rows were
            // clicked; rows whose page has left the list are dropped.
            var selected = list.SelectedItems.Cast<PageRow>().Select(r => pages.IndexOf(r.Page)).Where(i => i >= 0).OrderBy(i => i).ToList();
            if (selected.Count == 0) status.Text = L.T("select_page");
            return selected;
        }

        /// <summary>
        /// Unlike Need, keeps the selection order and returns page objects, which survive list
        /// changes.
        /// </summary>
        private List<PageDocument> SelectedPages() { return list.SelectedItems.Cast<PageRow>().Select(r => r.Page).ToList(); }

        private void PressRow(object sender, MouseButtonEventArgs e)
        {
            dragRow = RowAt(e.OriginalSource); dragStart = e.GetPosition(list);
            // Pressing a row that is already selected keeps the whole selection, so it can be
            // dragged; a plain click without a drag selects just that row on release.
            keepSelection = dragRow != null && list.SelectedItems.Contains(dragRow) && Keyboard.Modifiers == ModifierKeys.None;
            // Handling the press stops the ListBox from selecting only this row, so the whole
            // selection can be dragged.
            if (keepSelection) e.Handled = true;
        }

        private void ReleaseRow(object sender, MouseButtonEventArgs e)
        {
            // A press on a selected row that never became a drag still selects just that row.
            if (keepSelection) list.SelectedItem = dragRow;
            keepSelection = false; dragRow = null;
        }

        private void DragRow(object sender, MouseEventArgs e)
        {
            // Only a press that began on a row can start a drag.
            if (dragRow == null || e.LeftButton != MouseButtonState.Pressed) return;
            Vector moved = e.GetPosition(list) - dragStart;
            // Moves smaller than the system drag distance on both axes count as a click.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Cleared before DoDragDrop, which blocks until the drop, so the release after the
            // drop leaves the selection alone.
            var row = dragRow; dragRow = null; keepSelection = false;
            // The dragged row is the payload, but DropRow moves the whole current selection.
            DragDrop.DoDragDrop(list, new DataObject(typeof(PageRow), row), DragDropEffects.Move);
        }

        private void DropRow(object sender, DragEventArgs e)
        {
            var target = RowAt(e.OriginalSource);
            // A drop onto a selected row would change nothing.
            if (target == null || list.SelectedItems.Contains(target) || !e.Data.GetDataPresent(typeof(PageRow))) return;
            // Goes through Run because drop handlers cannot await, and errors should show like any
            // other command.
            Run(() => Organize((current, selected) => PageOrder.MoveBefore(current, selected, target.Page)));
        }

        private PageRow RowAt(object source)
        {
            // ContainerFromElement walks up from the element that was hit to its ListBoxItem;
            // clicks outside any row give null.
            var item = source is DependencyObject d ? ItemsControl.ContainerFromElement(list, d) as ListBoxItem : null;
            return item == null ? null : item.DataContext as PageRow;
        }

        private string[] Pick(FileDialog dialog, string titleKey, string filter)
        {
            dialog.Title = L.T(titleKey); dialog.Filter = filter;
            // Returns every chosen name; single-file callers take the first.
            return dialog.ShowDialog(this) == true ? dialog.FileNames : null;
        }

        private static BitmapSource Thumbnail(byte[] png)
        {
            var image = new BitmapImage();
            // OnLoad decodes the image before the stream is disposed. DecodePixelWidth keeps only
            // a 120-pixel-wide copy in memory, not the full page.
            using (var stream = new MemoryStream(png, false)) { image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 120; image.StreamSource = stream; image.EndInit(); }
            // Frozen so the cached thumbnail can be shared and is never changed afterwards.
            image.Freeze(); return image;
        }

        private static DataTemplate RowTemplate()
        {
            var row = new FrameworkElementFactory(typeof(StackPanel)); row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal); row.SetValue(MarginProperty, new Thickness(4));
            // Fixed thumbnail box; the Image scales the 120-pixel decode to fit it.
            var image = new FrameworkElementFactory(typeof(Image)); image.SetBinding(Image.SourceProperty, new Binding("Thumbnail")); image.SetValue(WidthProperty, 96.0); image.SetValue(HeightProperty, 124.0); image.SetValue(MarginProperty, new Thickness(0, 0, 14, 0));
            var text = new FrameworkElementFactory(typeof(StackPanel)); text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var label = new FrameworkElementFactory(typeof(TextBlock)); label.SetBinding(TextBlock.TextProperty, new Binding("Label")); label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            var detail = new FrameworkElementFactory(typeof(TextBlock)); detail.SetBinding(TextBlock.TextProperty, new Binding("Detail"));
            text.AppendChild(label); text.AppendChild(detail); row.AppendChild(image); row.AppendChild(text);
            return new DataTemplate(typeof(PageRow)) { VisualTree = row };
        }

        /// <summary>
        /// Two overloads, so both synchronous methods and async methods returning Task can be bound
        /// directly.
        /// </summary>
        private Button Command(string key, bool primary, Action action) { var b = Button(L.T(key), primary); b.Click += delegate { Run(action); }; return b; }
        private Button Command(string key, bool primary, Func<Task> action) { var b = Button(L.T(key), primary); b.Click += delegate { Run(action); }; return b; }
        /// <summary>
        /// Primary commands are filled in the accent colour with white text; the automation name
        /// matches the caption.
        /// </summary>
        private static Button Button(string text, bool primary) { var b = new Button { Content = text, FontSize = 16, MinHeight = 46, MinWidth = 130, Margin = new Thickness(8, 6, 0, 6), Padding = new Thickness(15, 7, 15, 7), Background = primary ? new SolidColorBrush(Color.FromRgb(16, 125, 103)) : Brushes.White, Foreground = primary ? Brushes.White : Brushes.Black }; AutomationProperties.SetName(b, text); return b; }
        private static TextBlock Heading(string key) { return new TextBlock { Text = L.T(key), FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(17, 56, 59)), Margin = new Thickness(8, 14, 0, 4) }; }
        private static TextBlock Label(string key) { return new TextBlock { Text = L.T(key), FontSize = 16, Margin = new Thickness(8, 8, 0, 0), TextWrapping = TextWrapping.Wrap }; }
        private static ComboBox Combo(string key) { var c = new ComboBox { FontSize = 16, MinHeight = 42, Margin = new Thickness(8, 4, 0, 6) }; AutomationProperties.SetName(c, L.T(key)); return c; }
        /// <summary>
        /// Listens to Click, which is raised by user input only, so setting IsChecked in code never
        /// writes back into settings.
        /// </summary>
        private static CheckBox Check(string key, bool value, Action<bool> set) { var c = new CheckBox { Content = L.T(key), IsChecked = value, FontSize = 16, MinHeight = 34, Margin = new Thickness(8, 2, 0, 2), VerticalContentAlignment = VerticalAlignment.Center }; c.Click += delegate { set(c.IsChecked == true); }; return c; }

        /// <summary>
        /// A whole-number slider under a label that shows its value.
        /// </summary>
        private static StackPanel Scale(string key, int minimum, int maximum, int value, Action<int> set)
        {
            var label = Label(key); label.Text = L.T(key) + ": " + value;
            // Snapping to ticks of 1 keeps the value whole; the handler still rounds before
            // passing it on.
            var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value, SmallChange = 1, LargeChange = 10, TickFrequency = 1, IsSnapToTickEnabled = true, Margin = new Thickness(8, 2, 0, 4) };
            AutomationProperties.SetName(slider, L.T(key));
            // Updates the setting and the label on every change, so the label always shows the
            // value in use.
            slider.ValueChanged += (sender, e) => { int v = (int)Math.Round(e.NewValue); set(v); label.Text = L.T(key) + ": " + v; };
            var panel = new StackPanel(); panel.Children.Add(label); panel.Children.Add(slider); return panel;
        }
    }
}
