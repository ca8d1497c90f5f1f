/*
 * Turns a cue marker event into display and export texts, and measures recorded frames into the
 * event's key/value list. ListLine, Review and Preview share the What, Capture and Name helpers.
 * Preview embeds the full Export text after a short description of the files written. Quality and
 * BrakeOutcome write through CueMarkerEvent.Set, and Review later shows the outcome.* keys that
 * BrakeOutcome wrote. All numbers and dates use the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>Texts of a cue marker: the list line, the review, the export file and its preview.</summary>
    public static class CueMarkerText
    {
        /// <summary>
        /// Invariant culture keeps digits, separators and date formats the same whatever the PC's
        /// locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The export's summary file: '#' comment lines, then the marker's shareable
        /// fields as key=value lines (the capture's cuemarker.* block) plus the driver's category and note.</summary>
        public static string Export(CueMarkerEvent ev, bool hasCapture)
        {
            var b = new StringBuilder();
            b.Append("# SyvoNor cue marker ").Append(ev.MarkerId).Append(". A driver's report, not proof of a defect.\n");
            b.Append("# ").Append(What(ev)).Append(": ").Append(ev.AssociationReason).Append('\n');
            // The capture file beside the summary is named only when one is being written.
            b.Append("# Telemetry: ").Append(hasCapture ? ev.MarkerId + CueMarkerStore.CaptureExtension + " beside this file, " : "").Append(Capture(ev)).Append('\n');
            // The shareable pairs come first, then category and note. Every value goes through
            // CueMarkerStore.OneLine before it is written.
            foreach (var kv in CueMarkerStore.Shareable(ev)) Line(b, kv.Key, kv.Value);
            Line(b, "category", ev.Category.ToString());
            Line(b, "note", ev.Note);
            return b.ToString();
        }

        public static string ListLine(CueMarkerEvent ev)
        {
            // A marker that could not be read gets only its id and problem, with none of the
            // fields below.
            if (!ev.Readable) return ev.MarkerId + "  not readable: " + ev.Problem + " (kept as it is)";
            // Creation time is shown in local time. Corner, category and frame count appear only
            // when set: id 0 or more, not Unsorted, more than 0 frames.
            return (ev.Pinned ? "[pinned] " : "")
                + ev.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", Inv)
                + "  " + Name(ev.TrackName, ev.Track) + "  lap " + ev.LapNumber.ToString(Inv)
                + (ev.CornerId >= 0 ? ", corner " + ev.CornerId.ToString(Inv) : "")
                + "  " + What(ev)
                + (ev.Category != CueMarkerCategory.Unsorted ? "  [" + ev.Category + "]" : "")
                + (ev.Frames > 0 ? "  " + ev.Frames.ToString(Inv) + " frames" : "");
        }

        public static string Review(CueMarkerEvent ev)
        {
            if (!ev.Readable)
                return "Marker " + ev.MarkerId + " cannot be read: " + ev.Problem + ". It is never removed automatically; you can delete it.";
            var b = new StringBuilder();
            b.Append("Marker ").Append(ev.MarkerId).Append(ev.Pinned ? " (pinned)" : "").Append(", pressed ")
             .Append(ev.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", Inv)).Append('\n');
            b.Append("Track: ").Append(Name(ev.TrackName, ev.Track)).Append("  Car: ").Append(Name(ev.CarName, ev.Car)).Append('\n');
            b.Append("Lap ").Append(ev.LapNumber.ToString(Inv))
             .Append(ev.CornerId >= 0 ? ", corner " + ev.CornerId.ToString(Inv) : ", no corner")
             .Append(double.IsNaN(ev.LapDistanceM) ? ", position on the lap unknown" : ", " + CueMarkerMeasure.Num(ev.LapDistanceM, "0") + " m into the lap").Append('\n');
            b.Append("Cue: ").Append(What(ev)).Append(ev.AssociationReason.Length > 0 ? " (" + ev.AssociationReason + ")" : "").Append('\n');
            if (ev.MessageKey.Length > 0) b.Append("Message: ").Append(ev.MessageKey).Append('\n');
            b.Append("Telemetry: ").Append(Capture(ev)).Append('\n');
            // Only keys starting with "outcome." are listed, compared ordinally, in the order they
            // were set.
            foreach (var kv in ev.Values)
                if (kv.Key.StartsWith("outcome.", StringComparison.Ordinal)) b.Append(kv.Key).Append(": ").Append(kv.Value).Append('\n');
            b.Append("Category: ").Append(ev.Category.ToString()).Append(ev.Note.Length > 0 ? ", note: " + ev.Note : "").Append('\n');
            if (ev.JournalSessionId.Length > 0) b.Append("Journal: noted in session ").Append(ev.JournalSessionId).Append('\n');
            b.Append("A driver's report, not proof of a defect.");
            return b.ToString();
        }

        /// <summary>What an export of <paramref name="ev"/> writes, with the summary file's text.</summary>
        public static string Preview(CueMarkerEvent ev, bool hasCapture)
        {
            // The text names the export folder and files, then appends exactly what Export would
            // write.
            return "An export writes to cue-markers/exports/" + ev.MarkerId + "/: " + ev.MarkerId + ".txt"
                + (hasCapture ? " and " + ev.MarkerId + CueMarkerStore.CaptureExtension + " (the recorded telemetry)" : "")
                + ". Values about this PC (local.*) are left out.\n\n" + Export(ev, hasCapture);
        }

        private static string What(CueMarkerEvent ev)
        {
            // Attributed markers show their cue label, Ambiguous ones a fixed phrase, and every
            // other kind "no recent cue".
            return ev.Association == CueAssociationKind.Attributed ? ev.CueLabel
                : ev.Association == CueAssociationKind.Ambiguous ? "several cues nearby" : "no recent cue";
        }

        private static string Capture(CueMarkerEvent ev)
        {
            // Buffered shows the frame count and SaveFailed a failure phrase; any other capture
            // state reads "none". Truncation and capture problem are appended when present.
            string text = ev.Capture == CueMarkerCapture.Buffered ? ev.Frames.ToString(Inv) + " frames recorded"
                : ev.Capture == CueMarkerCapture.SaveFailed ? "the recorded frames could not be saved" : "none";
            if (ev.Truncated) text += ", cut short: " + ev.TruncatedReason;
            return ev.CaptureProblem.Length > 0 ? text + " (" + ev.CaptureProblem + ")" : text;
        }

        /// <summary>
        /// Falls back to the raw key when the display name is null or empty.
        /// </summary>
        private static string Name(string name, string key) { return string.IsNullOrEmpty(name) ? key : name; }

        private static void Line(StringBuilder b, string key, string value)
        { b.Append(key).Append('=').Append(CueMarkerStore.OneLine(value)).Append('\n'); }
    }

    /// <summary>Measurements written into a marker from its recorded frames.</summary>
    public static class CueMarkerMeasure
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Invariant digits in <paramref name="format"/>; empty for NaN/Infinity.</summary>
        public static string Num(double v, string format)
        { return double.IsNaN(v) || double.IsInfinity(v) ? "" : v.ToString(format, Inv); }

        /// <summary>The single channels of <paramref name="channels"/>, comma separated.</summary>
        public static string Names(TelemetryChannels channels)
        {
            if (channels == TelemetryChannels.None) return "none";
            var names = new List<string>();
            // Tests each of the 64 single bits. A set bit with no enum name is written as "bitN",
            // so a mask with bit 40 undefined ends in ",bit40".
            for (int bit = 0; bit < 64; bit++)
            {
                var c = (TelemetryChannels)(1ul << bit);
                if ((channels & c) != 0) names.Add(Enum.IsDefined(typeof(TelemetryChannels), c) ? c.ToString() : "bit" + bit.ToString(Inv));
            }
            return string.Join(",", names);
        }

        /// <summary>How complete and regular the recorded frames are around the press.</summary>
        public static void Quality(CueMarkerEvent ev, TelemetryFrame[] frames, int count, double pressWallMs)
        {
            // Expects count of 1 or more, since frames[0] and frames[count - 1] are read. The
            // array has at least one slot so one frame still works, and the median is taken only
            // from count - 1 real steps.
            var steps = new double[Math.Max(1, count - 1)];
            double longest = 0;
            int duplicates = 0, paused = 0;
            for (int i = 0; i < count; i++)
            {
                if (frames[i].Paused) paused++;
                if (i == 0) continue;
                steps[i - 1] = frames[i].TimestampMs - frames[i - 1].TimestampMs;
                longest = Math.Max(longest, steps[i - 1]);
                // A frame counts as a duplicate only when it carries the PacketId channel and
                // repeats the previous frame's packet id.
                if ((frames[i].Channels & TelemetryChannels.PacketId) != 0 && frames[i].PacketId == frames[i - 1].PacketId) duplicates++;
            }
            ev.Set("quality.frames", count.ToString(Inv));
            // Seconds of recording before and after the press. For example, a first frame 3000 ms
            // before the press gives "3.00".
            ev.Set("quality.beforePressS", Num((pressWallMs - frames[0].TimestampMs) / 1000.0, "0.00"));
            ev.Set("quality.afterPressS", Num((frames[count - 1].TimestampMs - pressWallMs) / 1000.0, "0.00"));
            ev.Set("quality.medianStepMs", count > 1 ? Num(Signal.Median(steps, count - 1), "0.0") : "");
            ev.Set("quality.longestGapMs", Num(longest, "0.0"));
            ev.Set("quality.duplicateFrames", duplicates.ToString(Inv));
            ev.Set("quality.pausedFrames", paused.ToString(Inv));
        }

        /// <summary>Where the driver's brake onset (pedal crossing <paramref name="onsetPct"/>) nearest the long
        /// beep of the chosen countdown lies: time after the beep and metres past the target (positive = late).</summary>
        public static void BrakeOutcome(CueMarkerEvent ev, CueRecord cue, TelemetryFrame[] frames, int count, double onsetPct)
        {
            // Only brake countdown cues are measured. Any other cue leaves the event unchanged.
            if (cue == null || cue.Kind != CueRecord.KindBeep) return;
            if (double.IsNaN(cue.LongWallMs)) { ev.Set("outcome.brake", "not measured: the long beep had not sounded at the press"); return; }
            int onset = -1;
            // Onset is a rising crossing of onsetPct between two frames. Of several crossings, the
            // one nearest the long beep wins, and the earlier one is kept on a tie. For example,
            // crossings at 200 ms before and 150 ms after the beep pick the later one.
            for (int i = 1; i < count; i++)
                if (frames[i - 1].BrakePct < onsetPct && frames[i].BrakePct >= onsetPct
                    && (onset < 0 || Math.Abs(frames[i].TimestampMs - cue.LongWallMs) < Math.Abs(frames[onset].TimestampMs - cue.LongWallMs)))
                    onset = i;
            if (onset < 0) { ev.Set("outcome.brake", "no brake onset (" + Num(onsetPct, "0") + " % pedal) in the recorded frames"); return; }
            ev.Set("outcome.brakeOnsetPct", Num(onsetPct, "0"));
            ev.Set("outcome.brakeOnsetAfterLongS", Num((frames[onset].TimestampMs - cue.LongWallMs) / 1000.0, "0.00"));
            ev.Set("outcome.speedAtBrakeOnsetKmh", Num(frames[onset].SpeedMs * 3.6, "0.0"));
            // Time and speed at onset are kept, but the distance needs the long beep inside the
            // recorded span. Otherwise the method stops here.
            if (cue.LongWallMs < frames[0].TimestampMs || cue.LongWallMs > frames[count - 1].TimestampMs) return;
            // Distance driven from the long beep to the onset, from the recorded speed.
            int atLong = 0;
            while (atLong < count - 1 && frames[atLong].TimestampMs < cue.LongWallMs) atLong++;
            double metres = 0;
            // Trapezoid integration of speed between the beep frame and the onset frame, in either
            // order. For example, 1/60 s at 30 and 31 m/s adds about 0.51 m.
            for (int i = Math.Min(atLong, onset) + 1; i <= Math.Max(atLong, onset); i++)
                metres += (frames[i].TimestampMs - frames[i - 1].TimestampMs) / 1000.0 * (frames[i].SpeedMs + frames[i - 1].SpeedMs) / 2.0;
            // The onset lies after the beep when its frame is at or past atLong, so the metres are
            // added. Otherwise they are subtracted. The result is wrapped to the cue's lap length,
            // so 3990 m plus 20 m on a 4000 m lap is 10 m.
            double onsetS = CornerGeometry.Wrap(cue.LongLapS + (onset >= atLong ? metres : -metres), cue.LapLengthM);
            ev.Set("outcome.brakeOnsetLapDistanceM", Num(onsetS, "0.0"));
            ev.Set("outcome.brakeOnsetPastTargetM", Num(CornerGeometry.SignedDelta(cue.TargetS, onsetS, cue.LapLengthM), "0.0"));
        }
    }
}
