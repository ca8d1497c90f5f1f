using System;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>The in-game control panel, seen from the driver's seat.
    /// 
    /// It answers four questions the driver has while the coach is running:
    /// 
    ///   is it working?          → <see cref="DashboardView.Status"/>
    ///   what is coming up?      → <see cref="DashboardView.UpcomingAction"/> …<see cref="DashboardView.UpcomingTimeS"/>
    ///   am I changing gear?     → <see cref="DashboardView.Gear"/> … <see cref="DashboardView.ShiftState"/>
    ///   what just happened?     → <see cref="DashboardView.RecentKind"/> … <see cref="DashboardView.RecentAgeS"/>
    /// </summary>
    public sealed class DashboardViewBuilder
    {
        /// <summary>How old the anticipator's latest pass is still believed.</summary>
        public const double LiveMaxAgeMs = 2000;

        /// <summary>How long an event stays in the recent-events panel.</summary>
        public const double RecentMaxAgeMs = 45000;

        /// <summary>Share of the alert start RPM from which the shift state reads Near.</summary>
        public const double NearShare = 0.93;

        /// <summary>Longest time that may be shown as an upcoming-action time.
        /// The distance is still shown beyond it.</summary>
        public const double MaxShownTimeS = 60;

        private const string Separator = " · "; // spaced dot, for joining two facts

        // Memory for the recent-events panel, reset when the car, track or
        // run changes.
        private bool _haveContext;
        private string _context;
        private int _brakeIndex = -1;
        private string _brakeGrade = "None"; // no event yet is not a stale event
        private double _brakeErrorM = double.NaN;
        private double _messageAtMs = double.NaN;
        private string _messageText = "";
        private string _recentKind = "";
        private string _recentLabel = "";
        private string _recentText = "";
        private string _recentTone = "Neutral";
        private double _recentSeenMs = double.NaN;

        /// <summary>
        /// One builder keeps the recent-events memory across calls, so the same instance must be
        /// used for every pass of one session.
        /// </summary>
        public DashboardView Build(DashboardInputs input)
        {
            // A null input leaves the recent-events memory untouched and returns the shared
            // no-telemetry view.
            if (input == null) return DashboardView.NoTelemetry;

            var v = new DashboardView();
            FillStatus(v, input);
            FillUpcoming(v, input);
            FillShift(v, input);
            FillRecent(v, input);
            return v;
        }

        // ─── State line (rung 1) ───────────────────────────────────────────

        private static void FillStatus(DashboardView v, DashboardInputs input)
        {
            // Pause wins over every coach status: a paused game or a car off the track reads
            // Paused, whatever the coach reports.
            if (input.Paused || !input.OnTrack || input.Status == CoachStatus.Paused)
            {
                v.Status = "Paused";
                v.StatusText = "Paused";
                return;
            }
            switch (input.Status)
            {
                case CoachStatus.Armed:
                    v.Status = "Ready";
                    v.StatusText = "Ready";
                    break;
                case CoachStatus.NoReference:
                    v.Status = "Learning";
                    v.StatusText = "Learning your lap";
                    break;
                case CoachStatus.Lost:
                    v.Status = "OffReference";
                    v.StatusText = "Off reference";
                    break;
                default:
                    v.Status = "Waiting";
                    v.StatusText = "Waiting to learn";
                    break;
            }
        }

        // ─── "What is coming up?" (rung 2) ─────────────────────────────────

        private static void FillUpcoming(DashboardView v, DashboardInputs input)
        {
            // Every state starts from its own hint; only Ready can name a target.
            v.UpcomingHint = Hint(v.Status);
            // Only Ready goes on to look for a target; every other state keeps the hint set above.
            if (v.Status != "Ready") return;
            if (!input.HasReference)
            {
                v.UpcomingHint = "No reference lap";
                return;
            }

            var b = input.Braking;
            // Age is infinite for a NaN or future wall time, so such a pass is never live.
            // Example: now 10,000 ms and pass at 8,500 ms gives 1,500 ms, which is live.
            bool live = b != null && Age(input.NowMs, b.WallTimeMs) <= LiveMaxAgeMs;
            double distanceM = live ? b.DistanceToTargetM : double.NaN;
            bool haveDistance = IsFinite(distanceM) && distanceM >= 0;
            double timeS = input.NextBrakeInS;
            bool haveTime = IsFinite(timeS) && timeS >= 0;
            // With neither a distance nor a time, the view stays unavailable and keeps the hint
            // "No brake target ahead".
            if (!haveDistance && !haveTime) return;

            v.UpcomingAvailable = true;
            v.UpcomingAction = "Brake";
            v.UpcomingHint = "";

            // The corner's name when one is known, else the brake point.
            string where = live ? PhraseBook.Corner(b.CornerId) : "";
            if (where.Length == 0)
                where = PhraseBook.BrakePoint(live && b.CueOnsetIndex >= 0 ? b.CueOnsetIndex : input.CueIndex);

            string detail = where;
            if (haveDistance)
            {
                // Math.Round rounds halves to even by default, so 12.5 m shows as 12 m and 13.5 m
                // as 14 m.
                v.UpcomingDistanceM = (int)Math.Round(distanceM);
                detail = Join(detail, v.UpcomingDistanceM.ToString(CultureInfo.InvariantCulture) + " m");
            }
            // A time beyond 60 s is left out while the distance stays. Example: 72 s at 900 m
            // reads "corner · 900 m".
            if (haveTime && timeS <= MaxShownTimeS)
            {
                v.UpcomingTimeS = Math.Round(timeS, 1);
                // Invariant culture keeps the decimal point a dot, as in "~3.4 s", whatever the
                // system locale.
                detail = Join(detail, "~" + v.UpcomingTimeS.ToString("0.0", CultureInfo.InvariantCulture) + " s");
            }
            v.UpcomingDetail = detail;
        }

        private static string Hint(string status)
        {
            switch (status)
            {
                case "Ready": return "No brake target ahead";
                case "Paused": return "Cues paused";
                case "Learning": return "Complete a full lap to build your reference";
                case "OffReference": return "Return to your reference line";
                case "Waiting": return "Drive a complete lap from the start line";
                default: return DashboardView.NoTelemetry.UpcomingHint;
            }
        }

        // ─── Shift (rung 4) ────────────────────────────────────────────────

        private static void FillShift(DashboardView v, DashboardInputs input)
        {
            if ((input.Channels & TelemetryChannels.Gear) != 0)
                v.Gear = input.Gear < 0 ? "R" : input.Gear == 0 ? "N" : input.Gear.ToString(CultureInfo.InvariantCulture);
            if ((input.Channels & TelemetryChannels.Rpm) == 0) return;
            if (!IsFinite(input.Rpm) || input.Rpm < 0) return;

            v.Rpm = (int)Math.Round(input.Rpm);
            // A paused coach shows the revs but makes no shift claim.
            if (v.Status == "Paused") return;

            // Written as !(max >= min) so that a NaN limit also counts as no alert data.
            if ((input.Channels & TelemetryChannels.AlertRpm) == 0 || input.MinAlertRpm <= 0 || !(input.MaxAlertRpm >= input.MinAlertRpm))
            {
                v.ShiftState = "NoAlertData";
                return;
            }
            // Clamped: the engine may report more than its declared limit.
            v.RpmPct = (int)Math.Round(Math.Min(100, input.Rpm * 100 / input.MaxAlertRpm));
            if (input.Rpm >= input.MaxAlertRpm) v.ShiftState = "Limit";
            else if (input.Rpm >= input.MinAlertRpm) v.ShiftState = "Shift";
            else if (input.Rpm >= input.MinAlertRpm * NearShare) v.ShiftState = "Near";
            else v.ShiftState = "Below";
        }

        // ─── Recently ──────────────────────────────────────────────────────

        private void FillRecent(DashboardView v, DashboardInputs input)
        {
            var b = input.Braking;
            var f = input.Feedback;

            int brakeIndex = b != null ? b.LastIndex : -1;
            string brakeGrade = b != null ? (b.LastGrade ?? "None") : "None";
            double brakeErrorM = b != null ? b.LastErrorM : double.NaN;
            double messageAt = f != null ? f.LastDeliveredWallMs : double.NaN;
            // The coach's own full sentence, not a rebuild from its topic.
            string messageText = f != null ? (f.LastDisplayText ?? "") : "";

            var context = input.ContextKey ?? "";
            // The very first call also lands here, so events already held before the dashboard
            // opened are never announced.
            if (!_haveContext || !string.Equals(context, _context, StringComparison.Ordinal))
            {
                // A new car, track or run. Remember, but announce nothing: the
                // latest memory from before is not this context's event.
                _haveContext = true;
                _context = context;
                Remember(brakeIndex, brakeGrade, brakeErrorM, messageAt, messageText);
                ClearRecent();
            }
            else
            {
                // Any change of index, grade or error counts as a new brake report, even if only
                // the error moved.
                bool newBrake = brakeIndex != _brakeIndex
                    || !string.Equals(brakeGrade, _brakeGrade, StringComparison.Ordinal)
                    || !Same(brakeErrorM, _brakeErrorM);
                bool newMessage = !Same(messageAt, _messageAtMs)
                    || !string.Equals(messageText, _messageText, StringComparison.Ordinal);

                // Remember even the events NOT announced, so they do not
                // surface later.
                Remember(brakeIndex, brakeGrade, brakeErrorM, messageAt, messageText);

                // When both arrive in the same pass, the message wins.
                if (newBrake && brakeGrade != "None") ShowBrake(b, input.NowMs);
                // A message with no delivery time is not announced, even when its text changed.
                if (newMessage && messageText.Length > 0 && !double.IsNaN(messageAt)) ShowMessage(f, input.NowMs);
            }

            if (_recentKind.Length == 0) return; // nothing to describe

            // A clock that went backwards gives an infinite age, so the panel clears rather than
            // showing a negative age.
            double ageMs = Age(input.NowMs, _recentSeenMs);
            if (ageMs > RecentMaxAgeMs)
            {
                ClearRecent();
                return;
            }
            v.RecentKind = _recentKind;
            v.RecentLabel = _recentLabel;
            v.RecentText = _recentText;
            v.RecentTone = _recentTone;
            // Whole seconds, rounded down: 12,999 ms shows as 12 s.
            v.RecentAgeS = (int)Math.Floor(ageMs / 1000);
        }

        private void Remember(int index, string grade, double errorM, double messageAt, string messageText)
        {
            _brakeIndex = index;
            _brakeGrade = grade;
            _brakeErrorM = errorM;
            _messageAtMs = messageAt;
            _messageText = messageText;
        }

        private void ClearRecent()
        {
            _recentKind = "";
            _recentLabel = "";
            _recentText = "";
            _recentTone = "Neutral";
            _recentSeenMs = double.NaN;
        }

        private void ShowBrake(BrakingLiveStatus b, double nowMs)
        {
            // The corner's name; the brake point is the fallback when no
            // corner is known.
            string stop = PhraseBook.Corner(b.LastCornerId);
            if (stop.Length == 0) stop = PhraseBook.BrakePoint(b.LastIndex);

            _recentKind = "BrakeZone";
            _recentLabel = Join("Last brake", stop);
            _recentText = BrakeText(b.LastGrade, b.LastErrorM, out _recentTone);
            _recentSeenMs = nowMs;
        }

        private void ShowMessage(FeedbackStatus f, double nowMs)
        {
            // The coach's own full sentence, shown as it was delivered.
            _recentKind = "Coach";
            _recentLabel = Join("Coach", TopicLabel(f.LastTopic));
            _recentText = f.LastDisplayText;
            _recentTone = "Neutral";
            _recentSeenMs = nowMs;
        }

        // ─── Wording ───────────────────────────────────────────────────────

        /// <summary>Brake-report wording, with its severity tone. A grade this
        /// method does not know is returned as-is with a neutral tone.</summary>
        public static string BrakeText(string grade, double errorM, out string tone)
        {
            // The trailing space lets a missing distance fall out cleanly: "Braked 3 m early" or
            // "Braked early". Example: -3.4 m gives "3 m ".
            string metres = IsFinite(errorM) ? Math.Round(Math.Abs(errorM)).ToString(CultureInfo.InvariantCulture) + " m " : "";
            switch (grade ?? "None")
            {
                case "Good": tone = "Good"; return "On target";
                case "Early": tone = "Warn"; return "Braked " + metres + "early";
                case "Late": tone = "Warn"; return "Braked " + metres + "late";
                case "VeryEarly": tone = "Bad"; return "Braked " + metres + "early";
                case "VeryLate": tone = "Bad"; return "Braked " + metres + "late";
                case "Missed": tone = "Bad"; return "No braking at the brake point";
            }
            tone = "Neutral";
            return grade ?? "";
        }

        /// <summary>The topic tag, translated back into the words the coach
        /// spoke — so the panel describes the same thing in the same voice.</summary>
        public static string TopicLabel(string topic)
        {
            switch (topic)
            {
                case "BrakePoint": return "Brake point";
                case "CornerEntry": return "Corner entry";
                case "CornerExit": return "Corner exit";
                case "BrakeTechnique": return "Brake technique";
                default: return topic ?? "";
            }
        }

        // ─── small shared bits ─────────────────────────────────────────────

        private static string Join(string a, string b)
        {
            // A null or empty side drops out together with the separator, so no dangling " · " is
            // shown.
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            return a + Separator + b;
        }

        private static double Age(double nowMs, double thenMs)
        {
            double a = nowMs - thenMs;
            // A NaN or negative difference is treated as infinitely old, so any age check fails.
            return double.IsNaN(a) || a < 0 ? double.PositiveInfinity : a;
        }

        /// <summary>
        /// Equals is used because NaN == NaN is false, which would report a change on every pass.
        /// </summary>
        private static bool Same(double a, double b) { return a.Equals(b); } // NaN == NaN as "nothing happened yet"
        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }
}
