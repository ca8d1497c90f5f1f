using System;
using System.Collections.Generic;
using static System.Math;

namespace SyvoNor.Core {
  /// <summary>
  /// Computes the per-corner measures the coaching engine reasons about, from an aligned lap's trace
  /// and its <see cref="CornerMap"/>. The engine owns the truth; clients only display.
  /// </summary>
  /// <remarks>
  /// Turn-in is located by the build-up of the steering angle. The steering signal is the road-wheel
  /// angle when the game provides it, then the steering-wheel angle, then yaw rate. A crossing time
  /// derived from lap progress may be extrapolated only a few metres beyond the progress the trace
  /// actually covers; further out it is treated as unknown.
  /// </remarks>
  public static class CornerMetricsCalculator {
    /// <summary>Fraction of the corner's peak yaw rate that fires turn-in when only yaw rate is available.</summary>
    private const double TurnInYawFraction = 0.25;
    /// <summary>Floor on the turn-in peak so near-straight driving contributes no noise (rad/s).</summary>
    private const double TurnInYawFloorRadS = 0.03;
    /// <summary>Fraction of the corner's peak steering angle that fires turn-in.</summary>
    private const double TurnInSteerFraction = 0.15;
    /// <summary>Floor on the road-wheel turn-in peak, 0.2 degrees (rad).</summary>
    private const double TurnInRoadWheelFloorRad = 0.0035;
    /// <summary>Floor on the steering-wheel turn-in peak, 2 degrees (rad).</summary>
    private const double TurnInSteeringWheelFloorRad = 0.035;
    /// <summary>How far before the tagged apex the search for turn-in starts (m).</summary>
    private const double TurnInSearchM = 200;
    /// <summary>How long throttle must stay continuously above a threshold to count (s).</summary>
    private const double PickupHoldSeconds = 0.2;
    /// <summary>Exit distance measured past the exit boundary (m).</summary>
    private const double FullThrottlePastExitM = 100;
    /// <summary>Cap on the distance past the apex at which exit speed is sampled (m).</summary>
    private const double ExitSpeedMaxM = 100;
    /// <summary>Throttle below which the driver is neither on nor off (percent).</summary>
    private const double CoastThrottlePct = 5;
    /// <summary>Required share of a segment's samples that are located on track.</summary>
    private const double ValidLocatedShare = 0.95;
    /// <summary>
    /// How far beyond recorded progress a crossing may be extrapolated before the measure is declared
    /// unknown (m).
    /// </summary>
    private const double EndExtrapolationM = 5;

    /// <summary>
    /// One value per corner in track order.
    /// </summary>
    public static CornerMetrics[] Compute(AlignedLap lap, CornerMap map,
                                          LapEvent[] events, CoachSettings settings) {
      if (settings == null) throw new ArgumentNullException("settings");
      int cornerCount = map == null ? 0 : map.Corners.Length;
      CornerMetrics[] metrics = new CornerMetrics[cornerCount];
      for (int i = 0; i < cornerCount; i++) metrics[i] = new CornerMetrics { CornerId = map.Corners[i].Id };
      // Without a usable trace or corners, each entry carries only its CornerId.
      if (lap == null || lap.Trace == null || lap.Trace.Count < 2 || cornerCount == 0) return metrics;

      List<Application> applications = Applications(lap, settings);
      // Each application is attributed to at most one corner, the one whose brake zone contains it.
      int[] owner = Attribute(applications, map, settings);
      for (int i = 0; i < cornerCount; i++) {
        // A null event list is treated as empty so SegmentUsable can iterate it.
        Fill(metrics[i], lap, map, i, owner[i] >= 0 ? applications[owner[i]] : null, events ?? new LapEvent[0], settings);
      }
      return metrics;
    }

    /// <summary>
    /// Fills <see cref="CornerMetrics.SegmentDeltaS"/> against the reference. Both arrays come from
    /// <see cref="Compute"/> on the same map, so they are in the same order; a length mismatch leaves
    /// the deltas unknown rather than misattributed.
    /// </summary>
    public static void FillDeltas(CornerMetrics[] lap, CornerMetrics[] reference) {
      if (lap == null || reference == null || lap.Length != reference.Length) return;
      for (int i = 0; i < lap.Length; i++) lap[i].SegmentDeltaS = lap[i].SegmentTimeS - reference[i].SegmentTimeS;
    }

    /// <summary>
    /// Time loss from <paramref name="fromS"/> to <paramref name="toS"/> (lap progress, wrapped).
    /// </summary>
    public static double LossBetween(AlignedLap lap, AlignedLap reference, double fromS, double toS) {
      double forward = CornerGeometry.Forward(fromS, toS, reference.LapLength);
      // Positive means the lap took longer than the reference over the span. The span is measured
      // on the reference's lap length.
      return Elapsed(lap, fromS, forward) - Elapsed(reference, fromS, forward);
    }

    /// <summary>
    /// Splits a corner segment's time loss into four phases, bounded by the reference's turn-in, apex
    /// and full-throttle points. The phases are contiguous, so their losses sum to the segment's loss.
    /// </summary>
    public static double[] PhaseLosses(AlignedLap lap, AlignedLap reference, CornerMap map,
                                       int cornerIndex, CornerMetrics referenceMetrics) {
      Corner corner = map.Corners[cornerIndex];
      int cornerCount = map.Corners.Length;
      double length = map.LapLength;
      double start = corner.SegmentStartS;
      // end is the segment's length, the whole lap when there is only one corner.
      double end = cornerCount == 1
        ? length
        : CornerGeometry.Forward(start, map.Corners[(cornerIndex + 1) % cornerCount].SegmentStartS, length);
      // Turn-in falls back to the reference brake release, then the tagged entry.
      double turnIn = First(referenceMetrics.TurnInS, referenceMetrics.BrakeOffS, corner.EntryS);
      double apex = First(referenceMetrics.MinSpeedS, corner.ApexS);
      double exit = First(referenceMetrics.FullThrottleS, corner.ExitS);
      // Stops are offsets from the segment start, each clamped to [previous stop, end]. A
      // reference point outside the segment or out of order collapses its phase to zero length, so
      // the four spans still total the segment.
      double oneLapEnd = Clamp(CornerGeometry.Forward(start, turnIn, length), 0, end);
      double twoLapEnd = Clamp(Max(oneLapEnd, CornerGeometry.Forward(start, apex, length)), oneLapEnd, end);
      double threeLapEnd = Clamp(Max(twoLapEnd, CornerGeometry.Forward(start, exit, length)), twoLapEnd, end);
      double[] stops = { 0, oneLapEnd, twoLapEnd, threeLapEnd, end };
      double[] losses = new double[4];
      for (int phase = 0; phase < 4; phase++) {
        // Each phase starts at the segment start plus its offset, wrapped into the lap.
        double s0 = CornerGeometry.Wrap(start + stops[phase], length);
        double spanS = stops[phase + 1] - stops[phase];
        losses[phase] = Elapsed(lap, s0, spanS) - Elapsed(reference, s0, spanS);
      }
      return losses;
    }

    private static void Fill(CornerMetrics m, AlignedLap lap, CornerMap map, int i,
                             Application zone, LapEvent[] events, CoachSettings settings) {
      Corner c = map.Corners[i];
      int cornerCount = map.Corners.Length;
      // No successor on a one-corner circuit: progress wraps, so use the lap length.
      Corner next = map.Corners[(i + 1) % cornerCount];
      double length = map.LapLength;
      LapTrace t = lap.Trace;
      int dir = c.Direction == CornerDirection.Left ? 1 : -1;

      // Brake application. On/off come from applications the car itself makes, so a corner whose
      // brake zone the tagger missed still gets a measurement.
      if (zone != null) {
        m.BrakeOnS = CornerGeometry.Wrap(zone.StartS, length);
        m.BrakeOffS = CornerGeometry.Wrap(zone.EndS, length);
      }
      m.TurnInS = TurnIn(lap, c, dir, length);

      int[] window = Window(lap, c.EntryS, CornerGeometry.Forward(c.EntryS, c.ExitS, length), length);

      // Minimum speed between entry and exit.
      if (t.SpeedMs != null) {
        int best = -1;
        for (int k = 0; k < window.Length; k++) {
          if (float.IsNaN(t.SpeedMs[window[k]])) continue;
          if (best < 0 || t.SpeedMs[window[k]] < t.SpeedMs[best]) best = window[k];
        }
        if (best >= 0) {
          m.MinSpeedMs = t.SpeedMs[best];
          m.MinSpeedS = CornerGeometry.Wrap(lap.RefS[best], length);
          // Gear is 0 when the trace has no gear channel.
          m.MinSpeedGear = t.Gear == null ? 0 : t.Gear[best];
        }
      }
      // Entry speed is speed at the brake zone's own start rather than speed at an abstract distance
      // before turn-in, which keeps min_speed - entry_speed an honest "speed shed in the corner".
      double entryAt = CornerGeometry.IsFinite(m.BrakeOnS) ? m.BrakeOnS
                     : CornerGeometry.IsFinite(m.TurnInS) ? m.TurnInS : c.EntryS;
      m.EntrySpeedMs = SampleAt(lap, t.SpeedMs, entryAt, length);
      // Exit speed is taken a fixed distance past the tagged apex, not past the exit boundary.
      m.ExitSpeedMs = SampleAt(lap, t.SpeedMs, c.ApexS + ExitDistance(map, i), length);

      // Flat: throttle never drops below the pickup threshold between entry and exit.
      double throttleMin = CornerGeometry.MinThrottle(lap, c.EntryS, c.ExitS);
      // A NaN minimum, no throttle samples in range, counts as not flat.
      m.IsFlat = !double.IsNaN(throttleMin) && throttleMin >= settings.ThrottlePickupPct;

      // First throttle pickup is only defined when the corner is not flat.
      double from = CornerGeometry.IsFinite(m.MinSpeedS) ? m.MinSpeedS : c.EntryS;
      double rest = cornerCount == 1 ? length : CornerGeometry.Forward(from, next.SegmentStartS, length);
      if (!m.IsFlat) {
        m.ThrottlePickupS = FirstHeld(lap, t.ThrottlePct, settings.ThrottlePickupPct,
                                      PickupHoldSeconds, from, rest, length);
      }
      double fullDistance = CornerGeometry.Forward(from, c.ExitS, length) + FullThrottlePastExitM;
      // Clipped to the successor's apex so the next corner's throttle never contaminates this one.
      double fullRest = Min(fullDistance, cornerCount == 1 ? length : CornerGeometry.Forward(from, next.ApexS, length));
      m.FullThrottleS = FirstHeld(lap, t.ThrottlePct, settings.FullThrottlePct,
                                  settings.FullThrottleHoldSeconds, from, fullRest, length);
      m.BrakeAtTurnInPct = CornerGeometry.IsFinite(m.TurnInS) ? SampleAt(lap, t.BrakePct, m.TurnInS, length) : double.NaN;

      // Without a brake application trail is zero. Releasing before turn-in clips to zero rather
      // than going negative.
      if (!CornerGeometry.IsFinite(m.BrakeOnS)) m.TrailM = 0;
      else if (CornerGeometry.IsFinite(m.TurnInS))
        m.TrailM = Max(0, CornerGeometry.SignedDelta(m.TurnInS, m.BrakeOffS, length));

      m.CoastS = Coast(lap, m, c, length, settings);

      double segment = cornerCount == 1 ? length : CornerGeometry.Forward(c.SegmentStartS, next.SegmentStartS, length);
      m.SegmentTimeS = Elapsed(lap, c.SegmentStartS, segment);
      // A segment whose time could not be measured is never valid.
      m.Valid = CornerGeometry.IsFinite(m.SegmentTimeS) && SegmentUsable(lap, c.SegmentStartS, segment, events);
    }

    /// <summary>
    /// A segment is comparable only when it is recorded, almost entirely located on track and free of
    /// an off-track event.
    /// </summary>
    private static bool SegmentUsable(AlignedLap lap, double from, double length, LapEvent[] events) {
      int[] indices = Window(lap, from, length, lap.LapLength);
      if (indices.Length == 0) return false;
      if (lap.Located != null) {
        int ok = 0;
        for (int k = 0; k < indices.Length; k++) if (lap.Located[indices[k]] == 1) ok++;
        // Example: 200 samples need at least 190 located.
        if (ok < ValidLocatedShare * indices.Length) return false;
      }
      foreach (LapEvent e in events) {
        if (e == null || e.Kind != LapEventKind.OffTrack) continue;
        // Off-track events are matched by sample index, so any overlap with the segment rejects
        // it.
        foreach (int i in indices) if (i >= e.StartIndex && i <= e.EndIndex) return false;
      }
      return true;
    }

    /// <summary>
    /// Runs of consecutive samples at or above the brake-onset threshold, stitched across the lap
    /// boundary: one continuous zone is a single application however the index splits it.
    /// </summary>
    private static List<Application> Applications(AlignedLap lap, CoachSettings settings) {
      LapTrace t = lap.Trace;
      List<Application> runs = new List<Application>();
      float[] brake = t.BrakePct;
      if (brake == null) return runs;
      double onset = settings.BrakeOnsetPct;
      // A missing or non-positive sample rate is taken as 60 Hz.
      double dt = t.SampleHz > 0 ? 1d / t.SampleHz : 1d / 60d;

      int start = -1;
      // Runs one past the last sample so a run still open at the end of the trace is closed.
      for (int i = 0; i <= t.Count; i++) {
        bool down = i < t.Count && CornerGeometry.IsFinite(brake[i]) && brake[i] >= onset;
        if (down && start < 0) start = i;
        if (!down && start >= 0) {
          int end = i - 1;
          Application last = runs.Count > 0 ? runs[runs.Count - 1] : null;
          // A gap shorter than BrakeApplicationMergeM, measured in progress from the previous
          // run's last sample, extends that run instead of starting a new one.
          if (last != null && lap.RefS[start] - lap.RefS[last.EndIndex] < settings.BrakeApplicationMergeM) last.EndIndex = end;
          else runs.Add(new Application { StartIndex = start, EndIndex = end });
          start = -1;
        }
      }
      // Wrap: a run that starts at sample 0 and a run that ends at the last sample are one application
      // cut in two by the lap boundary when the recording covers that boundary.
      if (runs.Count > 1 && runs[0].StartIndex == 0 && runs[runs.Count - 1].EndIndex == t.Count - 1 && CoversBoundary(lap, dt)) {
        // After this the surviving run has EndIndex < StartIndex, which marks it as wrapping.
        runs[runs.Count - 1].EndIndex = runs[0].EndIndex;
        runs.RemoveAt(0);
      }

      for (int i = runs.Count - 1; i >= 0; i--) {
        Application run = runs[i];
        bool wraps = run.EndIndex < run.StartIndex;
        // A wrapped run's time is the tail part plus the head part, each plus one sample period
        // for its last sample. Example at 60 Hz: samples 100 to 111 hold 11/60 + 1/60 = 0.2 s.
        double holdS = wraps
          ? t.TimeS[t.Count - 1] - t.TimeS[run.StartIndex] + dt + t.TimeS[run.EndIndex] - t.TimeS[0] + dt
          : t.TimeS[run.EndIndex] - t.TimeS[run.StartIndex] + dt;
        // The 1e-9 slack keeps a run lasting exactly the minimum from being dropped by rounding.
        // The loop walks backwards so RemoveAt does not skip the next run.
        if (holdS < settings.BrakeApplicationMinSeconds - 1e-9) { runs.RemoveAt(i); continue; }

        // A run starting at sample 0 has no earlier sample to interpolate from, so its StartS is
        // NaN. Attribute then skips it.
        run.StartS = run.StartIndex > 0 ? Crossing(lap, brake, onset, run.StartIndex - 1, run.StartIndex) : Double.NaN;
        run.EndS = run.EndIndex + 1 < t.Count ? Crossing(lap, brake, onset, run.EndIndex, run.EndIndex + 1) : Double.NaN;
        if (t.SpeedMs != null) {
          double peak = t.SpeedMs[run.StartIndex];
          // Steps modulo Count, so a wrapped run is walked through the boundary from StartIndex to
          // EndIndex. The variable holds the lowest speed seen.
          for (int k = run.StartIndex; ; k = (k + 1) % t.Count) {
            if (t.SpeedMs[k] < peak) peak = t.SpeedMs[k];
            if (k == run.EndIndex) break;
          }
          // The drop is onset speed minus the lowest speed in the run.
          run.SpeedDropMs = t.SpeedMs[run.StartIndex] - peak;
        }
      }
      return runs;
    }

    private static bool CoversBoundary(AlignedLap lap, double dt) {
      int last = lap.Trace.Count - 1;
      // Both ends of the recorded progress must lie within 5 m of 0 and of LapLength.
      if (last < 1 || lap.RefS[0] > EndExtrapolationM || lap.LapLength - lap.RefS[last] > EndExtrapolationM) return false;
      double a = TimeAt(lap, lap.LapLength) - TimeAt(lap, 0d);
      double measured = lap.Trace.TimeS[last] - lap.Trace.TimeS[0];
      // The gap is the time TimeAt adds by extrapolating past both ends. At 60 Hz it must not
      // exceed about 0.033 s.
      double gap = a - measured;
      // The recording covers the boundary only when the gap across it is at most about two samples.
      return CornerGeometry.IsFinite(gap) && gap >= -1e-6 && gap <= 2 * dt + 1e-6;
    }

    /// <summary>
    /// An application's owner is the corner whose apex lies nearest ahead of the application's
    /// midpoint, provided the application starts within the corner's entry run-up plus the brake-zone
    /// window. Each corner keeps the application with the largest speed drop; on a tie the earlier one.
    /// </summary>
    private static int[] Attribute(List<Application> apps, CornerMap map, CoachSettings settings) {
      int cornerCount = map.Corners.Length;
      double length = map.LapLength;
      int[] owner = new int[cornerCount];
      double[] best = new double[cornerCount];
      // Starting at negative infinity lets the first eligible application always win its corner.
      for (int i = 0; i < cornerCount; i++) { owner[i] = -1; best[i] = Double.NegativeInfinity; }

      for (int a = 0; a < apps.Count; a++) {
        Application app = apps[a];
        if (!CornerGeometry.IsFinite(app.StartS) || !CornerGeometry.IsFinite(app.EndS)) continue;
        // Forward keeps the midpoint right across the boundary. Example on a 4000 m lap: start
        // 3990 and end 10 give a forward span of 20 and a midpoint of 0.
        double mid = CornerGeometry.Wrap(app.StartS + 0.5 * CornerGeometry.Forward(app.StartS, app.EndS, length), length);
        int target = -1;
        double ahead = Double.PositiveInfinity;
        for (int i = 0; i < cornerCount; i++) {
          double gap = CornerGeometry.Forward(mid, map.Corners[i].ApexS, length);
          // The strict comparison sends an application equally far from two apexes to the
          // lower-indexed corner.
          if (gap < ahead) { ahead = gap; target = i; }
        }
        if (target < 0) continue;
        Corner c = map.Corners[target];
        // Rejects an application starting farther before the apex than the entry-to-apex distance
        // plus BrakeZoneWindowM.
        if (CornerGeometry.Forward(CornerGeometry.Wrap(app.StartS, length), c.ApexS, length)
            > CornerGeometry.Forward(c.EntryS, c.ApexS, length) + settings.BrakeZoneWindowM) continue;
        if (app.SpeedDropMs <= best[target]) continue; // a tie keeps the earlier application
        best[target] = app.SpeedDropMs;
        owner[target] = a;
      }
      return owner;
    }

    /// <summary>
    /// Turn-in: the point where the steering signal, signed by the corner's direction, first rises
    /// through a fraction of its peak within the corner. The search starts 200 m before the apex and
    /// walks back from the peak; the crossing is interpolated between the last sample below the
    /// threshold and the first one at or above it.
    /// </summary>
    private static double TurnIn(AlignedLap lap, Corner c, int fallbackDir, double lapLength) {
      LapTrace t = lap.Trace;
      // The road wheels when the game provides them, else the steering wheel. When neither is present
      // yaw rate is all there is.
      float[] steer = t.RoadWheelSteerRad ?? t.SteeringWheelRad;
      double fraction = TurnInSteerFraction;
      double floor = t.RoadWheelSteerRad != null ? TurnInRoadWheelFloorRad : TurnInSteeringWheelFloorRad;
      if (steer == null) { steer = t.YawRateRadS; fraction = TurnInYawFraction; floor = TurnInYawFloorRadS; }
      if (steer == null) return Double.NaN;

      double searchStart = c.ApexS - TurnInSearchM;
      int[] window = Window(lap, searchStart, TurnInSearchM + CornerGeometry.Forward(c.ApexS, c.ExitS, lapLength), lapLength);

      // Direction is the sign of the summed steering over the corner itself (entry to exit), not of
      // whichever sample happens to be largest; it falls back to the tagged direction when the sum is zero.
      double entry = CornerGeometry.Forward(c.EntryS, c.ExitS, lapLength);
      double sum = 0d;
      foreach (int i in window) {
        if (float.IsNaN(steer[i])) continue;
        // Samples before entry wrap to a forward distance near the lap length, so only
        // entry-to-exit samples are summed.
        if (CornerGeometry.Forward(c.EntryS, lap.RefS[i], lapLength) > entry) continue;
        sum += steer[i];
      }
      int dir = sum > 0 ? 1 : sum < 0 ? -1 : fallbackDir;

      // Peak positive steering effort in (dir) terms. NaNs must never win: a NaN makes every comparison
      // false, and "first sample whose magnitude is at least the threshold" would then resolve to index 0.
      int peak = -1;
      double peakMag = 0;
      for (int k = 0; k < window.Length; k++) {
        int i = window[k];
        float v = steer[i];
        if (double.IsNaN(v)) continue;
        if (CornerGeometry.Forward(c.EntryS, lap.RefS[i], lapLength) > entry) continue;
        float value = dir * v;
        if (double.IsNaN(value)) continue;
        // peak is a position in window, not a sample index.
        if (peak < 0 || value > peakMag) { peakMag = value; peak = k; }
      }
      // A peak at or below the floor counts as no turn-in.
      if (peak < 0 || peakMag <= floor) return Double.NaN;

      // A fraction of this corner's own peak, floored so a straight contributes no noise.
      double threshold = Max(fraction * peakMag, floor);

      // Walk back to where this same-signed value first climbed up through it, then take the
      // interpolated crossing between the two samples.
      int first = peak;
      while (first > 0 && dir * steer[window[first - 1]] >= threshold) first--;
      // Reaching position 0 means every sample from the window start up to the peak is already
      // above the threshold.
      if (first == 0) return Double.NaN; // no sample below the threshold inside the search window
      return CornerGeometry.Wrap(CrossingSigned(lap, steer, dir, threshold, window[first - 1], window[first]), lapLength);
    }

    /// <summary>
    /// First time throttle is &gt;= threshold and has stayed continuously &gt;= threshold for at least
    /// <paramref name="holdSeconds"/>, scanning forward from <paramref name="fromS"/> for
    /// <paramref name="lengthM"/> metres. Returns the wrapped crossing position, or NaN.
    /// </summary>
    private static double FirstHeld(AlignedLap lap, float[] column, double threshold, double holdSeconds,
                                    double fromS, double lengthM, double lapLength) {
      if (column == null) return Double.NaN;
      LapTrace t = lap.Trace;
      int[] window = Window(lap, fromS, lengthM, lapLength);
      double dt = t.SampleHz > 0 ? 1d / t.SampleHz : 1d / 60d;
      // The hold is measured in wall time; it may continue across the lap boundary only when the
      // recording covers that boundary.
      bool wraps = CoversBoundary(lap, dt);
      double lapTime = wraps ? TimeAt(lap, lapLength) - TimeAt(lap, 0) : Double.NaN;

      for (int w = 0; w < window.Length; w++) {
        int start = window[w];
        if (!CornerGeometry.IsFinite(column[start]) || column[start] < threshold) continue;
        // Only a rising edge is a pickup, except at the very start of the window or the trace, where
        // there is no earlier sample in the window to rise from.
        bool rising = start > 0 && CornerGeometry.IsFinite(column[start - 1]) && column[start - 1] < threshold;
        // A sample above threshold that did not rise from below is skipped, except at window
        // position 0 or sample 0.
        if (!rising && w > 0 && start > 0) continue;

        int end = start;
        int held = 0;
        bool wrapped = false;
        // A non-positive hold accepts the first qualifying sample.
        bool ok = holdSeconds <= 0;
        // held < Count - 1 bounds the walk to at most one lap of samples.
        while (!ok && held < t.Count - 1) {
          int next = end + 1;
          if (next == t.Count) {
            if (!wraps || wrapped) break;
            next = 0;
            wrapped = true;
          }
          if (!CornerGeometry.IsFinite(column[next]) || column[next] < threshold) break;
          end = next;
          held++;
          // After wrapping, the lap time is added so elapsed time stays increasing across the
          // boundary.
          ok = t.TimeS[end] + (wrapped ? lapTime : 0d) - t.TimeS[start] >= holdSeconds - 1e-6;
        }
        // A rising edge gives the interpolated crossing. Otherwise the sample's own position is
        // returned.
        if (ok) return CornerGeometry.Wrap(rising ? Crossing(lap, column, threshold, start - 1, start) : lap.RefS[start], lapLength);
      }
      return Double.NaN;
    }

    /// <summary>
    /// Seconds spent neither on the brake nor on meaningful throttle between brake release and
    /// throttle pickup. Speed is deliberately not referenced: coast is a driving behaviour, and a
    /// slow corner and a fast one can coast equally.
    /// </summary>
    private static double Coast(AlignedLap lap, CornerMetrics m, Corner c, double lapLength, CoachSettings settings) {
      LapTrace t = lap.Trace;
      if (t.BrakePct == null || t.ThrottlePct == null) return Double.NaN;
      double from = CornerGeometry.IsFinite(m.BrakeOffS) ? m.BrakeOffS
                  : CornerGeometry.IsFinite(m.TurnInS) ? m.TurnInS : c.EntryS;
      double to = CornerGeometry.IsFinite(m.ThrottlePickupS) ? m.ThrottlePickupS : c.ExitS;
      int[] window = Window(lap, from, CornerGeometry.Forward(from, to, lapLength), lapLength);
      double coast = 0;
      for (int k = 1; k < window.Length; k++) {
        int a = window[k - 1];
        int b = window[k];
        // Only consecutive samples count; the join across the lap boundary is skipped.
        if (b != a + 1) continue;
        // Each interval is judged by its earlier sample's brake and throttle.
        if (t.BrakePct[a] >= settings.BrakeReleasedPct) continue;
        if (t.ThrottlePct[a] >= CoastThrottlePct) continue;
        coast += t.TimeS[b] - t.TimeS[a];
      }
      return coast;
    }

    /// <summary>
    /// Distance past the apex used to sample exit speed: half the way to the next tagged corner's
    /// segment start plus 20 m, capped at 100 m.
    /// </summary>
    private static double ExitDistance(CornerMap map, int i) {
      int cornerCount = map.Corners.Length;
      Corner c = map.Corners[i];
      // The first following corner with a tagged brake point decides; without one the 100 m cap is used.
      for (int k = 1; k < cornerCount; k++) {
        Corner next = map.Corners[(i + k) % cornerCount];
        if (next.BrakePointIndex >= 0) {
          double brakeZone = next.SegmentStartS + 20.0;
          // Example: apex at 1000 and next segment start at 1100 give 1120, so 120 m forward,
          // halved to 60 m. A next start at 1300 gives 160, capped at 100.
          return Min(100.0, CornerGeometry.Forward(c.ApexS, brakeZone, map.LapLength) * 0.5);
        }
      }
      // Also reached on a one-corner map, where the loop does not run.
      return FullThrottlePastExitM;
    }

    /// <summary>
    /// Indices of the <paramref name="lengthM"/> metres starting at <paramref name="fromS"/>, wrapping
    /// the lap boundary. A window of the full lap length returns every sample exactly once.
    /// </summary>
    private static int[] Window(AlignedLap lap, double fromS, double lengthM, double lapLength) {
      List<int> indices = new List<int>();
      int count = lap.Trace.Count;
      if (lengthM <= 0) return indices.ToArray();
      if (lengthM >= lapLength) {
        for (int i = 0; i < count; i++) indices.Add(i);
        return indices.ToArray();
      }
      double start = CornerGeometry.Wrap(fromS, lapLength);
      double end = start + lengthM;
      // The 1e-9 slack lets a sample at exactly LapLength belong to a window ending there.
      for (int i = lap.IndexAtRefS(start); i < count && lap.RefS[i] < Min(end, lapLength + 1e-9); i++) indices.Add(i);
      // Example on a 4000 m lap: 100 m from 3950 takes samples from 3950 to the end, then from 0
      // up to 50.
      if (end > lapLength) for (int i = 0; i < count && lap.RefS[i] < end - lapLength; i++) indices.Add(i);
      return indices.ToArray();
    }

    /// <summary>
    /// Lap time at a position in [0, LapLength]. Inside the recorded range this is the interpolated
    /// lap time, so the difference between two positions is the time between them. Up to five metres
    /// past either end of the recorded progress it extrapolates at the end sample's speed (or the lap's
    /// average speed); beyond that it is NaN.
    /// </summary>
    internal static double TimeAt(AlignedLap lap, double s) {
      float[] refS = lap.RefS;
      LapTrace t = lap.Trace;
      int last = t.Count - 1;
      if (last < 1) return Double.NaN;
      if (s >= refS[0] && s <= refS[last]) {
        double inside = lap.TimeAtRefS(s);
        if (!Double.IsNaN(inside)) return inside;
      }
      // The divisor floor avoids dividing by zero when the first and last times coincide.
      double averageMs = (refS[last] - refS[0]) / Max(1e-6, t.TimeS[last] - t.TimeS[0]);
      // Bounded: a position a few metres past an end of the recorded progress is still the end of the
      // corner. Anything beyond that is left unknown rather than conjured from an average speed.
      if (s > refS[last] && s - refS[last] <= EndExtrapolationM) {
        // Speed is floored at 1 m/s so a near-stopped car cannot stretch 5 m into many seconds. At
        // 0.5 m/s it gives 5 s, not 10 s.
        return t.TimeS[last] + (s - refS[last]) / Max(1.0, t.SpeedMs != null ? t.SpeedMs[last] : averageMs);
      }
      if (s < refS[0] && refS[0] - s <= EndExtrapolationM) {
        return t.TimeS[0] - (refS[0] - s) / Max(1.0, t.SpeedMs != null ? t.SpeedMs[0] : averageMs);
      }
      return Double.NaN;
    }

    /// <summary>
    /// Seconds from <paramref name="fromS"/> to <paramref name="fromS"/> + <paramref name="lengthM"/>
    /// (wrapping), as the later time minus the earlier.
    /// </summary>
    private static double Elapsed(AlignedLap lap, double fromS, double lengthM) {
      double length = lap.LapLength;
      if (lengthM <= 0) return 0;
      // A full-lap span is taken directly, so no wrap split is needed.
      if (lengthM >= length - 1e-9) return TimeAt(lap, length) - TimeAt(lap, 0);
      double from = CornerGeometry.Wrap(fromS, length);
      double to = from + lengthM;
      if (to <= length) return TimeAt(lap, to) - TimeAt(lap, from);
      // A span crossing the boundary is split. Example on a 4000 m lap: 100 m from 3950 is
      // (T(4000) - T(3950)) + (T(50) - T(0)).
      return TimeAt(lap, length) - TimeAt(lap, from) + (TimeAt(lap, to - length) - TimeAt(lap, 0));
    }

    /// <summary>
    /// A channel's value at a progress position: interpolated inside the recorded range, and the
    /// nearest end sample up to five metres beyond either end of the recorded progress. Elsewhere NaN.
    /// </summary>
    private static double SampleAt(AlignedLap lap, float[] column, double s, double lapLength) {
      if (column == null) return Double.NaN;
      s = CornerGeometry.Wrap(s, lapLength);
      double inside = lap.ValueAtRefS(column, s);
      if (!Double.IsNaN(inside)) return inside;
      int last = lap.Trace.Count - 1;
      if (last < 0) return Double.NaN;
      // Past an end the nearest end sample is held, not extrapolated.
      if (s > lap.RefS[last] && s - lap.RefS[last] <= EndExtrapolationM) return column[last];
      if (s < lap.RefS[0] && lap.RefS[0] - s <= EndExtrapolationM) return column[0];
      return Double.NaN;
    }

    /// <summary>
    /// Progress at which a channel crosses a threshold between two recorded samples, interpolated
    /// linearly and clamped to the span. When the samples run backwards or hold the same value the
    /// later one is returned.
    /// </summary>
    private static double Crossing(AlignedLap lap, float[] column, double threshold, int a, int b) {
      double v0 = column[a];
      double v1 = column[b];
      double s0 = lap.RefS[a];
      double s1 = lap.RefS[b];
      // Progress running backwards means the pair straddles the lap boundary.
      if (s1 < s0) return s1;
      double span = v1 - v0;
      if (Abs(span) < 1e-9) return s1;
      // The clamp keeps the result between the two samples even when neither reaches the
      // threshold.
      return s0 + Clamp((threshold - v0) / span, 0, 1) * (s1 - s0);
    }

    /// <summary>
    /// Crossing at which a direction-signed quantity rises through <paramref name="threshold"/> between
    /// two samples, interpolated linearly and clamped to the span.
    /// </summary>
    private static double CrossingSigned(AlignedLap lap, float[] column, int dir, double threshold, int a, int b) {
      double v0 = dir * column[a];
      double v1 = dir * column[b];
      double s0 = lap.RefS[a];
      double s1 = lap.RefS[b];
      if (s1 < s0) return s1;
      double span = v1 - v0;
      if (Abs(span) < 1e-12) return s1;
      return s0 + Clamp((threshold - v0) / span, 0, 1) * (s1 - s0);
    }

    /// <summary>The first finite value, or NaN when there is none.</summary>
    private static double First(params double[] values) {
      foreach (double v in values) if (CornerGeometry.IsFinite(v)) return v;
      return Double.NaN;
    }

    private static double Clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }

    private sealed class Application {
      public int StartIndex;
      public int EndIndex;
      public double StartS;
      public double EndS;
      /// <summary>Speed lost from the onset sample to the lowest speed during the zone (m/s).</summary>
      public double SpeedDropMs;
    }
  }
}
