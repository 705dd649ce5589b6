/*
 * Routes GNSS commands to their handlers and turns sensor events into RALVITEC event messages sent
 * through DoEventMessage. The reference-station handler stores the station ID in
 * uiGNSSReferenzstationID, and the position handler copies it into every epoch it reports. The
 * position handler builds a single-epoch result from each observation container. While
 * oGNSSMessung is set, it also folds that result into the long-lived obMessung, using the three
 * averaging objects and the GNSSMittelungsart state, so a run of epochs yields one accumulated
 * measurement. Each of the other handlers sizes a fresh message block, writes its values in a
 * fixed order and sends it at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Trimble.Ssi.Interfaces;

using Trimble.Ssi.Interfaces.Gnss;
using Trimble.Ssi.Interfaces.Gnss.Positioning;
using Trimble.Ssi.Interfaces.Gnss.Rtk;
using Trimble.Ssi.Interfaces.Gnss.InertialNavigation;
using Trimble.Ssi.Interfaces.Gnss.Satellites;
using Trimble.Ssi.Interfaces.Gnss.ElectronicBubble;


namespace RALVITEC
{
    public partial class RALVITECConnection
    {
		/// <summary>
		/// Dispatches one GNSS command code to its handler, passing the request arguments and the
		/// result block through unchanged. A code that matches no case falls out of the switch, so
		/// no handler runs and obResult is left as the caller gave it.
		/// </summary>
		public void CommandGNSS(ulong Command, RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            switch (Command)
            {
                case MSG_RALVITEC_GNSS_SENSOR_INTERFACES_CREATE:
                    GNSSSensorInterfacesCreate(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_SENSOR_INTERFACES_FREE:
                    GNSSSensorInterfacesFree(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_SENSOR_INFO:
                    GNSSSensorInfo(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_ANTENNE_INFO:
                    GNSSAntenneInfo(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_PARAMETER:
                    GNSSParameter(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_DATEN_SENDEN:
                    GNSSDatenSenden(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_INITIALISIERUNG:
                    GNSSInitialisierung(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_LIBELLE_OK:
                    GNSSLibelleOK(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_LIBELLE_KALIBRIEREN:
                    GNSSLibelleKalibrieren(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_OK:
                    GNSSSchraegmessungOK(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_KALIBRIEREN:
                    GNSSSchraegmessungKalibrieren(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_MESSUNG:
                    GNSSMessung(obArgs, obResult);
                    break;
                case MSG_RALVITEC_GNSS_RTK_VERBINDUNG:
                    GNSSRTKVerbindung(obArgs, obResult);
                    break;
			}
		}

        /// <summary>
        /// Abweichung oder das Maximum von 99 zurückliefern
        /// (aber keine NaN von Abweichung weitergeben und Maximum von 99)
        /// </summary>
        /// <param name="dValue"></param>
        /// <returns></returns>
        private double Abweichung(double dValue)
        {
            // A NaN input returns 99 and any other input is capped at 99. For example, NaN gives
            // 99, 0.02 stays 0.02 and 150 becomes 99. The averaging calls below get their
            // precision argument through this method, so they never receive NaN and never receive
            // more than 99.
            if (double.IsNaN(dValue))
                return 99;
            return Math.Min(99, dValue);
        }

        /// <summary>
        /// Grösseren Wert zurück geben, aber nur wenn dDOP1 oder dDOP2 nicht NaN ist
        /// </summary>
        /// <param name="dDOP1"></param>
        /// <param name="dDOP2"></param>
        /// <returns></returns>
        private double MaxDOP(double dDOP1, double dDOP2)
        {
            // A NaN on one side is ignored, so the result is the other value. For example,
            // MaxDOP(NaN, 1.8) is 1.8 and MaxDOP(1.2, 1.8) is 1.8. This lets a DOP that one epoch
            // lacks keep the worst value seen so far instead of wiping it out.
            if (double.IsNaN(dDOP1))
                return dDOP2; // kann auch NaN sein, wenn beide NaN sind
            if (double.IsNaN(dDOP2))
                return dDOP1;
            return Math.Max(dDOP1, dDOP2);
        }

        private void GNSSRTK_ReferenceStationUpdated(object sender, ReferenceStationUpdateEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            // Keeps the latest reference station ID in a field instead of sending an event. The
            // position handler copies it into each epoch it reports.
            uiGNSSReferenzstationID = (uint)obEventArgs.ReferenceStation.ID;
        }

        private void GNSSRTK_SurveyStateChanged(object sender, SurveyStateChangedEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            // The block is sized 1 because it carries only one boolean.
            RALVITECMessageBlockWrite MessageResult = new RALVITECMessageBlockWrite(1);

            switch (obEventArgs.SurveyState)
            {
                // Active and Candidate both report true, meaning RTK is running; every other
                // survey state reports false.
                case Trimble.Ssi.Interfaces.Gnss.Rtk.SurveyState.Active:
                case Trimble.Ssi.Interfaces.Gnss.Rtk.SurveyState.Candidate:
                    MessageResult.BooleanSet(true);
                    break;
                default:
                    MessageResult.BooleanSet(false);
                    break;
            }

            this.DoEventMessage(MSG_RALVITEC_EVENT_GNSS_RTK, MessageResult);
        }
        
        private void GNSSSatellites_SatellitesUpdate(object sender, SatelliteUpdateEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            int iAnzahl = 0;
            // The first pass only counts GPS, GLONASS, BeiDou and Galileo satellites, so the block
            // is sized for exactly the entries the second pass writes.
            foreach (ISatellite obSatellit in obEventArgs.SatelliteContainer.Satellites)
            {
                switch (obSatellit.SatelliteType)
                {
                    case SatelliteType.Gps:
                    case SatelliteType.Glonass:
                    case SatelliteType.Beidou:
                    case SatelliteType.Galileo:
                        iAnzahl++;
                        break;
                }
            }

            // Sizes the block from the counted satellites: 18 per satellite plus 2 for each gap
            // between them. For example, 3 satellites give 3*18 + 2*2 = 58.
            RALVITECMessageBlockWrite MessageResult = new RALVITECMessageBlockWrite(iAnzahl * 18 + (iAnzahl - 1) * 2);

            // The second pass writes the same satellites in the same order as they were counted: a
            // constellation code, the satellite number, azimuth, elevation and the enabled and
            // used flags.
            foreach (ISatellite obSatellit in obEventArgs.SatelliteContainer.Satellites)
            {
                switch (obSatellit.SatelliteType)
                {
                    case SatelliteType.Gps:
                        // The constellation codes are 1 for GPS, 2 for GLONASS, 3 for BeiDou and 4
                        // for Galileo.
                        MessageResult.UnsignedIntegerSet(1u);
                        break;
                    case SatelliteType.Glonass:
                        MessageResult.UnsignedIntegerSet(2u);
                        break;
                    case SatelliteType.Beidou:
                        MessageResult.UnsignedIntegerSet(3u);
                        break;
                    case SatelliteType.Galileo:
                        MessageResult.UnsignedIntegerSet(4u);
                        break;
                    default:
                        // Any other constellation is skipped with continue, so it writes nothing,
                        // which keeps the block size counted above correct.
                        continue;
                }
                MessageResult.IntegerSet(obSatellit.Number);
                // Azimuth and elevation arrive in radians and are sent as whole degrees using
                // banker's rounding. For example, 1.0 rad is 57.2958°, which becomes 57, and an
                // exact 2.5° would become 2.
                MessageResult.IntegerSet(Convert.ToInt32(Math.Round(obSatellit.Azimuth * 180 / Math.PI, 0, MidpointRounding.ToEven)));
                MessageResult.IntegerSet(Convert.ToInt32(Math.Round(obSatellit.Elevation * 180 / Math.PI, 0, MidpointRounding.ToEven)));
                MessageResult.BooleanSet(obSatellit.Enabled);
                MessageResult.BooleanSet(obSatellit.Used);
            }
            this.DoEventMessage(MSG_RALVITEC_EVENT_GNSS_SATELLITEN, MessageResult);
        }

        private void GNSSPosition_NewPositioningObservations(object sender, PositioningObservationEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            // Zuerst die Beobachtungen holen
            IObservationContainer obObservationen = obEventArgs.GetObservations();
            if (obObservationen == null)
                return;

            // A new struct is built for every event and holds only this epoch's values. The
            // accumulated measurement lives in the obMessung field and survives from one event to
            // the next.
            GNSSMessungStruct obMessungL1 = new GNSSMessungStruct();

            // Uses the ID stored by the reference-station handler, so this epoch carries whichever
            // station was reported last.
            obMessungL1.uiReferenzstationID = uiGNSSReferenzstationID;

            // MotionState
            MotionState enumMotionState;
            // If the receiver reports no motion state, the epoch is treated as Roving, which later
            // selects roving averaging.
            if (obObservationen.HasObservation<IMotionStateObservation>(ObservationType.MotionState))
            {
                IMotionStateObservation obMotionState = obObservationen.GetObservation<IMotionStateObservation>(ObservationType.MotionState);
                enumMotionState = obMotionState.State;
            }
            else
                enumMotionState = MotionState.Roving;

            // SolutionType
            ISolutionTypeObservation obSolutionType;
            // Maps the receiver's solution type to a RALVITEC measurement method. A type not
            // listed here leaves uiMethode at the struct's initial value.
            if (obObservationen.HasObservation<ISolutionTypeObservation>(ObservationType.SolutionType))
            {
                obSolutionType = obObservationen.GetObservation<ISolutionTypeObservation>(ObservationType.SolutionType);
                switch (obSolutionType.SolutionType)
                {
                    case SolutionType.Autonomous:
                        obMessungL1.uiMethode = RALVITECProtocol.RALVITEC_GNSS_MESSMETHODE_MASCHINELL;
                        break;
                    case SolutionType.Xp: // RTX in Funkreichweite
                    case SolutionType.Xdp: // Direkt-Korrekturdaten via IP-Stack
                    case SolutionType.DirectIp: // RTX in IP-Reichweite
                        obMessungL1.uiMethode = RALVITECProtocol.RALVITEC_GNSS_MESSMETHODE_RTK;
                        break;
                    case SolutionType.Rtk:
                    case SolutionType.RtkLbSingleRefNtrip:
                    case SolutionType.RtkLbMultiRefNtrip:
                    case SolutionType.RtkNbNtrip:
                        obMessungL1.uiMethode = RALVITECProtocol.RALVITEC_GNSS_MESSMETHODE_RTK_NETZWERK;
                        break;
                    case SolutionType.Beacon: // OmniStar
                        obMessungL1.uiMethode = RALVITECProtocol.RALVITEC_GNSS_MESSMETHODE_STAR;
                        break;
                    case SolutionType.Float:
                        obMessungL1.uiMethode = RALVITECProtocol.RALVITEC_GNSS_MESSMETHODE_FLOAT;
                        break;
                    default:
                        break;
                }
            }
            

            // GPSTime
            IGpsTimeObservation obGpsTimeObservation;
            // Begin and end are both set to the receiver's GPS time. Without that observation the
            // local clock's current UTC time is used, so every epoch still has a timestamp.
            if (obObservationen.HasObservation<IGpsTimeObservation>(ObservationType.GpsTime))
            {
                obGpsTimeObservation = obObservationen.GetObservation<IGpsTimeObservation>(ObservationType.GpsTime);
                obMessungL1.tUTCBeginn = obGpsTimeObservation.GpsTime;
                obMessungL1.tUTCEnde = obGpsTimeObservation.GpsTime;
            }
            else
            {
                obMessungL1.tUTCBeginn = DateTime.Now.ToUniversalTime();
                obMessungL1.tUTCEnde = obMessungL1.tUTCBeginn;
            }

            // Koordinaten
            if (oGNSSBodenpunkt) // Bodenkoordinaten
            {
                // In ground-point mode, ground coordinates and ground precision are used and no
                // antenna offset is subtracted.
                obMessungL1.uiAufstellung = RALVITECProtocol.RALVITEC_GNSS_GERAETEHOEHEHANDLING_BODENPUNKT;

                // GroundCoordinates
                IGroundCoordinateObservation obGroundCoordinateObservation;
                if (obObservationen.HasObservation<IGroundCoordinateObservation>(ObservationType.GroundCoordinate))
                {
                    obGroundCoordinateObservation = obObservationen.GetObservation<IGroundCoordinateObservation>(ObservationType.GroundCoordinate);
                    // Latitude and longitude arrive in radians and are stored in degrees. For
                    // example, 0.8 rad becomes 45.8366°.
                    obMessungL1.dBreite = obGroundCoordinateObservation.Coordinates.Latitude * 180 / Math.PI;
                    obMessungL1.dLaenge = obGroundCoordinateObservation.Coordinates.Longitude * 180 / Math.PI;
                    obMessungL1.dHoehe = obGroundCoordinateObservation.Coordinates.Height;
                    // A single epoch counts as one measurement with an interval of 1, and these
                    // values are added to the running count later.
                    obMessungL1.dMessintervall = 1;
                    obMessungL1.uiMessungen = 1;
                }

                // GroundPrecision
                IGroundPrecisionObservation obGroundPrecisionObservation;
                if (obObservationen.HasObservation<IGroundPrecisionObservation>(ObservationType.GroundPrecision))
                {
                    obGroundPrecisionObservation = obObservationen.GetObservation<IGroundPrecisionObservation>(ObservationType.GroundPrecision);
                    // Ground precision is preferred. dQ3D combines the horizontal and vertical
                    // parts; for example, 0.03 and 0.04 give sqrt(0.0009 + 0.0016) = 0.05.
                    obMessungL1.dQP = obGroundPrecisionObservation.HorizontalPrecision;
                    obMessungL1.dQH = obGroundPrecisionObservation.VerticalPrecision;
                    obMessungL1.dQ3D = Math.Sqrt(obMessungL1.dQP * obMessungL1.dQP + obMessungL1.dQH * obMessungL1.dQH);
                }
                // Wenn keine InertialNavigation vorhanden
                // wird chinesischer Q-Wert sonst updated
                else if (obGNSSInertialNavigation == null && obGNSSTiltedMeasurement != null)
                {
                    // Precision
                    IPrecisionObservation obPrecisionObservation;
                    // Falls back to plain precision only when there is no inertial navigation but
                    // a tilted-measurement interface exists; otherwise the precision fields keep
                    // their initial values.
                    if (obObservationen.HasObservation<IPrecisionObservation>(ObservationType.Precision))
                    {
                        obPrecisionObservation = obObservationen.GetObservation<IPrecisionObservation>(ObservationType.Precision);
                        obMessungL1.dQP = obPrecisionObservation.HorizontalPrecision;
                        obMessungL1.dQH = obPrecisionObservation.VerticalPrecision;
                        obMessungL1.dQ3D = Math.Sqrt(obMessungL1.dQP * obMessungL1.dQP + obMessungL1.dQH * obMessungL1.dQH);
                    }
                }
            }
            else // Instrumentenhöhe
            {
                // In instrument-height mode, antenna coordinates and plain precision are used
                // instead of the ground observations.
                obMessungL1.uiAufstellung = RALVITECProtocol.RALVITEC_GNSS_GERAETEHOEHEHANDLING_IHOEHE;

                // Coordinates
                ICoordinateObservation obCoordinateObservation;
                if (obObservationen.HasObservation<ICoordinateObservation>(ObservationType.Coordinate))
                {
                    obCoordinateObservation = obObservationen.GetObservation<ICoordinateObservation>(ObservationType.Coordinate);
                    obMessungL1.dBreite = obCoordinateObservation.Coordinates.Latitude * 180 / Math.PI;
                    obMessungL1.dLaenge = obCoordinateObservation.Coordinates.Longitude * 180 / Math.PI;
                    // Subtracts dGNSSARPOffset from the antenna height. For example, a height of
                    // 412.500 with an offset of 0.065 gives 412.435.
                    obMessungL1.dHoehe = obCoordinateObservation.Coordinates.Height - dGNSSARPOffset;
                    obMessungL1.dMessintervall = 1;
                    obMessungL1.uiMessungen = 1;
                }

                // Precision
                IPrecisionObservation obPrecisionObservation;
                if (obObservationen.HasObservation<IPrecisionObservation>(ObservationType.Precision))
                {
                    obPrecisionObservation = obObservationen.GetObservation<IPrecisionObservation>(ObservationType.Precision);
                    obMessungL1.dQP = obPrecisionObservation.HorizontalPrecision;
                    obMessungL1.dQH = obPrecisionObservation.VerticalPrecision;
                    obMessungL1.dQ3D = Math.Sqrt(obMessungL1.dQP * obMessungL1.dQP + obMessungL1.dQH * obMessungL1.dQH);
                }
            }

            // PositionSigma
            IPositionSigmaObservation obPositionSigma;
            // Sigma north and east feed dQB and dQL, which the static averaging later replaces
            // with the spread of the averaged values.
            if (obObservationen.HasObservation<IPositionSigmaObservation>(ObservationType.PositionSigma))
            {
                obPositionSigma = obObservationen.GetObservation<IPositionSigmaObservation>(ObservationType.PositionSigma);
                obMessungL1.dQB = obPositionSigma.SigmaNorth;
                obMessungL1.dQL = obPositionSigma.SigmaEast;
            }

            // DilutionOfPrecision
            IExtendedDilutionOfPrecisionObservation obExtendedDilutionOfPrecisionObservation;
            // The extended DOP observation is preferred because it provides all five values. The
            // plain one has no TDOP or GDOP, so those two keep their initial values.
            if (obObservationen.HasObservation<IExtendedDilutionOfPrecisionObservation>(ObservationType.ExtendedDilutionOfPrecision))
            {
                obExtendedDilutionOfPrecisionObservation = obObservationen.GetObservation<IExtendedDilutionOfPrecisionObservation>(ObservationType.ExtendedDilutionOfPrecision);
                obMessungL1.dHDOP = obExtendedDilutionOfPrecisionObservation.HDOP;
                obMessungL1.dVDOP = obExtendedDilutionOfPrecisionObservation.VDOP;
                obMessungL1.dTDOP = obExtendedDilutionOfPrecisionObservation.TDOP;
                obMessungL1.dPDOP = obExtendedDilutionOfPrecisionObservation.PDOP;
                obMessungL1.dGDOP = obExtendedDilutionOfPrecisionObservation.GDOP;
            }
            else
            {
                IDilutionOfPrecisionObservation obDilutionOfPrecision;
                if (obObservationen.HasObservation<IDilutionOfPrecisionObservation>(ObservationType.DilutionOfPrecision))
                {
                    obDilutionOfPrecision = obObservationen.GetObservation<IDilutionOfPrecisionObservation>(ObservationType.DilutionOfPrecision);
                    obMessungL1.dHDOP = obDilutionOfPrecision.HDOP;
                    obMessungL1.dVDOP = obDilutionOfPrecision.VDOP;
                    obMessungL1.dPDOP = obDilutionOfPrecision.PDOP;
                }
            }

            // CorrectionAge
            ICorrectionAgeObservation obCorrectionAge;
            if (obObservationen.HasObservation<ICorrectionAgeObservation>(ObservationType.CorrectionAge))
            {
                obCorrectionAge = obObservationen.GetObservation<ICorrectionAgeObservation>(ObservationType.CorrectionAge);
                // The correction age is sent as seconds, so a TimeSpan of 1.5 s becomes 1.5.
                obMessungL1.dKorrekturdatenalter = obCorrectionAge.Age.TotalSeconds;
            }

            // GeoidUndulation
            IGeoidUndulationObservation obGeoidUndulation;
            if (obObservationen.HasObservation<IGeoidUndulationObservation>(ObservationType.GeoidUndulation))
            {
                obGeoidUndulation = obObservationen.GetObservation<IGeoidUndulationObservation>(ObservationType.GeoidUndulation);
                // A NaN undulation is not copied. A valid one is rounded to three decimals, so
                // 47.12345 becomes 47.123.
                if (!Double.IsNaN(obGeoidUndulation.Deviation))
                {
                    obMessungL1.dUndulation = Math.Round(obGeoidUndulation.Deviation, 3, MidpointRounding.ToEven);
                }
            }

            // If any coordinate is NaN, the epoch is marked as not a measurement. That flag later
            // stops it from being added to the accumulation.
            if (Double.IsNaN(obMessungL1.dBreite) ||
                Double.IsNaN(obMessungL1.dLaenge) || 
                Double.IsNaN(obMessungL1.dHoehe))
                obMessungL1.oKeineMessung = true;

            // Only in ground-point mode can the RTK error status, IMU alignment, magnetic
            // disturbance and tilt checks below reject the epoch.
            if (oGNSSBodenpunkt)
            {
                // RTK-Status
                IRtkStatusObservation obRtkStatus;
                
                if (obObservationen.HasObservation<IRtkStatusObservation>(ObservationType.RtkStatus))
                {
                    obRtkStatus = obObservationen.GetObservation<IRtkStatusObservation>(ObservationType.RtkStatus);

                    // Only these two error statuses reject the epoch; every other status leaves
                    // the flag as it was.
                    switch (obRtkStatus.RTKErrorStatus)
                    {
                        case RTKErrorStatus.SINGULAR:   // Base-Rover ist "zu nahe" beieinander
                        case RTKErrorStatus.CONERGENCE: // Es konnte kein RTK-Fix erreicht werden
                            obMessungL1.oKeineMessung = true;
                            break;
                        default:
                            break;
                    }
                }

                // IMU-Status
                IIMUAlignmentStatusObservation obImuStatus;

                if (obObservationen.HasObservation<IIMUAlignmentStatusObservation>(ObservationType.IMUAlignmentStatus))
                {
                    obImuStatus = obObservationen.GetObservation<IIMUAlignmentStatusObservation>(ObservationType.IMUAlignmentStatus);

                    // Any alignment status other than I_ALIGNED rejects the epoch.
                    if (obImuStatus.AlignmentStatus != IMUAlignmentStatus.I_ALIGNED)
                    {
                        obMessungL1.oKeineMessung = true;
                    }
                }

                IMagneticDisturbanceObservation obMagneticDisturbance;
                if (obObservationen.HasObservation<IMagneticDisturbanceObservation>(ObservationType.MagneticDisturbance))
                {
                    obMagneticDisturbance = obObservationen.GetObservation<IMagneticDisturbanceObservation>(ObservationType.MagneticDisturbance);
                    // The epoch is rejected when either the direction or the strength disturbance
                    // reaches 50 or more.
                    if (obMagneticDisturbance.MagneticDirectionDisturbance >= 50 || obMagneticDisturbance.MagneticStrengthDisturbance >= 50)
                    {
                        obMessungL1.oKeineMessung = true;
                    }
                }

                // Tilt checks run only while a measurement is being collected, with no inertial
                // navigation and with a tilted-measurement interface present.
                if (oGNSSMessung && obGNSSInertialNavigation == null && obGNSSTiltedMeasurement != null)
                {
                    ITiltObservation obTiltObservation;
                    if (obObservationen.HasObservation<ITiltObservation>(ObservationType.Tilt))
                    {
                        obTiltObservation = obObservationen.GetObservation<ITiltObservation>(ObservationType.Tilt);
                        // Rejects the epoch when the combined tilt sqrt(pitch² + roll²) exceeds
                        // π/15 rad, which is 12°. For example, pitch 0.15 and roll 0.15 give 0.212
                        // > 0.209, so the epoch is rejected.
                        if (Math.PI / 15.0 < Math.Sqrt(obTiltObservation.Pitch * obTiltObservation.Pitch + obTiltObservation.Roll * obTiltObservation.Roll))
                            obMessungL1.oKeineMessung = true;
                        // Tracks the largest horizontal pole-tip offset seen so far. For a pole
                        // length L it is sqrt((L·sin pitch)² + (L·sin roll)²); L = 2, pitch 0.1
                        // and roll 0 give 0.1997. The field is only ever raised here, never
                        // lowered.
                        dGNSSMessungStreckeHorizontalMax = Math.Max(dGNSSMessungStreckeHorizontalMax, Math.Sqrt(Math.Pow(dGNSSStablaengeSchraegmessung * Math.Sin(obTiltObservation.Pitch), 2) + Math.Pow(dGNSSStablaengeSchraegmessung * Math.Sin(obTiltObservation.Roll), 2)));

                        // Adds the tracked offset times 1.2732395 to the horizontal precision. For
                        // example, an offset of 0.1997 adds 0.254. dQ3D is recomputed only when
                        // the vertical precision is also valid.
                        if (!double.IsNaN(obMessungL1.dQP))
                        {
                            // laut Ashtech ist dies dann die Zusatzunsicherheit
                            obMessungL1.dQP += 1.2732395 * dGNSSMessungStreckeHorizontalMax;

                            if (!double.IsNaN(obMessungL1.dQH))
                            {
                                obMessungL1.dQ3D = Math.Sqrt(obMessungL1.dQP * obMessungL1.dQP + obMessungL1.dQH * obMessungL1.dQH);
                            }
                        }
                    }
                }
            }

            // Jetzt die Messung bilden, wenn Messung eingeschaltet ist
            if (oGNSSMessung)
            {
                // The first epoch after measuring starts seeds the accumulator from this epoch
                // with a count of 0 and clears the three averaging objects. An instrument-height
                // setup is recorded as BODENPUNKT_BAKEN so later epochs can be checked against it.
                if (obMessung == null)
                {
                    obMessung = new GNSSMessungStruct(obMessungL1);
                    obMessung.uiMessungen = 0;
                    obMittelwertBreite.Clear();
                    obMittelwertLaenge.Clear();
                    obMittelwertHoehe.Clear();
                    if (obMessung.uiAufstellung == RALVITECProtocol.RALVITEC_GNSS_GERAETEHOEHEHANDLING_IHOEHE)
                    {
                        obMessung.uiAufstellung = RALVITECProtocol.RALVITEC_GNSS_GERAETEHOEHEHANDLING_BODENPUNKT_BAKEN;
                    }
                }

                // Status von Bewegung ableiten
                BTSIGNSSMittelungsart enumMittelungsartLokal;
                // Derives the averaging mode from the motion state. An unknown state marks the
                // whole accumulated measurement as invalid, not only this epoch.
                switch (enumMotionState)
                {
                    case MotionState.Roving:
                        enumMittelungsartLokal = BTSIGNSSMittelungsart.maRoving;
                        break;
                    case MotionState.Static:
                        enumMittelungsartLokal = BTSIGNSSMittelungsart.maStatisch;
                        break;
                    case MotionState.Poletip:
                        enumMittelungsartLokal = BTSIGNSSMittelungsart.maPoletipStatisch;
                        break;
                    default: // komisch / Unbekannt
                        enumMittelungsartLokal = BTSIGNSSMittelungsart.maUnbekannt;
                        obMessung.oKeineMessung = true;
                        break;
                }

                // keine Messung?
                bool oMessen;
                // This epoch is not added when it was rejected or when its setup mode does not
                // match the accumulator's. A BAKEN accumulator accepts only instrument-height
                // epochs, and a ground-point accumulator accepts only ground-point epochs. The
                // accumulator's flag is set here and is never cleared later in this method.
                if (obMessungL1.oKeineMessung || (obMessung.uiAufstellung == RALVITECProtocol.RALVITEC_GNSS_GERAETEHOEHEHANDLING_BODENPUNKT_BAKEN
                                            && obMessungL1.uiAufstellung != RALVITECProtocol.RALVITEC_GNSS_GERAETEHOEHEHANDLING_IHOEHE)
                                          || (obMessung.uiAufstellung == RALVITECProtocol.RALVITEC_GNSS_GERAETEHOEHEHANDLING_BODENPUNKT
                                            && obMessungL1.uiAufstellung != RALVITECProtocol.RALVITEC_GNSS_GERAETEHOEHEHANDLING_BODENPUNKT)) // nur Bodenpunkte
                {
                    obMessung.oKeineMessung = true;
                    oMessen = false;
                }
                else
                    oMessen = true;

                // Epochen zählen
                IEpochObservation obEpochObservation;
                // When the receiver reports its own epoch count, it does the averaging itself: the
                // mode switches to maEpochen, local averaging is skipped and the receiver's count,
                // coordinates and precisions are copied over.
                if (obObservationen.HasObservation<IEpochObservation>(ObservationType.Epoch))
                {
                    obEpochObservation = obObservationen.GetObservation<IEpochObservation>(ObservationType.Epoch);
                    GNSSMittelungsart = BTSIGNSSMittelungsart.maEpochen;
                    oMessen = false;
                    obMessung.uiMessungen = (uint)obEpochObservation.Epoch;
                    obMessung.dBreite = obMessungL1.dBreite;
                    obMessung.dLaenge = obMessungL1.dLaenge;
                    obMessung.dHoehe = obMessungL1.dHoehe;
                    obMessung.dQB = obMessungL1.dQB;
                    obMessung.dQL = obMessungL1.dQL;
                    obMessung.dQP = obMessungL1.dQP;
                    obMessung.dQH = obMessungL1.dQH;
                }
                else
                {
                    // A change in motion mode is resolved here. From maUnbekannt the new mode is
                    // adopted. From maEpochen or either static mode, epochs stop being added. From
                    // roving to a static mode, averaging restarts at this epoch. When the mode is
                    // unchanged, oMessen keeps its value.
                    if (GNSSMittelungsart != enumMittelungsartLokal)
                    {
                        switch (GNSSMittelungsart)
                        {
                            case BTSIGNSSMittelungsart.maUnbekannt:
                                GNSSMittelungsart = enumMittelungsartLokal;
                                break;

                            case BTSIGNSSMittelungsart.maEpochen:
                            case BTSIGNSSMittelungsart.maStatisch:
                            case BTSIGNSSMittelungsart.maPoletipStatisch:
                                oMessen = false;
                                break;

                            case BTSIGNSSMittelungsart.maRoving:
                                switch (enumMittelungsartLokal)
                                {
                                    case BTSIGNSSMittelungsart.maStatisch:
                                    case BTSIGNSSMittelungsart.maPoletipStatisch:
                                        GNSSMittelungsart = enumMittelungsartLokal; // Statisch

                                        // Switching from roving to static discards the roving
                                        // samples. It resets the count, the start time, the
                                        // averaging objects and the precision and DOP baselines to
                                        // this epoch's values.
                                        obMessung.uiMessungen = 0;
                                        obMessung.tUTCBeginn = obMessungL1.tUTCBeginn;
                                        obMittelwertBreite.Clear();
                                        obMittelwertLaenge.Clear();
                                        obMittelwertHoehe.Clear();
                                        obMessung.dQB = obMessungL1.dQB;
                                        obMessung.dQL = obMessungL1.dQL;
                                        obMessung.dQP = obMessungL1.dQP;
                                        obMessung.dQH = obMessungL1.dQH;
                                        obMessung.dHDOP = obMessungL1.dHDOP;
                                        obMessung.dVDOP = obMessungL1.dVDOP;
                                        obMessung.dTDOP = obMessungL1.dTDOP;
                                        obMessung.dPDOP = obMessungL1.dPDOP;
                                        obMessung.dGDOP = obMessungL1.dGDOP;
                                        break;
                                    default:
                                        oMessen = false;
                                        break;
                                }
                                break;
                        }
                    }
                }

                if (oMessen)
                {
                    // In static mode the precisions come from the spread of the averaged values.
                    // The horizontal value combines north and east; for example, 0.003 and 0.004
                    // give dQP = 0.005.
                    if (GNSSMittelungsart == BTSIGNSSMittelungsart.maStatisch)
                    {
                        obMessung.uiMessungen += obMessungL1.uiMessungen;
                        // The weight argument goes through Abweichung, so a NaN or very large
                        // precision is entered as 99 instead of breaking the average.
                        obMittelwertBreite.Add(obMessungL1.dBreite, Abweichung(obMessungL1.dQP));
                        obMittelwertLaenge.Add(obMessungL1.dLaenge, Abweichung(obMessungL1.dQP));
                        obMittelwertHoehe.Add(obMessungL1.dHoehe, Abweichung(obMessungL1.dQH));

                        obMessung.dBreite = obMittelwertBreite.Mittelwert;
                        obMessung.dLaenge = obMittelwertLaenge.Mittelwert;
                        obMessung.dHoehe = obMittelwertHoehe.Mittelwert;
                        obMessung.dQB = obMittelwertBreite.Abweichung;
                        obMessung.dQL = obMittelwertLaenge.Abweichung;
                        obMessung.dQP = Math.Sqrt(obMessung.dQB * obMessung.dQB + obMessung.dQL * obMessung.dQL);
                        obMessung.dQH = obMittelwertHoehe.Abweichung;
                    }
                    else
                    {
                        // Roving and pole-tip averaging also average the coordinates, but each
                        // precision keeps the worst value seen in any epoch instead of a spread.
                        obMessung.uiMessungen += obMessungL1.uiMessungen;
                        obMittelwertBreite.Add(obMessungL1.dBreite, Abweichung(obMessungL1.dQP));
                        obMittelwertLaenge.Add(obMessungL1.dLaenge, Abweichung(obMessungL1.dQP));
                        obMittelwertHoehe.Add(obMessungL1.dHoehe, Abweichung(obMessungL1.dQH));

                        obMessung.dBreite = obMittelwertBreite.Mittelwert;
                        obMessung.dLaenge = obMittelwertLaenge.Mittelwert;
                        obMessung.dHoehe = obMittelwertHoehe.Mittelwert;
                        obMessung.dQB = Math.Max(obMessungL1.dQB, obMessung.dQB);
                        obMessung.dQL = Math.Max(obMessungL1.dQL, obMessung.dQL);
                        obMessung.dQP = Math.Max(obMessungL1.dQP, obMessung.dQP);
                        obMessung.dQH = Math.Max(obMessungL1.dQH, obMessung.dQH);
                    }
                }
                obMessung.tUTCEnde = obMessungL1.tUTCEnde;
                // The interval spreads the elapsed time over the gaps between samples. For
                // example, 10 measurements from 10:00:00 to 10:00:09 give 9 s / 9 = 1 s. With one
                // measurement or none it stays 1, which avoids dividing by zero.
                if (obMessung.uiMessungen > 1)
                {
                    TimeSpan obZeitspanne;
                    obZeitspanne = obMessung.tUTCEnde - obMessung.tUTCBeginn;
                    obMessung.dMessintervall = obZeitspanne.TotalSeconds / (obMessung.uiMessungen - 1);
                }
                else
                    obMessung.dMessintervall = 1;

                // dQ3D is NaN whenever either of its parts is NaN.
                if (Double.IsNaN(obMessung.dQP) || Double.IsNaN(obMessung.dQH))
                    obMessung.dQ3D = Double.NaN;
                else
                    obMessung.dQ3D = Math.Sqrt(obMessung.dQP * obMessung.dQP + obMessung.dQH * obMessung.dQH);

                // Each DOP keeps the worse of the accumulated and current values, and a value
                // missing on one side does not erase the other.
                obMessung.dHDOP = MaxDOP(obMessung.dHDOP, obMessungL1.dHDOP);
                obMessung.dVDOP = MaxDOP(obMessung.dVDOP, obMessungL1.dVDOP);
                obMessung.dTDOP = MaxDOP(obMessung.dTDOP, obMessungL1.dTDOP);
                obMessung.dPDOP = MaxDOP(obMessung.dPDOP, obMessungL1.dPDOP);
                obMessung.dGDOP = MaxDOP(obMessung.dGDOP, obMessungL1.dGDOP);

                obMessung.uiReferenzstationID = obMessungL1.uiReferenzstationID;
                obMessung.dUndulation = obMessungL1.dUndulation;
            }

            RALVITECMessageBlockWrite MessageResult;
            // While measuring, the block is sized for two structs and holds the current epoch
            // followed by the accumulated measurement. Otherwise it holds only the current epoch.
            if (oGNSSMessung && obMessung != null)
            {
                MessageResult = new RALVITECMessageBlockWrite(GNSSMessungStruct.DataLength(true));
                obMessungL1.Write(MessageResult);
                obMessung.Write(MessageResult);
            }
            else
            {
                MessageResult = new RALVITECMessageBlockWrite(GNSSMessungStruct.DataLength(false));
                obMessungL1.Write(MessageResult);
            }

            this.DoEventMessage(MSG_RALVITEC_EVENT_GNSS_POSITION, MessageResult);
        }

        private void GNSSBubble_ElectronicBubbleStateChanged(object sender, ElectronicBubbleStateChangedEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            // An Unknown bubble state sends nothing.
            if (obEventArgs.ElectronicBubbleState == MotionSensorState.Unknown)
                return;

            // Any other state change sends a pair of NaN values under the same event code as the
            // tilt values, so the receiver gets no usable tilt from this message. The block is
            // sized 16 for the two doubles.
            RALVITECMessageBlockWrite MessageResult = new RALVITECMessageBlockWrite(16);

            MessageResult.DoubleSet(Double.NaN);
            MessageResult.DoubleSet(Double.NaN);

            this.DoEventMessage(MSG_RALVITEC_EVENT_GNSS_LIBELLE, MessageResult);
        }

        private void GNSSBubble_TiltValuesChanged(object sender, TiltValuesChangedEventArgs obEventArgs)
        {
            if (obEventArgs == null)
                return;

            RALVITECMessageBlockWrite MessageResult = new RALVITECMessageBlockWrite(16);

            // Y is written before X, so the receiver reads the pair in that order.
            MessageResult.DoubleSet(obEventArgs.TiltValues.Y);
            MessageResult.DoubleSet(obEventArgs.TiltValues.X);

            this.DoEventMessage(MSG_RALVITEC_EVENT_GNSS_LIBELLE, MessageResult);
        }
    }
}
