namespace SyvoNor.Core
{
    /// <summary>
    /// Source of the reference lap the coach delivers cues against.
    /// </summary>
    public abstract class ReferenceService
    {
        public abstract void OnFrame(FrameContext ctx);
        public abstract ReferenceRecord TakePendingCueReference();
        public abstract void OnLapRecorded(LapRecord lap);
        public abstract ReferenceRecord Active {get;}
        public abstract TrackKey Track {get;}
        public abstract CarIdentity Car {get;}
        /// <summary>User action: forget the stored targets for this track and car.</summary>
        public abstract void ResetReference(bool byUser);
        /// <summary>Per-session state; stored references are untouched.</summary>
        public abstract void ResetSession();
        /// <summary>
        /// The track segment bests are kept for; the current track unless overridden.
        /// </summary>
        public virtual TrackKey SegmentTrack { get { return Track; } }
    }
}
