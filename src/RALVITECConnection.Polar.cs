/*
 * Drives a polar measuring instrument through the Ssi interfaces: it resets the cached instrument
 * state, routes incoming message and command codes to handler methods, and turns instrument events
 * into outgoing event messages. ClearPolar puts the flags, measured values and interface
 * references back to their start values, so the methods further down see null references until
 * those are filled again. MessagePolar handles messages that get no reply, while CommandPolar
 * handles requests that come with a result block for the answer. The event handlers read angles,
 * distances, tilt and target state from the event arguments, pack them as doubles or booleans into
 * a RALVITECMessageBlockWrite and hand it to DoEventMessage. Target changes run asynchronously and
 * are waited for by pumping DoMessageLoop until the request completes.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Trimble.Contracts;
using Trimble.Ssi.Interfaces;
using Trimble.Csi.IO;
using Trimble.Csi.IO.Win32;
using Trimble.Sil.Interfaces;
using Trimble.Sil.SpatialImageProvider;
using Trimble.Ssi.Interfaces.StartupConfiguration;
using Trimble.Ssi.Interfaces.Servo;
using Trimble.Ssi.Interfaces.TotalStation.RadioConfigurationTS;
using Trimble.Ssi.Interfaces.TotalStation.Targets;
using Trimble.Ssi.Interfaces.TotalStation.Observations;
using Trimble.Ssi.Interfaces.TotalStation.Search;
using Trimble.Ssi.Interfaces.StatusLight;
using Trimble.Ssi.Interfaces.TotalStation;
using Trimble.Ssi.Interfaces.Tilt;
using Trimble.Ssi.Interfaces.Vision;
using Trimble.Ssi.Interfaces.Scanner;

namespace RALVITEC
{
  public partial class RALVITECConnection
  {
    /// <summary>
    /// Resets the polar state. Temperature gets a concrete default of 20.0 and the distance factor
    /// 1.0, while pressure and the last slope distance start as NaN to mark that no value exists
    /// yet. All interface references are set to null, and the methods in this file that use them
    /// test for null first (for example PolarKameraGet and PolarSetTarget), so they return false
    /// instead of failing.
    /// </summary>
    public void ClearPolar()
    {
      oPolarInstrumentInBewegung = false;
      oPolarAutolockAktiv = false;
      dPolarTemperatur = 20.0;
      dPolarLuftdruck = double.NaN;
      // The tracking handler multiplies each reported slope distance by this factor; 1.0 leaves
      // distances unchanged.
      dPolarStreckenfaktor = 1.0;
      dPolarLetzteSD = double.NaN;
      PolarLaserPointerAdvancedOperationMode = LaserPointerOperationMode.OFF;

      oPolarVideoAktiv = false;
      oPolarVideoInZoom = false;
      oPolarVideoImageUpdated = false;
      oPolarVideoImageFlipped = false;
      iPolarVideoImageWidth = 0;
      iPolarVideoImageHeight = 0;
      dPolarVideoImageHZ = double.NaN;
      dPolarVideoImageVZ = double.NaN;
      dPolarVideoImageSD = double.NaN;
      // -1 marks an unknown beam position, because 0 is a valid pixel coordinate.
      iPolarVideoImageBeamX = -1;
      iPolarVideoImageBeamY = -1;

      obPolarMeasureResult = null;
      obPolarServoResult = null;
      obPolarSearchResult = null;
      obPolarScanResult = null;
      obPolarStartupConfiguration = null;
      obPolarRadioConfigurationTS = null;
      obPolarTargets = null;
      obPolarTargetCurrent = null;
      obPolarTargetDirectReflex = null;
      obPolarTargetDirectReflexAdvanced = null;
      obPolarTargetLaserPointerAdvanced = null;
      obPolarTargetPrisma = null;
      obPolarTargetPrismaAdvanced = null;
      obPolarMeasurement = null;
      obPolarIdleAngles = null;
      obPolarTracking = null;
      obPolarServo = null;
      obPolarSearch = null;
      obPolarTracklight = null;
      obPolarStatusLight = null;
      obPolarFace = null;
      obPolarTilt = null;
      obPolarCompensator = null;
      obPolarPpmCorrectionParameter = null;
      obPolarPressure = null;
      obPolarTemperature = null;
      obPolarHorizontalAngleAdjustment = null;
      obPolarVision = null;
      obPolarVideoImageCalibration = null;
      obPolarScanner = null;

      obPolarTargetDictionary = null;
      obPolarKameraList = null;
      obPolarKameraVideo = null;
    }

    /// <summary>
    /// Handles messages that get no reply. Only the stop code is acted on, and any other code is
    /// ignored without an error.
    /// </summary>
    public void MessagePolar( ulong Message, RALVITECMessageBlockRead obArgs )
    {
      switch ( Message )
      {
        case MSG_RALVITEC_POLAR_STOPP : 
          PolarStopp( obArgs );
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Routes a command code to its handler, which reads its parameters from obArgs and writes its
    /// answer into obResult. An unknown code falls through to default and leaves obResult
    /// untouched.
    /// </summary>
    public void CommandPolar( ulong Command, RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult )
    {
      switch ( Command )
      {
        case MSG_RALVITEC_POLAR_SENSOR_INTERFACES_CREATE : 
          PolarSensorInterfacesCreate( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SENSOR_INTERFACES_FREE : 
          PolarSensorInterfacesFree( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_RADIO_KONFIG_GET : 
          PolarRadioKonfigGet( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_RADIO_KONFIG_SET : 
          PolarRadioKonfigSet( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SENSOR_INFO : 
          PolarSensorInfo( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_KAMERA_INFO : 
          PolarKameraInfo( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SCAN_INFO : 
          PolarScanInfo( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_LASERPOINTER_INFO : 
          PolarLaserpointerInfo( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_TRACKLIGHT_INFO : 
          PolarTracklightInfo( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_TRACKING_INFO : 
          PolarTrackingInfo( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_AUTOLOCK_INFO : 
          PolarAutolockInfo( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_PARAMETER_GET : 
          PolarParameterGet( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_PARAMETER_SET : 
          PolarParameterSet( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_KAMERA_PARAMETER_GET : 
          PolarKameraParameterGet( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_KAMERA_PARAMETER_SET : 
          PolarKameraParameterSet( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_HZVZ_TRACKING : 
          PolarHZVZTracking( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_REFLEKTOR : 
          PolarReflektor( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_MESSUNG : 
          PolarMessung( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_POSITION : 
          PolarPosition( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_KOMPENSATORAKTIV_GET : 
          PolarKompensatorAktivGet( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_KOMPENSATORAKTIV_SET : 
          PolarKompensatorAktivSet( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_LIBELLENWERTE : 
          PolarLibellenwerte( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_AUTOLOCK : 
          PolarAutolock( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SUCHE : 
          PolarSuche( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_LASERPOINTER : 
          PolarLaserpointer( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_TRACKLIGHT : 
          PolarTracklight( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_TRACKING : 
          PolarTracking( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_VIDEO : 
          PolarVideo( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_VIDEO_KAMERA : 
          PolarVideoKamera( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_BILDPOSITION_XY : 
          PolarBildpositionXY( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_BILDPOSITION_LTRB : 
          PolarBildpositionLTRB( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_BILDZOOM : 
          PolarBildzoom( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_BILDZOOM_BEREICH : 
          PolarBildzoomBereich( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_BILD : 
          PolarBild( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_BILD_AUSDEHNUNG : 
          PolarBildAusdehnung( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SCAN_ESTIMATE : 
          PolarScanEstimate( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SCAN_START : 
          PolarScanStart( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SCAN_SUSPEND : 
          PolarScanSuspend( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SCAN_RESUME : 
          PolarScanResume( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SCAN_END : 
          PolarScanEnd( obArgs, obResult );
          break;
        case MSG_RALVITEC_POLAR_SCAN_STATE : 
          PolarScanState( obArgs, obResult );
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Kameraobjekt anhand der Bezeichnung holen.
    /// </summary>
    private bool PolarKameraGet (string sBezeichnung, out RALVITECPolarKameraInformation obKamera)
    {
      // An out parameter must be assigned on every path, so it starts as null and stays null
      // whenever no camera matches.
      obKamera = null;
      if ( obPolarKameraList == null )
      {
        return false;
      }
      // Linear search using exact, case-sensitive string comparison. If several entries have the
      // same name, the first one in list order wins.
      foreach (RALVITECPolarKameraInformation obKameraVersuch in obPolarKameraList)
      {
        if (obKameraVersuch.sBezeichnung == sBezeichnung)
        {
          obKamera = obKameraVersuch;
          return true;
        }
      }
      obKamera = null;
      return false;
    }

    /// <summary>
    /// Bildgroesse als String erzeugen
    /// </summary>
    private string PolarImageResolutionToString (Trimble.Ssi.Interfaces.Vision.Image.Resolution BildGroesse)
    {
      // Maps each of the twelve known resolutions to its width x height text, for example
      // FiveMP2592x1944 becomes "2592x1944".
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.EightMP3296x2472 )
      {
        return "3296x2472";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.FiveMP2592x1944 )
      {
        return "2592x1944";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.QXGA2048x1536 )
      {
        return "2048x1536";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.XGA1024x768 )
      {
        return "1024x768";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.XGA4TH512x384 )
      {
        return "512x384";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.XGA16TH256x192 )
      {
        return "256x192";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.WVGA752x480 )
      {
        return "752x480";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.WVGA4TH376x240 )
      {
        return "376x240";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.WVGA16TH184x120 )
      {
        return "184x120";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.VGA640x480 )
      {
        return "640x480";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.QVGA320x240 )
      {
        return "320x240";
      }
      if ( BildGroesse == Trimble.Ssi.Interfaces.Vision.Image.Resolution.QQVGA160x120 )
      {
        return "160x120";
      }
      // A resolution that is not listed above yields an empty string rather than an exception.
      return "";
    }

    /// <summary>
    /// Bildgroesse aus Text erzeugen.
    /// </summary>
    private Trimble.Ssi.Interfaces.Vision.Image.Resolution PolarImageResolutionFromString (string sBildGroesse)
    {
      // This is the inverse of PolarImageResolutionToString for the same twelve texts. An unknown
      // or null text falls back to QQVGA160x120, so "800x600" returns the 160x120 resolution. A
      // round trip therefore only restores the listed resolutions.
      switch (sBildGroesse)
      {
        case "3296x2472" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.EightMP3296x2472;
        case "2592x1944" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.FiveMP2592x1944;
        case "2048x1536" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.QXGA2048x1536;
        case "1024x768" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.XGA1024x768;
        case "512x384" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.XGA4TH512x384;
        case "256x192" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.XGA16TH256x192;
        case "752x480" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.WVGA752x480;
        case "376x240" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.WVGA4TH376x240;
        case "184x120" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.WVGA16TH184x120;
        case "640x480" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.VGA640x480;
        case "320x240" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.QVGA320x240;
        case "160x120" : 
          return Trimble.Ssi.Interfaces.Vision.Image.Resolution.QQVGA160x120;
      }
      return Trimble.Ssi.Interfaces.Vision.Image.Resolution.QQVGA160x120;
    }

    /// <summary>
    /// Meldung ueber geaenderte Winkelmesswerte
    /// </summary>
    private void PolarIdleAnglesIdleAnglesChanged (object sender, IdleAnglesEventArgs obEventArgs)
    {
      // Null arguments are dropped without sending an event.
      if ( obEventArgs == null )
      {
        return;
      }

      // The block is sized 16 for two 8-byte doubles, written as horizontal angle and then
      // vertical angle. The receiver must read them in that order.
      RALVITECMessageBlockWrite obData = new RALVITECMessageBlockWrite( 16 );
      obData.DoubleSet( obEventArgs.Angles.HorizontalAngle );
      obData.DoubleSet( obEventArgs.Angles.VerticalAngle );
      DoEventMessage( RALVITECConnection.MSG_RALVITEC_EVENT_POLAR_WINKELWERTE, obData );
    }

    /// <summary>
    /// Meldung ueber geaenderte Tracking-Messwerte
    /// </summary>
    private void PolarTrackingNewTrackingObservations (object sender, TrackingObservationsEventArgs obEventArgs)
    {
      if ( obEventArgs == null )
      {
        return;
      }

      // A container without a measurement produces no event at all, unlike a measurement that only
      // lacks some parts.
      IObservationContainer oValue = obEventArgs.GetMeasurement();
      if ( oValue == null )
      {
        return;
      }

      // NaN is the marker for "not measured". If the container lacks angles or a distance, the
      // missing part is sent as NaN, so the event always carries three values.
      double dHz = double.NaN;
      double dVz = double.NaN;
      double dSD = double.NaN;

      if ( oValue.HasObservation< Trimble.Ssi.Interfaces.TotalStation.Observations.IAngleObservation >() )
      {
        Trimble.Ssi.Interfaces.TotalStation.Observations.IAngleObservation obAngles = oValue.GetObservation< Trimble.Ssi.Interfaces.TotalStation.Observations.IAngleObservation >();
        dHz = obAngles.Angles.HorizontalAngle;
        dVz = obAngles.Angles.VerticalAngle;
      }

      if ( oValue.HasObservation< Trimble.Ssi.Interfaces.TotalStation.Observations.IDistanceObservation >() )
      {
        Trimble.Ssi.Interfaces.TotalStation.Observations.IDistanceObservation obDistance = oValue.GetObservation< Trimble.Ssi.Interfaces.TotalStation.Observations.IDistanceObservation >();
        // Only a real distance is scaled and stored in dPolarLetzteSD. A NaN distance leaves the
        // stored value as it was. Example: a raw distance of 100.0 with a factor of 1.0001 is sent
        // as 100.01.
        if ( !double.IsNaN( obDistance.SlopeDistance ) )
        {
          dSD = obDistance.SlopeDistance * dPolarStreckenfaktor;
          dPolarLetzteSD = dSD;
        }
      }

      // Sized 24 for three doubles, sent in the order Hz, Vz, SD.
      RALVITECMessageBlockWrite obData = new RALVITECMessageBlockWrite( 24 );
      obData.DoubleSet( dHz );
      obData.DoubleSet( dVz );
      obData.DoubleSet( dSD );
      DoEventMessage( RALVITECConnection.MSG_RALVITEC_EVENT_POLAR_TRACKINGWERTE, obData );
    }

    /// <summary>
    /// Meldung ueber geaenderte Tilt-Aktiv-Status
    /// </summary>
    private void PolarTiltStreamingStateChanged (object sender, StreamingStateChangedEventArgs obEventArgs)
    {
      if ( obEventArgs == null )
      {
        return;
      }

      // Only RUNNING and STOPPED trigger the event, and it is sent without data. All other
      // streaming states are ignored.
      switch (obEventArgs.StreamingState)
      {
        case StreamingState.RUNNING  :
        case StreamingState.STOPPED  :
          DoEventMessage (RALVITECConnection.MSG_RALVITEC_EVENT_POLAR_LIBELLENWERTE);
          break;
      }
    }

    /// <summary>
    /// Meldung ueber geaenderte Tilt-Libellen-Status
    /// </summary>
    private void PolarTiltTiltStateChanged (object sender, Trimble.Ssi.Interfaces.Tilt.TiltStateChangedEventArgs obEventArgs )
    {
      if ( obEventArgs == null )
      {
        return;
      }

      // Only states other than VALID are reported here, and without data. Valid readings arrive
      // with their values through PolarTiltTiltChanged.
      if ( obEventArgs.TiltState != Trimble.Ssi.Interfaces.Tilt.TiltState.VALID )
      {
        DoEventMessage( RALVITECConnection.MSG_RALVITEC_EVENT_POLAR_LIBELLENWERTE );
      }
    }

    /// <summary>
    /// Meldung ueber geaenderte Tilt-Achsen-Status
    /// <remarks>
    /// Achtung: Sollange dieser handler aktiv ist, wird bei jeder Libellenaenderung ein Event erzeugt --> Dauerlast
    /// </remarks>
    /// </summary>
    private void PolarTiltTiltChanged (object sender, Trimble.Ssi.Interfaces.Tilt.TiltChangedEventArgs obEventArgs )
    {
      if ( obEventArgs == null )
      {
        return;
      }

      // Invalid tilt readings produce no event. Both axes are sent negated, trunnion first and
      // then sighting, so a trunnion value of 0.002 goes out as -0.002.
      if ( obEventArgs.Tilt.State == Trimble.Ssi.Interfaces.Tilt.TiltState.VALID )
      {
        RALVITECMessageBlockWrite obData = new RALVITECMessageBlockWrite( 16 );
        obData.DoubleSet( -obEventArgs.Tilt.Trunnion );
        obData.DoubleSet( -obEventArgs.Tilt.Sighting );
        DoEventMessage( RALVITECConnection.MSG_RALVITEC_EVENT_POLAR_LIBELLENWERTE, obData );
      }
    }

    /// <summary>
    /// Keeps the locally held target objects in step with a target reported by the instrument, and
    /// reports the lock state of prism targets. The type checks run from the advanced laser pointer
    /// target down to the plain direct reflex target, and only the first branch that matches copies
    /// its setting.
    /// </summary>
    private void PolarTargetsTargetChanged (object sender, TargetChangedEventArgs obEventArgs)
    {
      if ( obEventArgs == null )
      {
        return;
      }

      if ( obEventArgs.Target == null )
      {
        return;
      }

      // LaserPointerState ist nur lesend, wird aber im ILaserPointerAdvancedTarget nachgeregelt, wenn es nötig ist.
      if ( obPolarTargetLaserPointerAdvanced != null && obEventArgs.Target is ILaserPointerAdvancedTarget ) // wird nachgeregelt, wenn es nötig ist
      {
        ILaserPointerAdvancedTarget obMeldung = obEventArgs.Target as ILaserPointerAdvancedTarget;
        obPolarTargetLaserPointerAdvanced.OperationMode = obMeldung.OperationMode;
      }
      else if ( obPolarTargetDirectReflexAdvanced != null && obEventArgs.Target is IDirectReflexAdvancedTarget ) // wird nachgeregelt, wenn es nötig ist
      {
        IDirectReflexAdvancedTarget obMeldung = obEventArgs.Target as IDirectReflexAdvancedTarget;
        // The laser flag is copied only when both the held target and the reported target support
        // a laser. This way the setter is not called on a target without laser support.
        if ( obPolarTargetDirectReflexAdvanced.IsLaserSupported && obMeldung.IsLaserSupported )
        {
          obPolarTargetDirectReflexAdvanced.UseLaserPointer = obMeldung.UseLaserPointer;
        }
      }
      else if ( obPolarTargetDirectReflex != null && obEventArgs.Target is IDirectReflexTarget ) // wird nachgeregelt, wenn es nötig ist
      {
        IDirectReflexTarget obMeldung = obEventArgs.Target as IDirectReflexTarget;
        if ( obPolarTargetDirectReflex.IsLaserSupported && obMeldung.IsLaserSupported )
        {
          obPolarTargetDirectReflex.UseLaserPointer = obMeldung.UseLaserPointer;
        }
      }

      // This check is separate from the chain above, so a prism target is reported whichever
      // branch ran. The 1-byte block carries true only when the target state is VALID.
      if ( obEventArgs.Target is IPrismAdvancedTarget )
      {
        IPrismAdvancedTarget obMeldung = obEventArgs.Target as IPrismAdvancedTarget;
        RALVITECMessageBlockWrite obData = new RALVITECMessageBlockWrite( 1 );
        obData.BooleanSet( obMeldung.State == TargetState.VALID );
        DoEventMessage( RALVITECConnection.MSG_RALVITEC_EVENT_POLAR_ZIEL_ERFASST, obData );
      }
    }

    /// <summary>
    /// Workingmode des Targets setzen: Autolock oder fixed.
    /// </summary>
    private bool PolarTargetWorkingMode (IPrismAdvancedTarget AdvTarget, bool oAutolock)
    {
      // Returns true only when a new mode was actually written. A null target, an unchanged mode
      // or an exception all give false.
      if ( AdvTarget == null )
      {
        return false;
      }
      bool oChanged = false;
      try
      {
        IEnumerable<WorkingMode>  obModes = AdvTarget.ListSupportedWorkingModes();
        WorkingMode               NewWorkingMode  = AdvTarget.WorkingMode;

        // Priority order: AUTO_LOCK when it is requested and supported; otherwise the first
        // supported mode among SEARCH, AUTO_LOCK and FIXED. If none of these is listed, the
        // current mode stays. Example: with oAutolock false and the supported modes {AUTO_LOCK,
        // FIXED}, the result is AUTO_LOCK.
        if ( oAutolock && obModes.Contains( WorkingMode.AUTO_LOCK_MODE ) )
        {
          NewWorkingMode = WorkingMode.AUTO_LOCK_MODE;
        }
        else if ( obModes.Contains( WorkingMode.SEARCH_MODE ) )
        {
          NewWorkingMode = WorkingMode.SEARCH_MODE;
        }
        else if ( obModes.Contains( WorkingMode.AUTO_LOCK_MODE ) )
        {
          NewWorkingMode = WorkingMode.AUTO_LOCK_MODE;
        }
        else if ( obModes.Contains( WorkingMode.FIXED_MODE ) )
        {
          NewWorkingMode = WorkingMode.FIXED_MODE;
        }

        // The mode is written only when it differs from the current one. This skips a needless
        // write to the instrument and lets the return value tell the caller whether anything
        // changed.
        if ( NewWorkingMode != AdvTarget.WorkingMode )
        {
          AdvTarget.WorkingMode = NewWorkingMode;
          oChanged = true;
        }
      }
      catch ( Exception obException )
      {
        DoMessageException( obException );
      }
      return oChanged;
    }

    /// <summary>
    /// Zielwechsel ausfuehren.
    /// </summary>
    private bool PolarSetTarget (ITarget obNewTarget)
    {
      // Returns true only after EndSetTarget has completed without an exception.
      if ( obPolarTargets == null )
      {
        return false;
      }

      if ( obNewTarget == null )
      {
        return false;
      }

      IAsyncResult oResult;
      try
      {
        // No callback or state object is passed here; completion is polled in the loop below
        // instead.
        oResult = obPolarTargets.BeginSetTarget ( obNewTarget, null, null );
      }
      catch (Exception obException)
      {
        DoMessageException (obException);
        // If the request fails to start, oResult stays null, which skips both the wait and
        // EndSetTarget.
        oResult = null;
      }

      // wait for the request to complete
      while ( obPolarTargets != null && oResult != null && !oResult.IsCompleted )
      {
        // 'wasting' some time ...
        DoMessageLoop ();
      }
      // obPolarTargets is read again after the wait. If it became null in the meantime, for
      // example through ClearPolar, EndSetTarget is skipped and false is returned.
      if ( obPolarTargets != null && oResult != null )
      {
        try
        {
          obPolarTargets.EndSetTarget ( oResult );
          return true;
        }
        catch ( Exception obException )
        {
          // An exception from EndSetTarget is passed to DoMessageException and is not rethrown, so
          // the caller only sees false.
          DoMessageException( obException );
        }
      }
      return false;
    }
  }
}
