using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Short, Short, Long cues to each reference onset. An optional
    /// OnsetShiftProvider may shift the target by a bounded amount before the
    /// first cue is spoken.
    /// </summary>
    public sealed class BrakeCueScheduler
    {
        private const double FrameSeconds=1.0/60.0;
        private readonly CoachSettings _s;
        private ReferenceLap _ref;
        private int _stage;
        private double _shift;
        private bool _shiftFrozen;
        private double _passedShift;
        private int _targetIdx=-1;
        private int _doneIdx=-1;
        private double _progressSinceDone=double.NaN;
        private double _prevS=double.NaN;
        private int _passedIdx=-1;

        public BrakeCueScheduler(CoachSettings settings)
        {
            _s=settings;
            NextBrakeIn=double.NaN;
            ArmCheckBrakeIn=double.NaN;
        }

        /// <summary>Index of the onset currently targeted, or -1.</summary>
        public int CornerIndex => _targetIdx;

        /// <summary>Seconds from the driver to the *displayed* onset, which a
        /// frozen shift can move. NaN when no target.</summary>
        public double NextBrakeIn {get;private set;}

        /// <summary>Time to the brake point ignoring a later (negative) shift;
        /// an earlier (positive) shift still counts. NaN when no target.</summary>
        internal double ArmCheckBrakeIn {get;private set;}

        public int Stage => _stage;

        /// <summary>Current physical stopping point actually targeted by the
        /// scheduler, including any bounded release shift. NaN without a target.</summary>
        public double CurrentTargetS
        {
            get
            {
                if(_ref==null||_targetIdx<0||_targetIdx>=_ref.OnsetDistances.Length) return double.NaN;
                double s=_ref.OnsetDistances[_targetIdx]-_shift,len=_ref.LapLength;
                if(len>0){ if(s<0) s+=len; else if(s>=len) s-=len; }
                return s;
            }
        }

        /// <summary>Shift frozen into the current target, 0 if no shift applies,
        /// or NaN until a shift has been frozen.</summary>
        public double CurrentShiftMetres => _shiftFrozen ? _shift : double.NaN;

        /// <summary>Consulted once a target reaches its shift freeze. A negative
        /// value moves the target later, a positive one earlier; both are
        /// bounded by the coach settings.</summary>
        public OnsetShiftProvider ShiftProvider { get; set; }

        /// <summary>Round temporary-guidance use only: an actually driven lap
        /// may also return to an onset consumed while it was driven.</summary>
        internal bool RearmLoneOnset { get; set; }

        public void SetReference(ReferenceLap reference)
        {
            double passedAbsolute=double.NaN,passedOnset=double.NaN;
            if(_ref!=null)
            {
                var old=_ref.OnsetDistances;
                // The passed onset is captured in absolute distance before the fields are cleared,
                // so a new reference cannot re-target an onset the driver has just cleared.
                if(_passedIdx>=0&&_passedIdx<old.Length){ passedOnset=old[_passedIdx]; passedAbsolute=passedOnset-_passedShift; }
                else if(_stage==AudioCueStage.Passed&&_shiftFrozen&&_shift>0&&_targetIdx>=0&&_targetIdx<old.Length&&!double.IsNaN(_prevS))
                { double d=SignedForward(_prevS,old[_targetIdx],_ref.LapLength); if(d>=-_shift&&d<0){ passedOnset=old[_targetIdx]; passedAbsolute=passedOnset-_shift; } }
            }
            _ref=reference; _targetIdx=-1; _stage=0; _doneIdx=-1; _progressSinceDone=_prevS=double.NaN;
            NextBrakeIn=ArmCheckBrakeIn=double.NaN; ClearShift();
            _passedIdx=-1;
            if(!double.IsNaN(passedAbsolute)) CarryPassed(passedAbsolute,passedOnset);
        }
        public void Reset()
        { _targetIdx=-1;_stage=0;_doneIdx=-1;_progressSinceDone=double.NaN;_prevS=double.NaN;NextBrakeIn=ArmCheckBrakeIn=double.NaN;ClearShift();_passedIdx=-1; }

        private double ClampShift(double raw,double speed,double ttaUnshifted)
        {
            if(double.IsNaN(raw)||double.IsInfinity(raw)) return 0;
            // The earlier shift is capped so the first Short still falls after
            // the freeze and before the onset; the later shift has its own bound.
            double early=Math.Min(_s.ApproachShiftMaxEarlierM,_s.ApproachShiftMaxEarlierSeconds*speed);
            // This cap keeps the first Short after the freeze by at least one frame. With a 3 s
            // freeze, a 2 s first beep and 50 m/s, the cap is (3 - 2 - 1/60) * 50, about 49.2 m.
            early=Math.Min(early,(_s.BrakeShiftFreezeSeconds-_s.FirstBeepSeconds-FrameSeconds)*speed);
            // A target already closer than the first-beep window gets no earlier shift, because
            // early is floored at 0 below.
            early=Math.Min(early,(ttaUnshifted-_s.FirstBeepSeconds-FrameSeconds)*speed);
            if(early<0) early=0; double late=Math.Max(0,_s.ApproachShiftMaxLaterM);
            return raw>early?early:(raw<-late?-late:raw);
        }
        private double SelectionOnset(double[] o,int i){ return i==_passedIdx?o[i]-_passedShift:i==_targetIdx?o[i]-_shift:o[i]; }
        private void CarryPassed(double longS,double onsetS)
        {
            // Picks the new onset nearest the old one within PassToleranceMetres. Its shift covers
            // how far the driver is already past it plus the tolerance.
            if(_ref==null)return;var o=_ref.OnsetDistances;double len=_ref.LapLength,leftward=Math.Max(0,_s.PassToleranceMetres);int best=-1;double bestGap=double.MaxValue,bestShift=0;
            for(int i=0;i<o.Length;i++)
            {
                double ahead=SignedForward(o[i],longS,len),nextOnset=SignedForward(o[i],onsetS,len);
                if(ahead<-leftward||nextOnset>leftward)continue;
                double gap=Math.Abs(nextOnset); if(gap<bestGap){best=i;bestGap=gap;bestShift=Math.Max(0,ahead)+leftward;}
            }
            if(best>=0){_passedIdx=best;_passedShift=bestShift;}
        }

        private void ClearShift(){_shift=0;_shiftFrozen=false;}

        private double SignedForward(double s,double onset,double lapLength)
        {
            // On a closed lap the difference is wrapped into (-len/2, len/2], so positive means
            // the driver is past the onset. With len 1000, s 10 and onset 990, -980 becomes +20.
            // On an open reference the raw difference is returned.
            double d=s-onset; if(_ref!=null&&!_ref.IsClosed)return d; if(d>lapLength/2)d-=lapLength;else if(d<=-lapLength/2)d+=lapLength;return d;
        }

        /// <summary>
        /// Advance the state machine and append zero/one/two onset cues. Called
        /// once per telemetry frame, from one thread. Speed is in m/s.
        /// </summary>
        public void Update(LocateResult loc,double speedMs,List<Cue> cuesOut)
        {
            if(_ref==null||!loc.Found||_ref.OnsetDistances.Length==0)
            { NextBrakeIn=double.NaN;ArmCheckBrakeIn=double.NaN;_prevS=double.NaN; return; }

            var o=_ref.OnsetDistances;
            double len=_ref.LapLength;
            // The speed floor keeps every time-to-onset finite at standstill.
            double v=Math.Max(speedMs,_s.MinSpeedForTtaMs);
            double leadS=Math.Max(0,_s.AudioLeadMs)/1000.0;
            double leadMetres=leadS*v;
            // Progress is wrap-aware distance since the last Long. It stays NaN until a target
            // completes, and _prevS is cleared when location is lost so no jump is counted.
            if(!double.IsNaN(_prevS)&&!double.IsNaN(_progressSinceDone)) _progressSinceDone+=SignedForward(loc.S,_prevS,len);
            _prevS=loc.S;

            // After passing the exact target onset, that same onset
            // is immediately "onset ahead" under signed wrap-aware distance.
            // Keep the passed onset's residual tolerance until the driver leaves
            // it behind. A shifted early target is allowed earlier negative error.
            if(_passedIdx>=0)
            {
                double error=SignedForward(loc.S,o[_passedIdx],len);
                // The passed onset is dropped once the driver is behind it (error < 0 with no
                // shift) or beyond it by more than its shift.
                if(error>=0||error< -_passedShift) _passedIdx=-1;
            }
            // Only a lone targetless onset is temporary-guide-only. On a real
            // multi-onset circuit it must remain available for the next lap.
            bool rearmLone=_ref.IsClosed&&RearmLoneOnset&&_stage==AudioCueStage.Passed&&o.Length==1&&_targetIdx==_doneIdx&&!double.IsNaN(_progressSinceDone)&&_progressSinceDone>=len/2;
            if(rearmLone)ClearShift();

            // A target already passed within its later shift must
            // not be replaced by the following onset.
            int searchIdx=-1;double searchOnset=0;
            if(_shiftFrozen&&_shift<0&&_targetIdx>=0)
            {
                double k=SignedForward(loc.S,o[_targetIdx],len);
                // Holds the same target while it is inside its later shift. The remaining distance
                // -_shift - k is re-expressed from loc.S so tta still counts down to the shifted
                // point.
                if(k>=0&&k<-_shift){searchIdx=_targetIdx;searchOnset=loc.S+(-_shift-k);}
            }
            if(searchIdx<0)
            {
            for(int i=0;i<o.Length;i++)
            {
                double onset=SelectionOnset(o,i);
                if(onset>loc.S){searchIdx=i;searchOnset=onset;break;}
            }
            if(searchIdx<0)
            {
                if(!_ref.IsClosed)
                {
                    // Straight-ended sequences keep only the onsets collected;
                    // do not invent terminal stops. First-pass completion
                    // reaches here only after its authored final onset.
                    if(_targetIdx>=0&&(_stage==AudioCueStage.BraceNow||_stage==AudioCueStage.Immediate)&&loc.S-o[_targetIdx]<=_s.PassToleranceMetres) cuesOut.Add(Cue.Long);
                    _stage=AudioCueStage.Passed;NextBrakeIn=ArmCheckBrakeIn=double.NaN;return;
                }
                searchIdx=0;searchOnset=SelectionOnset(o,0)+len;
                // An early shift or a carried passed onset can leave the wrapped first onset still
                // behind. In that case the next onset is used, or a lone onset moves one more lap
                // ahead.
                if(searchOnset<=loc.S&&(_shift>0||_passedIdx>=0))
                { if(o.Length>1){searchIdx=1;searchOnset=SelectionOnset(o,1)+len;} else searchOnset+=len; }
            }
            }

            int prev=_targetIdx;
            if(prev>=0)
            {
                double signed=SignedForward(loc.S,o[prev]-_shift,len);
                // The window opens leadMetres before the onset so the Long sounds on time. For
                // example, a 150 ms lead at 40 m/s gives 6 m.
                bool inTolerance=signed>=-leadMetres&&signed<=_s.PassToleranceMetres;
                if((_stage==AudioCueStage.BraceNow||_stage==AudioCueStage.Immediate)&&inTolerance)
                {
                    // Starting progress at 0 lets the half-lap rule below hold this target done
                    // until the driver is well clear.
                    cuesOut.Add(Cue.Long);_stage=AudioCueStage.Passed; _doneIdx=prev;_progressSinceDone=0;
                }
                else
                {
                // Teleported or respawned past the onset.
                if((_stage==AudioCueStage.BraceNow||_stage==AudioCueStage.Immediate)&&signed>_s.PassToleranceMetres)_stage=0;
                // Once the onset is wholly behind the driver (signed distance
                // past +tolerance), done and passed.
                if(_stage==AudioCueStage.Passed && signed>_s.PassToleranceMetres)_stage=0;
                }
                // Once both the shifted and the original onset are behind,
                // drop the shift.
                if(_shiftFrozen&&signed>_s.PassToleranceMetres
                    &&SignedForward(loc.S,o[prev],len)>_s.PassToleranceMetres) ClearShift();
            }
            if(searchIdx!=_targetIdx)
            {
                double outgoingLateShift=_shiftFrozen&&_shift>0&&prev>=0?SignedForward(loc.S,o[prev],len):double.NaN;
                // Changing from an existing target clears the carried passed onset. When there was
                // no target, the carried one from SetReference is kept.
                _passedIdx=prev>=0?-1:_passedIdx;
                // An early-shifted target passed before its original onset keeps
                // that onset as the passed one, with its shift.
                if(_shiftFrozen&&_shift>0&&prev>=0&&outgoingLateShift>=-_shift&&outgoingLateShift<0)
                { _passedIdx=prev;_passedShift=_shift; }
                _targetIdx=searchIdx;_stage=0;ClearShift();
                // A target picked up already inside a cue window skips the Shorts it is too late
                // for. The Immediate check runs second so it wins when both hold.
                double newTargetSecondsToLeadCue=(searchOnset-loc.S)/v-leadS;
                if(newTargetSecondsToLeadCue<=_s.FirstBeepSeconds)_stage=AudioCueStage.BraceNow;
                if(newTargetSecondsToLeadCue<=_s.SecondBeepSeconds)_stage=AudioCueStage.Immediate;
            }
            // Within half a lap of a completed target, that same target stays done.
            if(_stage!=AudioCueStage.Passed&&_targetIdx==_doneIdx&&!double.IsNaN(_progressSinceDone)&&_progressSinceDone<len/2)_stage=AudioCueStage.Passed;

            // Once an existing target is passed it resumes its normal
            // cue-scheduling from the current cycle position.
            if(rearmLone)
            {
                _stage=0;
                double rearmSecondsToLeadCue=(searchOnset-loc.S)/v-leadS;
                if(rearmSecondsToLeadCue<=_s.FirstBeepSeconds)_stage=AudioCueStage.BraceNow;
                if(rearmSecondsToLeadCue<=_s.SecondBeepSeconds)_stage=AudioCueStage.Immediate;
                _doneIdx=-1;_progressSinceDone=double.NaN;
            }

            // Freeze the shift once, before the target's first cue, when its
            // unshifted time drops under the freeze window.
            var provider=ShiftProvider;
            // The shift is fixed only while _stage is 0, so it never changes once the first cue of
            // a target has been queued.
            if(provider!=null&&!_shiftFrozen&&_stage==0)
            {
                double ttaUnshifted=(searchOnset-loc.S)/v-leadS;
                if(ttaUnshifted<=_s.BrakeShiftFreezeSeconds)
                {
                    double raw;
                    try{ raw=provider.GetShiftMetres(_targetIdx,o[_targetIdx],loc.S,speedMs); }
                    catch(Exception){ raw=0; }
                    // Freezing happens even when the clamp returns 0, so the provider is asked
                    // once per target. A NaN, infinite or throwing provider means no shift.
                    _shift=ClampShift(raw,v,ttaUnshifted);_shiftFrozen=true;searchOnset-=_shift;
                }
            }

            double tta=(searchOnset-loc.S)/v;
            // Removing only a later shift keeps arming on the undelayed point. With 1.8 s
            // unshifted and a -10 m shift at 50 m/s, NextBrakeIn is 2.0 and ArmCheckBrakeIn is
            // 1.8.
            NextBrakeIn=tta;ArmCheckBrakeIn=_shift<0?tta+_shift/v:tta;

            // Cues are anchored to when the driver's lead cue
            // SOUNDS, not when the telemetry frame is processed. Queue latency
            // sits between the two, so firing on the frame clock each comes
            // out late by the full lead. Judge against the shifted target.
            double secondsToLeadCue=tta-leadS;
            // Long-only onsets skip the two Short cues but keep their staging.
            bool longOnly=_ref.OnsetModes[_targetIdx]==OnsetCueMode.LongOnly;
            // Only one stage advances per frame, so the two Shorts always come on separate frames.
            if(_stage==0&&secondsToLeadCue<=_s.FirstBeepSeconds){ if(!longOnly)cuesOut.Add(Cue.Short);_stage=AudioCueStage.BraceNow; }
            else if(_stage==AudioCueStage.BraceNow&&secondsToLeadCue<=_s.SecondBeepSeconds){ if(!longOnly)cuesOut.Add(Cue.Short);_stage=AudioCueStage.Immediate; }
        }
    }
}
