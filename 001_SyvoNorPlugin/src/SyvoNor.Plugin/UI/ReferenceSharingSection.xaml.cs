/*
 * A WPF section that exports one stored lap reference to a share file and imports share files into
 * a catalog of imported references, which the user can then use, stop using, delete or restore. A
 * 500 ms dispatcher timer calls RefreshLive, which rebuilds the export combo and the imported list
 * only when a signature string built from the current data changes. Export copies the form fields
 * on the UI thread, fetches the item through OnWorker, then serialises and writes the package off
 * the UI thread. Import has two steps: the chosen file is decoded off-thread and staged as a
 * preview, and only Confirm hands the ticked entries to the catalog. The _busy flag and the staged
 * package gate which buttons are enabled, and row actions post to the engine and come back through
 * ToUi.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using SyvoNor.Core;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontWeights = System.Windows.FontWeights;
using Orientation = System.Windows.Controls.Orientation;
using UserControl = System.Windows.Controls.UserControl;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Reference sharing: export the lap for the car and track on screen and import a
    /// friend's file. Every file crossing the section's boundary is decoded on a worker, you see
    /// exactly what importing will do, and nothing becomes a cue until you choose Use at the
    /// bottom.
    /// </summary>
    public partial class ReferenceSharingSection : UserControl
    {
        /// <summary>
        /// Shared by every instance for status text that reports a problem; the brush is frozen so
        /// it is immutable and usable from any thread.
        /// </summary>
        private static readonly Brush Warn = Frozen(Color.FromRgb(0xF1, 0xC8, 0x79));

        /// <summary>
        /// Builds a solid brush and freezes it before returning, which is what lets the static
        /// field above be shared.
        /// </summary>
        private static Brush Frozen(Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Used by the save dialog only; the open dialog has its own filter that also offers all
        /// files.
        /// </summary>
        private const string Filter = "SyvoNor share file (*.gtbshare)|*.gtbshare";

        // A worker turn should answer in milliseconds; this only keeps the section from waiting
        // forever on a worker that never started.
        private const int WorkerTimeoutMs = 30000;

        /// <summary>
        /// Source of the context, engine, manager, catalog, status board and data pack; the
        /// properties below read through it on every access.
        /// </summary>
        private readonly ReferencesModule _module;
        /// <summary>
        /// Ticks on the dispatcher thread, so RefreshLive can touch controls directly; it is
        /// started in Section_Loaded and stopped in Section_Unloaded.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Snapshot of the catalog from the last ReloadList; it starts empty so RefreshLive and
        /// BuildImportedList can enumerate it before the first load finishes.
        /// </summary>
        private ImportedReference[] _imported = new ImportedReference[0];
        /// <summary>
        /// Package that is decoded and shown in the preview but not imported yet; while it is set,
        /// Import is disabled and ImportButton_Click returns early, and only ClearPreview resets
        /// it.
        /// </summary>
        private SharePackage _staged;
        /// <summary>
        /// One row per entry of the staged package, in the same order, so each row's Index points
        /// back into package.Entries.
        /// </summary>
        private readonly List<PreviewRow> _previewRows = new List<PreviewRow>();
        /// <summary>
        /// Token source for the current read or import; each new operation disposes the old one
        /// first, and unloading, Cancel or a failed confirm cancel it.
        /// </summary>
        private CancellationTokenSource _importCancel;
        /// <summary>
        /// Last rendered keys for the imported list and the export combo; setting either one to
        /// empty forces a rebuild on the next RefreshLive.
        /// </summary>
        private string _listSignature = "";
        private string _exportSignature = "";
        /// <summary>
        /// True while an export, a read or a confirm runs; it disables the action buttons and is
        /// part of the list signature, so the row buttons are rebuilt when it flips.
        /// </summary>
        private bool _busy;

        public ReferenceSharingSection(ReferencesModule module)
        {
            _module = module;
            InitializeComponent();
            // The tick is wired here, but polling only starts once the control is loaded.
            _timer.Tick += delegate { RefreshLive(); };
        }

        /// <summary>
        /// Read on each access, so a context or engine replaced on the module is picked up; Engine
        /// may be null, which V2Ready checks.
        /// </summary>
        private PluginContext Ctx { get { return _module.Context; } }
        private CoachEngine Engine { get { return Ctx.Engine; } }

        private ReferenceManager Manager { get { return _module.Manager; } }

        /// <summary>
        /// True only when the engine, its services and the manager all exist; when false, own laps
        /// cannot be exported, Use and Stop using are disabled, and OnWorker runs work on the
        /// thread pool instead.
        /// </summary>
        private bool V2Ready { get { return Engine != null && Engine.Services != null && Manager != null; } }

        private ImportedReferenceCatalog Catalog { get { return _module.ImportedCatalog; } }

        // --- lifecycle ------------------------------------------------------

        private void Section_Loaded(object sender, RoutedEventArgs e)
        {
            // The first refresh runs with the empty snapshot; ReloadList then fills _imported
            // asynchronously and forces both rebuilds.
            RefreshLive();
            ReloadList();
            _timer.Start();
        }

        private void Section_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops polling and cancels any pending read or import so the background code sees the
            // token; the source itself is not disposed here.
            _timer.Stop();
            // Copied to a local so the null check and Cancel act on the same instance.
            var cancel = _importCancel;
            if (cancel != null) cancel.Cancel();
        }

        /// <summary>
        /// Runs work on the engine's single worker and never waits on it from here: a busy worker
        /// queues the request behind the current turn (a few milliseconds), and the timeout is the
        /// backstop for a worker that stopped answering, so the plugin's control can never freeze.
        /// </summary>
        private async Task<T> OnWorker<T>(Func<T> work)
        {
            // The completion source turns the posted delegate into an awaitable task; an exception
            // thrown by work is stored in it and rethrown at the final await.
            var done = new TaskCompletionSource<T>();
            Action action = delegate
            {
                try { done.TrySetResult(work()); }
                catch (Exception ex) { done.TrySetException(ex); }
            };
            // Without a ready engine there is no engine worker to post to, so the work goes to the
            // thread pool.
            if (V2Ready) Engine.Post(action);
            else Task.Run(action);
            // Waits for whichever finishes first; on timeout the work may still run later, and its
            // result only lands in done.Task, which nothing awaits any more.
            var finished = await Task.WhenAny(done.Task, Task.Delay(WorkerTimeoutMs));
            if (!ReferenceEquals(finished, done.Task))
                throw new TimeoutException("SyvoNor was busy. Try again in a moment.");
            // The task has already completed here, so this await returns the value at once or
            // rethrows the exception from work.
            return await done.Task;
        }

        // --- file dialogs (main thread) -------------------------------------

        private bool Show(Microsoft.Win32.CommonDialog dialog, TextBlock status)
        {
            // Returns true only when the user confirmed; ShowDialog returns a nullable bool and
            // null counts as false.
            try
            {
                // With an owner window the dialog is modal to the window hosting this control;
                // when the control is not in a window, the parameterless overload is used.
                var owner = Window.GetWindow(this);
                return owner != null ? dialog.ShowDialog(owner) ?? false : dialog.ShowDialog() ?? false;
            }
            catch (Exception e)
            {
                // A dialog that cannot open is reported in the caller's status block in the
                // warning colour and treated as a cancel.
                status.Foreground = Warn;
                status.Text = "The file dialog could not be opened: " + e.Message;
                return false;
            }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // Refreshing at once makes the buttons change state without waiting up to 500 ms for
            // the next tick.
            RefreshLive();
        }

        // --- live state -----------------------------------------------------

        /// <summary>Adjusts what can be done without rebuilding the list and fields under the cursor.</summary>
        private void RefreshLive()
        {
            // A missing board makes every status below null, which leaves only the imported
            // choices in the export list.
            var board = _module.Board;
            var reference = board?.Get<ReferenceStatus>();
            var identity = board?.Get<IdentityStatus>();
            var car = board?.Get<CarLiveStatus>();

            var items = new List<ExportChoice>();
            // Own choices need a ready engine, an identified track and a reference status; each
            // kind is offered only when its lap time is positive, so an OwnBestLapMs of 0 means no
            // own best is listed.
            if (V2Ready && identity != null && identity.TrackKey != "unknown" && reference != null)
            {
                if (reference.OwnBestLapMs > 0)
                    items.Add(new ExportChoice { Own = true, Kind = ReferenceKind.OwnBest, Text = "Own best  " + ShareText.Lap(reference.OwnBestLapMs) });
                if (reference.CompositeLapMs > 0)
                    items.Add(new ExportChoice { Own = true, Kind = ReferenceKind.Composite, Text = "Composite  " + ShareText.Lap(reference.CompositeLapMs) + "  (best segments, not one lap)" });
                if (reference.CapturedLapMs > 0)
                    items.Add(new ExportChoice { Own = true, Kind = ReferenceKind.Captured, Text = "Captured  " + ShareText.Lap(reference.CapturedLapMs) });
            }
            // Imported references are listed without any track or car check, so they can be
            // exported in any context.
            foreach (var r in _imported)
                items.Add(new ExportChoice { ImportedId = r.Id, Text = "Imported: " + r.Info.DisplayLabel + "  " + ShareText.Lap(r.Info.LapTimeMs) });

            // The combo is rebuilt only when the item texts, track or car change, so a selection
            // the user made is not reset on every tick.
            var signature = string.Join("|", items.Select(c => c.Text)) + "|" + identity?.TrackKey + "|" + car?.CarKey;
            if (signature != _exportSignature)
            {
                _exportSignature = signature;
                // The previous selection is captured before Clear and restored by matching Own,
                // Kind and ImportedId rather than text, so a new lap time for the same kind keeps
                // it selected.
                var previous = (ExportCombo.SelectedItem as ComboBoxItem)?.Tag as ExportChoice;
                ExportCombo.Items.Clear();
                foreach (var c in items)
                {
                    var entry = new ComboBoxItem { Content = c.Text, Tag = c };
                    ExportCombo.Items.Add(entry);
                    if (previous != null && previous.Own == c.Own && previous.Kind == c.Kind && previous.ImportedId == c.ImportedId)
                        ExportCombo.SelectedItem = entry;
                }
                // If the previous choice is gone, the first item is selected so Export stays
                // usable.
                if (ExportCombo.SelectedItem == null && ExportCombo.Items.Count > 0) ExportCombo.SelectedIndex = 0;
            }
            var hasSelection = ExportCombo.SelectedItem != null;
            ExportButton.IsEnabled = !_busy && hasSelection;
            // The hint is written only when the status is empty and removed only while it is still
            // that hint, so an export result message is never overwritten.
            if (!hasSelection && ExportStatus.Text.Length == 0)
                ExportStatus.Text = "Nothing to export yet: drive a clean lap on an identified track, or import a reference.";
            else if (hasSelection && ExportStatus.Text.StartsWith("Nothing to export yet", StringComparison.Ordinal))
                ExportStatus.Text = "";

            var selectedChoice = (ExportCombo.SelectedItem as ComboBoxItem)?.Tag as ExportChoice;
            // The label, shared-by, conditions, note and trace fields apply only to own laps, so
            // they are disabled when an imported reference is selected.
            ExportFields.IsEnabled = selectedChoice == null || selectedChoice.Own;

            // A new import is blocked while a preview is staged, and Confirm is blocked only while
            // busy.
            ImportButton.IsEnabled = !_busy && _staged == null;
            ConfirmImportButton.IsEnabled = !_busy;

            // Rebuild the imported list only when its data or the current context changes, so
            // clicks on a row never land on a rebuilt button.
            var inUseId = reference?.ImportedId ?? "";
            // Each entry contributes its Id and State, and V2Ready and _busy are included because
            // the row buttons' enabled state depends on them.
            var listSignature = string.Join("|", _imported.Select(r => r.Id + r.State))
                + "|" + inUseId + "|" + identity?.TrackKey + "|" + car?.CarKey + "|" + V2Ready + "|" + _busy;
            if (listSignature != _listSignature)
            {
                _listSignature = listSignature;
                // Rebuilding only on a signature change keeps row buttons from being replaced
                // under the cursor between ticks.
                BuildImportedList(inUseId, identity?.TrackKey ?? "", car?.CarKey ?? "", CurrentEra(reference));
            }
        }

        private string CurrentEra(ReferenceStatus st)
        {
            // Uses the status era when one is reported and non-empty; otherwise, including when
            // there is no status, it falls back to the pack's current era.
            return st != null && st.PhysicsEra.Length > 0 ? st.PhysicsEra : _module.Pack.Eras.Current;
        }

        /// <summary>
        /// Runs the catalog listing on the thread pool; on failure _imported keeps its old value
        /// and the error is shown, and both signatures are cleared so the list and combo are
        /// rebuilt either way.
        /// </summary>
        private async void ReloadList()
        {
            try
            {
                // Read into a local on the UI thread so the background lambda does not go through
                // the module property.
                var catalog = Catalog;
                _imported = await Task.Run(() => catalog.List());
            }
            catch (Exception e)
            {
                ListStatus.Text = "The imported list could not be read: " + e.Message;
            }
            _listSignature = "";
            _exportSignature = "";
            RefreshLive();
        }

        /// <summary>
        /// Keeps the field enabling in step with the user's choice at once, rather than at the next
        /// tick.
        /// </summary>
        private void ExportCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var choice = (ExportCombo.SelectedItem as ComboBoxItem)?.Tag as ExportChoice;
            ExportFields.IsEnabled = choice == null || choice.Own;
        }

        // --- export ---------------------------------------------------------

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The choice is read before any await, so a later change of selection does not affect
            // this export.
            var choice = (ExportCombo.SelectedItem as ComboBoxItem)?.Tag as ExportChoice;
            if (choice == null || _busy) return;

            // Unknown track and car stop own exports only; an imported reference is exported from
            // the catalog and needs neither.
            var track = V2Ready ? Manager.Track : TrackKey.Unknown;
            var car = V2Ready ? Manager.Car : CarIdentity.Unknown;
            if (choice.Own && (track.IsUnknown || car.Equals(CarIdentity.Unknown)))
            {
                ExportStatus.Text = "SyvoNor does not know the track and car yet, so there is no reference to export.";
                return;
            }

            // Field values are copied before the dialog and the awaits, so the worker lambdas
            // never touch controls and edits made meanwhile do not change this export.
            var label = LabelBox.Text;
            var sharedBy = SharedByBox.Text;
            var tyres = TyresBox.Text;
            var bop = BopBox.Text;
            var note = NoteBox.Text;
            var includeTrace = TraceCheck.IsChecked ?? false;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Filter,
                DefaultExt = ".gtbshare",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = SuggestFileName(choice, track, car, label),
            };
            if (!Show(dialog, ExportStatus)) return;
            var path = dialog.FileName;

            // Busy is set only once a path is chosen, so cancelling the dialog leaves everything
            // unchanged.
            SetBusy(true);
            // Resets the colour, since an earlier failure may have left the status in the warning
            // colour.
            ExportStatus.Foreground = (Brush)FindResource("Muted");
            ExportStatus.Text = "Exporting.";
            try
            {
                var store = Ctx.Store;
                var catalog = Catalog;
                // The item is built through OnWorker: an own lap from the store by track, car and
                // kind, or an imported one from the catalog by id; null means it is no longer
                // stored.
                ShareExportItem item = await OnWorker(() => choice.Own
                    ? ShareExportItem.FromStore(store, track, car, choice.Kind)
                    : catalog.ExportItem(choice.ImportedId));

                // Returning inside the try still runs the finally, so busy is cleared.
                if (item == null)
                {
                    ExportStatus.Text = "That reference is not stored (any more), so nothing was exported.";
                    return;
                }
                // User fields go onto own items only; tyres and BoP are added as declared
                // conditions only when non-blank, and an imported item keeps what the catalog gave
                // it.
                if (choice.Own)
                {
                    item.Label = label;
                    item.SharedBy = sharedBy;
                    item.Note = note;
                    if (!string.IsNullOrWhiteSpace(tyres)) item.Conditions["tyres"] = new ShareCondition(tyres, "declared");
                    if (!string.IsNullOrWhiteSpace(bop)) item.Conditions["bop"] = new ShareCondition(bop, "declared");
                    item.IncludeTrace = includeTrace;
                }

                // The version is read on the UI thread and passed in, so WritePackage only needs
                // its arguments.
                var version = DataPackUpdater.PluginVersion().ToString();
                var manifest = await Task.Run(() => WritePackage(path, item, version));
                // One item was written, so the first manifest reference describes it.
                var written = manifest.References[0];

                ExportStatus.Text = "Saved " + Path.GetFileName(path) + ": " + written.CarName + " on " + written.TrackName
                    + ", " + written.LapTimeText + ", " + written.BrakePoints.ToString(CultureInfo.InvariantCulture) + " brake points, "
                    + (written.HasTrace ? "with the lap trace" : "without the lap trace")
                    + ". Send the file to your friend yourself.";
            }
            catch (ShareFormatException fe)
            {
                // Format errors carry a message written for the user and are shown as they are;
                // any other error gets a generic prefix.
                ExportStatus.Foreground = Warn;
                ExportStatus.Text = fe.Message;
            }
            catch (Exception ex)
            {
                ExportStatus.Foreground = Warn;
                ExportStatus.Text = "The file could not be saved: " + ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The whole package is serialised into memory first, so a failure while serialising throws
        /// before anything is written at the target path; the bytes are then passed to the store's
        /// WriteAtomic.
        /// </summary>
        private static ShareManifest WritePackage(string path, ShareExportItem item, string version)
        {
            byte[] bytes;
            ShareManifest manifest;
            using (var memory = new MemoryStream())
            {
                manifest = SharePackageWriter.Write(memory, new[] { item }, version, DateTime.UtcNow);
                bytes = memory.ToArray();
            }
            // The store is rooted at the target's folder; GetFullPath resolves a relative path
            // before the folder is taken.
            var store = new DirectoryFileStore(Path.GetDirectoryName(Path.GetFullPath(path)));
            store.WriteAtomic(Path.GetFileName(path), s => s.Write(bytes, 0, bytes.Length));
            return manifest;
        }

        /// <summary>
        /// Builds the base from track, car and label (or the kind when the label is blank) for own
        /// laps, and from the catalog snapshot for imported ones, using "reference" when the id is
        /// not found.
        /// </summary>
        private string SuggestFileName(ExportChoice choice, TrackKey track, CarIdentity car, string label)
        {
            string basis;
            if (choice.Own)
            {
                basis = track.DisplayName + " " + car.Name + " " + (string.IsNullOrWhiteSpace(label) ? choice.Kind.ToString() : label);
            }
            else
            {
                var r = _imported.FirstOrDefault(x => x.Id == choice.ImportedId);
                basis = r == null ? "reference" : r.Info.TrackName + " " + r.Info.CarName + " " + r.Info.DisplayLabel;
            }
            // Keeps ASCII letters, digits, hyphen and underscore and turns any run of other
            // characters into one space; for example "Spa: GT3 / best" becomes "SyvoNor Spa GT3
            // best.gtbshare". The loop stops once 80 characters, including the prefix, are
            // reached.
            var clean = new StringBuilder("SyvoNor ");
            foreach (var ch in basis)
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                    || ch == '-' || ch == '_')
                {
                    clean.Append(ch);
                }
                else if (clean.Length > 0 && clean[clean.Length - 1] != ' ')
                {
                    clean.Append(' ');
                }
                if (clean.Length >= 80) break;
            }
            return clean.ToString().Trim() + ".gtbshare";
        }

        // --- import: read and decode ---------------------------------------

        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second import while busy or while a preview is waiting for Confirm
            // or Cancel.
            if (_busy || _staged != null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "SyvoNor share file (*.gtbshare)|*.gtbshare|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false,
            };
            if (!Show(dialog, ImportStatus)) return;
            var path = dialog.FileName;

            SetBusy(true);
            ImportStatus.Foreground = (Brush)FindResource("Muted");
            ImportStatus.Text = "Checking " + Path.GetFileName(path) + ".";
            // The old source is disposed before it is replaced; the new one cancels itself after
            // 60 seconds, which bounds the read.
            if (_importCancel != null) _importCancel.Dispose();
            _importCancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Only the token is captured by the read, not the field, which is replaced by later
            // operations.
            var token = _importCancel.Token;
            try
            {
                SharePackageReadResult read;
                KeyValuePair<ImportedReference, ImportedReference[]>[] existing;
                try
                {
                    // Reading is bounded (size caps), but it still runs off this thread.
                    var catalog = Catalog;
                    read = await Task.Run(() =>
                    {
                        // The file is opened read-only and shared for reading; format problems
                        // come back through read.Ok and read.Error rather than as exceptions.
                        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                            return SharePackageReader.Read(stream, token);
                    });

                    if (!read.Ok)
                    {
                        ImportStatus.Foreground = Warn;
                        ImportStatus.Text = read.Error + " Nothing was imported.";
                        return;
                    }

                    var package = read.Package;
                    // For each entry, finds an exact duplicate already in the catalog (null when
                    // none) and the other imported references for the same car and track; the
                    // pairs keep entry order so index i matches entry i in ShowPreview.
                    existing = await Task.Run(() => package.Entries.Select(en => new KeyValuePair<ImportedReference, ImportedReference[]>(
                        catalog.FindDuplicate(en.Info), catalog.FindOthersForPair(en.Info))).ToArray());

                    // Staged only after the decode and the lookups succeed, so any exception
                    // leaves Import available.
                    _staged = package;
                    ShowPreview(package, Path.GetFileName(path),
                        existing.Select(k => k.Key).ToArray(), existing.Select(k => k.Value).ToArray());
                    ImportStatus.Text = "Check the preview, then import or cancel.";
                }
                catch (OperationCanceledException)
                {
                    // Reached when the token is cancelled by unloading or by the 60-second limit.
                    ImportStatus.Text = "Import cancelled. Nothing was changed.";
                }
                catch (Exception ex)
                {
                    ImportStatus.Foreground = Warn;
                    ImportStatus.Text = "The file could not be read: " + ex.Message + " Nothing was imported.";
                }
            }
            finally
            {
                // Runs on the early return as well, so busy is always cleared after a read
                // attempt.
                SetBusy(false);
            }
        }

        private void ShowPreview(SharePackage package, string fileName, ImportedReference[] duplicates, ImportedReference[][] others)
        {
            var board = _module.Board;
            // The car, track, era and in-use id are read once when the preview is built and are
            // not refreshed while it stays open.
            var trackKey = board?.Get<IdentityStatus>()?.TrackKey ?? "";
            var carKey = board?.Get<CarLiveStatus>()?.CarKey ?? "";
            var era = CurrentEra(board?.Get<ReferenceStatus>());
            var inUseId = board?.Get<ReferenceStatus>()?.ImportedId ?? "";

            PreviewEntries.Children.Clear();
            _previewRows.Clear();
            // Shows the file name and entry count with singular or plural, and the app version
            // only when the manifest has one.
            PreviewTitle.Text = fileName + ": " + package.Entries.Count.ToString(CultureInfo.InvariantCulture)
                + (package.Entries.Count == 1 ? " reference" : " references")
                + (package.Manifest.AppVersion.Length > 0 ? ", made with SyvoNor " + package.Manifest.AppVersion : "");

            for (var i = 0; i < package.Entries.Count; i++)
            {
                var info = package.Entries[i].Info;
                var block = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
                var row = new PreviewRow { Index = i };

                // An exact duplicate is shown unticked and disabled, so Confirm never selects it.
                var isDuplicate = duplicates[i] != null;
                row.Include = new CheckBox
                {
                    Content = info.DisplayLabel,
                    IsChecked = !isDuplicate,
                    IsEnabled = !isDuplicate,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 4),
                };
                // The label is part of the automation name so screen readers can tell the rows
                // apart.
                System.Windows.Automation.AutomationProperties.SetName(row.Include, "Import " + info.DisplayLabel);
                block.Children.Add(row.Include);

                if (isDuplicate)
                {
                    block.Children.Add(Small("You already imported exactly this lap as \"" + duplicates[i].Info.DisplayLabel + "\""
                        + (duplicates[i].IsReplaced ? " (replaced; restore it in the list below)" : "")
                        + ". It is not imported again.", true));
                }

                // The headline is coloured as a warning only when the context is known and does
                // not match; an unknown car or track is not flagged as a mismatch.
                var compat = ShareCompatibility.Check(info, trackKey, carKey, era);
                block.Children.Add(Small(compat.Headline, !compat.MatchesCurrent && compat.ContextKnown));
                foreach (var line in ShareCompatibility.Describe(info))
                    block.Children.Add(Small(line, false));
                foreach (var warning in compat.Warnings)
                    block.Children.Add(Small(warning, true));

                // The replace choice appears only for new laps that have other references for the
                // pair; the first item's empty tag means keep both, and every other tag is the id
                // to replace.
                if (!isDuplicate && others[i].Length > 0)
                {
                    block.Children.Add(Small("You already have " + others[i].Length.ToString(CultureInfo.InvariantCulture)
                        + (others[i].Length == 1 ? " other imported reference" : " other imported references")
                        + " for this car and track:", false));
                    row.Replace = new ComboBox { Width = 520, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
                    System.Windows.Automation.AutomationProperties.SetName(row.Replace, "Keep both or replace an imported reference");
                    row.Replace.Items.Add(new ComboBoxItem { Content = "Keep both (recommended)", Tag = "" });
                    foreach (var o in others[i])
                    {
                        row.Replace.Items.Add(new ComboBoxItem
                        {
                            Content = "Replace \"" + o.Info.DisplayLabel + "\"  " + ShareText.Lap(o.Info.LapTimeMs)
                                + (inUseId.Length > 0 && o.Id == inUseId ? "  (IN USE: your cues go back to your own references; it stays restorable)"
                                                                         : "  (it stays restorable)"),
                            Tag = o.Id,
                        });
                    }
                    // Defaults to keeping both, so nothing is replaced unless the user picks it.
                    row.Replace.SelectedIndex = 0;
                    block.Children.Add(row.Replace);
                }

                PreviewEntries.Children.Add(block);
                _previewRows.Add(row);
            }
            PreviewPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Uses the "Small" style resource; the warn flag overrides the foreground with the warning
        /// brush.
        /// </summary>
        private TextBlock Small(string text, bool warn)
        {
            var block = new TextBlock { Text = text, Style = (Style)FindResource("Small") };
            if (warn) block.Foreground = Warn;
            return block;
        }

        /// <summary>
        /// Dropping the staged package is what re-enables Import at the next refresh.
        /// </summary>
        private void ClearPreview()
        {
            _staged = null;
            _previewRows.Clear();
            PreviewEntries.Children.Clear();
            PreviewPanel.Visibility = Visibility.Collapsed;
        }

        private void CancelImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancels the token in case work tied to it is still running, then drops the preview
            // and refreshes at once.
            if (_importCancel != null) _importCancel.Cancel();
            ClearPreview();
            ImportStatus.Foreground = (Brush)FindResource("Muted");
            ImportStatus.Text = "Import cancelled. Nothing was changed.";
            RefreshLive();
        }

        private async void ConfirmImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Captured before any await, so clearing the preview meanwhile does not change what is
            // imported.
            var package = _staged;
            if (package == null || _busy) return;

            var selections = new List<ShareImportSelection>();
            foreach (var row in _previewRows)
            {
                if (row.Include.IsChecked != true) continue;
                // The replace id is empty when a row has no combo, no selection, or "Keep both";
                // otherwise it is the tag of the chosen item, which is the id of the reference to
                // replace.
                string replaceId = row.Replace != null ? (string)((ComboBoxItem)row.Replace.SelectedItem)?.Tag ?? "" : "";
                selections.Add(new ShareImportSelection(row.Index, replaceId));
            }
            // With nothing ticked the preview stays open, so the user can tick a row or cancel.
            if (selections.Count == 0)
            {
                ImportStatus.Text = "Tick at least one reference, or cancel.";
                return;
            }

            SetBusy(true);
            if (_importCancel != null) _importCancel.Dispose();
            // Unlike the read, this source has no time limit; OnWorker's timeout is what stops the
            // wait.
            _importCancel = new CancellationTokenSource();
            var token = _importCancel.Token;
            try
            {
                var catalog = Catalog;
                // On a failed result the preview stays open, so the user can try again or cancel.
                var result = await OnWorker(() => catalog.Import(package, selections, DateTime.UtcNow, token));
                if (!result.Ok)
                {
                    ImportStatus.Foreground = Warn;
                    ImportStatus.Text = result.Error;
                    return;
                }

                // Every item not reported as Added counts as already there; for example three
                // items with two added read "Imported 2 references (1 already there)".
                var fresh = result.Items.Count(i => i.Outcome == ShareImportOutcome.Added);
                var already = result.Items.Count - fresh;
                ImportStatus.Foreground = (Brush)FindResource("Muted");
                ImportStatus.Text = "Imported " + fresh.ToString(CultureInfo.InvariantCulture)
                    + (fresh == 1 ? " reference" : " references")
                    + (already > 0 ? " (" + already.ToString(CultureInfo.InvariantCulture) + " already there)" : "")
                    + ". Your cues have not changed: press Use on a reference in the list below when you want to follow it.";
                // The preview is cleared and the list reloaded only after a successful import;
                // ReloadList runs on without being awaited.
                ClearPreview();
                ReloadList();

                if (V2Ready)
                {
                    // If any selection replaced a reference, the manager is asked on the engine
                    // worker to stop using a replaced import, and its message is added to the
                    // status only when it actually stopped.
                    var replaced = selections.Any(s => s.ReplaceId.Length > 0);
                    if (replaced)
                    {
                        var manager = Manager;
                        Engine.Post(() => manager.StopUsingReplacedImport(ToUi((stopped, message) =>
                        {
                            if (stopped) ImportStatus.Text = ImportStatus.Text + " " + message;
                        })));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure or timeout cancels the token, which was passed to the import; the
                // preview stays for another try.
                if (_importCancel != null) _importCancel.Cancel();
                ImportStatus.Foreground = Warn;
                ImportStatus.Text = "The import failed: " + ex.Message + " Nothing was changed.";
            }
            finally
            {
                SetBusy(false);
            }
        }

        // --- listing --------------------------------------------------------

        private void BuildImportedList(string inUseId, string trackKey, string carKey, string era)
        {
            // Rebuilds every row with new buttons; RefreshLive calls it only when the list
            // signature changes.
            ImportedList.Children.Clear();
            ImportedEmpty.Visibility = _imported.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var r in _imported)
            {
                var info = r.Info;
                var inUse = r.Id == inUseId;
                var compat = ShareCompatibility.Check(info, trackKey, carKey, era);

                // The text column takes the remaining width and the button column takes only what
                // it needs.
                var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var textColumn = new StackPanel();
                textColumn.Children.Add(new TextBlock
                {
                    Text = info.DisplayLabel + (inUse ? "   IN USE" : "") + (r.IsReplaced ? "   (replaced)" : ""),
                    FontWeight = FontWeights.SemiBold,
                });
                // The import date is shown in local time as year-month-day, formatted with the
                // invariant culture.
                textColumn.Children.Add(Small(info.CarName + " on " + info.TrackName + ",  " + info.LapTimeText
                    + (info.SharedBy.Length > 0 ? ",  from " + info.SharedBy : "")
                    + ",  imported " + r.ImportedUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), false));
                // Shows one of three states: matching the current car and track, meant for another
                // pair, or context not known yet.
                textColumn.Children.Add(Small(compat.MatchesCurrent
                    ? "For the car and track you are on now."
                    : (compat.ContextKnown ? "For another car or track: it cannot be used right now." : "Car and track not known yet."), false));
                // The tooltip joins the descriptive lines and the compatibility warnings, one per
                // line.
                var details = string.Join("\n", ShareCompatibility.Describe(info).Concat(compat.Warnings));
                textColumn.ToolTip = details;
                Grid.SetColumn(textColumn, 0);
                row.Children.Add(textColumn);

                var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Top };
                // Each row gets one main action: Restore for a replaced entry, Stop using for the
                // one in use, otherwise Use, which also needs a ready engine and a matching car
                // and track; Delete is added to every row.
                if (r.IsReplaced)
                {
                    buttons.Children.Add(RowButton("Restore", "Restore " + info.DisplayLabel, !_busy,
                        () => RestoreClicked(r)));
                }
                else if (inUse)
                {
                    buttons.Children.Add(RowButton("Stop using", "Stop using " + info.DisplayLabel, !_busy && V2Ready,
                        () => StopClicked()));
                }
                else
                {
                    buttons.Children.Add(RowButton("Use", "Use " + info.DisplayLabel + " for the cues", !_busy && V2Ready && compat.MatchesCurrent,
                        () => UseClicked(r, compat)));
                }
                buttons.Children.Add(RowButton("Delete", "Delete " + info.DisplayLabel, !_busy, () => DeleteClicked(r, inUse)));
                Grid.SetColumn(buttons, 1);
                row.Children.Add(buttons);

                ImportedList.Children.Add(row);
            }
        }

        /// <summary>
        /// The click calls the supplied action, whose closure holds the reference and compatibility
        /// from when the list was built.
        /// </summary>
        private Button RowButton(string content, string name, bool enabled, Action click)
        {
            var button = new Button { Content = content, IsEnabled = enabled, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(16, 8, 16, 8) };
            System.Windows.Automation.AutomationProperties.SetName(button, name);
            button.Click += delegate { click(); };
            return button;
        }

        /// <summary>Wraps a worker completion so the message arrives on the UI thread.</summary>
        private Action<bool, string> ToUi(Action<bool, string> action)
        {
            // BeginInvoke queues the callback on the dispatcher and returns at once, so the engine
            // worker does not wait for the UI.
            return (ok, message) => Dispatcher.BeginInvoke(new Action(() => action(ok, message)));
        }

        /// <summary>
        /// Asks for confirmation with the compatibility warnings listed, then posts UseImported to
        /// the engine with only the id.
        /// </summary>
        private void UseClicked(ImportedReference r, ShareCompatibility compat)
        {
            if (!V2Ready || _busy) return;
            var question = new StringBuilder();
            question.Append("Follow \"").Append(r.Info.DisplayLabel).Append("\" (").Append(r.Info.LapTimeText).Append(") for your braking cues on this car and track?\n\n");
            foreach (var w in compat.Warnings)
                question.Append("- ").Append(w).Append('\n');
            question.Append("\nA faster lap from someone else is a target to try, not proof that its braking points suit your car setup. Your own best, composite and captured laps are not changed, and Stop using brings your previous choice back.");
            // No is the default button, and any answer other than Yes leaves the cues unchanged.
            if (MessageBox.Show(question.ToString(), "SyvoNor", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            var manager = Manager;
            var id = r.Id;
            Engine.Post(() => manager.UseImported(id, ToUi((ok, message) =>
            {
                // The list is not reloaded here; the board's in-use id is part of the list
                // signature, so a later tick rebuilds the rows once it changes.
                ListStatus.Foreground = ok ? (Brush)FindResource("Muted") : Warn;
                ListStatus.Text = message;
            })));
        }

        /// <summary>
        /// Posts the stop to the engine; its reply is always shown in the muted colour.
        /// </summary>
        private void StopClicked()
        {
            if (!V2Ready || _busy) return;
            var manager = Manager;
            Engine.Post(() => manager.StopUsingImported(ToUi((ok, message) =>
            {
                ListStatus.Foreground = (Brush)FindResource("Muted");
                ListStatus.Text = message;
            })));
        }

        /// <summary>
        /// Asks first; with a ready engine the delete goes through the manager, and the list
        /// reloads in its callback, otherwise the catalog deletes on the thread pool.
        /// </summary>
        private async void DeleteClicked(ImportedReference r, bool inUse)
        {
            if (_busy) return;
            if (MessageBox.Show("Delete the imported reference \"" + r.Info.DisplayLabel + "\"?" + (inUse
                    ? " It is in use now; your cues go back to your own references." : "")
                    + " Your own references are not touched. This cannot be undone (you can import the file again).",
                "SyvoNor", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            var id = r.Id;
            if (V2Ready)
            {
                var manager = Manager;
                Engine.Post(() => manager.DeleteImported(id, ToUi((ok, message) =>
                {
                    ListStatus.Foreground = ok ? (Brush)FindResource("Muted") : Warn;
                    ListStatus.Text = message;
                    ReloadList();
                })));
                // Returning here keeps the catalog path below from also running.
                return;
            }
            try
            {
                var catalog = Catalog;
                var deleted = await Task.Run(() => catalog.Delete(id));
                ListStatus.Text = deleted ? "Imported reference deleted." : "The imported reference could not be deleted.";
            }
            catch (Exception e)
            {
                ListStatus.Text = "The imported reference could not be deleted: " + e.Message;
            }
            // Reloads whether the delete worked or not, so the list matches the catalog.
            ReloadList();
        }

        /// <summary>
        /// Restores through OnWorker, which falls back to the thread pool without an engine, then
        /// reloads the list whatever the outcome.
        /// </summary>
        private async void RestoreClicked(ImportedReference r)
        {
            if (_busy) return;
            try
            {
                var catalog = Catalog;
                var id = r.Id;
                var restored = await OnWorker(() => catalog.Restore(id));
                ListStatus.Text = restored ? "Restored. Both references are in the list now." : "The reference could not be restored.";
            }
            catch (Exception e)
            {
                ListStatus.Text = "The reference could not be restored: " + e.Message;
            }
            ReloadList();
        }

        /// <summary>
        /// Index points into the staged package's entries; Replace stays null when the entry has no
        /// other references for its pair.
        /// </summary>
        private sealed class PreviewRow
        {
            public int Index;
            public CheckBox Include;
            public ComboBox Replace;
        }

        /// <summary>
        /// Either an own lap, where Kind applies, or an imported reference identified by
        /// ImportedId; Text is the combo label and part of the export signature.
        /// </summary>
        private sealed class ExportChoice
        {
            public bool Own;
            public ReferenceKind Kind;
            public string ImportedId;
            public string Text;
        }
    }
}
