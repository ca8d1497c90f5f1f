/*
 * Works out which car and track the driver is on, loads the stored reference laps kept for that
 * track and car, turns clean laps into an own best, segment bests and a composite, and hands the
 * chosen cue record to the coach while publishing status to a board. OnFrame runs per telemetry
 * frame: it confirms a car change over consecutive frames and tries track identification at line
 * crossings. Heavier work such as loading, pick changes and captured records is posted to a work
 * queue. Every item and every console call first runs Begin, which snapshots the cue epoch, reset
 * count, reset tick and identifier generation, then runs the reset actions queued under _gate.
 * Resets and car changes bump those counters and clear _active and _pending under the lock, so an
 * item that began earlier refuses to publish. UpdateActiveAndPending picks the active and pending
 * records; PublishReference and PublishIdentity send the status that results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Per-track, per-car reference data and the <see cref="ReferenceService"/>
    /// implementation the live coach uses.
    /// <para>
    /// <see cref="Active"/> is one immutable value, read through a volatile field.
    /// Every decision that touches the chosen reference is made once, when the
    /// record changes, and the result is published as a whole record.
    /// </para>
    /// <para>
    /// Car detection goes through <see cref="CarIdentityResolver"/>. Accepting a
    /// new car needs <see cref="CarAcceptFrames"/> frames to agree, so a hash
    /// computed across a gearbox shifting for a frame does not start a reset loop.
    /// </para>
    /// <para>
    /// Track identification runs on line crossings and completed laps. A
    /// provisional match on a line crossing loads that track's references; a
    /// completed lap with any match publishes the track and reloads when the
    /// track or car changed.
    /// </para>
    /// <para>
    /// References are kept per track AND car.
    /// </para>
    /// </summary>
    public sealed class ReferenceManager : ReferenceService
    {
        /// <summary>
        /// A resolved car that differs from _car must come back on this many consecutive driving
        /// frames before UpdateCar switches to it. A different resolution in between restarts the
        /// count at 1.
        /// </summary>
        internal const int CarAcceptFrames = 30;
        /// <summary>
        /// Caps the recursion of CollectFiles. The track folder is walked from depth 0, so
        /// subfolders down to four levels below it are listed; the car folder is passed at this
        /// depth, so only its own files are listed.
        /// </summary>
        private const int MaxMoveDepth = 4;

        /// <summary>
        /// Required; the constructor throws on null. Read on every decision, so pick, persistence
        /// and threshold changes take effect on the next call.
        /// </summary>
        private readonly CoachSettings _s;
        /// <summary>
        /// Falls back to DataPack.Empty, so track, car and era lookups still have a catalog to
        /// read.
        /// </summary>
        private readonly DataPack _data;
        /// <summary>
        /// Required. Its Root also hosts the profile store, the imported catalog and the segment
        /// files.
        /// </summary>
        private readonly ReferenceStore _store;
        private readonly ProfileStore _profiles;
        private readonly FingerprintIndex _fingerprints;
        private readonly BrakePointSource _brakePoints;
        /// <summary>
        /// Used when no source is supplied and as the fallback whenever the configured source
        /// throws in ExtractPoints.
        /// </summary>
        private readonly LegacyBrakePointSource _legacy = new LegacyBrakePointSource();
        /// <summary>
        /// Falls back to CoachLog.Null so logging calls need no null checks.
        /// </summary>
        private readonly CoachLog _log;
        private readonly CoachServices _services;
        /// <summary>
        /// The queue items run on when the services supply no worker.
        /// </summary>
        private readonly WorkQueue _inline;
        /// <summary>
        /// Built over the data pack's tracks, the fingerprint index and the settings. Its Current
        /// match and Generation feed the load and staleness checks.
        /// </summary>
        private readonly TrackIdentifier _identifier;

        /// <summary>
        /// The fastest clean lap of this track and car, stored or promoted. It is the base of the
        /// composite and the segment bests.
        /// </summary>
        private volatile ReferenceRecord _ownBest;       // volatile box
        /// <summary>
        /// Built by CompositeBuilder from the segment bests once enough clean laps exist. Dropped
        /// whenever a new own best replaces the one it was built on.
        /// </summary>
        private volatile ReferenceRecord _composite;     // volatile box
        /// <summary>
        /// Set from the store or by ApplyCaptured, and only when its track and car match the
        /// current pair.
        /// </summary>
        private volatile ReferenceRecord _captured;      // volatile box
        /// <summary>
        /// Set by UpdateActiveAndPending to the own best, else the captured record.
        /// </summary>
        private volatile ReferenceRecord _active;        // box; overwritten on every change
        /// <summary>
        /// Handed out once by TakePendingCueReference.
        /// </summary>
        private volatile ReferenceRecord _pending;       // box; a record changed since last take
        // The user's pick of an imported record. Volatile box; null until one is
        // used, and cleared by ClearRecords, by a pick change and by stopping its use.
        private volatile ReferenceRecord _imported;
        /// <summary>
        /// Written under _gate, but read without the lock by the frame thread and by work items.
        /// </summary>
        private volatile TrackKey _track = TrackKey.Unknown; // effective track
        /// <summary>
        /// Replaced only after CarAcceptFrames agreeing frames, and then under _gate.
        /// </summary>
        private volatile CarIdentity _car = CarIdentity.Unknown; // effective car
        /// <summary>
        /// The latest non-null board from a frame; the Board property prefers it over the services'
        /// board.
        /// </summary>
        private volatile StatusBoard _board;
        private volatile FeedbackChannel _feedback;
        /// <summary>
        /// Holds the frame's wall time in ms, written with Volatile.Write so a work item reading it
        /// for feedback timestamps sees the latest value.
        /// </summary>
        private double _wallMs;

        // The reference paths and the console surface share _gate.
        private readonly object _gate = new object();
        /// <summary>
        /// Filled under _gate by ResetReference, ResetSession and UpdateCar, and drained by Begin.
        /// A reset therefore takes effect at the start of the next item, on whichever thread that
        /// item runs.
        /// </summary>
        private readonly Queue<Action> _actions = new Queue<Action>(); // FIFO; applied in order, never dropped

        // pick / pin state (UI thread)
        private volatile int _targetLapMs = -1;

        // frame state for lap and heading detection
        private bool _hasLap;
        /// <summary>
        /// A line crossing counts only when the lap number rises past this value. _hasLap shows
        /// that a number has been seen since the last session reset.
        /// </summary>
        private int _lastLapNumber;
        /// <summary>
        /// The previous frame's position, used for the heading fallback and for crossing checks
        /// while the track is unknown.
        /// </summary>
        private bool _hasPrevPos;
        private double _prevX;
        private double _prevZ;

        // car detection
        private int _lastRawCode = int.MinValue;
        /// <summary>
        /// UpdateCar resolves the car again only when the code's presence, the raw code or the gear
        /// hash changes. Otherwise the cached _lastResolved is reused.
        /// </summary>
        private uint _lastRawHash;
        private bool _lastHadCode;
        private CarIdentity _lastResolved = CarIdentity.Unknown;
        /// <summary>
        /// The car currently being counted toward CarAcceptFrames; null when the resolved car
        /// equals _car.
        /// </summary>
        private CarIdentity _candidate;
        private int _candidateFrames;

        // reference load / promote (work item)
        private TrackKey _loadedTrack = TrackKey.Unknown;
        /// <summary>
        /// The pair the in-memory records belong to. MayPublishCueLocked refuses cues while it
        /// differs from the effective pair.
        /// </summary>
        private CarIdentity _loadedCar = CarIdentity.Unknown;
        private SegmentBests _segments;
        /// <summary>
        /// Clean laps promoted for the loaded pair in the current era, persisted as ref.cleanLaps
        /// and compared with CompositeMinLaps.
        /// </summary>
        private int _cleanLaps;
        /// <summary>
        /// The fastest clean lap this session; -1 means none yet. Seeded from a current-era own
        /// best on load.
        /// </summary>
        private int _sessionBestCleanMs = -1;
        private bool _suppressStored;                    // ResetReference(byUser): session only
        /// <summary>
        /// The pair whose stored references a user reset suppressed. LoadCurrent lifts the
        /// suppression when a different track or car is loaded.
        /// </summary>
        private TrackKey _suppressedTrack = TrackKey.Unknown;
        private CarIdentity _suppressedCar = CarIdentity.Unknown;
        /// <summary>
        /// The own best on disk, read even while stored records are suppressed. This lets Promote
        /// tell whether a new lap beats it.
        /// </summary>
        private int _storedOwnBestMs = -1;
        private string _storedOwnBestEra = "";
        private ReferenceRecord _lastCue;                // last pending-publish input (record)
        private ReferenceRecord _lastEffective;          // last effective-record input
        /// <summary>
        /// The last lap's cleanliness and time source, shown in the reference status.
        /// </summary>
        private bool _lastLapClean;
        private LapTimeSource _lastLapSource;
        /// <summary>
        /// Explains why a captured lap was not used; shown in the status and cleared on reload or
        /// when a matching capture arrives.
        /// </summary>
        private string _capturedNote = "";
        // The chosen imported reference; UI thread, like _targetLapMs.
        private string _importedId = "";
        /// <summary>
        /// The label shown as the source whenever the imported record is the one displayed.
        /// </summary>
        private string _importedText = "";

        // user-pick ownership and first-frame state
        private bool _pickSeen;
        /// <summary>
        /// The pick last seen by OnFrame; a change is posted to OnPickChanged.
        /// </summary>
        private ReferencePick _lastPick;
        private int _lastLapMs = -1;
        /// <summary>
        /// Set on the first OnFrame so the seeded car and the status are published once.
        /// </summary>
        private bool _firstFrameDone;
        /// <summary>
        /// True once LoadCurrent has loaded records for a known track.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Set by ApplyResetSession so the next lap reloads the stored records even when the pair
        /// has not changed.
        /// </summary>
        private bool _reloadRequested;

        // work-item cancellation: Begin captures the cue epoch, the reset count, the
        // reset tick and the identifier generation current when an item starts, so a
        // stale item does not publish its result.
        private int _cueEpoch;
        /// <summary>
        /// The snapshot Begin takes. ResetLanded, PublishTrack, PublishPick and MayPublishCueLocked
        /// compare the live counters against it.
        /// </summary>
        private int _itemEpoch;
        private int _itemResets;
        private long _itemResetTicks;
        private int _itemGeneration;

        // The UTC tick of the current reset request and the reset count (under _gate).
        private long _lastResetTicks;
        /// <summary>
        /// Bumped by every ResetReference; compared against _itemResets.
        /// </summary>
        private int _resets;

        // the cue epoch the last UpdateActiveAndPending handled
        private int _handedEpoch = -1;

        /// <summary>
        /// Same as the full constructor with no services, so the inline queue, the frame's board
        /// and feedback, and the settings' era are used.
        /// </summary>
        public ReferenceManager(CoachSettings settings, DataPack data, ReferenceStore store, ProfileStore profiles,
                                FingerprintIndex fingerprints, BrakePointSource brakePoints, CoachLog log)
            : this(settings, data, store, profiles, fingerprints, brakePoints, log, null)
        {
        }

        public ReferenceManager(CoachSettings settings, DataPack data, ReferenceStore store, ProfileStore profiles,
                                FingerprintIndex fingerprints, BrakePointSource brakePoints, CoachLog log,
                                CoachServices services)
        {
            // Settings and store are the two required dependencies; every other one has a
            // fallback.
            _s = settings ?? throw new ArgumentNullException(nameof(settings));
            _data = data ?? DataPack.Empty;
            _store = store ?? throw new ArgumentNullException(nameof(store));
            // When none is given, a profile store is built over the same root as the reference
            // store.
            _profiles = profiles ?? new ProfileStore(store.Root);
            _fingerprints = fingerprints;
            // With no source given, the legacy source is used, and BrakingPresent is then false
            // unless services are supplied.
            _brakePoints = brakePoints ?? _legacy;
            _log = log ?? CoachLog.Null;
            _services = services;
            _store.Log = _log;
            _inline = new InlineWorkQueue(_log);
            // The identifier gets the fingerprint index as passed, which may be null.
            _identifier = new TrackIdentifier(_data.Tracks, fingerprints, settings);
            // Created over the store root and sharing the manager's log.
            ImportedCatalog = new ImportedReferenceCatalog(store.Root) { Log = _log };
        }

        // The user catalog of imported references, created over the store's root;
        // a caller may replace it.
        public ImportedReferenceCatalog ImportedCatalog { get; set; }

        // ---- read-only seams the UI layer uses ----

        // currently coached reference; never modified in place
        public override ReferenceRecord Active => _active;

        // effective identity
        public override TrackKey Track => _track;
        public override CarIdentity Car => _car;

        // The pick as actually applied: an imported reference in use wins, then the
        // user's choice, falling back to OwnBest when the chosen record is missing.
        public ReferencePick EffectivePick {
            // For example, with the pick set to Auto, no captured record and a composite present,
            // the result is Composite; with the pick set to Captured and no captured record, it is
            // OwnBest.
            get {
                // An imported record in use wins over every configured pick.
                if (_imported != null) return ReferencePick.Imported;
                switch (_s.ReferencePick) {
                    case ReferencePick.Auto:
                        return _captured != null ? ReferencePick.Captured
                             : _composite != null ? ReferencePick.Composite : ReferencePick.OwnBest;
                    case ReferencePick.Composite:
                        return _composite != null ? ReferencePick.Composite : ReferencePick.OwnBest;
                    case ReferencePick.Captured:
                        return _captured != null ? ReferencePick.Captured : ReferencePick.OwnBest;
                    default:
                        return ReferencePick.OwnBest;
                }
            }
        }

        public ReferenceRecord OwnBest => _ownBest;
        public ReferenceRecord Composite => _composite;
        public ReferenceRecord Captured => _captured;
        public ReferenceRecord Imported => _imported;

        // The current track identity.
        public TrackMatch Match => _identifier.Current;

        // The matched track for segment tracking; unknown while no match exists.
        public override TrackKey SegmentTrack =>
            Match.Quality != TrackMatchQuality.Unknown ? Match.Key : TrackKey.Unknown;

        // The persistent target (ms, -1 = none), for the UI target box.
        public int TargetLapMs => _targetLapMs;

        // Return and clear the pending cue reference.
        public override ReferenceRecord TakePendingCueReference() =>
            Interlocked.Exchange(ref _pending, null);

        // ---- frame path ----
        public override void OnFrame(FrameContext ctx)
        {
            // A null context is ignored; otherwise a non-null board or feedback channel replaces
            // the stored one.
            if (ctx == null) return;
            if (ctx.Board != null) _board = ctx.Board;
            if (ctx.Feedback != null) _feedback = ctx.Feedback;
            // Written with a volatile write because work items read it from another thread.
            Volatile.Write(ref _wallMs, ctx.WallTimeMs);

            // first frame: publish the seeded car once
            if (!_firstFrameDone)
            {
                // The car published here is the seeded one, usually Unknown. The posted item only
                // republishes the identity and reference status.
                _firstFrameDone = true;
                PublishCar(_car);
                Post(() => { PublishIdentity(_identifier.Current); PublishReference(); }); // status only, no decision
            }

            // user-pick change, deferred to the work queue
            var pick = _s.ReferencePick;
            // The first frame only records the pick. Without this, start-up would run
            // OnPickChanged, which drops an imported record and persists the pick.
            if (!_pickSeen) { _pickSeen = true; _lastPick = pick; }
            else if (pick != _lastPick)
            {
                _lastPick = pick;
                // The lambda captures the new pick, so a later change cannot alter what this item
                // applies.
                Post(() => OnPickChanged(pick));
            }

            // Identification does not run while the coach is not driving.
            if (ctx.Session != SessionState.Driving)
            {
                // Outside driving, the previous position is forgotten so no heading is computed
                // across the pause. The lap number is recorded, so a number that rose meanwhile
                // does not count as a crossing when driving resumes.
                _hasPrevPos = false;
                _lastLapNumber = ctx.LapNumber;
                _hasLap = true;
                return;
            }

            // Car detection runs on each driving frame, before any crossing check.
            UpdateCar(in ctx.Frame);

            // Line crossings are observed when a new lap starts, or on every frame
            // while the track is still unknown.
            if ((ctx.LapStartedThisFrame && _hasLap && ctx.LapNumber > _lastLapNumber)
                || (_identifier.Current.Quality == TrackMatchQuality.Unknown && _hasPrevPos))
            {
                // NaN when neither velocity nor movement gives a direction; that value goes to
                // OnLineCrossing as it is.
                double h = HeadingAt(in ctx.Frame);
                var now = _identifier.Current;
                var m = _identifier.OnLineCrossing(in ctx.Frame, h);
                // Only a new provisional match object changes anything here; a match of any other
                // quality from a crossing is ignored. The track is set at once under _gate, and
                // the match is passed to LoadCurrent as the identity to show.
                if (!ReferenceEquals(m, now) && m.Quality == TrackMatchQuality.Provisional)
                {
                    lock (_gate) _track = m.Key;
                    Post(() => LoadCurrent(m));
                }
            }
            // Updated after the check, so the next frame compares against this frame's lap number
            // and position.
            _lastLapNumber = ctx.LapNumber;
            _hasLap = true;
            _prevX = ctx.Frame.PosX; _prevZ = ctx.Frame.PosZ; _hasPrevPos = true;
        }

        /// <summary>
        /// Runs on the caller's thread. Begin first runs any queued resets and snapshots the
        /// counters the later checks compare against.
        /// </summary>
        public override void OnLapRecorded(LapRecord lap)
        {
            if (lap == null) return;
            Begin();
            // A lap with no car is treated as Unknown, so it only matches an Unknown current car.
            var lapCar = lap.Car ?? CarIdentity.Unknown;

            // A lap stamped before the last reset neither identifies the track nor
            // changes the records.
            bool preReset = lap.RecordedUtc.Ticks < _itemResetTicks;
            if (!preReset)
            {
                var prevIdentity = _identifier.Current;
                bool idstale;
                // A result the identifier marks stale, or an unknown one, leaves the track and
                // records alone.
                var cross = _identifier.OnLapCompleted(lap, _itemGeneration, out idstale);
                if (!idstale && cross.Quality != TrackMatchQuality.Unknown && !cross.Key.IsUnknown)
                {
                    // A load is needed when the track changed, nothing is loaded, ResetSession
                    // asked for a reload, or the loaded pair differs from the matched track and
                    // current car.
                    bool needLoad = (!cross.Key.Equals(_track) || !_loaded || _reloadRequested
                                    || !_loadedTrack.Equals(cross.Key) || !_loadedCar.Equals(_car));
                    // PublishTrack refuses when a reset landed since Begin; then neither a load
                    // nor an identity update happens.
                    if (PublishTrack(cross.Key))
                    {
                        // LoadCurrent gets this match as its hint; without a load, the identity
                        // status is refreshed only for a new match object.
                        if (needLoad) LoadCurrent(cross);
                        else if (!ReferenceEquals(cross, prevIdentity)) PublishIdentity(cross);
                    }
                }
                // A reset that landed during identification also blocks any change to the records
                // below.
                preReset = ResetLanded;
            }

            // The lap is stamped with the effective track even before a reset. Promote and the
            // segment saves use this track.
            lap.Track = _track;
            // Outlier test against the best clean time known before this lap.
            int bestms = BestCleanMs();
            // The outlier test is done in double. For example, with OutlierLapPct 107 and a best
            // of 90000 ms, a 97000 ms lap gives 9,700,000 against 9,630,000 and is flagged.
            if (lap.LapTimeMs > 0 && bestms > 0
                && lap.LapTimeMs * 100.0 > bestms * _s.OutlierLapPct)
                lap.Flags |= LapFlags.Outlier;

            // Kept even for a pre-reset lap, so the status shows it.
            _lastLapMs = lap.LapTimeMs;
            _lastLapClean = lap.IsClean;
            _lastLapSource = lap.TimeSource;

            if (!preReset)
            {
                // Only a clean, timed, non-replay lap of the current car is promoted
                if (lap.IsClean && lap.LapTimeMs > 0 && (lap.Flags & LapFlags.Replay) == 0
                    && lapCar.Equals(_car))
                    Promote(lap);
                // Opt-in: valid segments of an unclean lap of the current car can
                // improve the segment bests, never the own best.
                else if (_s.CornerBestsFromUncleanLaps && CornerPassEvaluator.LapEligible(lap)
                         && lapCar.Equals(_car))
                    AbsorbValidSegments(lap);

                // Not forced: a new pending record is handed out only when the epoch, the active
                // record, the cue or the effective record changed.
                UpdateActiveAndPending(false);
            }

            // Status is published in every case, including a pre-reset lap.
            PublishReference();
        }

        public override void ResetReference(bool byUser)
        {
            // A UTC tick count, not ms; it is compared with the tick value of lap.RecordedUtc.
            long wallMs = DateTime.UtcNow.Ticks;
            lock (_gate)
            {
                // Captured before clearing, so ApplyReset knows which pair to suppress.
                var trackBefore = _track;
                var carBefore = _car;
                _lastResetTicks = wallMs;
                // Bumping the reset count and the cue epoch makes any item that began earlier fail
                // ResetLanded and MayPublishCueLocked.
                _resets++;
                _cueEpoch++;
                _active = null;                          // any brake cue already armed is moot
                _pending = null;
                _track = TrackKey.Unknown;
                // Tracks are identified from scratch afterwards; _track stays Unknown until a new
                // match is published.
                _identifier.Reset();
                // ClearRecords and the suppression run later, inside Begin of the next item, not
                // on the calling thread.
                _actions.Enqueue(() => ApplyReset(byUser, trackBefore, carBefore));
            }
            // An item with no work, whose Begin runs the queued ApplyReset.
            Post(null);
        }

        // Start New Event: session state only, no byUser suppression.
        public override void ResetSession()
        {
            // Frame state is reset on the calling thread without the lock, so the next lap start
            // cannot count as a crossing until a lap number is seen again.
            _hasLap = false; _hasPrevPos = false;
            _candidate = null; _candidateFrames = 0;
            lock (_gate)
            {
                _identifier.Reset();
                // Neither the reset count nor the cue epoch moves here, so running items may still
                // publish.
                _actions.Enqueue(ApplyResetSession);
            }
            Post(null);
        }

        /// <summary>
        /// Runs inside Begin after the snapshot, so ResetLanded is false for its own reset and
        /// PublishIdentity is not blocked.
        /// </summary>
        private void ApplyReset(bool byUser, TrackKey trackBefore, CarIdentity carBefore)
        {
            ClearRecords();
            // With _loaded false, the next identified track loads its records again, even when it
            // is the same track.
            _loaded = false;
            // Clearing the last inputs makes the next UpdateActiveAndPending see a change and
            // publish a pending record.
            _lastCue = null; _lastEffective = null;
            if (byUser)
            {
                _suppressStored = true;
                // Stored in canonical form, so an alias or fingerprint key of the same track still
                // matches in SameTrack.
                _suppressedTrack = Canonical(trackBefore);
                _suppressedCar = carBefore;
            }
            PublishIdentity(TrackMatch.None);
            PublishReference();
        }

        private void ApplyResetSession()
        {
            // A session that had stored references suppressed reloads them.
            if (_suppressStored && _s.PersistReferences) _reloadRequested = true;
            // The suppression ends in every case; without persistence no reload is requested.
            _suppressStored = false;
            PublishReference();
        }

        // ---- captured reference, handled on the work queue ----
        public void OfferCaptured(ReferenceRecord captured, Action<TrackMatch, string> completed)
        {
            // On success the callback gets the match and a null reason; on failure it gets
            // TrackMatch.None and a reason.
            Post(() => ApplyCaptured(captured, completed)); // identification and file I/O
        }

        // ---- console thread ---- the target on the loaded pair; empty clears it
        public void SetTargetLapMs(int targetLapMs)
        {
            // Begin runs any queued resets first, so a target set just after a reset lands on the
            // cleared state.
            Begin();
            // Zero or negative clears the target, stored as -1.
            int v = targetLapMs > 0 ? targetLapMs : -1;
            _targetLapMs = v;
            var t = _track; var c = _car;
            // Saved only for a known track with persistence on; otherwise the target lives in
            // memory until the next load clears it.
            if (!t.IsUnknown && _s.PersistReferences)
            {
                var pair = _profiles.LoadPair(t, c);
                pair.Set("target.lapMs", v);
                Persist("pair.csv", () => _profiles.SavePair(t, c, pair));
            }
            PublishReference();
        }

        // ---- console thread ---- the user names the current track
        // A fingerprint track renamed to a known one gets an alias and its files
        // move; the records loaded for the old key carry over when no stored ones
        // are read for the new key.
        public void UserPickTrack(TrackKey key)
        {
            // A null or unknown key does nothing.
            if (key == null || key.IsUnknown) return;
            Begin();
            var current = _identifier.Current.Key;
            // The identifier's key wins over the effective track when it is known.
            var from = current.IsUnknown ? _track : current;
            // Only a fingerprint track given a different name counts as a rename; picking a known
            // track over a known track moves no files.
            bool rename = from.IsFingerprint && !from.Equals(key);
            if (rename && _fingerprints != null) _fingerprints.SetAlias(from, key);
            var car = _car;
            // The alias and the file move happen before PublishPick. If a reset landed since
            // Begin, PublishPick returns false and the method stops with both in place.
            if (rename) MoveTrackFiles(from, key, car);
            if (!PublishPick(key)) return;
            // The user's session reset follows the track to its new key.
            if (rename && _suppressStored && SameTrack(_suppressedTrack, from) && _suppressedCar.Equals(car))
                _suppressedTrack = key;
            // Records carry over only when the renamed track's pair was loaded and no stored
            // records would be read for the new key: persistence is off, or stored records are
            // suppressed for it.
            bool carryOver = rename && _loaded && _loadedTrack.Equals(from) && _loadedCar.Equals(car)
                             && (!_s.PersistReferences || _suppressStored && SameTrack(_suppressedTrack, key));
            // Snapshots taken before LoadCurrent, which clears all of these when it reloads.
            var ownBest = _ownBest;
            var composite = _composite;
            var captured = _captured;
            var segments = _segments;
            int cleanLaps = _cleanLaps;
            int sessionBest = _sessionBestCleanMs;
            int target = _targetLapMs;
            string note = _capturedNote;
            // A changed key forces LoadCurrent to reload instead of only republishing.
            if (!from.Equals(key)) _loaded = false;
            LoadCurrent(_identifier.Current);
            // The carried records are applied only when LoadCurrent really loaded the new key for
            // this car.
            if (!carryOver || !_loaded || !_loadedTrack.Equals(key) || !_loadedCar.Equals(car)) return;
            var movedBest = WithTrack(ownBest, key);
            _ownBest = movedBest;
            // The composite is kept only together with an own best, since it is built on one.
            _composite = movedBest != null ? WithTrack(composite, key) : null;
            _captured = WithTrack(captured, key);
            // Segment bests are rebased onto the moved own best so they match the new record.
            _segments = segments != null && movedBest != null ? segments.RebaseOnto(movedBest) : null;
            _cleanLaps = cleanLaps;
            _sessionBestCleanMs = sessionBest;
            _capturedNote = note;
            // With persistence on, LoadCurrent already read the target from the moved pair file.
            if (!_s.PersistReferences) _targetLapMs = target;
            // Forced so the moved record is handed out as a new pending cue.
            UpdateActiveAndPending(true);
            PublishReference();
        }

        private static ReferenceRecord WithTrack(ReferenceRecord r, TrackKey track)
        {
            // Builds a new record with every field copied except the track, so records are not
            // changed in place. A null record gives null.
            if (r == null) return null;
            return new ReferenceRecord(r.Kind, track, r.Car, r.LapTimeMs, r.RecordedUtc, r.PhysicsEra, r.Points,
                                       r.PointSpeedsMs, r.LapLength, r.BrakePoints, r.Trace, r.Source,
                                       r.AppliedOffsetMetres);
        }

        // ---- console thread ---- delete one reference, memory and file
        public bool DeleteReference(ReferenceKind kind)
        {
            // Begin applies queued resets first, so deletion works on the state after them.
            Begin();
            return DeleteCurrent(kind);
        }

        // Deleting the own best also deletes the composite and the segment bests
        // built on it.
        private bool DeleteCurrent(ReferenceKind kind)
        {
            // Nothing is deleted while the track is unknown; the result is false.
            TrackKey track = _track; CarIdentity car = _car;
            if (track.IsUnknown) return false;
            // The result reports only the requested kind's file.
            bool removed = _store.Delete(track, car, kind);
            switch (kind)
            {
                case ReferenceKind.OwnBest:
                    // Deleting the own best also deletes the composite file and the segments file,
                    // and resets the counters, stored best and session best built on it.
                    _store.Delete(track, car, ReferenceKind.Composite);
                    _store.Root.Delete(SegmentsPath(track, car));
                    _ownBest = null; _composite = null;
                    _segments = null; _cleanLaps = 0;
                    _sessionBestCleanMs = -1; _storedOwnBestMs = -1; _storedOwnBestEra = "";
                    if (_s.PersistReferences)
                    {
                        var pair2 = _profiles.LoadPair(track, car);
                        // The pair file keeps -1 and 0, so a later load starts the counts over.
                        pair2.Set("ref.ownBestLapMs", -1); pair2.Set("ref.cleanLaps", 0);
                        Persist("pair.csv", () => _profiles.SavePair(track, car, pair2));
                    }
                    break;
                case ReferenceKind.Composite:
                    _composite = null;
                    break;
                // Any kind other than OwnBest or Composite clears the captured record in memory.
                default:
                    _captured = null;
                    break;
            }
            // Forced so the coach gets a pending cue for whatever record remains.
            UpdateActiveAndPending(true);
            PublishReference();
            return removed;
        }

        // Delete any reference by an absolute identity. When the identity is the
        // loaded one, the in-memory records go too; a captured note for the current
        // track is cleared when a captured reference is deleted.
        public bool DeleteReference(TrackKey track, CarIdentity car, ReferenceKind kind)
        {
            // A null track, a null car or an unknown track does nothing.
            if (track == null || car == null || track.IsUnknown) return false;
            Begin();
            // The current pair goes through DeleteCurrent so the memory and status follow the
            // files.
            if (track.Equals(_track) && car.Equals(_car)) return DeleteCurrent(kind);
            // For any other pair only the files and the pair file change.
            bool removed = _store.Delete(track, car, kind);
            if (kind == ReferenceKind.OwnBest)
            {
                _store.Delete(track, car, ReferenceKind.Composite);
                _store.Root.Delete(SegmentsPath(track, car));
                if (_s.PersistReferences)
                {
                    var pair = _profiles.LoadPair(track, car);
                    pair.Set("ref.ownBestLapMs", -1); pair.Set("ref.cleanLaps", 0);
                    Persist("pair.csv", () => _profiles.SavePair(track, car, pair));
                }
            }
            // The note belongs to the current track, so it clears only for a captured delete on
            // that track.
            if (kind == ReferenceKind.Captured && track.Equals(_track) && _capturedNote.Length > 0)
            { _capturedNote = ""; PublishReference(); }
            return removed;
        }

        // ---- the user's imported reference pick ----

        // Start using an imported reference.
        public void UseImported(string id, Action<bool, string> completed)
        {
            // The callback runs on this thread with the outcome and a message for the user.
            Begin();
            string msg;
            bool ok = TryUseImported(id, out msg);
            CompleteImported(completed, ok, msg);
        }

        // Validate, arm the in-hand record, persist the pair key, republish.
        // The message says what happens next, in plain words.
        private bool TryUseImported(string id, out string message)
        {
            // The checks run in order and the first failure decides the message: track unknown,
            // persistence off, suppressed, then a pair not yet loaded or a reset since Begin.
            var track = _track; var car = _car;
            if (track.IsUnknown)
            { message = "SyvoNor has not identified the track yet. Drive a lap from the start line, then choose the reference again."; return false; }
            if (!_s.PersistReferences)
            { message = "Stored references are switched off (PersistReferences), so an imported reference cannot be used."; return false; }
            if (_suppressStored)
            { message = "References are reset for this session. Restart the event, then choose the reference again."; return false; }
            // A just-moved key is not the loaded identity yet.
            if (ResetLanded || !_loaded || !_loadedTrack.Equals(track) || !_loadedCar.Equals(car))
            { message = "The car or track just changed. Try again in a moment."; return false; }
            string why;
            // Only a record that loads, is not replaced and matches the current track and car is
            // armed.
            if (!ArmImported(id, track, car, out why))
            { message = "This reference cannot be used now: " + why + "."; return false; }
            // The pair file remembers the id, so LoadCurrent arms the same record again later.
            var pair = _profiles.LoadPair(track, car);
            pair.Set("ref.importedId", id);
            Persist("pair.csv", () => _profiles.SavePair(track, car, pair));
            UpdateActiveAndPending(true);
            PublishReference();
            // With no own best or captured record, CueRecordWithoutBraking returns no cue for the
            // imported record, so cues start only after a clean lap.
            message = _ownBest == null && _captured == null
                ? "Chosen. The cues start after your first clean lap here: SyvoNor needs your own lap to line the reference up."
                : "In use for this car and track.";
            return true;
        }

        // Validate a catalog entry against the current (track, car) and arm it as
        // the in-hand record. A replaced entry is refused.
        private bool ArmImported(string id, TrackKey track, CarIdentity car, out string reason)
        {
            // A caller may set the catalog to null; then nothing can be armed.
            var cat = ImportedCatalog;
            if (cat == null) { reason = "there is no imported list"; return false; }
            ImportedReference info;
            // On failure LoadRecord returns null and supplies the reason.
            var rec = cat.LoadRecord(id, out info, out reason);
            if (rec == null) return false;
            if (info.IsReplaced)
            { reason = "it was replaced by a newer import (restore it first)"; return false; }
            // Compared in canonical form, so a record saved under an alias of the same track
            // matches.
            if (!SameTrack(rec.Track, track))
            { reason = "it is for " + rec.Track.DisplayName + ", and you are on " + track.DisplayName; return false; }
            if (!rec.Car.Equals(car))
            { reason = "it is for the " + rec.Car.Name + ", and you are driving the " + car.Name; return false; }
            // Stored under the current key, so the record's track equals _track.
            _imported = WithTrack(rec, track);
            _importedId = id;
            // The label ends in "(composite)" when the catalog marks the entry as a composite.
            _importedText = "Imported: " + info.Info.DisplayLabel + (info.Info.IsComposite ? " (composite)" : "");
            reason = null;
            return true;
        }

        // Stop using the imported reference; the entry stays in the list.
        public void StopUsingImported(Action<bool, string> completed)
        {
            Begin();
            // Reports success even when nothing was in use.
            ClearImportedInUse();
            CompleteImported(completed, true, "Back to your own references.");
        }

        // Drop the record, the pair key, and the cues built around it.
        private void ClearImportedInUse()
        {
            var track = _track; var car = _car;
            // The cues are recomputed only when a record was really in use; the status is
            // republished either way.
            bool was = _imported != null;
            _imported = null; _importedId = ""; _importedText = "";
            if (!track.IsUnknown && _s.PersistReferences)
            {
                var pair = _profiles.LoadPair(track, car);
                // The pair file is saved only when it held the key.
                if (pair.Remove("ref.importedId"))
                    Persist("pair.csv", () => _profiles.SavePair(track, car, pair));
            }
            if (was) UpdateActiveAndPending(true);
            PublishReference();
        }

        // Remove one entry from the list. Deleting the entry in use also stops
        // using it.
        public void DeleteImported(string id, Action<bool, string> completed)
        {
            Begin();
            // The ordinal id match stops the in-use record before its entry is removed.
            if (!string.IsNullOrEmpty(id) && string.Equals(id, _importedId, StringComparison.Ordinal))
                ClearImportedInUse();
            var cat = ImportedCatalog;
            // A null catalog reports failure.
            bool removed = cat != null && cat.Delete(id);
            CompleteImported(completed, removed,
                removed ? "Imported reference deleted." : "The imported reference could not be deleted.");
        }

        // The in-hand record was replaced by a newer import: stop using it.
        // No-op when the record in hand is still current.
        public void StopUsingReplacedImport(Action<bool, string> completed)
        {
            Begin();
            var id = _importedId;
            // Reports false with an empty message when nothing is in use or the entry is not
            // replaced.
            if (!IsReplacedImport(id))
            { CompleteImported(completed, false, ""); return; }
            ClearImportedInUse();
            _log.Info("imported reference " + id + " was replaced by a newer import and is no longer used");
            CompleteImported(completed, true, "The imported reference you were using was replaced, so your cues are back on your own references. Press Use on the new one to follow it.");
        }

        private bool IsReplacedImport(string id)
        {
            var cat = ImportedCatalog;
            // An empty id or a null catalog counts as not replaced.
            if (cat == null || string.IsNullOrEmpty(id)) return false;
            var info = cat.Find(id);
            return info != null && info.IsReplaced;
        }

        // A throwing callback is logged, not rethrown.
        private void CompleteImported(Action<bool, string> completed, bool ok, string message)
        {
            if (completed == null) return;
            try { completed(ok, message); }
            catch (Exception ex) { _log.Error("imported reference completion failed: " + ex); }
        }

        // ---- helpers ----

        private WorkQueue Worker => _services != null && _services.Worker != null ? _services.Worker : _inline;

        // The frame's board, else the services' one.
        private StatusBoard Board
        {
            // A board from a frame takes precedence; otherwise the services' board, or null when
            // there are no services.
            get
            {
                var b = _board;
                return b != null ? b : (_services == null ? null : _services.Board);
            }
        }

        /// <summary>
        /// Same order as the board: the frame's channel, else the services' channel, else null.
        /// </summary>
        private FeedbackChannel Feedback
        {
            get
            {
                var f = _feedback;
                return f != null ? f : (_services == null ? null : _services.Feedback);
            }
        }

        // Whether a source really cues braking.
        private bool BrakingPresent => _services != null ? _services.CueTargets != null : !(_brakePoints is LegacyBrakePointSource);

        // "New best lap, reference updated".
        internal const string OwnBestMessageKey = "ref:ownbest";
        internal const string OwnBestMessageText = "New best lap, reference updated";

        /// <summary>
        /// The services' era wins, then a non-blank trimmed override, then the data pack's current
        /// era. An override of spaces only falls through to the data pack.
        /// </summary>
        private string CurrentEra
        {
            get
            {
                var se = _services != null ? _services.PhysicsEra : null;
                if (!string.IsNullOrEmpty(se)) return se;
                var over = (_s.PhysicsEraOverride ?? "").Trim();
                return over.Length > 0 ? over : _data.Eras.Current;
            }
        }

        /// <summary>
        /// Ordinal comparison; a null era never equals a non-null current era.
        /// </summary>
        private bool IsCurrentEra(string era) => string.Equals(era, CurrentEra, StringComparison.Ordinal);

        // Whether a reset landed since the current item began.
        private bool ResetLanded => !(Volatile.Read(ref _resets) == _itemResets);

        // Starts one item: captures the epoch, reset and generation state, then
        // runs the queued actions in submission order.
        private void Begin()
        {
            // The snapshot and the drain happen together under _gate, so an action queued after
            // the snapshot waits for the next item.
            Action[] queued = null;
            lock (_gate)
            {
                _itemEpoch = _cueEpoch;
                _itemResets = _resets;
                _itemResetTicks = _lastResetTicks;
                _itemGeneration = _identifier.Generation;
                // Copied and cleared under the lock, then run outside it, so file I/O in the
                // actions does not hold _gate while the frame thread needs it.
                if (_actions.Count > 0)
                {
                    queued = _actions.ToArray();
                    _actions.Clear();
                }
            }
            if (queued == null) return;
            foreach (var action in queued)
            {
                // A failing action is logged and the remaining actions still run in order.
                try { action(); }
                catch (Exception ex) { _log.Error("reference work item failed: " + ex); }
            }
        }

        /// <summary>
        /// Returns false without touching _track when a reset landed since Begin.
        /// </summary>
        private bool PublishTrack(TrackKey key)
        {
            lock (_gate)
            {
                if (_resets != _itemResets) return false;
                _track = key;
                return true;
            }
        }

        /// <summary>
        /// The identifier hears about the pick only if its generation has not moved since Begin;
        /// the effective track is set in both cases.
        /// </summary>
        private bool PublishPick(TrackKey key)
        {
            lock (_gate)
            {
                if (_resets != _itemResets) return false;
                if (_identifier.Generation == _itemGeneration) _identifier.PublishUserPick(key);
                _track = key;
                return true;
            }
        }

        /// <summary>
        /// Begin runs inside the queued item, so resets queued before it start first. A null work
        /// only drains those actions.
        /// </summary>
        private void Post(Action work)
        {
            Worker.Post(() =>
            {
                try { Begin(); work?.Invoke(); }
                catch (Exception ex) { _log.Error("reference work item failed: " + ex); }
            });
        }

        /// <summary>
        /// Two keys count as the same track when their canonical forms are equal.
        /// </summary>
        private bool SameTrack(TrackKey a, TrackKey b) => Canonical(a).Equals(Canonical(b));

        // The canonical form of a track key when a fingerprint index is present.
        private TrackKey Canonical(TrackKey key)
        {
            // Without a fingerprint index, keys are compared as they stand.
            if (_fingerprints == null || key == null) return key;
            return _fingerprints.Canonical(key);
        }

        /// <summary>
        /// Only I/O and access errors are logged as warnings; any other exception goes to the
        /// caller, such as the catch in Post or Begin.
        /// </summary>
        private void Persist(string what, Action write)
        {
            try { write(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Warn("could not save " + what + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Velocity is used when the channel is present and the squared horizontal speed exceeds 1.
        /// Otherwise the displacement since the previous frame is used when it exceeds 0.05
        /// (squared 0.0025); otherwise NaN. A step of 0.03 by 0.03 gives 0.0018 and returns NaN.
        /// </summary>
        private double HeadingAt(in TelemetryFrame f)
        {
            if ((f.Channels & TelemetryChannels.Velocity) != 0 && f.VelX * f.VelX + f.VelZ * f.VelZ > 1.0)
                return VehicleMath.CourseRad(f.VelX, f.VelZ);
            if (_hasPrevPos)
            {
                double dx = f.PosX - _prevX;
                double dz = f.PosZ - _prevZ;
                if (dx * dx + dz * dz > 0.0025) return VehicleMath.CourseRad(dx, dz);
            }
            return double.NaN;
        }

        private void UpdateCar(in TelemetryFrame f)
        {
            // Without a car code, the cached car becomes Unknown on the first such frame after a
            // coded one, or when no frame was seen yet. The sentinel -1 then replaces
            // int.MinValue.
            if ((f.Channels & TelemetryChannels.CarCode) == 0)
            {
                if (_lastHadCode || _lastRawCode == int.MinValue) _lastResolved = CarIdentity.Unknown;
                _lastHadCode = false;
                _lastRawCode = -1;
            }
            else
            {
                // A gear hash is computed only for codes that look like a gear ratio, so a change
                // in gearing alone forces a new resolution; other codes use hash 0.
                uint hash = CarIdentityResolver.LooksLikeGearRatio(f.CarCode) ? CarIdentityResolver.GearHash(in f) : 0u;
                if (!_lastHadCode || f.CarCode != _lastRawCode || hash != _lastRawHash)
                {
                    _lastResolved = CarIdentityResolver.Resolve(in f, _data.Cars);
                    _lastRawCode = f.CarCode;
                    _lastRawHash = hash;
                    _lastHadCode = true;
                }
            }
            var resolved = _lastResolved;
            // A resolution that matches the current car cancels any candidate in progress.
            if (resolved.Equals(_car))
            {
                _candidate = null;
                _candidateFrames = 0;
                return;
            }
            // For example, a candidate seen on 29 frames and then resolved as something else
            // starts again at 1 for the new car.
            if (_candidate != null && _candidate.Equals(resolved)) _candidateFrames++;
            else { _candidate = resolved; _candidateFrames = 1; }
            if (_candidateFrames < CarAcceptFrames) return;
            _candidate = null;
            _candidateFrames = 0;
            // The switch happens under _gate: the epoch bump stops stale items, the active and
            // pending cues are cleared, and a load for the new car is queued.
            lock (_gate)
            {
                _car = resolved;
                _cueEpoch++;
                _active = null;
                _pending = null;
                _actions.Enqueue(() => LoadCurrent(null));
            }
            PublishCar(resolved);
            // An empty item that runs the queued LoadCurrent.
            Post(null);
        }

        private void PublishCar(CarIdentity car)
        {
            // No board means nothing is published.
            var board = Board;
            if (board == null) return;
            board.Publish(new CarLiveStatus
            {
                CarName = car.Name ?? "",
                CarCode = car.CarCode,
                CarKey = car.Key,
                Maker = car.Maker ?? "",
                InCatalog = car.InCatalog
            });
        }

        private void OnPickChanged(ReferencePick pick)
        {
            // Any pick change drops the imported record in memory, whatever the new pick is.
            var track = _track; var car = _car;
            bool hadImported = _imported != null;
            _imported = null; _importedId = ""; _importedText = "";
            // The pick and the removed id are persisted only for a known, unsuppressed track with
            // persistence on.
            if (!track.IsUnknown && _s.PersistReferences && !_suppressStored)
            {
                var pair = _profiles.LoadPair(track, car);
                pair.Set("ref.lastPick", pick.ToString());
                if (hadImported) pair.Remove("ref.importedId");
                Persist("pair.csv", () => _profiles.SavePair(track, car, pair));
            }
            UpdateActiveAndPending(true);
            PublishReference();
        }

        /// <summary>
        /// Also clears the target, the stored-best memory and the imported record. Active and
        /// pending are cleared under _gate because the frame thread reads them.
        /// </summary>
        private void ClearRecords()
        {
            _ownBest = null;
            _composite = null;
            _captured = null;
            _segments = null;
            _cleanLaps = 0;
            _sessionBestCleanMs = -1;
            _storedOwnBestMs = -1;
            _storedOwnBestEra = "";
            _capturedNote = "";
            _imported = null;
            _importedId = "";
            _importedText = "";
            _targetLapMs = -1;
            lock (_gate)
            {
                _active = null;
                _pending = null;
            }
        }

        private void LoadCurrent(TrackMatch hint)
        {
            // The hint is shown as the identity only when its key is the effective track;
            // otherwise the identifier's current match is shown.
            var track = _track; var car = _car;
            var identity = hint != null && hint.Key.Equals(track) ? hint : _identifier.Current;
            // An unknown track clears the records and marks nothing loaded. Forcing lets
            // MayPublishCueLocked, which allows this case, publish the empty state.
            if (track.IsUnknown)
            {
                ClearRecords();
                _loaded = false;
                UpdateActiveAndPending(true);
                PublishReference();
                return;
            }
            // The same pair already loaded with no reload asked for only republishes, without
            // reading files again.
            if (_loaded && !_reloadRequested && track.Equals(_loadedTrack) && car.Equals(_loadedCar))
            {
                PublishIdentity(identity);
                UpdateActiveAndPending(false);
                PublishReference();
                return;
            }
            if (_suppressStored)
            {
                // A reset done while the track was unknown binds the suppression to the first
                // track loaded afterwards.
                if (_suppressedTrack.IsUnknown) _suppressedTrack = Canonical(track);
                // Moving to another track or car ends the suppression, so that pair's stored
                // records load normally.
                if (!SameTrack(track, _suppressedTrack) || !car.Equals(_suppressedCar)) _suppressStored = false;
            }
            ClearRecords();
            _loadedTrack = track;
            _loadedCar = car;
            _loaded = true;
            _reloadRequested = false;
            if (!track.IsUnknown && _s.PersistReferences)
            {
                var pair = _profiles.LoadPair(track, car);
                // The target comes from the pair file; a missing key gives -1.
                _targetLapMs = pair.GetInt("target.lapMs", -1);
                var own = _store.Load(track, car, ReferenceKind.OwnBest);
                // Read even while suppressed, so Promote saves a new lap only when it beats this
                // stored best.
                _storedOwnBestMs = own != null ? own.LapTimeMs : -1;
                _storedOwnBestEra = own != null ? own.PhysicsEra : "";
                if (!_suppressStored)
                {
                    var captured = _store.Load(track, car, ReferenceKind.Captured);
                    _ownBest = own;
                    _captured = captured;
                    string importedId = pair.GetString("ref.importedId", "");
                    string why;
                    // A pair file that names an import that cannot be armed is logged. The key is
                    // dropped only when the entry was replaced.
                    if (importedId.Length > 0 && !ArmImported(importedId, track, car, out why))
                    {
                        _log.Warn("imported reference " + importedId + " is not used: " + why);
                        if (IsReplacedImport(importedId) && pair.Remove("ref.importedId"))
                            Persist("pair.csv", () => _profiles.SavePair(track, car, pair));
                    }
                    if (own != null)
                    {
                        // An own best from another era is still loaded, but the clean laps start
                        // at 0, the segment bests start fresh from it, and no composite or session
                        // best is taken from it.
                        bool otherEra = !IsCurrentEra(own.PhysicsEra);
                        _cleanLaps = otherEra ? 0 : pair.GetInt("ref.cleanLaps", 0);
                        _segments = otherEra
                            ? new SegmentBests(own)
                            : SegmentBests.Load(_store.Root, SegmentsPath(track, car), own, _data.Eras);
                        if (!otherEra)
                        {
                            var composite = _store.Load(track, car, ReferenceKind.Composite);
                            // A stored composite is used only when its geometry matches the own
                            // best.
                            if (composite != null && SameGeometry(composite, own)) _composite = composite;
                            if (own.LapTimeMs > 0) _sessionBestCleanMs = own.LapTimeMs;
                        }
                    }
                }
                // Runs even while suppressed, so the track file exists for any track driven with
                // persistence on.
                EnsureTrackFile(track);
            }
            PublishIdentity(identity);
            UpdateActiveAndPending(true);
            PublishReference();
        }

        private void EnsureTrackFile(TrackKey track)
        {
            var trackFile = _profiles.LoadTrack(track);
            // The first-seen stamp marks a track file already written; an existing file is left
            // alone.
            if (trackFile.Contains("track.firstSeenUtc")) return;
            trackFile.Set("track.displayName", track.DisplayName ?? "");
            trackFile.Set("track.courseCode", track.CourseCode);
            TrackInfo info;
            if (_data.Tracks.TryGet(track.Value, out info) && !double.IsNaN(info.LengthM))
                trackFile.Set("track.lengthM", info.LengthM);
            trackFile.SetUtc("track.firstSeenUtc", DateTime.UtcNow);
            Persist("track.csv", () => _profiles.SaveTrack(track, trackFile));
        }

        /// <summary>
        /// Geometry matches when the point counts are equal and the lap lengths differ by less than
        /// 1e-6.
        /// </summary>
        private static bool SameGeometry(ReferenceRecord a, ReferenceRecord b) =>
            a.Points.Length == b.Points.Length && Math.Abs(a.LapLength - b.LapLength) < 1e-6;

        internal static string SegmentsPath(TrackKey track, CarIdentity car) =>
            "tracks/" + track.Value + "/" + car.Key + "/segments.csv";

        // The best clean time: the session best, or the own best of the current
        // era when it is faster.
        private int BestCleanMs()
        {
            // For example, a session best of 92000 and a current-era own best of 90500 give 90500.
            // An own best from another era is ignored, and -1 means neither exists.
            int best = _sessionBestCleanMs;
            var own = _ownBest;
            if (own != null && own.LapTimeMs > 0 && IsCurrentEra(own.PhysicsEra))
            {
                if (best <= 0 || own.LapTimeMs < best) best = own.LapTimeMs;
            }
            return best;
        }

        private BrakePoint[] ExtractPoints(LapRecord lap)
        {
            try
            {
                // A null result becomes an empty array.
                return _brakePoints.Extract(lap.Geometry, lap.Trace, _s) ?? new BrakePoint[0];
            }
            catch (Exception ex)
            {
                // An exception from the source falls back to the legacy extraction of the same
                // lap.
                _log.Error("brake point source failed, using the v1 onsets: " + ex.Message);
                return _legacy.Extract(lap.Geometry, lap.Trace, _s);
            }
        }

        private void Promote(LapRecord lap)
        {
            // The track the lap was stamped with in OnLapRecorded, not re-read from _track.
            var track = lap.Track;
            bool persist = _s.PersistReferences && !track.IsUnknown;
            var points = ExtractPoints(lap);
            var previous = _ownBest;
            bool eraChanged = previous != null && !IsCurrentEra(previous.PhysicsEra);
            // A lap becomes the best only when own-lap timing is allowed or the game flags it as
            // its best, and there is no previous best, the previous one is from another era, or
            // the lap is faster. Example: a previous 90000 and a game-best 89500 lap qualify.
            bool isBest = (_s.ArmOnOwnLapTiming || (lap.Flags & LapFlags.GameBest) != 0)
                          && (previous == null || eraChanged || lap.LapTimeMs < previous.LapTimeMs);
            var rec = isBest
                ? new ReferenceRecord(ReferenceKind.OwnBest, track, lap.Car, lap.LapTimeMs, lap.RecordedUtc,
                                      lap.PhysicsEra, lap.Geometry.Points,
                                      ReferenceGeometry.SpeedsAtPoints(lap.Geometry.Points, lap.Trace),
                                      lap.Geometry.LapLength, points, lap.Trace,
                                      "Own lap " + lap.RecordedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                                      0.0)
                : null;
            // A reset that landed while extraction ran leaves the records untouched.
            if (ResetLanded) return;

            // Every promoted lap counts toward the session best and the clean laps, best or not.
            if (_sessionBestCleanMs <= 0 || lap.LapTimeMs < _sessionBestCleanMs) _sessionBestCleanMs = lap.LapTimeMs;
            _cleanLaps++;

            if (isBest)
            {
                // While stored records are suppressed, a new best is still saved when there is no
                // stored best, the stored one is from another era, or this lap is faster.
                bool beatsStored = _storedOwnBestMs <= 0 || !IsCurrentEra(_storedOwnBestEra)
                                   || lap.LapTimeMs < _storedOwnBestMs;
                if (persist && (!_suppressStored || beatsStored))
                {
                    Persist("the own best reference", () => _store.Save(rec));
                    _storedOwnBestMs = rec.LapTimeMs;
                    _storedOwnBestEra = rec.PhysicsEra;
                }
                // Segment bests are rebased onto the new best unless there is no previous best or
                // the era changed; then they start fresh from the new record.
                _segments = _segments != null && !eraChanged && previous != null
                    ? _segments.RebaseOnto(rec)
                    : new SegmentBests(rec);
                // An era change restarts the count at this lap.
                if (eraChanged) _cleanLaps = 1;
                // The old composite was built on the replaced own best, so it is dropped.
                _composite = null;
                _ownBest = rec;
                // The new-best message is queued only if no reset landed meanwhile.
                if (!ResetLanded) EnqueueNewBest(lap);
            }

            // Every promoted lap with a trace is aligned against the own best and absorbed. A
            // composite is built once the clean laps reach CompositeMinLaps.
            if (_ownBest != null && _segments != null && lap.Trace != null)
            {
                var aligned = LapAligner.Align(lap.Trace, _ownBest.ToReferenceLap(), _s);
                _segments.Absorb(aligned, lap.LapTimeMs, lap.RecordedUtc, points);
                if (_cleanLaps >= _s.CompositeMinLaps)
                {
                    var comp = CompositeBuilder.Build(_ownBest, _segments, _cleanLaps);
                    if (comp != null)
                    {
                        _composite = comp;
                        if (persist && !_suppressStored)
                            Persist("the composite reference", () => _store.Save(comp));
                    }
                }
                // A local copy keeps the saved segments fixed even if the field is replaced later.
                var segments = _segments;
                if (persist && !_suppressStored)
                    Persist("segments.csv", () => segments.Save(_store.Root, SegmentsPath(track, lap.Car)));
            }

            if (persist && !_suppressStored)
            {
                var pair = _profiles.LoadPair(track, lap.Car);
                pair.Set("ref.cleanLaps", _cleanLaps);
                // Saves the stored best, which stays -1 when no best has been saved.
                pair.Set("ref.ownBestLapMs", _storedOwnBestMs);
                pair.Set("ref.lastPick", _s.ReferencePick.ToString());
                Persist("pair.csv", () => _profiles.SavePair(track, lap.Car, pair));
            }
        }

        // The valid segments of an unclean lap improve the segment bests and the
        // composite, never the own best.
        private void AbsorbValidSegments(LapRecord lap)
        {
            // Needs an own best, segment bests and a trace. Captured in locals so the checks and
            // the absorb use the same objects.
            var own = _ownBest;
            var segments = _segments;
            if (own == null || segments == null || lap.Trace == null) return;
            // The lap's era must equal the own best's era exactly; a null era counts as empty.
            if (!string.Equals(lap.PhysicsEra ?? "", own.PhysicsEra ?? "", StringComparison.Ordinal)) return;
            var points = ExtractPoints(lap);
            // ResetLanded is checked after each slow step, so a reset mid-way stops further
            // changes.
            if (ResetLanded) return;
            var aligned = LapAligner.Align(lap.Trace, own.ToReferenceLap(), _s);
            LapEvent[] events;
            try
            {
                events = LapEventDetector.Detect(lap.Trace, aligned, null, _s);
            }
            catch (Exception ex)
            {
                // A failed event detection skips the lap instead of treating all of its segments
                // as valid.
                _log.Error("lap event detection failed, the lap's segments are not used: " + ex.Message);
                return;
            }
            bool[] valid = SegmentValidity.Mask(segments, aligned, lap, events, _s);
            if (ResetLanded) return;
            // When no segment was taken, the composite and the files are left as they are. The
            // clean-lap count does not change here.
            if (segments.Absorb(aligned, lap.LapTimeMs, lap.RecordedUtc, points, valid) == 0) return;
            if (ResetLanded) return;
            var track = lap.Track;
            bool persist = _s.PersistReferences && !track.IsUnknown;
            if (_cleanLaps >= _s.CompositeMinLaps)
            {
                var comp = CompositeBuilder.Build(own, segments, _cleanLaps);
                if (ResetLanded) return;
                if (comp != null)
                {
                    _composite = comp;
                    if (persist && !_suppressStored)
                        Persist("the composite reference", () => _store.Save(comp));
                }
            }
            if (ResetLanded) return;
            if (persist && !_suppressStored)
                Persist("segments.csv", () => segments.Save(_store.Root, SegmentsPath(track, lap.Car)));
        }

        private void EnqueueNewBest(LapRecord lap)
        {
            // Nothing is queued when no feedback channel is known.
            var feedback = Feedback;
            if (feedback == null) return;
            // Stamped with the latest frame wall time, so the message age is measured from the
            // frame clock.
            feedback.Enqueue(new FeedbackMessage(OwnBestMessageKey, FeedbackTopic.Reference, FeedbackPriority.Info,
                false, -1, lap.LapNumber, OwnBestMessageText, OwnBestMessageText, Volatile.Read(ref _wallMs),
                _s.MessageMaxAgeMs, FeedbackWindow.DrivingGap, Earcon.None, true, 0, ""));
        }

        private ReferenceRecord RecordOf(ReferencePick pick)
        {
            switch (pick)
            {
                case ReferencePick.Composite: return _composite;
                case ReferencePick.Captured: return _captured;
                case ReferencePick.Imported: return _imported;
                default: return _ownBest;
            }
        }

        // The cue record when no source cues braking: the imported record once a
        // base record exists, else the picked record, falling back to the base.
        private ReferenceRecord CueRecordWithoutBraking(ReferenceRecord baseRecord)
        {
            var imported = _imported;
            // For example, an imported record with no own best or captured record gives no cue.
            // With the pick set to Composite and no composite, the base record is used.
            if (imported != null) return baseRecord == null ? null : imported;
            switch (_s.ReferencePick)
            {
                case ReferencePick.OwnBest: return _ownBest ?? baseRecord;
                case ReferencePick.Composite: return _composite ?? baseRecord;
                case ReferencePick.Captured: return _captured ?? baseRecord;
                default: return baseRecord;
            }
        }

        private void UpdateActiveAndPending(bool force)
        {
            // The base is the own best, else the captured record; it becomes _active even when no
            // cue is handed out.
            var active = _ownBest ?? _captured;
            var effective = RecordOf(EffectivePick);
            bool braking = BrakingPresent;
            // With a braking source the cue is the base record; without one, the picked record is.
            var cue = braking ? active : CueRecordWithoutBraking(active);
            lock (_gate)
            {
                // A stale item or a pair that does not match the loaded one returns here without
                // touching _active, _pending or the last-input fields.
                if (!MayPublishCueLocked()) return;
                // With a braking source, a change of the effective pick alone also counts as a
                // change; a new epoch or force counts too.
                bool changed = force || _handedEpoch != _itemEpoch
                               || !ReferenceEquals(active, _active)
                               || !ReferenceEquals(cue, _lastCue)
                               || braking && !ReferenceEquals(effective, _lastEffective);
                _active = active;
                // A null cue never replaces a pending record that is still waiting.
                if (changed && cue != null) _pending = cue;
            }
            // Written outside the lock; these fields are touched only from item and console code
            // after Begin.
            _handedEpoch = _itemEpoch;
            _lastCue = cue;
            _lastEffective = effective;
        }

        private bool MayPublishCueLocked()
        {
            // An epoch bump after Begin, from a reset or a car change, blocks publishing.
            if (_cueEpoch != _itemEpoch) return false;
            // With nothing loaded, publishing is allowed only while the track is unknown, which
            // covers the cleared state.
            if (!_loaded) return _track.IsUnknown;
            // A track published before its load finishes fails here, so records of the old pair
            // are not handed out for the new one.
            return _loadedTrack.Equals(_track) && _loadedCar.Equals(_car);
        }

        private ReferenceRecord ShownRecord()
        {
            // Nothing is shown without an active record, even when an imported one is in use.
            if (_active == null) return null;
            // With a braking source the effective pick is shown, else the active base; without
            // one, the last cue.
            if (BrakingPresent) return RecordOf(EffectivePick) ?? _active;
            return _lastCue ?? _active;
        }

        private void PublishIdentity(TrackMatch match)
        {
            var board = Board;
            // Skipped after a reset landed, so a stale item does not overwrite the reset status.
            if (board == null || match == null || ResetLanded) return;
            var key = match.Key;
            board.Publish(new IdentityStatus
            {
                TrackName = key.IsUnknown ? "" : key.DisplayName ?? "",
                TrackKey = key.Value,
                MatchQuality = match.Quality.ToString(),
                CourseCode = key.CourseCode,
                IsFingerprint = key.IsFingerprint,
                Coverage = match.Coverage,
                Margin = match.Margin,
                Reason = match.Reason ?? ""
            });
        }

        private void PublishReference()
        {
            var board = Board;
            if (board == null) return;
            var shown = ShownRecord();
            var own = _ownBest;
            var composite = _composite;
            var captured = _captured;
            int target = _targetLapMs;
            // Times of zero or below are reported as -1.
            int activeMs = shown != null && shown.LapTimeMs > 0 ? shown.LapTimeMs : -1;
            int lastMs = _lastLapMs;
            var imported = _imported;
            // The shown record counts as imported only when it is the same object as the imported
            // record.
            bool showsImported = shown != null && ReferenceEquals(shown, imported);
            var status = new ReferenceStatus
            {
                ActiveKind = shown == null ? "None" : showsImported ? "Imported" : shown.Kind.ToString(),
                Pick = _s.ReferencePick.ToString(),
                Source = shown == null ? "" : showsImported ? _importedText : shown.Source,
                ActiveLapMs = activeMs,
                ActiveLapText = FormatLap(activeMs),
                IsStale = shown != null && !IsCurrentEra(shown.PhysicsEra),
                OwnBestLapMs = own != null && own.LapTimeMs > 0 ? own.LapTimeMs : -1,
                CompositeLapMs = composite != null && composite.LapTimeMs > 0 ? composite.LapTimeMs : -1,
                CapturedLapMs = captured != null && captured.LapTimeMs > 0 ? captured.LapTimeMs : -1,
                TargetLapMs = target,
                HasTarget = target > 0,
                LastLapMs = lastMs,
                LastLapClean = _lastLapClean,
                LastLapSource = _lastLapSource.ToString(),
                GapToTargetMs = target > 0 && lastMs > 0 ? lastMs - target : double.NaN,
                GapToTargetPct = target > 0 && lastMs > 0 ? (lastMs - target) * 100.0 / target : double.NaN,
                GapToReferenceMs = activeMs > 0 && lastMs > 0 ? lastMs - activeMs : double.NaN,
                DataPackText = _data.PackVersion.Length == 0 ? "none" : _data.PackVersion + " (" + _data.SourceFolder + ")",
                PhysicsEra = CurrentEra,
                ActiveEra = shown != null ? shown.PhysicsEra : "",
                CleanLaps = _cleanLaps,
                StoredSuppressed = _suppressStored,
                CapturedNote = _capturedNote,
                OwnBestSource = own != null ? own.Source : "",
                CompositeSource = composite != null ? composite.Source : "",
                CapturedSource = captured != null ? captured.Source : "",
                ImportedId = imported != null ? _importedId : "",
                ImportedLapMs = imported != null && imported.LapTimeMs > 0 ? imported.LapTimeMs : -1,
                ImportedSource = imported != null ? _importedText : ""
            };
            board.Publish(status);
        }

        internal static string FormatLap(int ms)
        {
            // Zero or below formats as an empty string; 83456 gives "1:23.456".
            if (ms <= 0) return "";
            int minutes = ms / 60000;
            int seconds = ms % 60000 / 1000;
            int millis = ms % 1000;
            return minutes.ToString(CultureInfo.InvariantCulture) + ":"
                   + seconds.ToString("00", CultureInfo.InvariantCulture) + "."
                   + millis.ToString("000", CultureInfo.InvariantCulture);
        }

        private void ApplyCaptured(ReferenceRecord captured, Action<TrackMatch, string> completed)
        {
            // A null record completes with TrackMatch.None and the reason "no record".
            if (captured == null)
            {
                Complete(completed, TrackMatch.None, "no record");
                return;
            }
            var track = captured.Track ?? TrackKey.Unknown;
            TrackMatch match;
            if (track.IsUnknown)
            {
                // Without a given track, the trace is needed for identification. An unknown result
                // completes with the identifier's reason, or a default text.
                if (captured.Trace == null)
                {
                    Complete(completed, TrackMatch.None, "no trace");
                    return;
                }
                match = _identifier.Identify(captured.Trace);
                if (match.Quality == TrackMatchQuality.Unknown || match.Key.IsUnknown)
                {
                    Complete(completed, TrackMatch.None,
                        string.IsNullOrEmpty(match.Reason) ? "track not identified" : match.Reason);
                    return;
                }
                track = match.Key;
            }
            else
            {
                // A track given by the caller is taken as Confirmed, with coverage and margin of
                // 1.0.
                match = new TrackMatch(track, TrackMatchQuality.Confirmed, 1.0, 1.0, "track given by the caller");
            }
            var rec = new ReferenceRecord(ReferenceKind.Captured, track, captured.Car, captured.LapTimeMs,
                                          captured.RecordedUtc, captured.PhysicsEra, captured.Points,
                                          captured.PointSpeedsMs, captured.LapLength, captured.BrakePoints,
                                          captured.Trace, captured.Source, captured.AppliedOffsetMetres);
            // Saved whenever persistence is on, even when the record is for another track or car.
            if (_s.PersistReferences)
                Persist("the captured reference", () => _store.Save(rec));
            // Used only for the current track and car. The same track with another car leaves a
            // note; another track changes only the file.
            if (track.Equals(_track) && rec.Car.Equals(_car))
            {
                _captured = rec;
                _capturedNote = "";
            }
            else if (track.Equals(_track))
            {
                _capturedNote = "Captured lap is for " + rec.Car.Name + ", not used";
            }
            // Not forced, so a pending cue appears only if the captured record changed the cue.
            UpdateActiveAndPending(false);
            PublishReference();
            Complete(completed, match, null);
        }

        private void Complete(Action<TrackMatch, string> completed, TrackMatch match, string reason)
        {
            if (completed == null) return;
            // A throwing callback is logged and not rethrown.
            try { completed(match, reason); }
            catch (Exception ex) { _log.Error("OfferCaptured callback failed: " + ex.Message); }
        }

        // Moves the track folder's files and the car's files under it to the new
        // track key. Existing targets are kept; reference files are rewritten with
        // the new track, the track file gets the new track's details, and the path
        // file stays behind.
        private void MoveTrackFiles(TrackKey from, TrackKey to, CarIdentity car)
        {
            // Each path is checked to still exist and to start with the old prefix. An existing
            // target is kept, and the path file stays where it is.
            var root = _store.Root;
            string fromPrefix = "tracks/" + from.Value + "/";
            string toPrefix = "tracks/" + to.Value + "/";
            var paths = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The track folder is walked to depth MaxMoveDepth, while the car folder call adds its
            // files only; the seen set drops duplicates.
            CollectFiles(root, "tracks/" + from.Value, paths, seen, 0);
            CollectFiles(root, "tracks/" + from.Value + "/" + car.Key, paths, seen, MaxMoveDepth);
            foreach (var path in paths)
            {
                if (!path.StartsWith(fromPrefix, StringComparison.Ordinal) || !root.Exists(path)) continue;
                string relative = path.Substring(fromPrefix.Length);
                if (relative == "path.gtbpath") continue;
                string target = toPrefix + relative;
                if (root.Exists(target)) continue;
                // The track file is rewritten with the new key's name, course code and known
                // length, saved under the new track, and then deleted from the old folder.
                if (relative == "track.csv")
                {
                    var trackFile = KeyValueFile.Load(root, path);
                    trackFile.Set("track.displayName", to.DisplayName ?? "");
                    trackFile.Set("track.courseCode", to.CourseCode);
                    TrackInfo info;
                    if (_data.Tracks.TryGet(to.Value, out info) && !double.IsNaN(info.LengthM))
                        trackFile.Set("track.lengthM", info.LengthM);
                    _profiles.SaveTrack(to, trackFile);
                    root.Delete(path);
                }
                else if (!relative.EndsWith(".gtbref", StringComparison.Ordinal))
                {
                    // Files that are not references are moved unchanged.
                    root.Move(path, target);
                }
                else
                {
                    // Reference files are read, given the new track and written atomically. A file
                    // that reads as null stays in the old folder.
                    ReferenceRecord read;
                    using (Stream stream = root.OpenRead(path))
                    {
                        read = ReferenceFile.Read(stream);
                    }
                    if (read != null)
                    {
                        var moved = WithTrack(read, to);
                        root.WriteAtomic(target, st => ReferenceFile.Write(st, moved));
                        root.Delete(path);
                    }
                }
            }
        }

        private static void CollectFiles(FileStore root, string folder, List<string> paths, HashSet<string> seen, int depth)
        {
            // A null listing counts as empty, and the seen set keeps each path only once.
            foreach (var file in root.List(folder, "*") ?? new string[0])
            {
                if (seen.Add(file)) paths.Add(file);
            }
            // Files at the cap are listed, but their subfolders are not walked.
            if (depth >= MaxMoveDepth) return;
            foreach (var sub in root.ListFolders(folder) ?? new string[0])
            {
                CollectFiles(root, sub, paths, seen, depth + 1);
            }
        }
    }
}
