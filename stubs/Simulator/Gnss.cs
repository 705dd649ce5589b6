// The simulated instrument: the GNSS receiver (antenna, positioning, tilted measurement, satellites, electronic bubble,
// calibrations); its RTK part is in GnssRtk.cs. Epochs, satellites and tilt come from the scene:
//   epoch LAT LON HEIGHT SOLUTION MOTION HPREC VPREC HDOP VDOP TDOP AGE UNDULATION   (one line an epoch, played in turn
//       from the start of positioning: antenna position in degrees and metres, SolutionType, MotionState, precisions in
//       metres, correction age in s, geoid undulation in m; the receiver part exists when the scene has an epoch)
//   satellite TYPE NUMBER AZIMUTH ELEVATION   (SatelliteType, degrees; a position needs 4 satellites in use)
//   constellations TYPE...   (what the receiver tracks, default Gps Glonass Galileo Beidou)
//   antenna ID SERIAL internal|external      rates SECONDS...   (position rates, default 1)
//   gpstime YYYY-MM-DDTHH:MM:SS   (time of the first epoch, default the sensor's creation)
//   bubble X Y   (tilt of the pole towards north and east in radian: adds the bubble and the tilted measurement)
//   calibrated bubble tilted   (what starts calibrated)
//   imu ALIGNEPOCHS   (with bubble: inertial navigation instead of the tilted measurement; switched on, the IMU aligns
//       over that many epochs)
//   magnetometer DIRECTION STRENGTH   (with bubble: the tilted measurement takes the magnetometer calibration and
//       alignment instead of the bias calibration; its epochs carry these disturbances in percent)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Trimble.Ssi;
using Trimble.Ssi.Interfaces.Calibration;
using Trimble.Ssi.Interfaces.Gnss;
using Trimble.Ssi.Interfaces.Gnss.Antenna;
using Trimble.Ssi.Interfaces.Gnss.Calibration;
using Trimble.Ssi.Interfaces.Gnss.ElectronicBubble;
using Trimble.Ssi.Interfaces.Gnss.InertialNavigation;
using Trimble.Ssi.Interfaces.Gnss.Positioning;
using Trimble.Ssi.Interfaces.Gnss.Rtk;
using Trimble.Ssi.Interfaces.Gnss.RtkInitialization;
using Trimble.Ssi.Interfaces.Gnss.Satellites;

namespace Simulator
{
    public partial class SimulatorSensor
    {
        partial void AddGnss()
        {
            if (!Scene.Has("epoch")) return;
            Receiver receiver = new Receiver(this);
            Add<ISsiOptionCode>(new OptionCode(receiver));
            Add<ISsiAntenna>(new AntennaPart(receiver));
            Add<ISsiPositioning>(new Positioning(receiver));
            Add<ISsiSatellites>(new SatellitesPart(receiver));
            Add<ISsiRtkSurvey>(receiver.Survey);
            Add<ISsiRtkInitialization>(new RtkInitialization(receiver));
            if (!Scene.Has("bubble")) return;
            if (Scene.Has("imu")) Add<ISsiInertialNavigation>(new InertialNavigation(receiver));
            else Add<ISsiTiltedMeasurementBeta>(new Tilted(receiver));
            Add<ISsiElectronicBubble>(receiver.Bubble);
            Add<ISsiCalibration>(new Calibrations(receiver));
        }

        /// <summary>The receiver's state: what the commands set, and the epochs that follow from it and the scene.</summary>
        private class Receiver
        {
            private const double EarthRadius = 6378137;
            private static readonly double[] RateSeconds = { 0.05, 0.1, 0.2, 0.5, 1.0, 0.2 };   // by PositionRate
            public readonly SimulatorSensor Sensor;
            public readonly RtkSurvey Survey;
            public readonly BubblePart Bubble;
            private readonly List<string[]> epochs;
            private readonly DateTime start;
            private int emitted;
            public readonly List<PositionRate> Rates;
            public PositionRate Rate;
            public MotionState Motion = MotionState.Static;
            public int AntennaId;
            public readonly string AntennaSerial;
            public readonly bool External;
            public double AntennaHeight;
            public readonly List<SatelliteType> Constellations;
            public readonly HashSet<SatelliteType> Tracked;
            public double MinElevation;
            public readonly Dictionary<SatelliteType, double> Masks = new Dictionary<SatelliteType, double>();
            public readonly HashSet<string> Options = new HashSet<string>();
            public volatile bool BubbleCalibrated, TiltCalibrated, MagnetometerCalibrated, MagnetometerAligned;
            public readonly bool Magnetometer;
            public readonly int AlignEpochs;
            public volatile InertialNavigationMode ImuMode = InertialNavigationMode.Off;
            public volatile int ImuEpochs;   // epochs since the IMU was switched on

            public Receiver(SimulatorSensor sensor)
            {
                Sensor = sensor;
                Scene scene = sensor.Scene;
                epochs = scene.All("epoch");
                start = scene.Has("gpstime") ? DateTime.Parse(scene.Text("gpstime", 0, ""), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : DateTime.UtcNow;
                Rates = (scene.Line("rates") ?? new[] { "1" }).Select(w => (PositionRate)Array.IndexOf(RateSeconds, Scene.ParseNumber(w))).ToList();
                Rate = Rates[0];
                AntennaId = (int)scene.Number("antenna", 0, 0);
                AntennaSerial = scene.Text("antenna", 1, "");
                External = scene.Text("antenna", 2, "internal") == "external";
                Constellations = (scene.Line("constellations") ?? new[] { "Gps", "Glonass", "Galileo", "Beidou" }).Select(Parse<SatelliteType>).ToList();
                Tracked = new HashSet<SatelliteType>(Constellations);
                string[] calibrated = scene.Line("calibrated") ?? new string[0];
                BubbleCalibrated = calibrated.Contains("bubble");
                TiltCalibrated = calibrated.Contains("tilted");
                Magnetometer = scene.Has("magnetometer");
                AlignEpochs = (int)scene.Number("imu", 0, 0);
                Survey = new RtkSurvey(this);
                Bubble = new BubblePart(this);
            }

            public static T Parse<T>(string word)
            {
                return (T)Enum.Parse(typeof(T), word, true);
            }

            public static int Milliseconds(PositionRate rate)
            {
                return (int)(RateSeconds[(int)rate] * 1000);
            }

            public double TiltX { get { return Sensor.Scene.Number("bubble", 0, 0); } }
            public double TiltY { get { return Sensor.Scene.Number("bubble", 1, 0); } }

            public bool Aligned { get { return ImuMode != InertialNavigationMode.Off && ImuEpochs >= AlignEpochs; } }

            /// <summary>The satellites in view of the receiver's constellations; used when tracked and above the masks.</summary>
            public List<ISatellite> Satellites()
            {
                return Sensor.Scene.All("satellite").Select(w => new Satellite
                {
                    SatelliteType = Parse<SatelliteType>(w[0]),
                    Number = int.Parse(w[1]),
                    Azimuth = Scene.ParseNumber(w[2]) * Math.PI / 180,
                    Elevation = Scene.ParseNumber(w[3]) * Math.PI / 180
                }).Where(s => Constellations.Contains(s.SatelliteType)).Select(s =>
                {
                    double mask;
                    Masks.TryGetValue(s.SatelliteType, out mask);
                    s.Enabled = Tracked.Contains(s.SatelliteType);
                    s.Used = s.Enabled && s.Elevation * 180 / Math.PI >= Math.Max(MinElevation, mask);
                    return (ISatellite)s;
                }).ToList();
            }

            /// <summary>Epoch number index since positioning started; the tilted measurement and the switched-on IMU compensate
            /// the pole's tilt. An occupation (a list) averages its epochs and counts them.</summary>
            public Observations Epoch(int index, bool tilted, List<double[]> occupation)
            {
                string[] e = epochs[index % epochs.Count];
                Func<int, double> n = i => Scene.ParseNumber(e[i]);
                Observations o = new Observations();
                o.Add(new TimeObservation { GpsTime = start.AddMilliseconds(emitted++ * Milliseconds(Rate)) });
                o.Add(new MotionObservation { State = Parse<MotionState>(e[4]) });
                if (ImuMode != InertialNavigationMode.Off)
                    o.Add(new AlignmentObservation { AlignmentStatus = ImuEpochs++ < AlignEpochs ? IMUAlignmentStatus.I_ALIGNING : IMUAlignmentStatus.I_ALIGNED });
                if (Satellites().Count(s => s.Used) < 4) return o.Add(new SolutionObservation { SolutionType = SolutionType.Autonomous });
                SolutionType solution = Parse<SolutionType>(e[3]);
                bool corrected = solution == SolutionType.Float || solution.ToString().StartsWith("Rtk");
                if (corrected && !Survey.Active) solution = SolutionType.Autonomous;
                else if (corrected && Survey.Fixing()) solution = SolutionType.Float;
                o.Add(new SolutionObservation { SolutionType = solution });
                if (corrected && Survey.Active) o.Add(new AgeObservation { Age = TimeSpan.FromSeconds(n(10)) });
                bool undulation;
                lock (Options) undulation = Options.Contains("RtcmOnlineGeoidUndulation");
                if (Survey.Active && undulation) o.Add(new UndulationObservation { Deviation = n(11) });

                double lat = n(0) * Math.PI / 180, lon = n(1) * Math.PI / 180, height = n(2), pole = AntennaHeight;
                if (occupation != null)
                {
                    occupation.Add(new[] { lat, lon, height });
                    lat = occupation.Average(p => p[0]);
                    lon = occupation.Average(p => p[1]);
                    height = occupation.Average(p => p[2]);
                    o.Add(new EpochObservation { Epoch = occupation.Count });
                }
                o.Add(new CoordinateObservation { Coordinates = new Coordinates(lat, lon, height) });
                o.Add(new PrecisionObservation { HorizontalPrecision = n(5), VerticalPrecision = n(6) });
                o.Add(new SigmaObservation { SigmaNorth = n(5) / Math.Sqrt(2), SigmaEast = n(5) / Math.Sqrt(2) });
                bool compensated = tilted || ImuMode != InertialNavigationMode.Off;
                double x = compensated ? TiltX : 0, y = compensated ? TiltY : 0;
                o.Add(new GroundObservation { Coordinates = new Coordinates(lat - pole * Math.Sin(x) / EarthRadius,
                    lon - pole * Math.Sin(y) / (EarthRadius * Math.Cos(lat)), height - pole * Math.Cos(x) * Math.Cos(y)) });
                if (tilted) o.Add(new TiltObservation { Pitch = TiltX, Roll = TiltY });
                else o.Add(new GroundPrecisionObservation { HorizontalPrecision = n(5), VerticalPrecision = n(6) });
                if (tilted && Magnetometer)
                    o.Add(new DisturbanceObservation { MagneticDirectionDisturbance = Sensor.Scene.Number("magnetometer", 0, 0),
                        MagneticStrengthDisturbance = Sensor.Scene.Number("magnetometer", 1, 0) });
                double pdop = Math.Sqrt(n(7) * n(7) + n(8) * n(8));
                return o.Add(new DopObservation { HDOP = n(7), VDOP = n(8), TDOP = n(9), PDOP = pdop, GDOP = Math.Sqrt(pdop * pdop + n(9) * n(9)) });
            }
        }

        private class TimeObservation : IGpsTimeObservation { public DateTime GpsTime { get; set; } }
        private class MotionObservation : IMotionStateObservation { public MotionState State { get; set; } }
        private class SolutionObservation : ISolutionTypeObservation { public SolutionType SolutionType { get; set; } }
        private class AgeObservation : ICorrectionAgeObservation { public TimeSpan Age { get; set; } }
        private class UndulationObservation : IGeoidUndulationObservation { public double Deviation { get; set; } }
        private class CoordinateObservation : ICoordinateObservation { public Coordinates Coordinates { get; set; } }
        private class GroundObservation : IGroundCoordinateObservation { public Coordinates Coordinates { get; set; } }
        private class PrecisionObservation : IPrecisionObservation { public double HorizontalPrecision { get; set; } public double VerticalPrecision { get; set; } }
        private class GroundPrecisionObservation : IGroundPrecisionObservation { public double HorizontalPrecision { get; set; } public double VerticalPrecision { get; set; } }
        private class SigmaObservation : IPositionSigmaObservation { public double SigmaNorth { get; set; } public double SigmaEast { get; set; } }
        private class TiltObservation : ITiltObservation { public double Pitch { get; set; } public double Roll { get; set; } }
        private class AlignmentObservation : IIMUAlignmentStatusObservation { public IMUAlignmentStatus AlignmentStatus { get; set; } }
        private class EpochObservation : IEpochObservation { public int Epoch { get; set; } }

        private class DisturbanceObservation : IMagneticDisturbanceObservation
        {
            public double MagneticDirectionDisturbance { get; set; }
            public double MagneticStrengthDisturbance { get; set; }
        }

        private class DopObservation : IExtendedDilutionOfPrecisionObservation
        {
            public double HDOP { get; set; }
            public double VDOP { get; set; }
            public double TDOP { get; set; }
            public double PDOP { get; set; }
            public double GDOP { get; set; }
        }

        /// <summary>Epochs from a ticker at the receiver's rate while it runs.</summary>
        private abstract class EpochStream
        {
            protected readonly Receiver Receiver;
            private volatile Ticker ticker;

            public event EventHandler<PositioningObservationEventArgs> NewPositioningObservations;

            protected EpochStream(Receiver receiver) { Receiver = receiver; }

            protected void Start(bool tilted)
            {
                Stop();
                int index = 0;
                List<double[]> occupation = !tilted && Receiver.Motion == MotionState.BeginOccupation ? new List<double[]>() : null;
                Ticker own = null;
                own = ticker = Receiver.Sensor.Keep(new Ticker(Receiver.Milliseconds(Receiver.Rate), () =>
                {
                    if (ticker == own) NewPositioningObservations?.Invoke(this, new PositioningObservationEventArgs(Receiver.Epoch(index++, tilted, occupation)));
                }));
            }

            protected void Stop()
            {
                if (ticker != null) ticker.Dispose();
                ticker = null;
            }

            public IAsyncResult BeginStopPositioning(AsyncCallback callback, object state) { return Async.Run(50, Stop); }
            public void EndStopPositioning(IAsyncResult result) { Async.End(result); }
            public void EndStartPositioning(IAsyncResult result) { Async.End(result); }
        }

        private class Positioning : EpochStream, ISsiPositioning
        {
            public Positioning(Receiver receiver) : base(receiver) { }

            public IPositioningParameter CreatePositioningParameter(PositioningParameterType type)
            {
                return new PositioningParameter { Type = type, Rates = Receiver.Rates, Rate = Receiver.Rate, State = Receiver.Motion };
            }

            public IAsyncResult BeginStartPositioning(PositioningSettings settings, AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    foreach (PositioningParameter parameter in settings)
                    {
                        if (parameter.Type == PositioningParameterType.PositioningParameterMotionState) Receiver.Motion = parameter.State;
                        else if (!Receiver.Rates.Contains(parameter.Rate)) throw new NotSupportedModeException("Position rate " + parameter.Rate);
                        else Receiver.Rate = parameter.Rate;
                    }
                    Start(false);
                });
            }
        }

        private class PositioningParameter : IPositioningParameterMotionState, IPositioningParameterRate
        {
            public List<PositionRate> Rates;
            public PositioningParameterType Type { get; set; }
            public MotionState State { get; set; }
            public PositionRate Rate { get; set; }
            public IEnumerable<MotionState> ListSupportedMotionStates() { return Enum.GetValues(typeof(MotionState)).Cast<MotionState>(); }
            public IEnumerable<PositionRate> ListSupportedPositionRates() { return Rates; }
        }

        /// <summary>Ground points from the tilted pole; needs the bias calibration.</summary>
        private class Tilted : EpochStream, ISsiTiltedMeasurementBeta
        {
            public Tilted(Receiver receiver) : base(receiver) { }

            public TiltSensorCalibrationState GetTiltSensorCalibrationState()
            {
                return Receiver.TiltCalibrated ? TiltSensorCalibrationState.Calibrated : TiltSensorCalibrationState.NotCalibrated;
            }

            public IAsyncResult BeginStartPositioning(AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    if (!Receiver.TiltCalibrated) throw new SensorException("The tilt sensor is not calibrated.");
                    Start(true);
                });
            }
        }

        /// <summary>The IMU: switched on, it aligns over the scene's epochs; stable once the bias calibration is done.</summary>
        private class InertialNavigation : ISsiInertialNavigation
        {
            private readonly Receiver receiver;

            public InertialNavigation(Receiver receiver) { this.receiver = receiver; }

            public MotionSensorState ImuState { get { return receiver.TiltCalibrated ? MotionSensorState.Stable : MotionSensorState.TiltSensorNotCalibrated; } }

            public bool IsSupported(InertialNavigationMode mode) { return mode != InertialNavigationMode.Initialized; }

            public InertialNavigationMode GetInertialNavigationMode() { return receiver.Aligned ? InertialNavigationMode.Initialized : receiver.ImuMode; }

            public IAsyncResult BeginSetInertialNavigationMode(InertialNavigationMode mode, AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    if (!IsSupported(mode)) throw new OperationNotSupportedException(mode.ToString());
                    if (mode != receiver.ImuMode) receiver.ImuEpochs = 0;
                    receiver.ImuMode = mode;
                });
            }

            public void EndSetInertialNavigationMode(IAsyncResult result) { Async.End(result); }
        }

        private class Satellite : ISatellite
        {
            public SatelliteType SatelliteType { get; set; }
            public int Number { get; set; }
            public double Azimuth { get; set; }
            public double Elevation { get; set; }
            public bool Enabled { get; set; }
            public bool Used { get; set; }
        }

        private class MaskParameter : ISatelliteMaskParameterMinElevation, ISatelliteMaskParameterTrackGPS, ISatelliteMaskParameterTrackGlonass,
            ISatelliteMaskParameterTrackGalileo, ISatelliteMaskParameterTrackBeiDou, ISatelliteMaskParameterTrackSBAS, ISatelliteMaskParameterTrackQZSS
        {
            public SatelliteMaskParameterType Type { get; set; }
            public double MinElevation { get; set; }
            public bool Track;
            public bool TrackGPS { get { return Track; } set { Track = value; } }
            public bool TrackGlonass { get { return Track; } set { Track = value; } }
            public bool TrackGalileo { get { return Track; } set { Track = value; } }
            public bool TrackBeiDou { get { return Track; } set { Track = value; } }
            public bool TrackSBAS { get { return Track; } set { Track = value; } }
            public bool TrackQZSS { get { return Track; } set { Track = value; } }
        }

        private class SatellitesPart : ISsiSatellites
        {
            // by SatelliteType: its elevation mask and its tracking parameter (SBAS and QZSS have no mask of their own)
            private static readonly SatelliteMaskParameterType?[] MaskTypes = { SatelliteMaskParameterType.GpsMaskPram,
                SatelliteMaskParameterType.GlonassMaskParam, SatelliteMaskParameterType.GalileoMaskParam, SatelliteMaskParameterType.BeiDouMaskParam, null, null };
            private static readonly SatelliteMaskParameterType[] TrackTypes = { SatelliteMaskParameterType.TrackGps, SatelliteMaskParameterType.TrackGlonass,
                SatelliteMaskParameterType.TrackGalileo, SatelliteMaskParameterType.TrackBeidou, SatelliteMaskParameterType.TrackSbas, SatelliteMaskParameterType.TrackQzss };
            private readonly Receiver receiver;
            private volatile Ticker ticker;

            public event EventHandler<SatelliteUpdateEventArgs> SatellitesUpdate;

            public SatellitesPart(Receiver receiver) { this.receiver = receiver; }

            public IEnumerable<SatelliteMaskParameterType> ListSupportedSatelliteMaskParameterTypes()
            {
                return new[] { SatelliteMaskParameterType.MinElevation }.Concat(receiver.Constellations.Select(c => MaskTypes[(int)c]).Where(t => t != null)
                    .Select(t => t.Value)).Concat(receiver.Constellations.Select(c => TrackTypes[(int)c])).ToList();
            }

            public ISatelliteMaskParameter CreateSatelliteMaskParameter(SatelliteMaskParameterType type)
            {
                if (!ListSupportedSatelliteMaskParameterTypes().Contains(type)) throw new OperationNotSupportedException(type.ToString());
                return new MaskParameter { Type = type };
            }

            public IAsyncResult BeginSetSatelliteMask(SatelliteMask mask, AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    foreach (MaskParameter parameter in mask.Parameters)
                    {
                        int track = Array.IndexOf(TrackTypes, parameter.Type), masked = Array.IndexOf(MaskTypes, parameter.Type);
                        if (track < 0 && (parameter.MinElevation < 0 || parameter.MinElevation > 90))
                            throw new SensorException("Elevation mask " + parameter.MinElevation + " outside 0 to 90 degrees.");
                        if (parameter.Type == SatelliteMaskParameterType.MinElevation) receiver.MinElevation = parameter.MinElevation;
                        else if (masked >= 0) receiver.Masks[(SatelliteType)masked] = parameter.MinElevation;
                        else if (parameter.Track) receiver.Tracked.Add((SatelliteType)track);
                        else receiver.Tracked.Remove((SatelliteType)track);
                    }
                });
            }

            public void EndSetSatelliteMask(IAsyncResult result) { Async.End(result); }

            public IAsyncResult BeginStartSatelliteStreaming(AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    Stop();
                    Ticker own = null;
                    own = ticker = receiver.Sensor.Keep(new Ticker(Receiver.Milliseconds(receiver.Rate), () =>
                    {
                        if (ticker == own) SatellitesUpdate?.Invoke(this, new SatelliteUpdateEventArgs(new SatelliteContainer(receiver.Satellites())));
                    }));
                });
            }

            public void EndStartSatelliteStreaming(IAsyncResult result) { Async.End(result); }

            private void Stop()
            {
                if (ticker != null) ticker.Dispose();
                ticker = null;
            }

            public IAsyncResult BeginStopSatelliteStreaming(AsyncCallback callback, object state) { return Async.Run(50, Stop); }
            public void EndStopSatelliteStreaming(IAsyncResult result) { Async.End(result); }
        }

        private class AntennaState : IAntennaInternal, IAntennaExternal
        {
            public AntennaType Type { get; set; }
            public int ID { get; set; }
            public string SerialNumber { get; set; }
            public AntennaHeightConfiguration HeightConfiguration { get; set; }
            public IEnumerable<MeasurementMethod> ListSupportedMeasurementMethods() { return new[] { MeasurementMethod.AntennaPhaseCenter, MeasurementMethod.SlantHeight }; }
        }

        private class AntennaPart : ISsiAntenna
        {
            private readonly Receiver receiver;

            public AntennaPart(Receiver receiver) { this.receiver = receiver; }

            private AntennaType Type { get { return receiver.External ? AntennaType.ExternalAntenna : AntennaType.InternalAntenna; } }

            public IEnumerable<AntennaType> ListSupportedAntennaTypes() { return new[] { Type }; }

            public IAntenna GetAntenna(AntennaType type)
            {
                if (type != Type) throw new OperationNotSupportedException(type.ToString());
                return new AntennaState { Type = type, ID = receiver.AntennaId, SerialNumber = receiver.AntennaSerial,
                    HeightConfiguration = new AntennaHeightConfiguration(receiver.AntennaHeight, MeasurementMethod.SlantHeight) };
            }

            public IAsyncResult BeginSetAntenna(IAntenna antenna, AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    if (antenna.Type != Type) throw new OperationNotSupportedException(antenna.Type.ToString());
                    if (antenna.HeightConfiguration.Height < 0) throw new SensorException("Negative antenna height.");
                    receiver.AntennaId = ((AntennaState)antenna).ID;
                    receiver.AntennaHeight = antenna.HeightConfiguration.Height;
                });
            }

            public void EndSetAntenna(IAsyncResult result) { Async.End(result); }
        }

        private class BubblePart : ISsiElectronicBubble
        {
            private readonly Receiver receiver;
            private volatile Ticker ticker;

            public event EventHandler<ElectronicBubbleStateChangedEventArgs> ElectronicBubbleStateChanged;
            public event EventHandler<TiltValuesChangedEventArgs> TiltValuesChanged;

            public BubblePart(Receiver receiver) { this.receiver = receiver; }

            public MotionSensorState ElectronicBubbleState
            {
                get
                {
                    return !receiver.BubbleCalibrated ? MotionSensorState.TiltSensorNotCalibrated :
                        ticker == null ? MotionSensorState.NotStreamingTilt : MotionSensorState.Stable;
                }
            }

            public StreamingState StreamingState { get { return ticker == null ? StreamingState.NotStreaming : StreamingState.ActiveStreaming; } }

            public void StateChanged()
            {
                ElectronicBubbleStateChanged?.Invoke(this, new ElectronicBubbleStateChangedEventArgs(ElectronicBubbleState));
            }

            public IAsyncResult BeginStartStreamingTiltValues(PositionRate rate, AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    if (!receiver.BubbleCalibrated) throw new SensorException("The tilt sensor is not calibrated.");
                    Stop();
                    Ticker own = null;
                    own = ticker = receiver.Sensor.Keep(new Ticker(Receiver.Milliseconds(rate), () =>
                    {
                        if (ticker == own) TiltValuesChanged?.Invoke(this, new TiltValuesChangedEventArgs(new TiltValues(receiver.TiltX, receiver.TiltY)));
                    }));
                    StateChanged();
                });
            }

            public void EndStartStreamingTiltValues(IAsyncResult result) { Async.End(result); }

            private void Stop()
            {
                if (ticker != null) ticker.Dispose();
                ticker = null;
            }

            public IAsyncResult BeginStopStreamingTiltValues(AsyncCallback callback, object state)
            {
                return Async.Run(50, () =>
                {
                    Stop();
                    StateChanged();
                });
            }

            public void EndStopStreamingTiltValues(IAsyncResult result) { Async.End(result); }
        }

        /// <summary>The bubble's tilt-sensor calibration and the tilted measurement's bias calibration, or with a
        /// magnetometer its calibration and alignment (both done: the tilted measurement is calibrated).</summary>
        private class Calibrations : ISsiCalibration
        {
            private readonly Receiver receiver;

            public Calibrations(Receiver receiver) { this.receiver = receiver; }

            public bool HasCalibration(CalibrationType type) { return type == CalibrationType.TiltSensorCalibration || receiver.Magnetometer; }
            public bool HasCalibration(CalibrationTypeGNSS type) { return type == CalibrationTypeGNSS.BiasCalibration && !receiver.Magnetometer; }

            public T GetCalibration<T>(CalibrationType type)
            {
                if (!HasCalibration(type)) throw new OperationNotSupportedException(type.ToString());
                if (type == CalibrationType.MagnetometerCalibration) return (T)(object)new MagnetometerCalibration(() =>
                {
                    receiver.MagnetometerCalibrated = true;
                    receiver.TiltCalibrated = receiver.MagnetometerAligned;
                });
                if (type == CalibrationType.MagnetometerAlignment) return (T)(object)new MagnetometerAlignment(() =>
                {
                    receiver.MagnetometerAligned = true;
                    receiver.TiltCalibrated = receiver.MagnetometerCalibrated;
                });
                return (T)(object)new TiltSensorCalibration(() =>
                {
                    receiver.BubbleCalibrated = true;
                    receiver.Bubble.StateChanged();
                });
            }

            public T GetCalibration<T>(CalibrationTypeGNSS type)
            {
                return (T)(object)new BiasCalibration(() => receiver.TiltCalibrated = true);
            }
        }
    }
}
