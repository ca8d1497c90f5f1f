/*
 * Records telemetry frames into capture files under the store's captures folder. Start opens the
 * first file synchronously and turns recording on. Append writes frames and rotates to a new file
 * once the current one reaches the age limit, while Stop and rotation hand the old writer to the
 * thread pool to close. After each successful open, a pool task deletes capture files until the
 * folder fits the size limit, skipping the file being written. Frame counts from closed writers
 * are accumulated so the totals survive rotation.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>File lifecycle for .gtbcap: telemetry captures under captures/, rotated once
    /// the configured session length is reached and pruned off the calling thread once the
    /// configured total size is exceeded. Closing and pruning run on the thread pool.</summary>
    public sealed class CaptureService : IDisposable
    {
        private const string Folder = "captures";
        private readonly FileStore _store;
        private readonly CoachSettings _settings;
        private readonly CoachLog _log;
        private readonly string _pluginVersion;
        private readonly BuildProvenance _provenance;
        private readonly string _simHubVersion;
        /// <summary>
        /// Replaced on rotation and close. Readers copy it to a local first, so a concurrent swap
        /// cannot null it mid-use.
        /// </summary>
        private volatile CaptureWriter _writer;
        private TelemetryChannels _present;
        /// <summary>
        /// Frame counts from writers already closed. They are added with Interlocked because pool
        /// threads update them.
        /// </summary>
        private long _droppedClosed, _writtenClosed;
        private bool _openFailed;
        private volatile bool _recording;
        private readonly Stopwatch _fileAge = new Stopwatch();
        private string _adapterStatus = "";
        private volatile string _currentFile = "";

        public CaptureService(FileStore store, CoachSettings settings, CoachLog log,
            string pluginVersion, string simHubVersion, BuildProvenance provenance = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _log = log ?? CoachLog.Null;
            _pluginVersion = pluginVersion ?? "";
            _provenance = provenance?.Copy() ?? new BuildProvenance();
            _simHubVersion = simHubVersion ?? "";
        }

        public bool Recording { get { return _recording; } }
        internal bool OpenFailed { get { return Volatile.Read(ref _openFailed); } }
        public string CurrentFile { get { return _currentFile; } }
        /// <summary>
        /// Closed counts plus the live writer's counts, so the totals do not drop when a file
        /// rotates.
        /// </summary>
        public long FramesDropped { get { var w = _writer; return Interlocked.Read(ref _droppedClosed) + (w != null ? w.FramesDropped : 0); } }
        public long FramesWritten { get { var w = _writer; return Interlocked.Read(ref _writtenClosed) + (w != null ? w.FramesWritten : 0); } }

        /// <summary>Synchronous first-file open: Start() must not report "started" when the
        /// file never opened — the caller distinguishes "no file yet, retry" from "attempted
        /// and failed" via OpenFailed.</summary>
        public void Start(string adapterStatus, TelemetryChannels presentChannels)
        {
            // After a failed open, Start does nothing until Stop clears the flag, so a caller that
            // keeps calling Start does not retry the open each time.
            if (_recording || _openFailed) return;
            _adapterStatus = adapterStatus ?? ""; _present = presentChannels;
            if (!Open()) { _openFailed = true; return; }
            _recording = true;
            // Runs after Open has set _currentFile, so the new file is the one pruning keeps.
            PruneInBackground();
        }

        public void Stop()
        {
            // Cleared even when not recording, because a failed Start leaves _recording false.
            _openFailed = false;
            if (!_recording) return;
            _recording = false;
            CloseInBackground();
            _currentFile = "";
        }

        public void Append(in TelemetryFrame frame)
        {
            if (!_recording) return;
            // The limit is clamped to at least one minute. A setting of 0 rotates after 1 minute,
            // and 30 rotates once the stopwatch restarted by Open passes 30 minutes.
            if (_fileAge.Elapsed.TotalMinutes >= Math.Max(1, _settings.CaptureMaxSessionMinutes))
            {
                CloseInBackground();
                // A failed rotation stops recording and sets the failure flag, just as a failed
                // Start does, so later Appends return at once.
                if (!Open()) { _recording = false; _openFailed = true; _currentFile = ""; return; }
                PruneInBackground();
            }
            var w = _writer; if (w != null) w.Append(frame);
        }

        public void Mark(string text) { var w = _writer; if (_recording && w != null) w.Mark(text); }

        public void Dispose()
        {
            // Unlike Stop, this disposes the writer on the calling thread and adds its counts
            // immediately.
            _recording = false;
            var w = _writer; _writer = null;
            if (w != null) { w.Dispose(); Interlocked.Add(ref _droppedClosed, w.FramesDropped); Interlocked.Add(ref _writtenClosed, w.FramesWritten); }
            _currentFile = "";
        }

        /// <summary>stamp collision appends "-1"/"-2"..., so two captures within the same UTC
        /// second both keep a file rather than colliding.</summary>
        private bool Open()
        {
            try
            {
                // The stamp has one-second resolution. A second file within that second becomes
                // stamp-1 and a third stamp-2, found by probing Exists.
                var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                var rel = Folder + "/" + stamp + ".gtbcap";
                for (int n = 1; _store.Exists(rel); n++) rel = Folder + "/" + stamp + "-" + n.ToString(CultureInfo.InvariantCulture) + ".gtbcap";
                var stream = _store.CreateNew(rel);
                var header = new CaptureHeader(1, DateTime.UtcNow, _pluginVersion, _simHubVersion,
                    "SyvoNor capture", 88);
                _writer = new CaptureWriter(stream, header, _log);
                _writer.Info("simhub.version", _simHubVersion);
                _writer.Info("plugin.version", _pluginVersion);
                _writer.Info("plugin.informationalVersion", _provenance.InformationalVersion);
                _writer.Info("plugin.buildTag", _provenance.Tag);
                _writer.Info("plugin.buildCommit", _provenance.Commit);
                _writer.Info("simhub.versionSource", _provenance.HostVersionSource);
                _writer.Info("adapter.status", _adapterStatus);
                _writer.Info("adapter.presentChannels", _present.ToString());
                // Every public instance setting is written as an info record, sorted by name with
                // ordinal comparison so the records come in the same order in every file.
                foreach (var p in typeof(CoachSettings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).OrderBy(p => p.Name, StringComparer.Ordinal))
                    _writer.Info("settings." + p.Name, Convert.ToString(p.GetValue(_settings), CultureInfo.InvariantCulture));
                // The age clock restarts only after the file is fully set up, so the rotation time
                // counts from this open.
                _fileAge.Restart();
                // Drops the folder prefix, so "captures/name.gtbcap" becomes "name.gtbcap";
                // PruneInBackground matches files against this suffix.
                _currentFile = rel.Substring(Folder.Length + 1);
                _log.Info("capture started: " + _store.Describe(rel));
                return true;
            }
            catch (Exception ex) { _log.Error("could not start the capture recorder: " + ex.Message); _writer = null; return false; }
        }

        /// <summary>Closes the current file on the thread pool, so Stop and rotation never
        /// block on the disk flush.</summary>
        private void CloseInBackground()
        {
            // The writer is detached before the close is queued, so Append and Mark stop using it
            // at once.
            var w = _writer; _writer = null; if (w == null) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { w.Dispose(); } catch (Exception ex) { _log.Warn("closing a capture failed: " + ex.Message); }
                // Counts are added after Dispose returns or throws, so a failed close still
                // contributes its frames.
                Interlocked.Add(ref _droppedClosed, w.FramesDropped); Interlocked.Add(ref _writtenClosed, w.FramesWritten);
            });
        }

        private void PruneInBackground()
        {
            // Converts megabytes to bytes with a floor of 1 MB, so 500 becomes 524,288,000. The
            // value is cast to long before multiplying, so the byte count is computed in 64-bit
            // arithmetic.
            var cap = (long)Math.Max(1, _settings.CaptureMaxTotalMb) * 1024 * 1024;
            // Read before queueing; the task skips the file named here.
            var keep = _currentFile; // the file being written — never delete this
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var files = _store.List(Folder, "*.gtbcap");
                    // Sizes reported as negative count as 0.
                    var total = files.Sum(f => Math.Max(0L, _store.SizeOf(f)));
                    foreach (var f in files)
                    {
                        // Deletion stops once the total fits. Files are visited in the order List
                        // returns them.
                        if (total <= cap) break;
                        // Matches "/" plus the name, so only the file being written is skipped.
                        if (f.EndsWith("/" + keep, StringComparison.Ordinal)) continue;
                        var size = Math.Max(0L, _store.SizeOf(f));
                        // The total shrinks only for files actually deleted.
                        if (_store.Delete(f)) { total -= size; _log.Info("capture folder over " + _settings.CaptureMaxTotalMb + " MB: deleted " + f); }
                    }
                }
                catch (Exception ex) { _log.Warn("pruning captures failed: " + ex.Message); }
            });
        }
    }
}
