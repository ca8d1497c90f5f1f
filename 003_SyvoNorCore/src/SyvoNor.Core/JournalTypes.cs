/*
 * Plain mutable data types that make up a driving-session journal. A JournalSession owns lists of
 * laps (each with per-unit passes), coaching evidence, delivery records and annotations, while
 * JournalIndexEntry carries a flattened summary of one session alongside its path and readability.
 * Unset values use sentinels rather than nullables: -1 for ids, lap numbers and millisecond times,
 * NaN for measured doubles, and fixed placeholder strings for an unknown track and car. Laps and
 * evidence are linked by string ids that FindLap and FindEvidence resolve by scanning lists in
 * order, so the first match wins. Every string and list starts non-null, so readers can iterate
 * without null checks unless a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// A new instance starts at schema version 1 and rule version 3, so any code comparing versions
    /// sees those values unless they are overwritten. SessionId and LapId sit beside separate
    /// SourceSessionId and SourceLapId fields, which FindLap also accepts.
    /// </summary>
    public sealed class CoachingEvidence
    {
        public int SchemaVersion { get; set; } = 1;
        public int RuleVersion { get; set; } = 3;
        public string EvidenceId { get; set; } = "";
        public EvidenceProducer Producer { get; set; }
        public EvidenceKind Kind { get; set; }
        public EvidenceSupport Support { get; set; }
        public EvidenceConfidence Confidence { get; set; }
        public string DecisionId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string LapId { get; set; } = "";
        public string SourceSessionId { get; set; } = "";
        public string SourceLapId { get; set; } = "";
        public DateTime RecordedUtc { get; set; }
        /// <summary>
        /// -1 marks "no unit", matching the -1 defaults of CornerId on deliveries and annotations.
        /// </summary>
        public int UnitId { get; set; } = -1;
        public string UnitLabel { get; set; } = "";
        public string Topic { get; set; } = "";
        public string ContextId { get; set; } = "";
        public string ReferenceId { get; set; } = "";
        public string ReferenceSource { get; set; } = "";
        public int EligibleCount { get; set; }
        public int ExcludedCount { get; set; }
        public string ExcludedReasons { get; set; } = "";
        public bool WindowComplete { get; set; }
        public string WindowFirstLapId { get; set; } = "";
        public string WindowLastLapId { get; set; } = "";
        /// <summary>
        /// Defaults to zero, like BaselineFeedbackId, not to a -1 sentinel, so zero has to be read
        /// as "not set".
        /// </summary>
        public long FeedbackId { get; set; }
        public string Availability { get; set; } = "";
        public List<EvidenceMetric> Observations { get; set; } = new List<EvidenceMetric>();
        public List<EvidenceSample> Samples { get; set; } = new List<EvidenceSample>();
        public string BaselineEvidenceId { get; set; } = "";
        public long BaselineFeedbackId { get; set; }
        public List<EvidenceMetric> DecisionParameters { get; set; } = new List<EvidenceMetric>();
        public List<EvidenceMetric> DecisionStatistics { get; set; } = new List<EvidenceMetric>();
        public List<EvidenceMetric> ReferenceObservations { get; set; } = new List<EvidenceMetric>();
        public List<EvidenceRule> Rules { get; set; } = new List<EvidenceRule>();
        public string Interpretation { get; set; } = "";
        public string SuggestedAction { get; set; } = "";
        public string WithheldReason { get; set; } = "";
        public string MessageKey { get; set; } = "";
        /// <summary>
        /// -1 until a message is tied to a lap, the same sentinel JournalAnnotation.LapNumber uses.
        /// </summary>
        public int MessageLap { get; set; } = -1;
    }

    public sealed class DeliveryRecord
    {
        public long FeedbackId { get; set; }
        public string DeliveryId { get; set; } = "";
        public string EvidenceId { get; set; } = "";
        public string MessageKey { get; set; } = "";
        public string Topic { get; set; } = "";
        public int CornerId { get; set; } = -1;
        public int LapNumber { get; set; }
        public string Text { get; set; } = "";
        public string Detail { get; set; } = "";
        public string History { get; set; } = "";
        public FeedbackDeliveryState State { get; set; }
        public FeedbackDeliveryMode Mode { get; set; }
        /// <summary>
        /// Both conditions must hold. A completed playback in a non-speech mode, or speech whose
        /// state is anything other than PlaybackCompleted, does not count as played.
        /// </summary>
        public bool ConfirmedPlayed => State == FeedbackDeliveryState.PlaybackCompleted && Mode == FeedbackDeliveryMode.Speech;
    }

    public sealed class JournalAnnotation
    {
        public DateTime CreatedUtc { get; set; }
        public string AnnotationId { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Source { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string LapId { get; set; } = "";
        public string EvidenceId { get; set; } = "";
        public string MessageKey { get; set; } = "";
        public int CornerId { get; set; } = -1;
        public int LapNumber { get; set; } = -1;
        /// <summary>
        /// NaN means no distance was recorded. NaN never equals itself, so callers must test it
        /// with double.IsNaN rather than ==.
        /// </summary>
        public double LapDistanceM { get; set; } = double.NaN;
        public string Text { get; set; } = "";
        /// <summary>
        /// A list of pairs rather than a dictionary keeps insertion order and allows repeated keys,
        /// so a lookup has to pick which occurrence it wants.
        /// </summary>
        public List<KeyValuePair<string, string>> Data { get; set; } = new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// Each timing and speed field stays NaN until measured, and Valid starts false, so a freshly
    /// constructed pass reads as excluded and unmeasured.
    /// </summary>
    public sealed class JournalUnitPass
    {
        public bool Valid { get; set; }
        public int UnitId { get; set; } = -1;
        public string Label { get; set; } = "";
        public string Exclusion { get; set; } = "";
        public double TimeS { get; set; } = double.NaN;
        public double EntrySpeedMs { get; set; } = double.NaN;
        public double MinSpeedMs { get; set; } = double.NaN;
        public double ExitSpeedMs { get; set; } = double.NaN;
        public double OnsetFromStartM { get; set; } = double.NaN;
    }

    public sealed class JournalLap
    {
        public int LapNumber { get; set; }
        public DateTime RecordedUtc { get; set; }
        public LapTimeSource TimeSource { get; set; }
        /// <summary>
        /// -1 means no lap time. TimingClass treats any value at or below zero as unresolved.
        /// </summary>
        public int LapTimeMs { get; set; } = -1;
        public int Flags { get; set; }
        public bool Clean { get; set; }
        /// <summary>
        /// Tests a single bit of Flags. Other bits may be set at the same time without affecting
        /// this result.
        /// </summary>
        public bool PartialAttempt { get { return (Flags & (int)LapFlags.PartialAttempt) != 0; } }
        public LapTimingClass TimingClass
        {
            get
            {
                // The time is checked before the source. Example: 0 ms from Game gives Unresolved;
                // 92345 ms from GameLapClock gives GameTime; 92345 ms from any other known source
                // gives PluginClock.
                if (LapTimeMs <= 0 || TimeSource == LapTimeSource.Unknown) return LapTimingClass.Unresolved;
                return TimeSource == LapTimeSource.Game || TimeSource == LapTimeSource.GameLapClock ? LapTimingClass.GameTime : LapTimingClass.PluginClock;
            }
        }
        public string Exclusion { get; set; } = "";
        public string ContextId { get; set; } = "";
        public string ReferenceId { get; set; } = "";
        public string Events { get; set; } = "";
        public string LapId { get; set; } = "";
        /// <summary>
        /// Starts at 1 for a new lap record.
        /// </summary>
        public int Revision { get; set; } = 1;
        public string SourceAttemptId { get; set; } = "";
        public string AttemptEnd { get; set; } = "";
        public string SegmentContextId { get; set; } = "";
        public string GameContext { get; set; } = "";
        public string SourceLapId { get; set; } = "";
        public List<JournalUnitPass> Units { get; set; } = new List<JournalUnitPass>();
    }

    public sealed class JournalSession
    {
        public int SchemaVersion { get; set; } = 1;
        public string SessionId { get; set; } = "";
        public DateTime StartedUtc { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public DateTime EndedUtc { get; set; }
        public JournalSessionState State { get; set; }
        public JournalEndReason EndReason { get; set; }
        public string PluginVersion { get; set; } = "";
        public BuildProvenance Provenance { get; set; } = new BuildProvenance();
        public string Track { get; set; } = "unknown";
        public string TrackName { get; set; } = "";
        public string Car { get; set; } = "car-unknown";
        public string CarName { get; set; } = "";
        public JournalIdentitySource IdentitySource { get; set; }
        public string IdentityNote { get; set; } = "";
        public string PhysicsEra { get; set; } = "";
        public string ConditionsTag { get; set; } = "";
        /// <summary>
        /// These four counters split session time by activity in milliseconds, and all start at
        /// zero.
        /// </summary>
        public long DrivingMs { get; set; } = 0;
        public long PausedMs { get; set; } = 0;
        public long ReplayMs { get; set; } = 0;
        public long OtherMs { get; set; } = 0;
        public string ReferenceSource { get; set; } = "";
        public string Focus { get; set; } = "";
        public string FocusEvidenceId { get; set; } = "";
        public bool Pinned { get; set; }
        public int DroppedRecords { get; set; }
        /// <summary>
        /// Starts at 1, not 0.
        /// </summary>
        public int Sequence { get; set; } = 1;
        public List<KeyValuePair<string, string>> Settings { get; set; } = new List<KeyValuePair<string, string>>();
        public List<JournalLap> Laps { get; set; } = new List<JournalLap>();
        public List<CoachingEvidence> Evidence { get; set; } = new List<CoachingEvidence>();
        public List<DeliveryRecord> Deliveries { get; set; } = new List<DeliveryRecord>();
        public List<JournalAnnotation> Annotations { get; set; } = new List<JournalAnnotation>();
        /// <summary>
        /// The placeholder literal must match the default assigned to Track above. If one changes
        /// without the other, a fresh session would report its track as known.
        /// </summary>
        public bool TrackKnown { get { return !string.IsNullOrEmpty(Track) && Track != "unknown"; } }
        /// <summary>
        /// Same pattern as TrackKnown, tied to the "car-unknown" default of Car.
        /// </summary>
        public bool CarKnown { get { return !string.IsNullOrEmpty(Car) && Car != "car-unknown"; } }
        public bool IdentityKnown { get { return TrackKnown && CarKnown; } }
        /// <summary>
        /// Runs two passes so an exact LapId match always wins over a lap found through its
        /// SourceLapId or SourceAttemptId. Example: if Laps[0] has SourceLapId "x" and Laps[3] has
        /// LapId "x", FindLap("x") returns Laps[3]. Returns null for a null or empty id, or when
        /// nothing matches.
        /// </summary>
        public JournalLap FindLap(string lapId)
        {
            if (string.IsNullOrEmpty(lapId)) return null;
            foreach (JournalLap lap in Laps) if (lap.LapId == lapId) return lap;
            foreach (JournalLap lap in Laps) if (lap.SourceLapId == lapId || lap.SourceAttemptId == lapId) return lap;
            return null;
        }
        /// <summary>
        /// Linear scan that returns the first record with this id. A null or empty id returns null
        /// without scanning, so evidence whose EvidenceId is still "" cannot be found.
        /// </summary>
        public CoachingEvidence FindEvidence(string evidenceId)
        {
            if (string.IsNullOrEmpty(evidenceId)) return null;
            foreach (CoachingEvidence evidence in Evidence) if (evidence.EvidenceId == evidenceId) return evidence;
            return null;
        }
    }

    public sealed class JournalIndexEntry
    {
        public string SessionId { get; set; } = "";
        public string Path { get; set; } = "";
        /// <summary>
        /// Starts readable. Problem presumably holds a description once Readable is set false, but
        /// nothing here enforces that pairing.
        /// </summary>
        public bool Readable { get; set; } = true;
        public string Problem { get; set; } = "";
        public DateTime StartedUtc { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public JournalSessionState State { get; set; }
        public string Track { get; set; } = "";
        public string TrackName { get; set; } = "";
        public string Car { get; set; } = "";
        public string CarName { get; set; } = "";
        public int Laps { get; set; }
        public int CountedLaps { get; set; }
        /// <summary>
        /// -1 means no value, which is expected when CountedLaps is zero. Consumers must not treat
        /// these values as real times without checking them.
        /// </summary>
        public int BestMs { get; set; } = -1;
        public int TypicalMs { get; set; } = -1;
        public int ConsistencyMs { get; set; } = -1;
        public LapTimingClass Timing { get; set; }
        public bool IdentityByDriver { get; set; }
        public string PhysicsEra { get; set; } = "";
        public string ConditionsTag { get; set; } = "";
        public string Focus { get; set; } = "";
        public bool Pinned { get; set; }
        public long Bytes { get; set; }
        /// <summary>
        /// These literals duplicate JournalSession's placeholders, so both classes must change
        /// together or index entries and sessions will disagree about identity.
        /// </summary>
        public bool TrackKnown { get { return !string.IsNullOrEmpty(Track) && Track != "unknown"; } }
        public bool CarKnown { get { return !string.IsNullOrEmpty(Car) && Car != "car-unknown"; } }
        /// <summary>
        /// StartedUtc is converted with the machine's local time zone, so the same entry can show
        /// different times on different computers. Empty car or track names leave a bare " / "
        /// between the two spaces and the bracketed id.
        /// </summary>
        public string DisplayLabel { get { return StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "  " + CarName + " / " + TrackName + "  [" + SessionId + "]"; } }
    }
}
