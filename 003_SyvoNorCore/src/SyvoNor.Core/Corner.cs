/*
 * Holds one mapped corner as a read-only record of its positions, apex coordinates, geometry,
 * classification and grouping ids. No public setter exists, so With is the only way to change
 * values: it builds a new Corner and copies the fields the caller did not override. ClassOf turns
 * an apex speed in metres per second into the speed band a corner is given.
 */
using System;

namespace SyvoNor.Core
{
    // One mapped corner. Every distance is lap-relative on the map lap.
    public sealed class Corner
    {
        public Corner(int id, CornerDirection direction, double entryS, double apexS, double exitS,
            double apexX, double apexZ, double turnAngleRad, double radiusM, CornerType type,
            SpeedClass speedClass, double referenceApexSpeedMs, int brakePointIndex,
            double segmentStartS, int complexId, bool stableIdentity)
        {
            Id = id; Direction = direction; EntryS = entryS; ApexS = apexS; ExitS = exitS;
            ApexX = apexX; ApexZ = apexZ; TurnAngleRad = turnAngleRad; RadiusM = radiusM;
            Type = type; SpeedClass = speedClass; ReferenceApexSpeedMs = referenceApexSpeedMs;
            BrakePointIndex = brakePointIndex; SegmentStartS = segmentStartS;
            ComplexId = complexId; StableIdentity = stableIdentity;
        }

        public int Id { get; private set; }
        public CornerDirection Direction { get; private set; }
        public double EntryS { get; private set; }
        public double ApexS { get; private set; }
        public double ExitS { get; private set; }
        public double ApexX { get; private set; }
        public double ApexZ { get; private set; }
        public double TurnAngleRad { get; private set; }
        public double RadiusM { get; private set; }
        public CornerType Type { get; private set; }
        public SpeedClass SpeedClass { get; private set; }
        public double ReferenceApexSpeedMs { get; private set; }
        public int BrakePointIndex { get; private set; }
        public double SegmentStartS { get; private set; }
        public int ComplexId { get; private set; }
        public bool StableIdentity { get; private set; }

        /// <summary>
        /// Each null argument keeps this corner's current value. Direction, ApexX, ApexZ,
        /// TurnAngleRad and RadiusM are not parameters here, so they always carry over unchanged.
        /// </summary>
        internal Corner With(int? id = null, double? entryS = null, double? apexS = null,
            double? exitS = null, CornerType? type = null, SpeedClass? speedClass = null,
            double? referenceApexSpeedMs = null, int? brakePointIndex = null,
            double? segmentStartS = null, int? complexId = null, bool? stableIdentity = null)
        {
            return new Corner(
                id ?? Id, Direction, entryS ?? EntryS, apexS ?? ApexS, exitS ?? ExitS,
                ApexX, ApexZ, TurnAngleRad, RadiusM, type ?? Type, speedClass ?? SpeedClass,
                referenceApexSpeedMs ?? ReferenceApexSpeedMs, brakePointIndex ?? BrakePointIndex,
                segmentStartS ?? SegmentStartS, complexId ?? ComplexId,
                stableIdentity ?? StableIdentity);
        }

        // <100 km/h Low, <=160 km/h Medium, above High.
        internal static SpeedClass ClassOf(double speedMs)
        {
            // A NaN speed fails every comparison below, so it would fall through to Medium anyway;
            // this line makes that result explicit.
            if (double.IsNaN(speedMs)) return SpeedClass.Medium;
            // Converts metres per second to km/h: 27 m/s is 97.2 km/h, so Low. 30 m/s is 108 km/h,
            // so Medium. 50 m/s is 180 km/h, so High. Exactly 160 km/h stays Medium because the
            // test is strictly greater.
            double kmh = speedMs * 3.6;
            if (kmh < 100) return SpeedClass.Low;
            if (kmh > 160) return SpeedClass.High;
            return SpeedClass.Medium;
        }
    }
}
