/*
 * Produces one practice measurement for a driving drill by comparing an attempt with a reference.
 * The attempt is either a whole lap with a prepared reference, or a saved partial segment rebuilt
 * with FromSaved. Each path returns a PracticePass holding a source id, a context key for grouping
 * comparable passes, time and speeds, and a technique metric. When a check fails, the path sets
 * Exclusion. The metric is a distance error, a smoothness shortfall (1 minus smoothness) or a
 * throttle pickup gap, chosen by the PracticeFamily.
 */
using System;
using System.Linq;

namespace SyvoNor.Core {
 /// <summary>Shared full-track reference, aid, timing, consistency and coverage machinery.</summary>
 internal static class FullPracticeMeasures{public static PracticePass Measure(LapContext ctx,PracticeFamily family,CornerUnit unit,CornerMetricsSet set,int generation){var p=new PracticePass{SourceId=EvidenceSnapshots.SourceId(ctx.Lap),RecordedUtc=ctx.Lap.RecordedUtc};var r=ctx.Reference;if(r==null||r.Track.IsUnknown||r.Car.CarCode<0||ctx.Aligned==null||ctx.ReferenceAligned==null||set.Reference==null){p.Exclusion="A known compatible reference and mapped target unit are required";return p;}p.Context=string.Join("|",ctx.Lap.GameContext,ctx.Lap.PhysicsEra,r.Track.Value,r.Car.Key,r.Kind,r.RecordedUtc.Ticks,r.LapTimeMs,set.Map.LapLength,unit.Id,ctx.Settings.AssistAbs,ctx.Settings.AssistAsm,ctx.Settings.AssistCountersteer,ctx.Settings.AdaptiveContextTag,string.IsNullOrEmpty(ctx.Settings.AdaptiveContextTag)?"session:"+generation:"declared");var cp=CornerPassEvaluator.Evaluate(new[]{unit},set.Lap,ctx.Aligned,ctx.Events,ctx.Lap.IsClean,ctx.ReferenceAligned,ctx.Settings)[0];p.TimeS=cp.TimeS;p.EntrySpeedMs=cp.EntrySpeedMs;p.ExitSpeedMs=set.Lap[unit.CornerIndices.Last()].ExitSpeedMs;
 // These exclusions do not return, so the metric is still computed. A non-finite metric at the end
 // replaces this reason with the channel reason.
 if(!cp.Valid||!ctx.Lap.IsClean)p.Exclusion=cp.Reason.Length>0?cp.Reason:"Lap timing/driving validity excluded";else if(ctx.EffectiveHz<ctx.Settings.MinHzForDerivatives)p.Exclusion="Sparse telemetry";
 int i=unit.CornerIndices[0];var own=set.Lap[i];var refp=set.Reference[i];if(refp==null){p.Exclusion="Reference-side technique unavailable";return p;}
 // The signed delta is taken with the lap length, so onsets on either side of the start line
 // compare as a short gap rather than nearly a full lap.
 if(family==PracticeFamily.BrakeTargetConsistency){if(!refp.Valid||!CornerGeometry.IsFinite(refp.BrakeOnS)){p.Exclusion="Reference-side brake onset unavailable";return p;}p.Metric=Math.Abs(CornerGeometry.SignedDelta(refp.BrakeOnS,own.BrakeOnS,set.Map.LapLength));}
 else if(family==PracticeFamily.ThrottlePickupConsistency){var th=ctx.Board.Get<ThrottleStatus>();var tm=th!=null&&th.LapNumber==ctx.Lap.LapNumber&&i<th.Corners.Length?th.Corners[i]:null;if(tm!=null&&tm.CornerId==unit.CornerIds[0]&&tm.Valid&&tm.PickupTimingReliable)p.Metric=Math.Abs(tm.PickupDeltaM);}
 else if(family==PracticeFamily.BrakeReleaseSmoothness){var b=BrakeTechniqueMetrics.Measure(ctx.Aligned,set.Map.Corners[i],own,ctx.Events,ctx.DerivativesAllowed,ctx.Settings,double.NaN);if(b.Valid)p.Metric=1-b.ReleaseSmoothness;}
 // Only non-finite values are caught here. A metric that no branch assigned keeps whatever value
 // PracticePass starts with.
 if(double.IsNaN(p.Metric)||double.IsInfinity(p.Metric))p.Exclusion="Required technique channels or measurements unavailable";
 return p;}}
 public static class PartialPracticeMeasures{
  /// <summary>Evaluates a validated lap section against one selected same-context reference segment.</summary>
  public static PracticePass Measure(LapRecord lap,LapRecord reference,PracticeFamily family,int unit,CoachSettings settings){
   var pass=new PracticePass{SourceId=EvidenceSnapshots.SourceId(lap),RecordedUtc=lap.RecordedUtc};
   // Each failed check returns at once, so Exclusion holds the first reason met and the context
   // and metric stay unset.
   if(lap.Track.IsUnknown||reference==null||reference.Track.IsUnknown)return Exclude(pass,"A known track identity is required for comparable practice");
   var a=PartialAttemptReferences.Validate(lap,false);var b=PartialAttemptReferences.Validate(reference,false);
   if(a==null||b==null||lap.Trace.SampleHz<settings.MinHzForDerivatives)return Exclude(pass,"Segment timing, driving validity or telemetry coverage excluded");
   if(lap.GameContext!=reference.GameContext||lap.PhysicsEra!=reference.PhysicsEra||lap.Track.Value!=reference.Track.Value||lap.Trace.CarCode!=reference.Trace.CarCode)return Exclude(pass,"Incompatible game/car/physics/track");
   // The unit is a 1-based brake-zone ordinal into the reference's onset distances, so unit 1
   // reads OnsetDistances[0].
   if(unit<1||unit>reference.Geometry.OnsetDistances.Length)return Exclude(pass,"Observed segment brake-zone ordinal unavailable");
   var t=lap.Trace;var r=reference.Trace;
   // Brake values must be finite percentages from 0 to 100. This lets the onset and release scans
   // below compare them without NaN checks.
   if(t.BrakePct==null||r.BrakePct==null||t.OwnS==null||r.OwnS==null||t.BrakePct.Any(x=>!Finite(x)||x<0||x>100)||r.BrakePct.Any(x=>!Finite(x)||x<0||x>100))return Exclude(pass,"Complete finite brake inputs unavailable");
   // The same physical start/end lines and direction must bound both attempts; reverse geometry cannot be aligned by inventing scale.
   if(Math.Abs(a.Geometry.LapLength-b.Geometry.LapLength)>5
    ||LapRecorder.Dist(t.X[0],t.Z[0],r.X[0],r.Z[0])>5
    ||LapRecorder.Dist(t.X[t.Count-1],t.Z[t.Count-1],r.X[r.Count-1],r.Z[r.Count-1])>5
    ||(t.X[1]-t.X[0])*(r.X[1]-r.X[0])+(t.Z[1]-t.Z[0])*(r.Z[1]-r.Z[0])<=0)return Exclude(pass,"Segment geometry/start/end/direction differs");
   // The attempt trace is mapped onto the reference geometry, so aligned.RefS gives each attempt
   // sample a distance along the reference.
   var aligned=LapAligner.Align(t,b.Geometry,settings);
   // Every sample must locate within 5 of the reference line, and the trace must start and end
   // within 5 of the reference ends.
   if(aligned.Located.Any(x=>x==0)||aligned.LateralErrorM.Any(x=>x>5)||aligned.RefS[0]>5||b.Geometry.LapLength-aligned.RefS[t.Count-1]>5)return Exclude(pass,"Segment geometry/alignment coverage differs");
   // The zone runs from this onset to the next onset, or to the reference length for the last
   // zone. For example, with onsets 120, 480 and 900, unit 2 gives target 480 and end 900.
   double target=reference.Geometry.OnsetDistances[unit-1];double end=unit<reference.Geometry.OnsetDistances.Length?reference.Geometry.OnsetDistances[unit]:b.Geometry.LapLength;
   // The search opens 25 before the reference onset so that early braking can still be found, and
   // it stops 5 short of the next zone.
   int zoneStart=aligned.IndexAtRefS(Math.Max(0,target-25)),zoneEnd=Math.Min(t.Count-1,aligned.IndexAtRefS(end-5));
   int on=zoneStart;while(on<=zoneEnd&&!(t.BrakePct[on]>=settings.BrakeOnsetPct))on++;
   if(on>zoneEnd)return Exclude(pass,"Observed brake onset unavailable");
   // The off index is the first sample below the released threshold. Reaching zoneEnd counts as
   // braking that never ended inside the zone.
   int off=on;while(off<zoneEnd&&t.BrakePct[off]>=settings.BrakeReleasedPct)off++;
   if(off>=zoneEnd||!Finite(t.BrakePct[off]))return Exclude(pass,"Complete brake release not observed");
   // The key includes the reference attempt and zone ordinal, so only passes against the same
   // segment zone are grouped together.
   pass.Context=string.Join("|",lap.GameContext,lap.PhysicsEra,lap.Track.Value,lap.Trace.CarCode,"segment",reference.AttemptId,unit,settings.AssistAbs,settings.AssistAsm,settings.AssistCountersteer,settings.AdaptiveContextTag);
   pass.TimeS=t.DurationS;pass.EntrySpeedMs=t.SpeedMs[0];pass.ExitSpeedMs=t.SpeedMs[t.Count-1];
   if(family==PracticeFamily.BrakeTargetConsistency)pass.Metric=Math.Abs(aligned.RefS[on]-target);
   else if(family==PracticeFamily.BrakeReleaseSmoothness){var metrics=BrakeTechniqueMetrics.Measure(aligned,null,new CornerMetrics{BrakeOnS=aligned.RefS[on],BrakeOffS=aligned.RefS[Math.Max(on,off-1)]},new LapEvent[0],true,settings,end);if(metrics.Valid)pass.Metric=1-metrics.ReleaseSmoothness;}
   else{
    // Segment pickup intentionally has no ABS fallback: unavailable driver input is excluded before threshold use.
    bool driver1;bool driver2;float[] signal1=ThrottleMetrics.ChooseSignal(t,0,out driver1);float[] signal2=ThrottleMetrics.ChooseSignal(r,0,out driver2);
    if(signal1==null||signal2==null||!driver1||!driver2)return Exclude(pass,"Validated driver throttle input required for segment pickup practice");
    bool rejected1;bool rejected2;bool[] mask1=ThrottleMetrics.BuildMask(t,signal1,driver1,out rejected1);bool[] mask2=ThrottleMetrics.BuildMask(r,signal2,driver2,out rejected2);
    if(!rejected1||!rejected2)return Exclude(pass,"Shift/TCS flags unavailable for comparable segment pickup");
    // The attempt's pickup is searched in reference distance from its own release point. The
    // reference's pickup, on the next line, uses its own distances from the target onset. Both
    // searches stop 5 before the zone end.
    double pickup=Pickup(t,aligned.RefS,signal1,mask1,aligned.RefS[off],end-5,settings.ThrottlePickupPct);
    double pickup2=Pickup(r,r.OwnS,signal2,mask2,target,end-5,settings.ThrottlePickupPct);
    if(Finite(pickup)&&Finite(pickup2))pass.Metric=Math.Abs(pickup-pickup2);
   }
   if(!Finite(pass.Metric))return Exclude(pass,"Selected technique measure unavailable");
   return pass;}
  /// <summary>
  /// Rebuilds a lap record with lap number 0 and empty observations. Its length is the last
  /// own-distance sample, or 0 for an empty trace, and it returns null when position or distance
  /// channels are missing.
  /// </summary>
  internal static LapRecord FromSaved(PartialAttemptRecord saved){
   if(saved==null||saved.Trace.X==null||saved.Trace.Z==null||saved.Trace.OwnS==null)return null;
   var t=saved.Trace;var p=new TracePoint[t.Count];for(int i=0;i<p.Length;i++)p[i]=new TracePoint(t.X[i],t.Z[i],t.OwnS[i]);
   return new LapRecord(0,new CompletedLap(p,saved.Onsets,t.Count==0?0:t.OwnS[t.Count-1],false),t,new LapObservations(),saved.RecordedUtc,saved.PhysicsEra){AttemptId=saved.SourceId,GameContext=saved.GameContext,Track=TrackKey.Parse(saved.Track,""),Flags=saved.Flags};}
  static PracticePass Exclude(PracticePass pass,string reason){pass.Exclusion=reason;return pass;}
  /// <summary>
  /// Only the first upward crossing inside the range is judged. The signal must then stay at or
  /// above the threshold for at least 0.1 s, with no masked or non-finite sample from i-1 to j;
  /// otherwise NaN is returned without trying later crossings. For example, a threshold of 20
  /// crossed at 3.00 s with samples every 0.05 s needs j at 3.10 s still within the end distance.
  /// </summary>
  static double Pickup(LapTrace trace,float[] distance,float[] signal,bool[] mask,double start,double end,double threshold){
   for(int i=1;i<trace.Count;i++)if(!(distance[i]<start)&&!(distance[i]>end)&&signal[i-1]<threshold&&signal[i]>=threshold){int j=i;while(j<trace.Count-1&&trace.TimeS[j]-trace.TimeS[i]<0.1)j++;if(trace.TimeS[j]-trace.TimeS[i]<0.1||distance[j]>end)return double.NaN;for(int k=i-1;k<=j;k++)if(mask[k]||!Finite(signal[k])||(k>=i&&signal[k]<threshold))return double.NaN;return distance[i];}
   return double.NaN;}
 static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}}
 public sealed class PracticeLapEvidence{public CoachingEvidence Evidence{get;set;}}
}
