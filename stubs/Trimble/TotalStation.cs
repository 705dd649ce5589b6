// Stand-in for the Trimble Precision SDK (TPSDK): the total-station interfaces (targets, measurement, tracking,
// servo, search, lights, face, tilt, radio and startup configuration).
using System;
using System.Collections.Generic;
using Trimble.Ssi.Interfaces.TotalStation.Targets;

namespace Trimble.Ssi.Interfaces.TotalStation
{
    public class IdleAnglesEventArgs : EventArgs
    {
        public IdleAnglesEventArgs(SphericalAngles angles) { Angles = angles; }
        public SphericalAngles Angles { get; private set; }
    }

    public interface ISsiIdleAngles
    {
        event EventHandler<IdleAnglesEventArgs> IdleAnglesChanged;
        IAsyncResult BeginStartStreamingIdleAngles(AsyncCallback callback, object state);
        void EndStartStreamingIdleAngles(IAsyncResult result);
        IAsyncResult BeginStopStreamingIdleAngles(AsyncCallback callback, object state);
        void EndStopStreamingIdleAngles(IAsyncResult result);
    }

    public enum TrackLightState { Off, On }

    public interface ISsiTrackLight
    {
        TrackLightState GetTrackLightState();
        void SetTrackLightState(TrackLightState state);
    }

    public enum InstrumentFace { Face1, Face2 }

    public interface ISsiFace
    {
        IAsyncResult BeginGetFace(AsyncCallback callback, object state);
        InstrumentFace EndGetFace(IAsyncResult result);
    }

    public interface ISsiHorizontalAngleAdjustment
    {
        double GetHorizontalAngleOffset();
        IAsyncResult BeginSetHorizontalAngleOffset(double offset, AsyncCallback callback, object state);
        void EndSetHorizontalAngleOffset(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.TotalStation.Targets
{
    public enum TargetType
    {
        Prism, PrismAdvanced, PrismId, PrismLongRange, LaserPointerAdvanced, DirectReflex, DirectReflexAdvanced,
        TrimbleMultiTrack, TrimbleMultiTrackPassive, Trimble360, Trimble360passive, TrimbleActiveTrack360
    }

    public enum WorkingMode { FIXED_MODE, SEARCH_MODE, AUTO_LOCK_MODE, Autolock = AUTO_LOCK_MODE }

    public enum TargetState { NoTarget, VALID, OnTargetAndLocked = VALID }

    public enum LaserPointerOperationMode { OFF, Off = OFF, Distance = OFF, Dim, Flickering, Blinking }

    public enum TrimbleMultiTrackCheckIdMode { Default, Off }

    public enum Trimble360CheckIdMode { Off, Id360On360off }

    public interface ITarget
    {
        TargetType Type { get; }
    }

    public interface IPrismTarget : ITarget { }

    public interface IPrismAdvancedTarget : ITarget
    {
        IEnumerable<WorkingMode> ListSupportedWorkingModes();
        WorkingMode WorkingMode { get; set; }
        TargetState State { get; }
    }

    public interface ILaserPointerAdvancedTarget : ITarget
    {
        LaserPointerOperationMode OperationMode { get; set; }
    }

    public interface IDirectReflexTarget : ITarget
    {
        bool IsLaserSupported { get; }
        bool UseLaserPointer { get; set; }
    }

    public interface IDirectReflexAdvancedTarget : IDirectReflexTarget
    {
        double DRSearchRangeMin { get; set; }
        double DRSearchRangeMax { get; set; }
        double DRSearchRangeMinLimit { get; }
        double DRSearchRangeMaxLimit { get; }
        bool UseWeakSignal { get; set; }
    }

    public interface IPrismIdTarget : ITarget
    {
        IEnumerable<int> ListSupportedTargetIds();
        int TargetId { get; set; }
    }

    public interface ITrimbleMultiTrackTarget : ITarget
    {
        IEnumerable<int> ListSupportedTargetIds();
        int TargetId { get; set; }
        IEnumerable<TrimbleMultiTrackCheckIdMode> ListSupportedCheckIdModes();
        TrimbleMultiTrackCheckIdMode CheckIdMode { get; set; }
    }

    public interface ITrimble360Target : ITarget
    {
        IEnumerable<int> ListSupportedTargetIds();
        int TargetId { get; set; }
        IEnumerable<Trimble360CheckIdMode> ListSupportedCheckIdModes();
        Trimble360CheckIdMode CheckIdMode { get; set; }
    }

    public interface ITrimbleActiveTrack360Target : ITarget
    {
        IEnumerable<int> ListSupportedTargetIds();
        int TargetId { get; set; }
    }

    public class TargetChangedEventArgs : EventArgs
    {
        public TargetChangedEventArgs(ITarget target) { Target = target; }
        public ITarget Target { get; private set; }
    }

    public interface ISsiTargets
    {
        event EventHandler<TargetChangedEventArgs> TargetChanged;
        IEnumerable<TargetType> ListSupportedTargetTypes();
        bool IsSupported(TargetType type);
        ITarget CreateTarget(TargetType type);
        IAsyncResult BeginSetTarget(ITarget target, AsyncCallback callback, object state);
        void EndSetTarget(IAsyncResult result);
        IAsyncResult BeginGetTarget(AsyncCallback callback, object state);
        ITarget EndGetTarget(IAsyncResult result);
    }

    public class NoTargetConfiguredException : Exception { public NoTargetConfiguredException(string message) : base(message) { } }
    public class NoTargetException : Exception { public NoTargetException(string message) : base(message) { } }
    public class TargetLostException : Exception { public TargetLostException(string message) : base(message) { } }
    public class TargetNotSupportedException : Exception { public TargetNotSupportedException(string message) : base(message) { } }
    public class WrongTargetIdException : Exception { public WrongTargetIdException(string message) : base(message) { } }
}

namespace Trimble.Ssi.Interfaces.TotalStation.Observations
{
    public enum MeasurementType { SingleFace, DualFace }

    public class MeasurementSettings
    {
        public MeasurementSettings(MeasurementType type) { MeasurementType = type; }
        public MeasurementType MeasurementType { get; private set; }
    }

    public interface IAngleObservation 
    {
        SphericalAngles Angles { get; }
    }

    public interface IDistanceObservation 
    {
        double SlopeDistance { get; }
    }

    public interface ISsiMeasurement
    {
        IAsyncResult BeginMeasure(MeasurementSettings settings, AsyncCallback callback, object state);
        IObservationContainer EndMeasure(IAsyncResult result);
        void CancelMeasure();
    }

    public enum TrackingState { NotRunning, Running, LostTarget, Error, Normal = Running, LostLock = LostTarget }

    public class TrackingObservationsEventArgs : EventArgs
    {
        private readonly IObservationContainer measurement;
        public TrackingObservationsEventArgs(IObservationContainer measurement) { this.measurement = measurement; }
        public IObservationContainer GetMeasurement() { return measurement; }
    }

    public interface ISsiTracking
    {
        event EventHandler<TrackingObservationsEventArgs> NewTrackingObservations;
        bool IsTargetSupported(ITarget target);
        TrackingState TrackingState { get; }
        IAsyncResult BeginStartTracking(AsyncCallback callback, object state);
        void EndStartTracking(IAsyncResult result);
        IAsyncResult BeginStopTracking(AsyncCallback callback, object state);
        void EndStopTracking(IAsyncResult result);
    }

    public class InvalidMeasurementException : Exception
    {
        public InvalidMeasurementException(string message) : base(message) { }
        public bool IsTiltOutOfRange { get; set; }
        public bool IsWrongTargetDistance { get; set; }
        public bool IsStdDevNotReached { get; set; }
    }

    public class InvalidTrackingObservationsException : Exception
    {
        public InvalidTrackingObservationsException(string message) : base(message) { }
        public bool IsTiltOutOfRange { get; set; }
        public bool IsWrongTargetDistance { get; set; }
    }
}

namespace Trimble.Ssi.Interfaces.TotalStation.Search
{
    public enum SearchParameterType { RelativeAngles }

    public interface ISearchParameter
    {
        SearchParameterType Type { get; }
    }

    public interface ISearchParameterRelativeAngles : ISearchParameter
    {
        double HorizontalAngleMinimum { get; }
        double HorizontalAngleMaximum { get; }
        double VerticalAngleMinimum { get; }
        double VerticalAngleMaximum { get; }
        double HorizontalAngle { get; set; }
        double VerticalAngle { get; set; }
    }

    public interface ISsiSearch
    {
        bool IsTargetSupported(ITarget target);
        ISearchParameter CreateParameter(SearchParameterType type);
        IAsyncResult BeginSearch(ISearchParameter parameter, AsyncCallback callback, object state);
        void EndSearch(IAsyncResult result);
        void CancelSearch();
    }
}

namespace Trimble.Ssi.Interfaces.Servo
{
    public enum TurnToParameterType { Angle, HorizontalAngle, VerticalAngle }

    public interface ITurnToParameter
    {
        TurnToParameterType Type { get; }
    }

    public interface ITurnToParameterAngle : ITurnToParameter
    {
        double MinLimitVerticalAngle { get; }
        double MaxLimitVerticalAngle { get; }
        double MinLimitVerticalAngleF2 { get; }
        double MaxLimitVerticalAngleF2 { get; }
        SphericalAngles Angles { get; set; }
    }

    public interface ITurnToParameterHorizontalAngle : ITurnToParameter
    {
        double HorizontalAngle { get; set; }
    }

    public interface ITurnToParameterVerticalAngle : ITurnToParameter
    {
        double MinLimitVerticalAngle { get; }
        double MaxLimitVerticalAngle { get; }
        double MinLimitVerticalAngleF2 { get; }
        double MaxLimitVerticalAngleF2 { get; }
        double VerticalAngle { get; set; }
    }

    public interface ISsiServo
    {
        ITurnToParameter CreateTurnToParameter(TurnToParameterType type);
        IAsyncResult BeginTurnTo(ITurnToParameter parameter, AsyncCallback callback, object state);
        void EndTurnTo(IAsyncResult result);
        void CancelTurnTo();
    }
}

namespace Trimble.Ssi.Interfaces.StatusLight
{
    public enum StatusLightType { ReflectorlessDirectReflexState }

    public enum StatusLightState { Off, On, Blink }

    public interface IStatusLightConfiguration
    {
        StatusLightType LightType { get; }
        StatusLightState LightState { get; set; }
        int Brightness { get; set; }
    }

    public interface ISsiStatusLight
    {
        bool IsSupported(StatusLightType type);
        IEnumerable<IStatusLightConfiguration> GetStatusLightConfiguration();
        IStatusLightConfiguration CreateStatusLightConfiguration(StatusLightType type);
        IAsyncResult BeginSetStatusLightConfiguration(IEnumerable<IStatusLightConfiguration> configurations, AsyncCallback callback, object state);
        void EndSetStatusLightConfiguration(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.StartupConfiguration
{
    public enum StartupMode { Nothing, Radio }

    public interface ISsiStartupConfiguration
    {
        bool IsSupported(StartupMode mode);
        IAsyncResult BeginSetStartupMode(StartupMode mode, AsyncCallback callback, object state);
        void EndSetStartupMode(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.TotalStation.RadioConfigurationTS
{
    public enum RadioMode { IEEE_802_15_4_868 }

    public interface IRadioConfigurationTS
    {
        RadioMode Mode { get; }
        int Channel { get; set; }
        int NetworkId { get; set; }
        int ChannelMinimum { get; }
        int ChannelMaximum { get; }
        int NetworkIdMinimum { get; }
        int NetworkIdMaximum { get; }
    }

    public interface ISsiRadioConfigurationTS
    {
        bool IsSupported(RadioMode mode);
        IRadioConfigurationTS CreateRadioConfiguration(RadioMode mode);
        IAsyncResult BeginGetRadioConfiguration(AsyncCallback callback, object state);
        IRadioConfigurationTS EndGetRadioConfiguration(IAsyncResult result);
        IAsyncResult BeginSetRadioConfiguration(IRadioConfigurationTS configuration, AsyncCallback callback, object state);
        void EndSetRadioConfiguration(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.Tilt
{
    public enum StreamingState { STOPPED, RUNNING }

    public class StreamingStateChangedEventArgs : EventArgs
    {
        public StreamingStateChangedEventArgs(StreamingState state) { StreamingState = state; }
        public StreamingState StreamingState { get; private set; }
    }

    public enum TiltState { VALID, OUT_OF_RANGE }

    public class TiltValues
    {
        public TiltValues(TiltState state, double trunnion, double sighting)
        {
            State = state;
            Trunnion = trunnion;
            Sighting = sighting;
        }
        public TiltState State { get; private set; }
        public double Trunnion { get; private set; }
        public double Sighting { get; private set; }
    }

    public class TiltChangedEventArgs : EventArgs
    {
        public TiltChangedEventArgs(TiltValues tilt) { Tilt = tilt; }
        public TiltValues Tilt { get; private set; }
    }

    public class TiltStateChangedEventArgs : EventArgs
    {
        public TiltStateChangedEventArgs(TiltState state) { TiltState = state; }
        public TiltState TiltState { get; private set; }
    }

    public interface ISsiTilt
    {
        event EventHandler<StreamingStateChangedEventArgs> StreamingStateChanged;
        event EventHandler<TiltChangedEventArgs> TiltChanged;
        event EventHandler<TiltStateChangedEventArgs> TiltStateChanged;
        IAsyncResult BeginStartStreamingTiltValues(AsyncCallback callback, object state);
        void EndStartStreamingTiltValues(IAsyncResult result);
        IAsyncResult BeginStopStreamingTiltValues(AsyncCallback callback, object state);
        void EndStopStreamingTiltValues(IAsyncResult result);
    }

    public interface ISsiTiltCompensator
    {
        bool IsCompensatorEnabled { get; }
        IAsyncResult BeginEnableCompensator(AsyncCallback callback, object state);
        void EndEnableCompensator(IAsyncResult result);
        IAsyncResult BeginDisableCompensator(AsyncCallback callback, object state);
        void EndDisableCompensator(IAsyncResult result);
    }
}
