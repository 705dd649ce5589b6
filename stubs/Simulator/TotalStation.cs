// The simulated instrument: the total-station part (measurement, idle angles, tracking, servo, search, track light,
// status light, face, tilt, compensator, atmosphere, orientation, radio and startup configuration).
// Scene lines: "servo VMIN VMAX" (face-1 limits of the vertical angle; face 2 mirrors them), "search HMIN HMAX VMIN VMAX"
// (limits of the search window's width and height), "radio CHANNEL NETWORK CHMIN CHMAX NETMIN NETMAX" (the radio, its
// setting and limits), "ppm WAVELENGTH INDEX" (carrier wave length and refractive index for the atmospheric correction),
// "pressure HPA", "temperature C" (the built-in sensors' readings), "tilt TRUNNION SIGHTING [RANGE]" (the tilt in radian
// as the instrument reports it, and the compensator's range). Angles in radian.
using System;
using System.Collections.Generic;
using System.Linq;
using Trimble.Ssi.Interfaces;
using Trimble.Ssi.Interfaces.Servo;
using Trimble.Ssi.Interfaces.StartupConfiguration;
using Trimble.Ssi.Interfaces.StatusLight;
using Trimble.Ssi.Interfaces.Tilt;
using Trimble.Ssi.Interfaces.TotalStation;
using Trimble.Ssi.Interfaces.TotalStation.Observations;
using Trimble.Ssi.Interfaces.TotalStation.RadioConfigurationTS;
using Trimble.Ssi.Interfaces.TotalStation.Search;
using Trimble.Ssi.Interfaces.TotalStation.Targets;

namespace Simulator
{
    public partial class SimulatorSensor
    {
        partial void AddTotalStation()
        {
            new Station(this);
        }
    }

    /// <summary>The total-station part: the state the commands set, shared by its interfaces.</summary>
    internal partial class Station
    {
        /// <summary>How close (radian) the telescope must point at the prism to measure it.</summary>
        public const double Tolerance = 0.002;

        public readonly SimulatorSensor Sensor;
        public volatile bool Compensator = true;
        private readonly Targets targets;

        public Station(SimulatorSensor sensor)
        {
            Sensor = sensor;
            Scene scene = sensor.Scene;
            sensor.Add<ISsiTargets>(targets = new Targets(this));
            sensor.Add<ISsiMeasurement>(new Measurement(this));
            sensor.Add<ISsiIdleAngles>(new IdleAngles(this));
            sensor.Add<ISsiTracking>(new Tracking(this));
            sensor.Add<ISsiServo>(new Servo(this));
            sensor.Add<ISsiSearch>(new Search(this));
            sensor.Add<ISsiTrackLight>(new TrackLight());
            sensor.Add<ISsiStatusLight>(new StatusLight());
            sensor.Add<ISsiFace>(new Face(sensor));
            sensor.Add<ISsiTilt>(new Tilt(this));
            sensor.Add<ISsiTiltCompensator>(new TiltCompensator(this));
            sensor.Add<ISsiHorizontalAngleAdjustment>(new AngleAdjustment(sensor));
            if (scene.Has("ppm")) sensor.Add<ISsiPpmCorrectionParameter>(new Ppm(scene.Number("ppm", 0, 0), scene.Number("ppm", 1, 0)));
            if (scene.Has("pressure")) sensor.Add<ISsiPressure>(new Pressure(scene.Number("pressure", 0, 0)));
            if (scene.Has("temperature")) sensor.Add<ISsiTemperature>(new Temperature(scene.Number("temperature", 0, 0)));
            if (scene.Has("radio"))
            {
                Radio radio = new Radio(scene);
                sensor.Add<ISsiRadioConfigurationTS>(radio);
                sensor.Add<ISsiStartupConfiguration>(new Startup());
                sensor.RadioMatches = (channel, network) => channel == radio.Current.Channel && network == radio.Current.NetworkId;
            }
        }

        /// <summary>The prism's readings (orientation offset added) in the telescope's face, false when it is out of view.</summary>
        public bool PrismInView(out double hz, out double v, out double sd)
        {
            bool seen = Sensor.Prism(out hz, out v, out sd) && Sensor.PrismNear(Sensor.Hz, Sensor.V, Tolerance);
            InFace(ref hz, ref v);
            hz = SimulatorSensor.Normalize(hz + Sensor.HzOffset);
            return seen;
        }

        /// <summary>Face-1 angles turned into the telescope's face.</summary>
        private void InFace(ref double hz, ref double v)
        {
            if (Sensor.V <= Math.PI) return;
            hz = SimulatorSensor.Normalize(hz + Math.PI);
            v = 2 * Math.PI - v;
        }

        /// <summary>Turns the telescope (angles without offset) and reports a target lock that comes or goes.</summary>
        public void Turn(double hz, double v)
        {
            bool locked = OnTarget;
            Sensor.Hz = SimulatorSensor.Normalize(hz);
            Sensor.V = v;
            if (OnTarget != locked) targets.Changed();
        }

        public bool TiltOutOfRange
        {
            get
            {
                double range = Sensor.Scene.Number("tilt", 2, double.PositiveInfinity);
                return Math.Abs(Sensor.Scene.Number("tilt", 0, 0)) > range || Math.Abs(Sensor.Scene.Number("tilt", 1, 0)) > range;
            }
        }

        /// <summary>One measurement with the target in use: the prism, or the surface for direct reflex.</summary>
        public Observations Measure()
        {
            ITarget target = Target;
            if (target == null) throw new NoTargetConfiguredException("No target is set.");
            if (Compensator && TiltOutOfRange) throw new InvalidMeasurementException("Tilt out of range.") { IsTiltOutOfRange = true };
            double hz = Sensor.ReadHz, v = Sensor.V, sd;
            if (IsDirectReflex(target))
            {
                sd = Sensor.SurfaceDistance(Sensor.Hz, Sensor.V);
                IDirectReflexAdvancedTarget range = target as IDirectReflexAdvancedTarget;
                if (double.IsNaN(sd) || range != null && (sd < range.DRSearchRangeMin || sd > range.DRSearchRangeMax))
                    throw new NoTargetException("No surface in the measuring range.");
            }
            else if (!PrismInView(out hz, out v, out sd)) throw new NoTargetException("No prism in view.");
            return Observed(hz, v, sd);
        }

        private static Observations Observed(double hz, double v, double sd)
        {
            return new Observations().Add(new AngleObservation { Angles = new SphericalAngles(hz, v) })
                .Add(new DistanceObservation { SlopeDistance = sd });
        }

        private class AngleObservation : IAngleObservation { public SphericalAngles Angles { get; set; } }

        private class DistanceObservation : IDistanceObservation { public double SlopeDistance { get; set; } }

        /// <summary>Tracking and search work with the prism kinds that the instrument can lock on (not the plain prism).</summary>
        private static bool Lockable(ITarget target)
        {
            return target != null && target.Type != TargetType.Prism && !IsDirectReflex(target);
        }

        /// <summary>A stream switched on and off.</summary>
        private class Stream
        {
            private readonly SimulatorSensor sensor;
            private Ticker ticker;
            public Stream(SimulatorSensor sensor) { this.sensor = sensor; }

            public bool On { get { return ticker != null; } }

            public void Start(Action tick)
            {
                Stop();
                ticker = sensor.Keep(new Ticker(100, tick));
            }

            public void Stop()
            {
                if (ticker != null) ticker.Dispose();
                ticker = null;
            }
        }

        private class Measurement : ISsiMeasurement
        {
            private readonly Station station;
            private readonly CancelFlag cancel = new CancelFlag();
            public Measurement(Station station) { this.station = station; }

            /// <summary>
            /// This Begin method, like every Begin method in this file, never passes its callback
            /// or state on to Async.Run, so no callback is made when the work ends and the state is
            /// not carried along. The .NET Begin/End pattern that these interfaces follow instead
            /// calls the callback once the operation completes. Callers must therefore wait through
            /// the End method.
            /// </summary>
            public IAsyncResult BeginMeasure(MeasurementSettings settings, AsyncCallback callback, object state)
            {
                return Async.Run(settings.MeasurementType == MeasurementType.DualFace ? 400 : 200, () => (object)station.Measure(), cancel);
            }

            public IObservationContainer EndMeasure(IAsyncResult result) { return Async.End<IObservationContainer>(result); }

            public void CancelMeasure() { cancel.Canceled = true; }
        }

        private class IdleAngles : ISsiIdleAngles
        {
            private readonly Station station;
            private readonly Stream stream;
            public IdleAngles(Station station) { this.station = station; stream = new Stream(station.Sensor); }

            public event EventHandler<IdleAnglesEventArgs> IdleAnglesChanged;

            public IAsyncResult BeginStartStreamingIdleAngles(AsyncCallback callback, object state)
            {
                SimulatorSensor sensor = station.Sensor;
                return Async.Run(50, () => stream.Start(() =>
                    IdleAnglesChanged?.Invoke(sensor, new IdleAnglesEventArgs(new SphericalAngles(sensor.ReadHz, sensor.V)))));
            }

            public void EndStartStreamingIdleAngles(IAsyncResult result) { Async.End(result); }

            public IAsyncResult BeginStopStreamingIdleAngles(AsyncCallback callback, object state) { return Async.Run(50, stream.Stop); }

            public void EndStopStreamingIdleAngles(IAsyncResult result) { Async.End(result); }
        }

        private class Tracking : ISsiTracking
        {
            private readonly Station station;
            private readonly Stream stream;
            private volatile bool lost;
            public Tracking(Station station) { this.station = station; stream = new Stream(station.Sensor); }

            public event EventHandler<TrackingObservationsEventArgs> NewTrackingObservations;

            public bool IsTargetSupported(ITarget target) { return Lockable(target); }

            public TrackingState TrackingState
            {
                get { return !stream.On ? TrackingState.NotRunning : lost ? TrackingState.LostTarget : TrackingState.Running; }
            }

            public IAsyncResult BeginStartTracking(AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    if (!Lockable(station.Target)) throw new TargetNotSupportedException("The target can't be tracked.");
                    lost = !station.OnTarget;
                    stream.Start(Tick);
                });
            }

            private void Tick()
            {
                double hz, v, sd;
                lost = !station.PrismInView(out hz, out v, out sd);
                if (!lost) NewTrackingObservations?.Invoke(station.Sensor, new TrackingObservationsEventArgs(Observed(hz, v, sd)));
            }

            public void EndStartTracking(IAsyncResult result) { Async.End(result); }

            public IAsyncResult BeginStopTracking(AsyncCallback callback, object state) { return Async.Run(50, stream.Stop); }

            public void EndStopTracking(IAsyncResult result) { Async.End(result); }
        }

        private class Servo : ISsiServo
        {
            private readonly Station station;
            private readonly CancelFlag cancel = new CancelFlag();
            public Servo(Station station) { this.station = station; }

            public ITurnToParameter CreateTurnToParameter(TurnToParameterType type)
            {
                Scene scene = station.Sensor.Scene;
                return new TurnTo(type, scene.Number("servo", 0, 0), scene.Number("servo", 1, Math.PI));
            }

            public IAsyncResult BeginTurnTo(ITurnToParameter parameter, AsyncCallback callback, object state)
            {
                TurnTo turn = (TurnTo)parameter;
                SimulatorSensor sensor = station.Sensor;
                return Async.Run(200, () =>
                {
                    double hz = sensor.Hz, v = sensor.V;
                    if (turn.Type == TurnToParameterType.Angle)
                    {
                        hz = turn.Angles.HorizontalAngle - sensor.HzOffset;
                        v = turn.Angles.VerticalAngle;
                    }
                    else if (turn.Type == TurnToParameterType.HorizontalAngle) hz = turn.HorizontalAngle - sensor.HzOffset;
                    else v = turn.VerticalAngle;
                    station.Turn(hz, v);
                }, cancel);
            }

            public void EndTurnTo(IAsyncResult result) { Async.End(result); }

            public void CancelTurnTo() { cancel.Canceled = true; }
        }

        private class TurnTo : ITurnToParameterAngle, ITurnToParameterHorizontalAngle, ITurnToParameterVerticalAngle
        {
            public TurnTo(TurnToParameterType type, double min, double max)
            {
                Type = type;
                MinLimitVerticalAngle = min;
                MaxLimitVerticalAngle = max;
            }

            public TurnToParameterType Type { get; private set; }
            public double MinLimitVerticalAngle { get; private set; }
            public double MaxLimitVerticalAngle { get; private set; }
            public double MinLimitVerticalAngleF2 { get { return 2 * Math.PI - MaxLimitVerticalAngle; } }
            public double MaxLimitVerticalAngleF2 { get { return 2 * Math.PI - MinLimitVerticalAngle; } }
            public SphericalAngles Angles { get; set; }
            public double HorizontalAngle { get; set; }
            public double VerticalAngle { get; set; }
        }

        private class Search : ISsiSearch
        {
            private readonly Station station;
            private readonly CancelFlag cancel = new CancelFlag();
            public Search(Station station) { this.station = station; }

            public bool IsTargetSupported(ITarget target) { return Lockable(target); }

            public ISearchParameter CreateParameter(SearchParameterType type)
            {
                Scene scene = station.Sensor.Scene;
                return new SearchWindow
                {
                    HorizontalAngleMinimum = scene.Number("search", 0, 0.01),
                    HorizontalAngleMaximum = scene.Number("search", 1, 2 * Math.PI),
                    VerticalAngleMinimum = scene.Number("search", 2, 0.01),
                    VerticalAngleMaximum = scene.Number("search", 3, Math.PI)
                };
            }

            /// <summary>Finds the prism in the window (width and height) around the telescope and turns to it.</summary>
            public IAsyncResult BeginSearch(ISearchParameter parameter, AsyncCallback callback, object state)
            {
                SearchWindow window = (SearchWindow)parameter;
                SimulatorSensor sensor = station.Sensor;
                return Async.Run(300, () =>
                {
                    double hz, v, sd;
                    if (!sensor.Prism(out hz, out v, out sd)) throw new NoTargetException("No prism found.");
                    station.InFace(ref hz, ref v);
                    double dhz = Math.Abs(SimulatorSensor.Normalize(hz - sensor.Hz + Math.PI) - Math.PI);
                    if (dhz > window.HorizontalAngle / 2 || Math.Abs(v - sensor.V) > window.VerticalAngle / 2)
                        throw new NoTargetException("No prism in the search window.");
                    station.Turn(hz, v);
                }, cancel);
            }

            public void EndSearch(IAsyncResult result) { Async.End(result); }

            public void CancelSearch() { cancel.Canceled = true; }
        }

        private class SearchWindow : ISearchParameterRelativeAngles
        {
            public SearchParameterType Type { get { return SearchParameterType.RelativeAngles; } }
            public double HorizontalAngleMinimum { get; set; }
            public double HorizontalAngleMaximum { get; set; }
            public double VerticalAngleMinimum { get; set; }
            public double VerticalAngleMaximum { get; set; }
            public double HorizontalAngle { get; set; }
            public double VerticalAngle { get; set; }
        }

        private class TrackLight : ISsiTrackLight
        {
            private volatile TrackLightState state;
            public TrackLightState GetTrackLightState() { return state; }
            public void SetTrackLightState(TrackLightState state) { this.state = state; }
        }

        private class StatusLight : ISsiStatusLight
        {
            private List<IStatusLightConfiguration> lights = new List<IStatusLightConfiguration>
            {
                new LightConfiguration(StatusLightType.ReflectorlessDirectReflexState)
            };

            public bool IsSupported(StatusLightType type) { return true; }

            public IEnumerable<IStatusLightConfiguration> GetStatusLightConfiguration() { return lights; }

            public IStatusLightConfiguration CreateStatusLightConfiguration(StatusLightType type) { return new LightConfiguration(type); }

            public IAsyncResult BeginSetStatusLightConfiguration(IEnumerable<IStatusLightConfiguration> configurations, AsyncCallback callback, object state)
            {
                return Async.Run(50, () => { lights = configurations.ToList(); });
            }

            public void EndSetStatusLightConfiguration(IAsyncResult result) { Async.End(result); }
        }

        private class LightConfiguration : IStatusLightConfiguration
        {
            public LightConfiguration(StatusLightType type) { LightType = type; }
            public StatusLightType LightType { get; private set; }
            public StatusLightState LightState { get; set; }
            public int Brightness { get; set; }
        }

        private class Face : ISsiFace
        {
            private readonly SimulatorSensor sensor;
            public Face(SimulatorSensor sensor) { this.sensor = sensor; }

            public IAsyncResult BeginGetFace(AsyncCallback callback, object state)
            {
                return Async.Run(20, () => (object)(sensor.V > Math.PI ? InstrumentFace.Face2 : InstrumentFace.Face1));
            }

            public InstrumentFace EndGetFace(IAsyncResult result) { return Async.End<InstrumentFace>(result); }
        }

        private class Tilt : ISsiTilt
        {
            private readonly Station station;
            private readonly Stream stream;
            public Tilt(Station station) { this.station = station; stream = new Stream(station.Sensor); }

            public event EventHandler<StreamingStateChangedEventArgs> StreamingStateChanged;
            public event EventHandler<TiltChangedEventArgs> TiltChanged;
            public event EventHandler<TiltStateChangedEventArgs> TiltStateChanged;

            private TiltState State { get { return station.TiltOutOfRange ? TiltState.OUT_OF_RANGE : TiltState.VALID; } }

            public IAsyncResult BeginStartStreamingTiltValues(AsyncCallback callback, object state)
            {
                Scene scene = station.Sensor.Scene;
                return Async.Run(50, () =>
                {
                    stream.Start(() => TiltChanged?.Invoke(this, new TiltChangedEventArgs(
                        new TiltValues(State, scene.Number("tilt", 0, 0), scene.Number("tilt", 1, 0)))));
                    StreamingStateChanged?.Invoke(this, new StreamingStateChangedEventArgs(StreamingState.RUNNING));
                    TiltStateChanged?.Invoke(this, new TiltStateChangedEventArgs(State));
                });
            }

            public void EndStartStreamingTiltValues(IAsyncResult result) { Async.End(result); }

            public IAsyncResult BeginStopStreamingTiltValues(AsyncCallback callback, object state)
            {
                return Async.Run(50, () =>
                {
                    stream.Stop();
                    StreamingStateChanged?.Invoke(this, new StreamingStateChangedEventArgs(StreamingState.STOPPED));
                });
            }

            public void EndStopStreamingTiltValues(IAsyncResult result) { Async.End(result); }
        }

        private class TiltCompensator : ISsiTiltCompensator
        {
            private readonly Station station;
            public TiltCompensator(Station station) { this.station = station; }

            public bool IsCompensatorEnabled { get { return station.Compensator; } }

            public IAsyncResult BeginEnableCompensator(AsyncCallback callback, object state) { return Async.Run(50, () => { station.Compensator = true; }); }

            public void EndEnableCompensator(IAsyncResult result) { Async.End(result); }

            public IAsyncResult BeginDisableCompensator(AsyncCallback callback, object state) { return Async.Run(50, () => { station.Compensator = false; }); }

            public void EndDisableCompensator(IAsyncResult result) { Async.End(result); }
        }

        private class AngleAdjustment : ISsiHorizontalAngleAdjustment
        {
            private readonly SimulatorSensor sensor;
            public AngleAdjustment(SimulatorSensor sensor) { this.sensor = sensor; }

            public double GetHorizontalAngleOffset() { return sensor.HzOffset; }

            public IAsyncResult BeginSetHorizontalAngleOffset(double offset, AsyncCallback callback, object state)
            {
                return Async.Run(50, () => { sensor.HzOffset = offset; });
            }

            public void EndSetHorizontalAngleOffset(IAsyncResult result) { Async.End(result); }
        }

        private class Ppm : ISsiPpmCorrectionParameter
        {
            public Ppm(double waveLength, double index) { CarrierWaveLength = waveLength; RefractiveIndex = index; }
            public double CarrierWaveLength { get; private set; }
            public double RefractiveIndex { get; private set; }
        }

        private class Pressure : ISsiPressure
        {
            private readonly double value;
            public Pressure(double value) { this.value = value; }
            public double GetPressure() { return value; }
        }

        private class Temperature : ISsiTemperature
        {
            private readonly double value;
            public Temperature(double value) { this.value = value; }
            public double GetTemperature() { return value; }
        }

        private class Radio : ISsiRadioConfigurationTS
        {
            public readonly RadioConfiguration Current;
            private readonly int[] limits;   // channel min, max, network id min, max

            public Radio(Scene scene)
            {
                limits = Enumerable.Range(2, 4).Select(i => (int)scene.Number("radio", i, 0)).ToArray();
                Current = new RadioConfiguration(limits) { Channel = (int)scene.Number("radio", 0, 0), NetworkId = (int)scene.Number("radio", 1, 0) };
            }

            public bool IsSupported(RadioMode mode) { return mode == RadioMode.IEEE_802_15_4_868; }

            public IRadioConfigurationTS CreateRadioConfiguration(RadioMode mode) { return new RadioConfiguration(limits); }

            public IAsyncResult BeginGetRadioConfiguration(AsyncCallback callback, object state)
            {
                return Async.Run(50, () => (object)new RadioConfiguration(limits) { Channel = Current.Channel, NetworkId = Current.NetworkId });
            }

            public IRadioConfigurationTS EndGetRadioConfiguration(IAsyncResult result) { return Async.End<IRadioConfigurationTS>(result); }

            public IAsyncResult BeginSetRadioConfiguration(IRadioConfigurationTS configuration, AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    Current.Channel = configuration.Channel;
                    Current.NetworkId = configuration.NetworkId;
                });
            }

            public void EndSetRadioConfiguration(IAsyncResult result) { Async.End(result); }
        }

        private class RadioConfiguration : IRadioConfigurationTS
        {
            private readonly int[] limits;
            public RadioConfiguration(int[] limits) { this.limits = limits; }

            public RadioMode Mode { get { return RadioMode.IEEE_802_15_4_868; } }
            public int Channel { get; set; }
            public int NetworkId { get; set; }
            public int ChannelMinimum { get { return limits[0]; } }
            public int ChannelMaximum { get { return limits[1]; } }
            public int NetworkIdMinimum { get { return limits[2]; } }
            public int NetworkIdMaximum { get { return limits[3]; } }
        }

        private class Startup : ISsiStartupConfiguration
        {
            public StartupMode Mode { get; private set; }

            public bool IsSupported(StartupMode mode) { return true; }

            public IAsyncResult BeginSetStartupMode(StartupMode mode, AsyncCallback callback, object state)
            {
                return Async.Run(50, () => { Mode = mode; });
            }

            public void EndSetStartupMode(IAsyncResult result) { Async.End(result); }
        }
    }
}
