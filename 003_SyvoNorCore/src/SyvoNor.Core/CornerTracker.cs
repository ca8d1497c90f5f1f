/*
 * Resolves the car's position against the current corner map on every frame and writes corner id,
 * phase and apex flag into the frame context. Offer runs on a worker thread and swaps an immutable
 * map-plus-geometry pair with Volatile.Write. OnFrame reads that pair once per frame, so a map is
 * never used with another map's geometry. Distance along the loop comes from the locator when
 * geometries match, or from projecting the car position otherwise. That distance is turned into
 * forward offsets from the corner's segment start and cut into phases. A status is published only
 * when the result changes.
 */
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Follows the car through the current corner map: fills the frame's CornerId, Phase and
    /// ApexPassed for the later analyzers and publishes <see cref="CornerLiveStatus"/> on change.
    /// </summary>
    public sealed class CornerTracker : CoachAnalyzer
    {
        // Half-length of the Mid phase around the apex, shortened to half the entry/exit spans.
        const double MidHalfM = 15.0;

        readonly CoachSettings _s;
        Tracked _tracked;
        /// <summary>
        /// Cache of the last SameGeometry answer, keyed by reference identity of the cue and map
        /// geometry. It is touched only from OnFrame, so it needs no volatile access.
        /// </summary>
        ReferenceLap _sameCue, _sameGeometry;
        bool _same;
        /// <summary>
        /// The last status published, compared against each frame's result to skip duplicate
        /// publishes.
        /// </summary>
        CornerLiveStatus _published;

        public CornerTracker(CoachSettings settings) { _s = settings; }

        public override string Name { get { return "CornerTracker"; } }
        public override int Order { get { return 100; } }

        /// <summary>A new map on its own geometry (null clears it). Worker thread.</summary>
        public void Offer(CornerMap map)
        {
            // A null map clears tracking, after which every frame reports corner -1, Unknown phase
            // and no apex.
            Volatile.Write(ref _tracked, map == null ? null : new Tracked(map, map.GeometryReference));
        }

        /// <summary>A new map for the live cue geometry: rebased onto it when the geometries differ.</summary>
        public void Offer(CornerMap map, ReferenceLap cue)
        {
            // With no map, no usable cue, or a cue on the same geometry, the map is kept on its
            // own geometry. Otherwise it is rebased, and the cue becomes the geometry that later
            // projections use.
            if (map == null || cue == null || cue.Points == null || cue.Points.Length < 2
                || CornerGeometry.SameGeometry(map.GeometryReference, cue)) { Offer(map); return; }
            Volatile.Write(ref _tracked, new Tracked(map.Rebase(cue, _s), cue));
        }

        public override void OnFrame(FrameContext ctx)
        {
            var tracked = Volatile.Read(ref _tracked);
            int id = -1;
            var phase = CornerPhase.Unknown;
            bool apex = false;
            double s;
            // Outside the Driving session, or without a live distance, the defaults below go to
            // the context unchanged.
            if (tracked != null && ctx.Session == SessionState.Driving && LiveS(ctx, tracked, out s))
            {
                var map = tracked.Map;
                int i = map.IndexAt(s);
                if (i >= 0)
                {
                    var c = map.Corners[i];
                    // A corner's segment runs to the next corner's segment start, wrapping from
                    // the last corner to the first. With a single corner that would be a zero
                    // span, so the full lap is used.
                    double end = map.Corners[(i + 1) % map.Corners.Length].SegmentStartS;
                    double L = map.LapLength;
                    // All positions become forward offsets from the segment start, so the lap line
                    // inside a segment does not matter. For example, with L 4000, a start at 3950
                    // and an apex at 30, apexAt is 80.
                    double at = CornerGeometry.Forward(c.SegmentStartS, s, L);
                    double span = map.Corners.Length == 1 ? L : CornerGeometry.Forward(c.SegmentStartS, end, L);
                    double entry = CornerGeometry.Forward(c.SegmentStartS, c.EntryS, L);
                    double apexAt = CornerGeometry.Forward(c.SegmentStartS, c.ApexS, L);
                    double exit = CornerGeometry.Forward(c.SegmentStartS, c.ExitS, L);
                    // If entry, apex and exit are not in order inside the span (any NaN also
                    // fails), the whole segment is treated as entry to exit.
                    if (!(entry <= apexAt && apexAt <= exit && exit <= span)) { entry = 0; exit = span; }
                    // Mid covers the apex plus or minus 15 m, cut to half the entry-apex and
                    // apex-exit distances. For example, an entry at 20 and an apex at 40 give
                    // before = 10, so Mid starts at 30.
                    double before = System.Math.Min(MidHalfM, (apexAt - entry) / 2.0);
                    double after = System.Math.Min(MidHalfM, (exit - apexAt) / 2.0);
                    id = c.Id;
                    apex = CornerGeometry.IsFinite(apexAt) && at >= apexAt;
                    // Before the entry point, brake corners report Braking and all others report
                    // Straight. Past the exit is Straight too.
                    if (at < entry) phase = c.Type == CornerType.Brake ? CornerPhase.Braking : CornerPhase.Straight;
                    else if (at < apexAt - before) phase = CornerPhase.Entry;
                    else if (at <= apexAt + after) phase = CornerPhase.Mid;
                    else if (at <= exit) phase = CornerPhase.Exit;
                    else phase = CornerPhase.Straight;
                }
            }
            ctx.CornerId = id;
            ctx.Phase = phase;
            ctx.ApexPassed = apex;

            var last = _published;
            string name = phase.ToString();
            // The context fields above are written every frame. The board only hears of a change
            // in id, apex flag or phase name.
            if (last != null && last.CornerId == id && last.ApexPassed == apex && last.Phase == name) return;
            _published = new CornerLiveStatus { CornerId = id, ApexPassed = apex, Phase = name };
            if (ctx.Board != null) ctx.Board.Publish(_published);
        }

        // The car's distance on the map geometry: the locator's S when the map shares the cue
        // geometry, else the position projected onto the map's own loop.
        bool LiveS(FrameContext ctx, Tracked tracked, out double s)
        {
            s = double.NaN;
            var geometry = tracked.Geometry;
            // The locator's distance is used only when the cue and map geometries match, or when
            // the map has no geometry. The match is recomputed only when either reference object
            // changes.
            if (ctx.CueReference != null && ctx.Location.Found)
            {
                if (!ReferenceEquals(_sameCue, ctx.CueReference) || !ReferenceEquals(_sameGeometry, geometry))
                {
                    _sameCue = ctx.CueReference;
                    _sameGeometry = geometry;
                    _same = geometry == null || CornerGeometry.SameGeometry(geometry, ctx.CueReference);
                }
                if (_same) { s = ctx.Location.S; return CornerGeometry.IsFinite(s); }
            }
            if (geometry == null) return false;
            double d;
            // Projection is accepted only within LostThresholdMetres of the loop. Farther away the
            // car counts as off the map.
            return CornerGeometry.Project(geometry, ctx.Frame.PosX, ctx.Frame.PosZ, out s, out d) && d <= _s.LostThresholdMetres;
        }

        /// <summary>
        /// Pairs a map with the loop its distances are measured on. The fields are readonly, so a
        /// published pair is never altered after the swap.
        /// </summary>
        sealed class Tracked
        {
            public readonly CornerMap Map;
            public readonly ReferenceLap Geometry;
            public Tracked(CornerMap map, ReferenceLap geometry) { Map = map; Geometry = geometry; }
        }
    }
}
