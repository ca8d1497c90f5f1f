/*
 * Saves one track-and-car adaptive-braking state to a flat key=value file and reads it back. Save
 * flattens the context key, the sequence counter, each unit memory and each decision with its
 * optional evidence into dotted keys indexed by list position, such as unit.0.label or
 * decision.2.evidence.gainS. Load reads the same keys in the same shape, with a default for each
 * missing one. The format key gates the whole read: a file of another format, or one that fails to
 * read, gives an empty state and a logged warning instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SyvoNor.Core
{
    // The adaptive-braking state of one track and car as a key=value file: the
    // context key, the decision sequence, the unit memories and the recent decisions.
    public static class AdaptiveBrakingFile
    {
        /// <summary>
        /// Load compares this against the stored format key, and a file without that key reads as
        /// 0, so it is treated as another format.
        /// </summary>
        public const int FormatVersion = 1;
        /// <summary>
        /// Save writes this as the file header, but Load does not check it; only the format key
        /// decides whether a file is read.
        /// </summary>
        private const string Header = "SyvoNor adaptive braking v1";
        /// <summary>
        /// Formats the list indices, so the keys read unit.0., unit.1. and so on in every culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string PathFor(TrackKey track, CarIdentity car)
        {
            // The path is relative to the store and uses the values as they are: track A and car
            // key B give tracks/A/B/adaptive-braking.txt.
            return "tracks/" + track.Value + "/" + car.Key + "/adaptive-braking.txt";
        }

        // The stored state, or an empty one when the file is missing, unreadable or of
        // another format (logged).
        public static AdaptiveBrakingState Load(FileStore store, string path, CoachLog log)
        {
            var state = new AdaptiveBrakingState();
            try
            {
                // A missing file returns the empty state without a warning.
                if (!store.Exists(path)) return state;
                var f = KeyValueFile.Load(store, path);
                int format = f.GetInt("format", 0);
                if (format != FormatVersion)
                {
                    log.Warn("Adaptive braking: " + path + " has format " + format.ToString(Inv) + "; starting empty");
                    return state;
                }
                // The key fields are read only when Save recorded a key; each key field absent
                // from the file becomes an empty string, and the generation becomes 0.
                if (f.GetBool("key", false))
                    state.Key = new AdaptiveContextKey
                    {
                        Track = f.GetString("key.track", ""), Car = f.GetString("key.car", ""),
                        PhysicsEra = f.GetString("key.era", ""), MapId = f.GetString("key.map", ""),
                        ReferenceId = f.GetString("key.reference", ""), Abs = f.GetString("key.abs", ""),
                        Asm = f.GetString("key.asm", ""), Countersteer = f.GetString("key.countersteer", ""),
                        Tag = f.GetString("key.tag", ""), Generation = f.GetInt("key.generation", 0),
                    };
                // A stored sequence of 0 or below, or a missing one, is raised to 1, so a loaded
                // NextSequence is at least 1.
                state.NextSequence = Math.Max(1, f.GetInt("nextSequence", 1));
                // A negative or missing count reads as no units, and units are looked up by
                // position from 0, so entries past the stored count are ignored.
                int units = Math.Max(0, f.GetInt("unit.count", 0));
                for (int i = 0; i < units; i++)
                {
                    string p = "unit." + i.ToString(Inv) + ".";
                    // Missing unit values become -1, an empty label or NaN, and an unknown state
                    // name falls back to Observing through Enum.
                    state.Units.Add(new AdaptiveUnitMemory
                    {
                        UnitId = f.GetInt(p + "id", -1), Label = f.GetString(p + "label", ""),
                        AnchorS = f.GetDouble(p + "anchorS", double.NaN), AcceptedM = f.GetDouble(p + "acceptedM", double.NaN),
                        PreviousM = f.GetDouble(p + "previousM", double.NaN),
                        State = Enum(f.GetString(p + "state", ""), AdaptiveUnitState.Observing),
                    });
                }
                // Same clamping as the unit count: a negative or missing count reads no decisions.
                int decisions = Math.Max(0, f.GetInt("decision.count", 0));
                for (int i = 0; i < decisions; i++) state.Decisions.Add(ReadDecision(f, "decision." + i.ToString(Inv) + "."));
                return state;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
            {
                // A new state is returned, not the partly filled one, so a read that fails midway
                // keeps nothing from the file; exceptions of other types are not caught and reach
                // the caller.
                log.Warn("Adaptive braking: could not read " + path + " (" + ex.Message + "); starting empty");
                return new AdaptiveBrakingState();
            }
        }

        /// <summary>
        /// Writes every key that Load reads, under the same names, then hands the whole file to the
        /// store with the header; unlike Load, it lets store exceptions through.
        /// </summary>
        public static void Save(FileStore store, string path, AdaptiveBrakingState state)
        {
            var f = new KeyValueFile();
            f.Set("format", FormatVersion);
            var k = state.Key;
            // The flag is written even when there is no key, so Load can tell a missing key from a
            // present one.
            f.Set("key", k != null);
            if (k != null)
            {
                f.Set("key.track", JournalFile.Text(k.Track)); f.Set("key.car", JournalFile.Text(k.Car)); f.Set("key.era", JournalFile.Text(k.PhysicsEra));
                f.Set("key.map", JournalFile.Text(k.MapId)); f.Set("key.reference", JournalFile.Text(k.ReferenceId)); f.Set("key.abs", JournalFile.Text(k.Abs));
                f.Set("key.asm", JournalFile.Text(k.Asm)); f.Set("key.countersteer", JournalFile.Text(k.Countersteer)); f.Set("key.tag", JournalFile.Text(k.Tag));
                f.Set("key.generation", k.Generation);
            }
            f.Set("nextSequence", state.NextSequence);
            // Each count comes before its indexed entries; Load reads exactly that many entries,
            // starting at index 0.
            f.Set("unit.count", state.Units.Count);
            for (int i = 0; i < state.Units.Count; i++)
            {
                var u = state.Units[i];
                string p = "unit." + i.ToString(Inv) + ".";
                f.Set(p + "id", u.UnitId); f.Set(p + "label", JournalFile.Text(u.Label)); f.Set(p + "anchorS", u.AnchorS);
                // The state is stored by name, and Load maps it back through Enum.
                f.Set(p + "acceptedM", u.AcceptedM); f.Set(p + "previousM", u.PreviousM); f.Set(p + "state", u.State.ToString());
            }
            f.Set("decision.count", state.Decisions.Count);
            for (int i = 0; i < state.Decisions.Count; i++) WriteDecision(f, "decision." + i.ToString(Inv) + ".", state.Decisions[i]);
            f.Save(store, path, Header);
        }

        /// <summary>
        /// Writes one decision under prefix p, with the evidence nested under p + evidence. and its
        /// samples under p + evidence.sample. through JournalFile.
        /// </summary>
        private static void WriteDecision(KeyValueFile f, string p, AdaptiveDecision d)
        {
            f.Set(p + "schema", d.SchemaVersion); f.Set(p + "id", JournalFile.Text(d.DecisionId)); f.SetUtc(p + "utc", d.RecordedUtc);
            f.Set(p + "kind", d.Kind.ToString()); f.Set(p + "context", JournalFile.Text(d.ContextId)); f.Set(p + "session", JournalFile.Text(d.SessionId));
            f.Set(p + "lap", JournalFile.Text(d.LapId)); f.Set(p + "unit", d.UnitId); f.Set(p + "label", JournalFile.Text(d.UnitLabel));
            f.Set(p + "stateAfter", d.StateAfter.ToString()); f.Set(p + "cuesMoved", d.CuesMoved);
            f.Set(p + "offsetBeforeM", d.OffsetBeforeM); f.Set(p + "offsetAfterM", d.OffsetAfterM);
            f.Set(p + "candidateM", d.CandidateOffsetM); f.Set(p + "reference", JournalFile.Text(d.ReferenceId));
            f.Set(p + "referenceSource", JournalFile.Text(d.ReferenceSource)); f.Set(p + "explanation", JournalFile.Text(d.Explanation));
            var e = d.Evidence;
            // The flag is written before the early return, so ReadDecision knows whether to look
            // for the evidence block.
            f.Set(p + "evidence", e != null);
            if (e == null) return;
            string q = p + "evidence.";
            f.Set(q + "omitted", e.OmittedExcludedSamples); f.Set(q + "baselineCount", e.BaselineCount);
            f.Set(q + "candidateCount", e.CandidateCount); f.Set(q + "excludedCount", e.ExcludedCount);
            f.Set(q + "baselineTimeS", e.BaselineTimeS); f.Set(q + "candidateTimeS", e.CandidateTimeS);
            f.Set(q + "gainS", e.GainS); f.Set(q + "variationS", e.VariationS);
            f.Set(q + "baselineExitMs", e.BaselineExitMs); f.Set(q + "candidateExitMs", e.CandidateExitMs);
            f.Set(q + "baselineOnsetM", e.BaselineOnsetM); f.Set(q + "candidateOnsetM", e.CandidateOnsetM);
            f.Set(q + "excludedReasons", JournalFile.Text(e.ExcludedReasons));
            f.Set(q + "firstLap", JournalFile.Text(e.FirstLapId)); f.Set(q + "lastLap", JournalFile.Text(e.LastLapId));
            JournalFile.WriteSamples(f, q + "sample.", e.Samples);
        }

        /// <summary>
        /// Reverses WriteDecision. Absent keys fall back to schema 1, kind CandidateObserved, unit
        /// -1, zero offsets and a NaN candidate offset.
        /// </summary>
        private static AdaptiveDecision ReadDecision(KeyValueFile f, string p)
        {
            var d = new AdaptiveDecision
            {
                SchemaVersion = f.GetInt(p + "schema", 1), DecisionId = f.GetString(p + "id", ""),
                RecordedUtc = f.GetUtc(p + "utc", DateTime.MinValue),
                Kind = Enum(f.GetString(p + "kind", ""), AdaptiveDecisionKind.CandidateObserved),
                ContextId = f.GetString(p + "context", ""), SessionId = f.GetString(p + "session", ""),
                LapId = f.GetString(p + "lap", ""), UnitId = f.GetInt(p + "unit", -1), UnitLabel = f.GetString(p + "label", ""),
                StateAfter = Enum(f.GetString(p + "stateAfter", ""), AdaptiveUnitState.Observing),
                CuesMoved = f.GetBool(p + "cuesMoved", false),
                OffsetBeforeM = f.GetDouble(p + "offsetBeforeM", 0.0), OffsetAfterM = f.GetDouble(p + "offsetAfterM", 0.0),
                CandidateOffsetM = f.GetDouble(p + "candidateM", double.NaN), ReferenceId = f.GetString(p + "reference", ""),
                ReferenceSource = f.GetString(p + "referenceSource", ""), Explanation = f.GetString(p + "explanation", ""),
            };
            // Without the evidence flag, the decision is returned with Evidence left as its
            // initializer set it.
            if (!f.GetBool(p + "evidence", false)) return d;
            string q = p + "evidence.";
            d.Evidence = new AdaptiveEvidence
            {
                OmittedExcludedSamples = f.GetInt(q + "omitted", 0), BaselineCount = f.GetInt(q + "baselineCount", 0),
                CandidateCount = f.GetInt(q + "candidateCount", 0), ExcludedCount = f.GetInt(q + "excludedCount", 0),
                BaselineTimeS = f.GetDouble(q + "baselineTimeS", double.NaN), CandidateTimeS = f.GetDouble(q + "candidateTimeS", double.NaN),
                GainS = f.GetDouble(q + "gainS", double.NaN), VariationS = f.GetDouble(q + "variationS", double.NaN),
                BaselineExitMs = f.GetDouble(q + "baselineExitMs", double.NaN), CandidateExitMs = f.GetDouble(q + "candidateExitMs", double.NaN),
                BaselineOnsetM = f.GetDouble(q + "baselineOnsetM", double.NaN), CandidateOnsetM = f.GetDouble(q + "candidateOnsetM", double.NaN),
                ExcludedReasons = f.GetString(q + "excludedReasons", ""),
                FirstLapId = f.GetString(q + "firstLap", ""), LastLapId = f.GetString(q + "lastLap", ""),
                Samples = JournalFile.ReadSamples(f, q + "sample."),
            };
            return d;
        }

        /// <summary>
        /// Keeps a parsed enum only when it is a defined member. Enum.TryParse also accepts numeric
        /// text such as "42", which IsDefined rejects unless 42 is a member's value, so empty,
        /// unknown or out-of-range text gives the fallback.
        /// </summary>
        private static T Enum<T>(string text, T fallback) where T : struct
        {
            T value;
            return System.Enum.TryParse(text, out value) && System.Enum.IsDefined(typeof(T), value) ? value : fallback;
        }
    }
}
