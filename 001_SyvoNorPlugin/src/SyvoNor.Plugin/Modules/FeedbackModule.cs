/*
 * Builds the coaching speech pipeline and exposes it to the host. The pipeline runs from a Windows
 * player through a persona wrapper into a selection queue, and the queue is registered as the
 * shared feedback service. Dash properties read the FeedbackStatus row from the plugin's active
 * board, falling back to this engine's board. Button actions only set volatile flags, which the
 * poll thread consumes in BeforeEngineUpdate. AfterEngineUpdate runs an optional talk test that
 * feeds numbered messages into the same queue, timed by frame timestamps.
 */
using System.IO;
using System.Collections.Generic;
using System.Windows.Controls;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// The V2 feedback pipeline: owns the audio player and the selection queue,
    /// publishes the FeedbackStatus read model on the engine board, and handles
    /// the cycle-verbosity / repeat / mute actions once V2 is engaged.
    /// </summary>
    public sealed class FeedbackModule : PluginModule
    {
        public override string Name { get { return "Feedback"; } }
        public override int Order  { get { return 20; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Coaching; } }

        PluginContext _ctx;
        WindowsFeedbackPlayer _player;
        PersonaFeedbackPlayer _personaPlayer;
        FeedbackQueue _queue;
        /// <summary>
        /// Captured in OnEngineCreated. Status uses it only when the plugin reports no active
        /// feedback board.
        /// </summary>
        volatile StatusBoard _board;

        // button actions are picked up on the poll thread (BeforeEngineUpdate)
        volatile bool _cycleRequested, _repeatRequested, _muteRequested;
        /// <summary>
        /// Set from the host's action callbacks and cleared by BeforeEngineUpdate once handled, so
        /// a press made between polls is applied exactly once.
        /// </summary>
        volatile bool _personaRequested, _personalityRequested;
        /// <summary>
        /// Ensures the "actions do nothing" notice is logged once, not on every press.
        /// </summary>
        bool _loggedV1Action;
        const string SpeechOffV1 = "Speech off (v2 pipeline disabled)";

        internal WindowsFeedbackPlayer Player { get { return _player; } }
        internal PersonaFeedbackPlayer PersonaPlayer { get { return _personaPlayer; } }
        internal FeedbackQueue Queue { get { return _queue; } }
        internal PluginContext Context { get { return _ctx; } }

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            ctx.AttachProperty("LastMessage", () =>
            {
                var s = Status; return s == null ? "" : s.LastDisplayText;
            });
            ctx.AttachProperty("LastMessageTopic", () =>
            {
                var s = Status; return s == null ? "" : s.LastTopic;
            });
            ctx.AttachProperty("MessagesPending", () =>
            {
                var s = Status; return s == null ? 0 : s.Pending;
            });
            ctx.AttachProperty("Verbosity", () =>
            {
                // Before any status row exists, the value comes from settings, so the dash still
                // shows the configured amount.
                var s = Status; return s == null ? VerbosityName(ctx.Settings.FeedbackVerbosity) : s.Verbosity;
            });
            ctx.AttachProperty("SpeechStatus", () =>
            {
                // A published status wins. Without one, the player's own text is shown, and after
                // Dispose has nulled the player the fixed "off" text is shown.
                var s = Status;
                if (s != null)
                    return s.SpeechStatus;
                var p = _player;
                return p == null ? SpeechOffV1 : p.StatusText;
            });
            ctx.AttachProperty("FeedbackBlackout", () =>
            {
                var s = Status; return s != null && s.InBlackout;
            });
            ctx.AttachProperty("FeedbackMuted", () =>
            {
                var s = Status; return s != null && s.Muted;
            });
            // Fixed to "engineer", whatever VoicePersona holds in settings.
            ctx.AttachProperty("VoicePersona", () => "engineer");
            ctx.AttachProperty("PersonalityLevel", () => VoicePersonas.LevelName(ctx.Settings.PersonalityLevel));

            // Handlers run on the host's action path, so they only raise flags and do no work
            // here.
            ctx.AddAction("CycleVerbosity", () => _cycleRequested = true);
            ctx.AddAction("RepeatLastMessage", () => _repeatRequested = true);
            ctx.AddAction("ToggleFeedbackMute", () => _muteRequested = true);
            ctx.AddAction("CycleVoicePersona", () => _personaRequested = true);
            ctx.AddAction("CyclePersonalityLevel", () => _personalityRequested = true);
        }

        internal FeedbackStatus Status
        {
            get
            {
                // Prefers the plugin's active board, so properties follow whichever board the
                // plugin currently exposes. The getter returns null until a board exists.
                var b = _ctx?.Plugin.ActiveFeedbackBoard ?? _board;
                return b == null ? null : b.Get<FeedbackStatus>();
            }
        }

        public override void ConfigureServices(PluginContext ctx, CoachServices services)
        {
            // A null PluginFolder gives a relative "sounds" path rather than an exception.
            var sounds = Path.Combine(ctx.PluginFolder ?? "", "sounds");
            var log = ctx.Log ?? CoachLog.Null;
            // When DataRoot is null or empty, the voice cache path and the key file path are
            // passed as null.
            _player = new WindowsFeedbackPlayer(ctx.Settings, ctx.Beeps, sounds, log, Path.Combine(ctx.PluginFolder ?? "", "voices"),
                string.IsNullOrEmpty(ctx.DataRoot) ? null : Path.Combine(ctx.DataRoot, "voicecache"),
                string.IsNullOrEmpty(ctx.DataRoot) ? null : Path.Combine(ctx.DataRoot, "elevenlabs.key"),
                null, "engineer");
            _personaPlayer = new PersonaFeedbackPlayer(ctx.Settings, _player, "engineer");
            // The queue talks to the persona player, which wraps _player, so every queued message
            // is spoken through the persona layer.
            _queue = new FeedbackQueue(ctx.Settings, _personaPlayer, log) { SelectionPolicy = new CoachingSelectionPolicy() };
            services.Feedback = _queue;
            // Stored on the context as well, where the Journal module (Order 97) looks for a
            // FeedbackQueue in its own ConfigureServices to hook the lifecycle callback.
            ctx.Feedback = _queue;
            var profile = VoicePersonas.Resolve("engineer");
            log.Info("feedback ready: coaching amount " + VerbosityName(ctx.Settings.FeedbackVerbosity) + ", coach voice " + (ctx.Settings.SpeechEnabled ? "on" : "off") + ", persona "
                + profile.Id + " at " + VoicePersonas.LevelName(ctx.Settings.PersonalityLevel));
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _board = engine.Board;
        }

        public override void BeforeEngineUpdate(PluginContext ctx, GameData data)
        {
            // Cheap exit for the normal case of no pending presses, since this runs on every poll.
            if (!(_cycleRequested || _repeatRequested || _muteRequested || _personaRequested || _personalityRequested)) return;
            // The plugin's active queue takes precedence. When neither queue exists, every pending
            // flag is dropped rather than kept for later.
            var queue = ctx.Plugin.ActiveFeedbackQueue ?? _queue;
            if (queue == null)
            {
                _cycleRequested = _repeatRequested = _muteRequested = _personaRequested = _personalityRequested = false;
                if (!_loggedV1Action) (ctx.Log ?? CoachLog.Null).Info("feedback actions do nothing while EnableV2Pipeline is false");
                _loggedV1Action = true;
                return;
            }
            if (_cycleRequested)
            {
                _cycleRequested = false;
                // Advances to the amount returned by FeedbackAmounts.Next and stores it in
                // settings at once. The save itself is deferred.
                ctx.Settings.FeedbackVerbosity = NextVerbosity(ctx.Settings.FeedbackVerbosity);
                var engine = ctx.Engine;
                // Posting runs SaveSettings on the engine. With no engine yet, the change stays in
                // memory only.
                if (engine != null) engine.Post(ctx.SaveSettings);
            }
            if (_personaRequested || _personalityRequested)
            {
                if (_personaRequested)
                {
                    // A persona press changes nothing. It only logs the saved persona, which stays
                    // as it is.
                    ctx.Log.Info("Scottish engineer is the active profile; saved inactive persona retained: " + ctx.Settings.VoicePersona);
                    _personaRequested = false;
                }
                if (_personalityRequested)
                {
                    // Personality level cycles through VoicePersonas.NextLevel and shares the
                    // single save post below with the persona branch.
                    ctx.Settings.PersonalityLevel = VoicePersonas.NextLevel(ctx.Settings.PersonalityLevel);
                    _personalityRequested = false;
                }
                var engine = ctx.Engine;
                if (engine != null) engine.Post(ctx.SaveSettings);
            }
            // Repeat and mute act directly on the chosen queue. Mute flips the queue's current
            // state.
            if (_repeatRequested) { _repeatRequested = false; queue.RepeatLast(); }
            if (_muteRequested) { _muteRequested = false; queue.Muted = !queue.Muted; }
        }

        internal bool TalkTestRunning { get { return _talkTestRunning; } }
        /// <summary>
        /// Requests come from RequestTalkTest and are applied on the next AfterEngineUpdate.
        /// </summary>
        volatile bool _talkTestStartRequested, _talkTestStopRequested;
        volatile bool _talkTestRunning;
        /// <summary>
        /// Both are absolute frame timestamps in milliseconds, comparable with frame.TimestampMs.
        /// </summary>
        double _talkTestUntilMs, _talkTestNextMs;
        int _talkTestCount;
        const double TalkTestMinutes = 10.0;
        /// <summary>
        /// Ten minutes at one message every 5000 ms gives at most 120 messages, since 600000 / 5000
        /// = 120.
        /// </summary>
        const double TalkTestEveryMs = 5000.0;

        internal void RequestTalkTest(bool start)
        {
            if (start) _talkTestStartRequested = true; else _talkTestStopRequested = true;
        }

        // Drives the talk test: a real message into the live pipeline (queue -> persona -> speech) every 5 s for 10 minutes.
        public override void AfterEngineUpdate(PluginContext ctx, GameData data, TelemetryFrame frame)
        {
            var queue = _queue;
            if (queue == null) return;
            var now = frame.TimestampMs;
            // Stop is checked first and also clears a pending start, so if both arrive in the same
            // frame the test ends up not running.
            if (_talkTestStopRequested) { _talkTestStopRequested = false; _talkTestStartRequested = false; _talkTestRunning = false; }
            if (_talkTestStartRequested)
            {
                _talkTestStartRequested = false;
                _talkTestRunning = true;
                // Example: a start at timestamp 1000 ends at 601000. The next-send time is set to
                // 1000, so "Talk test 1" goes out on this same frame.
                _talkTestUntilMs = now + TalkTestMinutes * 60000.0;
                _talkTestNextMs = now;
                _talkTestCount = 0;
            }
            if (!_talkTestRunning) return;
            // The end check comes before sending, so no message is queued at or after the end
            // time.
            if (now >= _talkTestUntilMs) { _talkTestRunning = false; return; }
            if (now < _talkTestNextMs) return;
            // The schedule is re-based on the frame that sent. With the example, a send at 1000
            // means the next message waits until a frame at or after 6000.
            _talkTestNextMs = now + TalkTestEveryMs;
            _talkTestCount++;
            var text = "Talk test " + _talkTestCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Priority Correction, topic System, an Attention earcon, and the max age from
            // settings, so the test passes through the normal selection rules.
            queue.Enqueue(new FeedbackMessage("test:talk", FeedbackTopic.System, FeedbackPriority.Correction, true, -1, frame.LapCount,
                text, text, now, ctx.Settings.MessageMaxAgeMs, FeedbackWindow.Any, Earcon.Attention, true, 0, ""));
        }

        public override UserControl CreatePanel(PluginContext ctx) { return new FeedbackPanel(this); }

        public override void Dispose()
        {
            // The field is cleared before disposing, so the SpeechStatus fallback stops reading a
            // disposed player.
            var p = _player; _player = null;
            _personaPlayer = null;
            if (p != null) p.Dispose();
        }

        internal static FeedbackVerbosity NextVerbosity(FeedbackVerbosity v)
        {
            return FeedbackAmounts.Next(v);
        }

        static readonly string[] VerbosityNames = { "Off", "KeyCorrections", "All", "Medium" };
        internal static string VerbosityName(FeedbackVerbosity v)
        {
            // Casts the enum to an index into the name table. Values outside 0 to 3 fall back to
            // the enum's own ToString text.
            int i = (int)v;
            return i >= 0 && i < VerbosityNames.Length ? VerbosityNames[i] : v.ToString();
        }
    }
}
