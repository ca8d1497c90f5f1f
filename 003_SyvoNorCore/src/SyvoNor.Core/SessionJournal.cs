using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SyvoNor.Core
{
    /// <summary>The session history: records what you drove, judges it, and keeps it.
    /// It opens one session per period and car-and-track visit, and prunes itself by dates and
    /// size. The clean path closes a session with a terminal state, and the next startup seals
    /// what was left open as Incomplete instead of deleting it.
    /// Recording off, a damaged disk, or a full volume must leave driving and coaching unchanged.
    /// </summary>
    public sealed class SessionJournal
    {
        public const string IndexPath = "journal/index.csv";
        public const string ExportFolder = "journal/exports";

        /// <summary>Shorter visits are not worth keeping: a garage stop, a loading glitch or a
        /// four-second joined session would otherwise flood the history list with noise.</summary>
        public const long MinDrivingMsToKeep = 30 * 1000;
        public const int MaxRetainedOwnerSessions = 64;
        public const int MaxCachedOwnerSessions = 4;
        public const int MaxTrackedFeedbackIds = 4096;
        private const int IndexFormat = 1;

        private readonly FileStore _store;
        private readonly CoachSettings _s;
        private readonly CoachLog _log;
        private readonly string _pluginVersion;
        private readonly BuildProvenance _provenance;
        private readonly Func<DateTime> _utcNow;

        private readonly object _gate = new object();
        /// <summary>
        /// Every feedback id at or below this value has been forgotten and is never recorded again.
        /// </summary>
        private long _retiredFeedbackHighWatermark;
        private JournalSession _current;
        private JournalSession _lastClosed;
        private int _currentOrdinal;
        private bool _dirty;
        private string _lastError = "";

        /// <summary>The index is a cache of files already on disk: the files stay truth, and an
        /// unreadable index is rebuilt from them rather than trusted.</summary>
        private readonly Dictionary<string, JournalIndexEntry> _index =
            new Dictionary<string, JournalIndexEntry>(StringComparer.Ordinal);
        private bool _indexScanned;

        /// <summary>Delivery records stamp a feedback id so editors can update them in place. Old
        /// events are dropped, so this keeps only enough ids to make stale events harmless.</summary>
        private readonly Dictionary<long, string> _deliveries = new Dictionary<long, string>();
        private readonly Dictionary<string, JournalSession> _ownerCache =
            new Dictionary<string, JournalSession>(StringComparer.Ordinal);
        private readonly LinkedList<string> _cacheOrder = new LinkedList<string>();
        private readonly LinkedList<string> _sessionOrder = new LinkedList<string>();
        private readonly Dictionary<string, int> _sessionGenerations =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _ownerTimes =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>A source id identifies evidence within its generation only, so keys carry
        /// the generation.</summary>
        private readonly Dictionary<string, string> _sourceOwners =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>For each generation whose session was retired, the latest lap time it held.
        /// A late lap of that generation recorded at or before it is not recorded again.</summary>
        private readonly Dictionary<int, DateTime> _retiredThrough = new Dictionary<int, DateTime>();

        /// <summary>Sessions whose save failed, kept to retry at the next checkpoint.</summary>
        private readonly HashSet<JournalSession> _unsaved = new HashSet<JournalSession>();
        /// <summary>
        /// Each period ordinal maps to its session ids in start order.
        /// </summary>
        private readonly Dictionary<int, List<string>> _generationSessions =
            new Dictionary<int, List<string>>();

        public SessionJournal(
            FileStore store, CoachSettings settings, CoachLog log, string pluginVersion,
            Func<DateTime> utcNow = null, BuildProvenance provenance = null)
        {
            _store = store ?? throw new ArgumentNullException("store");
            _s = settings ?? throw new ArgumentNullException("settings");
            _log = log ?? CoachLog.Null;
            _pluginVersion = pluginVersion ?? "";
            // The provenance is copied, so changes by the caller do not alter what sessions
            // record.
            _provenance = provenance?.Copy() ?? new BuildProvenance();
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public bool Enabled { get { return _s.JournalEnabled; } }

        /// <summary>Last problem with the journal, for the status page. It never becomes a
        /// coaching fault: recording is an observer of driving.</summary>
        public string LastError { get { lock (_gate) { return _lastError; } } }

        public string SessionIdForGeneration(int generation, string sourceLapId = "")
        {
            lock (_gate) { return Owner(generation, sourceLapId)?.SessionId ?? ""; }
        }
        public string CurrentSessionId
        {
            get { lock (_gate) { return _current == null ? "" : _current.SessionId; } }
        }

        /// <summary>Short human text saying where a journal file lives.</summary>
        public string Describe(string path) { return _store.Describe(path); }

        // ----------------------------------------------------------------------- recovery

        /// <summary>Run once at plugin startup, before any lap is recorded. Whatever a previous
        /// process left open is sealed as Incomplete with the fact that it was interrupted; the
        /// clean path has already closed its session, so what remains is the crash window.
        /// This process must never adopt it, because game restarts can reuse the same native
        /// ordinal and an evening of driving would land in one file.</summary>
        public int Recover()
        {
            lock (_gate)
            {
                // The trailing underscore is there because sealed is a C# keyword.
                int sealed_ = 0;
                // The running session of this process is left alone.
                foreach (var entry in LoadedIndex(true).Where(
                    e => e.Readable && e.State == JournalSessionState.Open).ToList())
                {
                    JournalFileProblem problem;
                    var loaded = JournalFile.Load(_store, entry.Path, out problem);
                    if (loaded == null) continue;
                    // The running session of this process is skipped, since it is Open
                    // legitimately.
                    if (_current != null && loaded.SessionId == _current.SessionId) continue;
                    loaded.State = JournalSessionState.Incomplete;
                    loaded.EndReason = JournalEndReason.Interrupted;
                    if (loaded.Focus.Length == 0) SetFocus(loaded);
                    // touch is false so a sealed session keeps its last-updated date for ordering
                    // and pruning.
                    if (TrySave(loaded, false)) sealed_++;
                }
                if (sealed_ > 0) _log.Info("Journal: " + sealed_ + " interrupted session(s) kept as incomplete");
                // Sessions just sealed are no longer Open, so this pass can already prune them.
                PruneLocked();
                return sealed_;
            }
        }

        // ----------------------------------------------------------------------- recording

        /// <summary>Open the session for a native lap-timing period, closing the previous one
        /// first if the period changed.</summary>
        public void Begin(int ordinal, DateTime utc, string track, string trackName,
                          string car, string carName, string era)
        {
            lock (_gate)
            {
                if (!Enabled) return;
                // A repeated Begin for the same period is a no-op, so the running session is not
                // reset.
                if (_current != null && _currentOrdinal == ordinal) return;
                if (_current != null) CloseLocked(JournalEndReason.SessionReset);
                Start(ordinal, utc, track, trackName, car, carName, era);
                TrySave(_current);
            }
        }

        /// <summary>Record one completed lap. Returns its lap id, which coaching evidence carries
        /// so a successful change can be tied back to the visit that produced it. Laps that are
        /// not clean are recorded too, with the reason they are left out of comparisons.</summary>
        public string RecordLap(JournalLapInput lap)
        {
            if (lap == null) throw new ArgumentNullException("lap");
            lock (_gate)
            {
                if (!Enabled) return "";
                // A lap already recorded goes back to its own session; a late lap of a retired
                // or forgotten period is dropped rather than reopening it.
                JournalSession knownOwner = ExistingLapOwner(lap);
                DateTime retiredAt;
                // A lap whose period was retired is dropped when it was recorded at or before the
                // latest lap that period held. This keeps a late re-delivery from opening a fresh
                // session for a visit already forgotten.
                if (knownOwner == null && _retiredThrough.TryGetValue(lap.SessionOrdinal, out retiredAt) &&
                    lap.RecordedUtc <= retiredAt) return "";
                // An older period that no longer has any tracked session is dropped as well. While
                // the current ordinal is still 0, no positive ordinal is ever older, so nothing is
                // dropped here.
                if (knownOwner == null && lap.SessionOrdinal < _currentOrdinal &&
                    !_generationSessions.ContainsKey(lap.SessionOrdinal)) return "";
                // A lap already recorded in a session other than the running one goes back to that
                // session. A lap from an older period goes to that period's latest session. Null
                // means the lap belongs to the running visit, which the checks below may first
                // close.
                var owner = knownOwner != null && !ReferenceEquals(knownOwner, _current) ? knownOwner :
                    lap.SessionOrdinal < _currentOrdinal ? Owner(lap.SessionOrdinal, "") : null;
                if (owner == null)
                {
                    // A lap from another period ends the running visit.
                    if (_current != null && _currentOrdinal != lap.SessionOrdinal)
                        CloseLocked(JournalEndReason.SessionReset);

                    // A change of car or track seals the old visit, unless the lap is already
                    // part of it.
                    if (_current != null && _current.Laps.Count > 0 &&
                        (_current.Track != lap.Track || _current.Car != lap.Car) &&
                        !_current.Laps.Any(l => (!string.IsNullOrEmpty(lap.SourceAttemptId) &&
                            l.SourceAttemptId == lap.SourceAttemptId) ||
                            (l.LapNumber == lap.LapNumber && l.RecordedUtc == lap.RecordedUtc)))
                        CloseLocked(JournalEndReason.TrackOrCarChanged);

                    // The running visit is capped at 400 laps. The next new lap closes it with
                    // SizeLimit and opens a fresh one. A re-delivery of a lap already inside it
                    // never triggers the split.
                    if (_current != null && _current.Laps.Count >= 400 &&
                        !_current.Laps.Any(l => (!string.IsNullOrEmpty(lap.SourceAttemptId) &&
                            l.SourceAttemptId == lap.SourceAttemptId) ||
                            (l.LapNumber == lap.LapNumber && l.RecordedUtc == lap.RecordedUtc)))
                        CloseLocked(JournalEndReason.SizeLimit);

                    if (_current == null)
                        Start(lap.SessionOrdinal, lap.RecordedUtc, lap.Track, lap.TrackName,
                              lap.Car, lap.CarName, lap.PhysicsEra);
                }
                var session = owner ?? _current;
                // A session takes its track and car from its first lap. A session started with
                // unknown identity is corrected by the lap that actually arrives.
                if (session.Laps.Count == 0)
                {
                    session.Track = lap.Track; session.TrackName = lap.TrackName;
                    session.Car = lap.Car; session.CarName = lap.CarName;
                }
                // The physics era is filled once, and a later lap does not change it.
                if (session.PhysicsEra.Length == 0) session.PhysicsEra = lap.PhysicsEra ?? "";
                if (!string.IsNullOrEmpty(lap.ReferenceSource)) session.ReferenceSource = lap.ReferenceSource;

                // Clean needs every CleanMask flag, and no partial-attempt, replay or outlier
                // flag.
                bool clean = (lap.Flags & LapFlags.PartialAttempt) == 0 &&
                    (lap.Flags & LapFlags.CleanMask) == LapFlags.CleanMask &&
                    (lap.Flags & (LapFlags.Replay | LapFlags.Outlier)) == 0;

                // AC re-delivers its current lap periodically while the result already names the
                // finished lap. One completed visit has one journal lap, or cleanliness and
                // evidence joins would count phantom repeats.
                var existing = session.Laps.FirstOrDefault(l => (!string.IsNullOrEmpty(lap.SourceAttemptId) &&
                        l.SourceAttemptId == lap.SourceAttemptId) ||
                    (l.LapNumber == lap.LapNumber && l.RecordedUtc == lap.RecordedUtc));
                // A lap time of 0 or less is stored as -1.
                var record = new JournalLap
                {
                    LapNumber = lap.LapNumber,
                    RecordedUtc = lap.RecordedUtc,
                    LapTimeMs = lap.LapTimeMs > 0 ? lap.LapTimeMs : -1,
                    TimeSource = lap.TimeSource,
                    Flags = (int)lap.Flags,
                    Clean = clean,
                    Exclusion = Exclusion(lap.Flags, clean),
                    ContextId = lap.ContextId ?? "",
                    ReferenceId = lap.ReferenceId ?? "",
                    SourceLapId = lap.SourceLapId ?? "",
                    Events = lap.Events ?? "",
                    Units = EvidenceSnapshots.Copy(lap.Units) ?? new List<JournalUnitPass>(),
                    SourceAttemptId = lap.SourceAttemptId ?? "",
                    AttemptEnd = lap.AttemptEnd ?? "",
                    GameContext = lap.GameContext ?? "",
                    SegmentContextId = lap.SegmentContextId ?? ""
                };
                if (existing != null)
                {
                    // Completion can arrive early with the result still unknown and be
                    // corrected once the result events arrive. Reuse the id and bump the
                    // revision, so the trace, the evidence and the opportunities attach to
                    // the corrected lap instead of a phantom duplicate beside it.
                    record.LapId = existing.LapId;
                    // A driving lap cannot be its own causal parent.
                    if (record.SourceLapId == record.LapId) record.SourceLapId = "";
                    // An identical re-delivery returns the existing id without a revision bump or
                    // a save. Only a real change makes a new revision.
                    if (SameLap(existing, record)) return existing.LapId;
                    record.Revision = existing.Revision + 1;
                    session.Laps[session.Laps.IndexOf(existing)] = record;
                    RememberSource(lap.SessionOrdinal, record, session.SessionId);
                    // Changes to the running session wait for the next checkpoint. Changes to any
                    // other session are queued in _unsaved.
                    if (ReferenceEquals(session, _current)) _dirty = true;
                    else { _unsaved.Add(session); }
                    return record.LapId;
                }
                // The id is the session id plus "-L" and the lap number. A second lap 5 in one
                // session gets "-L5.2", a third "-L5.3", so ids stay unique inside the session.
                string id = session.SessionId + "-L" + lap.LapNumber.ToString(Inv);
                int suffix = 2;
                while (session.Laps.Any(l => l.LapId == id))
                    id = session.SessionId + "-L" + lap.LapNumber.ToString(Inv) + "." + (suffix++).ToString(Inv);
                record.LapId = id;
                if (record.SourceLapId == id) record.SourceLapId = "";
                // Keep laps in the order they were recorded, even when one arrives late.
                {
                    // This is an insertion from the end. A lap recorded earlier than the last ones
                    // slides back before them. The strict > keeps arrival order among equal
                    // timestamps.
                    int at = session.Laps.Count;
                    while (at > 0 && session.Laps[at - 1].RecordedUtc > record.RecordedUtc) at--;
                    session.Laps.Insert(at, record);
                }
                RememberSource(lap.SessionOrdinal, record, session.SessionId);
                if (ReferenceEquals(session, _current)) _dirty = true;
                else { _unsaved.Add(session); }
                return id;
            }
        }

        public bool UpdateLapTime(string lapId, int lapTimeMs, LapTimeSource source)
        {
            lock (_gate)
            {
                // Only laps of the running session can be retimed. A time of 0 or less, or an
                // unknown source, is refused.
                var lap = _current?.FindLap(lapId);
                if (lap == null || lapTimeMs <= 0 || source == LapTimeSource.Unknown) return false;
                if (lap.LapTimeMs == lapTimeMs && lap.TimeSource == source) return true;
                lap.LapTimeMs = lapTimeMs;
                lap.TimeSource = source;
                lap.Revision++;
                _dirty = true;
                return true;
            }
        }
        public void SetActivity(long drivingMs, long pausedMs, long replayMs, long otherMs)
        {
            lock (_gate)
            {
                var current = _current;
                if (current == null || (current.DrivingMs == drivingMs && current.PausedMs == pausedMs &&
                    current.ReplayMs == replayMs && current.OtherMs == otherMs)) return;
                current.DrivingMs = drivingMs; current.PausedMs = pausedMs;
                current.ReplayMs = replayMs; current.OtherMs = otherMs; _dirty = true;
            }
        }

        /// <summary>Record one piece of coaching evidence against its baseline. An evidence id
        /// already present is a no-op, so the producer can offer the same verdict on every lap
        /// without the session growing a copy per offer.</summary>
        public bool AddEvidence(CoachingEvidence e, int sessionGeneration = 0)
        {
            if (e == null || string.IsNullOrEmpty(e.EvidenceId)) return false;
            lock (_gate)
            {
                var owner = Owner(sessionGeneration, e.SourceLapId);
                if (owner == null || owner.FindEvidence(e.EvidenceId) != null) return false;
                // Each session holds at most 1500 evidence records. Extra ones are counted in
                // DroppedRecords instead of stored.
                if (owner.Evidence.Count >= 1500) { owner.DroppedRecords++; _dirty = true; return false; }
                // A copy is stored, so later changes by the producer do not reach the journal.
                e = EvidenceSnapshots.Copy(e);
                e.SessionId = owner.SessionId;
                // An empty LapId is filled from the source lap when the owner session holds it.
                if (e.LapId.Length == 0 && e.SourceLapId.Length > 0)
                {
                    var lap = owner.FindLap(e.SourceLapId);
                    if (lap != null) e.LapId = lap.LapId;
                }
                // Confidence can only be lowered to what the weakest part of the evidence
                // supports, never raised by the producer's claim.
                EvidenceConfidence derived = EvidenceRules.Weakest(e);
                if (e.Confidence > derived) e.Confidence = derived;
                foreach (var sample in e.Samples)
                {
                    var source = Owner(sessionGeneration > 0 ? sessionGeneration : _currentOrdinal, sample.SourceLapId);
                    // The sample's journal lap is looked up by source id in the owner, then in the
                    // source session. As a last resort it is matched by recorded time and lap
                    // number in the owner.
                    var lap = owner.FindLap(sample.SourceLapId) ?? source?.FindLap(sample.SourceLapId) ??
                        owner.Laps.FirstOrDefault(l => l.RecordedUtc == sample.RecordedUtc && l.LapNumber == sample.LapNumber);
                    if (lap != null) { sample.JournalLapId = lap.LapId; sample.PartialAttempt = lap.PartialAttempt; }
                }
                if (e.Samples.Count > 0 && e.Producer != EvidenceProducer.None)
                {
                    var first = e.Samples.Min(x => x.RecordedUtc); var last = e.Samples.Max(x => x.RecordedUtc);
                    int generation = sessionGeneration > 0 ? sessionGeneration : _currentOrdinal;
                    var dispositionOwners = _generationSessions.TryGetValue(generation, out var owners) ?
                        owners.Select(Editable).Where(x => x != null).ToArray() : new[] { owner };
                    DateTime retiredAt;
                    // The verdict is withheld when a retired session of this generation held laps
                    // at or after the span's first sample, or when any sample could not be tied to
                    // a journal lap. Part of the evidence would otherwise silently be missing.
                    if ((_retiredThrough.TryGetValue(generation, out retiredAt) && retiredAt >= first) ||
                        e.Samples.Any(x => x.JournalLapId.Length == 0))
                    {
                        e.WindowComplete = false;
                        e.Support = EvidenceSupport.Insufficient;
                        e.Confidence = EvidenceConfidence.None;
                        e.WithheldReason = "Part of the frozen source span is no longer available";
                    }
                    // Every lap of the generation recorded between the first and last sample, and
                    // not chosen by the producer, is added as an ineligible sample. The record
                    // then shows the whole span and not just the chosen laps.
                    foreach (var l in dispositionOwners.SelectMany(x => x.Laps).Where(l => l.RecordedUtc >= first && l.RecordedUtc <= last))
                    {
                        if (!e.Samples.Any(x => x.JournalLapId == l.LapId))
                        {
                            // Laps in the span that the producer did not select are listed as
                            // excluded, with the reason.
                            var unit = l.Units.FirstOrDefault(u => u.UnitId == e.UnitId);
                            e.Samples.Add(new EvidenceSample
                            {
                                SourceLapId = l.SourceAttemptId.Length > 0 ? l.SourceAttemptId :
                                    l.SourceLapId.Length > 0 ? l.SourceLapId : l.LapId,
                                JournalLapId = l.LapId, RecordedUtc = l.RecordedUtc, LapNumber = l.LapNumber,
                                PartialAttempt = l.PartialAttempt, Eligible = false, Group = "excluded",
                                Exclusion = l.ReferenceId != e.ReferenceId || l.ContextId != e.ContextId ? "different reference or context" :
                                    !l.Clean ? l.Exclusion : unit != null && !unit.Valid ? unit.Exclusion : "not selected by producer"
                            });
                        }
                    }
                    e.Samples.Sort((a, b) => a.RecordedUtc.CompareTo(b.RecordedUtc));
                    // For example, 5 producer samples, all eligible, plus 2 added exclusions give
                    // 7 samples and an ExcludedCount of 2.
                    e.ExcludedCount = e.Samples.Count(x => !x.Eligible);
                    e.ExcludedReasons = string.Join("; ", e.Samples.Where(x => !x.Eligible)
                        .Select(x => x.SourceLapId + ": " + x.Exclusion));
                }
                // Link the evidence that the baseline message was about, while that delivery is
                // still tracked; the delivery id map is bounded, so an old one can be gone.
                if (e.BaselineFeedbackId > 0 && _deliveries.TryGetValue(e.BaselineFeedbackId, out string baselineOwner))
                {
                    var baseline = Editable(baselineOwner);
                    // The baseline evidence is found only while its delivery is still tracked;
                    // otherwise the link stays "".
                    e.BaselineEvidenceId = baseline?.Evidence.FirstOrDefault(x => x.FeedbackId == e.BaselineFeedbackId)?.EvidenceId ?? "";
                }
                owner.Evidence.Add(e);
                // Deliveries that arrived before their evidence are linked now.
                foreach (var d in owner.Deliveries.Where(d => d.EvidenceId.Length == 0))
                    if (Matches(e, d)) d.EvidenceId = e.EvidenceId;
                if (ReferenceEquals(owner, _current)) _dirty = true;
                else { _unsaved.Add(owner); }
                return true;
            }
        }

        /// <summary>Record one feedback delivery or its outcome. Editors address deliveries by the
        /// producer's message id: the first lifecycle event of an id creates the record, later
        /// events append to its story.</summary>
        public void ApplyFeedback(FeedbackLifecycleEvent ev)
        {
            if (ev == null || ev.Message == null) return;
            lock (_gate)
            {
                DeliveryRecord record;
                JournalSession owner;
                if (_deliveries.TryGetValue(ev.MessageId, out string sessionId))
                {
                    owner = Editable(sessionId);
                    if (owner == null) return;
                    record = owner.Deliveries.FirstOrDefault(d => d.FeedbackId == ev.MessageId);
                    if (record == null) return;
                }
                else
                {
                    // Feedback ids are strictly increasing across the process, and retired
                    // ids are not remembered: an old id must never open a new record.
                    if (ev.MessageId <= _retiredFeedbackHighWatermark) return;
                    owner = Owner(ev.Message.SourceSessionGeneration, ev.Message.SourceLapId);
                    if (owner == null) return;
                    // Deliveries are capped at 1500 per session, counted in DroppedRecords beyond
                    // that.
                    if (owner.Deliveries.Count >= 1500) { owner.DroppedRecords++; _dirty = true; return; }
                    var message = ev.Message;
                    record = new DeliveryRecord
                    {
                        DeliveryId = owner.SessionId + "/m" + owner.Sequence++.ToString(Inv),
                        FeedbackId = message.Id,
                        MessageKey = message.Key,
                        Topic = message.Topic.ToString(),
                        CornerId = message.CornerId,
                        LapNumber = message.LapNumber,
                        Text = string.IsNullOrEmpty(message.DisplayText) ? message.SpokenText : message.DisplayText
                    };
                    owner.Deliveries.Add(record);
                    _deliveries[message.Id] = owner.SessionId;
                    // The smallest id is evicted first and the watermark moves up to it. With 4096
                    // tracked, the 4097th delivery pushes out the oldest id, and any later event
                    // for that id is ignored.
                    while (_deliveries.Count > MaxTrackedFeedbackIds)
                    {
                        long retired = _deliveries.Keys.Min();
                        _deliveries.Remove(retired);
                        _retiredFeedbackHighWatermark = Math.Max(_retiredFeedbackHighWatermark, retired);
                    }
                }
                // The newest matching evidence is linked first.
                if (record.EvidenceId.Length == 0)
                    for (int i = owner.Evidence.Count - 1; i >= 0; i--)
                    {
                        var ev2 = owner.Evidence[i];
                        if (Matches(ev2, record)) { record.EvidenceId = ev2.EvidenceId; break; }
                    }
                string name = ev.State.ToString();
                // A state name already in the history ends the call. Each state appears at most
                // once in the story, and a repeated or earlier state cannot overwrite the current
                // one.
                if (record.History.Split(new[] { " > " }, StringSplitOptions.None).Contains(name)) return;
                if (record.History.Length == 0) record.History = name;
                else if (!record.History.EndsWith(name, StringComparison.Ordinal)) record.History = record.History + " > " + name;
                else if (record.State == ev.State) return;
                record.State = ev.State;
                // A None mode leaves the earlier delivery mode in place.
                if (ev.Mode != FeedbackDeliveryMode.None) record.Mode = ev.Mode;
                record.Detail = ev.Detail;
                if (ReferenceEquals(owner, _current)) _dirty = true;
                else { _unsaved.Add(owner); }
            }
        }

        /// <summary>
        /// For example, generation 3 and source "x" give "3|x". The same source id in another
        /// generation is a different key.
        /// </summary>
        private static string SourceKey(int generation, string source)
        {
            return generation.ToString(Inv) + "|" + source;
        }
        /// <summary>
        /// For a lap without source ids, it is keyed by its recorded ticks and lap number, as
        /// "record/&lt;ticks&gt;/&lt;lap&gt;".
        /// </summary>
        private static string LegacySource(JournalLapInput lap)
        {
            return "record/" + lap.RecordedUtc.ToUniversalTime().Ticks.ToString(Inv) +
                   "/" + lap.LapNumber.ToString(Inv);
        }
        private JournalSession ExistingLapOwner(JournalLapInput lap)
        {
            // Sources are tried in this order: attempt id, source lap id, then the
            // ticks-and-number key. The first one known wins.
            foreach (string s in new[] { lap.SourceAttemptId, lap.SourceLapId,
                                         LegacySource(lap) })
            {
                if (!string.IsNullOrEmpty(s) &&
                    _sourceOwners.TryGetValue(SourceKey(lap.SessionOrdinal, s), out string id))
                    return Editable(id);
            }
            return null;
        }
        private void RememberSource(int generation, JournalLap lap, string sessionId)
        {
            // The journal lap id is registered too, so evidence and feedback that name it find the
            // right session.
            foreach (string s in new[] { lap.SourceAttemptId, lap.SourceLapId, lap.LapId,
                "record/" + lap.RecordedUtc.ToUniversalTime().Ticks.ToString(Inv) + "/" + lap.LapNumber.ToString(Inv) })
                if (!string.IsNullOrEmpty(s)) _sourceOwners[SourceKey(generation, s)] = sessionId;
            // _ownerTimes holds the latest lap time of each session, which RetireOwner turns into
            // the retirement mark.
            if (!_ownerTimes.TryGetValue(sessionId, out DateTime last) || lap.RecordedUtc > last)
                _ownerTimes[sessionId] = lap.RecordedUtc;
        }
        private JournalSession Owner(int generation, string sourceLapId)
        {
            // Generation 0 or less means the running session. A named source that is unknown in
            // that generation gives null instead of falling back to the latest session.
            if (generation <= 0) return _current;
            if (!string.IsNullOrEmpty(sourceLapId))
                return _sourceOwners.TryGetValue(SourceKey(generation, sourceLapId), out var id) ? Editable(id) : null;
            // _generationSessions keeps ids in start order, so the last one is the period's latest
            // session.
            if (_generationSessions.TryGetValue(generation, out var ids) && ids.Count > 0)
                return Editable(ids[ids.Count - 1]);
            return null;
        }
        /// <summary>
        /// This is a least-recently-used cache of at most 4 sessions. Touching one moves it to the
        /// end, and the front is evicted.
        /// </summary>
        private void CacheOwner(JournalSession session)
        {
            if (session == null) return;
            _ownerCache[session.SessionId] = session;
            _cacheOrder.Remove(session.SessionId);
            _cacheOrder.AddLast(session.SessionId);
            while (_ownerCache.Count > MaxCachedOwnerSessions)
            {
                string evicted = _cacheOrder.First.Value;
                _cacheOrder.RemoveFirst();
                _ownerCache.Remove(evicted);
            }
        }
        /// <summary>
        /// Forgets everything kept in memory about one session. The latest lap time of its
        /// generation is kept in _retiredThrough so late laps and evidence can be recognised. Only
        /// the 64 highest generation numbers keep such a mark.
        /// </summary>
        private void RetireOwner(string sessionId)
        {
            if (_sessionGenerations.TryGetValue(sessionId, out int generation))
            {
                // A session with no lap times marks its generation as retired through
                // DateTime.MinValue, which drops no later lap.
                DateTime when = _ownerTimes.TryGetValue(sessionId, out var t) ? t : DateTime.MinValue;
                if (!_retiredThrough.TryGetValue(generation, out DateTime old) || when > old)
                    _retiredThrough[generation] = when;
                if (_generationSessions.TryGetValue(generation, out var sessions))
                {
                    sessions.Remove(sessionId);
                    if (sessions.Count == 0) _generationSessions.Remove(generation);
                }
                _sessionGenerations.Remove(sessionId);
                _ownerTimes.Remove(sessionId);
                while (_retiredThrough.Count > MaxRetainedOwnerSessions)
                    _retiredThrough.Remove(_retiredThrough.Keys.Min());
            }
            _sessionOrder.Remove(sessionId);
            _ownerCache.Remove(sessionId);
            _cacheOrder.Remove(sessionId);
            foreach (var key in _sourceOwners.Where(x => x.Value == sessionId).Select(x => x.Key).ToArray())
                _sourceOwners.Remove(key);
            // Deliveries of a retired session are forgotten the same way as evicted ones. The
            // watermark moves up, so their later lifecycle events cannot open new records.
            foreach (var key in _deliveries.Where(x => x.Value == sessionId).Select(x => x.Key).ToArray())
                    { _deliveries.Remove(key); _retiredFeedbackHighWatermark = Math.Max(_retiredFeedbackHighWatermark, key); }
            foreach (var session in _unsaved.Where(x => x.SessionId == sessionId).ToArray())
                _unsaved.Remove(session);
            if (_lastClosed?.SessionId == sessionId) _lastClosed = null;
        }
        /// <summary>
        /// A feedback id, when present, is the only match. Without one, the message key must be set
        /// and equal, and a MessageLap below 0 matches any lap.
        /// </summary>
        private static bool Matches(CoachingEvidence e, DeliveryRecord d)
        {
            // Without a feedback id, a delivery may still match only by its explicitly
            // recorded key and lap.
            if (e.FeedbackId <= 0) return e.MessageKey.Length > 0 && e.MessageKey == d.MessageKey &&
                (e.MessageLap < 0 || e.MessageLap == d.LapNumber);
            return e.FeedbackId == d.FeedbackId;
        }

        /// <summary>Save anything in memory that has not reached disk: older unsaved sessions
        /// first, then the running one. A failed write keeps the data and the next checkpoint
        /// retries.</summary>
        public bool Checkpoint()
        {
            lock (_gate)
            {
                // Older sessions are saved before the running one. A failed save leaves a session
                // in _unsaved, and the return value says whether everything reached disk.
                foreach (var s in _unsaved.ToList()) TrySave(s);
                if (_current != null && _dirty && TrySave(_current)) _dirty = false;
                return _unsaved.Count == 0 && !_dirty;
            }
        }

        // ----------------------------------------------------------------------- session lifecycle

        /// <summary>Close the running session. A period that recorded nothing worth keeping is
        /// discarded instead of kept: a visit that turned out to be nothing would otherwise
        /// clutter the list forever.</summary>
        public void Close(JournalEndReason reason)
        {
            lock (_gate) { CloseLocked(reason); }
        }

        private void Start(int ordinal, DateTime utc, string track, string trackName,
                           string car, string carName, string era)
        {
            // The id is "S", the UTC start in yyyyMMdd'T'HHmmss'Z' form, "-", then the ordinal. A
            // clash with an existing file or a tracked session appends "-2", "-3" and so on.
            string stamp = utc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", Inv);
            string id = "S" + stamp + "-" + ordinal.ToString(Inv);
            // A fresh process can start a period at the same instant as a recorded one. Take a
            // fresh id rather than inherit its file: two sessions must never share one identity.
            string candidate = id;
            for (int suffix = 2; _store.Exists(JournalFile.PathFor(candidate)) ||
                                  _sessionGenerations.ContainsKey(candidate); suffix++)
                candidate = id + "-" + suffix.ToString(Inv);
            id = candidate;
            _current = new JournalSession
            {
                SessionId = id,
                PluginVersion = _pluginVersion,
                Provenance = _provenance.Copy(),
                StartedUtc = utc.ToUniversalTime(),
                LastUpdatedUtc = _utcNow(),
                State = JournalSessionState.Open,
                Track = string.IsNullOrEmpty(track) ? "unknown" : track,
                TrackName = trackName ?? "",
                Car = string.IsNullOrEmpty(car) ? "car-unknown" : car,
                CarName = carName ?? "",
                PhysicsEra = era ?? "",
                // The operator's context tag, snapshotted like the rest of the conditions: editing
                // the field later must not relabel the past.
                ConditionsTag = (_s.AdaptiveContextTag ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim(),
                Settings = SettingsSnapshot(_s)
            };
            // An ordinal can own several sessions, one per visit, in start order.
            if (!_generationSessions.TryGetValue(ordinal, out var _))
                _generationSessions[ordinal] = new List<string>();
            _generationSessions[ordinal].Add(_current.SessionId);
            _sessionGenerations[_current.SessionId] = ordinal;
            _ownerTimes[_current.SessionId] = utc;
            _sessionOrder.AddLast(_current.SessionId);
            CacheOwner(_current);
            while (_sessionOrder.Count > MaxRetainedOwnerSessions) RetireOwner(_sessionOrder.First.Value);
            _currentOrdinal = ordinal;
            _dirty = true;
        }

        private void CloseLocked(JournalEndReason reason)
        {
            var session = _current;
            if (session == null) return;
            // The session is detached before it is saved. A failed save then leaves it in _unsaved
            // for the next checkpoint instead of keeping it as the running session. The dirty flag
            // belongs to the running session only.
            _current = null;
            _dirty = false;
            // A session is discarded only when all four hold: no laps, under 30 s of driving, no
            // evidence and no annotations. The file written at Begin is removed with it.
            if (session.Laps.Count == 0 && session.DrivingMs < MinDrivingMsToKeep &&
                session.Evidence.Count == 0 && session.Annotations.Count == 0)
            {
                // Nothing was learned, and nothing that could be consulted later was written.
                DeleteFile(JournalFile.PathFor(session.SessionId));
                _unsaved.Remove(session);
                return;
            }
            session.State = JournalSessionState.Closed;
            session.EndReason = reason;
            session.EndedUtc = _utcNow();
            // The focus is set from the top opportunity only at close; a session without
            // opportunities keeps its focus empty.
            SetFocus(session);
            // _lastClosed stays editable and is the fallback target for annotations.
            _lastClosed = session;
            CacheOwner(session);
            TrySave(session);
        }

        private static void SetFocus(JournalSession s)
        {
            var best = JournalSummary.Compute(s).Opportunities.FirstOrDefault();
            if (best == null) return;
            s.Focus = best.Title + ": " + best.Action;
            s.FocusEvidenceId = best.LatestEvidenceId;
        }

        /// <summary>Save a session, keeping the in-memory copy when the write fails. The next
        /// checkpoint retries it, so a write that failed stays owned by the journal even after the
        /// session has moved on. lastUpdated is the date every list, prune rule and ordering in
        /// the journal uses, so it advances only when the session itself changed; a crash-recovery
        /// pass must not be able to float an old record to the top of history.</summary>
        private bool TrySave(JournalSession s, bool touch = true)
        {
            try
            {
                // Recovery and edits of closed sessions pass touch = false, so their last-updated
                // date stays put. A record that never had one gets the current time, so it does
                // not sort as the oldest.
                if (touch || s.LastUpdatedUtc == DateTime.MinValue) s.LastUpdatedUtc = _utcNow();
                JournalFile.Save(_store, s);
                string path = JournalFile.PathFor(s.SessionId);
                LoadedIndex(false);
                // The index entry takes the file size after the write, which is the same size the
                // rescan compares against.
                _index[path] = Entry(s, path, _store.SizeOf(path));
                SaveIndex();
                _unsaved.Remove(s);
                _lastError = "";
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Keep only a few unsaved sessions; memory must not grow without bound on a
                // damaged disk.
                _unsaved.Add(s);
                // At most 4 unsaved sessions are kept. When a fifth would stay, one that is
                // neither the running session nor the one that just failed is dropped, and its
                // unsaved changes are lost.
                if (_unsaved.Count > 4)
                    _unsaved.Remove(_unsaved.First(x => !ReferenceEquals(x, _current) && !ReferenceEquals(x, s)));
                _lastError = "Saving " + s.SessionId + " failed: " + ex.Message;
                _log.Warn("Journal: " + _lastError + " (kept in memory, retried at the next checkpoint)");
                return false;
            }
        }

        /// <summary>
        /// Compares everything that comes from the input. Clean and Exclusion come from the flags,
        /// so they are not compared on their own. Lap id and revision are identity, not content.
        /// Units are compared by position.
        /// </summary>
        private static bool SameLap(JournalLap a, JournalLap b)
        {
            // A changed start line or event record changes the credibility verdict.
            if (a.LapTimeMs != b.LapTimeMs || a.TimeSource != b.TimeSource || a.Flags != b.Flags ||
                a.ContextId != b.ContextId || a.ReferenceId != b.ReferenceId || a.SourceLapId != b.SourceLapId ||
                a.SourceAttemptId != b.SourceAttemptId || a.AttemptEnd != b.AttemptEnd || a.GameContext != b.GameContext ||
                a.SegmentContextId != b.SegmentContextId ||
                a.Events != b.Events || a.Units.Count != b.Units.Count) return false;
            for (int i = 0; i < a.Units.Count; i++)
                if (a.Units[i].UnitId != b.Units[i].UnitId || a.Units[i].Valid != b.Units[i].Valid ||
                    !a.Units[i].TimeS.Equals(b.Units[i].TimeS) || !a.Units[i].EntrySpeedMs.Equals(b.Units[i].EntrySpeedMs) ||
                    !a.Units[i].MinSpeedMs.Equals(b.Units[i].MinSpeedMs) || !a.Units[i].ExitSpeedMs.Equals(b.Units[i].ExitSpeedMs) ||
                    !a.Units[i].OnsetFromStartM.Equals(b.Units[i].OnsetFromStartM) || a.Units[i].Label != b.Units[i].Label ||
                    a.Units[i].Exclusion != b.Units[i].Exclusion) return false;
            return true;
        }

        /// <summary>Why a lap that is not clean is left out of comparisons, in words.</summary>
        private static string Exclusion(LapFlags flags, bool clean)
        {
            // A partial attempt is not also reported for the line, completion or reference line.
            // An empty list means the reason is "not clean".
            if (clean) return "";
            var reasons = new List<string>();
            if ((flags & LapFlags.PartialAttempt) != 0) reasons.Add("partial attempt; retained separately from full laps");
            if ((flags & LapFlags.Replay) != 0) reasons.Add("replay");
            // A partial attempt is already marked as such; line, completion and reference-line
            // checks do not apply to it.
            bool partial = (flags & LapFlags.PartialAttempt) != 0;
            if (!partial && (flags & LapFlags.StartedAtLine) == 0) reasons.Add("did not start at the line");
            if (!partial && (flags & LapFlags.Complete) == 0) reasons.Add("not complete");
            if ((flags & LapFlags.DrivenOnTrack) == 0) reasons.Add("not driven throughout");
            if ((flags & LapFlags.NoPause) == 0) reasons.Add("paused");
            if ((flags & LapFlags.NoReset) == 0) reasons.Add("reset or position jump");
            if (!partial && (flags & LapFlags.WithinLine) == 0) reasons.Add("off the reference line");
            if ((flags & LapFlags.NoOffTrack) == 0) reasons.Add("off track");
            if ((flags & LapFlags.Outlier) != 0) reasons.Add("much slower than the best");
            return reasons.Count == 0 ? "not clean" : string.Join(", ", reasons);
        }

        // ----------------------------------------------------------------------- queries

        /// <summary>Settings in force when the session started, so a later difference can be
        /// explained as a difference between runs rather than by driving alone.</summary>
        public static List<KeyValuePair<string, string>> SettingsSnapshot(CoachSettings s)
        {
            var result = new List<KeyValuePair<string, string>>();
            Action<string, object> add = (k, v) => result.Add(
                new KeyValuePair<string, string>(k, Convert.ToString(v, Inv)));
            add("FeedbackVerbosity", s.FeedbackVerbosity);
            add("SpeechEnabled", s.SpeechEnabled);
            add("EarconsEnabled", s.EarconsEnabled);
            add("MaxMessagesPerLap", s.MaxMessagesPerLap);
            add("AudioLeadMs", s.AudioLeadMs);
            add("ReferencePick", s.ReferencePick);
            add("ProgressiveTargetEnabled", s.ProgressiveTargetEnabled);
            add("AdaptiveBrakingMode", s.AdaptiveBrakingMode);
            add("AssistAbs", s.AssistAbs);
            add("AssistAsm", s.AssistAsm);
            add("AssistCountersteer", s.AssistCountersteer);
            add("CornerLapsToConfirm", s.CornerLapsToConfirm);
            add("VoicePersona", s.VoicePersona);
            add("PersonalityLevel", s.PersonalityLevel);
            return result;
        }

        /// <summary>Every session, newest first; unreadable files are listed but marked, so a
        /// damaged session is visible instead of silently vanishing.</summary>
        public JournalIndexEntry[] Sessions()
        {
            lock (_gate)
            {
                // Newest start first. Equal starts are ordered by ordinal session id, descending.
                return LoadedIndex(true).OrderByDescending(e => e.StartedUtc)
                    .ThenByDescending(e => e.SessionId, StringComparer.Ordinal).ToArray();
            }
        }
        public JournalSession Load(string sessionId)
        {
            if (!JournalFile.ValidId(sessionId)) return null;
            lock (_gate) { return JournalFile.Load(_store, JournalFile.PathFor(sessionId), out _); }
        }
        public ReturnView Return(string track, string car, string era, string conditions,
                                 LapTimingClass timing, string excludeSessionId)
        {
            lock (_gate) { return ReturnView.Build(track, car, era, conditions, timing, LoadedIndex(), excludeSessionId); }
        }
        /// <summary>The anchored comparison for a session's own visit.</summary>
        public ReturnView Return(JournalSession s)
        {
            if (s == null) return null;
            return Return(s.Track, s.Car, s.PhysicsEra, s.ConditionsTag,
                          JournalSummary.Compute(s).Timing, s.SessionId);
        }

        // ----------------------------------------------------------------------- editing

        /// <summary>The editor changes only identity, notes, deletion and export. Every method
        /// takes the session identifier rather than assuming the running one, so an edit cannot
        /// land on whatever happens to be recording by the time the click arrives.</summary>
        public bool SetPinned(string sessionId, bool pinned)
        {
            lock (_gate)
            {
                var s = Editable(sessionId);
                if (s == null) return false;
                s.Pinned = pinned;
                return SaveEdited(s);
            }
        }
        public bool ResolveIdentity(string sessionId, string track, string trackName, string car, string carName)
        {
            lock (_gate)
            {
                var s = Editable(sessionId);
                // Only a closed session can be relabelled, and only where track or car is still
                // unknown; "unknown" and "car-unknown" are not accepted as answers.
                if (s == null || s.IdentityKnown || ReferenceEquals(s, _current)) return false;
                var resolved = new List<string>();
                if (!s.TrackKnown && !string.IsNullOrEmpty(track) && track != "unknown")
                { s.Track = track; s.TrackName = trackName ?? ""; resolved.Add("track"); }
                if (!s.CarKnown && !string.IsNullOrEmpty(car) && car != "car-unknown")
                { s.Car = car; s.CarName = carName ?? ""; resolved.Add("car"); }
                if (resolved.Count == 0) return false;
                s.IdentitySource = JournalIdentitySource.Driver;
                s.IdentityNote = "recorded as unknown; " + string.Join(" and ", resolved) +
                    " assigned by you on " + _utcNow().ToString("yyyy-MM-dd", Inv);
                return SaveEdited(s);
            }
        }
        public bool Delete(string sessionId)
        {
            if (!JournalFile.ValidId(sessionId)) return false;
            lock (_gate)
            {
                // The running session cannot be deleted.
                if (_current != null && _current.SessionId == sessionId) return false;
                string path = JournalFile.PathFor(sessionId);
                bool ok = DeleteFile(path);
                SaveIndexQuietly();
                return ok;
            }
        }
        public int Reset()
        {
            lock (_gate)
            {
                // All in-memory tracking and the watermark are cleared along with the files.
                // Feedback ids then start fresh.
                _current = null; _lastClosed = null; _dirty = false; _unsaved.Clear();
                _deliveries.Clear(); _generationSessions.Clear(); _sourceOwners.Clear(); _sessionGenerations.Clear();
                _ownerTimes.Clear(); _ownerCache.Clear(); _cacheOrder.Clear(); _sessionOrder.Clear();
                _retiredThrough.Clear();
                _retiredFeedbackHighWatermark = 0;
                int deleted = 0;
                foreach (string path in _store.List(JournalFile.Folder, "*" + JournalFile.Extension))
                    if (DeleteFile(path)) deleted++;
                _index.Clear();
                _indexScanned = false;
                // A failed index delete is ignored; the index is rebuilt from whatever files
                // remain.
                try { _store.Delete(IndexPath); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                return deleted;
            }
        }
        public string Export(string sessionId)
        {
            lock (_gate)
            {
                var s = Editable(sessionId);
                if (s == null) return null;
                var summary = JournalSummary.Compute(s);
                var view = ReturnView.Build(s.Track, s.Car, s.PhysicsEra, s.ConditionsTag, summary.Timing, LoadedIndex(), s.SessionId);
                string text = JournalText.Export(s, summary, view);
                string name = ExportFolder + "/" + s.SessionId + ".txt";
                // The text export is written as UTF-8 without a byte-order mark.
                _store.WriteAtomic(name, stream =>
                {
                    var bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                });
                string source = JournalFile.PathFor(s.SessionId);
                // The raw session file is copied next to the text only when it exists on disk.
                if (_store.Exists(source))
                    _store.WriteAtomic(ExportFolder + "/" + s.SessionId + JournalFile.Extension, stream =>
                    {
                        using (var input = _store.OpenRead(source)) input.CopyTo(stream);
                    });
                return _store.Describe(name);
            }
        }

        // ----------------------------------------------------------------------- retention

        /// <summary>Every session that may go, oldest first. Pinned, open and unreadable sessions
        /// are never candidates, but every file counts toward the size budget.</summary>
        public JournalIndexEntry[] PruneCandidates()
        {
            lock (_gate)
                return PruneCandidates(LoadedIndex(true), _utcNow(), _s.JournalMaxAgeDays,
                    Math.Max(0, _s.JournalMaxSizeMb) * 1024L * 1024L);
        }
        public static JournalIndexEntry[] PruneCandidates(IEnumerable<JournalIndexEntry> entries,
            DateTime nowUtc, int maxAgeDays, long maxBytes)
        {
            // Pinned, open and unreadable entries are never removed, yet their bytes count toward
            // the budget. The size limit can therefore stay exceeded when only such entries
            // remain.
            var all = entries.ToList();
            var candidates = all.Where(e => e.Readable && !e.Pinned && e.State != JournalSessionState.Open)
                .OrderBy(e => e.LastUpdatedUtc).ToList();
            var doomed = new List<JournalIndexEntry>();
            // A limit of 0 or less turns that rule off. Both off means nothing is ever pruned.
            if (maxAgeDays > 0)
                doomed.AddRange(candidates.Where(e => e.LastUpdatedUtc < nowUtc.AddDays(-maxAgeDays)));
            if (maxBytes > 0)
            {
                // For example, with a budget of 100 bytes, 150 bytes on disk and 20 already doomed
                // by age, 130 remain. The oldest remaining candidate of 40 brings it to 90 and the
                // loop stops.
                long total = all.Sum(e => e.Bytes) - doomed.Sum(e => e.Bytes);
                foreach (var c in candidates)
                {
                    if (total <= maxBytes) break;
                    if (doomed.Contains(c)) continue;
                    doomed.Add(c);
                    total -= c.Bytes;
                }
            }
            return doomed.ToArray();
        }

        public int Prune() { lock (_gate) return PruneLocked(); }
        private int PruneLocked()
        {
            int removed = 0;
            foreach (var e in PruneCandidates(LoadedIndex(true), _utcNow(),
                _s.JournalMaxAgeDays, Math.Max(0, _s.JournalMaxSizeMb) * 1024L * 1024L))
            {
                // The running session is Open and never a candidate, and this skip keeps it that
                // way even if its index entry says otherwise.
                if (_current != null && e.SessionId == _current.SessionId) continue;
                if (DeleteFile(e.Path)) removed++;
            }
            if (removed > 0) { SaveIndexQuietly(); _log.Info("Journal: retention removed " + removed + " session(s)"); }
            return removed;
        }

        // ----------------------------------------------------------------------- annotations / queries

        /// <summary>Add an annotation to the named session, or else to the running or the last
        /// closed one. With none of them there is nowhere to put it, so the call is refused rather
        /// than buffered. A lap named "current" means the session's latest lap at put-time.
        /// Returns the new annotation id, or "" when nothing was recorded.</summary>
        public string Annotate(JournalAnnotation a)
        {
            if (a == null) throw new ArgumentNullException("a");
            lock (_gate)
            {
                // An explicit session id must name an editable session. Otherwise the target is
                // the running session, or else the last closed one.
                var s = !string.IsNullOrEmpty(a.SessionId) ? Editable(a.SessionId) : (_current ?? _lastClosed);
                if (s == null) return "";
                // Each session holds at most 500 annotations. A refused one is counted in
                // DroppedRecords.
                if (s.Annotations.Count >= 500) { s.DroppedRecords++; return ""; }
                var a2 = new JournalAnnotation
                {
                    AnnotationId = s.SessionId + "/a" + s.Sequence++.ToString(Inv),
                    Kind = a.Kind ?? "",
                    Source = a.Source ?? "",
                    SessionId = s.SessionId,
                    LapId = a.LapId == "current" ? (s.Laps.Count > 0 ? s.Laps[s.Laps.Count - 1].LapId : "") : (a.LapId ?? ""),
                    EvidenceId = a.EvidenceId ?? "",
                    MessageKey = a.MessageKey ?? "",
                    CornerId = a.CornerId,
                    LapNumber = a.LapNumber,
                    LapDistanceM = a.LapDistanceM,
                    CreatedUtc = a.CreatedUtc == DateTime.MinValue ? _utcNow() : a.CreatedUtc.ToUniversalTime(),
                    Text = a.Text ?? "",
                    Data = new List<KeyValuePair<string, string>>(a.Data ?? new List<KeyValuePair<string, string>>())
                };
                s.Annotations.Add(a2);
                SaveEdited(s);
                return a2.AnnotationId;
            }
        }
        public bool RemoveAnnotation(string annotationId)
        {
            // Annotation ids are "<sessionId>/a<n>". An id without a slash, or one that starts
            // with it, names no session.
            int slash = (annotationId ?? "").IndexOf('/');
            if (slash <= 0) return false;
            lock (_gate)
            {
                var s = Editable(annotationId.Substring(0, slash));
                if (s == null || s.Annotations.RemoveAll(x => x.AnnotationId == annotationId) == 0) return false;
                return SaveEdited(s);
            }
        }
        public JournalAnnotation[] Annotations(string sessionId = null, string kind = null, int maxSessions = 20)
        {
            lock (_gate)
            {
                var all = new List<JournalAnnotation>();
                foreach (var id in sessionId != null
                    ? new[] { sessionId }
                    : LoadedIndex().Where(e => e.Readable).OrderByDescending(e => e.StartedUtc)
                        .Take(Math.Max(1, maxSessions)).Select(e => e.SessionId).ToArray())
                {
                    var s = Editable(id);
                    if (s != null) all.AddRange(s.Annotations.Where(x => kind == null || x.Kind == kind));
                }
                return all.OrderByDescending(x => x.CreatedUtc).ToArray();
            }
        }

        /// <summary>Cheap public state for the status pages. Statistics of the running session
        /// are recomputed on demand.</summary>
        public JournalStatus Status()
        {
            lock (_gate)
            {
                var o = new JournalStatus
                {
                    Enabled = Enabled,
                    LastError = _lastError,
                    SessionCount = LoadedIndex().Count
                };
                var current = _current;
                // Off outranks a save failure, and a save failure outranks Waiting or Recording.
                o.State = !Enabled ? "Off" : _lastError.Length > 0 ? "Save failed" :
                    current == null ? "Waiting" : "Recording";
                if (current == null) return o;
                var summary = JournalSummary.Compute(current);
                var view = ReturnView.Build(current.Track, current.Car, current.PhysicsEra,
                    current.ConditionsTag, summary.Timing, _index.Values, current.SessionId);
                o.SessionId = current.SessionId;
                o.Laps = summary.TotalLaps; o.CountedLaps = summary.CountedLaps; o.BestMs = summary.BestMs;
                o.TypicalMs = summary.TypicalMs; o.ConsistencyMs = summary.ConsistencyMs;
                o.Timing = summary.CountedLaps > 0 ? summary.Timing.ToString() : "";
                o.TopOpportunity = summary.Opportunities.Length > 0 ? summary.Opportunities[0].Title + ": " + summary.Opportunities[0].Action : "";
                o.PreviousFocus = view.PreviousFocus;
                o.ComparableSessions = view.Comparable.Length;
                return o;
            }
        }

        // ----------------------------------------------------------------------- files

        /// <summary>The record that may be changed: the running one, the one just closed, a cached
        /// or unsaved one, or one loaded from disk. Only a valid session id is accepted, so a
        /// request can never name an arbitrary path.</summary>
        private JournalSession Editable(string sessionId)
        {
            if (!JournalFile.ValidId(sessionId)) return null;
            // The lookup order is: running, last closed, cached, unsaved, then disk. Any copy in
            // memory wins over the file, so unsaved edits are never lost to a reload.
            if (_current != null && _current.SessionId == sessionId) return _current;
            if (_lastClosed != null && _lastClosed.SessionId == sessionId) return _lastClosed;
            if (_ownerCache.TryGetValue(sessionId, out var cached)) { CacheOwner(cached); return cached; }
            var pending = _unsaved.FirstOrDefault(x => x.SessionId == sessionId);
            if (pending != null) { CacheOwner(pending); return pending; }
            var loaded = JournalFile.Load(_store, JournalFile.PathFor(sessionId), out _);
            CacheOwner(loaded);
            return loaded;
        }
        /// <summary>Save an edited record. Only the running one advances its last-updated date,
        /// and it clears its dirty flag once the write succeeded.</summary>
        private bool SaveEdited(JournalSession s)
        {
            bool current = ReferenceEquals(s, _current);
            bool ok = TrySave(s, touch: current);
            // The dirty flag is cleared only for the running session, and only after a successful
            // write.
            if (ok && current) _dirty = false;
            return ok;
        }

        private bool DeleteFile(string path)
        {
            // Only a path inside the journal folder with the journal extension can be deleted
            // here.
            if (!path.StartsWith(JournalFile.Folder + "/", StringComparison.Ordinal) ||
                !path.EndsWith(JournalFile.Extension, StringComparison.Ordinal)) return false;
            try
            {
                _index.Remove(path);
                bool removed = _store.Delete(path);
                // The owner is retired even when the file was already gone. The id is the file
                // name between the folder's slash and the extension.
                if (removed || !_store.Exists(path)) RetireOwner(path.Substring(JournalFile.Folder.Length + 1, path.Length - JournalFile.Folder.Length - 1 - JournalFile.Extension.Length));
                return removed;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Warn("Journal: deleting " + path + " failed (" + ex.Message + ")");
                return false;
            }
        }

        /// <summary>Read the index file and reconcile it against the session files: a session
        /// written by another process since the last look, or one whose entry was lost, is loaded
        /// from the file and added; an entry whose file is gone is dropped. Files stay the source.</summary>
        private ICollection<JournalIndexEntry> LoadedIndex(bool rescan = false)
        {
            if (_indexScanned && !rescan) return _index.Values;
            _indexScanned = true;
            string[] files;
            try { files = _store.List(JournalFile.Folder, "*" + JournalFile.Extension); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return _index.Values; }
            // The index file is read only when nothing is in memory yet. After that the in-memory
            // index is reconciled against the listing directly.
            if (_index.Count == 0 && files.Length > 0) ReadIndexFile();
            var present = new HashSet<string>(files, StringComparer.Ordinal);
            foreach (var gone in _index.Keys.Where(k => !present.Contains(k)).ToList()) _index.Remove(gone);
            bool changed = false;
            foreach (var path in files)
            {
                long bytes = _store.SizeOf(path);
                JournalIndexEntry entry;
                // An entry whose file still has the same byte size is reused without reading the
                // file. Any other file is loaded and its entry rebuilt.
                if (_index.TryGetValue(path, out entry) && entry.Bytes == bytes) continue;
                JournalFileProblem problem;
                var loaded = JournalFile.Load(_store, path, out problem);
                string id = path.Substring(JournalFile.Folder.Length + 1, path.Length - JournalFile.Folder.Length -
                    1 - JournalFile.Extension.Length);
                // A file that cannot be loaded still gets an entry, so it is listed, marked and
                // counted toward the size budget instead of vanishing.
                _index[path] = loaded == null
                    ? new JournalIndexEntry
                    {
                        SessionId = id, Path = path, Readable = false, Bytes = bytes,
                        Problem = problem == JournalFileProblem.NewerVersion
                            ? "written by a newer SyvoNor" : "damaged or incomplete file"
                    }
                    : Entry(loaded, path, bytes);
                changed = true;
            }
            if (changed) SaveIndexQuietly();
            return _index.Values;
        }

        private static JournalIndexEntry Entry(JournalSession s, string path, long bytes)
        {
            var summary = JournalSummary.Compute(s);
            return new JournalIndexEntry
            {
                SessionId = s.SessionId, Path = path, Bytes = bytes,
                StartedUtc = s.StartedUtc, LastUpdatedUtc = s.LastUpdatedUtc, State = s.State,
                Track = s.Track, TrackName = s.TrackName, Car = s.Car, CarName = s.CarName,
                Laps = summary.TotalLaps, CountedLaps = summary.CountedLaps,
                BestMs = summary.BestMs, TypicalMs = summary.TypicalMs, ConsistencyMs = summary.ConsistencyMs,
                Timing = summary.Timing, PhysicsEra = s.PhysicsEra, ConditionsTag = s.ConditionsTag,
                IdentityByDriver = s.IdentitySource == JournalIdentitySource.Driver,
                Focus = s.Focus, Pinned = s.Pinned
            };
        }

        private void SaveIndexQuietly()
        {
            try { SaveIndex(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* a cache, rebuilt next time */ }
        }
        private void SaveIndex()
        {
            var kv = new KeyValueFile();
            kv.Set("format", IndexFormat);
            int count = 0;
            // Entries are written in ordinal path order, so the same index always produces the
            // same file.
            foreach (var e in _index.Values.OrderBy(x => x.Path, StringComparer.Ordinal))
                kv.Set("e." + (count++), string.Join(";", new[] {
                    e.Path, e.Bytes.ToString(Inv), e.Readable ? "1" : "0", F(e.Problem),
                    e.SessionId, e.StartedUtc.Ticks.ToString(Inv), e.LastUpdatedUtc.Ticks.ToString(Inv),
                    ((int)e.State).ToString(Inv), F(e.Track), F(e.TrackName), F(e.Car), F(e.CarName),
                    e.Laps.ToString(Inv), e.CountedLaps.ToString(Inv), e.BestMs.ToString(Inv),
                    e.TypicalMs.ToString(Inv), e.ConsistencyMs.ToString(Inv), ((int)e.Timing).ToString(Inv),
                    F(e.PhysicsEra), F(e.ConditionsTag), e.IdentityByDriver ? "1" : "0", e.Pinned ? "1" : "0", F(e.Focus)
                }));
            kv.Set("count", count);
            kv.Save(_store, IndexPath, "SyvoNor session journal index v1 (a cache: delete it and it is rebuilt from the session files)");
        }
        private void ReadIndexFile()
        {
            try
            {
                var kv = KeyValueFile.Load(_store, IndexPath);
                if (kv.GetInt("format", 0) != IndexFormat) return;
                // A negative count is read as 0.
                int count = Math.Max(0, kv.GetInt("count", 0));
                for (int i = 0; i < count; i++)
                {
                    var f = kv.GetString("e." + i, "").Split(';');
                    // Every entry has exactly 23 fields because F turns ';' into ','. A line with
                    // any other count is skipped, not guessed at.
                    if (f.Length != 23) continue;
                    var e = new JournalIndexEntry
                    {
                        Path = f[0], Bytes = long.Parse(f[1], Inv), Readable = f[2] == "1", Problem = f[3],
                        SessionId = f[4], StartedUtc = new DateTime(long.Parse(f[5], Inv), DateTimeKind.Utc),
                        LastUpdatedUtc = new DateTime(long.Parse(f[6], Inv), DateTimeKind.Utc),
                        State = (JournalSessionState)int.Parse(f[7], Inv), Track = f[8], TrackName = f[9],
                        Car = f[10], CarName = f[11], Laps = int.Parse(f[12], Inv),
                        CountedLaps = int.Parse(f[13], Inv), BestMs = int.Parse(f[14], Inv),
                        TypicalMs = int.Parse(f[15], Inv), ConsistencyMs = int.Parse(f[16], Inv),
                        Timing = (LapTimingClass)int.Parse(f[17], Inv), PhysicsEra = f[18],
                        ConditionsTag = f[19], IdentityByDriver = f[20] == "1", Pinned = f[21] == "1",
                        Focus = f[22]
                    };
                    _index[e.Path] = e;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is IOException)
            {
                // Any parse failure empties the whole index, so a half-read file never mixes with
                // good entries; the scan then rebuilds from the session files.
                _index.Clear();   // an unreadable index is rebuilt from the files, never trusted
            }
        }

        /// <summary>
        /// For example, "a;b\nc" becomes "a,b c". This keeps one index entry on one line with a
        /// fixed field count.
        /// </summary>
        private static string F(string value) { return (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace(';', ',').Trim(); }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
