// Stands in for SimHub's GT7 packet class (GTReader.GTPacket), the raw object behind
// StatusDataBase.GetRawDataObject() for Gran Turismo 7. Members carry the names and GT7 packet
// types that SyvoNor's RawDataAdapter looks up.
namespace GTReader
{
    /// <summary>An X/Y/Z triple of the packet (position, velocity, angular velocity, road plane).</summary>
    public struct GTVector
    {
        public float X;
        public float Y;
        public float Z;

        public GTVector(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    /// <summary>The car's rotation: X/Y/Z, with W carrying the orientation relative to north.</summary>
    public struct GTRotation
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public GTRotation(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public class GTPacket
    {
        public int PacketId;
        public GTVector Position;
        public GTVector Velocity;
        public GTRotation Rotation;
        public GTVector AngularVelocity;
        public float BodyHeight;
        public float EngineRPM;
        public float[] Tire_SurfaceTemperature = new float[4];
        public short LapsInRace;
        public short MinAlertRPM;
        public short MaxAlertRPM;
        public short CalculatedMaxSpeed;
        public ushort Flags;
        /// <summary>Low nibble of GT7's gear byte: 0 reverse, 15 neutral.</summary>
        public byte CurrentGear;
        /// <summary>High nibble of GT7's gear byte: 15 means no suggestion.</summary>
        public byte SuggestedGear;
        public byte Throttle;
        public byte ThrottleFiltered;
        public byte BrakeFiltered;
        public GTVector RoadPlane;
        public float[] Wheel_RevPerSecond = new float[4];
        public float[] Tire_Radius = new float[4];
        public float[] Tire_SusHeight = new float[4];
        public float ClutchPedal;
        public float ClutchEngagement;
        public float RPMFromClutchToGearbox;
        public float TransmissionTopSpeed;
        public float[] GearRatios = new float[8];
        public int CarCode;
        public float WheelRotation;
        public float FillerFloatFB;
        public float Sway;
        public float Heave;
        public float Surge;
        /// <summary>One surface letter per tyre (FL, FR, RL, RR).</summary>
        public char[] SurfaceType = new char[4];
        public int CurrentLapTime;
        public float[] WheelSteeringAngle = new float[2];
        public float WheelBase;
        public string CarCategory;
    }
}
