/*
 * Keeps a bounded, per-epoch log of the brake countdowns and coaching messages that reached the
 * driver, and uses it to work out which cue a driver's press referred to. CueHistory folds each
 * countdown beep, and each lifecycle event of a coaching message, into a single CueRecord per cue.
 * Snapshot copies one epoch's records so they can be stored with a press. CueAttribution.Resolve
 * then reads that copy and picks the cue the press most likely meant. FrameRing holds the latest
 * telemetry frames, tagged with the same epoch counter, so the frames around a press can be copied
 * out alongside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyvoNor.Core
{
    /// <summary>Bounded history of the cues that reached the driver: one record per brake countdown
    /// (Short, Short, Long) and per coaching message, as in <see cref="DashboardCueEvents"/>. Frame thread only.</summary>
    public sealed class CueHistory
    {
        /// <summary>
        /// The limit covers all epochs together, so records from an older epoch are the first to be
        /// dropped as new ones arrive.
        /// </summary>
        public const int Capacity = 32;

        private sealed class Entry
        {
            public CueRecord Record;
            /// <summary>
            /// Target stays -1 for message entries. Shorts, Beeps and Muted count the beeps already
            /// folded into this countdown.
            /// </summary>
            public int Epoch, Target = -1, Shorts, Beeps, Muted;
            public long MessageId;
        }

        /// <summary>
        /// Kept oldest first, because Add evicts from the front and Snapshot returns records in
        /// this order.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();

        public void Clear() { _entries.Clear(); }

        public void AddBeep(Cue cue, bool muted, FrameContext ctx, int epoch)
        {
            int target = Target(cue, ctx);
            // The scheduler moves on to the next target in the frame the Long sounds: a Long ends the countdown whose Shorts played.
            var e = _entries.LastOrDefault(x => x.Record.Kind == CueRecord.KindBeep && x.Epoch == epoch
                && (x.Target == target || cue == Cue.Long && x.Shorts > 0) && x.Record.LapNumber == ctx.LapNumber
                && double.IsNaN(x.Record.LongWallMs) && (cue == Cue.Long || x.Shorts < 2));
            // A new countdown record starts when no open one matches. That happens after a Long
            // has sounded, after two Shorts when another Short arrives, on a new lap, for a
            // different target, or in a new epoch.
            if (e == null)
            {
                // Only a Long can carry a target other than the current onset index, and in that
                // case it reads the ended point's distance from the reference.
                var r = new CueRecord
                {
                    Kind = CueRecord.KindBeep,
                    Label = target >= 0 ? "Brake point " + (target + 1).ToString(CultureInfo.InvariantCulture) + " countdown" : "Brake countdown",
                    LapNumber = ctx.LapNumber,
                    CornerId = ctx.CornerId,
                    TargetS = target == ctx.CueOnsetIndex ? ctx.CueTargetS : ctx.CueReference.OnsetDistances[target],
                    AudioLeadMs = ctx.AudioLeadS * 1000.0,
                    FirstWallMs = ctx.WallTimeMs,
                };
                var refLap = ctx.CueReference;
                // AnchorS, Mode and LapLengthM are filled only when the target is a valid index
                // into the reference's onset table.
                if (refLap != null && target >= 0 && target < refLap.OnsetDistances.Length)
                {
                    r.AnchorS = refLap.OnsetDistances[target];
                    r.Mode = refLap.OnsetModes[target].ToString();
                    r.LapLengthM = refLap.LapLength;
                }
                e = new Entry { Record = r, Epoch = epoch, Target = target };
                Add(e);
            }
            var rec = e.Record;
            double now = ctx.WallTimeMs;
            rec.LastWallMs = now;
            if (cue == Cue.Short)
            {
                // The first Short sets Short1WallMs. Any later Short in the same countdown sets
                // Short2WallMs.
                if (e.Shorts == 0) rec.Short1WallMs = now; else rec.Short2WallMs = now;
                e.Shorts++;
            }
            else
            {
                rec.LongWallMs = now;
                rec.LongSimMs = ctx.SimTimeMs;
                // LongLapS is NaN when the car could not be located on the lap in this frame.
                rec.LongLapS = ctx.Location.Found ? ctx.Location.S : double.NaN;
                rec.SpeedAtLongMs = ctx.Frame.SpeedMs;
            }
            e.Beeps++;
            if (muted) e.Muted++;
            // Example: Short and Short played, then the Long muted, gives Beeps 3 and Muted 1. The
            // record is Requested with "partly muted". It becomes NotPlayed only when all 3 beeps
            // were muted.
            rec.Audio = e.Muted == e.Beeps ? CueAudioState.NotPlayed : CueAudioState.Requested;
            rec.AudioDetail = e.Muted == 0 ? "" : e.Muted == e.Beeps ? "brake cues muted" : "partly muted";
        }

        /// <summary>The brake point a beep of this frame belongs to. Unless it stays done (stage 3), the scheduler
        /// has moved on to the next target in the frame the Long sounds: the Long belongs to the one it ended.</summary>
        public static int Target(Cue cue, FrameContext ctx)
        {
            int n = ctx.CueReference != null ? ctx.CueReference.OnsetDistances.Length : 0;
            // Example: 5 onsets and the scheduler already at index 0 when the Long sounds. The
            // Long is assigned to (0 - 1 + 5) % 5 = 4, the last point of the lap.
            return cue == Cue.Long && ctx.CueStage != AudioCueStage.Passed && ctx.CueOnsetIndex >= 0 && n > 0 ? (ctx.CueOnsetIndex - 1 + n) % n : ctx.CueOnsetIndex;
        }

        public void AddFeedback(FeedbackLifecycleEvent ev, FrameContext ctx, int epoch)
        {
            var m = ev?.Message;
            // Only coaching messages are recorded, and keys starting with "test:" are skipped.
            if (m == null || !m.Coaching || m.Key.StartsWith("test:", StringComparison.Ordinal)) return;
            // Each message id has a single entry per epoch, and later lifecycle events of that
            // message update it in place.
            var e = _entries.FirstOrDefault(x => x.MessageId == m.Id && x.Epoch == epoch);
            if (e == null)
            {
                // The label prefers the display text, while Text prefers the spoken text. Each
                // falls back to the other one.
                string text = m.DisplayText.Length > 0 ? m.DisplayText : m.SpokenText;
                e = new Entry
                {
                    Epoch = epoch,
                    MessageId = m.Id,
                    Record = new CueRecord
                    {
                        Kind = CueKind.Message,
                        Label = text.Length > 0 ? text : m.Key,
                        MessageKey = m.Key,
                        Topic = m.Topic.ToString(),
                        Text = m.SpokenText.Length > 0 ? m.SpokenText : m.DisplayText,
                        LapNumber = m.LapNumber,
                        CornerId = m.CornerId,
                        FirstWallMs = ev.WallMs,
                    },
                };
                Add(e);
            }
            var rec = e.Record;
            rec.LastWallMs = ev.WallMs;
            // A final outcome stays, as on the dashboard.
            if (rec.Audio == CueAudioState.Delivered || rec.Audio == CueAudioState.Failed || rec.Audio == CueAudioState.NotPlayed) return;
            switch (ev.State)
            {
                case FeedbackDeliveryState.Produced:
                case FeedbackDeliveryState.Queued: rec.Audio = CueAudioState.Scheduled; break;
                case FeedbackDeliveryState.PlaybackStarted: rec.Audio = CueAudioState.Requested; break;
                case FeedbackDeliveryState.PlaybackCompleted: rec.Audio = CueAudioState.Delivered; break;
                // An interrupted playback counts as delivered, with "interrupted" recorded as its
                // detail.
                case FeedbackDeliveryState.PlaybackInterrupted: rec.Audio = CueAudioState.Delivered; rec.AudioDetail = "interrupted"; break;
                case FeedbackDeliveryState.PlaybackFailed: rec.Audio = CueAudioState.Failed; rec.AudioDetail = ev.Detail; break;
                case FeedbackDeliveryState.PlaybackUnobserved: rec.Audio = CueAudioState.Unknown; rec.AudioDetail = "end of playback not observed"; break;
                // Any other state, including Displayed, means the message was not spoken.
                default: rec.Audio = CueAudioState.NotPlayed; rec.AudioDetail = ev.State == FeedbackDeliveryState.Displayed ? "shown, not spoken" : ev.State.ToString(); break;
            }
            // When no state gave a detail, the delivery mode is used instead, unless the mode is
            // None.
            if (rec.AudioDetail.Length == 0 && ev.Mode != FeedbackDeliveryMode.None) rec.AudioDetail = ev.Mode.ToString();
        }

        /// <summary>Copies of the records of <paramref name="epoch"/>, oldest first; later frames cannot change them.</summary>
        public CueRecord[] Snapshot(int epoch)
        {
            // The copies are taken so that the records a press stored are not changed by later
            // AddBeep or AddFeedback calls.
            return _entries.Where(e => e.Epoch == epoch).Select(e => e.Record.Copy()).ToArray();
        }

        private void Add(Entry e)
        {
            _entries.Add(e);
            // Removing a single entry is enough, because entries are added one at a time.
            if (_entries.Count > Capacity) _entries.RemoveAt(0);
        }
    }

    /// <summary>Decides which recent cue a press was about: the newest cue that played within the
    /// window, unless another one ended close to it.</summary>
    public static class CueAttribution
    {
        private const double WindowS = 10.0;
        private const double AmbiguousGapS = 2.0;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static CueAssociation Resolve(CueRecord[] snapshot, double pressWallMs)
        {
            // Records first heard after the press are left out. The rest are sorted with the most
            // recently ended first.
            var started = (snapshot ?? new CueRecord[0]).Where(c => c.FirstWallMs <= pressWallMs)
                .OrderByDescending(c => c.LastWallMs).ToArray();
            // A negative difference, meaning the cue was still going after the press, also passes
            // the 10 s window.
            var candidates = started.Where(c => pressWallMs - c.LastWallMs <= WindowS * 1000.0).ToArray();
            var played = candidates.Where(Played).ToArray();
            var result = new CueAssociation { Candidates = candidates };
            string window = WindowS.ToString("0", Inv) + " s";
            if (played.Length == 0)
            {
                result.Kind = CueAssociationKind.Unknown;
                result.Reason = candidates.Length > 0
                    ? "the cues within " + window + " before the press did not play (muted or failed)"
                    : "no cue played within " + window + " before the press";
                // StaleAgeS gives the age of the newest played cue that lies outside the window,
                // when there is one.
                var last = started.FirstOrDefault(c => Played(c) && !candidates.Contains(c));
                if (last != null) result.StaleAgeS = (pressWallMs - last.LastWallMs) / 1000.0;
                return result;
            }
            var newest = played[0];
            string ended = Age(pressWallMs - newest.LastWallMs);
            // Example: the newest played cue ended 1.0 s before the press and the next one 2.5 s
            // before. The 1.5 s gap is within 2 s, so the result is Ambiguous and has no Primary.
            if (played.Length > 1 && newest.LastWallMs - played[1].LastWallMs <= AmbiguousGapS * 1000.0)
            {
                result.Kind = CueAssociationKind.Ambiguous;
                // The count includes the newest cue itself.
                result.Reason = played.Count(c => newest.LastWallMs - c.LastWallMs <= AmbiguousGapS * 1000.0).ToString(Inv)
                    + " cues ended within " + AmbiguousGapS.ToString("0", Inv) + " s of each other, the last " + ended;
                return result;
            }
            result.Kind = CueAssociationKind.Attributed;
            result.Primary = newest;
            result.Reason = "the last cue that played, " + ended
                + (played.Length > 1 ? "; the one before ended " + Age(pressWallMs - played[1].LastWallMs) : "; no other cue within " + window);
            return result;
        }

        /// <summary>
        /// Scheduled, Requested, Delivered and Unknown all count as played.
        /// </summary>
        private static bool Played(CueRecord c) { return c.Audio != CueAudioState.NotPlayed && c.Audio != CueAudioState.Failed; }

        private static string Age(double ms)
        {
            // A negative age means the cue's last event came after the press.
            return ms >= 0 ? (ms / 1000.0).ToString("0.0", Inv) + " s before the press" : "still playing at the press";
        }
    }

    /// <summary>Fixed-size ring of the most recent frames, each tagged with its context counter.</summary>
    public sealed class FrameRing
    {
        private readonly TelemetryFrame[] _frames;
        private readonly int[] _epochs;
        /// <summary>
        /// _next is the slot the next Add writes to. _count grows up to the capacity and then stays
        /// there.
        /// </summary>
        private int _next, _count;

        public FrameRing(int capacity)
        {
            _frames = new TelemetryFrame[capacity];
            _epochs = new int[capacity];
        }

        public void Add(TelemetryFrame frame, int epoch)
        {
            _frames[_next] = frame;
            _epochs[_next] = epoch;
            _next = (_next + 1) % _frames.Length;
            if (_count < _frames.Length) _count++;
        }

        /// <summary>Copies the frames of <paramref name="epoch"/> from <paramref name="fromWallMs"/> on, oldest
        /// first; <paramref name="cutShort"/> is true when the ring does not reach back that far (or
        /// <paramref name="target"/> is too small and the oldest were left out).</summary>
        public int CopyTo(TelemetryFrame[] target, int epoch, double fromWallMs, out bool cutShort)
        {
            // Index of the oldest stored frame. Example: capacity 8, _next 3 and _count 8 gives
            // start 3.
            int start = (_next - _count + _frames.Length) % _frames.Length;
            bool reached = false;
            int eligible = 0;
            for (int k = 0; k < _count; k++)
            {
                int i = (start + k) % _frames.Length;
                if (_epochs[i] != epoch) continue;
                // A frame exactly at fromWallMs counts both as reaching back far enough and as
                // eligible to copy.
                if (_frames[i].TimestampMs <= fromWallMs) reached = true;
                if (_frames[i].TimestampMs >= fromWallMs) eligible++;
            }
            // Example: 120 eligible frames and a target of 100 gives skip 20. The 20 oldest are
            // dropped, the newest 100 are kept, and cutShort is set.
            int skip = Math.Max(0, eligible - target.Length);
            cutShort = !reached || skip > 0;
            int n = 0;
            for (int k = 0; k < _count && n < target.Length; k++)
            {
                int i = (start + k) % _frames.Length;
                // This pass uses the same filter as the counting pass, so skip lines up with the
                // frames that were counted.
                if (_epochs[i] != epoch || _frames[i].TimestampMs < fromWallMs) continue;
                if (skip > 0) { skip--; continue; }
                target[n++] = _frames[i];
            }
            return n;
        }
    }
}
