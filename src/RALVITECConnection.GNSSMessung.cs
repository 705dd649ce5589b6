/*
 * Starts and stops GNSS measurements, calibrations and RTK correction links on the connected
 * receiver, on request from incoming message blocks. Each request handler reads its arguments from
 * a RALVITECMessageBlockRead and writes a single Boolean answer into a RALVITECMessageBlockWrite.
 * Receiver calls all follow one pattern: a Begin call, then a DoMessageLoop wait until the
 * IAsyncResult completes, then the matching End call. A Begin or End exception goes to
 * DoMessageException and turns the answer false instead of escaping. The handlers share state with
 * the rest of the partial class: the receiver interface fields, the measurement flag oGNSSMessung,
 * and the calibration fields that are set during a run and cleared after it.
 */
using System;
using System.Collections.Generic;

namespace RALVITEC
{
public partial class RALVITECConnection
    {

    #region GNSS-Funktionen

    /// <summary>
    /// Runs one calibration and answers true only if it finished. Bias calibration is used whenever
    /// the receiver offers it. Otherwise the two-step magnetometer calibration and alignment run,
    /// but only if the receiver offers both. If it offers neither, no calibration runs and the
    /// answer is false. If obSensor or obGNSSCalibration is null, the method returns before writing
    /// anything into obResult.
    /// </summary>
    private void GNSSSchraegmessungKalibrieren(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
      // Becomes true only when an EndRunCalibration call returns without throwing. In the
      // magnetometer branch, both steps must succeed.
      Boolean mbKalibriert = false;

      // These early returns skip obResult.Length and BooleanSet, so the caller gets an empty
      // result block rather than a false answer.
      if (obSensor == null)
          return;
      if (obGNSSCalibration == null)
          return;

      if (obGNSSCalibration.HasCalibration(Trimble.Ssi.Interfaces.Gnss.Calibration.CalibrationTypeGNSS.BiasCalibration))
        {

        Trimble.Ssi.Interfaces.Gnss.Calibration.BiasCalibration obBiasCalibration;

        obBiasCalibration = obGNSSCalibration.GetCalibration<Trimble.Ssi.Interfaces.Gnss.Calibration.BiasCalibration>(Trimble.Ssi.Interfaces.Gnss.Calibration.CalibrationTypeGNSS.BiasCalibration);
        // The step handlers are attached before BeginRunCalibration, so no step change is missed.
        // They are detached again after the run, so a later calibration does not trigger them
        // twice.
        obBiasCalibration.CalibrationStepChanged += GNSSCalibrationStepChanged;
        obBiasCalibration.Step1Init.StateChanged += GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step2GyroCalibration.StateChanged += GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step3FaceDown.StateChanged += GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step4FaceUp.StateChanged += GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step5OnRight.StateChanged += GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step6OnLeft.StateChanged += GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step7UpsideDown.StateChanged += GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step8Upright.StateChanged += GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step9Finish.StateChanged += GNSSCalibrationStepStateChanged;
        // Holds one instruction per bias step, in step order from 1 to 9. The list exists only
        // during this run and is set to null afterward.
        obGNSSCalibrationStepText = new List<String>();
        obGNSSCalibrationStepText.Add("Schritt 1" + System.Environment.NewLine + "Initialisierung mit Empfänger in aufrechter Haltung, LED Statusanzeige zu Ihnen zeigend.");
        obGNSSCalibrationStepText.Add("Schritt 2" + System.Environment.NewLine + "Empfänger auf stabiler Unterlage platzieren und gegen Bewegung und Vibrationen sichern, LED Statusanzeige zu Ihnen zeigend.");
        obGNSSCalibrationStepText.Add("Schritt 3" + System.Environment.NewLine + "Empfänger mit Antennenradom zu Ihnen, LED Statusanzeige nach unten zeigend.");
        obGNSSCalibrationStepText.Add("Schritt 4" + System.Environment.NewLine + "Empfänger mit Schnellverschluss zu Ihnen, LED Statusanzeige nach oben zeigend.");
        obGNSSCalibrationStepText.Add("Schritt 5" + System.Environment.NewLine + "Empfänger mit Antennenradom nach links, Batterieklappe nach oben, LED Statusanzeige zu Ihnen zeigend.");
        obGNSSCalibrationStepText.Add("Schritt 6" + System.Environment.NewLine + "Empfänger mit Antennenradom nach rechts, Batterieklappe nach unten, LED Statusanzeige zu Ihnen zeigend.");
        obGNSSCalibrationStepText.Add("Schritt 7" + System.Environment.NewLine + "Empfänger mit Antennenradom nach unten, LED Statusanzeige zu Ihnen zeigend.");
        obGNSSCalibrationStepText.Add("Schritt 8" + System.Environment.NewLine + "Empfänger in aufrechter Haltung, LED Statusanzeige zu Ihnen zeigend.");
        obGNSSCalibrationStepText.Add("Schritt 9" + System.Environment.NewLine + "Abschluss mit Empfänger in aufrechter Haltung, LED Statusanzeige zu Ihnen zeigend.");
        // Clears the shared step field before the run starts, so no step from an earlier
        // calibration is still set.
        obGNSSCalibrationStep = null;
        try
          {
          // If BeginRunCalibration throws, the result stays null. The wait loop and
          // EndRunCalibration are then skipped, and the answer stays false.
          obGNSSCalibrationResult = obBiasCalibration.BeginRunCalibration(null);
          }
        catch ( Exception e ) 
          {
          DoMessageException(e);
          obGNSSCalibrationResult = null;
          }
        // The caller blocks here, but DoMessageLoop keeps running between checks until the
        // receiver reports completion.
        while ((obBiasCalibration != null) && (obGNSSCalibrationResult != null) && (!obGNSSCalibrationResult.IsCompleted))
          DoMessageLoop();
        if ((obBiasCalibration != null) && (obGNSSCalibrationResult != null))
          {
          try
            {
            // EndRunCalibration surfaces any error from the run. Only a return without an
            // exception counts as calibrated.
            obBiasCalibration.EndRunCalibration(obGNSSCalibrationResult);
            mbKalibriert = true;
            }
          catch (Exception e)
            {
            DoMessageException(e);
            obGNSSCalibrationResult = null;
            }
          }
        // All three shared calibration fields are cleared after every run, whether it succeeded or
        // failed.
        obGNSSCalibrationStep = null;
        obGNSSCalibrationResult = null;
        obGNSSCalibrationStepText = null;
        obBiasCalibration.CalibrationStepChanged -= GNSSCalibrationStepChanged;
        obBiasCalibration.Step1Init.StateChanged -= GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step2GyroCalibration.StateChanged -= GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step3FaceDown.StateChanged -= GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step4FaceUp.StateChanged -= GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step5OnRight.StateChanged -= GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step6OnLeft.StateChanged -= GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step7UpsideDown.StateChanged -= GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step8Upright.StateChanged -= GNSSCalibrationStepStateChanged;
        obBiasCalibration.Step9Finish.StateChanged -= GNSSCalibrationStepStateChanged;
        }
      else
        if (
            (obGNSSCalibration.HasCalibration(Trimble.Ssi.Interfaces.Calibration.CalibrationType.MagnetometerCalibration)) &&
            (obGNSSCalibration.HasCalibration(Trimble.Ssi.Interfaces.Calibration.CalibrationType.MagnetometerAlignment))
            )
          {

          //	Set up the Magnetometer Calibration and Alignment steps.
          obGNSSCalibrationStepText = new List<String>();
          // Step 1 is the three-axis magnetometer calibration and step 2 is the orientation
          // alignment. They run one after the other on the same shared fields, with the
          // instruction list reused between them.
          Trimble.Ssi.Interfaces.Calibration.MagnetometerCalibration obMagnetometerCalibration = obGNSSCalibration.GetCalibration<Trimble.Ssi.Interfaces.Calibration.MagnetometerCalibration>(Trimble.Ssi.Interfaces.Calibration.CalibrationType.MagnetometerCalibration);
          Trimble.Ssi.Interfaces.Calibration.MagnetometerAlignment obMagnetometerAlignment = obGNSSCalibration.GetCalibration<Trimble.Ssi.Interfaces.Calibration.MagnetometerAlignment>(Trimble.Ssi.Interfaces.Calibration.CalibrationType.MagnetometerAlignment);

          // Handlers go on both calibration objects now and come off both at the end, so events
          // from either step reach the same two handlers.
          obMagnetometerCalibration.CalibrationStepChanged += GNSSCalibrationStepChanged;
          obMagnetometerCalibration.Step1Rotate3D.StateChanged += GNSSCalibrationStepStateChanged;
          obMagnetometerAlignment.CalibrationStepChanged += GNSSCalibrationStepChanged;
          obMagnetometerAlignment.Step1Rotate.StateChanged += GNSSCalibrationStepStateChanged;
          // During step 1 the list holds only the step 1 instruction. It is cleared and refilled
          // before step 2.
          obGNSSCalibrationStepText.Add("Schritt 1" + System.Environment.NewLine + "Der Empfänger muss rotiert werden.");

          //	Execute the Step 1 - 3-Axis Magnetometer Calibration just like the Bias Calibration.
          obGNSSCalibrationStep = null;
          try
            {
            // Step 1 uses the same Begin, wait and End sequence as the bias calibration. A failure
            // here does not stop step 2 from running.
            obGNSSCalibrationResult = obMagnetometerCalibration.BeginRunCalibration(null);
            }
          catch (Exception e)
            {
            DoMessageException(e);
            obGNSSCalibrationResult = null;
            }
          while ((obMagnetometerCalibration != null) && (obGNSSCalibrationResult != null) && (!obGNSSCalibrationResult.IsCompleted))
            DoMessageLoop();
          if ((obMagnetometerCalibration != null) && (obGNSSCalibrationResult != null))
            {
            try
              {
              obMagnetometerCalibration.EndRunCalibration(obGNSSCalibrationResult);
              mbKalibriert = true;
              }
            catch (Exception e)
              {
              DoMessageException(e);
              obGNSSCalibrationResult = null;
              }
            }
          obGNSSCalibrationStep = null;
          obGNSSCalibrationResult = null;
          // Clear keeps the same list instance for step 2. Only the final cleanup sets the field
          // to null.
          obGNSSCalibrationStepText.Clear();
          obGNSSCalibrationStepText.Add("Schritt 2" + System.Environment.NewLine + "Der Empfänger muss langsam im Uhrzeigersinn um die Stehachse rotiert werden.");

          //	Execute Step 2 - Magnetometer Orientation Alignment
          Boolean mbSchritt1 = mbKalibriert;
          // The step 1 result is saved before this reset. That lets step 2 start with a false
          // answer and restore the step 1 result only if it succeeds itself.
          mbKalibriert = false;
          try
            {
            obGNSSCalibrationResult = obMagnetometerAlignment.BeginRunCalibration(null);
            }
          catch (Exception e)
            {
            DoMessageException(e);
            obGNSSCalibrationResult = null;
            }
          while ((obMagnetometerAlignment != null) && (obGNSSCalibrationResult != null) && (!obGNSSCalibrationResult.IsCompleted))
            DoMessageLoop();
          if ((obMagnetometerAlignment != null) && (obGNSSCalibrationResult != null))
            {
            try
              {
              obMagnetometerAlignment.EndRunCalibration(obGNSSCalibrationResult);
              // The answer is true only when both steps succeed. For example, if step 1 threw but
              // step 2 finished, mbSchritt1 is false, so the answer stays false.
              mbKalibriert = mbSchritt1;
              }
            catch (Exception e)
              {
              DoMessageException(e);
              obGNSSCalibrationResult = null;
              }
            }
          // Shared fields are cleared and handlers detached here, the same as in the bias branch.
          obGNSSCalibrationStep = null;
          obGNSSCalibrationResult = null;
          obGNSSCalibrationStepText = null;
          obMagnetometerCalibration.CalibrationStepChanged -= GNSSCalibrationStepChanged;
          obMagnetometerCalibration.Step1Rotate3D.StateChanged -= GNSSCalibrationStepStateChanged;
          obMagnetometerAlignment.CalibrationStepChanged -= GNSSCalibrationStepChanged;
          obMagnetometerAlignment.Step1Rotate.StateChanged -= GNSSCalibrationStepStateChanged;
          }

      // The answer block always holds exactly one Boolean, on every path that gets past the early
      // null checks.
      obResult.Length(1);
      obResult.BooleanSet(mbKalibriert);
      }

    /// <summary>
    /// Starts or stops a measurement depending on the first Boolean argument, and answers whether
    /// the requested change went through. A start request is ignored while oGNSSMessung is already
    /// true, and a stop request is ignored while it is false. Either case answers false. If
    /// obSensor or obGNSSPosition is null, the method returns without writing obResult.
    /// </summary>
    private void GNSSMessung(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
      Boolean lbMessungStart, lbAntwort, lbInitalisiert;
      System.IAsyncResult obGNSSResult;

      if (obSensor == null)
        return;
      if (obGNSSPosition == null)
        return;

      // Stays false unless an End call on the chosen path succeeds.
      lbAntwort = false;

      // The return value of BooleanGet is not checked. If the read fails, the value the out
      // parameter holds decides between start and stop.
      obArgs.BooleanGet(out lbMessungStart);
      if (lbMessungStart)
        {

        if (!oGNSSMessung)
          {

          // Each new start clears the previous measurement object, the averaging mode and the
          // maximum horizontal distance, so nothing carries over from the last measurement.
          obMessung = null;
          GNSSMittelungsart = BTSIGNSSMittelungsart.maUnbekannt;
          dGNSSMessungStreckeHorizontalMax = 0;

          // A ground-point measurement with inertial navigation may only start once navigation is
          // initialized and the IMU reports Stable. Any exception while querying counts as not
          // initialized. Without ground-point mode, or without the inertial interface, no check is
          // needed.
          if (oGNSSBodenpunkt && ( obGNSSInertialNavigation != null ))
            {
            try
              {
              lbInitalisiert = (obGNSSInertialNavigation.GetInertialNavigationMode() == Trimble.Ssi.Interfaces.Gnss.InertialNavigation.InertialNavigationMode.Initialized) &&
                               (obGNSSInertialNavigation.ImuState == Trimble.Ssi.Interfaces.Gnss.MotionSensorState.Stable);
              }
            catch
              {
              lbInitalisiert = false;
              }
            }
          else
            lbInitalisiert = true;
          // If the inertial check fails, no positioning call is made and the answer is false.
          if (lbInitalisiert)
            {
            try
              {
              // Any running positioning is stopped first. An error here is only reported and does
              // not stop the new start from being tried.
              obGNSSResult = obGNSSPosition.BeginStopPositioning(null, null);
              }
            catch (Exception e)
              {
              DoMessageException(e);
              obGNSSResult = null;
              }
            // The field is checked again on every pass. If it becomes null while messages are
            // processed, the wait ends and EndStopPositioning is skipped.
            while ((obGNSSPosition != null) && (obGNSSResult != null) && (!obGNSSResult.IsCompleted))
              DoMessageLoop();
            if ((obGNSSPosition != null) && (obGNSSResult != null))
              {
              try
                {
                obGNSSPosition.EndStopPositioning(obGNSSResult);
                }
              catch (Exception e)
                {
                DoMessageException(e);
                }
              }

            // Three start modes follow. Ground point with inertial navigation starts positioning
            // with BeginOccupation. Ground point without inertial navigation uses the
            // tilted-measurement interface. No ground point starts positioning with BeginSurvey.
            if (oGNSSBodenpunkt)
              {
              if (obGNSSInertialNavigation != null)
                {
                try
                  {
                  // oGNSSMessung is set only after EndStartPositioning returns. A failed start
                  // therefore leaves the flag false, and a later start request can try again.
                  obGNSSResult = obGNSSPosition.BeginStartPositioning(GNSSPositioningSettingsCreate(Trimble.Ssi.Interfaces.Gnss.Positioning.MotionState.BeginOccupation), null, null);
                  }
                catch (Exception e)
                  {
                  DoMessageException(e);
                  obGNSSResult = null;
                  }
                while ((obGNSSPosition != null) && (obGNSSResult != null) && (!obGNSSResult.IsCompleted))
                  DoMessageLoop();
                if ((obGNSSPosition != null) && (obGNSSResult != null))
                  {
                  try
                    {
                    obGNSSPosition.EndStartPositioning(obGNSSResult);
                    oGNSSMessung = true;
                    lbAntwort = true;
                    }
                  catch (Exception e)
                    {
                    DoMessageException(e);
                    }
                  }
                }
              else
                if (obGNSSTiltedMeasurement != null)
                  {
                  try
                    {
                    // This path is used for a ground point when the inertial interface is absent
                    // but tilted measurement is present. If both are absent, the answer is false
                    // and nothing is started.
                    obGNSSResult = obGNSSTiltedMeasurement.BeginStartPositioning(null, null);
                    }
                  catch (Exception e)
                    {
                    DoMessageException(e);
                    obGNSSResult = null;
                    }
                  while ((obGNSSTiltedMeasurement != null) && (obGNSSResult != null) && (!obGNSSResult.IsCompleted))
                    DoMessageLoop();
                  if ((obGNSSTiltedMeasurement != null) && (obGNSSResult != null))
                    {
                    try
                      {
                      obGNSSTiltedMeasurement.EndStartPositioning(obGNSSResult);
                      oGNSSMessung = true;
                      lbAntwort = true;
                      }
                    catch (Exception e)
                      {
                      DoMessageException(e);
                      }
                    }
                  }
                else
                  lbAntwort = false;

              }
            else
              {
              try
                {
                // This is the ordinary survey start, used when no ground point is requested. It
                // sets the flag and the answer the same way the other two start paths do.
                obGNSSResult = obGNSSPosition.BeginStartPositioning(GNSSPositioningSettingsCreate(Trimble.Ssi.Interfaces.Gnss.Positioning.MotionState.BeginSurvey), null, null);
                }
              catch (Exception e)
                {
                DoMessageException(e);
                obGNSSResult = null;
                }
              while ((obGNSSPosition != null) && (obGNSSResult != null) && (!obGNSSResult.IsCompleted))
                DoMessageLoop();
              if ((obGNSSPosition != null) && (obGNSSResult != null))
                {
                try
                  {
                  obGNSSPosition.EndStartPositioning(obGNSSResult);
                  oGNSSMessung = true;
                  lbAntwort = true;
                  }
                catch (Exception e)
                  {
                  DoMessageException(e);
                  }
                }
              }
            }
          }
        }
      else
        {
        // A stop request does anything only while a measurement is marked as running.
        if (oGNSSMessung)
          {

          // The flag and the averaging values are reset before the stop calls. The measurement
          // counts as ended even if a stop call then fails.
          oGNSSMessung = false;
          GNSSMittelungsart = BTSIGNSSMittelungsart.maUnbekannt;
          dGNSSMessungStreckeHorizontalMax = 0;

          // The stop call mirrors the start choice. A ground-point measurement without inertial
          // navigation but with tilted measurement is stopped through that interface, and every
          // other case stops ordinary positioning. The answer reflects only this stop.
          if (oGNSSBodenpunkt && (obGNSSInertialNavigation == null) && (obGNSSTiltedMeasurement != null))
            {
            try
              {
              obGNSSResult = obGNSSTiltedMeasurement.BeginStopPositioning(null, null);
              }
            catch (Exception e)
              {
              DoMessageException(e);
              obGNSSResult = null;
              }
            while ((obGNSSTiltedMeasurement != null) && (obGNSSResult != null) && (!obGNSSResult.IsCompleted))
              DoMessageLoop();
            if ((obGNSSTiltedMeasurement != null) && (obGNSSResult != null))
              {
              try
                {
                obGNSSTiltedMeasurement.EndStopPositioning(obGNSSResult);
                lbAntwort = true;
                }
              catch (Exception e)
                {
                DoMessageException(e);
                }
              }
            }
          else
            {
            try
              {
              // A failure here is reported and leaves the answer false. The Idle restart below
              // still runs.
              obGNSSResult = obGNSSPosition.BeginStopPositioning(null, null);
              }
            catch (Exception e)
              {
              DoMessageException(e);
              obGNSSResult = null;
              }
            while ((obGNSSPosition != null) && (obGNSSResult != null) && (!obGNSSResult.IsCompleted))
              DoMessageLoop();
            if ((obGNSSPosition != null) && (obGNSSResult != null))
              {
              try
                {
                obGNSSPosition.EndStopPositioning(obGNSSResult);
                lbAntwort = true;
                }
              catch (Exception e)
                {
                DoMessageException(e);
                }
              }
            }

          try
            {
            // After every stop, positioning is restarted in the Idle motion state. An error here
            // is reported but does not change the answer.
            obGNSSResult = obGNSSPosition.BeginStartPositioning(GNSSPositioningSettingsCreate(Trimble.Ssi.Interfaces.Gnss.Positioning.MotionState.Idle), null, null);
            }
          catch (Exception e)
            {
            DoMessageException(e);
            obGNSSResult = null;
            }
          while ((obGNSSPosition != null) && (obGNSSResult != null) && (!obGNSSResult.IsCompleted))
            DoMessageLoop();
          if ((obGNSSPosition != null) && (obGNSSResult != null))
            {
            try
              {
              obGNSSPosition.EndStartPositioning(obGNSSResult);
              }
            catch ( Exception e )
              {
              // Fehler auswerten und ausgeben
              DoMessageException(e);
              }
            }

          }
        }

      // The caller gets one Boolean that says whether the requested start or stop succeeded.
      obResult.Length(1);
      obResult.BooleanSet(lbAntwort);
      }

    /// <summary>
    /// Maps a numeric data format code to a correction format. For example, 1 gives Rtcm2, 2 gives
    /// Rtcm3, and 3 gives Cmr.
    /// </summary>
    private Trimble.Ssi.Interfaces.Gnss.Rtk.CorrectionDataFormat GNSSMapDatenformat(UInt32 uiDatenformat)
      {
      switch (uiDatenformat)
        {
        case 1:
          return Trimble.Ssi.Interfaces.Gnss.Rtk.CorrectionDataFormat.Rtcm2;
        case 2:
          return Trimble.Ssi.Interfaces.Gnss.Rtk.CorrectionDataFormat.Rtcm3;
        case 3:
          return Trimble.Ssi.Interfaces.Gnss.Rtk.CorrectionDataFormat.Cmr;
        // Every unknown code, 0 included, falls back to Cmr instead of raising an error.
        default:
          return Trimble.Ssi.Interfaces.Gnss.Rtk.CorrectionDataFormat.Cmr;
        }
      }

    /// <summary>
    /// Connects or disconnects the RTK correction link, and answers whether the survey start or end
    /// call succeeded. The arguments are read in a fixed order: the Boolean, the source code, the
    /// link fields, then the data source fields. If obSensor or obGNSSRTK is null, the method
    /// returns without writing obResult.
    /// </summary>
    private void GNSSRTKVerbindung(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
      Boolean lbVerbinden, lbAntwort = false;
      System.IAsyncResult obGNSSResult;

      if (obSensor == null)
        return;
      if (obGNSSRTK == null)
        return;

      // If the Boolean cannot be read, or if it reads false, the method takes the disconnect
      // branch. Only a true value that was read successfully connects.
      if (obArgs.BooleanGet(out lbVerbinden) && (lbVerbinden != false))
        {

        UInt32 uiKorrekturquelle;
        // If the source code is missing, nothing is configured or started, and the answer stays
        // false.
        if (obArgs.UnsignedIntegerGet(out uiKorrekturquelle))
          {
          // With undulation enabled, the geoid undulation option is switched on before the survey
          // starts. A failure here is only reported and does not affect the answer.
          if (oGNSSUndulation && (obGNSSOptionCode != null))
            {
            try
              {
              obGNSSResult = obGNSSOptionCode.BeginInstallOptionCode("RtcmOnlineGeoidUndulation,On", null, null);
              }
            catch (Exception e)
              {
              DoMessageException(e);
              obGNSSResult = null;
              }
            while ((obGNSSOptionCode != null) && (obGNSSResult != null) && (!obGNSSResult.IsCompleted))
              DoMessageLoop();
            if ((obGNSSOptionCode != null) && (obGNSSResult != null))
              {
              try
                {
                obGNSSOptionCode.EndInstallOptionCode(obGNSSResult);
                }
              catch (Exception e)
                {
                DoMessageException(e);
                }
              }
            }

          // Both objects stay null for an unknown source code, or when a needed string argument is
          // missing. They are then passed as null into SurveySettings.
          Trimble.Ssi.Interfaces.Gnss.Rtk.ILinkParameter obLinkParameter = null;
          Trimble.Ssi.Interfaces.Gnss.Rtk.ICorrectionDataSource obCorrentionDataSource = null;
          // The first switch consumes the link fields from the arguments. The second switch then
          // reads the data source fields that follow them. For source 2, for example, the order is
          // PIN, APN, user and password, followed by data format, server, port, mount point, user
          // and password.
          switch (uiKorrekturquelle)
            {
            case 1:
              {
              // Modem (intern)

              String msPin;

              if (obArgs.StringGet(out msPin))
                {
                Trimble.Ssi.Interfaces.Gnss.Rtk.ILinkParameterInternalModemSettings obModemSettings;

                // The created link parameter is cast with as. If it is not of the expected
                // settings type, the variable is null before Pin is assigned.
                obModemSettings = obGNSSRTK.CreateLinkParameter(Trimble.Ssi.Interfaces.Gnss.Rtk.LinkParameterType.InternalGsm) as Trimble.Ssi.Interfaces.Gnss.Rtk.ILinkParameterInternalModemSettings;
                obModemSettings.Pin = msPin;
                obLinkParameter = obModemSettings;
                }
              break;
              }
            case 2:
              {
              // Modem (intern, NTRIP)

              String msPin, msAPN, msBenutzer, msPasswort;

              // All four strings must be read for the internet settings to be built. If any read
              // fails, the link parameter stays null.
              if (
                  (obArgs.StringGet(out msPin)) &&
                  (obArgs.StringGet(out msAPN)) &&
                  (obArgs.StringGet(out msBenutzer)) &&
                  (obArgs.StringGet(out msPasswort))
                 )
                {
                Trimble.Ssi.Interfaces.Gnss.Rtk.ILinkParameterInternalInternetSettings obInternetSettings;

                obInternetSettings = obGNSSRTK.CreateLinkParameter(Trimble.Ssi.Interfaces.Gnss.Rtk.LinkParameterType.InternalLan) as Trimble.Ssi.Interfaces.Gnss.Rtk.ILinkParameterInternalInternetSettings;
                obInternetSettings.Pin = msPin;
                obInternetSettings.APN = msAPN;
                obInternetSettings.User = msBenutzer;
                obInternetSettings.Password = msPasswort;
                obLinkParameter = obInternetSettings;
                }
              break;
              }
            // Source 3 uses an IP link that needs no further fields. It reads no arguments here
            // and moves straight to the NTRIP fields.
            case 3:
              {
              // Internet
              obLinkParameter = obGNSSRTK.CreateLinkParameter(Trimble.Ssi.Interfaces.Gnss.Rtk.LinkParameterType.Ip);
              break;
              }
            }

          switch (uiKorrekturquelle)
            {
            case 1:
              {
              // Base (intern)

              String msRufnummer, msInitString, msVerbindungsString;
              UInt32 uiDatenformat;

              // Source 1 reads dial-in number, init string, connect string and data format, in
              // that order, after the PIN.
              if (
                  (obArgs.StringGet(out msRufnummer)) &&
                  (obArgs.StringGet(out msInitString)) &&
                  (obArgs.StringGet(out msVerbindungsString)) &&
                  (obArgs.UnsignedIntegerGet(out uiDatenformat))
                 )
                {
                Trimble.Ssi.Interfaces.Gnss.Rtk.ICorrectionDataSourceGSMInternalSettings obDataSource;

                obDataSource = obGNSSRTK.CreateCorrectionDataSource(Trimble.Ssi.Interfaces.Gnss.Rtk.CorrectionDataSourceType.GprsDataCall) as Trimble.Ssi.Interfaces.Gnss.Rtk.ICorrectionDataSourceGSMInternalSettings;
                // This handler is attached to a new data source object on every connect.
                obDataSource.DialInStatusChanged += Gsm_DialInStatusChanged;
                obDataSource.DataFormat = GNSSMapDatenformat(uiDatenformat);
                obDataSource.DialInitCommand = msInitString;
                obDataSource.DialCommand = msVerbindungsString;
                obDataSource.DialInNumber = msRufnummer;
                obCorrentionDataSource = obDataSource;
                }
              break;
              }
            case 2:
            case 3:
              {
              // Base (intern, NTRIP); Base (NTRIP)

              UInt32 uiDatenformat, uiServerPort;
              String msServerName, msMountPoint, msBenutzer, msPasswort;

              // Sources 2 and 3 share the same NTRIP argument layout. Only their link parameter
              // differs.
              if (
                  (obArgs.UnsignedIntegerGet(out uiDatenformat)) &&
                  (obArgs.StringGet(out msServerName)) &&
                  (obArgs.UnsignedIntegerGet(out uiServerPort)) &&
                  (obArgs.StringGet(out msMountPoint)) &&
                  (obArgs.StringGet(out msBenutzer)) &&
                  (obArgs.StringGet(out msPasswort))
                 )
                {
                Trimble.Ssi.Interfaces.Gnss.Rtk.ICorrectionDataSourceNTRIPSettings obDataSource;

                obDataSource = obGNSSRTK.CreateCorrectionDataSource(Trimble.Ssi.Interfaces.Gnss.Rtk.CorrectionDataSourceType.Ntrip) as Trimble.Ssi.Interfaces.Gnss.Rtk.ICorrectionDataSourceNTRIPSettings;
                obDataSource.ConnectionStatusChanged += Ntrip_ConnectionStatusChanged;
                obDataSource.DataFormat = GNSSMapDatenformat(uiDatenformat);
                obDataSource.ServerAddress = msServerName;
                // The unsigned port is cast to Int32. Under default unchecked arithmetic, a value
                // above 2147483647 wraps to a negative number.
                obDataSource.ServerPort = (Int32)uiServerPort;
                obDataSource.MountPoint = msMountPoint;
                obDataSource.User = msBenutzer;
                obDataSource.Password = msPasswort;
                obCorrentionDataSource = obDataSource;
                }
              break;
              }
            }

          Trimble.Ssi.Interfaces.Gnss.Rtk.SurveySettings obSurveySettings;

          // The survey starts with whatever link and data source were built, including null values
          // when arguments were missing.
          obSurveySettings = new Trimble.Ssi.Interfaces.Gnss.Rtk.SurveySettings(obLinkParameter, obCorrentionDataSource);
          try
            {
            // The result is kept in the field obGNSSRTKResult. It is set to null again once the
            // start attempt is over.
            obGNSSRTKResult = obGNSSRTK.BeginStartSurvey(obSurveySettings, null, null);
            }
          catch (Exception e)
            {
            DoMessageException(e);
            obGNSSRTKResult = null;
            }
          while ((obGNSSRTK != null) && (obGNSSRTKResult != null) && (!obGNSSRTKResult.IsCompleted))
            DoMessageLoop();
          if ((obGNSSRTK != null) && (obGNSSRTKResult != null))
            {
            try
              {
              obGNSSRTK.EndStartSurvey(obGNSSRTKResult);
              lbAntwort = true;
              }
            catch (Exception e)
              {
              DoMessageException(e);
              }
            }
          // Clearing the field after the start means the next connect or disconnect does not see a
          // stale result.
          obGNSSRTKResult = null;
          }
        }
      else
        {

        // The disconnect branch ends the survey whether or not a survey is known to be running.
        // The answer reflects only whether EndEndSurvey returned without an exception.
        try
          {
          obGNSSRTKResult = obGNSSRTK.BeginEndSurvey(null, null);
          }
        catch (Exception e)
          {
          DoMessageException(e);
          }
        while ((obGNSSRTK != null) && (obGNSSRTKResult != null) && (!obGNSSRTKResult.IsCompleted))
          DoMessageLoop();
        if ((obGNSSRTK != null) && (obGNSSRTKResult != null))
          {
          try
            {
            obGNSSRTK.EndEndSurvey(obGNSSRTKResult);
            lbAntwort = true;
            }
          catch (Exception e)
            {
            DoMessageException(e);
            }
          }
        // The undulation option is switched off after the survey ends, mirroring the switch-on
        // during connect. Its outcome does not change the answer.
        obGNSSRTKResult = null;

        if (oGNSSUndulation && (obGNSSOptionCode != null))
          {
          try
            {
            obGNSSResult = obGNSSOptionCode.BeginInstallOptionCode("RtcmOnlineGeoidUndulation,Off", null, null);
            }
          catch (Exception e)
            {
            DoMessageException(e);
            obGNSSResult = null;
            }
          while ((obGNSSOptionCode != null) && (obGNSSResult != null) && (!obGNSSResult.IsCompleted))
            DoMessageLoop();
          if ((obGNSSOptionCode != null) && (obGNSSResult != null))
            {
            try
              {
              obGNSSOptionCode.EndInstallOptionCode(obGNSSResult);
              }
            catch (Exception e)
              {
              DoMessageException(e);
              }
            }
          }

        }

      // Exactly one Boolean is written, for both connect and disconnect requests.
      obResult.Length(1);
      obResult.BooleanSet(lbAntwort);
      }
    #endregion

    }

}
