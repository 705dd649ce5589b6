// Stand-in for the Trimble Precision SDK (TPSDK): the GNSS receiver interfaces (option code, antenna, positioning
// and its observations, tilted measurement, inertial navigation, satellites, RTK survey and initialisation,
// electronic bubble).
using System;
using System.Collections.Generic;
using Trimble.Ssi.Interfaces.Gnss.Positioning;

namespace Trimble.Ssi.Interfaces.Gnss
{
    public enum MotionSensorState { Unknown, NotStreamingTilt, TiltSensorNotCalibrated, Stable }

    public enum PositionRate { Seconds_0_05, Seconds_0_1, Seconds_0_2, Seconds_0_5, Seconds_1_0, Rate5Hz }

    public interface ISsiOptionCode
    {
        IAsyncResult BeginInstallOptionCode(string optionCode, AsyncCallback callback, object state);
        void EndInstallOptionCode(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.Gnss.Antenna
{
    public enum AntennaType { InternalAntenna, ExternalAntenna }

    public enum MeasurementMethod { AntennaPhaseCenter, SlantHeight }

    public class AntennaHeightConfiguration
    {
        public AntennaHeightConfiguration(double height, MeasurementMethod method)
        {
            Height = height;
            MeasurementMethod = method;
        }
        public double Height { get; private set; }
        public MeasurementMethod MeasurementMethod { get; private set; }
    }

    public interface IAntenna
    {
        AntennaType Type { get; }
        IEnumerable<MeasurementMethod> ListSupportedMeasurementMethods();
        AntennaHeightConfiguration HeightConfiguration { get; set; }
        string SerialNumber { get; }
    }

    public interface IAntennaInternal : IAntenna
    {
        int ID { get; }
    }

    public interface IAntennaExternal : IAntenna
    {
        int ID { get; set; }
    }

    public interface ISsiAntenna
    {
        IEnumerable<AntennaType> ListSupportedAntennaTypes();
        IAntenna GetAntenna(AntennaType type);
        IAsyncResult BeginSetAntenna(IAntenna antenna, AsyncCallback callback, object state);
        void EndSetAntenna(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.Gnss.Positioning
{
    public enum ObservationType
    {
        MotionState, SolutionType, GpsTime, Coordinate, Precision, GroundCoordinate, GroundPrecision, PositionSigma,
        DilutionOfPrecision, ExtendedDilutionOfPrecision, CorrectionAge, GeoidUndulation, RtkStatus, IMUAlignmentStatus,
        MagneticDisturbance, Tilt, Epoch
    }

    public enum MotionState { Idle, Static, Roving, Poletip, Dynamic, BeginSurvey, BeginOccupation }

    public enum SolutionType { Autonomous, Float, Rtk, RtkLbSingleRefNtrip, RtkLbMultiRefNtrip, RtkNbNtrip, Xp, Xdp, DirectIp, Beacon }

    public enum RTKErrorStatus { SINGULAR, CONERGENCE }

    public enum IMUAlignmentStatus { I_ALIGNED, I_ALIGNING }

    public enum TiltSensorCalibrationState { NotCalibrated, Calibrated }

    public enum PositioningParameterType { PositioningParameterMotionState, PositioningParameterRate }

    /// <summary>Latitude and longitude in radian, height in metres.</summary>
    public class Coordinates
    {
        public Coordinates(double latitude, double longitude, double height)
        {
            Latitude = latitude;
            Longitude = longitude;
            Height = height;
        }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public double Height { get; private set; }
    }

    public interface IMotionStateObservation { MotionState State { get; } }
    public interface ISolutionTypeObservation { SolutionType SolutionType { get; } }
    public interface IGpsTimeObservation { DateTime GpsTime { get; } }
    public interface ICoordinateObservation { Coordinates Coordinates { get; } }
    public interface IGroundCoordinateObservation { Coordinates Coordinates { get; } }
    public interface IPrecisionObservation { double HorizontalPrecision { get; } double VerticalPrecision { get; } }
    public interface IGroundPrecisionObservation { double HorizontalPrecision { get; } double VerticalPrecision { get; } }
    public interface IPositionSigmaObservation { double SigmaNorth { get; } double SigmaEast { get; } }
    public interface IDilutionOfPrecisionObservation { double HDOP { get; } double VDOP { get; } double PDOP { get; } }
    public interface IExtendedDilutionOfPrecisionObservation { double HDOP { get; } double VDOP { get; } double TDOP { get; } double PDOP { get; } double GDOP { get; } }
    public interface ICorrectionAgeObservation { TimeSpan Age { get; } }
    public interface IGeoidUndulationObservation { double Deviation { get; } }
    public interface IRtkStatusObservation { RTKErrorStatus RTKErrorStatus { get; } }
    public interface IIMUAlignmentStatusObservation { IMUAlignmentStatus AlignmentStatus { get; } }
    public interface IMagneticDisturbanceObservation { double MagneticDirectionDisturbance { get; } double MagneticStrengthDisturbance { get; } }
    public interface ITiltObservation { double Pitch { get; } double Roll { get; } }
    public interface IEpochObservation { int Epoch { get; } }

    public class PositioningObservationEventArgs : EventArgs
    {
        private readonly IObservationContainer observations;
        public PositioningObservationEventArgs(IObservationContainer observations) { this.observations = observations; }
        public IObservationContainer GetObservations() { return observations; }
    }

    public interface IPositioningParameter
    {
        PositioningParameterType Type { get; }
    }

    public interface IPositioningParameterMotionState : IPositioningParameter
    {
        IEnumerable<MotionState> ListSupportedMotionStates();
        MotionState State { get; set; }
    }

    public interface IPositioningParameterRate : IPositioningParameter
    {
        IEnumerable<PositionRate> ListSupportedPositionRates();
        PositionRate Rate { get; set; }
    }

    public class PositioningSettings : List<IPositioningParameter> { }

    public interface ISsiPositioning
    {
        event EventHandler<PositioningObservationEventArgs> NewPositioningObservations;
        IPositioningParameter CreatePositioningParameter(PositioningParameterType type);
        IAsyncResult BeginStartPositioning(PositioningSettings settings, AsyncCallback callback, object state);
        void EndStartPositioning(IAsyncResult result);
        IAsyncResult BeginStopPositioning(AsyncCallback callback, object state);
        void EndStopPositioning(IAsyncResult result);
    }

    public interface ISsiTiltedMeasurementBeta
    {
        event EventHandler<PositioningObservationEventArgs> NewPositioningObservations;
        TiltSensorCalibrationState GetTiltSensorCalibrationState();
        IAsyncResult BeginStartPositioning(AsyncCallback callback, object state);
        void EndStartPositioning(IAsyncResult result);
        IAsyncResult BeginStopPositioning(AsyncCallback callback, object state);
        void EndStopPositioning(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.Gnss.InertialNavigation
{
    public enum InertialNavigationMode { Off, Initialized, InertialNavigation, Rtk }

    public interface ISsiInertialNavigation
    {
        InertialNavigationMode GetInertialNavigationMode();
        MotionSensorState ImuState { get; }
        bool IsSupported(InertialNavigationMode mode);
        IAsyncResult BeginSetInertialNavigationMode(InertialNavigationMode mode, AsyncCallback callback, object state);
        void EndSetInertialNavigationMode(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.Gnss.Satellites
{
    public enum SatelliteType { Gps, Glonass, Galileo, Beidou }

    public enum SatelliteMaskParameterType
    {
        GpsMaskPram, GlonassMaskParam, GalileoMaskParam, BeiDouMaskParam, MinElevation,
        TrackGps, TrackGlonass, TrackGalileo, TrackBeidou, TrackSbas, TrackQzss
    }

    public interface ISatellite
    {
        SatelliteType SatelliteType { get; }
        int Number { get; }
        /// <summary>Radian.</summary>
        double Azimuth { get; }
        /// <summary>Radian.</summary>
        double Elevation { get; }
        bool Enabled { get; }
        bool Used { get; }
    }

    public class SatelliteContainer
    {
        public SatelliteContainer(IEnumerable<ISatellite> satellites) { Satellites = satellites; }
        public IEnumerable<ISatellite> Satellites { get; private set; }
    }

    public class SatelliteUpdateEventArgs : EventArgs
    {
        public SatelliteUpdateEventArgs(SatelliteContainer container) { SatelliteContainer = container; }
        public SatelliteContainer SatelliteContainer { get; private set; }
    }

    public interface ISatelliteMaskParameter
    {
        SatelliteMaskParameterType Type { get; }
    }

    /// <summary>Degrees.</summary>
    public interface ISatelliteMaskParameterMinElevation : ISatelliteMaskParameter { double MinElevation { get; set; } }
    public interface ISatelliteMaskParameterTrackGPS : ISatelliteMaskParameter { bool TrackGPS { get; set; } }
    public interface ISatelliteMaskParameterTrackGlonass : ISatelliteMaskParameter { bool TrackGlonass { get; set; } }
    public interface ISatelliteMaskParameterTrackGalileo : ISatelliteMaskParameter { bool TrackGalileo { get; set; } }
    public interface ISatelliteMaskParameterTrackBeiDou : ISatelliteMaskParameter { bool TrackBeiDou { get; set; } }
    public interface ISatelliteMaskParameterTrackSBAS : ISatelliteMaskParameter { bool TrackSBAS { get; set; } }
    public interface ISatelliteMaskParameterTrackQZSS : ISatelliteMaskParameter { bool TrackQZSS { get; set; } }

    public class SatelliteMask
    {
        public SatelliteMask(IEnumerable<ISatelliteMaskParameter> parameters) { Parameters = new List<ISatelliteMaskParameter>(parameters); }
        public IList<ISatelliteMaskParameter> Parameters { get; private set; }
    }

    public interface ISsiSatellites
    {
        event EventHandler<SatelliteUpdateEventArgs> SatellitesUpdate;
        IEnumerable<SatelliteMaskParameterType> ListSupportedSatelliteMaskParameterTypes();
        ISatelliteMaskParameter CreateSatelliteMaskParameter(SatelliteMaskParameterType type);
        IAsyncResult BeginSetSatelliteMask(SatelliteMask mask, AsyncCallback callback, object state);
        void EndSetSatelliteMask(IAsyncResult result);
        IAsyncResult BeginStartSatelliteStreaming(AsyncCallback callback, object state);
        void EndStartSatelliteStreaming(IAsyncResult result);
        IAsyncResult BeginStopSatelliteStreaming(AsyncCallback callback, object state);
        void EndStopSatelliteStreaming(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.Gnss.Rtk
{
    public enum SurveyState { Idle, Candidate, Active }

    public enum LinkParameterType { InternalGsm, InternalLan, Ip }

    public enum CorrectionDataSourceType { GprsDataCall, Ntrip }

    public enum CorrectionDataFormat { Cmr, Rtcm2, Rtcm3 }

    public enum GSMModemDialStatus { Preparing, InitializingGsm, CheckingPin, CheckingForGsmNetworkFinished, DialingIn, DialInSucceeded, Hangup }

    public enum GPRSNtripStartStatus
    {
        Preparing, CheckingPin, InitializingNtrip, StartingNtrip, DetermineMountpointNumber, DetermineMountpointTable,
        WaitingForCorrection, NtripRunning, InitializingVirtualWorkRTK, StartingVirtualWorkRTK, CheckingVirtualWorkRTK, VirtualWorkRTKRunning
    }

    public class ReferenceStation
    {
        public ReferenceStation(int id) { ID = id; }
        public int ID { get; private set; }
    }

    public class ReferenceStationUpdateEventArgs : EventArgs
    {
        public ReferenceStationUpdateEventArgs(ReferenceStation station) { ReferenceStation = station; }
        public ReferenceStation ReferenceStation { get; private set; }
    }

    public class SurveyStateChangedEventArgs : EventArgs
    {
        public SurveyStateChangedEventArgs(SurveyState state) { SurveyState = state; }
        public SurveyState SurveyState { get; private set; }
    }

    public class DialInStatusChangedEventArgs : EventArgs
    {
        public DialInStatusChangedEventArgs(GSMModemDialStatus status) { Status = status; }
        public GSMModemDialStatus Status { get; private set; }
    }

    public class NtripConnectionStatusChangedEventArgs : EventArgs
    {
        public NtripConnectionStatusChangedEventArgs(GPRSNtripStartStatus status) { Status = status; }
        public GPRSNtripStartStatus Status { get; private set; }
    }

    public interface ILinkParameter
    {
        LinkParameterType Type { get; }
    }

    public interface ILinkParameterInternalModemSettings : ILinkParameter
    {
        string Pin { get; set; }
    }

    public interface ILinkParameterInternalInternetSettings : ILinkParameter
    {
        string Pin { get; set; }
        string APN { get; set; }
        string User { get; set; }
        string Password { get; set; }
    }

    public interface ICorrectionDataSource
    {
        CorrectionDataSourceType Type { get; }
        CorrectionDataFormat DataFormat { get; set; }
    }

    public interface ICorrectionDataSourceGSMInternalSettings : ICorrectionDataSource
    {
        event EventHandler<DialInStatusChangedEventArgs> DialInStatusChanged;
        string DialInitCommand { get; set; }
        string DialCommand { get; set; }
        string DialInNumber { get; set; }
    }

    public interface ICorrectionDataSourceNTRIPSettings : ICorrectionDataSource
    {
        event EventHandler<NtripConnectionStatusChangedEventArgs> ConnectionStatusChanged;
        string ServerAddress { get; set; }
        int ServerPort { get; set; }
        string MountPoint { get; set; }
        string User { get; set; }
        string Password { get; set; }
    }

    public class SurveySettings
    {
        public SurveySettings(ILinkParameter linkParameter, ICorrectionDataSource correctionDataSource)
        {
            LinkParameter = linkParameter;
            CorrectionDataSource = correctionDataSource;
        }
        public ILinkParameter LinkParameter { get; private set; }
        public ICorrectionDataSource CorrectionDataSource { get; private set; }
    }

    public interface ISsiRtkSurvey
    {
        event EventHandler<ReferenceStationUpdateEventArgs> ReferenceStationUpdated;
        event EventHandler<SurveyStateChangedEventArgs> SurveyStateChanged;
        ILinkParameter CreateLinkParameter(LinkParameterType type);
        ICorrectionDataSource CreateCorrectionDataSource(CorrectionDataSourceType type);
        IAsyncResult BeginStartSurvey(SurveySettings settings, AsyncCallback callback, object state);
        void EndStartSurvey(IAsyncResult result);
        void CancelStartSurvey();
        IAsyncResult BeginEndSurvey(AsyncCallback callback, object state);
        void EndEndSurvey(IAsyncResult result);
    }

    public class NTRIPSetupException : Exception
    {
        public NTRIPSetupException(string message) : base(message) { }
        public bool HasSetupFailed { get; set; }
        public bool IsAuthorizationFaulty { get; set; }
        public bool IsMountpointWrong { get; set; }
    }
}

namespace Trimble.Ssi.Interfaces.Gnss.RtkInitialization
{
    public interface ISsiRtkInitialization
    {
        IAsyncResult BeginReset(AsyncCallback callback, object state);
        void EndReset(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.Gnss.ElectronicBubble
{
    public enum StreamingState { NotStreaming, ActiveStreaming, PassiveStreaming }

    public class TiltValues
    {
        public TiltValues(double x, double y) { X = x; Y = y; }
        public double X { get; private set; }
        public double Y { get; private set; }
    }

    public class ElectronicBubbleStateChangedEventArgs : EventArgs
    {
        public ElectronicBubbleStateChangedEventArgs(MotionSensorState state) { ElectronicBubbleState = state; }
        public MotionSensorState ElectronicBubbleState { get; private set; }
    }

    public class TiltValuesChangedEventArgs : EventArgs
    {
        public TiltValuesChangedEventArgs(TiltValues values) { TiltValues = values; }
        public TiltValues TiltValues { get; private set; }
    }

    public interface ISsiElectronicBubble
    {
        event EventHandler<ElectronicBubbleStateChangedEventArgs> ElectronicBubbleStateChanged;
        event EventHandler<TiltValuesChangedEventArgs> TiltValuesChanged;
        MotionSensorState ElectronicBubbleState { get; }
        StreamingState StreamingState { get; }
        IAsyncResult BeginStartStreamingTiltValues(PositionRate rate, AsyncCallback callback, object state);
        void EndStartStreamingTiltValues(IAsyncResult result);
        IAsyncResult BeginStopStreamingTiltValues(AsyncCallback callback, object state);
        void EndStopStreamingTiltValues(IAsyncResult result);
    }
}
