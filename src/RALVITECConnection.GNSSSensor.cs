/*
 * Connects a GNSS sensor, reached through the Trimble SSI interfaces, to the RALVITEC
 * message-block commands of this connection class. GNSSSensorInterfacesCreate asks the sensor for
 * each optional interface, stores the ones it gets in fields and subscribes the event handlers.
 * The command methods read those fields and answer by packing values into a
 * RALVITECMessageBlockWrite in a fixed order. Most commands return without doing anything when a
 * field they need is null, so interface creation has to run first. Calibration steps are sent to
 * the other side as event commands, and GSM, NTRIP and calibration progress events become German
 * status messages. Antenna writes use Begin/End calls and pump DoMessageLoop until the operation
 * completes.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Trimble.Ssi;
using Trimble.Ssi.Interfaces;
using Trimble.Ssi.Interfaces.Gnss;
using Trimble.Ssi.Interfaces.Gnss.Rtk;
using Trimble.Ssi.Interfaces.Gnss.Antenna;
using Trimble.Ssi.Interfaces.Gnss.Positioning;
using Trimble.Ssi.Interfaces.Gnss.RtkInitialization;
using Trimble.Ssi.Interfaces.Gnss.Satellites;
using Trimble.Ssi.Interfaces.Gnss.InertialNavigation;
using Trimble.Ssi.Interfaces.Gnss.ElectronicBubble;
using Trimble.Ssi.Interfaces.Calibration;

using Trimble.Contracts;

namespace RALVITEC
{
    public partial class RALVITECConnection
    {

        #region EventCalibration

        /// <summary>
        /// Keeps the current step in obGNSSCalibrationStep so that GNSSStopp can cancel it later.
        /// The step is stored before the null check, so a null step also resets the field. Only a
        /// step in the Requested state is answered; any other state just updates the field.
        /// </summary>
        private void GNSSCalibrationStepChanged(object sender, CalibrationStepChangedEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            obGNSSCalibrationStep = obEventArgs.Step;
            if (obEventArgs.Step == null)
                return;
            if (obEventArgs.Step.State == CalibrationState.Requested)
            {
                string sText;

                // A missing or empty text queue gives empty text, and the step is then confirmed
                // without asking the other side.
                if (obGNSSCalibrationStepText == null || obGNSSCalibrationStepText.Count <= 0)
                    sText = "";
                else
                {
                    sText = obGNSSCalibrationStepText.First();

                    // Removing the consumed head keeps the queue in step with the requests. The
                    // first Requested step uses entry 0, and the next Requested step uses what was
                    // entry 1.
                    obGNSSCalibrationStepText.RemoveAt(0);
                }

                if (string.IsNullOrEmpty(sText) == false)
                {
                    // The block holds one slot more than the text has characters, so "Tilt" needs
                    // 5. GNSSAntenneInfo uses the same +1 when it sizes its serial-number string.
                    RALVITECMessageBlockWrite obParameter = new RALVITECMessageBlockWrite(sText.Length + 1);
                    RALVITECMessageBlockRead obConfirm = new RALVITECMessageBlockRead(null);

                    obParameter.StringSet(sText);

                    // DoEventCommand sends the step text out and fills obConfirm with the reply.
                    // The reply is read as one boolean.
                    DoEventCommand(MSG_RALVITEC_EVENT_CALIBRATION_STEP, obParameter, obConfirm);

                    bool bConfirm;

                    obConfirm.BooleanGet(out bConfirm);
                    // True confirms the step on the sensor and false cancels it. Either way the
                    // calibration on the sensor can continue or end.
                    if (bConfirm)
                        obEventArgs.Step.Confirm();
                    else
                        obEventArgs.Step.Cancel();
                }
                else
                    obEventArgs.Step.Confirm();
            }
        }

        /// <summary>
        /// Reports calibration progress as a percent text. For example, a Progress of 40 produces
        /// the status message "40%".
        /// </summary>
        private void GNSSCalibrationStepStateChanged(object sender, CalibrationStateChangedEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            DoStatusMessage(obEventArgs.Progress.ToString() + "%");
        }

        #endregion

        #region EventRTK

        /// <summary>
        /// Turns GSM dial-in states into German status texts. Any state not listed here produces no
        /// message.
        /// </summary>
        private void Gsm_DialInStatusChanged(object sender, DialInStatusChangedEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            switch (obEventArgs.Status)
            {
                case GSMModemDialStatus.InitializingGsm:
                    DoStatusMessage("Initialisiere GSM...");
                    break;

                case GSMModemDialStatus.CheckingForGsmNetworkFinished:
                    DoStatusMessage("Prüfe Mobilfunknetz...");
                    break;

                case GSMModemDialStatus.CheckingPin:
                    DoStatusMessage("Prüfe PIN...");
                    break;

                case GSMModemDialStatus.DialingIn:
                    DoStatusMessage("Wähle...");
                    break;

                case GSMModemDialStatus.DialInSucceeded:
                    DoStatusMessage("Verbunden.");
                    break;

                case GSMModemDialStatus.Hangup:
                    DoStatusMessage("Trenne Verbindung...");
                    break;

                case GSMModemDialStatus.Preparing:
                    DoStatusMessage("Vorbereitung...");
                    break;
            }
        }

        /// <summary>
        /// Turns NTRIP start states into German status texts. The VirtualWorkRTK states are
        /// reported with the label "PPP", and any state not listed produces no message.
        /// </summary>
        private void Ntrip_ConnectionStatusChanged(object sender, NtripConnectionStatusChangedEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            switch (obEventArgs.Status)
            {
                case GPRSNtripStartStatus.CheckingPin:
                    DoStatusMessage("Prüfe PIN...");
                    break;

                case GPRSNtripStartStatus.CheckingVirtualWorkRTK:
                    DoStatusMessage("Prüfe PPP...");
                    break;

                case GPRSNtripStartStatus.DetermineMountpointNumber:
                    DoStatusMessage("Hole Anzahl der Mountpoints...");
                    break;

                case GPRSNtripStartStatus.DetermineMountpointTable:
                    DoStatusMessage("Hole Mountpointliste...");
                    break;

                case GPRSNtripStartStatus.InitializingNtrip:
                    DoStatusMessage("Initialisiere Ntrip...");
                    break;

                case GPRSNtripStartStatus.InitializingVirtualWorkRTK:
                    DoStatusMessage("Initialisiere PPP...");
                    break;

                case GPRSNtripStartStatus.NtripRunning:
                    DoStatusMessage("Ntrip läuft...");
                    break;

                case GPRSNtripStartStatus.Preparing:
                    DoStatusMessage("Vorbereitung...");
                    break;

                case GPRSNtripStartStatus.StartingNtrip:
                    DoStatusMessage("Starte Ntrip...");
                    break;

                case GPRSNtripStartStatus.StartingVirtualWorkRTK:
                    DoStatusMessage("Starte PPP...");
                    break;

                case GPRSNtripStartStatus.VirtualWorkRTKRunning:
                    DoStatusMessage("PPP läuft...");
                    break;

                case GPRSNtripStartStatus.WaitingForCorrection:
                    DoStatusMessage("Warte auf Korrekturdaten...");
                    break;
            }
        }
        #endregion

        #region CommandGNSS

        /// <summary>
        /// Sets dValue as the slant antenna height. The external antenna is used when the sensor
        /// lists one, and the internal antenna otherwise. If the external antenna is listed but
        /// cannot be retrieved as IAntennaExternal, the internal antenna is not tried. Returns true
        /// only after a set request was made for an antenna that supports slant height. Returns
        /// false when there is no antenna interface, no usable antenna type, no slant-height
        /// support, or when an exception is thrown.
        /// </summary>
        private bool GNSSAntennenhoehe(double dValue)
        {
            bool bValue = false;

            if (obGNSSAntenna != null)
            {
                try
                {
                    IEnumerable<AntennaType> obTypeSupported = obGNSSAntenna.ListSupportedAntennaTypes();
                    if (obTypeSupported.Contains(AntennaType.ExternalAntenna))
                    {
                        IAntennaExternal obAntenna = obGNSSAntenna.GetAntenna(AntennaType.ExternalAntenna) as IAntennaExternal;

                        if (obAntenna != null)
                        {
                            IEnumerable<MeasurementMethod> obMeasurementMethod = obAntenna.ListSupportedMeasurementMethods();

                            if (obMeasurementMethod.Contains(MeasurementMethod.SlantHeight))
                            {
                                obAntenna.HeightConfiguration = new AntennaHeightConfiguration(dValue, MeasurementMethod.SlantHeight);

                                // The loop pumps DoMessageLoop until the async set finishes, so
                                // message handling continues while waiting. obGNSSAntenna is
                                // checked again on every pass because code run by the pumped loop
                                // may change it. If it becomes null, EndSetAntenna is skipped but
                                // the method still reports true.
                                IAsyncResult obResult = obGNSSAntenna.BeginSetAntenna(obAntenna, null, null);
                                
                                while (obGNSSAntenna != null && obResult != null && (obResult.IsCompleted == false))
                                    DoMessageLoop();

                                if (obGNSSAntenna != null && obResult != null)
                                    obGNSSAntenna.EndSetAntenna(obResult);

                                bValue = true;
                            }
                        }
                    }
                    else if (obTypeSupported.Contains(AntennaType.InternalAntenna))
                    {
                        IAntennaInternal obAntenna = obGNSSAntenna.GetAntenna(AntennaType.InternalAntenna) as IAntennaInternal;
                        if (obAntenna != null)
                        {
                            IEnumerable<MeasurementMethod> obMeasurementMethod = obAntenna.ListSupportedMeasurementMethods();
                            if (obMeasurementMethod.Contains(MeasurementMethod.SlantHeight))
                            {
                                obAntenna.HeightConfiguration = new AntennaHeightConfiguration(dValue, MeasurementMethod.SlantHeight);

                                IAsyncResult obResult = obGNSSAntenna.BeginSetAntenna(obAntenna, null, null);

                                while (obGNSSAntenna != null && obResult != null  && obResult.IsCompleted == false)
                                    DoMessageLoop();

                                if (obGNSSAntenna != null && obResult != null)
                                    obGNSSAntenna.EndSetAntenna(obResult);

                                bValue = true;
                            }
                        }
                    }
                }
                catch (System.Exception obException)
                {
                    DoMessageException(obException);
                }
            }
            return bValue;
        }

        /// <summary>
        /// Builds settings with one motion-state parameter and one rate parameter, using the
        /// positioning interface stored by GNSSSensorInterfacesCreate. The requested State is used
        /// if the sensor supports it, Dynamic is used next, and otherwise the parameter keeps its
        /// created default.
        /// </summary>
        public PositioningSettings GNSSPositioningSettingsCreate(MotionState State)
        {
            PositioningSettings obPositioningSettings = new PositioningSettings();

            IPositioningParameterMotionState obPositioningParameterMotionState = obGNSSPosition.CreatePositioningParameter(PositioningParameterType.PositioningParameterMotionState)  as IPositioningParameterMotionState;
            IEnumerable<MotionState> obState = obPositioningParameterMotionState.ListSupportedMotionStates();

            if (obState.Contains(State))
                obPositioningParameterMotionState.State = State;
            else if (obState.Contains(MotionState.Dynamic))
                obPositioningParameterMotionState.State = MotionState.Dynamic;

            obPositioningSettings.Add(obPositioningParameterMotionState);

            IPositioningParameterRate obPositioningParameterRate = obGNSSPosition.CreatePositioningParameter(PositioningParameterType.PositioningParameterRate) as IPositioningParameterRate;
            IEnumerable<PositionRate> obRate = obPositioningParameterRate.ListSupportedPositionRates();

            // Rates are tried in the order 1.0 s, 0.2 s, 0.1 s, 0.5 s, 0.05 s. A receiver that
            // supports only 0.1 s and 0.05 s gets 0.1 s. If none of these match, the default
            // stays.
            if (obRate.Contains(PositionRate.Seconds_1_0))
                obPositioningParameterRate.Rate = PositionRate.Seconds_1_0;
            else if (obRate.Contains(PositionRate.Seconds_0_2))
                obPositioningParameterRate.Rate = PositionRate.Seconds_0_2;
            else if (obRate.Contains(PositionRate.Seconds_0_1))
                obPositioningParameterRate.Rate = PositionRate.Seconds_0_1;
            else if (obRate.Contains(PositionRate.Seconds_0_5))
                obPositioningParameterRate.Rate = PositionRate.Seconds_0_5;
            else if (obRate.Contains(PositionRate.Seconds_0_05))
                obPositioningParameterRate.Rate = PositionRate.Seconds_0_05;

            obPositioningSettings.Add(obPositioningParameterRate);

            return obPositioningSettings;
        }

        /// <summary>
        /// Stops whatever is running. A pending RTK survey start is cancelled, and any exception
        /// from that is swallowed so the calibration cancel below still runs. A calibration step is
        /// cancelled only when a calibration result and a current step both exist.
        /// </summary>
        private void GNSSStopp(RALVITECMessageBlockRead obArgs)
        {
            if (obGNSSRTKResult != null && obGNSSRTK != null)
            {
                try
                {
                    obGNSSRTK.CancelStartSurvey();
                }
                catch
                {

                }
            }
            if (obGNSSCalibrationResult != null && obGNSSCalibrationStep != null)
                obGNSSCalibrationStep.Cancel();
        }
        #endregion

        #region ConnectGNSS
        /// <summary>
        /// Sets up the GNSS interfaces. The fields are reset with ClearGNSS first, and then each
        /// interface the sensor reports as supported is fetched and its events are subscribed. With
        /// no driver or sensor, the method returns without writing anything to obResult.
        /// </summary>
        private void GNSSSensorInterfacesCreate(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obTreiber == null)
                return;
            if (obSensor == null)
                return;

            ClearGNSS();
            bool bValue = false;

            try
            {
                if (obSensor.IsSupported<ISsiOptionCode>())
                    obGNSSOptionCode = obSensor.GetInterface<ISsiOptionCode>();

                if (obSensor.IsSupported<ISsiAntenna>())
                    obGNSSAntenna = obSensor.GetInterface<ISsiAntenna>();

                if (obSensor.IsSupported<ISsiPositioning>())
                {
                    obGNSSPosition = obSensor.GetInterface<ISsiPositioning>();
                    if (obGNSSPosition != null)
                        obGNSSPosition.NewPositioningObservations += new EventHandler<PositioningObservationEventArgs>(GNSSPosition_NewPositioningObservations);
                }
                // The tilted-measurement interface feeds the same observation handler as plain
                // positioning. Both sources therefore reach
                // GNSSPosition_NewPositioningObservations.
                if (obSensor.IsSupported<ISsiTiltedMeasurementBeta>())
                {
                    obGNSSTiltedMeasurement = obSensor.GetInterface<ISsiTiltedMeasurementBeta>();
                    if (obGNSSTiltedMeasurement != null)
                        obGNSSTiltedMeasurement.NewPositioningObservations += new EventHandler<PositioningObservationEventArgs>(GNSSPosition_NewPositioningObservations);
                }

                if (obSensor.IsSupported<ISsiInertialNavigation>())
                {
                    obGNSSInertialNavigation = obSensor.GetInterface<ISsiInertialNavigation>();
                }

                if (obSensor.IsSupported<ISsiSatellites>())
                {
                    obGNSSSatellites = obSensor.GetInterface<ISsiSatellites>();
                    if (obGNSSSatellites != null)
                        obGNSSSatellites.SatellitesUpdate += new EventHandler<SatelliteUpdateEventArgs>(GNSSSatellites_SatellitesUpdate);
                }

                if (obSensor.IsSupported<ISsiRtkSurvey>())
                {
                    obGNSSRTK = obSensor.GetInterface<ISsiRtkSurvey>();
                    if (obGNSSRTK != null)
                    {
                        obGNSSRTK.ReferenceStationUpdated += new EventHandler<ReferenceStationUpdateEventArgs>(GNSSRTK_ReferenceStationUpdated);
                        obGNSSRTK.SurveyStateChanged += new EventHandler<SurveyStateChangedEventArgs>(GNSSRTK_SurveyStateChanged);

                    }
                }

                if (obSensor.IsSupported<ISsiRtkInitialization>())
                {
                    obGNSSRTKInitialization = obSensor.GetInterface<ISsiRtkInitialization>();
                }

                if (obSensor.IsSupported<ISsiElectronicBubble>())
                {
                    obGNSSBubble = obSensor.GetInterface<ISsiElectronicBubble>();
                    if (obGNSSBubble != null)
                    {
                        obGNSSBubble.ElectronicBubbleStateChanged += new EventHandler<ElectronicBubbleStateChangedEventArgs>(GNSSBubble_ElectronicBubbleStateChanged);
                        obGNSSBubble.TiltValuesChanged += new EventHandler<TiltValuesChangedEventArgs>(GNSSBubble_TiltValuesChanged);
                    }
                }

                if (obSensor.IsSupported<ISsiCalibration>())
                {
                    obGNSSCalibration = obSensor.GetInterface<ISsiCalibration>();
                }

                // Only antenna, positioning, satellites and RTK survey are required for success.
                // Option code, tilt, inertial navigation, RTK initialization, bubble and
                // calibration are optional.
                bValue = (obGNSSAntenna != null && obGNSSPosition != null && obGNSSSatellites != null && obGNSSRTK != null);

                // New RALVITECMittelwert objects are created only when no exception came before
                // this point. They replace the objects from any earlier setup.
                obMittelwertBreite = new RALVITECMittelwert(0.01);
                obMittelwertLaenge = new RALVITECMittelwert(0.01);
                obMittelwertHoehe = new RALVITECMittelwert(0.01);
            }
            catch (System.Exception obException)
            {
                // After an exception every interface is reset with ClearGNSS and the reply is
                // false. This holds even if some interfaces had already been fetched.
                DoMessageException(obException);

                ClearGNSS();
            }

            // The reply is a single boolean that tells whether the required interfaces are
            // present.
            obResult.Length(1);
            obResult.BooleanSet(bValue);
        }

        /// <summary>
        /// Resets the GNSS state and always answers with a single true.
        /// </summary>
        private void GNSSSensorInterfacesFree(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            ClearGNSS();
            obResult.Length(1);
            obResult.BooleanSet(true);
        }
        #endregion

        #region CommandGNSSSensor
        /// <summary>
        /// Answers with nine booleans in this order: overall success, GPS mask, GLONASS mask,
        /// Galileo mask, BeiDou mask, RTK initialization present, bubble present, tilt calibration
        /// present, inertial navigation. Each query runs in its own try block, so a failing query
        /// sets only its own flag and clears the success flag. Without the satellites interface,
        /// nothing is written to obResult.
        /// </summary>
        private void GNSSSensorInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obTreiber == null)
                return;
            if (obSensor == null)
                return;
            if (obGNSSSatellites == null)
                return;

            bool bValue = true;
            bool bMaskEleGPS = false;
            bool bMaskEleGLONASS = false;
            bool bMaskEleGalileo = false;
            bool bMaskEleBeidou = false;
            bool bBubble = false;
            bool bInertialNavigation = false;

            #region MaskenEleInfo
            try
            {
                var obMaskList = obGNSSSatellites.ListSupportedSatelliteMaskParameterTypes();

                bMaskEleGPS = obMaskList.Contains(SatelliteMaskParameterType.GpsMaskPram);
                bMaskEleGLONASS = obMaskList.Contains(SatelliteMaskParameterType.GlonassMaskParam);
                bMaskEleBeidou = obMaskList.Contains(SatelliteMaskParameterType.BeiDouMaskParam);
                bMaskEleGalileo = obMaskList.Contains(SatelliteMaskParameterType.GalileoMaskParam);
            }
            catch (System.Exception obException)
            {
                DoMessageException(obException);

                bValue = false;
            }
            #endregion

            #region BubbleInfo
            try
            {
                // Tilt calibration is checked only when both the bubble and the calibration
                // interfaces exist. If either is missing, it stays false.
                if (obGNSSBubble != null && obGNSSCalibration != null)
                    bBubble = obGNSSCalibration.HasCalibration(CalibrationType.TiltSensorCalibration);
            }
            catch (System.Exception obException)
            {
                DoMessageException(obException);
                bValue = false;
            }
            #endregion

            try
            {
                // With an inertial-navigation interface, the flag comes from whether the
                // InertialNavigation mode is supported. Without that interface, having the
                // tilted-measurement interface alone counts as true.
                if (obGNSSInertialNavigation != null)
                {
                    bInertialNavigation = obGNSSInertialNavigation.IsSupported(InertialNavigationMode.InertialNavigation);
                }
                else if (obGNSSTiltedMeasurement != null)
                {
                    bInertialNavigation = true;
                }
            }
            catch (Exception obException)
            {
                DoMessageException(obException);
                bValue = false;
            }

            // The length is nine, one for each boolean written below.
            obResult.Length(9);

            obResult.BooleanSet(bValue);
            obResult.BooleanSet(bMaskEleGPS);
            obResult.BooleanSet(bMaskEleGLONASS);
            obResult.BooleanSet(bMaskEleGalileo);
            obResult.BooleanSet(bMaskEleBeidou);
            // These two flags only report whether GNSSSensorInterfacesCreate obtained the
            // interfaces. Nothing on the sensor is queried for them.
            obResult.BooleanSet(obGNSSRTKInitialization != null);
            obResult.BooleanSet(obGNSSBubble != null);
            obResult.BooleanSet(bBubble);
            obResult.BooleanSet(bInertialNavigation);
        }

        /// <summary>
        /// Reads an antenna ID argument and reports the antenna. If the ID cannot be read, the
        /// method returns without writing obResult. The reply is a success boolean, the ID, an
        /// external-antenna flag and the serial number.
        /// </summary>
        private void GNSSAntenneInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obSensor == null)
                return;
            if (obGNSSAntenna == null)
                return;

            uint nAntennaID;
            if (obArgs.UnsignedIntegerGet(out nAntennaID) == false)
                return;

            bool bValue = true;
            string sAntennaSerialNumber = "";
            bool bExternalAntenna = false;
            
            try
            {
                IEnumerable<AntennaType> obTypeSupported = obGNSSAntenna.ListSupportedAntennaTypes();
                if (obTypeSupported.Contains(AntennaType.ExternalAntenna))
                {
                    IAntennaExternal obAntenna = obGNSSAntenna.GetAntenna(AntennaType.ExternalAntenna) as IAntennaExternal;

                    if (obAntenna != null)
                    {
                        // For an external antenna, a non-zero ID is written to the sensor when it
                        // differs from the current ID, and zero only reads the current ID. For
                        // example, a request of 3 with a current ID of 5 writes 3 and reports 3,
                        // while a request of 0 reports 5.
                        if (nAntennaID > 0)
                        {
                            if (obAntenna.ID != nAntennaID)
                            {
                                // The unsigned argument is cast to the antenna's int ID. The
                                // read-back path casts the int ID back to uint.
                                obAntenna.ID = (int)nAntennaID;
                                IAsyncResult obAsyncResult = obGNSSAntenna.BeginSetAntenna(obAntenna, null, null);

                                while (obGNSSAntenna != null && obAsyncResult != null && (obAsyncResult.IsCompleted == false))
                                    DoMessageLoop();

                                if (obGNSSAntenna != null && obAsyncResult != null)
                                    obGNSSAntenna.EndSetAntenna(obAsyncResult);
                            }
                        }
                        else
                            nAntennaID = (uint)obAntenna.ID;

                        sAntennaSerialNumber = obAntenna.SerialNumber;
                        bExternalAntenna = true;
                    }
                    else
                        bValue = false;
                }
                else if (obTypeSupported.Contains(AntennaType.InternalAntenna))
                {
                    // For an internal antenna, the requested ID is ignored. The antenna's own ID
                    // and serial number are reported, and the external flag stays false.
                    IAntennaInternal obAntenna = obGNSSAntenna.GetAntenna(AntennaType.InternalAntenna) as IAntennaInternal;
                    if (obAntenna != null)
                    {
                        nAntennaID = (uint)obAntenna.ID;
                        sAntennaSerialNumber = obAntenna.SerialNumber;
                    }
                    else
                        bValue = false;
                }
                else
                    nAntennaID = 0;
            }
            catch (System.Exception obException)
            {
                DoMessageException(obException);

                bValue = false;
            }

            // The size is 9 plus the serial length plus one. For example, the serial "12345" gives
            // 15.
            obResult.Length(9 + sAntennaSerialNumber.Length + 1);

            obResult.BooleanSet(bValue);
            obResult.UnsignedIntegerSet(nAntennaID);
            obResult.BooleanSet(bExternalAntenna);
            obResult.StringSet(sAntennaSerialNumber);
        }
        #endregion
    }
}
