namespace SyvoNor.Core
{
    /// <summary>
    /// The brake targets of one base reference, one row per cued point: where the cue
    /// aims, the base's own onset there (NaN when the row came from another source),
    /// the release and the zone's deceleration.
    /// </summary>
    public sealed class CueTargetSet
    {
        public ReferenceRecord Base;
        public ReferenceRecord Source;
        public bool Progressive;
        public ReferencePick SourceKind;
        public double[] TargetS = new double[0];
        public double[] OwnBestS = new double[0];
        public double[] ReleaseS = new double[0];
        public double[] ZoneDecelMs2 = new double[0];

        public int Count { get { return TargetS.Length; } }

        /// <summary>The base's own cued brake points, each targeted where it is.</summary>
        public static CueTargetSet OwnPoints(ReferenceRecord baseRecord, bool progressive, ReferencePick kind, ReferenceRecord source)
        {
            int[] cues = baseRecord.CueBrakePointIndices;
            int n = cues.Length;
            var set = new CueTargetSet
            {
                Base = baseRecord,
                Source = source,
                Progressive = progressive,
                SourceKind = kind,
                TargetS = new double[n],
                OwnBestS = new double[n],
                ReleaseS = new double[n],
                ZoneDecelMs2 = new double[n],
            };
            for (int i = 0; i < n; i++)
            {
                BrakePoint point = baseRecord.BrakePoints[cues[i]];
                set.TargetS[i] = point.S;
                set.OwnBestS[i] = point.S;
                set.ReleaseS[i] = point.ReleaseS;
                set.ZoneDecelMs2[i] = point.ZoneDecelMs2;
            }
            return set;
        }
    }
}
