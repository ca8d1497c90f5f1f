using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyvoNor.Core
{
    /// After a random 2-4 s pause, the calibrator plays a short, a short and
    /// a long cue 500 ms apart. The long cue is where the sustained beep
    /// would start. The signed difference between the input and that moment
    /// is the reaction error; negative means the player anticipates. Inputs
    /// farther off than MaxErrorMs are discarded. After the trials the
    /// calibrator suggests the median of the errors, but never more than
    /// InputWindowMs, because there won't be any correct inputs after the
    /// input window closes.
    /// 
    /// The scheduler is pure: Tick is driven with elapsed milliseconds, the
    /// random pause comes from a seeded source, and the output is cues for
    /// the cue module to play. The shell only asks for Start/Cancel and
    /// feeds player input.
    public sealed class LeadCalibrator
    {
        public const double MaxErrorMs = 400d;       // farther is treated as a mistap
        public const double InputWindowMs = 1000d;   // the recommended lead never exceeds this
        public const double BeepSpacingMs = 500d;
        public const double MinPauseMs = 2000d;
        public const double MaxPauseMs = 4000d;
        public const int MinValidTrials = 3;

        private enum Phase { Idle, Pause, AfterFirst, AfterSecond, WaitInput, Done, Failed }

        private readonly CoachSettings _s;
        private readonly Random _random;

        private Phase _phase;
        private double _nextAtMs;                     // when the next beep is due
        private readonly List<double> _errors = new List<double>();
        private double _longAtMs = double.NaN;
        private double _earlyInputMs = double.NaN;
        private string _failure = "";

        public LeadCalibrator(CoachSettings settings, int seed)
        {
            _s = settings;
            _random = new Random(seed);
            SuggestedLeadMs = double.NaN;
            AdviceText = "";
        }

        /// Bumped on state changes for the shell to refresh its view.
        public int Version { get; private set; }
        public bool Running { get { return _phase == Phase.Pause || _phase == Phase.AfterFirst || _phase == Phase.AfterSecond || _phase == Phase.WaitInput; } }
        public int TrialCount { get; private set; }
        public int TrialsDone { get; private set; }
        public int ValidTrials { get { return _errors.Count; } }
        public double SuggestedLeadMs { get; private set; }
        public string AdviceText { get; private set; }

        public string StateText
        {
            get
            {
                switch (_phase)
                {
                    case Phase.Idle: return "Idle";
                    case Phase.Done: return "Done: " + SuggestedLeadMs.ToString("0", CultureInfo.InvariantCulture) + " ms";
                    case Phase.Failed: return "Failed: " + _failure;
                    default: return "Running " + Math.Min(TrialsDone + 1, TrialCount).ToString(CultureInfo.InvariantCulture) + "/" + TrialCount.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// Starts a calibration of max(3, CalibrationTrials) taps. Nothing
        /// plays unless the shell calls Tick on its own cadence.
        public void Start(double nowMs)
        {
            _errors.Clear();
            TrialCount = Math.Max(MinValidTrials, _s.CalibrationTrials);
            TrialsDone = 0;
            SuggestedLeadMs = double.NaN;
            AdviceText = "";
            _failure = "";
            BeginPause(nowMs);
            Version++;
        }

        public void Cancel()
        {
            _phase = Phase.Idle;
            _longAtMs = double.NaN;
            Version++;
        }

        /// Ends a running calibration without a result, with the given reason.
        public void Fail(string reason)
        {
            if (!Running) return;
            _failure = reason ?? "";
            _phase = Phase.Failed;
            Version++;
        }

        public void Tick(double nowMs, List<Cue> cuesOut)
        {
            switch (_phase)
            {
                case Phase.Pause:
                    if (nowMs < _nextAtMs) return;
                    cuesOut.Add(Cue.Short);
                    _phase = Phase.AfterFirst;
                    _nextAtMs += BeepSpacingMs;
                    Version++;
                    break;
                case Phase.AfterFirst:
                    if (nowMs < _nextAtMs) return;
                    cuesOut.Add(Cue.Short);
                    _phase = Phase.AfterSecond;
                    _nextAtMs += BeepSpacingMs;
                    Version++;
                    break;
                case Phase.AfterSecond:
                    if (nowMs < _nextAtMs) return;
                    cuesOut.Add(Cue.Long);
                    _longAtMs = nowMs;
                    _phase = Phase.WaitInput;
                    Version++;
                    // A tap that arrived before the long cue is the same
                    // player reaction, just early; it counts with its
                    // negative error.
                    if (!double.IsNaN(_earlyInputMs))
                        Record(_earlyInputMs - _longAtMs, nowMs);
                    break;
                case Phase.WaitInput:
                    if (nowMs - _longAtMs <= InputWindowMs) return;
                    EndTrial(nowMs);
                    break;
            }
        }

        /// The calibration keypress. Taps outside the trial are ignored.
        public void Input(double nowMs)
        {
            if (_phase == Phase.AfterSecond)
            {
                // Between the second short cue and the long cue. Remembered
                // only when it could still count: a tap more than MaxErrorMs
                // before the long cue is a mistap.
                if (double.IsNaN(_earlyInputMs) && _nextAtMs - nowMs <= MaxErrorMs)
                    _earlyInputMs = nowMs;
            }
            else if (_phase == Phase.WaitInput)
                Record(nowMs - _longAtMs, nowMs);
        }

        private void Record(double errorMs, double nowMs)
        {
            if (!(Math.Abs(errorMs) <= MaxErrorMs)) return;   // mistap, not a trial
            _errors.Add(errorMs);
            EndTrial(nowMs);
        }

        /// Median recommendation from the valid trial errors. False when
        /// there are fewer than three usable trials.
        public static bool TryComputeLead(IList<double> errorsMs, out double leadMs, out string advice)
        {
            leadMs = double.NaN;
            advice = "";
            if (errorsMs == null) return false;
            var buffer = new double[errorsMs.Count];
            int count = 0;
            for (int i = 0; i < errorsMs.Count; i++)
            {
                var e = errorsMs[i];
                if (!double.IsNaN(e) && !double.IsInfinity(e)) buffer[count++] = e;
            }
            if (count < MinValidTrials) return false;
            var median = Signal.Median(buffer, count);
            if (median < 0d)
            {
                leadMs = 0d;
                advice = "You anticipate the beat; lead 0 recommended.";
                return true;
            }
            leadMs = Math.Min(InputWindowMs, median);
            return true;
        }

        private void EndTrial(double nowMs)
        {
            TrialsDone++;
            Version++;
            _longAtMs = double.NaN;
            if (TrialsDone < TrialCount) { BeginPause(nowMs); return; }
            double lead;
            string advice;
            if (TryComputeLead(_errors, out lead, out advice))
            {
                SuggestedLeadMs = lead;
                AdviceText = advice;
                _phase = Phase.Done;
            }
            else
            {
                _failure = "not enough taps";
                _phase = Phase.Failed;
            }
        }

        private void BeginPause(double nowMs)
        {
            _phase = Phase.Pause;
            _earlyInputMs = double.NaN;
            _nextAtMs = nowMs + MinPauseMs + _random.NextDouble() * MinPauseMs;
        }

        /// The per-device override syntax: "Name|Lead" pairs joined by ';'.
        /// '|' and ';' are the record's own separators, so names cannot
        /// contain them once sanitised.
        public static string SanitizeDeviceName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Replace('|', '_').Replace(';', '_');
        }

        public static List<KeyValuePair<string, double>> ParseDeviceLeads(string csv)
        {
            var result = new List<KeyValuePair<string, double>>();
            if (string.IsNullOrEmpty(csv)) return result;
            foreach (var part in csv.Split(';'))
            {
                var sep = part.LastIndexOf('|');
                if (sep < 0) continue;
                double lead;
                if (!double.TryParse(part.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out lead)) continue;
                if (!(lead >= 0 && lead <= InputWindowMs)) continue;
                result.Add(new KeyValuePair<string, double>(part.Substring(0, sep), lead));
            }
            return result;
        }

        public static bool TryGetDeviceLead(string csv, string deviceName, out double leadMs)
        {
            var name = SanitizeDeviceName(deviceName);
            foreach (var kv in ParseDeviceLeads(csv))
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    leadMs = kv.Value;
                    return true;
                }
            }
            leadMs = double.NaN;
            return false;
        }

        public static string SetDeviceLead(string csv, string deviceName, double leadMs)
        {
            var name = SanitizeDeviceName(deviceName);
            var all = ParseDeviceLeads(csv);
            all.RemoveAll(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
            all.Add(new KeyValuePair<string, double>(name, Math.Round(leadMs)));
            return Format(all);
        }

        public static string RemoveDeviceLead(string csv, string deviceName)
        {
            var name = SanitizeDeviceName(deviceName);
            var all = ParseDeviceLeads(csv);
            all.RemoveAll(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
            return Format(all);
        }

        private static string Format(List<KeyValuePair<string, double>> entries)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(entries[i].Key).Append('|').Append(entries[i].Value.ToString("0", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }
}
