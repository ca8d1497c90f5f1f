/*
 * Publishes live and per-lap corner coaching values as plugin properties and builds the corner
 * analyzers. CreateAnalyzers creates a CornerTracker and a CornerAnalyzer; the analyzer gets the
 * tracker and a lookup of surveyed corners from the shared DataPack. OnEngineCreated stores the
 * engine's board. The property delegates attached in Init read CornerLiveStatus and CornerStatus
 * from that board each time they run. They return fallbacks (-1, 0, "Unknown" or empty text) while
 * no board is stored or nothing has been posted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// The corner coaching stack: `CornerTracker` (live corner status) ->
    /// `CornerAnalyzer` (per-corner lap deltas). `Board` and `Analyzer` are exposed for other modules.
    /// </summary>
    public sealed class CornerModule : PluginModule
    {
        /// <summary>
        /// Volatile because these are set by engine setup calls and read from property delegates,
        /// so any thread reading them sees the latest reference.
        /// </summary>
        volatile StatusBoard _board;
        volatile CornerAnalyzer _analyzer;

        public override string Name { get { return "Corners"; } }
        public override int Order { get { return 50; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Coaching; } }

        /// <summary>The board for the live engine; null until the engine is built.</summary>
        public StatusBoard Board { get { return _board; } }
        public CornerAnalyzer Analyzer { get { return _analyzer; } }

        public override void Init(PluginContext ctx)
        {
            // Each delegate is evaluated on demand, so it reads whatever status the board holds at
            // that moment rather than a value captured here.
            ctx.AttachProperty("CornerNumber", delegate
            {
                CornerLiveStatus live = Live();
                // -1 stands for no current corner, including before the engine's board exists.
                return live == null ? -1 : live.CornerId;
            });
            ctx.AttachProperty("CornerPhase", delegate
            {
                CornerLiveStatus live = Live();
                return live == null ? "Unknown" : live.Phase;
            });
            ctx.AttachProperty("CornerCount", delegate
            {
                CornerStatus status = LapStatus();
                return status == null ? 0 : status.CornerCount;
            });
            ctx.AttachProperty("LastCornerId", delegate
            {
                CornerStatus status = LapStatus();
                return status == null ? -1 : status.LastCornerId;
            });
            ctx.AttachProperty("LastCornerTimeDeltaMs", delegate
            {
                CornerStatus status = LapStatus();
                // Signed keeps the delta's sign but turns NaN or infinity into 0, so a missing
                // status and an undefined delta both read as 0; digits 0 rounds milliseconds to
                // whole values, e.g. 123.6 becomes 124.
                return Signed(status == null ? double.NaN : status.LastTimeDeltaMs, 0);
            });
            ctx.AttachProperty("LastCornerEntrySpeedDeltaKmh", delegate
            {
                CornerStatus status = LapStatus();
                // Speed deltas keep one decimal, e.g. -2.46 km/h reads as -2.5.
                return Signed(status == null ? double.NaN : status.LastEntryDeltaKmh, 1);
            });
            ctx.AttachProperty("LastCornerMinSpeedDeltaKmh", delegate
            {
                CornerStatus status = LapStatus();
                return Signed(status == null ? double.NaN : status.LastMinDeltaKmh, 1);
            });
            ctx.AttachProperty("LastCornerExitSpeedDeltaKmh", delegate
            {
                CornerStatus status = LapStatus();
                return Signed(status == null ? double.NaN : status.LastExitDeltaKmh, 1);
            });
            ctx.AttachProperty("LastCornerSummary", delegate
            {
                CornerStatus status = LapStatus();
                return status == null || status.LastSummary == null ? "" : status.LastSummary;
            });
            ctx.AttachProperty("WorstCornerId", delegate
            {
                CornerStatus status = LapStatus();
                return status == null ? -1 : status.WorstCornerId;
            });
            ctx.AttachProperty("WorstCornerLossMs", delegate
            {
                CornerStatus status = LapStatus();
                return Signed(status == null ? double.NaN : status.WorstCornerLossMs, 0);
            });
        }

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            // The pack is read once here and captured by the lookup delegate below; it is null
            // when the context has no slots.
            DataPack pack = ctx.Slots == null ? null : ctx.Slots.Get<DataPack>();
            CornerTracker tracker = new CornerTracker(ctx.Settings);
            // The analyzer calls this delegate with a track key when it needs surveyed corners, so
            // the lookup happens lazily per track.
            CornerAnalyzer analyzer = new CornerAnalyzer(ctx.Settings, tracker,
                delegate(TrackKey key) { return SurveyedFor(pack, key); });
            _analyzer = analyzer;
            // The tracker is returned as an analyzer in its own right as well as being held by the
            // CornerAnalyzer.
            return new CoachAnalyzer[] { tracker, analyzer };
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _board = engine.Board;
        }

        public override UserControl CreatePanel(PluginContext ctx)
        {
            return new CornerPanel(ctx, this);
        }

        CornerLiveStatus Live()
        {
            // Copying the volatile field once makes the null check and the Get call use the same
            // board reference.
            StatusBoard board = _board;
            return board == null ? null : board.Get<CornerLiveStatus>();
        }

        CornerStatus LapStatus()
        {
            StatusBoard board = _board;
            return board == null ? null : board.Get<CornerStatus>();
        }

        static double Signed(double value, int digits)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Round(value, digits);
        }

        // The surveyed corners for a resolved track - the analyzer's enrichment input.
        static IList<SurveyedCorner> SurveyedFor(DataPack pack, TrackKey key)
        {
            // Unknown or fingerprint-only keys, or a missing pack or track table, give an empty
            // list, so the analyzer never receives null.
            if (pack == null || pack.Tracks == null || key == null || key.IsUnknown || key.IsFingerprint)
            {
                return new SurveyedCorner[0];
            }
            return pack.Tracks.CornersFor(key.Value) ?? new SurveyedCorner[0];
        }
    }
}
