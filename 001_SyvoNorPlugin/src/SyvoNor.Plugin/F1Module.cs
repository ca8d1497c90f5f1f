/*
 * Routes SimHub frames for an F1 title through a normalized sample, an F1Runtime and a
 * module-owned FeedbackQueue, taking coaching output away from the default path while it is
 * active. The host calls Init to register properties and actions, then OnEngineCreated to build
 * the queue and runtime, then Observe, Wants, Activate, Update and Deactivate as frames arrive.
 * Actions and panel buttons only set volatile flags, which Update reads and clears on its next
 * call. Update can also record a bounded probe of samples, which StopProbe writes as a TSV file on
 * the background worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;
using SyvoNor.Core.Games.F1;
using SyvoNor.Plugin.Games.F1;
using GameReaderCommon;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Keeps the state that host callbacks, the settings panel and the worker share, so each field
    /// is either volatile, set once in Init or OnEngineCreated, or touched only from Update and the
    /// methods it calls.
    /// </summary>
    public sealed class F1Module : PluginModule
    {
        private PluginContext _ctx;
        private WorkQueue _worker;
        private F1Runtime _runtime;
        /// <summary>
        /// Replaced with a new instance whenever the runtime generation changes, so the
        /// lap-feedback handler and the actions read this field at call time rather than holding an
        /// older queue.
        /// </summary>
        private volatile FeedbackQueue _queue;
        /// <summary>
        /// The runtime generation the current queue was built for; Update rebuilds the queue
        /// whenever this differs from _runtime.Generation.
        /// </summary>
        private int _queueGeneration;
        private FeedbackModule _feedback;
        /// <summary>
        /// The cue observer that was installed before Activate, held here so Deactivate can put it
        /// back.
        /// </summary>
        private Action<Cue, bool> _gt7Observer;
        private volatile bool _active;
        /// <summary>
        /// The latest mapped sample; it is null while inactive, and the lap-feedback handler drops
        /// messages when it is null and otherwise uses its ArrivalMs as the message time.
        /// </summary>
        private volatile F1NormalizedSample _sample;
        /// <summary>
        /// Request flags, set from actions or buttons and cleared by Update when it acts on them.
        /// </summary>
        private volatile bool _resetRequested;
        private volatile bool _repeatRequested;
        private volatile bool _startProbe;
        private volatile bool _stopProbe;
        /// <summary>
        /// A non-null list means a probe is recording; _probeProfile is the settings snapshot taken
        /// at start and _probeStarted is the ArrivalMs of the first sample.
        /// </summary>
        private List<F1NormalizedSample> _probe;
        private F1SourceProfile _probeProfile;
        private double _probeStarted;
        /// <summary>
        /// A monotonic clock whose elapsed milliseconds become each sample's ArrivalMs, so probe
        /// durations and frame matching do not depend on wall-clock changes.
        /// </summary>
        private readonly Stopwatch _time = Stopwatch.StartNew();
        private readonly StatusBoard _board = new StatusBoard();
        private volatile SeenIdentity _seen = new SeenIdentity("", "");
        private volatile string _probeStatus = "No F1 probe recorded";

        /// <summary>
        /// Immutable, so the game and reader pair is swapped as one reference and a reader never
        /// sees one new value with one old value.
        /// </summary>
        private sealed class SeenIdentity { public readonly string Game, Reader; public SeenIdentity(string game, string reader) { Game = game; Reader = reader; } }

        public override string Name { get { return "Experimental F1"; } }
        public override int Order { get { return 350; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Diagnostics; } }
        internal bool Active { get { return _active; } }
        internal F1Runtime Runtime { get { return _runtime; } }
        internal FeedbackQueue Queue { get { return _queue; } }
        internal StatusBoard Board { get { return _board; } }
        /// <summary>
        /// Falls back to a fixed text until OnEngineCreated has built the runtime.
        /// </summary>
        internal string Status { get { return _runtime?.Snapshot.Status ?? "Experimental F1 disabled"; } }
        internal string Capabilities { get { return "Normalized speed/RPM/gear candidates; declared coherent pose/pedals/lap clock/status; per-channel age, EA player index/packet format and interventions unavailable"; } }

        /// <summary>
        /// Creates a default F1 profile when settings have none, so later code can read
        /// ctx.Settings.F1 directly. The value properties check _active first, so while inactive
        /// they report NaN, "unavailable" or false instead of runtime data.
        /// </summary>
        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            if (ctx.Settings.F1 == null) ctx.Settings.F1 = new F1SourceProfile();
            _worker = new BackgroundWorkQueue(ctx.Log, 16);
            ctx.AttachProperty("ActiveGameAdapter", () => _active ? "experimental-f1-normalized" : "gt7");
            ctx.AttachProperty("F1Status", () => Status);
            ctx.AttachProperty("F1Capabilities", () => Capabilities);
            ctx.AttachProperty("F1ObservedGame", () => _seen.Game);
            ctx.AttachProperty("F1ObservedReader", () => _seen.Reader);
            ctx.AttachProperty("F1SpeedKmh", () => _active ? _runtime.Snapshot.SpeedKmh : Double.NaN);
            ctx.AttachProperty("F1Rpm", () => _active ? _runtime.Snapshot.Rpm : Double.NaN);
            ctx.AttachProperty("F1Gear", () => (!_active || !_runtime.Snapshot.Gear.HasValue) ? "unavailable" : _runtime.Snapshot.Gear.Value.ToString(CultureInfo.InvariantCulture));
            ctx.AttachProperty("F1Learning", () => _active && _runtime.Snapshot.Learning);
            ctx.AttachProperty("F1ProbeStatus", () => _probeStatus);
            ctx.AddAction("F1ResetReference", () => _resetRequested = true);
            ctx.AddAction("F1RepeatLast", () => _repeatRequested = true);
            ctx.AddAction("F1StartProbe", () => _startProbe = true);
            ctx.AddAction("F1StopProbe", () => _stopProbe = true);
        }

        /// <summary>
        /// When no FeedbackModule is loaded, the queue falls back to DisplayOnlyFeedbackPlayer, so
        /// messages are shown but not spoken.
        /// </summary>
        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _feedback = ctx.Plugin.Modules.OfType<FeedbackModule>().FirstOrDefault();
            _queue = new FeedbackQueue(ctx.Settings, _feedback?.PersonaPlayer ?? (FeedbackPlayer)new DisplayOnlyFeedbackPlayer(), ctx.Log);
            _runtime = new F1Runtime(ctx.Settings, ctx.Quick.Cues, ctx.Store, _worker);
            // This lambda reads _queue when it fires, so it clears whichever queue is current
            // after Update has rebuilt it.
            _runtime.OutputInvalidated += () => _queue.Clear();
            _runtime.LapFeedback += message =>
            {
                var sample = _sample;
                if (sample == null) return;
                // Each message id is "f1:lap:" plus the source lap id. A new reference is sent as
                // a Correction and anything else as Advice, and the message is stamped with the
                // runtime generation at the time it is raised.
                _queue.Enqueue(new FeedbackMessage("f1:lap:" + message.SourceLapId, FeedbackTopic.Reference,
                    message.NewReference ? FeedbackPriority.Correction : FeedbackPriority.Advice,
                    message.NewReference, -1, message.Lap, message.Text, message.Text,
                    sample.ArrivalMs, ctx.Settings.MessageMaxAgeMs, FeedbackWindow.Any, Earcon.None, true, _runtime.Generation, message.SourceLapId));
            };
        }

        /// <summary>
        /// Null names are stored as empty strings, and a new identity is allocated only when the
        /// game or the reader has changed.
        /// </summary>
        internal void Observe(GameData data)
        {
            var previous = _seen;
            if (previous.Game != (data.GameName ?? "") || previous.Reader != (data.GameReaderVariant ?? ""))
                _seen = new SeenIdentity(data.GameName ?? "", data.GameReaderVariant ?? "");
        }

        /// <summary>
        /// Matches the game name with an ordinal, case-sensitive comparison and needs an enabled
        /// profile with a non-blank expected name; the reader variant is not checked here.
        /// </summary>
        internal bool Wants(GameData data)
        {
            var profile = _ctx.Settings.F1;
            return profile != null && profile.Enabled && !String.IsNullOrWhiteSpace(profile.ExpectedGameName) &&
                   String.Equals(profile.ExpectedGameName, data.GameName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Does nothing when already active. It clears the existing feedback, copies that queue's
        /// mute state, attaches the F1 queue and removes the current cue observer while F1 is
        /// selected.
        /// </summary>
        internal void Activate()
        {
            if (_active) return;
            _ctx.Feedback?.Clear();
            var oldQueue = _ctx.Feedback as FeedbackQueue;
            _queue.Muted = oldQueue != null && oldQueue.Muted;
            _ctx.Quick.AttachCoaching(_queue);
            _gt7Observer = _ctx.Quick.CueObserver;
            _ctx.Quick.CueObserver = null;
            _active = true;
            _ctx.Log.Info("Experimental F1 selected: configured UDP " + ((int)_ctx.Settings.F1.UdpProfile).ToString(CultureInfo.InvariantCulture) +
                "; gameplay/physics are declared separately; physical acceptance unrun");
        }

        /// <summary>
        /// Undoes Activate. Stopping the probe first saves its samples with the reason "game
        /// switch" before the runtime leaves the game, and the mute state is copied back to the
        /// previous queue before that queue is attached again.
        /// </summary>
        internal void Deactivate()
        {
            if (!_active) return;
            StopProbe("game switch");
            _runtime.LeaveGame();
            _queue.Clear();
            var oldQueue = _ctx.Feedback as FeedbackQueue;
            if (oldQueue != null) oldQueue.Muted = _queue.Muted;
            _ctx.Quick.AttachCoaching(oldQueue);
            _ctx.Quick.CueObserver = _gt7Observer;
            _gt7Observer = null;
            _active = false;
            // Clearing the sample makes lap feedback raised after this point be dropped.
            _sample = null;
        }

        internal void ResetReference() { _resetRequested = true; }
        /// <summary>
        /// Order matters here: the sample is mapped, then pending reset and repeat requests run,
        /// then the runtime update, then any queue rebuild, then frame delivery, then probe
        /// handling.
        /// </summary>
        internal void Update(GameData data)
        {
            var sample = F1SdkAdapter.Map(data, _time.Elapsed.TotalMilliseconds, DateTime.UtcNow);
            _sample = sample;
            if (_feedback != null) _feedback.BeforeEngineUpdate(_ctx, data);
            if (_resetRequested) { _resetRequested = false; _runtime.ResetReference(); }
            if (_repeatRequested) { _repeatRequested = false; _queue.RepeatLast(); }
            _runtime.Update(sample, _ctx.Settings.F1);
            // A new generation gets a new queue instead of a cleared old one, so messages tied to
            // the previous generation cannot play. The mute state carries over, and the status
            // board is blanked.
            if (_queueGeneration != _runtime.Generation)
            {
                var muted = _queue.Muted;
                _queue.Clear();
                var queue = new FeedbackQueue(_ctx.Settings, _feedback?.PersonaPlayer ?? (FeedbackPlayer)new DisplayOnlyFeedbackPlayer(), _ctx.Log);
                queue.Muted = muted;
                _queue = queue;
                _queueGeneration = _runtime.Generation;
                _board.Publish((Core.FeedbackStatus)null);
                _ctx.Quick.AttachCoaching(_queue);
            }
            var frame = _runtime.FeedbackFrame;
            // A frame is passed on only when its WallTimeMs equals this sample's ArrivalMs,
            // meaning the runtime built it from this sample; an older frame is not fed to the
            // queue again.
            if (frame != null && frame.WallTimeMs == sample.ArrivalMs)
            {
                frame.Board = _board;
                frame.Feedback = _queue;
                _queue.Update(frame);
            }
            if (_startProbe)
            {
                // The stop flag is cleared along with the start flag, so an earlier stop request
                // cannot end the new probe at once; a start during recording replaces the buffer.
                _startProbe = false; _stopProbe = false;
                _probe = new List<F1NormalizedSample>(2000);
                _probeProfile = _ctx.Settings.F1.Snapshot();
                _probeStarted = sample.ArrivalMs;
                _probeStatus = "Recording bounded F1 normalized probe";
            }
            if (_probe != null)
            {
                // A profile change during recording ends the probe without adding the current
                // sample, so each file holds samples from one fingerprint only.
                if (_probeProfile.Fingerprint != _ctx.Settings.F1.Fingerprint) StopProbe("profile changed");
                else
                {
                    _probe.Add(sample);
                    // Stops at 2000 samples or 60000 ms, whichever comes first; at 60 samples per
                    // second, 2000 samples take about 33 seconds, so the count limit is reached
                    // first.
                    if (_stopProbe || _probe.Count >= 2000 || sample.ArrivalMs - _probeStarted >= 60000)
                        StopProbe(_stopProbe ? "owner stopped" : "bounded limit");
                }
            }
            // Cleared on every call, so a stop request made while nothing is recording does not
            // carry over to a later probe.
            _stopProbe = false;
        }

        /// <summary>
        /// Returns when nothing is recording. The buffer is detached and copied to an array first,
        /// so the queued write works on a fixed set of samples. The path combines the profile
        /// fingerprint with a UTC timestamp to the millisecond.
        /// </summary>
        private void StopProbe(string reason)
        {
            var recorded = _probe;
            if (recorded == null) return;
            _probe = null;
            var profile = _probeProfile;
            var frozen = recorded.ToArray();
            var path = "games/f1-25/probes/" + profile.Fingerprint + "/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".f1probe.tsv";
            // The writer leaves the stream open because WriteAtomic owns it, and the UTF-8
            // encoding writes no byte-order mark.
            _worker.Post(() => { _ctx.Store.WriteAtomic(path, stream => { using (var w = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
                {
                    w.WriteLine("# F1 normalized probe schema1; private; stop=" + Clean(reason));
                    w.WriteLine("# declaredProfile=" + Clean(profile.Declaration));
                    w.WriteLine("# confirmedHash=" + profile.ConfirmedProfileHash);
                    w.WriteLine("# EA packet format/player index/sessionUID and per-channel age unavailable; configured UDP is not observed packet year");
                    // The column order must match the values array below, one entry per column.
                    w.WriteLine("arrivalMs\tpacketTime\tpacketKind\tgame\treader\thostSessionId\thostLapId\tlap\tlapClockMs\tlastLapMs\tspeedKmh\trpm\tgear\tbrakePct\tthrottlePct\tx\ty\tz\tprogressM\ttrackLengthM\tvalidCandidate\tinvalidated\tpit\tpitLane\tpaused\tmenu\treplay\tspectating\tlayoutId\tcarId\tsessionType");
                    foreach (var s in frozen)
                    {
                        var c = s.Coordinates;
                        // Missing coordinates are written as NaN, with indexes 0, 1 and 2 mapped
                        // to the x, y and z columns.
                        var values = new object[]{ s.ArrivalMs, s.SourceUtc.ToString("O"), s.SourceUtc.Kind, s.GameName, s.ReaderVariant, s.SessionId, s.LapId, s.LapNumber, s.CurrentLapMs, s.LastLapMs, s.SpeedKmh, s.Rpm, s.Gear, s.BrakePct, s.ThrottlePct,
                            c != null && c.Length > 0 ? (object)c[0] : Double.NaN, c != null && c.Length > 1 ? (object)c[1] : Double.NaN, c != null && c.Length > 2 ? (object)c[2] : Double.NaN,
                            s.ProgressM, s.TrackLengthM, s.IsLapValid, s.LapInvalidated, s.InPit, s.InPitLane, s.Paused, s.InMenu, s.Replay, s.Spectating, s.LayoutId, s.CarId, s.SessionType };
                        // Invariant culture keeps decimal points stable, and Clean keeps tabs and
                        // line breaks in values from splitting columns or rows.
                        w.WriteLine(String.Join("\t", values.Select(x => Clean(Convert.ToString(x, CultureInfo.InvariantCulture)))));
                    }
                } });
                // The status is set inside the worker action, so it changes only after WriteAtomic
                // has returned.
                _probeStatus = "Saved " + frozen.Length + " normalized samples: " + path; });
        }

        /// <summary>
        /// Null becomes an empty string, and each tab, carriage return or newline becomes one
        /// space.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        /// <summary>
        /// The controls start from a snapshot of the profile taken when the panel is built. Apply
        /// then replaces the whole settings profile with a new one, and the two budget values are
        /// copied from that snapshot because the panel does not edit them.
        /// </summary>
        public override UserControl CreatePanel(PluginContext ctx)
        {
            var panel = new StackPanel { Margin = new Thickness(8) };
            Action<string> text = s => panel.Children.Add(new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) });
            text("Experimental F1 25 family — normalized SimHub route. GT7 remains the default. Select 2025 or 2026 UDP separately from gameplay season. PC and PS5 runtime acceptance are unrun.");
            text("Learning requires a probe that confirms coherent X/Z pose, percent pedals, current lap clock, UTC PacketTime freshness, local-player selection, populated lap/pit validity, lap progress/length and stable layout/car IDs. False/zero SDK defaults alone are not evidence. Extra technique/setup/adaptive/race/energy advice remains unavailable.");

            var profile = (ctx.Settings.F1 ?? new F1SourceProfile()).Snapshot();
            var enable = new CheckBox { Content = "Enable this experimental F1 source", IsChecked = profile.Enabled, Margin = new Thickness(0, 6, 0, 6) };
            panel.Children.Add(enable);
            var format = new ComboBox { ItemsSource = new[] { F1UdpProfile.F1_2025, F1UdpProfile.SeasonPack_2026 }, SelectedItem = profile.UdpProfile, Margin = new Thickness(0, 3, 0, 8) };
            panel.Children.Add(format);

            // The text boxes are keyed by their exact label text, which the Apply and identity
            // buttons look up again, so changing a label means changing every lookup too.
            var boxes = new Dictionary<string, TextBox>();
            Action<string, string> add = (label, value) =>
            {
                text(label);
                var b = new TextBox { Text = value ?? "", Margin = new Thickness(0, 0, 0, 5) };
                boxes[label] = b;
                panel.Children.Add(b);
            };
            add("Exact observed GameName", profile.ExpectedGameName);
            add("Exact observed reader variant (empty is allowed when observed empty)", profile.ExpectedReaderVariant);
            add("Gameplay season", profile.GameplaySeason);
            add("Game patch/build", profile.Patch);
            add("Physics/conditions context", profile.Physics);
            add("Assist configuration", profile.Assists);
            add("Rules/mode", profile.Rules);
            add("Car performance mode", profile.CarPerformance);
            add("Local player scope", profile.PlayerScope);
            add("Source validation evidence (probe/date/reader)", profile.ConfirmationEvidence);

            var persist = new CheckBox { Content = "Persist compatible F1 OwnBest (requires all context fields and explicit source confirmation)", IsChecked = profile.PersistOwnBest, Margin = new Thickness(0, 6, 0, 6) };
            panel.Children.Add(persist);
            var ack = new CheckBox { Content = "I verified the source semantics above using the actual reader; this declaration does not mark physical acceptance passed", Margin = new Thickness(0, 6, 0, 6) };
            panel.Children.Add(ack);
            var observed = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            panel.Children.Add(observed);

            Action<string, System.Action> button = (label, action) =>
            {
                var b = new Button { Content = label, Margin = new Thickness(0, 3, 0, 3), HorizontalAlignment = HorizontalAlignment.Left };
                b.Click += (_, __) => action();
                panel.Children.Add(b);
            };
            // Fills the two identity boxes from the latest identity recorded by Observe.
            button("Use current observed game/reader identity", () =>
            {
                boxes["Exact observed GameName"].Text = _seen.Game;
                boxes["Exact observed reader variant (empty is allowed when observed empty)"].Text = _seen.Reader;
            });
            button("Apply F1 profile", () =>
            {
                var candidate = new F1SourceProfile
                {
                    Enabled = enable.IsChecked.GetValueOrDefault(),
                    UdpProfile = (F1UdpProfile)format.SelectedItem,
                    ExpectedGameName = boxes["Exact observed GameName"].Text,
                    ExpectedReaderVariant = boxes["Exact observed reader variant (empty is allowed when observed empty)"].Text,
                    GameplaySeason = boxes["Gameplay season"].Text, Patch = boxes["Game patch/build"].Text,
                    Physics = boxes["Physics/conditions context"].Text, Assists = boxes["Assist configuration"].Text,
                    Rules = boxes["Rules/mode"].Text, CarPerformance = boxes["Car performance mode"].Text,
                    PlayerScope = boxes["Local player scope"].Text, ConfirmationEvidence = boxes["Source validation evidence (probe/date/reader)"].Text,
                    PersistOwnBest = persist.IsChecked.GetValueOrDefault(),
                    FreshnessBudgetMs = profile.FreshnessBudgetMs, LapTimePublicationBudgetMs = profile.LapTimePublicationBudgetMs,
                };
                // Without the acknowledgement checkbox, the new profile is saved unconfirmed.
                if (ack.IsChecked.GetValueOrDefault()) candidate.Confirm();
                ctx.Settings.F1 = candidate;
                ctx.SaveSettings();
            });
            button("Start bounded normalized probe (max 60 seconds / 2000 snapshots)", () => _startProbe = true);
            button("Stop and save private probe", () => _stopProbe = true);
            button("Reset F1 OwnBest", () => _resetRequested = true);
            button("Repeat F1 feedback", () => _repeatRequested = true);

            // Refreshes the readout every 500 ms, and only while the panel is loaded.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (_, __) =>
            {
                var snapshot = _runtime == null ? null : _runtime.Snapshot;
                observed.Text = "Observed game: " + _seen.Game + "; reader: " + _seen.Reader + "\n" +
                    Status + "\nNormalized candidates: " +
                    (snapshot == null ? "unavailable" : snapshot.SpeedKmh.ToString("0.0", CultureInfo.InvariantCulture) + " km/h; " +
                     snapshot.Rpm.ToString("0", CultureInfo.InvariantCulture) + " RPM; gear " +
                     (snapshot.Gear.HasValue ? snapshot.Gear.Value.ToString() : "unavailable")) + "\n" + _probeStatus;
            };
            var container = new UserControl { Content = panel };
            container.Loaded += (_, __) => timer.Start();
            container.Unloaded += (_, __) => timer.Stop();
            return container;
        }

        /// <summary>
        /// Stopping the probe first queues its write before Drain(5000) is called on the worker,
        /// after which the runtime leaves the game and the worker is disposed.
        /// </summary>
        public override void Dispose()
        {
            StopProbe("plugin shutdown");
            var queue = _queue; if (queue != null) queue.Clear(); var worker = _worker; if (worker != null) worker.Drain(5000); var runtime = _runtime; if (runtime != null) runtime.LeaveGame();
            if (worker != null) worker.Dispose();
        }

        /// <summary>
        /// Plays nothing. It reports ready, idle and zero duration at once, and every receipt is a
        /// display receipt carrying its status text.
        /// </summary>
        private sealed class DisplayOnlyFeedbackPlayer : FeedbackPlayer
        {
            public override string StatusText { get { return "F1 display only (speech backend unavailable)"; } }
            public override bool IsBusy { get { return false; } }
            public override void Prepare(FeedbackMessage message) {}
            public override bool IsReady(FeedbackMessage message) { return true; }
            public override double DurationMs(FeedbackMessage message) { return 0; }
            public override void Play(FeedbackMessage message) {}
            public override void PlayEarcon(Earcon earcon) {}
            public override void Stop() {}
            public override FeedbackPlaybackReceipt PlayWithReceipt(FeedbackMessage m) { return FeedbackPlaybackReceipt.Display(StatusText); }
            public override FeedbackPlaybackReceipt PlayEarconWithReceipt(Earcon e) { return FeedbackPlaybackReceipt.Display(StatusText); }
        }
    }
}
