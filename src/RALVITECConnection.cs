/*
 * Routes numeric messages and commands from the owning RALVITEC object to handlers, choosing the
 * group (general, polar, GNSS) from the top byte of the code and the exact case from the full
 * value. Commands get a result block to fill, while messages do not. The class holds the loaded
 * SSI driver, the sensor created from it and many interface handles and settings that the handlers
 * share; Clear releases them all in one place. Results and errors go back out through the DoEvent*
 * forwarders, with SSI exceptions turned into German text first. Loading a driver needs
 * MSG_RALVITEC_INIT first, because that is where the programme directory is stored.
 */
using System;
using System.Collections.Generic;
using System.Reflection;



namespace RALVITEC
{
    public partial class RALVITECConnection
    {
        #region ----- Interface Messages -----
        /// <summary>
        /// Message and Command AND the incoming code with this mask to keep only the top byte as
        /// the group, so 0x02000023 &amp; 0xFF000000 gives 0x02000000 and goes to the polar
        /// handler.
        /// </summary>
        public const uint MSG_RALVITEC_MASKE_GLOBAL = 0xFF000000;

        /// <summary>
        /// Group value for general commands and messages; every code in this block carries 0x01 in
        /// its top byte, so the mask sends it to MessageAllgemein or CommandAllgemein.
        /// </summary>
        public const uint MSG_RALVITEC_MASKE_ALLGEMEIN = 0x01000000;

        //  Kommandos  :
        public const uint MSG_RALVITEC_INIT = 0x01000001;
        /// <summary>
        /// Codes from here to MSG_RALVITEC_SENSOR_POWER are numbered in order within the general
        /// group, and CommandAllgemein switches on the full value to pick the handler.
        /// </summary>
        public const uint MSG_RALVITEC_DRIVER_LOAD = 0x01000002;
        public const uint MSG_RALVITEC_DRIVER_FREE = 0x01000003;
        public const uint MSG_RALVITEC_SENSOR_CREATE = 0x01000004;
        public const uint MSG_RALVITEC_SENSOR_FREE = 0x01000005;
        public const uint MSG_RALVITEC_SENSOR_VERBINDUNGSARTEN = 0x01000006;
        public const uint MSG_RALVITEC_SENSOR_CONNECT = 0x01000007;
        public const uint MSG_RALVITEC_SENSOR_CONNECT_CANCEL = 0x01000008;
        public const uint MSG_RALVITEC_SENSOR_DISCONNECT = 0x01000009;
        public const uint MSG_RALVITEC_SENSOR_INFO = 0x0100000A;
        public const uint MSG_RALVITEC_SENSOR_POWER = 0x0100000B;

        /// <summary>
        /// Search, WiFi and log file commands start at 0x100 in the low bits, which keeps them
        /// apart from the sensor lifecycle codes above while staying in the same group.
        /// </summary>
        public const uint MSG_RALVITEC_IP_SUCHE = 0x01000100;
        public const uint MSG_RALVITEC_WIFI_SUCHE = 0x01000101;
        public const uint MSG_RALVITEC_WIFI_VERBINDUNG = 0x01000102;
        public const uint MSG_RALVITEC_LOGFILE = 0x01000103;

        //  Events  :
        public const uint MSG_RALVITEC_EVENT_MASKE_ALLGEMEIN = 0x10000000;

        /// <summary>
        /// Event codes such as this one are sent out through RALVITECInterface.DoEventMessage.
        /// Their top byte 0x10 matches none of the cases in Message or Command, so an event code
        /// fed back into those methods does nothing.
        /// </summary>
        public const uint MSG_RALVITEC_EVENT_MESSAGE_LOOP = 0x10000001;
        public const uint MSG_RALVITEC_EVENT_MESSAGE = 0x10000002;
        public const uint MSG_RALVITEC_EVENT_STATUS_MESSAGE = 0x10000003;
        public const uint MSG_RALVITEC_EVENT_CONNECTION_STATE = 0x10000004;
        public const uint MSG_RALVITEC_EVENT_CALIBRATION_STEP = 0x10000005;
        #endregion

        #region ----- Message Polar -----
        /// <summary>
        /// Polar group value; codes with 0x02 in the top byte are routed to MessagePolar and
        /// CommandPolar.
        /// </summary>
        public const uint MSG_RALVITEC_MASKE_POLAR = 0x02000000;

        //  Kommandos  :
        public const uint MSG_RALVITEC_POLAR_SENSOR_INTERFACES_CREATE = 0x02000001;
        public const uint MSG_RALVITEC_POLAR_SENSOR_INTERFACES_FREE = 0x02000002;
        public const uint MSG_RALVITEC_POLAR_RADIO_KONFIG_GET = 0x02000003;
        public const uint MSG_RALVITEC_POLAR_RADIO_KONFIG_SET = 0x02000004;
        public const uint MSG_RALVITEC_POLAR_SENSOR_INFO = 0x02000005;
        public const uint MSG_RALVITEC_POLAR_KAMERA_INFO = 0x02000006;
        public const uint MSG_RALVITEC_POLAR_SCAN_INFO = 0x02000007;
        public const uint MSG_RALVITEC_POLAR_LASERPOINTER_INFO = 0x02000008;
        public const uint MSG_RALVITEC_POLAR_TRACKLIGHT_INFO = 0x02000009;
        public const uint MSG_RALVITEC_POLAR_TRACKING_INFO = 0x0200000A;
        public const uint MSG_RALVITEC_POLAR_AUTOLOCK_INFO = 0x0200000B;

        /// <summary>
        /// Parameter, motion and measurement commands start at 0x10 and 0x20 in the low byte,
        /// leaving room after the info commands above.
        /// </summary>
        public const uint MSG_RALVITEC_POLAR_PARAMETER_GET = 0x02000010;
        public const uint MSG_RALVITEC_POLAR_PARAMETER_SET = 0x02000011;
        public const uint MSG_RALVITEC_POLAR_KAMERA_PARAMETER_GET = 0x02000012;
        public const uint MSG_RALVITEC_POLAR_KAMERA_PARAMETER_SET = 0x02000013;
        public const uint MSG_RALVITEC_POLAR_STOPP = 0x02000020;
        public const uint MSG_RALVITEC_POLAR_HZVZ_TRACKING = 0x02000021;
        public const uint MSG_RALVITEC_POLAR_REFLEKTOR = 0x02000022;
        public const uint MSG_RALVITEC_POLAR_MESSUNG = 0x02000023;
        public const uint MSG_RALVITEC_POLAR_POSITION = 0x02000024;
        public const uint MSG_RALVITEC_POLAR_KOMPENSATORAKTIV_GET = 0x02000025;
        public const uint MSG_RALVITEC_POLAR_KOMPENSATORAKTIV_SET = 0x02000026;
        public const uint MSG_RALVITEC_POLAR_LIBELLENWERTE = 0x02000027;
        public const uint MSG_RALVITEC_POLAR_AUTOLOCK = 0x02000028;
        public const uint MSG_RALVITEC_POLAR_SUCHE = 0x02000029;

        public const uint MSG_RALVITEC_POLAR_LASERPOINTER = 0x02000030;
        public const uint MSG_RALVITEC_POLAR_TRACKLIGHT = 0x02000031;
        public const uint MSG_RALVITEC_POLAR_TRACKING = 0x02000032;

        /// <summary>
        /// Video and image commands use 0x40 to 0x61 in the low byte, and the scan commands below
        /// use 0x70 to 0x75.
        /// </summary>
        public const uint MSG_RALVITEC_POLAR_VIDEO = 0x02000040;
        public const uint MSG_RALVITEC_POLAR_VIDEO_KAMERA = 0x02000041;
        public const uint MSG_RALVITEC_POLAR_BILDPOSITION_XY = 0x02000050;
        public const uint MSG_RALVITEC_POLAR_BILDPOSITION_LTRB = 0x02000051;
        public const uint MSG_RALVITEC_POLAR_BILDZOOM = 0x02000052;
        public const uint MSG_RALVITEC_POLAR_BILDZOOM_BEREICH = 0x02000053;
        public const uint MSG_RALVITEC_POLAR_BILD = 0x02000060;
        public const uint MSG_RALVITEC_POLAR_BILD_AUSDEHNUNG = 0x02000061;

        public const uint MSG_RALVITEC_POLAR_SCAN_ESTIMATE = 0x02000070;
        public const uint MSG_RALVITEC_POLAR_SCAN_START = 0x02000071;
        public const uint MSG_RALVITEC_POLAR_SCAN_SUSPEND = 0x02000072;
        public const uint MSG_RALVITEC_POLAR_SCAN_RESUME = 0x02000073;
        public const uint MSG_RALVITEC_POLAR_SCAN_END = 0x02000074;
        public const uint MSG_RALVITEC_POLAR_SCAN_STATE = 0x02000075;

        //  Events  :
        public const uint MSG_RALVITEC_EVENT_MASKE_POLAR = 0x20000000;

        /// <summary>
        /// Polar events carry 0x20 in the top byte, apart from the general events at 0x10 and the
        /// GNSS events at 0x40.
        /// </summary>
        public const uint MSG_RALVITEC_EVENT_POLAR_WINKELWERTE = 0x20000001;
        public const uint MSG_RALVITEC_EVENT_POLAR_TRACKINGWERTE = 0x20000002;
        public const uint MSG_RALVITEC_EVENT_POLAR_LIBELLENWERTE = 0x20000003;
        public const uint MSG_RALVITEC_EVENT_POLAR_ZIEL_ERFASST = 0x20000004;
        public const uint MSG_RALVITEC_EVENT_POLAR_VIDEOBILD = 0x20000005;
        public const uint MSG_RALVITEC_EVENT_POLAR_BILD = 0x20000006;

        /// <summary>
        /// Scan point events start at 0x10 in the low byte; the three values cover the plain, _L
        /// and _LRGB point forms.
        /// </summary>
        public const uint MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT = 0x20000010;
        public const uint MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT_L = 0x20000011;
        public const uint MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT_LRGB = 0x20000012;
        #endregion

        #region ----- Message GNSS -----
        /// <summary>
        /// GNSS group value; codes with 0x04 in the top byte are routed to MessageGNSS and
        /// CommandGNSS.
        /// </summary>
        public const uint MSG_RALVITEC_MASKE_GNSS = 0x04000000;

        //  Kommandos  :
        public const uint MSG_RALVITEC_GNSS_SENSOR_INTERFACES_CREATE = 0x04000001;
        public const uint MSG_RALVITEC_GNSS_SENSOR_INTERFACES_FREE = 0x04000002;
        public const uint MSG_RALVITEC_GNSS_SENSOR_INFO = 0x04000003;
        public const uint MSG_RALVITEC_GNSS_ANTENNE_INFO = 0x04000004;

        public const uint MSG_RALVITEC_GNSS_STOPP = 0x04000005;
        public const uint MSG_RALVITEC_GNSS_PARAMETER = 0x04000006;
        public const uint MSG_RALVITEC_GNSS_DATEN_SENDEN = 0x04000007;

        public const uint MSG_RALVITEC_GNSS_INITIALISIERUNG = 0x04000008;
        public const uint MSG_RALVITEC_GNSS_LIBELLE_OK = 0x04000009;
        public const uint MSG_RALVITEC_GNSS_LIBELLE_KALIBRIEREN = 0x0400000A;
        public const uint MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_OK = 0x0400000B;
        public const uint MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_KALIBRIEREN = 0x0400000C;
        public const uint MSG_RALVITEC_GNSS_MESSUNG = 0x0400000D;
        public const uint MSG_RALVITEC_GNSS_RTK_VERBINDUNG = 0x0400000E;

        //Messages  :
        public const uint MSG_RALVITEC_EVENT_MASKE_GNSS = 0x40000000;

        /// <summary>
        /// GNSS events carry 0x40 in the top byte and are only sent outward, never routed by
        /// Message or Command.
        /// </summary>
        public const uint MSG_RALVITEC_EVENT_GNSS_SATELLITEN = 0x40000001;
        public const uint MSG_RALVITEC_EVENT_GNSS_POSITION = 0x40000002;
        public const uint MSG_RALVITEC_EVENT_GNSS_LIBELLE = 0x40000003;
        public const uint MSG_RALVITEC_EVENT_GNSS_RTK = 0x40000004;
        #endregion

        #region ----- Global Const -----
        /// <summary>
        /// Connection kind codes numbered 1 to 10, with no value assigned to 0.
        /// </summary>
        public const uint RALVITEC_SENSOR_CONNECT_SERIELL = 1;
        public const uint RALVITEC_SENSOR_CONNECT_USB = 2;
        public const uint RALVITEC_SENSOR_CONNECT_IP = 3;
        public const uint RALVITEC_SENSOR_CONNECT_WIFI = 4;
        public const uint RALVITEC_SENSOR_CONNECT_BT = 5;
        public const uint RALVITEC_SENSOR_CONNECT_BTS = 6;
        public const uint RALVITEC_SENSOR_CONNECT_RADIO = 7;
        public const uint RALVITEC_SENSOR_CONNECT_RADIO_BT = 8;
        public const uint RALVITEC_SENSOR_CONNECT_RADIO_BTS = 9;
        public const uint RALVITEC_SENSOR_CONNECT_INTERN = 10;
        #endregion

        #region ----- Private Variablen Allgemein -----
        /// <summary>
        /// Back-reference to the owner. Every DoEvent* method and DoMessage forwards through it, so
        /// it must be non-null before any event is raised.
        /// </summary>
        private RALVITEC RALVITECInterface = null;

        /// <summary>
        /// Both strings are filled only by ConnectionInit. The directory is the base under which
        /// DriverLoad looks for the Drivers folder.
        /// </summary>
        private string sProgrammName = null;

        private string sProgrammVerzeichnis = null;

        /// <summary>
        /// Driver created by DriverGet. Clear disposes and nulls it after the sensor, and
        /// DriverLoad reports whether it is non-null afterwards.
        /// </summary>
        private Trimble.Ssi.IDriver obTreiber = null;

        /// <summary>
        /// Sensor object. Clear disposes it before the driver, and exceptions from Dispose are
        /// swallowed so the field is nulled anyway.
        /// </summary>
        private Trimble.Ssi.ISensor obSensor = null;

        /// <summary>
        /// Handle of a pending asynchronous sensor connect. Clear drops it without ending the
        /// operation.
        /// </summary>
        private IAsyncResult obSensorConnectResult = null;

        /// <summary>
        /// Interface handles taken from the connected sensor. ClearSensorData nulls both without
        /// disposing them.
        /// </summary>
        private Trimble.Ssi.Interfaces.SensorProperties.ISsiSensorProperties obSensorProperties = null;

        private Trimble.Ssi.Interfaces.Power.ISsiPower obPower = null;
        #endregion

        #region ----- Private Variablen IO Search -----
        /// <summary>
        /// Result block kept for the IO search and the SSID chosen for WiFi. Clear resets them to
        /// null and to an empty string.
        /// </summary>
        private RALVITECMessageBlockWrite obIOSearchResult = null;

        private string sIOSSID = null;
        #endregion

        #region ----- Private Variablen GNSS -----
        private Trimble.Ssi.Interfaces.Gnss.ISsiOptionCode obGNSSOptionCode = null;

        private Trimble.Ssi.Interfaces.Gnss.Antenna.ISsiAntenna obGNSSAntenna = null;

        private Trimble.Ssi.Interfaces.Gnss.Positioning.ISsiPositioning obGNSSPosition = null;

        private Trimble.Ssi.Interfaces.Gnss.Positioning.ISsiTiltedMeasurementBeta obGNSSTiltedMeasurement = null;

        private Trimble.Ssi.Interfaces.Gnss.InertialNavigation.ISsiInertialNavigation obGNSSInertialNavigation = null;

        private Trimble.Ssi.Interfaces.Gnss.Satellites.ISsiSatellites obGNSSSatellites = null;

        private Trimble.Ssi.Interfaces.Gnss.Rtk.ISsiRtkSurvey obGNSSRTK = null;

        private Trimble.Ssi.Interfaces.Gnss.RtkInitialization.ISsiRtkInitialization obGNSSRTKInitialization = null;

        private Trimble.Ssi.Interfaces.Gnss.ElectronicBubble.ISsiElectronicBubble obGNSSBubble = null;

        private Trimble.Ssi.Interfaces.Calibration.ISsiCalibration obGNSSCalibration = null;

        private Trimble.Ssi.Interfaces.Calibration.ICalibrationStep obGNSSCalibrationStep = null;


        /// <summary>
        /// GNSS antenna and measurement settings, with the averaging objects below, form the state
        /// shared by the GNSS handlers.
        /// </summary>
        private double dGNSSARPOffset = 0.0;

        private double dGNSSVertikaloffset = 0.0;

        private double dGNSSStablaengeSchraegmessung = 0.0;


        private bool oGNSSBodenpunkt = false;

        private bool oGNSSLibelle = false;

        private bool oGNSSUndulation = false;


        private uint uiGNSSReferenzstationID = 0;


        private bool oGNSSMessung = false;

        private BTSIGNSSMittelungsart GNSSMittelungsart = BTSIGNSSMittelungsart.maUnbekannt;

        private double dGNSSMessungStreckeHorizontalMax = 0.0;

        /// <summary>
        /// Created with the instance, so it is never null from the start.
        /// </summary>
        private GNSSMessungStruct obMessung = new GNSSMessungStruct();

        private RALVITECMittelwert obMittelwertBreite = null;

        private RALVITECMittelwert obMittelwertLaenge = null;

        private RALVITECMittelwert obMittelwertHoehe = null;


        private IAsyncResult obGNSSRTKResult = null;

        private IAsyncResult obGNSSCalibrationResult = null;

        /// <summary>
        /// Text lines for the calibration steps, created with the instance.
        /// </summary>
        private List<string> obGNSSCalibrationStepText = new List<string>();
        #endregion

        #region ----- Private Variablen Polar -----
        private bool oPolarInstrumentInBewegung = false;
        private bool oPolarAutolockAktiv = false;


        private double dPolarTemperatur = 0.0;

        private double dPolarLuftdruck = 0.0;


        private double dPolarStreckenfaktor = 0.0;

        private double dPolarLetzteSD = 0.0;


        /// <summary>
        /// Laser pointer mode value created with the instance rather than left null.
        /// </summary>
        private Trimble.Ssi.Interfaces.TotalStation.Targets.LaserPointerOperationMode PolarLaserPointerAdvancedOperationMode = new Trimble.Ssi.Interfaces.TotalStation.Targets.LaserPointerOperationMode();


        private bool oPolarVideoAktiv = false;

        private bool oPolarVideoInZoom = false;

        private bool oPolarVideoImageUpdated = false;

        private bool oPolarVideoImageFlipped = false;


        private int iPolarVideoImageWidth = 0;

        private int iPolarVideoImageHeight = 0;


        private double dPolarVideoImageHZ = 0.0;

        private double dPolarVideoImageVZ = 0.0;

        private double dPolarVideoImageSD = 0.0;


        private int iPolarVideoImageBeamX = 0;

        private int iPolarVideoImageBeamY = 0;


        /// <summary>
        /// Handles of pending asynchronous polar operations: measure, servo, search and scan.
        /// </summary>
        private IAsyncResult obPolarMeasureResult = null;

        private IAsyncResult obPolarServoResult = null;

        private IAsyncResult obPolarSearchResult = null;

        private IAsyncResult obPolarScanResult = null;


        private Trimble.Ssi.Interfaces.StartupConfiguration.ISsiStartupConfiguration obPolarStartupConfiguration = null;

        private Trimble.Ssi.Interfaces.TotalStation.RadioConfigurationTS.ISsiRadioConfigurationTS obPolarRadioConfigurationTS = null;

        private Trimble.Ssi.Interfaces.TotalStation.Targets.ISsiTargets obPolarTargets = null;

        private Trimble.Ssi.Interfaces.TotalStation.Targets.ITarget obPolarTargetCurrent = null;

        private Trimble.Ssi.Interfaces.TotalStation.Targets.IDirectReflexTarget obPolarTargetDirectReflex = null;

        private Trimble.Ssi.Interfaces.TotalStation.Targets.IDirectReflexAdvancedTarget obPolarTargetDirectReflexAdvanced = null;

        private Trimble.Ssi.Interfaces.TotalStation.Targets.ILaserPointerAdvancedTarget obPolarTargetLaserPointerAdvanced = null;

        private Trimble.Ssi.Interfaces.TotalStation.Targets.IPrismTarget obPolarTargetPrisma = null;

        private Trimble.Ssi.Interfaces.TotalStation.Targets.IPrismAdvancedTarget obPolarTargetPrismaAdvanced = null;

        private Trimble.Ssi.Interfaces.TotalStation.Observations.ISsiMeasurement obPolarMeasurement = null;

        private Trimble.Ssi.Interfaces.TotalStation.ISsiIdleAngles obPolarIdleAngles = null;

        private Trimble.Ssi.Interfaces.TotalStation.Observations.ISsiTracking obPolarTracking = null;

        private Trimble.Ssi.Interfaces.Servo.ISsiServo obPolarServo = null;

        private Trimble.Ssi.Interfaces.TotalStation.Search.ISsiSearch obPolarSearch = null;

        private Trimble.Ssi.Interfaces.TotalStation.ISsiTrackLight obPolarTracklight = null;

        private Trimble.Ssi.Interfaces.StatusLight.ISsiStatusLight obPolarStatusLight = null;

        private Trimble.Ssi.Interfaces.TotalStation.ISsiFace obPolarFace = null;


        private Trimble.Ssi.Interfaces.Tilt.ISsiTilt obPolarTilt = null;

        private Trimble.Ssi.Interfaces.Tilt.ISsiTiltCompensator obPolarCompensator = null;


        private Trimble.Ssi.Interfaces.ISsiPpmCorrectionParameter obPolarPpmCorrectionParameter = null;

        private Trimble.Ssi.Interfaces.ISsiPressure obPolarPressure = null;

        private Trimble.Ssi.Interfaces.ISsiTemperature obPolarTemperature = null;


        private Trimble.Ssi.Interfaces.TotalStation.ISsiHorizontalAngleAdjustment obPolarHorizontalAngleAdjustment = null;

        private Trimble.Ssi.Interfaces.Vision.ISsiVision obPolarVision = null;

        private Trimble.Sil.Interfaces.ISpatialImage obPolarVideoImageCalibration = null;

        private Trimble.Ssi.Interfaces.Scanner.ISsiScanner obPolarScanner = null;


        /// <summary>
        /// Targets stored by string key, together with the camera list below, created with the
        /// instance so lookups never meet a null collection.
        /// </summary>
        private Dictionary<string, Trimble.Ssi.Interfaces.TotalStation.Targets.ITarget> obPolarTargetDictionary = new Dictionary<string, Trimble.Ssi.Interfaces.TotalStation.Targets.ITarget>();

        private List<RALVITECPolarKameraInformation> obPolarKameraList = new List<RALVITECPolarKameraInformation>();

        private RALVITECPolarKameraInformation obPolarKameraVideo = null;
        #endregion

        #region ----- Contruct/Destruct -----
        /// <summary>
        /// Takes the owner used for all outgoing events, then resets every handle through Clear so
        /// a new connection starts empty.
        /// </summary>
        public RALVITECConnection(RALVITEC _RALVITECInterface)
        {
            RALVITECInterface = _RALVITECInterface;

            // Nulled before Clear so its dispose branches are skipped on a fresh instance.
            obTreiber = null;
            obSensor = null;

            Clear();
        }

        /// <summary>
        /// The finalizer runs the same cleanup as Clear, so the sensor and driver are disposed even
        /// if Clear was never called.
        /// </summary>
        ~RALVITECConnection()
        {
            Clear();
        }
        #endregion

        #region ----- Public Functions -----
        /// <summary>
        /// Resets the connection to its empty state and can be called repeatedly. The order
        /// matters: polar, GNSS and sensor interface handles are released first, then the sensor,
        /// then the driver the sensor was created from. DriverLoad and DriverFree both start with
        /// it, so a reload never keeps an old sensor alive.
        /// </summary>
        public void Clear()
        {
            ClearPolar();
            ClearGNSS();

            ClearSensorData();

            obSensorConnectResult = null;
            obIOSearchResult = null;

            sIOSSID = "";

            if (obSensor != null) 
            {
                // Any exception from Dispose is ignored so cleanup continues to the driver and the
                // field is still nulled.
                try { obSensor.Dispose(); }
                catch { }

                obSensor = null; 
            }

            if (obTreiber != null) 
            {
                try { obTreiber.Dispose(); }
                catch { }

                obTreiber = null;
            }
        }

        /// <summary>
        /// Drops only the property and power handles; the sensor and driver stay in place.
        /// </summary>
        public void ClearSensorData()
        {
            obSensorProperties = null;
            obPower = null;
        }

        /// <summary>
        /// Entry point for messages that return no result. The group is picked by the top byte and
        /// the exact code is handled by the group method. A code whose top byte is not 0x01, 0x02
        /// or 0x04, including every event code, is ignored.
        /// </summary>
        public void Message(ulong Message, RALVITECMessageBlockRead obArgs)
        {
            switch (Message & MSG_RALVITEC_MASKE_GLOBAL)
            {
                case MSG_RALVITEC_MASKE_ALLGEMEIN:
                    MessageAllgemein(Message, obArgs);
                    break;

                case MSG_RALVITEC_MASKE_POLAR:
                    MessagePolar(Message, obArgs);
                    break;

                case MSG_RALVITEC_MASKE_GNSS:
                    MessageGNSS(Message, obArgs);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Entry point for commands that return a result. Routing works as in Message. Only the
        /// chosen handler writes to obResult, so an unrouted code leaves obResult as the caller
        /// passed it.
        /// </summary>
        public void Command(ulong Command, RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            switch (Command & MSG_RALVITEC_MASKE_GLOBAL)
            {
                case MSG_RALVITEC_MASKE_ALLGEMEIN:
                    CommandAllgemein(Command, obArgs, obResult);
                    break;

                case MSG_RALVITEC_MASKE_POLAR:
                    CommandPolar(Command, obArgs, obResult);
                    break;

                case MSG_RALVITEC_MASKE_GNSS:
                    CommandGNSS(Command, obArgs, obResult);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Only INIT and connect cancel are handled as messages; every other general code falls to
        /// default and does nothing here.
        /// </summary>
        public void MessageAllgemein(ulong Message, RALVITECMessageBlockRead obArgs)
        {
            switch (Message)
            {
                case MSG_RALVITEC_INIT:
                    ConnectionInit(obArgs);
                    break;

                case MSG_RALVITEC_SENSOR_CONNECT_CANCEL:
                    SensorConnectCancel();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Unlike the other switches this one has no default, so any general code not listed,
        /// including INIT, returns without touching obResult.
        /// </summary>
        public void CommandAllgemein(ulong Command, RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            switch (Command)
            {
                case MSG_RALVITEC_DRIVER_LOAD:
                    DriverLoad(obArgs, obResult);
                    break;
                case MSG_RALVITEC_DRIVER_FREE:
                    DriverFree(obArgs, obResult);
                    break;

                case MSG_RALVITEC_SENSOR_CREATE:
                    SensorCreate(obArgs, obResult);
                    break;
                case MSG_RALVITEC_SENSOR_FREE:
                    SensorFree(obArgs, obResult);
                    break;

                case MSG_RALVITEC_SENSOR_VERBINDUNGSARTEN:
                    SensorVerbindungsarten(obArgs, obResult);
                    break;
                case MSG_RALVITEC_SENSOR_CONNECT:
                    SensorConnect(obArgs, obResult);
                    break;
                case MSG_RALVITEC_SENSOR_DISCONNECT:
                    SensorDisconnect(obArgs, obResult);
                    break;
                case MSG_RALVITEC_SENSOR_INFO:
                    SensorInfo(obArgs, obResult);
                    break;
                case MSG_RALVITEC_SENSOR_POWER:
                    SensorPower(obArgs, obResult);
                    break;

                case MSG_RALVITEC_IP_SUCHE:
                    IPSuche(obArgs, obResult);
                    break;
                case MSG_RALVITEC_WIFI_SUCHE:
                    WiFiSuche(obArgs, obResult);
                    break;
                case MSG_RALVITEC_WIFI_VERBINDUNG:
                    WiFiVerbindung(obArgs, obResult);
                    break;

                case MSG_RALVITEC_LOGFILE:
                    LogFile(obArgs, obResult);
                    break;
            }
        }

        /// <summary>
        /// The DoEvent* overloads pass straight through to the owner so handlers never use
        /// RALVITECInterface directly.
        /// </summary>
        public void DoEventMessage(uint uiMessage)
        {
            RALVITECInterface.DoEventMessage(uiMessage);
        }

        public void DoEventMessage(uint uiMessage, RALVITECMessageBlockWrite obArgs)
        {
            RALVITECInterface.DoEventMessage(uiMessage, obArgs);
        }


        public void DoEventCommand(uint uiCommand, RALVITECMessageBlockRead Result)
        {
            RALVITECInterface.DoEventCommand(uiCommand, Result);
        }

        public void DoEventCommand(uint uiCommand, RALVITECMessageBlockWrite obArgs, RALVITECMessageBlockRead Result)
        {
            RALVITECInterface.DoEventCommand(uiCommand, obArgs, Result);
        }

        /// <summary>
        /// Raises the message loop event with no data.
        /// </summary>
        public void DoMessageLoop()
        {
            RALVITECInterface.DoEventMessage(MSG_RALVITEC_EVENT_MESSAGE_LOOP);
        }

        /// <summary>
        /// Wraps the text in a block sized one larger than its character count, the same way as
        /// DoStatusMessage and DoMessageException. A null sText throws at sText.Length.
        /// </summary>
        public void DoMessage(string sText)
        {
            RALVITECMessageBlockWrite obResult = new RALVITECMessageBlockWrite(sText.Length + 1);
            obResult.StringSet(sText);

            RALVITECInterface.DoEventMessage(MSG_RALVITEC_EVENT_MESSAGE, obResult);
        }

        /// <summary>
        /// Same construction as DoMessage, but raised as a status message event.
        /// </summary>
        public void DoStatusMessage(string sText)
        {
            RALVITECMessageBlockWrite obResult = new RALVITECMessageBlockWrite(sText.Length + 1);
            obResult.StringSet(sText);

            RALVITECInterface.DoEventMessage(MSG_RALVITEC_EVENT_STATUS_MESSAGE, obResult);
        }

        /// <summary>
        /// Turns an exception into a German user message and raises it as
        /// MSG_RALVITEC_EVENT_MESSAGE. The type tests run top to bottom and the first match wins,
        /// so if a listed type derives from one tested earlier, the earlier text is used. Several
        /// branches add the exception's own message after a fixed heading, and any unlisted type
        /// gets only that message.
        /// </summary>
        public void DoMessageException(Exception Ex)
        {
            string sText = null;


            //Exception Translation Allgemein :
            if (Ex is Trimble.Ssi.LicenseException)
            {
                sText = "Es ist keine Lizenz für das TPSDK vorhanden.";
            }
            else if (Ex is Trimble.Ssi.DriverException)
            {
                sText = "Es ist ein Fehler im Treiber aufgetreten." + Environment.NewLine +
                        Environment.NewLine +
                        "Meldung des TPSDK:" + Environment.NewLine +
                        Ex.Message;
            }
            else if (Ex is Trimble.Ssi.SensorCreationException)
            {
                sText = "Das Sensorobjekt konnte nicht erzeugt werden." + Environment.NewLine +
                        Environment.NewLine +
                        "Meldung des TPSDK:" + Environment.NewLine +
                        Ex.Message;
            }
            else if (Ex is Trimble.Ssi.Connection.AlreadyConnectedException)
            {
                sText = "Es besteht bereits eine Verbindung.";
            }
            else if (Ex is Trimble.Ssi.NotConnectedException)
            {
                sText = "Es besteht keine Verbindung.";
            }
            else if (Ex is Trimble.Ssi.Connection.ConnectionException)
            {
                sText = "Es konnte keine Verbindung hergestellt werden." + Environment.NewLine +
                        Environment.NewLine +
                        "Meldung des TPSDK:" + Environment.NewLine +
                        Ex.Message;
            }
            else if (Ex is Trimble.Ssi.OperationNotSupportedException)
            {
                sText = "Befehl wird nicht unterstützt." + Environment.NewLine +
                        Environment.NewLine +
                        "Meldung des TPSDK:" + Environment.NewLine +
                        Ex.Message;
            }
            else if (Ex is Trimble.Ssi.SensorException)
            {
                sText = "Es ist ein Fehler mit dem Gerät aufgetreten." + Environment.NewLine +
                        Environment.NewLine +
                        "Meldung des TPSDK:" + Environment.NewLine +
                        Ex.Message;
            }
            else if (Ex is Trimble.Ssi.SensorBusyException)
            {
                sText = "Das Gerät ist beschäftigt.";
            }
            else if (Ex is Trimble.Ssi.NotSupportedModeException)
            {
                sText = "Modus nicht unterstützt." + Environment.NewLine +
                        Environment.NewLine +
                        "Meldung des TPSDK:" + Environment.NewLine +
                        Ex.Message;
            }
            else if (Ex is Trimble.Ssi.OperationCanceledException)
            {
                sText = "Der Vorgang wurde abgebrochen.";
            }
            else if (Ex is Trimble.Ssi.OperationTimeoutException)
            {
                sText = "Es ist eine Zeitüberschreitung aufgetreten.";
            }
            else if (Ex is Trimble.Ssi.EnvironmentException)
            {
                sText = "Keine Unterstützung auf aktueller Plattform.";
            }
            else if (Ex is Trimble.Ssi.FileIOException)
            {
                sText = "Datei nicht gefunden.";
            }
            else if (Ex is Trimble.Ssi.InstrumentConfigurationMissingException)
            {
                sText = "Gerät nicht initialisiert." + Environment.NewLine +
                        "Das Gerät muss mit dem Trimble Installation Manager (TIM) initialisiert werden.";
            }

            //Exception Translation Polar
            else if (Ex is Trimble.Ssi.Interfaces.TotalStation.Targets.NoTargetConfiguredException)
            {
                sText = "Kein Ziel konfiguriert.";
            }

            else if (Ex is Trimble.Ssi.Interfaces.TotalStation.Targets.NoTargetException)
            {
                sText = "Kein Signal vom Ziel vorhanden.";
            }

            else if (Ex is Trimble.Ssi.Interfaces.TotalStation.Targets.TargetLostException)
            {
                sText = "Das Ziel wurde verloren.";
            }

            else if (Ex is Trimble.Ssi.Interfaces.TotalStation.Targets.TargetNotSupportedException)
            {
                sText = "Das Ziel wird nicht unterstützt.";
            }

            else if (Ex is Trimble.Ssi.Interfaces.TotalStation.Targets.WrongTargetIdException)
            {
                sText = "Das Ziel hat die falsche ID.";
            }

            else if (Ex is Trimble.Ssi.Interfaces.TotalStation.Observations.InvalidMeasurementException)
            {
                // The flags are checked in a fixed order, so an exception with both tilt and
                // distance flags set is reported as tilt. Only when no flag is set does the
                // generic invalid-measurement text apply.
                if ((Ex as Trimble.Ssi.Interfaces.TotalStation.Observations.InvalidMeasurementException).IsTiltOutOfRange)
                {
                    sText = "Das Gerät steht schief.";
                }

                else if ((Ex as Trimble.Ssi.Interfaces.TotalStation.Observations.InvalidMeasurementException).IsWrongTargetDistance)
                {
                    sText = "Zieldistanz ist falsch.";
                }

                else if ((Ex as Trimble.Ssi.Interfaces.TotalStation.Observations.InvalidMeasurementException).IsStdDevNotReached)
                {
                    sText = "Standardabweichung wurde nicht erreicht.";
                }

                else
                {
                    sText = "Die Messung ist ungültig.";
                }
            }

            else if (Ex is Trimble.Ssi.Interfaces.TotalStation.Observations.InvalidTrackingObservationsException)
            {
                // Same order as for measurements, but tracking exceptions have no standard
                // deviation flag to test.
                if ((Ex as Trimble.Ssi.Interfaces.TotalStation.Observations.InvalidTrackingObservationsException).IsTiltOutOfRange)
                {
                    sText = "Das Gerät steht schief.";
                }

                else if ((Ex as Trimble.Ssi.Interfaces.TotalStation.Observations.InvalidTrackingObservationsException).IsWrongTargetDistance)
                {
                    sText = "Zieldistanz ist falsch.";
                }

                else
                {
                    sText = "Die Messung ist ungültig.";
                }
            }

            //Exception Translation GNSS
            else if (Ex is Trimble.Ssi.Interfaces.Gnss.Rtk.NTRIPSetupException)
            {
                // Setup failure is tested before authorization and mountpoint, so it takes
                // priority when several flags are set.
                if ((Ex as Trimble.Ssi.Interfaces.Gnss.Rtk.NTRIPSetupException).HasSetupFailed)
                {
                    sText = "Ntrip Setup fehlgeschlagen.";
                }

                else if ((Ex as Trimble.Ssi.Interfaces.Gnss.Rtk.NTRIPSetupException).IsAuthorizationFaulty)
                {
                    sText = "Authentifizierungsangaben fehlerhaft.";
                }

                else if ((Ex as Trimble.Ssi.Interfaces.Gnss.Rtk.NTRIPSetupException).IsMountpointWrong)
                {
                    sText = "Mountpoint unbekannt.";
                }

                else
                {
                    sText = "Meldung des TPSDK:" + Environment.NewLine +
                            Ex.Message;
                }
            }

            else if (Ex is Trimble.Ssi.Interfaces.Calibration.GnssQualityRequirementForCalibrationException)
            {
                sText = "GNSS Kalibirierung erforderlich.";
            }

            //Exception Translation Genereic
            else
            {
                sText = "Meldung des TPSDK:" + Environment.NewLine +
                        Ex.Message;
            }

            // Same block construction as DoMessage. sText is set on every branch above, so it is
            // never null here.
            RALVITECMessageBlockWrite obResult = new RALVITECMessageBlockWrite(sText.Length + 1);
            obResult.StringSet(sText);

            RALVITECInterface.DoEventMessage(MSG_RALVITEC_EVENT_MESSAGE, obResult);
        }
        #endregion

        #region ----- Private Functions -----
        /// <summary>
        /// Rounds iLength up to the next multiple of iAlignment and leaves exact multiples
        /// unchanged. For example, 13 with alignment 4 gives 13 % 4 = 1, then 13 + 3 = 16, while 16
        /// stays 16. An alignment of 0 throws DivideByZeroException.
        /// </summary>
        private void LengthAligment(ref int iLength, int iAlignment)
        {
            if (iLength % iAlignment != 0)
            {
                iLength = iLength + (iAlignment - (iLength % iAlignment));
            }
        }

        //  MSG - Init  :
        public void ConnectionInit(RALVITECMessageBlockRead obArgs)
        {
            // Reads the programme name and then the programme directory, so the sender must write
            // the two strings in that order.
            obArgs.StringGet(out sProgrammName);
            obArgs.StringGet(out sProgrammVerzeichnis);
        }
        #endregion

        #region ----- Funktionen Allgemein -----
        /// <summary>
        /// Registers the assembly at sDatei with a new driver manager and creates a driver from the
        /// first entry of the list of available drivers. It returns null if the list is empty. Any
        /// exception from loading, registering or creating is reported through DoMessageException
        /// and also gives null, so the caller only has to check the return value.
        /// </summary>
        private Trimble.Ssi.IDriver DriverGet(String sDatei)
        {
            Trimble.Ssi.IDriver obDriver = null;

            try
            {
                Trimble.Ssi.DriverManagement.IIsvDetails obIsvDetails = new Trimble.Ssi.DriverManagement.IsvDetails("TPSDK - Sample Field v1.0", "YOUR-ISV-APPLICATION-ID");
                if (obIsvDetails != null)
                {
                    Trimble.Ssi.DriverManagement.IDriverManager obManager = new Trimble.Ssi.DriverManagement.DriverManager(obIsvDetails);
                    if (obManager != null)
                    {
                        Assembly obAssembly = Assembly.LoadFrom(sDatei);
                        if (obAssembly != null)
                        {
                            obManager.RegisterDriverAssembly(obAssembly);

                            IList<Trimble.Ssi.IDriverInformation> obDrivers = obManager.ListAvailableDrivers();
                            if ((obDrivers != null) && (obDrivers.Count > 0))
                            {
                                // With several drivers in the assembly only index 0 is used.
                                Trimble.Ssi.IDriverInformation obInformation = obDrivers[0];
                                if (obInformation != null)
                                {
                                    obDriver = obManager.CreateDriver(obInformation);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                DoMessageException(Ex);
            }

            return obDriver;
        }

        //  MSG - Driver Load  :
        private void DriverLoad(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            //alles löschen :
            Clear();

            //evtl. Driver laden :
            string sDriverDatei;
            // If no string can be read, or it is empty, no driver is loaded and the result is
            // false, because Clear has already removed the old driver.
            if (obArgs.StringGet(out sDriverDatei))
            {
                if (!string.IsNullOrEmpty(sDriverDatei))
                {
                    // sProgrammVerzeichnis comes from ConnectionInit; without INIT first it is
                    // null and Path.Combine throws ArgumentNullException here. If the supplied
                    // name is an absolute path, Path.Combine returns it unchanged, so the check
                    // below decides whether it still lies inside Drivers.
                    string sDriverVerzeichnis = System.IO.Path.Combine(sProgrammVerzeichnis, "Drivers");
                    sDriverDatei = System.IO.Path.Combine(sDriverVerzeichnis, sDriverDatei);
                    // Only files that resolve inside the Drivers folder are loaded. A name such as
                    // ..\x.dll resolves outside it and leaves obTreiber null.
                    if (PfadInVerzeichnis(sDriverVerzeichnis, sDriverDatei))
                    {
                        obTreiber = DriverGet(sDriverDatei);
                    }
                }
            }

            //Rückgabe Größe Result :
            obResult.Length(1);//Boolean

            //Rückgabe Driver geladen ?
            obResult.BooleanSet(obTreiber != null);
        }

        /// <summary>
        /// Resolves both paths to full form and checks that the file path begins with the folder
        /// path followed by a separator. The added separator stops a folder named Drivers2 from
        /// matching Drivers. The comparison ignores case. Any exception from GetFullPath, for
        /// example on invalid characters, returns false.
        /// </summary>
        private static bool PfadInVerzeichnis(string sVerzeichnis, string sPfad)
        {
            try
            {
                // Trailing separators of either kind are trimmed before exactly one separator is
                // added, so C:\App\Drivers and C:\App\Drivers\ give the same base.
                string sBasis = System.IO.Path.GetFullPath(sVerzeichnis).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                string sVoll = System.IO.Path.GetFullPath(sPfad);
                return sVoll.StartsWith(sBasis, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        //    MSG - Driver Free   :
        private void DriverFree(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            //alles löschen :
            Clear();


            //Rückgabe Größe Result :
            obResult.Length(1);
            // Always reports true, since Clear swallows dispose failures and cannot fail here.
            obResult.BooleanSet(true);
        }
        #endregion
    }
}
