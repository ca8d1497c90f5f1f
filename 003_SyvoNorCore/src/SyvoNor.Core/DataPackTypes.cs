using System.Linq;

namespace SyvoNor.Core
{
    /// <summary>One track as the pack names it — a row of tracks.csv.
    /// LengthM, ElevationM and LongestStraightM are NaN when the pack left
    /// them empty.</summary>
    public sealed class TrackInfo
    {
        public TrackInfo(string trackId, int courseCode, string name, string baseName, int layout, bool isReverse, string reverseOf,
            double lengthM, int corners, double longestStraightM, double elevationM, string bopClass, bool hasPath)
        {
            // Null texts become empty strings, so callers can compare fields without checking for
            // null.
            TrackId = trackId ?? "";
            CourseCode = courseCode;
            Name = name ?? "";
            BaseName = baseName ?? "";
            Layout = layout;
            IsReverse = isReverse;
            ReverseOf = reverseOf ?? "";
            // Taken as given: NaN stays NaN and is not replaced with zero.
            LengthM = lengthM;
            Corners = corners;
            LongestStraightM = longestStraightM;
            ElevationM = elevationM;
            BopClass = bopClass ?? "";
            HasPath = hasPath;
        }

        public string TrackId { get; }
        public int CourseCode { get; }
        public string Name { get; }
        public string BaseName { get; }
        public int Layout { get; }

        /// <summary>True for a reversed layout.</summary>
        public bool IsReverse { get; }

        /// <summary>The reversed counterpart's TrackId, or empty when this
        /// layout has none.</summary>
        public string ReverseOf { get; }

        public double LengthM { get; }
        public int Corners { get; }
        public double LongestStraightM { get; }
        public double ElevationM { get; }

        /// <summary>The pack's BopClass cell, verbatim.</summary>
        public string BopClass { get; }

        /// <summary>The pack's HasPath flag, read as-is.</summary>
        public bool HasPath { get; }
    }

    /// <summary>One surveyed path of a track, from track_paths.bin.</summary>
    public sealed class TrackPath
    {
        public TrackPath(string trackId, Vec3[] points,
            Vec3 startPoint, double startHeadingRad, double lengthM)
        {
            TrackId = trackId ?? "";
            // The incoming array is cloned, so later changes by the caller do not reach the path;
            // null becomes an empty path.
            Points = points == null ? new Vec3[0] : (Vec3[])points.Clone();
            StartPoint = startPoint;
            StartHeadingRad = startHeadingRad;
            LengthM = lengthM;
        }

        public string TrackId { get; }

        /// <summary>The surveyed polyline; a copy of what was passed in.</summary>
        public Vec3[] Points { get; }

        /// <summary>Where the path starts.</summary>
        public Vec3 StartPoint { get; }

        /// <summary>Heading at the start, in radians.</summary>
        public double StartHeadingRad { get; }

        /// <summary>Metres.</summary>
        public double LengthM { get; }
    }

    /// <summary>One named corner the surveyor placed an apex for — a row of
    /// corners.csv.</summary>
    public sealed class SurveyedCorner
    {
        public SurveyedCorner(string trackId, int number, string name, string direction,
            double apexX, double apexZ)
        {
            TrackId = trackId ?? "";
            Number = number;
            Name = name ?? "";
            Direction = direction ?? "";
            ApexX = apexX;
            ApexZ = apexZ;
        }

        public string TrackId { get; }

        public int Number { get; }

        public string Name { get; }

        /// <summary>Direction token, kept verbatim.</summary>
        public string Direction { get; }

        /// <summary>The apex's X coordinate; NaN when the pack left it empty.</summary>
        public double ApexX { get; }

        /// <summary>The apex's Z coordinate; NaN when the pack left it empty.</summary>
        public double ApexZ { get; }
    }
}
