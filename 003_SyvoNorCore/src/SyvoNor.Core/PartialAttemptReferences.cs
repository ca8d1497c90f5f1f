/*
 * Persists each finished lap attempt as a binary file and keeps up to 32 validated attempts in
 * memory as partial-lap reference candidates. Candidates are grouped by a SHA-256 context key
 * (game, era, track, car code) plus a geometry hash, and within a group only the shortest-duration
 * attempt is kept. Record and LoadKnown both feed candidates through Validate and then Publish.
 * MatchStart later picks a candidate whose pinned start the car is crossing in the right
 * direction. The candidate array is replaced as a whole on every change rather than edited in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SyvoNor.Core
{
    internal sealed class PartialAttemptReferences
    {
        /// <summary>
        /// Validated snapshot of one attempt. Namespace is assigned after construction, by Record
        /// or LoadKnownFile, and serves as the lap's segment context id.
        /// </summary>
        internal sealed class Candidate
        {
            public Candidate(LapRecord lap, ReferenceLap geometry) { Id=lap.AttemptId; Era=lap.PhysicsEra; Track=lap.Track.Value; CarCode=lap.Trace.CarCode; Geometry=geometry; Game=lap.GameContext; DurationS=lap.Trace.DurationS; }
            public string Id { get; }
            public string Era { get; }
            public string Track { get; }
            public int CarCode { get; }
            public string Game { get; }
            public ReferenceLap Geometry { get; }
            public double DurationS { get; }
            public string Namespace { get; internal set; }
        }
        /// <summary>
        /// Publish and ForgetUnknown always swap in a new array, so a reader iterating the old
        /// array never sees it change mid-loop.
        /// </summary>
        private readonly FileStore _store; private readonly CoachLog _log; private volatile Candidate[] _candidates=new Candidate[0];
        public PartialAttemptReferences(FileStore store, CoachLog log) { _store=store; _log=log; }
        public void Record(LapRecord lap)
        {
            // The attempt file is written before validation, so rejected laps are still saved. A
            // write failure is only logged, and the rest of Record still runs.
            try { _store.WriteAtomic("attempts/"+lap.AttemptId+".gtbat", output=>{ using(var w=new BinaryWriter(output,Encoding.UTF8,true)){ w.Write("GTBATTEMPT"); w.Write(1); w.Write(lap.AttemptId); w.Write(lap.AttemptEnd); w.Write(lap.Track.Value); w.Write(lap.Car.Key); w.Write(lap.PhysicsEra); w.Write(lap.GameContext); w.Write(lap.RecordedUtc.Ticks); w.Write(lap.LapTimeMs); w.Write((int)lap.TimeSource); w.Write((int)lap.Flags); w.Write(lap.Geometry.OnsetDistances.Length); foreach(var s in lap.Geometry.OnsetDistances) w.Write(s); LapTraceCodec.Write(w,lap.Trace);} }); }
            catch(Exception ex){ _log.Error("attempt save failed: "+ex.Message); }
            var candidate=Validate(lap); if(candidate==null) return;
            // A matching prior candidate hands on its namespace, so the segment context id stays
            // the same even when the new geometry hashes differently.
            var prior=_candidates.FirstOrDefault(c=>SameContext(c,candidate)&&SameGeometry(c.Geometry,candidate.Geometry)); candidate.Namespace=prior?.Namespace ?? Key(lap.GameContext,lap.PhysicsEra,lap.Track.Value,lap.Trace.CarCode)+"-"+GeometryKey(candidate.Geometry); lap.SegmentContextId=candidate.Namespace;
            // The prior candidate is replaced only by a strictly shorter attempt; on equal
            // duration the prior stays.
            if(prior!=null && prior.DurationS <= candidate.DurationS) return;
            Publish(candidate,prior);
            // Blank era or game still publishes in memory, but no segmentrefs file is written.
            if(string.IsNullOrWhiteSpace(lap.PhysicsEra)||string.IsNullOrWhiteSpace(lap.GameContext)) return;
            var id=candidate.Namespace;
            try{
                // The segment reference is a byte copy of the attempt file just written, so both
                // share the same format.
                using(var saved=_store.OpenRead("attempts/"+lap.AttemptId+".gtbat")) _store.WriteAtomic("segmentrefs/"+id+".gtbat",output=>saved.CopyTo(output));
            }catch(Exception ex){ _log.Error("segment reference save failed: "+ex.Message); }
        }
        internal static Candidate Validate(LapRecord lap, bool demonstration=false)
        {
            // Demonstration laps need DemonstrationOnly instead of Timed and Driven, and they may
            // be replays and may have no onsets.
            const LapFlags baseRequired=LapFlags.CompleteTrace|LapFlags.SignificantTrace; var required=baseRequired|(demonstration?LapFlags.DemonstrationOnly:(LapFlags.Timed|LapFlags.Driven));
            var t=lap.Trace;
            if((lap.Flags&required)!=required||(!demonstration&&(lap.Flags&LapFlags.Replay)!=0)||t.Count<20||!Finite(t.DurationS)||t.DurationS<3.0||!Finite(lap.Geometry.LapLength)||lap.Geometry.LapLength<100.0||t.CarCode<0||(t.Channels&TelemetryChannels.CarCode)==0||(!demonstration&&lap.Geometry.OnsetDistances.Length==0)||t.X==null||t.Z==null||t.TimeS==null||t.SpeedMs==null) return null;
            var points=lap.Geometry.Points; if(points.Length<10||points.Any(p=>!Finite(p.X)||!Finite(p.Z)||!Finite(p.S))) return null;
            if(!Finite(t.TimeS[0])||!Finite(t.SpeedMs[0])||!Finite(t.X[0])||!Finite(t.Z[0])) return null;
            double distance=0;
            // Each step must have dt in (0, 1] s and move no more than twice the faster speed
            // times dt plus 20 m. For example, 50 m/s over 0.1 s allows 30 m. OwnS must never
            // decrease and must stay within max(2 m, 1%) of the summed planar distance; at 500 m
            // that is 5 m.
            for(int i=1;i<t.Count;i++){ double dt=t.TimeS[i]-t.TimeS[i-1]; if(!Finite(dt)||dt<=0||dt>1||!Finite(t.X[i])||!Finite(t.Z[i])||!Finite(t.SpeedMs[i])) return null; double bound=Math.Max(t.SpeedMs[i],t.SpeedMs[i-1])*dt*2.0+20.0; distance+=LapRecorder.Dist(t.X[i-1],t.Z[i-1],t.X[i],t.Z[i]); if(LapRecorder.Dist(t.X[i-1],t.Z[i-1],t.X[i],t.Z[i])>bound) return null; if(t.OwnS!=null&&(!Finite(t.OwnS[i])||t.OwnS[i]<t.OwnS[i-1]||Math.Abs(t.OwnS[i]-distance)>Math.Max(2.0,distance*0.01))) return null; }
            // Onsets within 30 m of the start or 10 m of the end are dropped.
            var onsets=lap.Geometry.OnsetDistances.Where(s=>s>30&&s<lap.Geometry.LapLength-10).ToArray();
            return onsets.Length==0&&!demonstration?null:new Candidate(lap,ReferenceLap.Segment(points,onsets,lap.Geometry.LapLength));
        }
        public void LoadKnown(string game,string era,TrackKey track,int carCode)
        {
            if(track==null||carCode<0||string.IsNullOrWhiteSpace(game)||string.IsNullOrWhiteSpace(era)) return;
            // Up to 32 segmentrefs files whose names begin with the context key are loaded. Raw
            // attempt files are scanned, the last 64 of the listing in reverse, only when none
            // exist and the track is unknown.
            var key=Key(game,era,track.Value,carCode); var files=_store.List("segmentrefs",key+"*.gtbat").Take(32).ToArray(); foreach(var file in files) LoadKnownFile(file,game,era,track,carCode);
            if(files.Length==0 && track.IsUnknown) foreach(var file in _store.List("attempts","*.gtbat").Reverse().Take(64)) LoadKnownFile(file,game,era,track,carCode);
        }
        private void LoadKnownFile(string path,string game,string era,TrackKey track,int carCode)
        { var saved=PartialAttemptFile.Load(_store,path); if(saved==null||saved.GameContext!=game||saved.PhysicsEra!=era||saved.Track!=track.Value||saved.Trace.Count<20||saved.Trace.CarCode!=carCode||saved.Trace.X==null||saved.Trace.Z==null||saved.Trace.OwnS==null) return; var trace=saved.Trace; var points=new TracePoint[trace.Count]; for(int i=0;i<points.Length;i++) points[i]=new TracePoint(trace.X[i],trace.Z[i],trace.OwnS[i]); var record=new LapRecord(0,new CompletedLap(points,saved.Onsets,trace.OwnS[trace.Count-1],false),trace,new LapObservations(),saved.RecordedUtc,era){AttemptId=saved.SourceId,GameContext=game,Track=track,Flags=saved.Flags}; var candidate=Validate(record); if(candidate!=null){ const string prefix="-geometry-v2-"; var id=Path.GetFileNameWithoutExtension(path); var canonical=path.StartsWith("segmentrefs/",StringComparison.Ordinal) && id.StartsWith(Key(game,era,track.Value,carCode)+prefix,StringComparison.Ordinal) && id.Length==Key(game,era,track.Value,carCode).Length+prefix.Length+64 && id.Substring(Key(game,era,track.Value,carCode).Length+prefix.Length).All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f')); candidate.Namespace=canonical?id:Key(game,era,track.Value,carCode)+"-"+GeometryKey(candidate.Geometry); var prior=_candidates.FirstOrDefault(c=>SameContext(c,candidate)&&SameGeometry(c.Geometry,candidate.Geometry)); if(prior==null||candidate.DurationS<prior.DurationS) Publish(candidate,prior); } }
        public void ForgetUnknown() { _candidates=_candidates.Where(c=>c.Track!=TrackKey.Unknown.Value).ToArray(); }
        /// <summary>
        /// The prior is removed by reference, the candidate is appended, and only the newest 32
        /// entries are kept.
        /// </summary>
        private void Publish(Candidate candidate,Candidate prior){ var updated=_candidates.Where(c=>!ReferenceEquals(c,prior)).Concat(new[]{candidate}).ToArray(); _candidates=updated.Skip(Math.Max(0,updated.Length-32)).ToArray(); }
        private static bool SameContext(Candidate a,Candidate b)=>a.Game==b.Game&&a.Era==b.Era&&a.Track==b.Track&&a.CarCode==b.CarCode;
        /// <summary>
        /// Lap lengths must agree within max(2 m, 1%), which is 40 m on a 4000 m lap. Seventeen
        /// positions at each sixteenth of the lap must agree within 3 m at the ends and 5 m in
        /// between.
        /// </summary>
        private static bool SameGeometry(ReferenceLap a,ReferenceLap b)=>Math.Abs(a.LapLength-b.LapLength)<=Math.Max(2.0,a.LapLength*0.01)&&Enumerable.Range(0,17).All(i=>{ var pa=PointAt(a,a.LapLength*i/16.0); var pb=PointAt(b,b.LapLength*i/16.0); var limit=i==0||i==16?3.0:5.0; return LapRecorder.Dist(pa.X,pa.Z,pb.X,pb.Z)<=limit; });
        /// <summary>
        /// Interpolates linearly between stored points with u clamped to [0, 1]. Past the last
        /// point it returns that point's position, but with S set to the requested distance.
        /// </summary>
        private static TracePoint PointAt(ReferenceLap geometry,double distance){ var p=geometry.Points; int i=1; while(i<p.Length-1&&p[i].S<distance)i++; double u=p[i].S>p[i-1].S?Math.Max(0,Math.Min(1,(distance-p[i-1].S)/(p[i].S-p[i-1].S))):0; return new TracePoint(p[i-1].X+(p[i].X-p[i-1].X)*u,p[i-1].Z+(p[i].Z-p[i-1].Z)*u,distance); }
        private static string GeometryKey(ReferenceLap geometry)
        {
            // Hashes the same 17 sample positions in round-trip invariant format, so any
            // coordinate difference yields a different key. That is why Record reuses a prior
            // namespace.
            var builder=new StringBuilder(); for(int i=0;i<=16;i++){ var point=PointAt(geometry,geometry.LapLength*i/16.0); builder.Append(point.X.ToString("R",CultureInfo.InvariantCulture)).Append(',').Append(point.Z.ToString("R",CultureInfo.InvariantCulture)).Append(';'); }
            using(var sha=SHA256.Create()) return "geometry-v2-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Produces 64 lowercase hex characters, which serve as the file-name prefix in LoadKnown.
        /// </summary>
        private static string Key(string game,string era,string track,int car){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(game+"\n"+era+"\n"+track+"\n"+car))).Replace("-","").ToLowerInvariant();}

        public Candidate MatchStart(TelemetryFrame f,TelemetryFrame previous,bool hasPrevious,string era,TrackKey track,string game)
        {
            // The previous frame supplies the heading, so no match is possible without it.
            if(!hasPrevious)return null; Candidate best=null;
            foreach(var c in _candidates)
            {
                if(!Compatible(c,f,era,track,game)) continue; var s=c.Geometry.Points[0];
                if(LapRecorder.Dist(f.PosX,f.PosZ,s.X,s.Z)>5) continue;
                // Velocity must agree with the pinned start, so an opposite heading cannot borrow it.
                double dx=f.PosX-previous.PosX,dz=f.PosZ-previous.PosZ;
                // Moves under 0.2 m since the previous frame give no usable heading (0.04 is 0.2
                // squared).
                if(dx*dx+dz*dz<0.04) continue;
                if(dx*(c.Geometry.Points[1].X-s.X)+dz*(c.Geometry.Points[1].Z-s.Z)<=0) continue;
                // Two nearby candidates with different geometry make the start ambiguous, so no
                // candidate is returned.
                if(best!=null && !SameGeometry(best.Geometry,c.Geometry)) return null;
                if(best==null||c.DurationS<best.DurationS)best=c;
            }
            return best;
        }

        public static bool Compatible(Candidate c,TelemetryFrame f,string era,TrackKey track,string game)
        {
            // Car code, era and game must all match exactly, and the frame must carry the car code
            // channel.
            if((f.Channels&TelemetryChannels.CarCode)==0||f.CarCode!=c.CarCode||era!=c.Era||game!=c.Game) return false;
            // A null track counts as unknown, and the car must be live on track, not in a pause,
            // loading screen, replay or menu.
            if((track??TrackKey.Unknown).Value!=c.Track||!f.OnTrack||f.Paused||f.Loading||f.GameReplay||f.GameInMenu)return false;
            return true;
        }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
