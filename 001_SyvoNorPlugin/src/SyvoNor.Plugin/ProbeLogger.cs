/*
 * Writes a per-session diagnostics text log. The constructor opens probe-<local time>.log in
 * append mode, and every entry goes through Line, which stamps the local time and writes under the
 * lock. OnHostFrame logs only when the host's state bits or game name change, and NoteThread logs
 * each call site and thread pair only once. OnFrame, in diagnostics mode, writes at most one
 * summary a second, which also reports and resets the update costs gathered by RecordUpdateCost. A
 * failed open or write only warns through CoachLog and switches the probe off, and after that
 * every logging call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Diagnostics probe: one timestamped text log per session under the logs folder, with host
    /// and adapter changes, thread notes and, in diagnostics mode, a frame summary once a second.
    /// </summary>
    public sealed class ProbeLogger : IDisposable
    {
        /// <summary>
        /// Minimum gap, measured on _clock, between two frame summaries.
        /// </summary>
        private const double SummaryPeriodMs = 1000;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Guards the writer, the set of noted threads and the cost accumulators, which several
        /// threads may touch.
        /// </summary>
        private readonly object _gate = new object();
        private readonly CoachLog _log;
        private readonly HashSet<string> _threads = new HashSet<string>();
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private StreamWriter _writer;
        private string _hostGame;
        /// <summary>
        /// No real bit set is negative, so the first host frame always counts as a change and is
        /// logged.
        /// </summary>
        private int _hostBits = -1;
        private long _hostFrames, _frames;
        /// <summary>
        /// Negative infinity makes the first diagnostics frame write a summary at once.
        /// </summary>
        private double _lastSummaryMs = double.NegativeInfinity;
        private int _costCount;
        private double _costSum, _costMax;

        public ProbeLogger(string logsDir, CoachLog log)
        {
            _log = log ?? CoachLog.Null;
            try
            {
                Directory.CreateDirectory(logsDir);
                string file = Path.Combine(logsDir, "probe-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Inv) + ".log");
                // FileShare.ReadWrite lets the log be read while it is open; AutoFlush writes each
                // line through at once, so lines are not lost if Dispose never runs.
                _writer = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                // Set only after the writer opened, so CurrentFile stays null on failure.
                CurrentFile = file;
            }
            catch (Exception ex)
            {
                // Failing to open is not fatal: the logger keeps a null writer and Line ignores
                // everything.
                _log.Warn("probe log could not be opened in " + logsDir + ": " + ex.Message);
            }
        }

        /// <summary>The log file of this session; null when it could not be opened.</summary>
        public string CurrentFile { get; }

        /// <summary>Where the host's storage paths point; written to the log when set.</summary>
        public string StorageInfo { set { Line("storage " + value); } }

        public void Line(string text)
        {
            lock (_gate)
            {
                // Covers both a failed open and a logger already disposed or switched off by a
                // failed write.
                if (_writer == null) return;
                try { _writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv) + " " + text); }
                catch (Exception ex)
                {
                    // After one failed write the writer is closed and dropped, so the probe stays
                    // off for the rest of the session instead of failing on every line.
                    _log.Warn("probe log write failed, probe off: " + ex.Message);
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }

        public void LogSettings(CoachSettings settings)
        {
            if (settings == null) return;
            var sb = new StringBuilder("settings");
            // Properties are sorted by name so every settings line has the same order; only
            // primitive, enum and string values are written, and DataPackUpdateUrl is skipped.
            foreach (PropertyInfo p in typeof(CoachSettings).GetProperties().OrderBy(p => p.Name))
                if (p.Name != "DataPackUpdateUrl" && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)))
                    sb.Append(' ').Append(p.Name).Append('=').Append(Convert.ToString(p.GetValue(settings), Inv));
            Line(sb.ToString());
        }

        /// <summary>Notes the thread a call site runs on, once per site and thread.</summary>
        public void NoteThread(string where)
        {
            Thread t = Thread.CurrentThread;
            string key = where + "#" + t.ManagedThreadId.ToString(Inv);
            // HashSet.Add returns false for a site and thread pair already seen, so repeat calls
            // return without writing.
            lock (_gate) { if (!_threads.Add(key)) return; }
            Line("thread " + where + ": id=" + t.ManagedThreadId.ToString(Inv) + " name=" + (t.Name ?? "")
                + " pool=" + t.IsThreadPoolThread + " background=" + t.IsBackground);
        }

        public void OnHostFrame(GameData data, bool diagnostics)
        {
            Interlocked.Increment(ref _hostFrames);
            // Packs the host state into one number: running 1, paused 2, menu 4, replay 8, data
            // present 16; running and paused gives 3.
            int bits = (data.GameRunning ? 1 : 0) | (data.GamePaused ? 2 : 0) | (data.GameInMenu ? 4 : 0)
                | (data.GameReplay ? 8 : 0) | (data.NewData != null ? 16 : 0);
            // Unchanged state and game name mean nothing is logged; every host frame is still
            // counted above.
            if (bits == _hostBits && data.GameName == _hostGame) return;
            _hostBits = bits;
            _hostGame = data.GameName;
            Line("host game=" + data.GameName + " running=" + data.GameRunning + " paused=" + data.GamePaused
                + " menu=" + data.GameInMenu + " replay=" + data.GameReplay + " data=" + (data.NewData != null));
            // The DataUpdate thread is noted only on a state change, and only in diagnostics mode.
            if (diagnostics) NoteThread("DataUpdate");
        }

        public void OnFrame(GameData data, in TelemetryFrame frame, CoachingSnapshot snap, bool diagnostics)
        {
            // Every frame is counted, including those that produce no summary.
            long frames = Interlocked.Increment(ref _frames);
            double now = _clock.Elapsed.TotalMilliseconds;
            // Outside diagnostics mode, or within 1000 ms of the last summary, the frame only adds
            // to the count.
            if (!diagnostics || now - _lastSummaryMs < SummaryPeriodMs) return;
            _lastSummaryMs = now;

            var sb = new StringBuilder("frame");
            sb.Append(" n=").Append(frames.ToString(Inv)).Append(" host=").Append(Interlocked.Read(ref _hostFrames).ToString(Inv))
              .Append(" pid=").Append(frame.PacketId.ToString(Inv))
              .Append(" pos=").Append(frame.PosX.ToString("0.0", Inv)).Append(',').Append(frame.PosZ.ToString("0.0", Inv))
              .Append(" kmh=").Append((frame.SpeedMs * 3.6).ToString("0.0", Inv))
              .Append(" thr=").Append(frame.ThrottlePct.ToString("0", Inv)).Append(" brk=").Append(frame.BrakePct.ToString("0", Inv))
              .Append(" gear=").Append(frame.Gear.ToString(Inv)).Append(" lap=").Append(frame.LapCount.ToString(Inv))
              .Append(" onTrack=").Append(frame.OnTrack).Append(" paused=").Append(frame.Paused)
              .Append(" flags=").Append(frame.RawFlags.ToString(Inv)).Append(" channels=").Append(TelemetryModule.ChannelNames(frame.Channels));
            // The coaching snapshot part is left out when snap is null.
            if (snap != null)
                sb.Append(" session=").Append(snap.Session).Append(" tier=").Append(snap.Tier).Append(" status=").Append(snap.Status)
                  .Append(" hz=").Append(snap.EffectiveHz.ToString("0.0", Inv)).Append(" dup=").Append(snap.DuplicateShare.ToString("0.00", Inv))
                  .Append(" failures=").Append(snap.AnalyzerFailures.ToString(Inv));
            // The cost figures are read and reset under the same lock RecordUpdateCost uses, so
            // each summary covers exactly the updates since the previous one; with no updates the
            // cost part is left out.
            lock (_gate)
            {
                if (_costCount > 0)
                    sb.Append(" updateMs avg=").Append((_costSum / _costCount).ToString("0.000", Inv)).Append(" max=").Append(_costMax.ToString("0.000", Inv));
                _costCount = 0; _costSum = 0; _costMax = 0;
            }
            Line(sb.ToString());
        }

        /// <summary>One DataUpdate's cost; the summary reports the average and maximum since the last one.</summary>
        public void RecordUpdateCost(double ms)
        {
            // Shares _gate with OnFrame so a summary never reads a half-updated count, sum or
            // maximum.
            lock (_gate)
            {
                _costCount++;
                _costSum += ms;
                if (ms > _costMax) _costMax = ms;
            }
        }

        public void OnAdapterResolved(RawDataAdapter adapter, string simHubVersion)
        {
            Line("adapter status=" + adapter.StatusText + " simhub=" + simHubVersion + " disabled=" + adapter.Disabled
                + " channels=" + TelemetryModule.ChannelNames(adapter.PresentChannels));
            // The member dump spans several lines, so it starts on a new line and is written only
            // when there is one.
            if (!string.IsNullOrEmpty(adapter.MemberDump)) Line("adapter members:" + Environment.NewLine + adapter.MemberDump);
        }

        public void Dispose()
        {
            // The closing note is written before the writer is disposed; after Dispose, Line does
            // nothing.
            Line("probe closed");
            lock (_gate)
            {
                if (_writer != null) _writer.Dispose();
                _writer = null;
            }
        }
    }
}
