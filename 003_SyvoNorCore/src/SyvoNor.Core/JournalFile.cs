/*
 * Turns a JournalSession into flat keyed values and back again. Save writes every field under
 * dotted keys such as lap.3.unit.0 or evidence.2.sample.1.obs.0. Each list is preceded by its
 * count key, and the whole file is closed by end=1 before it is stored through FileStore at the
 * path PathFor builds. Load reads the file back and rejects newer formats, files without the end
 * marker and ids that fail ValidId. It also clamps every list count to a fixed cap, fills absent
 * values with defaults and drops records whose id is empty. The helpers at the bottom define the
 * text, number and date encodings that both directions share.
 */
using System;
using System.Globalization;
using System.IO;

namespace SyvoNor.Core
{
    /// <summary>Versioned, bounded session journal under journal/sessions.</summary>
    public static class JournalFile
    {
        /// <summary>
        /// Load accepts a format key from 1 up to this value; a higher number is reported as
        /// NewerVersion rather than Damaged.
        /// </summary>
        public const int FormatVersion = 1;
        public const string Folder = "journal/sessions";
        public const string Extension = ".gtbj";
        /// <summary>
        /// Passed to KeyValueFile.Save as the file's header text; Load never checks it.
        /// </summary>
        const string Header = "SyvoNor session journal v1";
        /// <summary>
        /// Numbers are formatted and parsed with the invariant culture, so a file written under one
        /// locale reads back the same under another; 1.5 is never written as 1,5.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Writes each sample under prefix p plus its index; with p "evidence.0.sample.", the third
        /// sample's lap id goes to evidence.0.sample.2.lap. The count key tells ReadSamples how
        /// many indexes to read, and each sample's two metric lists nest further under obs. and
        /// referenceObs.
        /// </summary>
        internal static void WriteSamples(KeyValueFile f, string p, System.Collections.Generic.List<EvidenceSample> samples)
        {
            f.Set(p + "count", samples.Count);
            for (int i = 0; i < samples.Count; i++)
            {
                EvidenceSample m = samples[i]; string q = p + i.ToString(Inv) + ".";
                f.Set(q + "source", Text(m.SourceLapId)); f.Set(q + "lap", Text(m.JournalLapId));
                f.Set(q + "utcTicks", Ticks(m.RecordedUtc)); f.Set(q + "number", m.LapNumber);
                f.Set(q + "inputsVersion", m.DecisionInputsVersion); f.Set(q + "partial", m.PartialAttempt);
                f.Set(q + "eligible", m.Eligible);
                f.Set(q + "group", Text(m.Group)); f.Set(q + "exclusion", Text(m.Exclusion));
                WriteMetrics(f, q + "obs.", m.Observations); WriteMetrics(f, q + "referenceObs.", m.ReferenceObservations);
            }
        }

        /// <summary>
        /// Reads the keys WriteSamples writes, for at most 1000 samples; a missing or negative
        /// count gives none. Absent keys fall back to defaults (empty text, LapNumber -1, MinValue
        /// time), so one sample is added for every index up to the count, even if its keys are
        /// missing.
        /// </summary>
        internal static System.Collections.Generic.List<EvidenceSample> ReadSamples(KeyValueFile f, string p)
        {
            var list = new System.Collections.Generic.List<EvidenceSample>();
            int count = Count(f, p + "count", 1000);
            for (int i = 0; i < count; i++)
            {
                string q = p + i.ToString(Inv) + ".";
                list.Add(new EvidenceSample
                {
                    SourceLapId = f.GetString(q + "source", ""), JournalLapId = f.GetString(q + "lap", ""),
                    RecordedUtc = Utc(f, q + "utcTicks"), LapNumber = f.GetInt(q + "number", -1),
                    DecisionInputsVersion = f.GetInt(q + "inputsVersion", 0),
                    PartialAttempt = f.GetBool(q + "partial", false), Eligible = f.GetBool(q + "eligible", false),
                    Group = f.GetString(q + "group", ""), Exclusion = f.GetString(q + "exclusion", ""),
                    Observations = ReadMetrics(f, q + "obs."), ReferenceObservations = ReadMetrics(f, q + "referenceObs.")
                });
            }
            return list;
        }

        /// <summary>
        /// Each metric becomes one value of the form name;value;unit. Name and unit go through
        /// Field, which turns ';' into ',', so the two separators are the only semicolons. The
        /// value uses the round-trip format so the double parses back to the same number.
        /// </summary>
        static void WriteMetrics(KeyValueFile f, string p, System.Collections.Generic.List<EvidenceMetric> metrics)
        {
            f.Set(p + "count", metrics.Count);
            for (int i = 0; i < metrics.Count; i++)
                f.Set(p + i.ToString(Inv), Field(metrics[i].Name) + ";" + Num(metrics[i].Value) + ";" + Field(metrics[i].Unit));
        }

        static System.Collections.Generic.List<EvidenceMetric> ReadMetrics(KeyValueFile f, string p)
        {
            var list = new System.Collections.Generic.List<EvidenceMetric>();
            int count = Count(f, p + "count", 100);
            for (int i = 0; i < count; i++)
            {
                // The split limit of 3 keeps any further text in the unit part. A missing key
                // reads as "", which splits into one part and is skipped, as is a value such as
                // "speed;12" that has no unit field.
                string[] m = f.GetString(p + i.ToString(Inv), "").Split(new[]{';'},3);
                // A malformed number does not drop the metric: Dbl returns NaN and the entry is
                // still added.
                if (m.Length==3) list.Add(new EvidenceMetric(m[0],Dbl(m[1]),m[2]));
            }
            return list;
        }

        /// <summary>
        /// Builds the store-relative path; session id ab-12 gives journal/sessions/ab-12.gtbj. The
        /// id is inserted as given, and Load only accepts ids that pass ValidId.
        /// </summary>
        public static string PathFor(string sessionId)
        {
            return Folder + "/" + sessionId + Extension;
        }

        /// <summary>
        /// Builds the whole session into one KeyValueFile and hands it to the store only in the
        /// final call, after every key is set. Free text goes through Text to flatten line breaks.
        /// Parts packed into ';'- or '='-separated lines are escaped so that Load's splits line up.
        /// </summary>
        public static void Save(FileStore store, JournalSession s)
        {
            if (store == null) throw new ArgumentNullException("store");
            if (s == null) throw new ArgumentNullException("s");
            var f = new KeyValueFile();
            f.Set("format", FormatVersion); f.Set("schema", s.SchemaVersion); f.Set("id", s.SessionId);
            f.Set("plugin", Text(s.PluginVersion));
            // A null Provenance is written as the fields of a fresh BuildProvenance, so the
            // build.* and host.* keys are written even then.
            var build = s.Provenance ?? new BuildProvenance();
            f.Set("build.assembly", Text(build.AssemblyVersion));
            f.Set("build.informational", Text(build.InformationalVersion));
            f.Set("build.tag", Text(build.Tag));
            f.Set("build.commit", Text(build.Commit));
            f.Set("build.loadedPath", Text(build.LoadedAssemblyPath));
            f.Set("build.loadedSha256", Text(build.LoadedAssemblySha256));
            f.Set("host.version", Text(build.HostVersion));
            f.Set("host.versionSource", Text(build.HostVersionSource));
            // Ticks writes DateTime.MinValue as 0, which Utc turns back into MinValue on load, so
            // an unset start, update or end time survives the round trip.
            f.Set("startedTicks", Ticks(s.StartedUtc)); f.Set("updatedTicks", Ticks(s.LastUpdatedUtc));
            f.Set("endedTicks", Ticks(s.EndedUtc));
            // Enums are stored as their integer values; Load maps any integer that is not a
            // defined member to a fixed fallback.
            f.Set("state", (int)s.State); f.Set("endReason", (int)s.EndReason);
            f.Set("track", Text(s.Track)); f.Set("trackName", Text(s.TrackName));
            f.Set("car", Text(s.Car)); f.Set("carName", Text(s.CarName));
            f.Set("identitySource", (int)s.IdentitySource); f.Set("identityNote", Text(s.IdentityNote));
            f.Set("era", Text(s.PhysicsEra)); f.Set("conditions", Text(s.ConditionsTag));
            f.Set("reference", Text(s.ReferenceSource));
            // The long durations are written as invariant strings and read back with Long, which
            // yields 0 for a missing or unparsable value.
            f.Set("drivingMs", s.DrivingMs.ToString(Inv)); f.Set("pausedMs", s.PausedMs.ToString(Inv));
            f.Set("replayMs", s.ReplayMs.ToString(Inv)); f.Set("otherMs", s.OtherMs.ToString(Inv));
            f.Set("pinned", s.Pinned); f.Set("focus", Text(s.Focus));
            f.Set("focusEvidence", Text(s.FocusEvidenceId));
            f.Set("dropped", s.DroppedRecords); f.Set("sequence", s.Sequence);
            f.Set("setting.count", s.Settings.Count);
            for (int i = 0; i < s.Settings.Count; i++)
                f.Set("setting." + i.ToString(Inv), Text(s.Settings[i].Key).Replace('=', ' ') + "=" + Text(s.Settings[i].Value));
            f.Set("lap.count", s.Laps.Count);
            for (int i = 0; i < s.Laps.Count; i++)
            {
                JournalLap lap = s.Laps[i]; string p = "lap." + i.ToString(Inv) + ".";
                f.Set(p + "id", Text(lap.LapId)); f.Set(p + "source", Text(lap.SourceLapId));
                f.Set(p + "attempt", Text(lap.SourceAttemptId)); f.Set(p + "attemptEnd", Text(lap.AttemptEnd));
                f.Set(p + "game", Text(lap.GameContext));
                f.Set(p + "segmentContext", Text(lap.SegmentContextId));
                f.Set(p + "number", lap.LapNumber); f.Set(p + "utcTicks", Ticks(lap.RecordedUtc));
                f.Set(p + "timeMs", lap.LapTimeMs); f.Set(p + "timeSource", (int)lap.TimeSource);
                f.Set(p + "flags", lap.Flags); f.Set(p + "clean", lap.Clean); f.Set(p + "exclusion", Text(lap.Exclusion));
                f.Set(p + "context", Text(lap.ContextId)); f.Set(p + "reference", Text(lap.ReferenceId));
                f.Set(p + "events", Text(lap.Events)); f.Set(p + "revision", lap.Revision);
                f.Set(p + "unit.count", lap.Units.Count);
                for (int j = 0; j < lap.Units.Count; j++)
                {
                    JournalUnitPass u = lap.Units[j];
                    // Nine ';'-joined fields in the fixed order Load indexes by position: id,
                    // valid flag as 1 or 0, time, three speeds, onset distance, label, exclusion.
                    // Label goes through Field and so holds no ';'. Exclusion comes last and is
                    // only flattened, so any ';' in it stays inside the ninth part when Load
                    // splits with a limit of 9.
                    f.Set(p + "unit." + j.ToString(Inv), string.Join(";", new string[] {
                        u.UnitId.ToString(Inv), u.Valid ? "1" : "0", Num(u.TimeS), Num(u.EntrySpeedMs),
                        Num(u.MinSpeedMs), Num(u.ExitSpeedMs), Num(u.OnsetFromStartM), Field(u.Label), Text(u.Exclusion) }));
                }
            }
            f.Set("evidence.count", s.Evidence.Count);
            for (int i = 0; i < s.Evidence.Count; i++)
            {
                CoachingEvidence e = s.Evidence[i]; string p = "evidence." + i.ToString(Inv) + ".";
                // Load looks each key up by name, so the order of these Set calls does not matter
                // to it; the prefix keeps each record's keys apart.
                f.Set(p+"schema",e.SchemaVersion); f.Set(p+"rules",e.RuleVersion); f.Set(p+"id",Text(e.EvidenceId));
                f.Set(p+"decision",Text(e.DecisionId)); f.Set(p+"producer",(int)e.Producer);
                f.Set(p+"kind",(int)e.Kind); f.Set(p+"support",(int)e.Support);
                f.Set(p+"confidence",(int)e.Confidence); f.Set(p+"session",Text(e.SessionId)); f.Set(p+"lap",Text(e.LapId));
                f.Set(p+"sourceSession",Text(e.SourceSessionId)); f.Set(p+"sourceLap",Text(e.SourceLapId));
                f.Set(p+"utcTicks",Ticks(e.RecordedUtc)); f.Set(p+"unit",e.UnitId); f.Set(p+"label",Text(e.UnitLabel));
                f.Set(p+"topic",Text(e.Topic)); f.Set(p+"context",Text(e.ContextId));
                f.Set(p+"reference",Text(e.ReferenceId));
                f.Set(p+"referenceSource", Text(e.ReferenceSource));
                f.Set(p+"eligible",e.EligibleCount); f.Set(p+"excluded",e.ExcludedCount);
                f.Set(p+"excludedReasons",Text(e.ExcludedReasons));
                f.Set(p+"firstLap",Text(e.WindowFirstLapId)); f.Set(p+"lastLap",Text(e.WindowLastLapId));
                f.Set(p+"availability",Text(e.Availability)); f.Set(p+"interpretation",Text(e.Interpretation));
                f.Set(p+"action",Text(e.SuggestedAction)); f.Set(p+"withheld",Text(e.WithheldReason));
                f.Set(p+"messageKey",Text(e.MessageKey));
                f.Set(p+"messageLap",e.MessageLap); WriteMetrics(f,p+"referenceObs.",e.ReferenceObservations);
                WriteMetrics(f,p+"parameters.",e.DecisionParameters); WriteMetrics(f,p+"statistics.",e.DecisionStatistics);
                f.Set(p+"baselineFeedbackId",e.BaselineFeedbackId.ToString(Inv)); f.Set(p+"baselineEvidence",Text(e.BaselineEvidenceId));
                f.Set(p+"windowComplete",e.WindowComplete); f.Set(p+"feedbackId",e.FeedbackId.ToString(Inv));
                WriteSamples(f, p + "sample.", e.Samples);
                f.Set(p+"obs.count",e.Observations.Count);
                // Observations are written inline in the same name;value;unit form WriteMetrics
                // uses, and Load reads them with the same three-way split.
                for(int j=0;j<e.Observations.Count;j++) f.Set(p+"obs."+j.ToString(Inv), Field(e.Observations[j].Name)+";"+Num(e.Observations[j].Value)+";"+Field(e.Observations[j].Unit));
                f.Set(p+"rule.count",e.Rules.Count);
                // Rule lines are name;grade;detail, with grade as the integer confidence value;
                // detail is only flattened, so any ';' in it stays in the third part on load.
                for(int j=0;j<e.Rules.Count;j++) f.Set(p+"rule."+j.ToString(Inv), Field(e.Rules[j].Name)+";"+((int)e.Rules[j].Grade).ToString(Inv)+";"+Text(e.Rules[j].Detail));
            }
            f.Set("delivery.count", s.Deliveries.Count);
            for (int i = 0; i < s.Deliveries.Count; i++)
            {
                DeliveryRecord d = s.Deliveries[i]; string p = "delivery." + i.ToString(Inv) + ".";
                f.Set(p+"id",Text(d.DeliveryId)); f.Set(p+"feedbackId",d.FeedbackId.ToString(Inv)); f.Set(p+"evidence",Text(d.EvidenceId));
                f.Set(p+"key",Text(d.MessageKey)); f.Set(p+"topic",Text(d.Topic));
                f.Set(p + "corner", d.CornerId); f.Set(p + "lap", d.LapNumber);
                f.Set(p+"text",Text(d.Text));
                f.Set(p+"state",(int)d.State); f.Set(p+"mode",(int)d.Mode); f.Set(p+"detail",Text(d.Detail));
                f.Set(p+"history",Text(d.History));
            }
            f.Set("annotation.count", s.Annotations.Count);
            for (int i = 0; i < s.Annotations.Count; i++)
            {
                JournalAnnotation a = s.Annotations[i]; string p = "annotation." + i.ToString(Inv) + ".";
                f.Set(p+"id",Text(a.AnnotationId)); f.Set(p+"kind",Text(a.Kind)); f.Set(p+"source",Text(a.Source));
                f.Set(p+"session",Text(a.SessionId)); f.Set(p+"lap",Text(a.LapId)); f.Set(p+"evidence",Text(a.EvidenceId));
                f.Set(p+"messageKey",Text(a.MessageKey)); f.Set(p+"corner",a.CornerId);
                f.Set(p+"lapNumber",a.LapNumber); f.Set(p+"distanceM",a.LapDistanceM); f.Set(p+"utcTicks",Ticks(a.CreatedUtc));
                f.Set(p+"text",Text(a.Text));
                f.Set(p+"data.count",a.Data.Count);
                // Annotation data pairs use the same key=value escaping as the session settings
                // and are read back by AddPair.
                for(int j=0;j<a.Data.Count;j++) f.Set(p+"data."+j.ToString(Inv), Text(a.Data[j].Key).Replace('=',' ')+"="+Text(a.Data[j].Value));
            }
            // end=1 is set last, and Load treats a file without end equal to 1 as damaged.
            f.Set("end",1); f.Save(store, PathFor(s.SessionId), Header);
        }

        /// <summary>
        /// Returns the session or null, with problem saying why. It is Missing when the store is
        /// null or the file is absent, and NewerVersion when format exceeds FormatVersion. It is
        /// Damaged for a failed check or one of the four caught exception types, and None on
        /// success. Other exception types propagate to the caller.
        /// </summary>
        public static JournalSession Load(FileStore store, string path, out JournalFileProblem problem)
        {
            problem = JournalFileProblem.Missing;
            if (store == null) return null;
            try
            {
                if (!store.Exists(path)) return null;
                // The whole file is parsed into memory, and stream and reader are disposed before
                // any field is decoded.
                KeyValueFile f; using (Stream s = store.OpenRead(path)) using (var r = new StreamReader(s)) f = KeyValueFile.Parse(r);
                // The version check runs before the damage checks, so a newer file is never
                // reported as damaged; a missing format key reads as 0.
                int format = f.GetInt("format",0); if (format>FormatVersion) { problem=JournalFileProblem.NewerVersion; return null; }
                // From here on any early return or caught exception reports Damaged; problem
                // becomes None only at the final return.
                problem=JournalFileProblem.Damaged;
                // A file is accepted only with format at least 1, end equal to 1 and an id that
                // passes ValidId, which alone already rules out an empty id.
                string id=f.GetString("id",""); if (format<1 || f.GetInt("end",0)!=1 || id.Length==0 || !ValidId(id)) return null;
                // Missing keys get fixed defaults: provenance text becomes unknown and Car becomes
                // car-unknown. DroppedRecords is floored at 0 and Sequence at 1, so a stored
                // sequence of 0 or -4 loads as 1.
                var s2 = new JournalSession{SchemaVersion=f.GetInt("schema",1),SessionId=id,
                    PluginVersion=f.GetString("plugin",""),
                    Provenance=new BuildProvenance {
                        AssemblyVersion=f.GetString("build.assembly","unknown"),
                        InformationalVersion=f.GetString("build.informational","unknown"),
                        Tag=f.GetString("build.tag","unknown"),
                        Commit=f.GetString("build.commit","unknown"),
                        LoadedAssemblyPath=f.GetString("build.loadedPath",""),
                        LoadedAssemblySha256=f.GetString("build.loadedSha256",""),
                        HostVersion=f.GetString("host.version","unknown"),
                        HostVersionSource=f.GetString("host.versionSource","unknown")
                    },
                    StartedUtc=Utc(f,"startedTicks"),LastUpdatedUtc=Utc(f,"updatedTicks"),EndedUtc=Utc(f,"endedTicks"),
                    State=Enum(f.GetInt("state",0),JournalSessionState.Incomplete),
                    EndReason=Enum(f.GetInt("endReason",0),JournalEndReason.None),Track=f.GetString("track","unknown"),
                    TrackName=f.GetString("trackName",""),Car=f.GetString("car","car-unknown"),CarName=f.GetString("carName",""),
                    IdentitySource=Enum(f.GetInt("identitySource",0),JournalIdentitySource.Telemetry),
                    IdentityNote=f.GetString("identityNote",""),PhysicsEra=f.GetString("era",""),
                    ConditionsTag=f.GetString("conditions",""),ReferenceSource=f.GetString("reference",""),
                    DrivingMs=Long(f,"drivingMs"),PausedMs=Long(f,"pausedMs"),ReplayMs=Long(f,"replayMs"),OtherMs=Long(f,"otherMs"),
                    Pinned=f.GetBool("pinned",false),Focus=f.GetString("focus",""),
                    FocusEvidenceId=f.GetString("focusEvidence",""),
                    DroppedRecords=Math.Max(0,f.GetInt("dropped",0)),Sequence=Math.Max(1,f.GetInt("sequence",1))};
                // Each list is read for at most a fixed number of entries, here 200, whatever its
                // count key claims. Setting lines without a non-empty key before an '=' are
                // skipped by AddPair.
                int n = Count(f,"setting.count",200); for(int i=0;i<n;i++) AddPair(s2.Settings,f.GetString("setting."+i.ToString(Inv),""));
                n = Count(f,"lap.count",400);
                // Lap defaults: number and time -1, a missing time MinValue, and Revision floored
                // at 1.
                for(int i=0;i<n;i++){string p="lap."+i.ToString(Inv)+"."; var lap=new JournalLap{LapId=f.GetString(p+"id",""),SourceLapId=f.GetString(p+"source",""),
                    SourceAttemptId=f.GetString(p+"attempt",""),AttemptEnd=f.GetString(p+"attemptEnd",""),
                    GameContext=f.GetString(p+"game",""),
                    LapNumber=f.GetInt(p+"number",-1),RecordedUtc=Utc(f,p+"utcTicks"),LapTimeMs=f.GetInt(p+"timeMs",-1),
                    TimeSource=Enum(f.GetInt(p+"timeSource",0),LapTimeSource.Unknown),Flags=f.GetInt(p+"flags",0),Clean=f.GetBool(p+"clean",false),
                    Exclusion=f.GetString(p+"exclusion",""),ContextId=f.GetString(p+"context",""),
                    SegmentContextId=f.GetString(p+"segmentContext",""),
                    ReferenceId=f.GetString(p+"reference",""),
                    Events=f.GetString(p+"events",""),Revision=Math.Max(1,f.GetInt(p+"revision",1))};
                    // A lap with an empty id is skipped entirely, units included. The split limit
                    // of 9 matches the nine fields Save writes and keeps any ';' inside the last
                    // field.
                    if(lap.LapId.Length>0){int um=Count(f,p+"unit.count",200);for(int j=0;j<um;j++){string[] ut=f.GetString(p+"unit."+j.ToString(Inv),"").Split(new[] { ';' },9);int uu;
                        // A unit line is kept only with all nine parts and an integer id; a bad
                        // number in another part loads as NaN instead of dropping the pass.
                        if(ut.Length>=9&&int.TryParse(ut[0],NumberStyles.Integer,Inv,out uu)) lap.Units.Add(new JournalUnitPass{UnitId=uu,Valid=ut[1]=="1",TimeS=Dbl(ut[2]),
                        EntrySpeedMs=Dbl(ut[3]),MinSpeedMs=Dbl(ut[4]),ExitSpeedMs=Dbl(ut[5]),OnsetFromStartM=Dbl(ut[6]),Label=ut[7],Exclusion=ut[8]});}s2.Laps.Add(lap);}
                }
                // Up to 1500 evidence records are read, and each id is checked only after the
                // whole record, metrics and samples included, has been built.
                int ne = Count(f,"evidence.count",1500);
                for(int i=0;i<ne;i++){string p="evidence."+i.ToString(Inv)+".";
                    var ev=new CoachingEvidence{SchemaVersion=f.GetInt(p+"schema",1),RuleVersion=f.GetInt(p+"rules",3),
                        EvidenceId=f.GetString(p+"id",""),DecisionId=f.GetString(p+"decision",""),
                        Producer=Enum(f.GetInt(p+"producer",-1),EvidenceProducer.Other),
                        Kind=Enum(f.GetInt(p+"kind",0),EvidenceKind.Recommendation),
                        Support=Enum(f.GetInt(p+"support",-1),EvidenceSupport.Unsupported),
                        Confidence=Enum(f.GetInt(p+"confidence",0),EvidenceConfidence.None),
                        SessionId=f.GetString(p+"session",""),LapId=f.GetString(p+"lap",""),
                        SourceSessionId=f.GetString(p+"sourceSession",""),
                        SourceLapId=f.GetString(p+"sourceLap",""),RecordedUtc=Utc(f,p+"utcTicks"),UnitId=f.GetInt(p+"unit",-1),UnitLabel=f.GetString(p+"label",""),
                        Topic=f.GetString(p+"topic",""),ContextId=f.GetString(p+"context",""),
                        ReferenceId=f.GetString(p+"reference",""),ReferenceSource=f.GetString(p+"referenceSource",""),
                        EligibleCount=f.GetInt(p+"eligible",0),ExcludedCount=f.GetInt(p+"excluded",0),
                        ExcludedReasons=f.GetString(p+"excludedReasons",""),
                        WindowFirstLapId=f.GetString(p+"firstLap",""), WindowLastLapId=f.GetString(p+"lastLap",""),
                        Availability=f.GetString(p+"availability",""), Interpretation=f.GetString(p+"interpretation",""),
                        SuggestedAction=f.GetString(p+"action",""), WithheldReason=f.GetString(p+"withheld",""),
                        MessageKey=f.GetString(p+"messageKey",""),MessageLap=f.GetInt(p+"messageLap",-1),
                        ReferenceObservations=ReadMetrics(f,p+"referenceObs."),DecisionParameters=ReadMetrics(f,p+"parameters."),
                        DecisionStatistics=ReadMetrics(f,p+"statistics."),
                        BaselineFeedbackId=Long(f,p+"baselineFeedbackId"),BaselineEvidenceId=f.GetString(p+"baselineEvidence",""),
                        WindowComplete=f.GetBool(p+"windowComplete",false),FeedbackId=Long(f,p+"feedbackId"),
                        Samples=ReadSamples(f,p+"sample.")};
                    // Records without an id are dropped, so the loaded list can be shorter than
                    // evidence.count.
                    if(ev.EvidenceId.Length==0) continue;
                    int ec=Count(f,p+"obs.count",100);
                    for(int j=0;j<ec;j++){string[] m=f.GetString(p+"obs."+j.ToString(Inv),"").Split(new[]{';'},3);if(m.Length==3)ev.Observations.Add(new EvidenceMetric(m[0],Dbl(m[1]),m[2]));}
                    ec=Count(f,p+"rule.count",100);
                    // A rule line needs three parts and an integer grade; an integer that is not a
                    // defined EvidenceConfidence member becomes None.
                    for(int j=0;j<ec;j++){string[] m=f.GetString(p+"rule."+j.ToString(Inv),"").Split(new[]{';'},3);int g;if(m.Length==3&&int.TryParse(m[1],NumberStyles.Integer,Inv,out g))ev.Rules.Add(new EvidenceRule(m[0],Enum(g,EvidenceConfidence.None),m[2]));}
                    // Stored confidence is capped at what EvidenceRules.Weakest returns for the
                    // loaded record, with enum values compared numerically; a stored confidence at
                    // or below that value is kept as is.
                    EvidenceConfidence weakest=EvidenceRules.Weakest(ev); if(ev.Confidence>weakest)ev.Confidence=weakest;
                    s2.Evidence.Add(ev);
                }
                // Deliveries are capped at 1500 and annotations at 500, and both are kept only
                // with a non-empty id.
                int nd = Count(f, "delivery.count", 1500);
                for (int i = 0; i < nd; i++)
                {
                    string p = "delivery." + i.ToString(Inv) + ".";
                    var d = new DeliveryRecord
                    {
                        DeliveryId = f.GetString(p + "id", ""), FeedbackId = Long(f, p + "feedbackId"),
                        EvidenceId = f.GetString(p + "evidence", ""), MessageKey = f.GetString(p + "key", ""),
                        Topic = f.GetString(p + "topic", ""), CornerId = f.GetInt(p + "corner", -1),
                        LapNumber = f.GetInt(p + "lap", 0), Text = f.GetString(p + "text", ""),
                        State = Enum(f.GetInt(p + "state", 0), FeedbackDeliveryState.Produced),
                        Mode = Enum(f.GetInt(p + "mode", 0), FeedbackDeliveryMode.None),
                        Detail = f.GetString(p + "detail", ""), History = f.GetString(p + "history", "")
                    };
                    if (d.DeliveryId.Length > 0) s2.Deliveries.Add(d);
                }
                int na = Count(f, "annotation.count", 500);
                for (int i = 0; i < na; i++)
                {
                    string p = "annotation." + i.ToString(Inv) + ".";
                    // Annotation defaults: corner and lap number -1, and distance NaN when its key
                    // is missing.
                    var a = new JournalAnnotation
                    {
                        AnnotationId = f.GetString(p+"id",""), Kind = f.GetString(p+"kind",""), Source = f.GetString(p+"source",""),
                        SessionId = f.GetString(p+"session",""), LapId = f.GetString(p+"lap",""), EvidenceId = f.GetString(p+"evidence",""),
                        MessageKey = f.GetString(p+"messageKey",""), CornerId = f.GetInt(p+"corner",-1),
                        LapNumber = f.GetInt(p+"lapNumber",-1), LapDistanceM = f.GetDouble(p+"distanceM",double.NaN),
                        CreatedUtc = Utc(f,p+"utcTicks"),Text = f.GetString(p+"text","")
                    };
                    if (a.AnnotationId.Length == 0) continue;
                    int nad = Count(f,p+"data.count",50);
                    for(int j=0;j<nad;j++) AddPair(a.Data,f.GetString(p+"data."+j.ToString(Inv),""));
                    s2.Annotations.Add(a);
                }
                problem=JournalFileProblem.None; return s2;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is FormatException) { problem=JournalFileProblem.Damaged; return null; }
        }

        /// <summary>
        /// Accepts 1 to 64 characters, each an ASCII letter, digit or hyphen. "ab-12" passes while
        /// "ab_12", "a.b" and any 65-character id fail. Non-ASCII letters fail because the
        /// character ranges are checked directly.
        /// </summary>
        public static bool ValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char ch in id) if (!((ch>='a'&&ch<='z')||(ch>='A'&&ch<='Z')||(ch>='0'&&ch<='9')||ch=='-')) return false;
            return true;
        }

        /// <summary>
        /// Splits at the first '='. The check i&gt;0 requires a non-empty key, so "=x" and lines
        /// without '=' are ignored, while "k=" gives key k and an empty value.
        /// </summary>
        static void AddPair(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>> list,string line)
        { int i=line.IndexOf('='); if(i>0) list.Add(new System.Collections.Generic.KeyValuePair<string,string>(line.Substring(0,i),line.Substring(i+1))); }
        /// <summary>
        /// Clamps a stored count to 0..max: -3 gives 0, and 5000 with max 1000 gives 1000, so a
        /// damaged count cannot drive an unbounded loop.
        /// </summary>
        static int Count(KeyValueFile f, string key, int max)
        {
            return Math.Min(max, Math.Max(0, f.GetInt(key, 0)));
        }
        /// <summary>
        /// Parses the raw string as a long, so values beyond int range, such as feedback ids and
        /// durations, are kept; a missing or bad value gives 0.
        /// </summary>
        static long Long(KeyValueFile f, string key)
        {
            long value; return long.TryParse(f.GetString(key,""), NumberStyles.Integer, Inv, out value) ? value : 0;
        }
        /// <summary>
        /// Ticks of 0, negative ticks and ticks above DateTime.MaxValue.Ticks all load as
        /// DateTime.MinValue, matching the 0 that Ticks writes for MinValue; valid ticks come back
        /// with Kind Utc.
        /// </summary>
        static DateTime Utc(KeyValueFile f, string key)
        {
            long t = Long(f,key); return t > 0 && t <= DateTime.MaxValue.Ticks ? new DateTime(t, DateTimeKind.Utc) : DateTime.MinValue;
        }
        /// <summary>
        /// A time other than MinValue is converted with ToUniversalTime before its ticks are taken,
        /// so a Local value is stored in UTC; MinValue is written as 0 rather than its tick count.
        /// </summary>
        static string Ticks(DateTime utc)
        {
            return utc == DateTime.MinValue ? "0" : utc.ToUniversalTime().Ticks.ToString(Inv);
        }
        /// <summary>
        /// Casts only integers that name a defined member of T; anything else, such as 99 for a
        /// three-member enum, returns fallback.
        /// </summary>
        static T Enum<T>(int value, T fallback) where T : struct
        {
            return System.Enum.IsDefined(typeof(T), value) ? (T)(object)value : fallback;
        }
        /// <summary>
        /// The R format writes enough digits for the double to parse back to the same value. NaN
        /// reads back as NaN either way, since Dbl returns NaN when parsing fails.
        /// </summary>
        static string Num(double v)
        {
            return v.ToString("R", Inv);
        }
        static double Dbl(string text)
        {
            double value; return double.TryParse(text, NumberStyles.Float, Inv, out value) ? value : double.NaN;
        }
        /// <summary>
        /// Turns carriage returns and line feeds into spaces and trims the ends, so no value
        /// carries a line break; null and empty both become "".
        /// </summary>
        internal static string Text(string value)
        {
            return string.IsNullOrEmpty(value) ? "" : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
        /// <summary>
        /// Also turns ';' into ',' for parts written inside ';'-separated lines, so "a;b" is stored
        /// and loads back as "a,b".
        /// </summary>
        static string Field(string value)
        {
            return Text(value).Replace(';', ',');
        }
    }

    /// <summary>
    /// Its doubles start as NaN and its strings as empty, so fields that are never set read as NaN
    /// or "".
    /// </summary>
    public sealed class UnitTrend
    {
        public int UnitId;
        public string Label = "";
        public int ValidPasses, ExcludedPasses, OtherContextPasses;
        public string ExcludedReasons = "";
        public double MedianS = double.NaN, SpreadS = double.NaN, FirstHalfS = double.NaN;
        public double SecondHalfS = double.NaN, ChangeS = double.NaN;
        public string Verdict = "";
    }

    /// <summary>
    /// EvidenceIds starts as an empty array rather than null, and the strings start empty.
    /// </summary>
    public sealed class Opportunity
    {
        public int Rank;
        public string Title = "";
        public string Measured = "";
        public string Action = "";
        public EvidenceConfidence Confidence;
        public int Laps;
        public string LatestEvidenceId = "";
        public string[] EvidenceIds = new string[0];
    }

    /// <summary>
    /// Arrays start empty, and BestMs, TypicalMs and ConsistencyMs start at -1, so a summary that
    /// is never filled reads as empty lists with -1 times.
    /// </summary>
    public sealed class SessionSummary
    {
        public int TotalAttempts, TotalLaps, CountedLaps, ExcludedLaps, UnresolvedLaps;
        public LapTimingClass Timing;
        public UnitTrend[] Units = new UnitTrend[0];
        public Opportunity[] Opportunities = new Opportunity[0];
        public string[] SeenOnce = new string[0];
        public int UnsupportedMessages;
        public string ExclusionText = "";
        public int BestMs = -1, TypicalMs = -1, ConsistencyMs = -1;
    }
}
