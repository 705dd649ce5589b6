/*
 * Carries out GNSS receiver commands for RALVITECConnection. Each handler reads its arguments from
 * a RALVITECMessageBlockRead, drives the receiver through the Trimble SSI interface fields and
 * writes one boolean into the RALVITECMessageBlockWrite. Every asynchronous SSI call follows the
 * same pattern: call Begin, pump DoMessageLoop until the IAsyncResult completes or the interface
 * field becomes null, then call End, and pass any exception to DoMessageException. GNSSParameter
 * caches offsets and flags in fields that GNSSDatenSenden later reads to set the antenna height
 * and tilt streaming, so what a start does depends on which parameters arrived before it. When the
 * sensor or a required interface field is null, a handler returns without writing any result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Trimble.Ssi;
using Trimble.Ssi.Interfaces;
using Trimble.Ssi.Interfaces.Gnss;
using Trimble.Ssi.Interfaces.Gnss.Antenna;
using Trimble.Ssi.Interfaces.Gnss.ElectronicBubble;
using Trimble.Ssi.Interfaces.Gnss.InertialNavigation;
using Trimble.Ssi.Interfaces.Gnss.Positioning;
using Trimble.Ssi.Interfaces.Gnss.RtkInitialization;
using Trimble.Ssi.Interfaces.Gnss.Satellites;
using Trimble.Ssi.Interfaces.Calibration;

namespace RALVITEC
{
  public partial class RALVITECConnection
  {
    /// <summary>
    /// Reads three doubles, an unsigned elevation mask and six booleans in a fixed order. The
    /// offsets and the bubble and undulation flags are cached on the connection, and the elevation
    /// and constellation choices go to the receiver as one satellite mask. It replies true only
    /// when every argument was read and applying the mask did not throw.
    /// </summary>
    private void GNSSParameter(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
    {
      // Returning here leaves obResult unwritten, so the caller gets no boolean at all. When
      // arguments fail to parse, by contrast, false is written.
      if (obSensor == null)
        return;
      if (obGNSSSatellites == null)
        return;

      double dARPOffset;
      double dVertikaloffset;
      double dSchraegmessung;
      uint uiElevationsmaske;
      bool oHorizontLibelle;
      bool oUndulation;
      bool oTrackGPS;
      bool oTrackGLONASS;
      bool oTrackGalileo;
      bool oTrackBeiDou;
      // Stays false unless every argument parses and the mask call completes without an exception.
      bool oResult = false;

      // The && chain stops at the first failed read, so a short message skips the whole block.
      if (obArgs.DoubleGet(out dARPOffset) &&
        obArgs.DoubleGet(out dVertikaloffset) &&
        obArgs.DoubleGet(out dSchraegmessung) &&
        obArgs.UnsignedIntegerGet(out uiElevationsmaske) &&
        obArgs.BooleanGet(out oHorizontLibelle) &&
        obArgs.BooleanGet(out oUndulation) &&
        obArgs.BooleanGet(out oTrackGPS) &&
        obArgs.BooleanGet(out oTrackGLONASS) &&
        obArgs.BooleanGet(out oTrackGalileo) &&
        obArgs.BooleanGet(out oTrackBeiDou))
      {
        // These values are cached before the receiver is contacted, so they are kept even if
        // applying the mask fails below.
        dGNSSARPOffset = dARPOffset;
        dGNSSVertikaloffset = dVertikaloffset;
        dGNSSStablaengeSchraegmessung = dSchraegmessung;
        oGNSSLibelle = oHorizontLibelle;
        oGNSSUndulation = oUndulation;

        try
        {
          // A mask parameter is created only if the receiver lists its type. Unsupported types are
          // left out of the mask instead of failing the command.
          IEnumerable<SatelliteMaskParameterType> supportedSatelliteMaskParameterTypes = obGNSSSatellites.ListSupportedSatelliteMaskParameterTypes();
          List<ISatelliteMaskParameter> listSatelliteMaskParameter = new List<ISatelliteMaskParameter>();

          if (supportedSatelliteMaskParameterTypes.Contains(SatelliteMaskParameterType.MinElevation))
          {
            // The as-cast gives null if the factory returns another type, and the assignment on
            // the next line would then throw into the catch below.
            ISatelliteMaskParameterMinElevation parameterMinElevation = obGNSSSatellites.CreateSatelliteMaskParameter(SatelliteMaskParameterType.MinElevation) as ISatelliteMaskParameterMinElevation;
            parameterMinElevation.MinElevation = uiElevationsmaske;
            listSatelliteMaskParameter.Add(parameterMinElevation);
          }

          if (supportedSatelliteMaskParameterTypes.Contains(SatelliteMaskParameterType.TrackGps))
          {
            ISatelliteMaskParameterTrackGPS parameterTrackGPS = obGNSSSatellites.CreateSatelliteMaskParameter(SatelliteMaskParameterType.TrackGps) as ISatelliteMaskParameterTrackGPS;
            parameterTrackGPS.TrackGPS = oTrackGPS;
            listSatelliteMaskParameter.Add(parameterTrackGPS);
          }

          if (supportedSatelliteMaskParameterTypes.Contains(SatelliteMaskParameterType.TrackGlonass))
          {
            ISatelliteMaskParameterTrackGlonass parameterTrackGlonass = obGNSSSatellites.CreateSatelliteMaskParameter(SatelliteMaskParameterType.TrackGlonass) as ISatelliteMaskParameterTrackGlonass;
            parameterTrackGlonass.TrackGlonass = oTrackGLONASS;
            listSatelliteMaskParameter.Add(parameterTrackGlonass);
          }

          if (supportedSatelliteMaskParameterTypes.Contains(SatelliteMaskParameterType.TrackGalileo))
          {
            ISatelliteMaskParameterTrackGalileo parameterTrackGalileo = obGNSSSatellites.CreateSatelliteMaskParameter(SatelliteMaskParameterType.TrackGalileo) as ISatelliteMaskParameterTrackGalileo;
            parameterTrackGalileo.TrackGalileo = oTrackGalileo;
            listSatelliteMaskParameter.Add(parameterTrackGalileo);
          }

          if (supportedSatelliteMaskParameterTypes.Contains(SatelliteMaskParameterType.TrackBeidou))
          {
            ISatelliteMaskParameterTrackBeiDou parameterTrackBeiDou = obGNSSSatellites.CreateSatelliteMaskParameter(SatelliteMaskParameterType.TrackBeidou) as ISatelliteMaskParameterTrackBeiDou;
            parameterTrackBeiDou.TrackBeiDou = oTrackBeiDou;
            listSatelliteMaskParameter.Add(parameterTrackBeiDou);
          }

          if (supportedSatelliteMaskParameterTypes.Contains(SatelliteMaskParameterType.TrackSbas))
          {
            ISatelliteMaskParameterTrackSBAS parameterTrackSBAS = obGNSSSatellites.CreateSatelliteMaskParameter(SatelliteMaskParameterType.TrackSbas) as ISatelliteMaskParameterTrackSBAS;
            // SBAS and QZSS tracking are switched off whenever the receiver supports them, because
            // the message carries no flags for them.
            parameterTrackSBAS.TrackSBAS = false;
            listSatelliteMaskParameter.Add(parameterTrackSBAS);
          }

          if (supportedSatelliteMaskParameterTypes.Contains(SatelliteMaskParameterType.TrackQzss))
          {
            ISatelliteMaskParameterTrackQZSS parameterTrackQZSS = obGNSSSatellites.CreateSatelliteMaskParameter(SatelliteMaskParameterType.TrackQzss) as ISatelliteMaskParameterTrackQZSS;
            parameterTrackQZSS.TrackQZSS = false;
            listSatelliteMaskParameter.Add(parameterTrackQZSS);
          }

          // No callback is passed, so completion is found only by polling IsCompleted.
          IAsyncResult result = obGNSSSatellites.BeginSetSatelliteMask(new SatelliteMask(listSatelliteMaskParameter), null, null);
          // DoMessageLoop keeps other work running during the wait. The null check ends the wait
          // if obGNSSSatellites is cleared while it runs.
          while (obGNSSSatellites != null && result != null && result.IsCompleted == false)
            DoMessageLoop();

          // EndSetSatelliteMask raises any receiver error as an exception, which lands in the
          // catch. The call is skipped if the field was cleared during the wait.
          if (obGNSSSatellites != null && result != null)
            obGNSSSatellites.EndSetSatelliteMask(result);

          oResult = true;
        }
        catch (Exception err)
        {
          DoMessageException(err);
        }
      }

      // Every reply from these handlers is a block of exactly one boolean.
      obResult.Length(1);
      obResult.BooleanSet(oResult);
    }


    /// <summary>
    /// One boolean chooses start (true) or stop (false). Start sets up inertial navigation and
    /// antenna height for a tilted measurement when a pole length is cached, then starts satellite
    /// streaming, static positioning and, if enabled, tilt streaming. Stop runs in reverse: tilt
    /// streaming, positioning, then satellite streaming. A failed step sets the reply to false, but
    /// the following steps still run.
    /// </summary>
    private void GNSSDatenSenden(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
    {
      if (obSensor == null)
        return;
      if (obGNSSAntenna == null)
        return;
      if (obGNSSSatellites == null)
        return;
      if (obGNSSPosition == null)
        return;

      // Starts true. Each failing step sets it false, and no step sets it back.
      bool oResult = true;

      // Cleared on every call, so a stop or a failed start never leaves the ground-point flag set.
      // Only a successful antenna-height setup below sets it again.
      oGNSSBodenpunkt = false;
      bool bModus;
      obArgs.BooleanGet(out bModus);
      IAsyncResult result;

      if (bModus)
      {
        // A NaN pole length means tilted measurement is off. The else branch then turns inertial
        // navigation off and sets the antenna height to zero.
        if (double.IsNaN(dGNSSStablaengeSchraegmessung) == false)
        {
          // Without an inertial navigation interface, the RTK mode step is skipped and oResult
          // stays true, so the antenna height is still set.
          if (obGNSSInertialNavigation != null)
          {
            if (obGNSSInertialNavigation.IsSupported(InertialNavigationMode.Rtk))
            {
              try
              {
                result = obGNSSInertialNavigation.BeginSetInertialNavigationMode(InertialNavigationMode.Rtk, null, null);
              }
              catch (Exception err)
              {
                DoMessageException(err);
                oResult = false;
                result = null;
              }
              while (obGNSSInertialNavigation != null && result != null && result.IsCompleted == false)
                DoMessageLoop();

              if (obGNSSInertialNavigation != null && result != null)
              {
                try
                {
                  obGNSSInertialNavigation.EndSetInertialNavigationMode(result);
                }
                catch (Exception err)
                {
                  DoMessageException(err);
                  oResult = false;
                }
              }
            }
            else
            {
              // The receiver offers inertial navigation but not RTK mode, so the tilted setup
              // counts as failed and control goes to the fallback below.
              oResult = false;
            }
          }

          // The antenna height is the sum of the three cached values: pole 2.0 + vertical offset
          // 0.05 + ARP offset 0.1 gives 2.15. Because of &&, GNSSAntennenhoehe is not called when
          // the mode switch has already failed.
          if (oResult && GNSSAntennenhoehe(dGNSSStablaengeSchraegmessung + dGNSSVertikaloffset + dGNSSARPOffset))
          {
            oGNSSBodenpunkt = true;
          }
          else
          {
            // The fallback replies false, tries to switch inertial navigation off and resets the
            // antenna height to 0.0. Errors here are reported but change nothing further, and the
            // return value of GNSSAntennenhoehe is ignored.
            oResult = false;

            if (obGNSSInertialNavigation != null && obGNSSInertialNavigation.IsSupported(InertialNavigationMode.Off))
            {
              try
              {
                result = obGNSSInertialNavigation.BeginSetInertialNavigationMode(InertialNavigationMode.Off, null, null);
              }
              catch (Exception err)
              {
                DoMessageException(err);
                result = null;
              }
              while (obGNSSInertialNavigation != null && result != null && result.IsCompleted == false)
                DoMessageLoop();

              if (obGNSSInertialNavigation != null && result != null)
              {
                try
                {
                  obGNSSInertialNavigation.EndSetInertialNavigationMode(result);
                }
                catch (Exception err)
                {
                  DoMessageException(err);
                }
              }
            }

            GNSSAntennenhoehe(0.0);
          }
        }
        else
        {
          // Here a failure to turn inertial navigation off does make the reply false, unlike the
          // same step in the fallback above.
          if (obGNSSInertialNavigation != null && obGNSSInertialNavigation.IsSupported(InertialNavigationMode.Off))
          {
            try
            {
              result = obGNSSInertialNavigation.BeginSetInertialNavigationMode(InertialNavigationMode.Off, null, null);
            }
            catch (Exception err)
            {
              DoMessageException(err);
              oResult = false;
              result = null;
            }
            while (obGNSSInertialNavigation != null && result != null && result.IsCompleted == false)
              DoMessageLoop();

            if (obGNSSInertialNavigation != null && result != null)
            {
              try
              {
                obGNSSInertialNavigation.EndSetInertialNavigationMode(result);
              }
              catch (Exception err)
              {
                DoMessageException(err);
                oResult = false;
              }
            }
          }

          // A failed zero-height setup makes the reply false, but streaming and positioning are
          // still started.
          if (!GNSSAntennenhoehe(0.0))
            oResult = false;
        }


        try
        {
          // Satellite streaming is started before positioning.
          result = obGNSSSatellites.BeginStartSatelliteStreaming(null, null);
        }
        catch (Exception err)
        {
          DoMessageException(err);
          result = null;
        }
        while (obGNSSSatellites != null && result != null && result.IsCompleted == false)
          DoMessageLoop();

        // Unlike the inertial steps, a null result here (from an exception in Begin or a cleared
        // field) also makes the reply false, through the else branch.
        if (obGNSSSatellites != null && result != null)
        {
          try
          {
            obGNSSSatellites.EndStartSatelliteStreaming(result);
          }
          catch (Exception err)
          {
            DoMessageException(err);
            oResult = false;
          }
        }
        else
          oResult = false;


        try
        {
          // Positioning starts with settings built for MotionState.Static.
          result = obGNSSPosition.BeginStartPositioning(GNSSPositioningSettingsCreate(MotionState.Static), null, null);
        }
        catch (Exception err)
        {
          DoMessageException(err);
          result = null;
        }
        while (obGNSSPosition != null && result != null && result.IsCompleted == false)
          DoMessageLoop();

        if (obGNSSPosition != null && result != null)
        {
          try
          {
            obGNSSPosition.EndStartPositioning(result);
          }
          catch (Exception err)
          {
            DoMessageException(err);
            oResult = false;
          }
        }
        else
          oResult = false;


        // Tilt values stream at 5 Hz only when the bubble flag cached by GNSSParameter is set and
        // the bubble reports it is not yet streaming tilt. A repeated start therefore does not
        // restart the stream.
        if (obGNSSBubble != null && oGNSSLibelle && obGNSSBubble.ElectronicBubbleState == MotionSensorState.NotStreamingTilt)
        {
          try
          {
            result = obGNSSBubble.BeginStartStreamingTiltValues(PositionRate.Rate5Hz, null, null);
          }
          catch (Exception err)
          {
            DoMessageException(err);
            result = null;
          }
          while (obGNSSBubble != null && result != null && result.IsCompleted == false)
            DoMessageLoop();

          if (obGNSSBubble != null && result != null)
          {
            try
            {
              obGNSSBubble.EndStartStreamingTiltValues(result);
            }
            catch (Exception err)
            {
              DoMessageException(err);
              oResult = false;
            }
          }
          else
            oResult = false;
        }
      }
      else
      {
        // Tilt streaming is stopped only while the bubble streams actively or passively. In any
        // other state this step is skipped and the reply is unaffected.
        if (obGNSSBubble != null &&
          (obGNSSBubble.StreamingState == StreamingState.ActiveStreaming || obGNSSBubble.StreamingState == StreamingState.PassiveStreaming))
        {
          try
          {
            result = obGNSSBubble.BeginStopStreamingTiltValues(null, null);
          }
          catch (Exception err)
          {
            DoMessageException(err);
            result = null;
          }
          while (obGNSSBubble != null && result != null && result.IsCompleted == false)
            DoMessageLoop();

          if (obGNSSBubble != null && result != null)
          {
            try
            {
              obGNSSBubble.EndStopStreamingTiltValues(result);
            }
            catch (Exception err)
            {
              DoMessageException(err);
              oResult = false;
            }
          }
          else
            oResult = false;
        }


        try
        {
          // Positioning stops before satellite streaming, the reverse of the start order.
          result = obGNSSPosition.BeginStopPositioning(null, null);
        }
        catch (Exception err)
        {
          DoMessageException(err);
          result = null;
        }
        while (obGNSSPosition != null && result != null && result.IsCompleted == false)
          DoMessageLoop();

        if (obGNSSPosition != null && result != null)
        {
          try
          {
            obGNSSPosition.EndStopPositioning(result);
          }
          catch (Exception err)
          {
            DoMessageException(err);
            oResult = false;
          }
        }
        else
          oResult = false;


        try
        {
          result = obGNSSSatellites.BeginStopSatelliteStreaming(null, null);
        }
        catch (Exception err)
        {
          DoMessageException(err);
          result = null;
        }
        while (obGNSSSatellites != null && result != null && result.IsCompleted == false)
          DoMessageLoop();

        if (obGNSSSatellites != null && result != null)
        {
          try
          {
            obGNSSSatellites.EndStopSatelliteStreaming(result);
          }
          catch (Exception err)
          {
            DoMessageException(err);
            oResult = false;
          }
        }
        else
          oResult = false;
      }

      obResult.Length(1);
      obResult.BooleanSet(oResult);
    }


    /// <summary>
    /// Resets RTK initialization on the receiver and replies true only when EndReset returns
    /// without an exception. While oGNSSMessung is true, it returns without any reply.
    /// </summary>
    private void GNSSInitialisierung(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
    {
      if (obSensor == null)
        return;
      if (obGNSSRTKInitialization == null)
        return;
      if (oGNSSMessung == true)
        return;

      IAsyncResult result;
      bool oSuccess = false;
      try
      {
        result = obGNSSRTKInitialization.BeginReset(null, null);
      }
      catch (Exception err)
      {
        DoMessageException(err);
        result = null;
      }
      while (obGNSSRTKInitialization != null && result != null && result.IsCompleted == false)
        DoMessageLoop();

      if (obGNSSRTKInitialization != null && result != null)
      {
        try
        {
          obGNSSRTKInitialization.EndReset(result);
          // oSuccess is set after EndReset, so an exception there leaves it false.
          oSuccess = true;
        }
        catch (Exception err)
        {
          DoMessageException(err);
        }
      }

      obResult.Length(1);
      obResult.BooleanSet(oSuccess);
    }


    /// <summary>
    /// Reports whether a bubble exists and is calibrated: any state other than
    /// TiltSensorNotCalibrated counts as OK. Only obSensor is required, so a missing bubble gives
    /// false rather than no reply, and an exception while reading the state also gives false.
    /// </summary>
    private void GNSSLibelleOK(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
    {
      if (obSensor == null)
        return;

      bool oResult;
      try
      {
        oResult = (obGNSSBubble != null && obGNSSBubble.ElectronicBubbleState != MotionSensorState.TiltSensorNotCalibrated);
      }
      catch
      {
        oResult = false;
      }

      obResult.Length(1);
      obResult.BooleanSet(oResult);
    }


    /// <summary>
    /// Runs the receiver's tilt sensor calibration and blocks in DoMessageLoop until it ends.
    /// Handlers are attached for the run, and the fields obGNSSCalibrationStep,
    /// obGNSSCalibrationResult and obGNSSCalibrationStepText hold its progress where other members
    /// can reach them. It replies false when the receiver has no tilt calibration.
    /// </summary>
    private void GNSSLibelleKalibrieren(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
    {
      if (obSensor == null)
        return;
      if (obGNSSBubble == null)
        return;
      if (obGNSSCalibration == null)
        return;

      bool oResult = false;

      if (obGNSSCalibration.HasCalibration(CalibrationType.TiltSensorCalibration))
      {
        TiltSensorCalibration obTiltCalibration = obGNSSCalibration.GetCalibration<TiltSensorCalibration>(CalibrationType.TiltSensorCalibration);
        // The handlers are attached before BeginRunCalibration, so no step or state change of the
        // run is missed.
        obTiltCalibration.CalibrationStepChanged += GNSSCalibrationStepChanged;
        obTiltCalibration.Step1Calibrate.StateChanged += GNSSCalibrationStepStateChanged;
        // The single instruction text is in place before the run starts, so it exists before any
        // step event fires.
        obGNSSCalibrationStepText = new List<string>();
        obGNSSCalibrationStepText.Add("Empfänger mit kalibrierter Referenz horizontieren und gegen Bewegung sichern.");

        obGNSSCalibrationStep = null;
        try
        {
          // The IAsyncResult is kept in a field rather than a local, so other members of the class
          // can see the calibration while it runs.
          obGNSSCalibrationResult = obTiltCalibration.BeginRunCalibration(null);
        }
        catch (Exception err)
        {
          DoMessageException(err);
          obGNSSCalibrationResult = null;
        }
        while (obTiltCalibration != null && obGNSSCalibrationResult != null && obGNSSCalibrationResult.IsCompleted == false)
          DoMessageLoop();

        if (obTiltCalibration != null && obGNSSCalibrationResult != null)
        {
          try
          {
            obTiltCalibration.EndRunCalibration(obGNSSCalibrationResult);
            oResult = true;
          }
          catch (Exception err)
          {
            DoMessageException(err);
            // On failure the field is cleared here, and it is cleared again below in every case.
            obGNSSCalibrationResult = null;
          }
        }

        // This clean-up runs on success and failure alike. Without the detach, the next
        // calibration would attach a second copy of each handler.
        obGNSSCalibrationStep = null;
        obGNSSCalibrationResult = null;
        obGNSSCalibrationStepText = null;
        obTiltCalibration.CalibrationStepChanged -= GNSSCalibrationStepChanged;
        obTiltCalibration.Step1Calibrate.StateChanged -= GNSSCalibrationStepStateChanged;
      }

      obResult.Length(1);
      obResult.BooleanSet(oResult);
    }


    /// <summary>
    /// Reports whether tilted measurement is possible. With inertial navigation, support for RTK
    /// mode decides; otherwise a tilted-measurement interface must report a calibrated tilt sensor.
    /// With neither interface, or on an exception, the reply is false.
    /// </summary>
    private void GNSSSchraegmessungOK(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
    {
      if (obSensor == null)
        return;

      bool oResult = false;
      try
      {
        // Inertial navigation takes precedence, and obGNSSTiltedMeasurement is checked only when
        // it is null.
        if (obGNSSInertialNavigation != null)
        {
          oResult = obGNSSInertialNavigation.IsSupported(InertialNavigationMode.Rtk);
        }
        else if (obGNSSTiltedMeasurement != null)
        {
          oResult = (obGNSSTiltedMeasurement.GetTiltSensorCalibrationState() == TiltSensorCalibrationState.Calibrated);
        }
      }
      catch
      {
        oResult = false;
      }

      obResult.Length(1);
      obResult.BooleanSet(oResult);
    }
  }
}
