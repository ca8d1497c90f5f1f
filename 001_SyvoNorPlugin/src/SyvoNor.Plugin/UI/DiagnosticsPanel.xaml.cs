/*
 * A WPF user control that shows the health of the live telemetry engine, switches capture
 * recording on and off, saves diagnostic settings and exports a private diagnostics ZIP. The
 * constructor fills the controls from settings while `_loading` is set, so change handlers do not
 * write those values back. A 500 ms `DispatcherTimer` starts on Loaded and stops on Unloaded; each
 * tick calls `Refresh`, which redraws from the engine snapshot and the capture state. Capture
 * toggles and marks are only requested from the module and take effect on the next GT7 frame.
 * Export copies settings and provenance on the UI thread, then writes the ZIP on a worker thread
 * through a staging file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    public partial class DiagnosticsPanel : UserControl
    {
        private readonly PluginContext _ctx;
        private readonly TelemetryModule _module;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Stays true during construction so that setting `DiagnosticsCheck.IsChecked` does not
        /// make `DiagnosticsCheck_Changed` save settings and write a probe line.
        /// </summary>
        private bool _loading = true;

        public DiagnosticsPanel(PluginContext ctx, TelemetryModule module)
        {
            _ctx = ctx;
            _module = module;
            InitializeComponent();
            // Falls back to a default `BuildProvenance` when the context has none, so the text is
            // always set.
            ProvenanceText.Text = (ctx.Provenance ?? new BuildProvenance()).ToString();
            RefreshExportFiles();
            // The timer is only created here; `Panel_Loaded` starts it and `Panel_Unloaded` stops
            // it, so it does not tick while the panel is off screen.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (s, e) => Refresh();

            DiagnosticsCheck.IsChecked = ctx.Settings.DiagnosticsMode;
            CaptureMinutesBox.Text = ctx.Settings.CaptureMaxSessionMinutes.ToString(CultureInfo.InvariantCulture);
            CaptureMbBox.Text = ctx.Settings.CaptureMaxTotalMb.ToString(CultureInfo.InvariantCulture);
            ProbeFileText.Text = module.Probe != null
                ? "Probe file: " + module.Probe.CurrentFile
                : "Probe logger not started.";
            _loading = false;
            // Runs once so the fields are filled before the panel is loaded and the timer first
            // ticks.
            Refresh();
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            Refresh();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        /// <summary>
        /// With no snapshot, every field shows "n/a" and the reason is chosen in this order: no
        /// engine, an engine without `Services`, or no frames yet.
        /// </summary>
        private void Refresh()
        {
            var engine = _ctx.Engine;
            var snapshot = engine?.Snapshot;
            if (snapshot == null)
            {
                string why = engine == null ? "not created"
                    : engine.Services == null ? "v1 pipeline (EnableV2Pipeline is off)"
                    : "waiting for GT7 frames";
                TierText.Text = LiveText.Text = RateText.Text = DupText.Text = SessionText.Text =
                    NoseText.Text = FailuresText.Text = "n/a";
                EngineText.Text = "Engine: " + why;
            }
            else
            {
                TierText.Text = snapshot.Tier.ToString();
                LiveText.Text = TelemetryModule.ChannelNames(snapshot.LiveChannels);
                // For example, an `EffectiveHz` of 59.94 shows as "59.9 Hz". The suffix is added
                // only when derivatives are not allowed.
                RateText.Text = Num(snapshot.EffectiveHz, "0.0") + " Hz" +
                    (snapshot.DerivativesAllowed ? "" : "  (derivative-based coaching off)");
                // `DuplicateShare` is a fraction, so 0.034 shows as "3.4 %".
                DupText.Text = Num(snapshot.DuplicateShare * 100, "0.0") + " %";
                SessionText.Text = snapshot.Session.ToString();
                // A NaN median means not enough samples yet. Values above 10 are flagged: 12.3
                // shows "12.3 deg  CONVENTION MISMATCH", while exactly 10 counts as ok.
                NoseText.Text = double.IsNaN(snapshot.NoseCheckMedianDeg)
                    ? "collecting (needs 200 straight frames)"
                    : Num(snapshot.NoseCheckMedianDeg, "0.0") + " deg" +
                      (snapshot.NoseCheckMedianDeg > 10 ? "  CONVENTION MISMATCH" : "  ok");
                FailuresText.Text = snapshot.AnalyzerFailures.ToString(CultureInfo.InvariantCulture);
                EngineText.Text = "Engine: v2, status " + snapshot.Status +
                    ", lap " + snapshot.LapNumber.ToString(CultureInfo.InvariantCulture);
            }

            var capture = _module.Capture;
            var capturing = capture != null && capture.Recording;
            var wanted = _ctx.Settings.CaptureEnabled;
            // The label follows the requested state as well as actual recording. After a start
            // request that has not yet reached a frame, the button already offers Stop.
            CaptureButton.Content = (capturing || wanted) ? "Stop recording" : "Start recording";
            // The status is chosen in priority order: actively recording, then off when not
            // wanted, then a failed file open, then waiting for the next frame.
            CaptureText.Text = capturing
                ? "Recording " + capture.CurrentFile + ", " + capture.FramesWritten.ToString(CultureInfo.InvariantCulture) +
                  " frames written, " + capture.FramesDropped.ToString(CultureInfo.InvariantCulture) + " dropped."
                : !wanted ? "Off."
                : capture != null && capture.OpenFailed
                    ? "Could not open a capture file (see the SimHub log). Press Stop recording, then Start recording to try again."
                    : "Starts with the next GT7 frame.";
        }

        private void DiagnosticsCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            _ctx.Settings.DiagnosticsMode = DiagnosticsCheck.IsChecked == true;
            _ctx.SaveSettings();
            _module.Probe?.Line("diagnostics mode " + (_ctx.Settings.DiagnosticsMode ? "on" : "off"));
        }

        private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(Path.Combine(_ctx.DataRoot, "logs"));
        }

        private void SaveCaptureLimits_Click(object sender, RoutedEventArgs e)
        {
            // Both boxes are checked before either value is stored, so one bad field leaves both
            // limits unchanged. The ranges are inclusive: 1440 minutes is accepted, while 0 or
            // 1441 are rejected, as is non-numeric text.
            if (!int.TryParse(CaptureMinutesBox.Text, out int minutes) || minutes < 1 || minutes > 1440 ||
                !int.TryParse(CaptureMbBox.Text, out int megabytes) || megabytes < 1 || megabytes > 1048576)
            {
                CaptureLimitsNote.Text = "Enter 1–1440 minutes and 1–1048576 MB. Current limits remain unchanged.";
                return;
            }
            _ctx.Settings.CaptureMaxSessionMinutes = minutes;
            _ctx.Settings.CaptureMaxTotalMb = megabytes;
            _ctx.SaveSettings();
            CaptureLimitsNote.Text = "Saved. Retention removes oldest captures at the cap; back up evidence before lowering it.";
        }

        private void RefreshExport_Click(object sender, RoutedEventArgs e) { RefreshExportFiles(); }

        private void RefreshExportFiles()
        {
            ExportFiles.Items.Clear();
            // These are fixed subfolders of `DataRoot`. `Take(1024)` applies per group, and
            // because `EvidenceFiles` is lazy, the walk of a large folder stops after 1024
            // entries.
            var groups = new[] { "captures", "journal", "attempts", "segmentrefs", "cue-markers", "tracks", "logs", "setup-sheets", "imported", "challenge" };
            foreach (string group in groups)
            {
                foreach (string file in EvidenceFiles(Path.Combine(_ctx.DataRoot, group), group).Take(1024))
                {
                    ExportFiles.Items.Add(file);
                }
            }
            // The hint reflects that the list starts with nothing selected; only files selected
            // later go into the export.
            ExportStatus.Text = ExportFiles.Items.Count == 0
                ? "No stored driving evidence found. An inventory-only ZIP can still identify the loaded runtime."
                : "No evidence selected; use Ctrl/Shift to select files.";
        }

        /// <summary>
        /// Recursively yields paths relative to the data root with forward slashes, e.g.
        /// "journal/sub/a.txt". A missing folder yields nothing. A folder's own files come before
        /// those of its subfolders.
        /// </summary>
        private IEnumerable<string> EvidenceFiles(string folder, string relative)
        {
            if (Directory.Exists(folder))
            {
                // Reparse points, such as links and junctions, are skipped for folders and files
                // alike, so the walk does not follow them out of the tree.
                if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) yield break;
                foreach (string file in Directory.GetFiles(folder))
                    if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
                        yield return relative + "/" + Path.GetFileName(file);
                foreach (string directory in Directory.GetDirectories(folder))
                    foreach (string file in EvidenceFiles(directory, relative + "/" + Path.GetFileName(directory))) yield return file;
            }
        }

        /// <summary>
        /// This is an `async void` event handler, so everything after the dialog sits inside
        /// try/catch to keep exceptions from escaping.
        /// </summary>
        private async void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Private diagnostics (*.zip)|*.zip",
                FileName = "SyvoNor-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip"
            };
            if (dialog.ShowDialog() != true) return;
            // The selection is read on the UI thread before `Task.Run`, because WPF controls
            // cannot be accessed from the worker thread.
            string[] selected = ExportFiles.SelectedItems.Cast<string>().ToArray();
            var settings = new CoachSettings();
            // Copies only writable primitive, enum and string properties into a fresh
            // `CoachSettings`. This gives the worker a snapshot unaffected by later edits;
            // properties of other types keep their defaults.
            foreach (PropertyInfo property in typeof(CoachSettings).GetProperties().Where(p => p.CanWrite && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string))))
                property.SetValue(settings, property.GetValue(_ctx.Settings));
            // Copied for the same reason as the settings, so the worker uses values fixed at the
            // moment of the click.
            BuildProvenance provenance = (_ctx.Provenance ?? new BuildProvenance()).Copy();
            long dropped = _module.Capture?.FramesDropped ?? 0;
            // Disabled until the `finally` block runs, so two exports cannot overlap.
            ExportDiagnosticsButton.IsEnabled = false;
            try
            {
                await Task.Run(() =>
                {
                    // The ZIP is written beside the target under ".incomplete" and only then moved
                    // into place, so a failed write never leaves a partial file under the chosen
                    // name. `CreateNew` throws if a staging file already exists.
                    string staging = dialog.FileName + ".incomplete";
                    try
                    {
                        using (var output = new FileStream(staging, FileMode.CreateNew))
                            DiagnosticExport.Write(output, _ctx.Store, settings, provenance, selected, dropped, AssetInventory());
                        // `File.Replace` needs an existing destination and `File.Move` fails on
                        // one, hence the branch. The `finally` removes the staging file if it is
                        // still there.
                        if (File.Exists(dialog.FileName)) File.Replace(staging, dialog.FileName, null);
                        else File.Move(staging, dialog.FileName);
                    }
                    finally { if (File.Exists(staging)) File.Delete(staging); }
                });
                // After the `await`, this continues on the dispatcher thread, so updating the
                // control is allowed here.
                ExportStatus.Text = "Saved privately to " + dialog.FileName + ". Inspect inventory.txt for exclusions and missing data. No upload performed.";
            }
            catch (Exception ex) { ExportStatus.Text = "Export failed; original evidence preserved: " + ex.Message; }
            finally { ExportDiagnosticsButton.IsEnabled = true; }
        }

        /// <summary>
        /// An iterator, so none of these lines are built until the sequence is enumerated. Passed
        /// to `DiagnosticExport.Write` inside `Task.Run`, it would run on the worker thread.
        /// </summary>
        private IEnumerable<string> AssetInventory()
        {
            yield return "effective audio backend/readiness: " + _ctx.Plugin.AudioStatus + "; queue: " + (_ctx.Feedback as FeedbackQueue)?.SpeechProblem;
            foreach (var module in _ctx.Plugin.Modules.OfType<FeedbackModule>())
                yield return "effective engineer backend: " + module.Player?.LastPlaybackStatus + "; pack: " + module.Player?.Packs.StatusText;
            // With no engine, both `attempt` and `reference` are null and their lines are skipped.
            var attempt = _ctx.Engine?.Board.Get<PartialAttemptStatus>();
            ReferenceReadinessStatus reference = _ctx.Engine?.Board.Get<ReferenceReadinessStatus>();
            if (reference != null) yield return "full reference source=" + reference.Source + "; armed=" + reference.Armed + "; " + reference.Reason;
            if (attempt != null) yield return "segment source=" + attempt.SourceId + "; armed=" + attempt.Armed + "; coverage m=" + attempt.CoverageM + "; waiting=" + attempt.WaitingReason;
            AdaptiveBrakingStatus adaptive = _ctx.Engine?.Board.Get<AdaptiveBrakingStatus>();
            if (adaptive != null) yield return "adaptive effective mode=" + adaptive.Mode + "; source=" + adaptive.ReferenceText + "; " + adaptive.Summary + "; " + adaptive.ContextText;
            // An ordinal, case-sensitive prefix match on assembly names.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name.StartsWith("SyvoNor", StringComparison.Ordinal)))
            {
                var p = BuildProvenance.Discover(asm, Assembly.GetEntryAssembly(), null);
                yield return "loaded: " + p.LoadedAssemblyPath + " sha256=" + p.LoadedAssemblySha256 + " " + p;
            }
            string[] copies = {
                Path.Combine(_ctx.PluginFolder, "datapack", "datapack.txt"),
                Path.Combine(_ctx.DataRoot, "datapack", "datapack.txt"),
                Path.Combine(_ctx.PluginFolder, "dashboard", DashboardModule.PackageFileName),
                Path.Combine(_ctx.PluginFolder, "voices", "engineer-en", "voicepack.txt"),
                Path.Combine(_ctx.PluginFolder, "recovery", "SyvoNor.Recovery.exe"),
                Path.Combine(_ctx.SimHubFolder, "PluginsData", "SyvoNor", "SyvoNor.dll"),
                Path.Combine(_ctx.SimHubFolder, "PluginsData", "SyvoNor", "SyvoNor.Core.dll")
            };
            // Each path yields exactly one line: missing, a lowercase hex SHA-256 with no dashes,
            // or unreadable with the exception type. A failure on one file does not stop the
            // others.
            foreach (string path in copies)
            {
                string detail;
                try
                {
                    if (!File.Exists(path)) { detail = "installed asset missing: " + path; }
                    else
                        using (var stream = File.OpenRead(path))
                        using (var hash = System.Security.Cryptography.SHA256.Create())
                            detail = "installed asset (loading/import not established): " + path + " sha256=" + BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
                catch (Exception ex) { detail = "installed asset unreadable: " + path + " " + ex.GetType().Name; }
                yield return detail;
            }
        }

        private void OpenCapturesButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(Path.Combine(_ctx.DataRoot, "captures"));
        }

        private void AudioCheckButton_Click(object sender, RoutedEventArgs e)
        {
            AudioCheckButton.IsEnabled = false;
            AudioCheckText.Text = "Audio check running: you should hear a tone and a spoken phrase at the same time.";
            _module.Probe?.NoteThread("ui thread");
            // The callback may run off the UI thread, hence `BeginInvoke`. The button is
            // re-enabled only when a line ending in "done" arrives; until then it stays disabled.
            AudioProbe.RunAsync(_ctx.Settings.OutputDeviceName, line =>
            {
                _module.Probe?.Line(line);
                _ctx.Log.Info(line);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    AudioCheckText.Text = line;
                    if (line.EndsWith("done", StringComparison.Ordinal))
                    {
                        AudioCheckButton.IsEnabled = true;
                    }
                }));
            });
        }

        private void CaptureButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a request; the next timer tick of `Refresh` replaces this text with the real
            // capture status.
            _module.RequestCaptureToggle();
            CaptureText.Text = "Applied with the next GT7 frame.";
        }

        private void MarkButton_Click(object sender, RoutedEventArgs e)
        {
            _module.RequestCaptureMark();
        }

        private void RefreshDumpButton_Click(object sender, RoutedEventArgs e)
        {
            var adapter = _ctx.Plugin.Adapter;
            // Falls back to guidance when the adapter is missing or has not recorded a member
            // dump.
            DumpBox.Text = adapter == null || string.IsNullOrEmpty(adapter.MemberDump)
                ? "No raw GT7 object seen yet. Start GT7 and drive for a moment."
                : adapter.MemberDump;
        }

        private void OpenFolder(string folder)
        {
            try
            {
                // Creating the folder first lets a folder that does not exist yet still open. Any
                // failure is shown in `AudioCheckText`.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AudioCheckText.Text = "Open " + folder + " in Explorer. " + ex.Message;
            }
        }

        /// <summary>
        /// Returns "n/a" for NaN or infinity. It uses the invariant culture, so the decimal
        /// separator is always a dot: 3.14159 with "0.0" gives "3.1".
        /// </summary>
        private static string Num(double value, string format)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? "n/a"
                : value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
