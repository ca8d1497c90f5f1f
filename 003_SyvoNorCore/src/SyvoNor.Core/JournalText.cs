/*
 * Turns journal records (session headers, lap lists, summaries, coaching evidence and delivery
 * records) into plain-text lines and multi-section reports. Small formatters such as LapTime,
 * Duration, State, Name and Metric turn single values into text. SessionLine, Debrief, LapTable
 * and EvidenceDetail build on them, and Export stacks Debrief, LapTable and one EvidenceDetail per
 * evidence record into a single document. The methods keep no state beyond a shared invariant
 * culture, so any of them can be called alone and in any order. Two plain data classes at the end
 * hold one lap's input fields and a status snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SyvoNor.Core
{
    public static class JournalText
    {
        /// <summary>
        /// Every number and date goes through this culture, so decimals always use a dot and output
        /// is the same on any machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Minutes come from integer division and seconds keep their milliseconds, padded to two
        /// digits: 83456 ms gives "1:23.456" and 5123 ms gives "0:05.123". Zero or negative input,
        /// such as a -1 "no time" default, prints "-".
        /// </summary>
        public static string LapTime(int ms) =>
            ms <= 0 ? "-" : (ms / 60000) + ":" + ((ms % 60000) / 1000.0).ToString("00.000", Inv);

        /// <summary>
        /// Below an hour this shows minutes and seconds; from an hour up it shows hours and minutes
        /// and drops the seconds.
        /// </summary>
        public static string Duration(long ms)
        {
            // Negative input is clamped to zero and milliseconds are truncated. For example,
            // 3725000 ms becomes 3725 s, which prints "1 h 2 min", and 59999 ms prints "0 min 59
            // s".
            long s = Math.Max(0L, ms) / 1000L;
            return s >= 3600
                ? (s / 3600) + " h " + ((s % 3600) / 60) + " min"
                : (s / 60) + " min " + (s % 60) + " s";
        }

        public static string Timing(LapTimingClass timing)
        {
            // Only GameTime and PluginClock get specific text; every other value, including an
            // unresolved class, falls to the default.
            switch (timing)
            {
                case LapTimingClass.GameTime:
                    return "game lap time";
                case LapTimingClass.PluginClock:
                    return "plugin clock (packet or stopwatch time, not the game's lap time)";
                default:
                    return "no usable lap time";
            }
        }

        public static string State(JournalSessionState state, JournalEndReason reason)
        {
            // The session state is checked first, and the end reason is only read once the state
            // is neither Open nor Incomplete. An incomplete session therefore never shows its
            // reason.
            switch (state)
            {
                case JournalSessionState.Open:
                    return "recording";
                case JournalSessionState.Incomplete:
                    return "INCOMPLETE: the session was interrupted, its end is unknown";
                default:
                    switch (reason)
                    {
                        case JournalEndReason.SessionReset: return "ended at a session restart";
                        case JournalEndReason.GameStopped: return "ended when the game stopped";
                        case JournalEndReason.TrackOrCarChanged: return "ended at a track or car change";
                        case JournalEndReason.EndedByDriver: return "ended by you";
                        case JournalEndReason.PluginStopped: return "ended when SimHub closed";
                        // A size-limit end is worded as a continuation rather than a stop, because
                        // the session goes on in the next one.
                        case JournalEndReason.SizeLimit: return "continued in the next session (lap limit)";
                        default: return "ended";
                    }
            }
        }

        /// <summary>
        /// An unknown identity wins over any stored name, and an empty name falls back to the key.
        /// Name("", "spa", true, "track") gives "spa", while Name("Spa", "spa", false, "track")
        /// gives "Unknown track".
        /// </summary>
        public static string Name(string name, string key, bool known, string what)
        {
            if (!known) return "Unknown " + what;
            return string.IsNullOrEmpty(name) ? key : name;
        }

        /// <summary>
        /// Builds one row of a session list. A null entry gives an empty string.
        /// </summary>
        public static string SessionLine(JournalIndexEntry e)
        {
            if (e == null) return "";
            // An unreadable entry shows only its id and problem, because none of its other fields
            // are used.
            if (!e.Readable)
                return e.SessionId + "  not readable: " + e.Problem + " (kept as it is)";
            // The typical time only appears when at least one lap counted. The state tag shows
            // only for incomplete or still-recording sessions.
            return (e.Pinned ? "[pinned] " : "")
                + e.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv)
                + "  " + Name(e.TrackName, e.Track, e.TrackKnown, "track")
                + "  /  " + Name(e.CarName, e.Car, e.CarKnown, "car")
                + "  " + e.Laps + " laps"
                + (e.CountedLaps > 0 ? ", typical " + LapTime(e.TypicalMs) : "")
                + (e.State == JournalSessionState.Incomplete ? "  [incomplete]"
                   : e.State == JournalSessionState.Open ? "  [recording]" : "");
        }

        /// <summary>
        /// Observations with the unit "passes" are dropped before Take, so max limits the shown
        /// metrics only. If every observation is "passes", the result is an empty string, not the
        /// "no measurement" text.
        /// </summary>
        public static string Metrics(CoachingEvidence e, int max)
        {
            if (e == null || e.Observations.Count == 0) return "no measurement stored";
            var parts = e.Observations
                .Where(o => o.Unit != "passes")
                .Take(max)
                .Select(Metric);
            return string.Join("; ", parts);
        }

        private static string Metric(EvidenceMetric m)
        {
            // Seconds get an explicit sign: 0.25 gives "+0.250", -0.1 gives "-0.100" and zero
            // gives "0.000". Counts round to whole numbers, and any other unit gets one decimal.
            string fmt = m.Unit == "s" ? "+0.000;-0.000;0.000"
                       : m.Unit == "passes" || m.Unit == "events" || m.Unit == "count" ? "0" : "0.0";
            // NaN or infinite values print "unavailable" instead of the runtime's own text for
            // them.
            string value = double.IsNaN(m.Value) || double.IsInfinity(m.Value) ? "unavailable"
                         : m.Value.ToString(fmt, Inv);
            return m.Name + " " + value + " " + m.Unit;
        }

        /// <summary>
        /// The support level is checked before the confidence. A confidence label is printed only
        /// when support is none of Unsupported, Insufficient or Withheld.
        /// </summary>
        public static string Confidence(CoachingEvidence e)
        {
            if (e == null) return "no evidence record";
            switch (e.Support)
            {
                case EvidenceSupport.Unsupported:
                    return "unsupported: this producer publishes no evidence yet";
                case EvidenceSupport.Insufficient:
                    return "insufficient evidence";
                case EvidenceSupport.Withheld:
                    return "advice withheld";
                default:
                    // A real label prints as its enum name with "(weakest rule)". This matches the
                    // WHY THIS LABEL section, where each rule carries its own grade.
                    return e.Confidence == EvidenceConfidence.None
                        ? "no label"
                        : e.Confidence + " (weakest rule)";
            }
        }

        /// <summary>
        /// A null record means the message never passed through the feedback queue. Otherwise each
        /// state gets a sentence saying how far delivery is known to have got.
        /// </summary>
        public static string Delivery(DeliveryRecord d)
        {
            if (d == null) return "not delivered through the feedback queue";
            // The detail in brackets is added only for the states that have a reason to show:
            // suppressed, displayed, failed, interrupted and the default hand-off.
            string detail = d.Detail.Length > 0 ? " (" + d.Detail + ")" : "";
            switch (d.State)
            {
                case FeedbackDeliveryState.Produced:
                    return "produced; what happened next was not observed";
                case FeedbackDeliveryState.Queued:
                    return "queued, never delivered";
                case FeedbackDeliveryState.Suppressed:
                    return "not delivered: suppressed" + detail;
                case FeedbackDeliveryState.Expired:
                    return "not delivered: it expired while waiting for a gap";
                case FeedbackDeliveryState.Displayed:
                    return "shown as text only, not played" + detail;
                case FeedbackDeliveryState.PlaybackStarted:
                    return Mode(d) + " started; its end was not observed";
                case FeedbackDeliveryState.PlaybackCompleted:
                    // Only a completed Speech playback counts as spoken. A completed earcon means
                    // the words were shown, and any other mode does not confirm speech.
                    return d.Mode == FeedbackDeliveryMode.Speech
                        ? "spoken: the audio output played it to the end"
                        : d.Mode == FeedbackDeliveryMode.Earcon
                            ? "earcon played; the words were shown, not spoken"
                            : "output completed; speech playback was not confirmed";
                case FeedbackDeliveryState.PlaybackFailed:
                    return "not played: " + Mode(d) + " failed" + detail;
                case FeedbackDeliveryState.PlaybackInterrupted:
                    return Mode(d) + " started but was cut off" + detail;
                default:
                    // The default covers any state not listed above and states only that the
                    // message was handed on.
                    return Mode(d) + " was handed to the audio output; whether it played is not observable" + detail;
            }
        }

        /// <summary>
        /// Any mode other than Earcon is named "speech".
        /// </summary>
        private static string Mode(DeliveryRecord d) =>
            d.Mode == FeedbackDeliveryMode.Earcon ? "earcon" : "speech";

        /// <summary>
        /// Builds the driver-facing summary in a fixed order: header, LAPS, OPPORTUNITIES, WHAT
        /// CHANGED, the comparison with earlier sessions, PRACTISE NEXT and a count of notes. A
        /// null back skips the whole comparison block. The final TrimEnd removes the trailing
        /// newline.
        /// </summary>
        public static string Debrief(JournalSession s, SessionSummary sum, ReturnView back)
        {
            var b = new StringBuilder();
            b.AppendLine(Name(s.TrackName, s.Track, s.TrackKnown, "track") + "  /  "
                + Name(s.CarName, s.Car, s.CarKnown, "car"));
            // The start time is shown both local and UTC. An incomplete session also gets its last
            // save time in UTC, since its real end is unknown.
            b.AppendLine((s.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv)
                + " (" + s.StartedUtc.ToString("yyyy-MM-dd HH:mm", Inv) + " UTC), "
                + State(s.State, s.EndReason)
                + (s.State == JournalSessionState.Incomplete
                    ? "; last saved " + s.LastUpdatedUtc.ToString("HH:mm", Inv) + " UTC" : "")));
            // An identity line appears when the driver assigned the identity or when any note
            // exists; the note text is preferred.
            if (s.IdentitySource == JournalIdentitySource.Driver || s.IdentityNote.Length > 0)
                b.AppendLine("Identity: " + (s.IdentityNote.Length > 0 ? s.IdentityNote : "assigned by you"));

            b.AppendLine("Driving " + Duration(s.DrivingMs) + ", paused " + Duration(s.PausedMs)
                + ", replay " + Duration(s.ReplayMs) + ", menus and loading " + Duration(s.OtherMs)
                + ". Physics " + (s.PhysicsEra.Length > 0 ? s.PhysicsEra : "unknown")
                + ". Conditions: " + (s.ConditionsTag.Length > 0
                    ? "\"" + s.ConditionsTag + "\" (declared by you)" : "unknown") + ".");

            if (s.ReferenceSource.Length > 0)
                b.AppendLine("Reference: " + s.ReferenceSource + ".");

            b.AppendLine();
            b.AppendLine("LAPS");
            if (sum.TotalAttempts > 0)
                b.AppendLine(sum.TotalAttempts + " retained partial attempts (separate from full laps).");
            b.AppendLine(sum.TotalLaps + " laps, " + sum.CountedLaps + " counted, "
                + sum.ExcludedLaps + " excluded" + (sum.ExclusionText.Length > 0 ? " (" + sum.ExclusionText + ")" : "") + ".");
            // Consistency is printed in seconds to three decimals, so 412 ms shows as "0.412 s".
            // Best and typical go through LapTime.
            if (sum.CountedLaps > 0)
                b.AppendLine("Typical " + LapTime(sum.TypicalMs)
                    + " (median), consistency +/- " + (sum.ConsistencyMs / 1000.0).ToString("0.000", Inv)
                    + " s (median deviation), best " + LapTime(sum.BestMs)
                    + ". Clock: " + Timing(sum.Timing) + ".");
            else
                b.AppendLine("No counted lap: typical pace and consistency are not available.");

            b.AppendLine();
            b.AppendLine("OPPORTUNITIES");
            if (sum.Opportunities.Length == 0)
                b.AppendLine("None that repeated with supporting evidence.");
            foreach (var o in sum.Opportunities)
            {
                // Each opportunity header shows its rank, its confidence label ("no label" for
                // None) and how many laps it was seen on.
                b.AppendLine(o.Rank + ". " + o.Title + "  [" + (o.Confidence == EvidenceConfidence.None ? "no label" : o.Confidence.ToString()) + ", seen " + o.Laps + "x]");
                b.AppendLine("   Measured: " + o.Measured);
                b.AppendLine("   Suggested: " + o.Action);
                // Only the latest evidence id is named; the rest are counted. Three ids give
                // "<latest> and 2 earlier".
                b.AppendLine("   Evidence: " + o.LatestEvidenceId
                    + (o.EvidenceIds.Length > 1 ? " and " + (o.EvidenceIds.Length - 1) + " earlier" : ""));
            }
            if (sum.SeenOnce.Length > 0)
                b.AppendLine("Seen once, not ranked: " + string.Join(" | ", sum.SeenOnce));
            if (sum.UnsupportedMessages > 0)
                b.AppendLine(sum.UnsupportedMessages + " other messages came from producers that publish no evidence yet (unsupported; no confidence label).");

            b.AppendLine();
            b.AppendLine("WHAT CHANGED");
            bool any = false;
            foreach (var u in sum.Units)
            {
                // Only the verdicts "faster", "slower" and "steady" are printed. Units with any
                // other verdict are skipped without a line.
                if (u.Verdict == "faster" || u.Verdict == "slower" || u.Verdict == "steady")
                {
                    any = true;
                    b.AppendLine(u.Label + ": " + u.Verdict + " over " + u.ValidPasses + " valid passes ("
                        + u.FirstHalfS.ToString("0.000", Inv) + " s to " + u.SecondHalfS.ToString("0.000", Inv)
                        + " s, spread +/- " + u.SpreadS.ToString("0.000", Inv) + " s)"
                        + (u.ExcludedPasses > 0 ? "; " + u.ExcludedPasses + " excluded: " + u.ExcludedReasons : "")
                        + (u.OtherContextPasses > 0 ? "; " + u.OtherContextPasses + " on another reference or context left out" : ""));
                }
            }
            // The 6 in this sentence is a literal. This method does not count passes; the line is
            // printed whenever no unit had one of the three verdicts.
            if (!any) b.AppendLine("No corner has " + 6 + " valid passes on one reference yet: no trend is stated.");

            // The comparison runs only when the track and car identity is known. The first
            // Comparable entry is taken as the previous session, in the order the view supplies.
            if (back != null && back.IdentityKnown)
            {
                // This session also needs counted laps, so comparable sessions with no counted lap
                // here still print the "no comparable" sentence.
                if (back.Comparable.Length > 0 && sum.CountedLaps > 0)
                {
                    var prev = back.Comparable[0].Session;
                    b.AppendLine("Against the previous comparable session ("
                        + prev.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd", Inv)
                        + "): typical " + LapTime(sum.TypicalMs) + " now, " + LapTime(prev.TypicalMs)
                        + " then; consistency +/- " + (sum.ConsistencyMs / 1000.0).ToString("0.000", Inv)
                        + " s now, +/- " + (prev.ConsistencyMs / 1000.0).ToString("0.000", Inv) + " s then.");
                }
                else
                {
                    b.AppendLine("No comparable earlier session of this track and car.");
                }
                // At most five sessions left out of the comparison are listed, each with its
                // reason.
                foreach (var n in back.NotComparable.Take(5))
                    b.AppendLine("Not compared: " + n.Session.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv) + " (" + n.Reason + ").");
                if (back.PreviousFocus.Length > 0)
                    b.AppendLine("Previous focus: " + back.PreviousFocus);
            }
            else if (back != null)
            {
                b.AppendLine("Track or car unknown: this session is not compared with any other.");
            }

            b.AppendLine();
            b.AppendLine("PRACTISE NEXT");
            // A stored focus wins, then the top-ranked opportunity's title and action, then a
            // fixed fallback.
            b.AppendLine(s.Focus.Length > 0 ? s.Focus
                : sum.Opportunities.Length > 0 ? sum.Opportunities[0].Title + ": " + sum.Opportunities[0].Action
                : "Nothing supported yet: drive more clean laps on one reference.");

            if (s.Annotations.Count > 0)
            {
                b.AppendLine();
                b.AppendLine(s.Annotations.Count + " note(s) attached by other features.");
            }
            return b.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds a fixed-width lap table using padding in the format string, so the columns line
        /// up under the header in a monospaced view.
        /// </summary>
        public static string LapTable(JournalSession s)
        {
            var b = new StringBuilder();
            b.AppendLine("Lap   Time        Clock         Counted  Notes");
            foreach (var l in s.Laps)
                b.AppendLine(string.Format(Inv, "{0,-5} {1,-11} {2,-13} {3,-8} {4}",
                    l.LapNumber, LapTime(l.LapTimeMs), l.TimeSource,
                    l.Clean && l.TimingClass != LapTimingClass.Unresolved ? "yes" : "no",
                    string.Join("; ", new[] { l.Exclusion, l.Events }.Where(t => !string.IsNullOrEmpty(t)))));
            return b.ToString().TrimEnd();
        }

        /// <summary>
        /// A negative excluded count is shown as "not recorded" rather than a number, and reasons
        /// are added only when present.
        /// </summary>
        public static string PassesLine(CoachingEvidence e) =>
            "  Passes used: " + e.EligibleCount
            + ", excluded: " + (e.ExcludedCount < 0 ? "not recorded" : e.ExcludedCount.ToString(Inv))
            + (e.ExcludedReasons.Length > 0 ? " (" + e.ExcludedReasons + ")" : "");

        /// <summary>
        /// Builds the full report for one evidence record: header, MEASURED, INTERPRETATION,
        /// SUGGESTED and WHY THIS LABEL. DELIVERY and the per-lap attempts follow when a session is
        /// given. A null record gives an empty string.
        /// </summary>
        public static string EvidenceDetail(JournalSession s, CoachingEvidence e)
        {
            if (e == null) return "";
            var b = new StringBuilder();
            b.AppendLine(e.Producer + (e.UnitLabel.Length > 0 ? ", " + e.UnitLabel : "") + ", " + e.Topic
                + "  [" + Confidence(e) + "]");
            b.AppendLine("Evidence " + e.EvidenceId + ", recorded "
                + e.RecordedUtc.ToString("yyyy-MM-dd HH:mm:ss", Inv) + " UTC, rules v" + e.RuleVersion);
            b.AppendLine();

            b.AppendLine("MEASURED");
            if (e.Observations.Count == 0) b.AppendLine("Nothing stored.");
            foreach (var m in e.Observations) b.AppendLine("  " + Metric(m));
            foreach (var m in e.ReferenceObservations) b.AppendLine("  Reference " + Metric(m));
            foreach (var m in e.DecisionParameters) b.AppendLine("  Decision threshold " + Metric(m));
            foreach (var m in e.DecisionStatistics) b.AppendLine("  Evaluated " + Metric(m));
            // A baseline evidence id is preferred. The source feedback id is shown only when no
            // evidence id exists and the feedback id is positive.
            if (e.BaselineEvidenceId.Length > 0)
                b.AppendLine("  Baseline evidence: " + e.BaselineEvidenceId);
            else if (e.BaselineFeedbackId > 0L)
                b.AppendLine("  Baseline source feedback: " + e.BaselineFeedbackId
                    + " (evidence link unavailable; frozen baseline sources below)");
            b.AppendLine(PassesLine(e));
            // Each stored source lap or partial attempt is listed with whether it was used, its
            // exclusion and group, then its own metrics. The heading marks the window as
            // incomplete when WindowComplete is false.
            if (e.Samples.Count > 0)
            {
                b.AppendLine("  Stored comparison sources" + (e.WindowComplete ? ":" : " (incomplete):"));
                foreach (var smp in e.Samples)
                {
                    b.AppendLine("    " + smp.SourceLapId
                        + (smp.JournalLapId.Length > 0 ? " [" + smp.JournalLapId + "]" : "")
                        + (smp.PartialAttempt ? " partial attempt" : " lap")
                        + ": " + (smp.Eligible ? "used" : "excluded: " + smp.Exclusion)
                        + (smp.Group.Length > 0 ? " (" + smp.Group + ")" : ""));
                    foreach (var mm in smp.Observations) b.AppendLine("      " + Metric(mm));
                    foreach (var mm in smp.ReferenceObservations) b.AppendLine("      Reference " + Metric(mm));
                }
            }
            else b.AppendLine("  Exact source window not recorded by this producer/version.");
            // The window line appears when either end is set. With only the last id it reads "up
            // to X"; with only the first, the text after "to" stays empty.
            if (e.WindowFirstLapId.Length > 0 || e.WindowLastLapId.Length > 0)
                b.AppendLine("  Window: " + (e.WindowFirstLapId.Length > 0 ? e.WindowFirstLapId + " to " : "up to ")
                    + e.WindowLastLapId);
            b.AppendLine("  Reference: " + (e.ReferenceSource.Length > 0 ? e.ReferenceSource : "none")
                + (e.ReferenceId.Length > 0 ? " [" + e.ReferenceId + "]" : ""));
            if (e.ContextId.Length > 0) b.AppendLine("  Context: " + e.ContextId);
            b.AppendLine();

            b.AppendLine("INTERPRETATION");
            b.AppendLine("  " + (e.Interpretation.Length > 0 ? e.Interpretation : "None."));
            if (e.WithheldReason.Length > 0)
                b.AppendLine("  Not given as advice: " + e.WithheldReason);
            b.AppendLine();

            b.AppendLine("SUGGESTED");
            b.AppendLine("  " + (e.SuggestedAction.Length > 0 ? e.SuggestedAction : "Nothing."));
            b.AppendLine();

            b.AppendLine("WHY THIS LABEL");
            if (e.Rules.Count == 0) b.AppendLine("  No rule applies: no label.");
            foreach (var r in e.Rules)
                b.AppendLine("  " + r.Name + ": " + (r.Grade == EvidenceConfidence.None ? "not met" : r.Grade.ToString()) + " - " + r.Detail);
            if (e.Availability.Length > 0) b.AppendLine("  Unknown: " + e.Availability);

            // DELIVERY and the attempt list need the session, so they are skipped when s is null;
            // Export always passes one.
            if (s != null)
            {
                b.AppendLine();
                b.AppendLine("DELIVERY");
                // Every message that cited this evidence.
                var msgs = s.Deliveries.Where(d => d.EvidenceId == e.EvidenceId).ToList();
                if (msgs.Count == 0) b.AppendLine("  No message was recorded for this entry.");
                foreach (var d in msgs)
                    b.AppendLine("  \"" + d.Text + "\": " + Delivery(d) + "  [" + d.History + "]");

                // And what the unit did on every lap of the session.
                var ev = s.FindLap(e.LapId);
                if (ev != null)
                {
                    var here = ev.Units.FirstOrDefault(u => u.UnitId == e.UnitId);
                    b.AppendLine();
                    b.AppendLine("ATTEMPTS OF " + (e.UnitLabel.Length > 0 ? e.UnitLabel : "THIS LAP"));
                    foreach (var l in s.Laps)
                    {
                        // Laps that stored no pass for this unit are left out of the list.
                        var up = l.Units.FirstOrDefault(u => u.UnitId == e.UnitId);
                        if (up == null) continue;
                        b.AppendLine("  Lap " + l.LapNumber + ": "
                            + (up.Valid ? up.TimeS.ToString("0.000", Inv) + " s"
                                        : "excluded (" + up.Exclusion + ")")
                            + (l.ContextId != ev.ContextId || l.ReferenceId != ev.ReferenceId
                                ? "  [other reference or context: not comparable]" : ""));
                    }
                    // This note checks the evidence lap itself, so it can print after a list that
                    // still shows other laps.
                    if (here == null) b.AppendLine("  No per-corner passes stored for this lap.");
                }
            }
            return b.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds the complete export: header and provenance, the Debrief, every lap, the settings
        /// taken at the start, each evidence report separated by "----", all messages and the
        /// notes. Unlike the other builders, the result is not trimmed.
        /// </summary>
        public static string Export(JournalSession s, SessionSummary sum, ReturnView back)
        {
            var b = new StringBuilder();
            b.AppendLine("SyvoNor session journal export");
            b.AppendLine("Session " + s.SessionId + ", plugin " + s.PluginVersion + ", schema " + s.SchemaVersion);
            // A missing provenance falls back to a new default instance, so the line is always
            // written.
            b.AppendLine((s.Provenance ?? new BuildProvenance()).ToString());
            b.AppendLine();
            b.AppendLine(Debrief(s, sum, back));

            b.AppendLine().AppendLine("ALL LAPS").AppendLine(LapTable(s));

            b.AppendLine().AppendLine("SETTINGS AT THE START");
            foreach (var kv in s.Settings) b.AppendLine("  " + kv.Key + " = " + kv.Value);

            b.AppendLine().AppendLine("EVIDENCE");
            foreach (var e in s.Evidence)
                b.AppendLine(EvidenceDetail(s, e)).AppendLine("----");

            b.AppendLine().AppendLine("MESSAGES");
            foreach (var d in s.Deliveries)
                b.AppendLine("  Lap " + d.LapNumber + " \"" + d.Text + "\": " + Delivery(d)
                    + (d.EvidenceId.Length == 0 ? "  [unsupported producer: no evidence]" : ""));

            if (s.Annotations.Count > 0)
            {
                b.AppendLine().AppendLine("NOTES");
                foreach (var a in s.Annotations)
                    b.AppendLine("  " + a.CreatedUtc.ToString("HH:mm:ss", Inv) + " " + a.Kind + " (" + a.Source + ")"
                        + (a.LapId.Length > 0 ? " " + a.LapId : "")
                        + (a.CornerId >= 0 ? " T" + a.CornerId : "") + ": " + a.Text);
            }
            return b.ToString();
        }
    }

    /// <summary>
    /// Holds the fields of one lap as a plain field bag. Unset identity fields start as "unknown"
    /// and "car-unknown", and a lap time of -1 means no time, which LapTime shows as "-".
    /// </summary>
    public sealed class JournalLapInput
    {
        public int SessionOrdinal, LapNumber;
        public DateTime RecordedUtc;
        public int LapTimeMs = -1;
        public LapTimeSource TimeSource;
        public string Track = "unknown", TrackName = "", Car = "car-unknown", CarName = "";
        public string PhysicsEra = "", ContextId = "", ReferenceId = "", ReferenceSource = "";
        public string SourceLapId = "", SourceAttemptId = "", AttemptEnd = "";
        public string GameContext = "", SegmentContextId = "";
        public LapFlags Flags;
        public string Events = "";
        public List<JournalUnitPass> Units = new List<JournalUnitPass>();
    }

    /// <summary>
    /// Holds a status snapshot as settable properties. Best, typical and consistency start at -1
    /// for "not available", and the strings start empty rather than null.
    /// </summary>
    public sealed class JournalStatus
    {
        public bool Enabled { get; set; }
        public string State { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string LastError { get; set; } = "";
        public int Laps { get; set; }
        public int CountedLaps { get; set; }
        public int BestMs { get; set; } = -1;
        public int TypicalMs { get; set; } = -1;
        public int ConsistencyMs { get; set; } = -1;
        public string Timing { get; set; } = "";
        public string TopOpportunity { get; set; } = "";
        public string PreviousFocus { get; set; } = "";
        public int ComparableSessions { get; set; }
        public int SessionCount { get; set; }
    }
}
