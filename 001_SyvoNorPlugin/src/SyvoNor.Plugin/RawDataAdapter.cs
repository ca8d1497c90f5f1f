/*
 * Turns each telemetry update SimHub hands over into a TelemetryFrame, and stays idle unless the
 * game name or raw object type marks the data as Gran Turismo 7. When the raw object's type
 * changes, Resolve runs and ResolveV2 tries candidate member paths in order, keeping the first set
 * that fits for each channel. Each set becomes compiled delegates, and the reachable channels are
 * summarised in PresentChannels. Each frame, TryToFrameCore then FillV2 read every resolved
 * channel into the shared scratch buffers and set one Channels bit per channel read. Failures are
 * counted per channel, so a bad channel is dropped alone, and 30 whole-frame exceptions in a row
 * disable the adapter until the game name changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using GameReaderCommon;
using SyvoNor.Core;
using SimHub;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Reads the raw Gran Turismo 7 packet that GameReaderCommon hands over and converts it into a
    /// TelemetryFrame. The packet's member paths are resolved by reflection once per raw type.
    ///
    /// A missing field is *not* a failure: it just means the game does not send it, and that
    /// channel is reported as missing.
    /// </summary>
    public sealed partial class RawDataAdapter
    {
        private Func<object, object> _posX;
        private Func<object, object> _posZ;
        private Func<object, object> _flags;
        /// <summary>
        /// Raw type the channel delegates were compiled for; a different type, or null, makes the
        /// next frame call Resolve again.
        /// </summary>
        private Type _resolvedFor;
        private Type _channelsFor;
        /// <summary>
        /// Set either by 30 frame exceptions in a row or by the CarCoordinates fallback finding no
        /// coordinates; only a change of game name clears it.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// When set, position comes from SimHub's CarCoordinates array instead of raw members, and
        /// the raw PosY channel is skipped.
        /// </summary>
        private bool _useCarCoordinates;
        /// <summary>
        /// Game name seen last frame; comparing against it is what resets the per-game state.
        /// </summary>
        private string _lastGame;
        /// <summary>
        /// Shared limit for whole-frame failures and per-channel drops: 30 consecutive failures
        /// trips either one.
        /// </summary>
        private const int MaxConsecutiveFailures = 30;
        /// <summary>
        /// Counts exceptions thrown by whole frames in a row; a successful frame sets it back to 0.
        /// </summary>
        private int _consecutiveFailures;
        /// <summary>
        /// Keeps the "not GT7" info line to one log entry per game.
        /// </summary>
        private bool _loggedNotGt7;

        /// <summary>
        /// One slot per multi-member channel; null means no candidate resolved for the current raw
        /// type.
        /// </summary>
        private Channel _packetId;
        private Channel _posY;
        private Channel _velocity;
        private Channel _rotation;
        private Channel _angularVelocity;
        private Channel _throttle;
        private Channel _throttleInput;
        private Channel _brakeOutput;
        private Channel _rpm;
        private Channel _gearboxRpm;
        private Channel _gear;
        private Channel _suggestedGear;
        private Channel _gearByte;
        private Channel _clutch;
        private Channel _wheelOmega;
        private Channel _tyreRadius;
        private Channel _suspHeight;
        private Channel _tyreTemp;
        private Channel _bodyHeight;
        private Channel _roadPlane;
        private Channel _alertRpm;
        private Channel _calculatedMaxSpeed;
        private Channel _gearRatios;
        private Channel _carCode;
        private Channel _lapsInRace;
        private Channel _transmissionTopSpeed;
        private Channel _steering;
        private Channel _accel;
        private Channel _currentLapTime;
        private Channel _wheelSteer;
        private Channel _wheelbase;
        private LetterChannel _surface;
        private ObjectChannel _category;

        private const TelemetryChannels AllPacketChannels =
              TelemetryChannels.PacketId | TelemetryChannels.PosY | TelemetryChannels.Velocity | TelemetryChannels.Rotation
            | TelemetryChannels.AngularVelocity | TelemetryChannels.Throttle | TelemetryChannels.ThrottleInput
            | TelemetryChannels.BrakeOutput | TelemetryChannels.Rpm | TelemetryChannels.GearboxRpm | TelemetryChannels.Gear
            | TelemetryChannels.SuggestedGear | TelemetryChannels.Clutch | TelemetryChannels.RawFlags
            | TelemetryChannels.WheelOmega | TelemetryChannels.TyreRadius | TelemetryChannels.SuspHeight
            | TelemetryChannels.TyreTemp | TelemetryChannels.BodyHeight | TelemetryChannels.RoadPlane
            | TelemetryChannels.AlertRpm | TelemetryChannels.CalculatedMaxSpeed | TelemetryChannels.GearRatios
            | TelemetryChannels.CarCode | TelemetryChannels.LapsInRace | TelemetryChannels.TransmissionTopSpeed
            | TelemetryChannels.Steering | TelemetryChannels.Accel | TelemetryChannels.Surface
            | TelemetryChannels.CurrentLapTime | TelemetryChannels.WheelSteer | TelemetryChannels.Wheelbase
            | TelemetryChannels.Category;

        /// <summary>
        /// Started once, so TimestampMs is milliseconds since the adapter was built and only grows,
        /// whatever the game's own clock does.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>
        /// Reads "unresolved" until a frame sets "NotGt7", "NoFields" or "Error".
        /// </summary>
        public string StatusText { get; private set; } = "unresolved";

        /// <summary>Public members of the raw object and their types, for the UI's troubleshooting export.</summary>
        public string MemberDump { get; private set; } = "";

        /// <summary>True once conversion has failed `MaxConsecutiveFailures` times in a row; it stays
        /// off until the game changes.</summary>
        public bool Disabled { get { return _failed; } }

        /// <summary>
        /// The channels the resolved raw type provides, minus any channel dropped after repeated
        /// read failures.
        /// </summary>
        public TelemetryChannels PresentChannels { get; private set; }

        // The buffer is written and read only on SimHub's adapter thread. It is sized for the
        // widest channel (the eight gear ratios), so no readout allocates.
        private readonly double[] _buf = new double[8];
        /// <summary>
        /// Four surface codes, FL, FR, RL, RR, filled by ReadLetters and read straight after in
        /// FillV2.
        /// </summary>
        private readonly int[] _letters = new int[4];

        /// <summary>
        /// Either test is enough: a matching game name, or a raw object whose type is named
        /// GTPacket or sits in the GTReader namespace.
        /// </summary>
        private static bool IsGt7(string gameName, object raw)
        {
            // Case-insensitive substring match, so "Gran Turismo 7" passes on "turismo".
            if (gameName != null
                && (gameName.IndexOf("turismo", StringComparison.OrdinalIgnoreCase) >= 0
                    || gameName.IndexOf("gt7", StringComparison.OrdinalIgnoreCase) >= 0))
                return true;

            // With a null raw object this falls through to false unless the name already matched.
            Type t = raw?.GetType();
            return t != null && (t.Name == "GTPacket" || t.Namespace == "GTReader");
        }

        /// <summary>
        /// Wraps TryToFrameCore so no exception reaches SimHub; any exception counts toward
        /// disabling the adapter.
        /// </summary>
        public bool TryToFrame(GameData data, out TelemetryFrame frame)
        {
            try
            {
                // Only a clean success clears the counter. A false return without an exception,
                // such as no data or not GT7, leaves it as it was.
                bool ok = TryToFrameCore(data, out frame);
                if (ok) _consecutiveFailures = 0;
                return ok;
            }
            catch (Exception ex)
            {
                // The out frame is reset because TryToFrameCore may have half-filled it before
                // throwing.
                frame = default(TelemetryFrame);
                _consecutiveFailures++;
                // At 30 failures in a row the adapter turns off and logs once. Below that, the raw
                // type is forgotten so the next frame resolves all paths again.
                if (_consecutiveFailures >= MaxConsecutiveFailures)
                {
                    if (!_failed)
                    {
                        _failed = true;
                        StatusText = "Error";
                        SimHub.Logging.Current.Error("SyvoNor: telemetry conversion failed " + _consecutiveFailures
                            + " times in a row, adapter disabled until the game changes. " + ex);
                    }
                }
                else
                {
                    // Forcing a re-resolve lets a changed or partly built raw type recover without
                    // waiting for 30 failures.
                    _resolvedFor = null;
                }
                return false;
            }
        }

        /// <summary>
        /// Order matters: game-change reset, GT7 check, resolution, timestamp, position,
        /// SimHub-normalised fields, flags, then FillV2 for the raw channels.
        /// </summary>
        private bool TryToFrameCore(GameData data, out TelemetryFrame frame)
        {
            frame = default(TelemetryFrame);
            var nd = data.NewData;
            // No new data this tick is not an error and leaves the failure counter alone.
            if (nd == null) return false;

            // A new game name clears the disable flag, the failure count and the one-time log, and
            // forgets the resolved type so the next GT7 packet resolves from scratch.
            if (data.GameName != _lastGame)
            {
                _lastGame = data.GameName;
                _resolvedFor = null;
                _channelsFor = null;
                _failed = false;
                _loggedNotGt7 = false;
                _consecutiveFailures = 0;
            }

            object raw = nd.GetRawDataObject();
            // The check runs every frame, but the log and status change happen once per game.
            if (!IsGt7(data.GameName, raw))
            {
                if (!_loggedNotGt7)
                {
                    _loggedNotGt7 = true;
                    StatusText = "NotGt7";
                    SimHub.Logging.Current.Info("SyvoNor: game '" + data.GameName
                        + "' (raw type " + (raw == null ? "null" : raw.GetType().FullName)
                        + ") is not Gran Turismo 7, staying idle.");
                }
                return false;
            }

            // IsGt7 can pass on the game name alone, so a null raw object still has to be turned
            // away here.
            if (raw == null) return false;

            // Resolution runs only when the packet's runtime type differs from the one cached, so
            // normal frames skip all reflection.
            if (_resolvedFor != raw.GetType()) Resolve(raw);
            // Covers a disable from either the exception path in TryToFrame or the coordinates
            // check below.
            if (_failed) return false;

            // Taken before any channel is read, so every field in one frame shares this time.
            frame.TimestampMs = _clock.Elapsed.TotalMilliseconds;

            // In coordinate mode, a missing or short array disables the adapter with "NoFields"
            // rather than counting as a transient failure.
            if (_useCarCoordinates)
            {
                double[] coords = nd.CarCoordinates;
                if (coords == null || coords.Length < 3)
                {
                    if (!_failed)
                    {
                        _failed = true;
                        StatusText = "NoFields";
                        SimHub.Logging.Current.Warn("SyvoNor: neither raw Position nor CarCoordinates available, staying idle.");
                    }
                    return false;
                }
                // Indexes 0, 1 and 2 are taken as X, Y and Z; PosY's bit is set here because
                // FillV2 skips the raw PosY channel in this mode.
                frame.PosX = coords[0];
                frame.PosZ = coords[2];
                frame.PosY = coords[1];
                frame.Channels |= TelemetryChannels.PosY;
            }
            else
            {
                frame.PosX = ToDouble(_posX(raw));
                frame.PosZ = ToDouble(_posZ(raw));
            }

            // SimHub gives km/h; dividing by 3.6 gives m/s, so 180 km/h becomes 50.
            frame.SpeedMs = nd.SpeedKmh / 3.6;
            frame.BrakePct = nd.Brake;
            frame.LapCount = nd.CurrentLap;
            // Lap times are truncated to whole milliseconds by the int cast.
            frame.BestLapMs = (int)nd.BestLapTime.TotalMilliseconds;
            frame.LastLapMs = (int)nd.LastLapTime.TotalMilliseconds;

            // Without `_flags` the word falls back to "on track" alone.
            int flags = _flags != null ? ToInt(_flags(raw)) : 1;
            // Bit 0 is on-track, bit 1 paused, bit 2 loading; flags 5, for example, is on track
            // and loading, so Paused ends up true.
            bool onTrack = (flags & 1) != 0;
            bool paused = (flags & 2) != 0;
            bool loading = (flags & 4) != 0;

            frame.OnTrack = onTrack;
            // Loading is folded into Paused so consumers stop on a loading screen even without
            // reading the Loading field.
            frame.Paused = data.GamePaused || paused || loading;

            // FillV2 reads the same raw object and flag word, so it must run after position and
            // flags are set.
            FillV2(data, nd, raw, flags, ref frame);
            return true;
        }

        /// <summary>
        /// Each Read or ReadLetters call overwrites the shared buffer, so every block copies its
        /// values out before the next read. A channel that fails leaves its frame fields at default
        /// and its Channels bit clear.
        /// </summary>
        private void FillV2(GameData data, StatusDataBase nd, object raw, int flags, ref TelemetryFrame f)
        {
            // Local alias for the buffer Read fills; b[0] onward holds the latest channel's values
            // in candidate path order.
            double[] b = _buf;

            // The flag word's bit is reported only when a real flags member exists, not for the
            // fallback value 1.
            if (_flags != null)
            {
                f.RawFlags = flags;
                f.Loading = (flags & 4) != 0;
                f.Channels |= TelemetryChannels.RawFlags;
            }

            // These host-side fields come from GameData, so their bits are always set.
            f.GameReplay = data.GameReplay;
            f.GameInMenu = data.GameInMenu;
            f.Channels |= TelemetryChannels.HostReplayFlags;

            // Nonzero ABSActive counts as active.
            f.AbsActive = nd.ABSActive != 0;
            f.Channels |= TelemetryChannels.AbsActive;

            // Packet id passes through the double buffer and is cast back, which stays exact for
            // any int value.
            if (Read(_packetId, raw)) { f.PacketId = (int)b[0]; f.Channels |= TelemetryChannels.PacketId; }
            // Skipped in coordinate mode, where PosY already came from CarCoordinates.
            if (!_useCarCoordinates && Read(_posY, raw)) { f.PosY = b[0]; f.Channels |= TelemetryChannels.PosY; }

            // Buffer order follows the candidate paths, for example Velocity.X, .Y, .Z into
            // b[0..2].
            if (Read(_velocity, raw))     { f.VelX = b[0]; f.VelY = b[1]; f.VelZ = b[2]; f.Channels |= TelemetryChannels.Velocity; }
            // b[3] is either a real W component or, for later candidates, an orientation field
            // standing in W's place, so QuatW is not always a quaternion part.
            if (Read(_rotation, raw))     { f.QuatX = b[0]; f.QuatY = b[1]; f.QuatZ = b[2]; f.QuatW = b[3]; f.Channels |= TelemetryChannels.Rotation; }
            if (Read(_angularVelocity, raw)) { f.AngVelX = b[0]; f.AngVelY = b[1]; f.AngVelZ = b[2]; f.Channels |= TelemetryChannels.AngularVelocity; }

            // Raw 0-255, scaled to the 0-100 the rest of SimHub uses.
            if (Read(_throttle, raw))      { f.ThrottlePct = Pedal(b[0]); f.Channels |= TelemetryChannels.Throttle; }
            if (Read(_throttleInput, raw)) { f.ThrottleInputPct = Pedal(b[0]); f.Channels |= TelemetryChannels.ThrottleInput; }
            if (Read(_brakeOutput, raw))   { f.BrakeOutputPct = Pedal(b[0]); f.Channels |= TelemetryChannels.BrakeOutput; }

            if (Read(_rpm, raw))      { f.Rpm = b[0]; f.Channels |= TelemetryChannels.Rpm; }
            if (Read(_gearboxRpm, raw))
            { f.GearboxRpm = b[0]; f.Channels |= TelemetryChannels.GearboxRpm; }

            // Separate gear members win; the packed byte is read only when neither resolved, which
            // matches how ResolveV2 sets _gearByte.
            if (_gear != null || _suggestedGear != null)
            {
                // For example 0 becomes -1 and 15 becomes 0, while 3 stays 3.
                if (Read(_gear, raw))          { f.Gear = MapGear((int)b[0]); f.Channels |= TelemetryChannels.Gear; }
                if (Read(_suggestedGear, raw)) { f.SuggestedGear = MapSuggestedGear((int)b[0]); f.Channels |= TelemetryChannels.SuggestedGear; }
            }
            else if (Read(_gearByte, raw))
            {
                // Low nibble is the current gear, the next nibble the suggested gear.
                int v = (int)b[0];
                // For example v = 0xF3 gives gear 3 and suggested gear 15, which maps to 0.
                f.Gear = MapGear(v & 0xF);
                f.SuggestedGear = MapSuggestedGear((v >> 4) & 0xF);
                f.Channels |= TelemetryChannels.Gear | TelemetryChannels.SuggestedGear;
            }

            // b[0] is the pedal and b[1] the engagement, following the order of the ClutchPedal,
            // ClutchEngagement candidate.
            if (Read(_clutch, raw))
            { f.ClutchPedal = b[0]; f.ClutchEngagement = b[1]; f.Channels |= TelemetryChannels.Clutch; }

            if (Read(_wheelOmega, raw))  { f.WheelOmegaFL = b[0]; f.WheelOmegaFR = b[1]; f.WheelOmegaRL = b[2]; f.WheelOmegaRR = b[3]; f.Channels |= TelemetryChannels.WheelOmega; }
            if (Read(_tyreRadius, raw))  { f.TyreRadiusFL = b[0]; f.TyreRadiusFR = b[1]; f.TyreRadiusRL = b[2]; f.TyreRadiusRR = b[3]; f.Channels |= TelemetryChannels.TyreRadius; }
            if (Read(_suspHeight, raw))  { f.SuspHeightFL = b[0]; f.SuspHeightFR = b[1]; f.SuspHeightRL = b[2]; f.SuspHeightRR = b[3]; f.Channels |= TelemetryChannels.SuspHeight; }
            if (Read(_tyreTemp, raw))    { f.TyreTempFL = b[0]; f.TyreTempFR = b[1]; f.TyreTempRL = b[2]; f.TyreTempRR = b[3]; f.Channels |= TelemetryChannels.TyreTemp; }

            if (Read(_bodyHeight, raw))
            { f.BodyHeight = b[0]; f.Channels |= TelemetryChannels.BodyHeight; }

            if (Read(_roadPlane, raw))
            {
                f.RoadNormalX = b[0]; f.RoadNormalY = b[1]; f.RoadNormalZ = b[2];
                f.Channels |= TelemetryChannels.RoadPlane;
            }

            // Min then max alert RPM, truncated to int.
            if (Read(_alertRpm, raw))
            { f.MinAlertRpm = (int)b[0]; f.MaxAlertRpm = (int)b[1]; f.Channels |= TelemetryChannels.AlertRpm; }
            // Rounded, not truncated, so 299.6 becomes 300.
            if (Read(_calculatedMaxSpeed, raw))
            { f.CalculatedMaxSpeedKmh = (int)Math.Round(b[0]); f.Channels |= TelemetryChannels.CalculatedMaxSpeed; }

            if (Read(_transmissionTopSpeed, raw))
            { f.TransmissionTopSpeedRaw = b[0]; f.Channels |= TelemetryChannels.TransmissionTopSpeed; }

            // All eight buffer slots are copied. An optional ratio that did not resolve, or that
            // threw once, reads as 0 here.
            if (Read(_gearRatios, raw))
            {
                f.GearRatio1 = b[0]; f.GearRatio2 = b[1]; f.GearRatio3 = b[2]; f.GearRatio4 = b[3];
                f.GearRatio5 = b[4]; f.GearRatio6 = b[5]; f.GearRatio7 = b[6]; f.GearRatio8 = b[7];
                f.Channels |= TelemetryChannels.GearRatios;
            }

            if (Read(_carCode, raw))
            { f.CarCode = (int)b[0]; f.Channels |= TelemetryChannels.CarCode; }
            if (Read(_lapsInRace, raw))
            { f.LapsInRace = (int)b[0]; f.Channels |= TelemetryChannels.LapsInRace; }

            if (Read(_steering, raw))
            { f.SteeringWheelRad = b[0]; f.SteeringRateRadS = b[1]; f.Channels |= TelemetryChannels.Steering; }
            if (Read(_accel, raw))
            { f.SwayMs2 = b[0]; f.HeaveMs2 = b[1]; f.SurgeMs2 = b[2]; f.Channels |= TelemetryChannels.Accel; }

            // Surface is the one channel whose native encoding is a letter per tyre.
            if (ReadLetters(_surface, raw))
            {
                // Each tyre's code is mapped on its own; an unknown code gives SurfaceType.Unknown
                // for that tyre only.
                f.SurfaceFL = Surface(_letters[0]);
                f.SurfaceFR = Surface(_letters[1]);
                f.SurfaceRL = Surface(_letters[2]);
                f.SurfaceRR = Surface(_letters[3]);
                f.Channels |= TelemetryChannels.Surface;
            }

            // Rounded to whole milliseconds, whether the member was a number or a TimeSpan turned
            // into TotalMilliseconds.
            if (Read(_currentLapTime, raw))
            { f.CurrentLapMs = (int)Math.Round(b[0]); f.Channels |= TelemetryChannels.CurrentLapTime; }

            if (Read(_wheelSteer, raw))
            { f.WheelSteerFLRad = b[0]; f.WheelSteerFRRad = b[1]; f.Channels |= TelemetryChannels.WheelSteer; }
            if (Read(_wheelbase, raw))
            { f.DynamicWheelbaseM = b[0]; f.Channels |= TelemetryChannels.Wheelbase; }

            object category;
            // A successful read can still hand back null, which Category maps to Unknown.
            if (ReadObject(_category, raw, out category))
            { f.Category = Category(category); f.Channels |= TelemetryChannels.Category; }

            // Tier tests PresentChannels, what the raw type offers, not this frame's bits, so one
            // failed read does not change it.
            const TelemetryChannels caps = TelemetryChannels.Steering | TelemetryChannels.Accel | TelemetryChannels.Surface
                | TelemetryChannels.CurrentLapTime | TelemetryChannels.WheelSteer | TelemetryChannels.Wheelbase
                | TelemetryChannels.Category;
            // If none of these seven channels resolved, the tier is MembersMissing; if any did, it
            // stays Unknown.
            f.Tier = (PresentChannels & caps) == 0 ? TelemetryTier.MembersMissing : TelemetryTier.Unknown;
        }

        // -----------------------------------------------------------------------------------
        // Resolution
        // -----------------------------------------------------------------------------------

        private void ResolveV2(Type t)
        {
            // Each Candidates(...) is one complete set of member paths, tried in order; the first
            // set whose required paths all compile wins, so earlier names take priority.
            _packetId = Channel.Resolve(t, TelemetryChannels.PacketId, 0,
                Candidates("PacketId"), Candidates("PacketID"), Candidates("SequenceId"), Candidates("Id"));

            _posY = Channel.Resolve(t, TelemetryChannels.PosY, 0,
                Candidates("Position.Y"), Candidates("PositionY"), Candidates("Position_Y"), Candidates("Pos.Y"), Candidates("CarPosition.Y"));

            _velocity = Channel.Resolve(t, TelemetryChannels.Velocity, 0,
                Xyz("Velocity."), Xyz("WorldVelocity."), Candidates("VelocityX", "VelocityY", "VelocityZ"));

            // Quaternion with its own W first, then the same X/Y/Z with an orientation field in W's place.
            var rot = new List<string[]>();
            // Three base names times four W choices give twelve sets; the base's own .W comes
            // first for each name.
            foreach (var name in new[] { "Rotation", "RotationQuaternion", "Orientation" })
                foreach (var w in new[] { name + ".W", "RelativeOrientationToNorth", "OrientationRelativeToNorth", "NorthOrientation" })
                    rot.Add(Candidates(name + ".X", name + ".Y", name + ".Z", w));
            // If nothing fits, _rotation stays null and FillV2 skips the channel.
            _rotation = Channel.Resolve(t, TelemetryChannels.Rotation, 0, rot.ToArray());

            _angularVelocity = Channel.Resolve(t, TelemetryChannels.AngularVelocity, 0,
                Xyz("AngularVelocity."), Candidates("AngularVelocityX", "AngularVelocityY", "AngularVelocityZ"));

            _throttle = Channel.Resolve(t, TelemetryChannels.Throttle, 0, Candidates("Throttle"));
            _throttleInput = Channel.Resolve(t, TelemetryChannels.ThrottleInput, 0,
                Candidates("ThrottleFiltered"), Candidates("ThrottleInput"), Candidates("RawThrottle"), Candidates("Unk1"));
            _brakeOutput = Channel.Resolve(t, TelemetryChannels.BrakeOutput, 0,
                Candidates("BrakeFiltered"), Candidates("BrakeOutput"), Candidates("RawBrake"), Candidates("Unk2"));

            _rpm = Channel.Resolve(t, TelemetryChannels.Rpm, 0,
                Candidates("EngineRPM"), Candidates("EngineRpm"), Candidates("RPM"));
            _gearboxRpm = Channel.Resolve(t, TelemetryChannels.GearboxRpm, 0,
                Candidates("RPMFromClutchToGearbox"), Candidates("GearboxRPM"));

            // Each gear channel resolves on its own; either one alone is enough to skip the packed
            // byte.
            _gear = Channel.Resolve(t, TelemetryChannels.Gear, 0, Candidates("CurrentGear"), Candidates("Gear"));
            _suggestedGear = Channel.Resolve(t, TelemetryChannels.SuggestedGear, 0, Candidates("SuggestedGear"));
            // The packed byte carries both bits, so PresentChannels reports both gear channels
            // when it is the source.
            _gearByte = _gear == null && _suggestedGear == null
                ? Channel.Resolve(t, TelemetryChannels.Gear | TelemetryChannels.SuggestedGear, 0, Candidates("GearByte"), Candidates("Gears"))
                : null;

            _clutch = Channel.Resolve(t, TelemetryChannels.Clutch, 0,
                Candidates("ClutchPedal", "ClutchEngagement"));

            // Array-element paths come before per-wheel named members; both give FL, FR, RL, RR
            // order.
            _wheelOmega = Channel.Resolve(t, TelemetryChannels.WheelOmega, 0,
                Indexed("Wheel_RevPerSecond"), Indexed("WheelRevPerSecond"), Wheels("Wheel{0}_RevPerSecond"), Wheels("Tire{0}_RevPerSecond"));
            _tyreRadius = Channel.Resolve(t, TelemetryChannels.TyreRadius, 0,
                Indexed("Tire_Radius"), Indexed("TireRadius"), Wheels("Tire{0}_TireRadius"));
            _suspHeight = Channel.Resolve(t, TelemetryChannels.SuspHeight, 0,
                Indexed("Tire_SusHeight"), Indexed("SusHeight"), Wheels("Tire{0}_SusHeight"));
            _tyreTemp = Channel.Resolve(t, TelemetryChannels.TyreTemp, 0,
                Indexed("Tire_SurfaceTemperature"), Wheels("Tire{0}_SurfaceTemperature"));

            _bodyHeight = Channel.Resolve(t, TelemetryChannels.BodyHeight, 0, Candidates("BodyHeight"));
            _roadPlane = Channel.Resolve(t, TelemetryChannels.RoadPlane, 0, Xyz("RoadPlane."));

            _alertRpm = Channel.Resolve(t, TelemetryChannels.AlertRpm, 0, Candidates("MinAlertRPM", "MaxAlertRPM"));
            _calculatedMaxSpeed = Channel.Resolve(t, TelemetryChannels.CalculatedMaxSpeed, 0, Candidates("CalculatedMaxSpeed"));
            _transmissionTopSpeed = Channel.Resolve(t, TelemetryChannels.TransmissionTopSpeed, 0, Candidates("TransmissionTopSpeed"));

            // The last two ratios are optional, so a gearbox with fewer gears still resolves.
            _gearRatios = Channel.Resolve(t, TelemetryChannels.GearRatios, 2,
                Enumerable.Range(0, 8).Select(i => "GearRatios[" + i.ToString(CultureInfo.InvariantCulture) + "]").ToArray(),
                Enumerable.Range(1, 8).Select(i => "Gear" + i.ToString(CultureInfo.InvariantCulture) + "Ratio").ToArray());

            _carCode = Channel.Resolve(t, TelemetryChannels.CarCode, 0,
                Candidates("CarCode"), Candidates("CarId"), Candidates("CarID"));
            _lapsInRace = Channel.Resolve(t, TelemetryChannels.LapsInRace, 0,
                Candidates("LapsInRace"), Candidates("TotalLaps"));

            // Three angle names times three rate names give nine two-member sets, and both members
            // must resolve.
            var steer = new List<string[]>();
            foreach (var name in new[] { "WheelRotation", "SteeringWheelAngle", "SteeringAngle" })
                foreach (var rate in new[] { "FillerFloatFB", "SteeringAngularVelocity", "SteeringRate" })
                    steer.Add(Candidates(name, rate));
            // b[0] is the wheel angle and b[1] the rate, in each set's order.
            _steering = Channel.Resolve(t, TelemetryChannels.Steering, 0, steer.ToArray());

            // The three members read in sway, heave, surge order.
            _accel = Channel.Resolve(t, TelemetryChannels.Accel, 0, Candidates("Sway", "Heave", "Surge"));
            // All four indexed elements must compile, or the next array name is tried.
            _surface = LetterChannel.Resolve(t, Indexed("SurfaceType"), Indexed("TyreSurfaceType"), Indexed("Surface"));

            // `CurrentLap` is only taken as the lap time when it is an int next to a separate `LapCount`.
            var lapTime = new List<string[]>
            {
                Candidates("CurrentLapTime"), Candidates("LapTime"), Candidates("CurrentLapTimeMs"),
            };
            // The check needs the member to be exactly int; CurrentLap is added last, so any named
            // lap-time member wins over it.
            if (MemberType(t, "CurrentLap") == typeof(int) && MemberType(t, "LapCount") != null)
                lapTime.Add(Candidates("CurrentLap"));
            _currentLapTime = Channel.Resolve(t, TelemetryChannels.CurrentLapTime, 0, lapTime.ToArray());

            // Only front wheels are read: two members per set.
            _wheelSteer = Channel.Resolve(t, TelemetryChannels.WheelSteer, 0,
                Candidates("WheelSteeringAngle[0]", "WheelSteeringAngle[1]"),
                Candidates("FrontWheelSteerAngle[0]", "FrontWheelSteerAngle[1]"),
                Candidates("WheelSteerFL", "WheelSteerFR"));
            _wheelbase = Channel.Resolve(t, TelemetryChannels.Wheelbase, 0,
                Candidates("WheelBase"), Candidates("Wheelbase"), Candidates("DynamicWheelbase"));

            // Single-path candidates, with CarCategory before VehicleCategory.
            _category = ObjectChannel.Resolve(t, "CarCategory", "VehicleCategory");

            // Rebuilt from scratch on every resolution, so any earlier drop no longer shows once
            // the channels are rebuilt.
            var present = TelemetryChannels.None;
            // AllChannels still contains nulls, which are skipped here.
            foreach (var c in AllChannels())
                if (c != null) present |= c.Bit;
            if (_surface != null) present |= TelemetryChannels.Surface;
            if (_category != null) present |= TelemetryChannels.Category;
            if (_flags != null) present |= TelemetryChannels.RawFlags;
            if (_useCarCoordinates) present |= TelemetryChannels.PosY;
            // AbsActive and HostReplayFlags come from GameData, not the raw object, so they count
            // as present whatever the raw type.
            PresentChannels = present | TelemetryChannels.AbsActive | TelemetryChannels.HostReplayFlags;
        }

        /// <summary>
        /// Numeric channels only; surface and category have other types, so callers handle them on
        /// their own.
        /// </summary>
        private IEnumerable<Channel> AllChannels()
        {
            return new[]
            {
                _packetId, _posY, _velocity, _rotation, _angularVelocity, _throttle, _throttleInput,
                _brakeOutput, _rpm, _gearboxRpm, _gear, _suggestedGear, _gearByte, _clutch,
                _wheelOmega, _tyreRadius, _suspHeight, _tyreTemp, _bodyHeight, _roadPlane, _alertRpm,
                _calculatedMaxSpeed, _gearRatios, _carCode, _lapsInRace, _transmissionTopSpeed,
                _steering, _accel, _currentLapTime, _wheelSteer, _wheelbase,
            };
        }

        /// <summary>Which fields resolved, for the UI's troubleshooting export.</summary>
        private string Sources()
        {
            // Output looks like "Velocity<-Velocity.X|Velocity.Y|Velocity.Z; Rpm<-EngineRPM".
            var sb = new StringBuilder();
            foreach (var c in AllChannels())
            {
                if (c == null) continue;
                if (sb.Length > 0) sb.Append("; ");
                // Bit prints through the enum's ToString, so a combined bit such as the gear byte
                // shows as both flag names.
                sb.Append(c.Bit).Append("<-").Append(c.Source);
            }
            if (_surface != null) sb.Append("; Surface<-").Append(_surface.Source);
            if (_category != null) sb.Append("; Category<-").Append(_category.Source);
            return sb.ToString();
        }

        // -----------------------------------------------------------------------------------
        // Reading
        // -----------------------------------------------------------------------------------

        private bool Read(Channel c, object raw)
        {
            // Dropped channels stay off without trying their delegates again.
            if (c == null || c.Dropped) return false;
            try
            {
                var acc = c.Values;
                // Required leading members are called directly, so an exception aborts the whole
                // channel for this frame; tail members go through ReadOptional and fail one at a
                // time.
                for (int i = 0; i < acc.Length; i++)
                    _buf[i] = acc[i] == null ? 0 : i < c.Required ? acc[i](raw) : ReadOptional(acc, i, raw);

                // Only a full success clears the counter, so the 30 failures that drop a channel
                // must be consecutive.
                c.Failures = 0;
                return true;
            }
            catch (Exception ex)
            {
                // A failure can leave the buffer partly overwritten; returning false keeps FillV2
                // from copying it.
                if (++c.Failures >= MaxConsecutiveFailures) Drop(c, c.Bit, ex);
                return false;
            }
        }

        /// <summary>An optional member that throws is given up on for good and reads as 0 from then on.</summary>
        private static double ReadOptional(Func<object, double>[] acc, int i, object raw)
        {
            // Nulls the delegate in the shared array, so later frames see null in Read and write 0
            // without calling it. For example, index 6 of a six-element GearRatios array compiles
            // but throws on first read, then reads 0 for good.
            try { return acc[i](raw); }
            catch (Exception) { acc[i] = null; return 0; }
        }

        /// <summary>
        /// All four tyres must read or the frame has no surface channel; there is no optional tail
        /// here.
        /// </summary>
        private bool ReadLetters(LetterChannel c, object raw)
        {
            if (c == null || c.Dropped) return false;
            try
            {
                // Fills _letters in FL, FR, RL, RR order, matching the Indexed paths.
                for (int i = 0; i < 4; i++) _letters[i] = c.Values[i](raw);
                c.Failures = 0;
                return true;
            }
            catch (Exception ex)
            {
                if (++c.Failures >= MaxConsecutiveFailures) Drop(c, TelemetryChannels.Surface, ex);
                return false;
            }
        }

        /// <summary>
        /// Same failure counting as Read, but for one reference-typed member handed back boxed.
        /// </summary>
        private bool ReadObject(ObjectChannel c, object raw, out object value)
        {
            value = null;
            if (c == null || c.Dropped) return false;
            try
            {
                // Any exception from the delegate, such as a null object partway along the member
                // path, counts as one failure.
                value = c.Value(raw);
                c.Failures = 0;
                return true;
            }
            catch (Exception ex)
            {
                if (++c.Failures >= MaxConsecutiveFailures) Drop(c, TelemetryChannels.Category, ex);
                return false;
            }
        }

        /// <summary>
        /// Shared by the three read paths; the guard keeps a channel from being logged twice.
        /// </summary>
        private void Drop(ChannelBase c, TelemetryChannels bit, Exception ex)
        {
            if (c.Dropped) return;
            c.Dropped = true;
            // Clearing the bit also affects the tier test in FillV2, since that reads
            // PresentChannels.
            PresentChannels &= ~bit;
            SimHub.Logging.Current.Warn("SyvoNor: channel " + bit + " (" + c.Source
                + ") failed " + MaxConsecutiveFailures + " frames in a row and is off for this session: "
                + ex.GetType().Name + ": " + ex.Message);
        }

        // -----------------------------------------------------------------------------------
        // Conversions
        // -----------------------------------------------------------------------------------

        /// <summary>Raw 0-255 to 0-100.</summary>
        private static double Pedal(double raw) { return raw * 100.0 / 255.0; }

        /// <summary>`0` is reverse and `15` is neutral; every forward gear is its own number.</summary>
        private static int MapGear(int nibble) { return nibble == 15 ? 0 : (nibble == 0 ? -1 : nibble); }

        /// <summary>`15` means "no suggestion" and maps to 0.</summary>
        private static int MapSuggestedGear(int nibble) { return nibble == 15 ? 0 : nibble; }

        /// <summary>
        /// Case-sensitive: uppercase 'S' is sand and lowercase 's' is snow.
        /// </summary>
        private static SurfaceType Surface(int letter)
        {
            switch (letter)
            {
                case 'T': return SurfaceType.Tarmac;
                case 'C': return SurfaceType.Kerb;
                case 'D': return SurfaceType.Dirt;
                case 'G': return SurfaceType.Grass;
                case 'S': return SurfaceType.Sand;
                case 's': return SurfaceType.Snow;
                default: return SurfaceType.Unknown;
            }
        }

        /// <summary>
        /// Strings, char arrays and byte arrays are turned into text; any other type, or null,
        /// gives Unknown.
        /// </summary>
        private static CarCategory Category(object value)
        {
            string s = value as string;
            var chars = value as char[];
            if (s == null && chars != null) s = new string(chars);
            var bytes = value as byte[];
            // Bytes are decoded as ASCII, one character per byte.
            if (s == null && bytes != null) s = Encoding.ASCII.GetString(bytes);
            if (s == null) return CarCategory.Unknown;
            // Trailing NUL padding and spaces are trimmed before the match, so "gr3\0\0" becomes
            // "GR3" and maps to Gr3.
            switch (s.Trim('\0', ' ').ToUpperInvariant())
            {
                case "GR1": return CarCategory.Gr1;
                case "GR2": return CarCategory.Gr2;
                case "GR3": return CarCategory.Gr3;
                case "GR4": return CarCategory.Gr4;
                case "GRB": return CarCategory.GrB;
                case "GRN": return CarCategory.GrN;
                case "GRX": return CarCategory.GrX;
                default: return CarCategory.Unknown;
            }
        }

        // -----------------------------------------------------------------------------------
        // Resolution helpers
        // -----------------------------------------------------------------------------------

        /// <summary>
        /// A channel, resolved. `Required` is how many of `Values` must all resolve; the rest
        /// are an optional tail and are read defensively. `Values[i]` is `null` for a tail member
        /// that did not resolve.
        /// </summary>
        private sealed class Channel : ChannelBase
        {
            /// <summary>
            /// Frame bit this channel sets; for the packed gear byte it holds two bits.
            /// </summary>
            public TelemetryChannels Bit;
            /// <summary>
            /// Compiled readers in candidate path order; tail entries can be or become null.
            /// </summary>
            public Func<object, double>[] Values;

            /// <summary>How many leading members must resolve and are read in full every frame.</summary>
            public int Required;

            /// <summary>
            /// optionalTail counts how many trailing paths may fail to compile without rejecting
            /// the set.
            /// </summary>
            public static Channel Resolve(Type rawType, TelemetryChannels bit, int optionalTail, params string[][] candidates)
            {
                foreach (var paths in candidates)
                {
                    var acc = new Func<object, double>[paths.Length];
                    bool ok = true;
                    // The loop stops at the first required path that fails; later entries stay
                    // null because the set is thrown away.
                    for (int i = 0; i < paths.Length && ok; i++)
                    {
                        acc[i] = BuildDouble(rawType, paths[i]);
                        // With 8 gear-ratio paths and optionalTail 2, indexes 0 to 5 must compile;
                        // a missing Gear7Ratio member leaves acc[6] null but the set still
                        // resolves.
                        if (acc[i] == null && i < paths.Length - optionalTail) ok = false;
                    }
                    if (!ok) continue;
                    // Source records the whole candidate set, not only the members that compiled.
                    return new Channel
                    {
                        Bit = bit,
                        Values = acc,
                        Required = paths.Length - optionalTail,
                        Source = string.Join("|", paths),
                    };
                }
                return null;
            }
        }

        /// <summary>
        /// Holds one int code per tyre, from chars, small integers or a string's first character.
        /// </summary>
        private sealed class LetterChannel : ChannelBase
        {
            public Func<object, int>[] Values;

            public static LetterChannel Resolve(Type rawType, params string[][] candidates)
            {
                foreach (var paths in candidates)
                {
                    var acc = paths.Select(p => BuildLetter(rawType, p)).ToArray();
                    // Every path has to compile; one missing element rejects the whole set.
                    if (!acc.All(a => a != null)) continue;
                    return new LetterChannel { Values = acc, Source = string.Join("|", paths) };
                }
                return null;
            }
        }

        /// <summary>
        /// Holds a single text-like member that Category decodes each frame.
        /// </summary>
        private sealed class ObjectChannel : ChannelBase
        {
            public Func<object, object> Value;

            public static ObjectChannel Resolve(Type rawType, params string[] candidates)
            {
                foreach (var p in candidates)
                {
                    var acc = BuildObject(rawType, p);
                    // Source is the one path that compiled.
                    if (acc != null) return new ObjectChannel { Value = acc, Source = p };
                }
                return null;
            }
        }

        /// <summary>
        /// Failure counting and drop state for the three channel kinds, so Drop can handle any of
        /// them.
        /// </summary>
        private abstract class ChannelBase
        {
            /// <summary>Consecutive frames on which the channel could not be read at all.
            /// `MaxConsecutiveFailures` of them in a row drops the one channel: the rest of the
            /// frame, and every other channel, carry on.</summary>
            public int Failures;
            /// <summary>
            /// Never cleared on these instances; only building new channel objects brings a channel
            /// back.
            /// </summary>
            public bool Dropped;
            /// <summary>
            /// Text of the paths that resolved, used in logs and in Sources.
            /// </summary>
            public string Source;
        }

        // -----------------------------------------------------------------------------------
        // Path compilation
        // -----------------------------------------------------------------------------------
        // Once resolved, a member path compiles to one typed expression tree and then to a
        // delegate that reads the member directly, rather than boxing each value through
        // `PropertyInfo.GetValue`.

        private static readonly string[] PosXCandidates = { "Position.X", "PositionX", "Position_X", "Pos.X", "CarPosition.X" };
        /// <summary>
        /// Same names as the X list but for Z, so X and Z can resolve from different shapes of
        /// member.
        /// </summary>
        private static readonly string[] PosZCandidates = { "Position.Z", "PositionZ", "Position_Z", "Pos.Z", "CarPosition.Z" };
        /// <summary>
        /// Names a flag-word member may have.
        /// </summary>
        private static readonly string[] FlagCandidates = { "Flags", "SimulatorFlags", "Flag" };

        /// <summary>
        /// Wraps its arguments as one candidate set of paths.
        /// </summary>
        private static string[] Candidates(params string[] paths) { return paths; }

        /// <summary>
        /// For example Xyz("Velocity.") gives Velocity.X, Velocity.Y and Velocity.Z.
        /// </summary>
        private static string[] Xyz(string prefix) { return new[] { prefix + "X", prefix + "Y", prefix + "Z" }; }

        /// <summary>Four indexed elements of one array member.</summary>
        private static string[] Indexed(string name)
        {
            // For example Indexed("SusHeight") gives SusHeight[0] to SusHeight[3].
            return Enumerable.Range(0, 4).Select(i => name + "[" + i.ToString(CultureInfo.InvariantCulture) + "]").ToArray();
        }

        /// <summary>One member per wheel, named by wheel rather than by index.</summary>
        private static string[] Wheels(string pattern)
        {
            // The pattern's {0} slot takes FL, FR, RL and RR in turn.
            return new[] { "FL", "FR", "RL", "RR" }
                .Select(w => string.Format(CultureInfo.InvariantCulture, pattern, w)).ToArray();
        }

        /// <summary>
        /// Type of a public instance property or field, matched without case; null when no such
        /// member exists.
        /// </summary>
        private static Type MemberType(Type t, string name)
        {
            var m = FindMember(t, name);
            // FindMember only returns properties or fields, so the cast in the else branch holds.
            return m == null ? null : (m is PropertyInfo pi ? pi.PropertyType : ((FieldInfo)m).FieldType);
        }

        /// <summary>
        /// First path that builds wins; the result reads boxed values with no conversion.
        /// </summary>
        private static Func<object, object> FirstAccessor(Type type, IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var accessor = BuildAccessor(type, path);
                if (accessor != null) return accessor;
            }
            return null;
        }

        /// <summary>
        /// Unlike the compiled paths, this goes through reflection's GetValue for each step and
        /// returns null if any segment does not match.
        /// </summary>
        private static Func<object, object> BuildAccessor(Type type, string path)
        {
            var steps = new List<Func<object, object>>();
            var current = type;

            // Each dot segment is one member, with an optional single [n] index after it.
            foreach (var part in path.Split('.'))
            {
                string name;
                int index;
                if (!SplitIndex(part, out name, out index)) return null;

                var member = FindMember(current, name);
                if (member == null) return null;

                if (member is PropertyInfo pi)
                {
                    // Properties are looked up only on the declared type, so later steps use the
                    // declared member type, not the runtime value.
                    steps.Add(o => pi.GetValue(o));
                    current = pi.PropertyType;
                }
                else
                {
                    var fi = (FieldInfo)member;
                    steps.Add(o => fi.GetValue(o));
                    current = fi.FieldType;
                }

                if (index >= 0)
                {
                    // Indexing needs IList; a List<T> or an array passes, but a read-only
                    // collection that lacks IList fails at build time.
                    if (!typeof(IList).IsAssignableFrom(current)) return null;
                    int i = index;
                    steps.Add(o => ((IList)o)[i]);
                    // Arrays keep their element type for the next step; other lists fall back to
                    // object, so members after such an index are looked up on object and usually
                    // fail.
                    current = current.IsArray ? current.GetElementType() : typeof(object);
                }
            }

            return o =>
            {
                object cur = o;
                foreach (var s in steps)
                {
                    if (cur == null) return null;
                    cur = s(cur);
                }
                return cur;
            };
        }

        /// <summary>
        /// "Tire_Radius[2]" gives name "Tire_Radius" and index 2; a part without brackets gives
        /// index -1.
        /// </summary>
        private static bool SplitIndex(string part, out string name, out int index)
        {
            name = part;
            index = -1;

            int open = part.IndexOf('[');
            if (open < 0) return true;
            // Rejects a bare "[2]" and a part whose bracket is not at its end.
            if (open == 0 || !part.EndsWith("]", StringComparison.Ordinal)) return false;

            name = part.Substring(0, open);
            // For "A[12]" the substring starts after '[' and is Length - open - 2 = 2 characters,
            // "12". NumberStyles.None rejects signs and spaces, so "A[-1]" fails.
            return int.TryParse(part.Substring(open + 1, part.Length - open - 2),
                NumberStyles.None, CultureInfo.InvariantCulture, out index);
        }

        /// <summary>
        /// Properties come before fields, names match without case, and indexers are left out.
        /// </summary>
        private static MemberInfo FindMember(Type t, string name)
        {
            // If two properties differ only in case, the first one returned wins.
            var prop = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                    && p.GetIndexParameters().Length == 0);
            if (prop != null) return prop;

            return t.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a typed member chain starting from the object parameter cast to the raw type.
        /// Returns null if any segment does not resolve.
        /// </summary>
        private static Expression Path(Type rawType, string path, out Type leafType, out ParameterExpression parameter)
        {
            parameter = Expression.Parameter(typeof(object), "raw");
            // The cast throws at read time if a packet of another type is passed, which the
            // channel's failure counting absorbs.
            Expression cur = Expression.Convert(parameter, rawType);
            leafType = rawType;

            foreach (var part in path.Split('.'))
            {
                string name;
                int index;
                if (!SplitIndex(part, out name, out index)) return null;

                var member = FindMember(leafType, name);
                if (member == null) return null;
                cur = Expression.MakeMemberAccess(cur, member);
                // leafType tracks the declared type, so the next segment is looked up on it.
                leafType = member is PropertyInfo pi ? pi.PropertyType : ((FieldInfo)member).FieldType;

                if (index >= 0)
                {
                    // One-dimensional arrays use ArrayIndex; other types need an int indexer on
                    // the type or on one of its interfaces. Index bounds are checked only when the
                    // delegate runs, so an out-of-range index throws then.
                    if (leafType.IsArray && leafType.GetArrayRank() == 1) { cur = Expression.ArrayIndex(cur, Expression.Constant(index)); leafType = leafType.GetElementType(); }
                    else { var item = leafType.GetProperty("Item", new[] { typeof(int) }) ?? leafType.GetInterfaces().Select(i => i.GetProperty("Item", new[] { typeof(int) })).FirstOrDefault(x => x != null); if (item == null) return null; cur = Expression.Property(cur, item, Expression.Constant(index)); leafType = item.PropertyType; }
                }
            }
            return cur;
        }

        /// <summary>
        /// Returns a compiled double reader, or null if the path does not exist or its leaf type
        /// cannot become a number; null is what makes Channel.Resolve reject that path.
        /// </summary>
        private static Func<object, double> BuildDouble(Type rawType, string path)
        {
            try
            {
                Type leaf; ParameterExpression p;
                var body = Path(rawType, path, out leaf, out p);
                if (body == null) return null;
                var under = Nullable.GetUnderlyingType(leaf);
                // Nullable leaves are unwrapped with GetValueOrDefault, so an empty value reads as
                // 0.
                if (under != null) { body = Expression.Call(body, leaf.GetMethod("GetValueOrDefault", Type.EmptyTypes)); leaf = under; }
                Expression d;
                // bool reads 1 or 0, TimeSpan reads total milliseconds, enums and chars go through
                // their integer value, and other primitives and decimal are converted; strings and
                // structs are rejected.
                if (leaf == typeof(double)) d = body;
                else if (leaf == typeof(bool)) d = Expression.Condition(body, Expression.Constant(1d), Expression.Constant(0d));
                else if (leaf == typeof(TimeSpan)) d = Expression.Property(body, "TotalMilliseconds");
                else if (leaf.IsEnum) d = Expression.Convert(Expression.Convert(body, Enum.GetUnderlyingType(leaf)), typeof(double));
                else if (leaf == typeof(char)) d = Expression.Convert(Expression.Convert(body, typeof(int)), typeof(double));
                else if (leaf.IsPrimitive || leaf == typeof(decimal)) d = Expression.Convert(body, typeof(double));
                else return null;
                // Compiled once per resolution; any build exception turns into null and so into a
                // rejected candidate.
                return Expression.Lambda<Func<object, double>>(d, p).Compile();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns an int reader for one tyre's surface code, or null for leaf types with no such
        /// code.
        /// </summary>
        private static Func<object, int> BuildLetter(Type rawType, string path)
        {
            try
            {
                Type leaf; ParameterExpression p;
                var body = Path(rawType, path, out leaf, out p);
                // Small integer types and char are widened to int, int passes through, and strings
                // go through FirstLetter.
                if (body == null) return null;
                Expression n;
                if (leaf == typeof(char) || leaf == typeof(byte) || leaf == typeof(sbyte) || leaf == typeof(short) || leaf == typeof(ushort))
                    n = Expression.Convert(body, typeof(int));
                else if (leaf == typeof(int)) n = body;
                else if (leaf == typeof(string)) n = Expression.Call(typeof(RawDataAdapter).GetMethod("FirstLetter", BindingFlags.NonPublic | BindingFlags.Static), body);
                else return null;
                // FirstLetter is found by name through reflection, so renaming it makes GetMethod
                // return null; the build then throws, is caught, and every string surface path
                // fails to resolve.
                return Expression.Lambda<Func<object, int>>(n, p).Compile();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Gives text-like members back as object for Category to decode; other leaf types are
        /// rejected.
        /// </summary>
        private static Func<object, object> BuildObject(Type rawType, string path)
        {
            try
            {
                Type leaf; ParameterExpression p;
                var body = Path(rawType, path, out leaf, out p);
                if (body == null) return null;
                // Only text-like members: strings, char arrays and byte arrays.
                if (leaf != typeof(string) && leaf != typeof(char[]) && leaf != typeof(byte[])) return null;
                // The reference is only cast to object, so Category sees the member's runtime
                // type.
                return Expression.Lambda<Func<object, object>>(Expression.Convert(body, typeof(object)), p).Compile();
            }
            catch (Exception) { return null; }
        }

        /// <summary>The first letter of a name; an empty string is the same "unknown" an absent
        /// member would have been.</summary>
        private static int FirstLetter(string s) { return string.IsNullOrEmpty(s) ? 0 : s[0]; }

        /// <summary>
        /// A null value reads as 0; a value Convert cannot handle throws, and that surfaces as a
        /// frame failure.
        /// </summary>
        private static double ToDouble(object v) { return v == null ? 0 : Convert.ToDouble(v); }
        /// <summary>
        /// Same null rule for the flag word; a value outside the int range throws from
        /// Convert.ToInt32.
        /// </summary>
        private static int ToInt(object v) { return v == null ? 0 : Convert.ToInt32(v); }
    }
}
