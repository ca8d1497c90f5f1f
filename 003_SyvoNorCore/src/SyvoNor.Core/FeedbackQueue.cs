using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// The feedback channel: takes the messages the decision engine produces and decides
    /// what is said, and when. Messages may be enqueued from another thread; everything
    /// else runs in <see cref="Update"/>.
    /// </summary>
    public sealed class FeedbackQueue : FeedbackChannel
    {
        private const int MaxPending = 32;
        private const int RecentCount = 8;

        // a message may not start with less than this much time available before
        // blackout begins: a message that would be cancelled mid-word is worse than
        // one that is held one more frame
        private const double StartMarginMs = 500.0;

        // how long a non-speech message (an earcon or silence) is assumed to hold the floor
        private const double EarconSlotMs = 600.0;

        // delivered corner pairs older than this many laps are forgotten
        private const int CornerPairLapsKept = 3;

        private readonly CoachSettings _settings;
        private readonly FeedbackPlayer _player;
        private readonly CoachLog _log;
        private readonly BlackoutTracker _blackout;
        private readonly Predicate<long> _pairIsOld;
        private readonly ConcurrentQueue<FeedbackMessage> _inbox =
            new ConcurrentQueue<FeedbackMessage>();
        private readonly List<PendingItem> _pending = new List<PendingItem>(MaxPending + 1);
        private readonly HashSet<long> _deliveredPairs = new HashSet<long>();

        private int _budgetLap = int.MinValue;
        private int _drivingThisLap;
        private int _pruneBelowLap;

        // ---- worker-published state (read via volatile from any thread) ----
        private volatile FeedbackMessage _lastDelivered;
        private volatile bool _muted;
        private volatile bool _repeatRequested;
        private volatile int _pendingCount;
        private int _droppedStale;
        private int _droppedDuplicate;
        private FeedbackGate _lastGate;

        // ---- shadows for the cross-thread state, so switch checks see each change once ----
        private bool _prevMuted;
        private FeedbackVerbosity _prevVerbosity;

        // measured playback span of the message being played: nothing else starts inside it
        private double _playingUntilMs = double.NegativeInfinity;

        // cool-down origin: the end of the most recent coaching message
        private double _lastEndMs = double.NegativeInfinity;

        // playback span of the most recent non-coaching message
        private double _nonCoachingUntilMs = double.NegativeInfinity;

        private double _lastDeliveredAtMs = double.NaN;
        private string[] _recent = new string[0];
        private bool _statusDirty = true;          // the first Update publishes at once
        private FeedbackStatus _published;

        // what is in flight, so it is reported right when it stops - at once when
        // something stops it, at the window's estimated end when it runs out naturally
        private FeedbackMessage _playing;
        private FeedbackDeliveryMode _playingMode;
        private bool _playingSeenBusy;
        private object _playingRoute;
        private int _playingStopVersion;
        private bool _loggedExpiredUnready;

        // each of these lines goes to the log at most once per session (re-armed by
        // Clear), so that a muted or silent setup does not fill the log a line per lap
        private int _loggedHeldBack;
        private int _loggedFirst;
        private const int FirstSpoken = 1, FirstNotAudible = 2, FirstOther = 4;

        public CoachingSelectionPolicy SelectionPolicy { get; set; }

        public FeedbackOutcomes Outcomes { get; } = new FeedbackOutcomes();

        /// <param name="settings">the plugin's settings: read every Update, never cached</param>
        /// <param name="player">the output channels</param>
        /// <param name="log">diagnostics; may be null</param>
        public FeedbackQueue(CoachSettings settings, FeedbackPlayer player, CoachLog log)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (player == null) throw new ArgumentNullException("player");
            _settings = settings;
            _player = player;
            _log = log ?? CoachLog.Null;
            _blackout = new BlackoutTracker(settings);
            _pairIsOld = delegate(long pair)
            {
                return (int)(pair >> 32) < _pruneBelowLap;
            };
            _prevVerbosity = settings.FeedbackVerbosity;
            _lastGate = new FeedbackGate { MsUntilBlackout = double.PositiveInfinity, Reason = "" };
        }

        public bool Muted { get { return _muted; } set { _muted = value; } }

        public System.Action<FeedbackLifecycleEvent> Lifecycle { get; set; }

        public FeedbackGate LastGate { get { return _lastGate; } }

        public string SpeechProblem { get { return _player.SpeechProblem; } }

        public string OutputProblem { get { return _player.OutputProblem; } }

        public int DroppedStale { get { return Volatile.Read(ref _droppedStale); } }

        public int DroppedDuplicate { get { return Volatile.Read(ref _droppedDuplicate); } }

        public Func<FeedbackMessage, string> PracticeAdviceExclusion { get; set; }

        public override FeedbackMessage LastDelivered { get { return _lastDelivered; } }

        public override int PendingCount { get { return _pendingCount + _inbox.Count; } }

        public override void Enqueue(FeedbackMessage message)
        {
            if (message == null) return;
            Note(message, FeedbackDeliveryState.Produced, FeedbackDeliveryMode.None,
                "", message.CreatedWallMs);
            // a message that will never be spoken should not wait for speech synthesis
            // to build the words it will then throw away
            if (!PassesVerbosity(message))
            {
                Note(message, FeedbackDeliveryState.Suppressed, FeedbackDeliveryMode.None,
                    "verbosity", message.CreatedWallMs);
                LogHeldBackOnce(message);
                return;
            }
            try { _player.Prepare(message); Outcomes.Stage("Prepared"); }
            catch (Exception e)
            {
                _log.Warn("SyvoNor feedback: could not prepare '" + message.Key +
                          "': " + e.Message);
            }
            _inbox.Enqueue(message);
        }

        public void RepeatLast() { _repeatRequested = true; }

        /// <summary>New session: nothing carries over - the queue, the cool-down,
        /// the once-per-session log lines.</summary>
        public override void Clear()
        {
            if (Lifecycle != null)
                foreach (PendingItem item in _pending)
                    Note(item.Message, FeedbackDeliveryState.Suppressed, FeedbackDeliveryMode.None,
                        "session reset", double.NaN);
            _pending.Clear();
            if (SelectionPolicy != null) SelectionPolicy.Reset();
            _deliveredPairs.Clear();
            FeedbackMessage dead;
            while (_inbox.TryDequeue(out dead))
                Note(dead, FeedbackDeliveryState.Suppressed, FeedbackDeliveryMode.None,
                    "session reset", double.NaN);
            if (_playing != null)
            {
                bool audible = false;
                Note(_playing, audible ? FeedbackDeliveryState.PlaybackCompleted : FeedbackDeliveryState.PlaybackInterrupted,
                    _playingMode, audible ? "" : "session reset", double.NaN);
                _playing = null;
            }
            _drivingThisLap = 0;
            _budgetLap = int.MinValue;         // the new session's first lap is its own lap
            Interlocked.Exchange(ref _loggedHeldBack, 0);
            _loggedFirst = 0;
            _loggedExpiredUnready = false;
            _blackout.Reset();
            _lastGate = new FeedbackGate { MsUntilBlackout = double.PositiveInfinity, Reason = "" };
            if (_player.IsBusy) _player.Stop();
            _playingUntilMs = double.NegativeInfinity;
            _lastEndMs = double.NegativeInfinity;
            _nonCoachingUntilMs = double.NegativeInfinity;
            _pendingCount = 0;
            _statusDirty = true;
        }

        public override void Update(FrameContext ctx)
        {
            double now = ctx.WallTimeMs;
            TrackLap(ctx.LapNumber);
            if (_repeatRequested) { _repeatRequested = false; AddRepeat(now); }
            DrainInbox();
            HandleSwitches(now);
            DropFilteredByVerbosity();
            DropFilteredByPractice(now);

            FeedbackGate gate = _blackout.Evaluate(ctx);
            if (gate.Reason == null) gate.Reason = "";
            // the voice stops when blackout begins
            if (gate.InBlackout && !_lastGate.InBlackout) StopVoice(now, "blackout: " + gate.Reason);
            // a message measures its window against Driving; if Driving falls while one
            // is speaking it must not talk on past the end of that window
            if (_playing != null && ctx.Session != SessionState.Driving && _lastGate.Driving)
                StopVoice(now, "session " + ctx.Session.ToString().ToLowerInvariant());
            _lastGate = gate;

            DropStale(now);
            TrackPlayback(now);
            TryDeliver(gate, now);

            _pendingCount = _pending.Count;
            PublishIfChanged(ctx.Board, gate);
        }

        // ---- inbox and the pending list ------------------------------------

        private void DrainInbox()
        {
            // no more than the cap's headroom per frame, so the worker's work per frame
            // stays bounded
            int take = Math.Max(1, MaxPending - _pending.Count);
            FeedbackMessage m;
            while (take-- > 0 && _inbox.TryDequeue(out m)) Accept(m, false);
            _pendingCount = _pending.Count;
        }

        private void Accept(FeedbackMessage m, bool repeat)
        {
            if (!repeat && IsCornerBound(m) && _deliveredPairs.Contains(PairKey(m)))
            {
                _droppedDuplicate++;
                Note(m, FeedbackDeliveryState.Suppressed, FeedbackDeliveryMode.None,
                    "a message for this corner was already delivered this lap", m.CreatedWallMs);
                return;
            }
            int same = IndexOfKey(m.Key);
            if (same >= 0)
            {
                if (repeat) return;             // the line is already coming
                Note(_pending[same].Message, FeedbackDeliveryState.Suppressed, FeedbackDeliveryMode.None,
                    "replaced by a newer message", m.CreatedWallMs);
                _pending.RemoveAt(same);
                _droppedDuplicate++;
            }
            if (_pending.Count >= MaxPending)
            {
                int victim = IndexOfLeastImportant();
                _droppedStale++;
                bool dropNew = LessImportant(m, _pending[victim].Message);
                Note(dropNew ? m : _pending[victim].Message, FeedbackDeliveryState.Suppressed,
                    FeedbackDeliveryMode.None, "queue full", m.CreatedWallMs);
                if (dropNew) return;
                _pending.RemoveAt(victim);
            }
            _pending.Add(new PendingItem(m, repeat));
            Note(m, FeedbackDeliveryState.Queued, FeedbackDeliveryMode.None,
                repeat ? "repeat of the last message" : "", m.CreatedWallMs);
            _statusDirty = true;
        }

        private void AddRepeat(double now)
        {
            FeedbackMessage last = _lastDelivered;
            if (last == null) return;
            // same lines and validity, fresh deadline and the repeat flag
            FeedbackMessage repeat = new FeedbackMessage(
                last.Key, last.Topic, last.Priority, last.IsKeyCorrection, last.CornerId,
                last.LapNumber, last.SpokenText, last.DisplayText, now,
                last.ExpiresWallMs - last.CreatedWallMs, last.Window, last.Earcon,
                true, 0, "");
            try { _player.Prepare(repeat); }
            catch (Exception e)
            {
                _log.Warn("SyvoNor feedback: could not prepare the repeat: " + e.Message);
            }
            Accept(repeat, repeat: true);
        }

        // ---- lap-driven state ------------------------------------------------

        private void TrackLap(int lap)
        {
            if (lap == _budgetLap) return;
            if (lap < _budgetLap) _deliveredPairs.Clear();    // the lap number went back
            _budgetLap = lap;                   // the count is of driving deliveries, per lap
            _drivingThisLap = 0;
            _pruneBelowLap = lap - CornerPairLapsKept;
            if (_deliveredPairs.Count > 0)
                _deliveredPairs.RemoveWhere(_pairIsOld);
        }

        // muting or a verbosity switched off mid-message must stop the voice at once -
        // the driver turned the coaching off and must not hear the last of it
        private void HandleSwitches(double now)
        {
            bool muted = _muted;
            FeedbackVerbosity v = _settings.FeedbackVerbosity;
            if ((muted && !_prevMuted) ||
                (v == FeedbackVerbosity.Off && _prevVerbosity != FeedbackVerbosity.Off))
                StopVoice(now, muted ? "feedback muted" : "coaching amount Off");
            _prevMuted = muted;
            _prevVerbosity = v;
        }

        private void StopVoice(double now, string reason)
        {
            bool busy = _player.IsBusy;
            // nothing is playing and the measured span has run out: nothing to stop
            if (!busy && now >= _playingUntilMs) return;
            try { _player.Stop(); }
            catch (Exception e)
            {
                _log.Warn("SyvoNor feedback: could not stop the voice: " + e.Message);
            }
            if (_playing != null)
            {
                // busy false before the window ran out: something else took the output
                // - say it was cut short, not delivered
                bool played = _playingSeenBusy && !busy && now >= _playingUntilMs;
                Note(_playing, played ? FeedbackDeliveryState.PlaybackCompleted : FeedbackDeliveryState.PlaybackInterrupted,
                    _playingMode, played ? "" : reason, now);
                _playing = null;
            }
            _playingUntilMs = now;
            _lastEndMs = now;
        }

        private void DropFilteredByVerbosity()
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
                if (!PassesVerbosity(_pending[i].Message))
                {
                    Note(_pending[i].Message, FeedbackDeliveryState.Suppressed, FeedbackDeliveryMode.None,
                        "verbosity", double.NaN);
                    _pending.RemoveAt(i);
                }
        }

        private void DropFilteredByPractice(double now)
        {
            Func<FeedbackMessage, string> exclusion = PracticeAdviceExclusion;
            if (exclusion == null) return;
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                FeedbackMessage m = _pending[i].Message;
                // practice parks the rest-of-lap stream; priority alerts and key
                // corrections are feedback the driver is still owed while parked
                if (!m.Coaching || m.Priority == FeedbackPriority.Correction || m.IsKeyCorrection)
                    continue;
                string reason;
                try { reason = exclusion(m); }
                catch (Exception e)
                {
                    _log.Warn("SyvoNor practice filter: " + e.Message);
                    continue;
                }
                if (!string.IsNullOrEmpty(reason))
                {
                    Note(m, FeedbackDeliveryState.Suppressed, FeedbackDeliveryMode.None,
                        "practice focus: " + reason, now);
                    _pending.RemoveAt(i);
                }
            }
        }

        private void DropStale(double now)
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
                if (now > _pending[i].Message.ExpiresWallMs)
                {
                    if (_pending[i].WaitedForSpeech && _pending[i].WaitReason == "speech not ready")
                        LogExpiredUnreadyOnce(_pending[i].Message);
                    Note(_pending[i].Message, FeedbackDeliveryState.Expired, FeedbackDeliveryMode.None,
                        "last observed wait: " + _pending[i].WaitReason, now);
                    _pending.RemoveAt(i);
                    _droppedStale++;
                }
        }

        // ---- delivery ----------------------------------------------------------

        private enum DeliveryMode { Display, Speech, Earcon }

        private void TryDeliver(FeedbackGate gate, double now)
        {
            // While the output is busy the cool-down runs from now, unless a non-coaching
            // line still holds the output; the baseline never moves backwards.
            if (_player.IsBusy)
            {
                if (_lastEndMs < now && now >= _nonCoachingUntilMs) _lastEndMs = now;
                foreach (PendingItem waiting in _pending) waiting.WaitReason = "audio output busy";
                return;
            }
            if (now < _playingUntilMs)
            {
                foreach (PendingItem waiting in _pending) waiting.WaitReason = "measured audio duration";
                return;
            }

            int bestIndex = -1;
            DeliveryMode bestMode = DeliveryMode.Display;
            bool bestAsDriving = false;
            double bestDurationMs = 0;

            for (int i = 0; i < _pending.Count; i++)
            {
                PendingItem item = _pending[i];
                FeedbackMessage m = item.Message;
                string policyReason = item.Repeat ? null : SelectionPolicy == null ? null : SelectionPolicy.Exclusion(m, _budgetLap);
                if (policyReason != null)
                {
                    item.WaitReason = policyReason;
                    continue;
                }
                DeliveryMode mode = ModeOf(m);
                double durationMs;
                if (mode == DeliveryMode.Speech)
                {
                    item.WaitedForSpeech = !_player.IsReady(m);
                    if (item.WaitedForSpeech) { item.WaitReason = "speech not ready"; continue; }
                    durationMs = _player.DurationMs(m);
                    if (double.IsNaN(durationMs) || durationMs < 0.0)
                    {
                        item.WaitReason = "speech duration unavailable";
                        continue;
                    }
                    // the window before blackout is too short for this line: ask once
                    // for a shorter variant
                    if (!item.ShortAttempted && gate.Driving && !gate.InBlackout &&
                        gate.MsUntilBlackout < durationMs + StartMarginMs)
                    {
                        item.ShortAttempted = true;
                        if (_player.TryShortVariant(m))
                        {
                            item.WaitReason = "preparing shorter complete variant";
                            continue;
                        }
                    }
                }
                else durationMs = mode == DeliveryMode.Earcon ? EarconSlotMs : 0.0;

                bool driving = DrivingWindowOpen(item, gate, now, durationMs);
                bool stationary = gate.Stationary && _settings.SpeakWhenStationary && !gate.InBlackout;
                bool openNow;
                if (m.Window == FeedbackWindow.DrivingGap) openNow = driving;
                else if (m.Window == FeedbackWindow.Stationary) openNow = stationary;
                else openNow = driving || stationary;   // Any: whichever window is open

                // a blocked item that would have been the pick: say what it waits for.
                // An item whose window never opened is not waiting for the higher-priority
                // line - it is waiting for its own window - and must not say otherwise.
                if (!openNow)
                {
                    if (m.Window == FeedbackWindow.Stationary && !stationary)
                        item.WaitReason = gate.InBlackout ? "blackout" : "stationary window closed";
                }
                else
                {
                    item.WaitReason = "higher priority message";
                    if (!item.EligibleSeen) { item.EligibleSeen = true; Outcomes.Stage("Eligible opportunity"); }
                    bool better = bestIndex < 0 || (SelectionPolicy != null && m.Priority == _pending[bestIndex].Message.Priority ? CoachingSelectionPolicy.Rank(m) < CoachingSelectionPolicy.Rank(_pending[bestIndex].Message) : GoesBefore(m, _pending[bestIndex].Message));
                    if (!better) continue;
                    bestIndex = i;
                    bestMode = mode;
                    bestDurationMs = durationMs;
                    bestAsDriving = driving && m.Window != FeedbackWindow.Stationary;
                }
            }
            if (bestIndex >= 0) Deliver(bestIndex, bestMode, bestDurationMs, bestAsDriving, now);
        }

        // speech needs words, an earcon a sound; a channel that is switched off
        // falls through to the next one down
        private DeliveryMode ModeOf(FeedbackMessage m)
        {
            if (_settings.SpeechEnabled && !string.IsNullOrEmpty(m.SpokenText)) return DeliveryMode.Speech;
            if (_settings.EarconsEnabled && m.Earcon != Earcon.None) return DeliveryMode.Earcon;
            return DeliveryMode.Display;
        }

        // driving window: in a car and out of blackout; a repeat skips the gap
        // since the driver asked for it. durationMs is how long this channel
        // holds the floor for the message; a message that would be cancelled
        // mid-word is worse than one that is held back until the driver is back.
        // A held message names what it waits for.
        private bool DrivingWindowOpen(PendingItem item, FeedbackGate gate, double now, double durationMs)
        {
            if (!gate.Driving)
            {
                item.WaitReason = "driving window closed";
                return false;
            }
            if (gate.InBlackout)
            {
                item.WaitReason = "blackout";
                return false;
            }
            if (gate.MsUntilBlackout < durationMs + StartMarginMs)
            {
                item.WaitReason = "insufficient speaking window before blackout";
                return false;
            }
            if (item.Repeat) return true;
            if (now - _lastEndMs < _settings.FeedbackMinGapMs)
            {
                item.WaitReason = "minimum gap after audio";
                return false;
            }
            if (!item.Message.Coaching) return true;
            bool budget = _drivingThisLap < _settings.MaxMessagesPerLap;
            if (!budget) item.WaitReason = "lap budget exhausted";
            return budget;
        }

        private void Deliver(int index, DeliveryMode mode, double durationMs, bool asDriving, double now)
        {
            PendingItem item = _pending[index];
            FeedbackMessage m = item.Message;
            _pending.RemoveAt(index);
            if (!item.SelectedSeen)
            {
                item.SelectedSeen = true;
                Outcomes.Stage("Selected");
            }

            bool coaching = m.Coaching;
            bool playbackRejected = false;
            FeedbackPlaybackReceipt receipt = null;
            if (!_muted)
            {
                try
                {
                    if (mode == DeliveryMode.Speech) receipt = _player.PlayWithReceipt(m);
                    else if (mode == DeliveryMode.Earcon) receipt = _player.PlayEarconWithReceipt(m.Earcon);
                    if (receipt != null && receipt.Rejected) playbackRejected = true;
                }
                catch (Exception e)
                {
                    playbackRejected = true;
                    _log.Warn("SyvoNor feedback: could not play '" + m.Key + "': " + e.Message);
                }
            }
            if (receipt != null && receipt.Retryable)
            {
                item.WaitReason = receipt.Status;
                _pending.Insert(index, item);
                return;
            }

            // the corner-pair dedupe and the lap budget are driving concerns: a status
            // or radio reading must not count against the cap
            if (!item.Repeat && coaching)
            {
                if (IsCornerBound(m))
                {
                    long pair = PairKey(m);
                    _deliveredPairs.Add(pair);
                    DropPendingPair(pair);
                }
                if (asDriving) _drivingThisLap++;
            }

            FeedbackDeliveryMode effectiveMode = mode == DeliveryMode.Earcon
                ? FeedbackDeliveryMode.Earcon : mode == DeliveryMode.Speech
                    ? FeedbackDeliveryMode.Speech : FeedbackDeliveryMode.DisplayOnly;
            if (!_muted && receipt != null) effectiveMode = receipt.Mode;
            if (_muted) Note(m, FeedbackDeliveryState.Displayed, FeedbackDeliveryMode.DisplayOnly,
                "muted: nothing was played", now);
            else if (playbackRejected) Note(m, FeedbackDeliveryState.PlaybackFailed, effectiveMode,
                receipt?.Status ?? "the audio output refused the message", now);
            else if (effectiveMode == FeedbackDeliveryMode.DisplayOnly) Note(m, FeedbackDeliveryState.Displayed, effectiveMode,
                receipt?.Status ?? "display only: no audio was submitted", now);
            else
            {
                Note(m, FeedbackDeliveryState.PlaybackStarted, effectiveMode, "", now);
                _playing = m;
                _playingMode = effectiveMode;
                _playingSeenBusy = false;
                _playingRoute = _player.PlaybackRoute;
                _playingStopVersion = _player.StopVersion;
            }
            if (!playbackRejected && !_muted && mode == DeliveryMode.Speech)
                SelectionPolicy?.Delivered(m);

            LogFirstDeliveryOnce(m, mode, durationMs, playbackRejected, receipt);

            _playingUntilMs = now + durationMs;
            if (!coaching)
            {
                // a non-coaching line holds the output but does not move the coaching
                // cool-down or the last delivered line
                _nonCoachingUntilMs = now + durationMs;
                _statusDirty = true;             // pending count changed
                return;
            }
            _lastEndMs = now + durationMs;
            _lastDeliveredAtMs = now;
            _lastDelivered = m;
            _recent = Prepend(_recent, m.DisplayText);
            _statusDirty = true;
        }

        // a corner's message was delivered: its other pending lines are now duplicates
        private void DropPendingPair(long pair)
        {
            for (int k = _pending.Count - 1; k >= 0; k--)
            {
                FeedbackMessage item = _pending[k].Message;
                if (_pending[k].Repeat || !IsCornerBound(item) || PairKey(item) != pair) continue;
                Note(item, FeedbackDeliveryState.Suppressed, FeedbackDeliveryMode.None,
                    "a message for this corner was already delivered this lap", double.NaN);
                _pending.RemoveAt(k);
                _droppedDuplicate++;
            }
        }

        private void LogHeldBackOnce(FeedbackMessage m)
        {
            if (Interlocked.Exchange(ref _loggedHeldBack, 1) != 0) return;
            string verbosity = NameOf(VerbosityNames, (int)_settings.FeedbackVerbosity,
                _settings.FeedbackVerbosity);
            _log.Info("SyvoNor feedback: held back '" + m.SpokenText +
                "' because the coaching amount is " + verbosity +
                (_settings.FeedbackVerbosity == FeedbackVerbosity.KeyCorrections
                    ? ", which speaks only key corrections. Set Coaching amount to Medium for corrections and advice, or All messages (Everyday controls) to hear every message."
                    : ". Set Coaching amount to All messages (Everyday controls) to hear every message."));
        }

        private void LogFirstDeliveryOnce(FeedbackMessage m, DeliveryMode mode, double durationMs,
            bool failed, FeedbackPlaybackReceipt receipt)
        {
            if (!m.Coaching) return;             // the advisory lap line, not coaching speech
            string problem = null;
            try { problem = _player.SpeechProblem; } catch (Exception) { }
            int kind;
            string outcome;
            if (_muted)
            {
                kind = FirstOther; outcome = "shown only: coaching is muted";
            }
            else if (mode == DeliveryMode.Earcon)
            {
                kind = FirstOther; outcome = "played as an earcon";
            }
            else if (mode == DeliveryMode.Display)
            {
                kind = FirstOther; outcome = "shown only: " +
                    (_settings.SpeechEnabled ? "the message has no words"
                                             : "speech is off");
            }
            else if (!failed && receipt?.Mode == FeedbackDeliveryMode.Earcon)
            {
                kind = FirstOther; outcome = "played as an earcon fallback";
            }
            else if (!failed && receipt?.Mode == FeedbackDeliveryMode.DisplayOnly)
            {
                kind = FirstNotAudible; outcome = "shown only: the player produced no audio";
            }
            else if (failed || (receipt == null || !receipt.Authoritative || receipt.Mode != FeedbackDeliveryMode.Speech) &&
                problem != null || durationMs <= 0.0)
            {
                kind = FirstNotAudible;
                outcome = "not audible: " + (failed ? "the audio output refused it"
                          : (problem ?? "the player produced no audio"));
            }
            else
            {
                kind = FirstSpoken; outcome = "spoken";
            }
            if ((_loggedFirst & kind) != 0) return;
            _loggedFirst |= kind;
            _log.Info("SyvoNor feedback: first message " + outcome + ": '" + m.SpokenText +
                      "' (" + (receipt?.Status ?? _player.StatusText) + ")");
        }

        private void LogExpiredUnreadyOnce(FeedbackMessage m)
        {
            if (_loggedExpiredUnready || ModeOf(m) != DeliveryMode.Speech) return;
            _loggedExpiredUnready = true;
            _log.Warn("SyvoNor feedback: '" + m.SpokenText +
                      "' expired before its speech was ready (" + _player.StatusText + ")");
        }

        private void TrackPlayback(double now)
        {
            if (_playing == null) return;
            if (_playingStopVersion != _player.StopVersion)
            {
                Note(_playing, FeedbackDeliveryState.PlaybackInterrupted, _playingMode,
                    "backend explicitly stopped", now);
                _playing = null; _playingUntilMs = now; return;
            }
            if (_playingRoute != null && _playingRoute != _player.PlaybackRoute)
            {
                Note(_playing, FeedbackDeliveryState.PlaybackInterrupted, _playingMode,
                    "output device changed", now);
                _playing = null; _playingUntilMs = now; return;
            }
            if (_player.IsBusy) { _playingSeenBusy = true; return; }
            if (_playingSeenBusy && _player.BufferedCompletion && now < _playingUntilMs)
                return;
            if (_playingSeenBusy)
                Note(_playing, now >= _playingUntilMs ? FeedbackDeliveryState.PlaybackCompleted
                    : FeedbackDeliveryState.PlaybackInterrupted, _playingMode,
                    now >= _playingUntilMs ? "" : "backend idle before measured duration", now);
            else
            {
                // ordinary latency is not a failed delivery: keep waiting until the
                // measured duration has run out
                if (now < _playingUntilMs) return;
                Note(_playing, FeedbackDeliveryState.PlaybackUnobserved, _playingMode,
                    "the audio output never reported that it was playing", now);
            }
            _playing = null;
        }

        private void Note(FeedbackMessage m, FeedbackDeliveryState state, FeedbackDeliveryMode mode,
            string detail, double wallMs)
        {
            Outcomes.Record(state, detail);
            Action<FeedbackLifecycleEvent> sink = Lifecycle;
            if (sink == null || m == null) return;
            try { sink(new FeedbackLifecycleEvent(m, state, mode, detail, wallMs)); }
            catch (Exception e) { _log.Warn("SyvoNor feedback: a lifecycle listener failed: " + e.Message); }
        }

        // ---- status, bounded -------------------------------------------------

        private void PublishIfChanged(StatusBoard board, FeedbackGate gate)
        {
            if (board == null) return;
            string verbosity = NameOf(VerbosityNames, (int)_settings.FeedbackVerbosity,
                _settings.FeedbackVerbosity);
            string speech = _player.StatusText ?? "";
            bool muted = _muted;     // one volatile read: the snapshot below can never
                                     // show a mute state the signature never saw
            FeedbackStatus p = _published;
            if (!_statusDirty && p != null && p.Pending == _pending.Count &&
                p.InBlackout == gate.InBlackout && p.Muted == muted &&
                (object)p.Verbosity == (object)verbosity && (object)p.SpeechStatus == (object)speech &&
                (object)p.GateReason == (object)gate.Reason &&
                p.DroppedStale == _droppedStale && p.DroppedDuplicate == _droppedDuplicate)
                return;
            FeedbackMessage last = _lastDelivered;
            FeedbackStatus s = new FeedbackStatus
            {
                LastDisplayText = last == null ? "" : last.DisplayText ?? "",
                LastTopic = last != null ? NameOf(TopicNames, (int)last.Topic, last.Topic) : "",
                Pending = _pending.Count,
                Verbosity = verbosity,
                SpeechStatus = speech,
                InBlackout = gate.InBlackout,
                Muted = muted,
                LastSpokenText = last == null ? "" : last.SpokenText ?? "",
                LastDeliveredWallMs = last != null ? _lastDeliveredAtMs : double.NaN,
                GateReason = gate.Reason,
                DroppedStale = _droppedStale,
                DroppedDuplicate = _droppedDuplicate,
                Recent = _recent
            };
            board.Publish(s);
            _published = s;
            _statusDirty = false;
        }

        // ---- small helpers -----------------------------------------------------

        private bool PassesVerbosity(FeedbackMessage m)
        {
            FeedbackVerbosity v = _settings.FeedbackVerbosity;
            if (v == FeedbackVerbosity.Off) return false;
            if (!m.Coaching) return true;
            if (v == FeedbackVerbosity.KeyCorrections) return m.IsKeyCorrection;
            return v != FeedbackVerbosity.Medium || m.Priority <= FeedbackPriority.Advice;
        }

        private static bool GoesBefore(FeedbackMessage a, FeedbackMessage b)
        {
            if (a.Priority != b.Priority) return a.Priority < b.Priority;
            if (a.CreatedWallMs != b.CreatedWallMs) return a.CreatedWallMs < b.CreatedWallMs;
            return a.Id < b.Id;
        }

        private int IndexOfKey(string key)
        {
            if (key == null) return -1;
            for (int i = 0; i < _pending.Count; i++)
                if (string.Equals(_pending[i].Message.Key, key, StringComparison.Ordinal))
                    return i;
            return -1;
        }

        // ties pick the oldest, so the line that survives the overflow is the freshest
        private int IndexOfLeastImportant()
        {
            int worst = 0;
            for (int i = 1; i < _pending.Count; i++)
                if (LessImportant(_pending[i].Message, _pending[worst].Message)) worst = i;
            return worst;
        }

        private static bool LessImportant(FeedbackMessage a, FeedbackMessage of)
        {
            return a.Priority > of.Priority ||
                   (a.Priority == of.Priority && a.CreatedWallMs < of.CreatedWallMs);
        }

        private static bool IsCornerBound(FeedbackMessage m) { return m.CornerId >= 0; }

        private static long PairKey(FeedbackMessage m)
        {
            return ((long)m.LapNumber << 32) | (uint)m.CornerId;
        }

        private static string[] Prepend(string[] recent, string text)
        {
            int n = Math.Min(RecentCount, recent.Length + 1);
            string[] copy = new string[n];
            copy[0] = text ?? "";
            for (int i = 1; i < n; i++) copy[i] = recent[i - 1];
            return copy;
        }

        private sealed class PendingItem
        {
            public readonly FeedbackMessage Message;
            public readonly bool Repeat;
            public bool WaitedForSpeech;
            public bool ShortAttempted;       // a shorter variant was tried or declined
            public string WaitReason = "not yet evaluated";
            public bool EligibleSeen;
            public bool SelectedSeen;

            public PendingItem(FeedbackMessage message, bool repeat)
            {
                this.Message = message;
                this.Repeat = repeat;
            }
        }

        private static readonly string[] TopicNames = BuildNames<FeedbackTopic>(8);
        private static readonly string[] VerbosityNames = BuildNames<FeedbackVerbosity>(4);

        private static string[] BuildNames<T>(int count) where T : struct
        {
            string[] names = new string[count];
            for (int i = 0; i < count; i++) names[i] = ((T)(object)i).ToString();
            return names;
        }

        private static string NameOf<T>(string[] names, int index, T value) where T : struct
        {
            return index >= 0 && index < names.Length ? names[index] : value.ToString();
        }
    }

    /// <summary>
    /// A snapshot of the feedback state, published to the status board.
    /// </summary>
    public sealed class FeedbackStatus
    {
        public string LastDisplayText { get; set; } = "";
        public string LastTopic { get; set; } = "";
        public int Pending { get; set; }
        public string Verbosity { get; set; } = "";
        public string SpeechStatus { get; set; } = "";
        public bool InBlackout { get; set; }
        public bool Muted { get; set; }
        public string LastSpokenText { get; set; } = "";

        /// <summary>Wall time of the last delivery; NaN before any.</summary>
        public double LastDeliveredWallMs { get; set; } = double.NaN;
        public string GateReason { get; set; } = "";

        /// <summary>Pending messages dropped for being too old or crowded out of a full queue.</summary>
        public int DroppedStale { get; set; }

        /// <summary>Messages dropped as duplicates of a newer one or of a corner already delivered.</summary>
        public int DroppedDuplicate { get; set; }

        /// <summary>Most recent display texts, newest first.</summary>
        public string[] Recent { get; set; } = new string[0];
    }
}
