/*
 * Builds total-station target objects from a reflector type and name, and turns scanner events
 * into status text and binary point messages. PolarReflektorErzeugen reads an optional number
 * after "_ID" and a "_AT_" flag from the reflector name. It checks which target types and IDs
 * obPolarTargets supports, configures the matching target and reports unsupported choices through
 * DoMessage. The scan handlers share obPolarScanResult and oPolarInstrumentInBewegung, which the
 * state handler resets once a scan finishes. The data handler scales every point by
 * dPolarStreckenfaktor and sends a count followed by per-point values through DoEventMessage, with
 * a message id chosen by point format.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Trimble.Ssi.DriverManagement;

using Trimble.Ssi.Interfaces.Gnss;
using Trimble.Ssi.Interfaces.TotalStation;
using Trimble.Ssi.Interfaces.TotalStation.Targets;
using Trimble.Ssi.Interfaces.Scanner;
using Trimble.Ssi.Interfaces.Scanner.Points;
using Trimble.Sil.Interfaces;
using Trimble.Ssi.Interfaces.Vision;
using Trimble.Csi.IO;
using System.Drawing.Imaging;

namespace RALVITEC
{
  //---------------------------------------------------------
  public partial class RALVITECConnection
  {
    // ---------------------------------------------
    private ITarget PolarReflektorErzeugen( RALVITECPolarReflektortyp Reflektortyp, String sReflektorname )
    {
      Int32  iID;
      Int32  iIndexA;
      Boolean  bMultiTrack;
      String sMessage;
      ITarget  obTarget;

      obTarget   = null;
      // The last "_ID" in the name is used, so in "Prisma_ID12_AT_" the text after it is "12_AT_".
      iIndexA    = sReflektorname.LastIndexOf( "_ID" );
      if ( iIndexA >= 0 )
      {
        // Index plus 3 skips the three characters of "_ID" itself, leaving only what follows.
        sMessage = sReflektorname.Remove(0, iIndexA + 3) ;
        iIndexA  = 0 ;
        // Counts the leading digits, and everything from the first non-digit is cut off, so
        // "12_AT_" becomes "12".
        while ( ( iIndexA < sMessage.Length ) && ( sMessage[iIndexA] >= '0' ) && ( sMessage[iIndexA] <= '9' ) )
          iIndexA += 1 ;
        if ( iIndexA < sMessage.Length )
          sMessage = sMessage.Remove(iIndexA) ;
        try
        {
          // With no digits the string is empty and Convert.ToInt32 throws. An overlong digit run
          // overflows. Any such failure falls back to ID 1, so "_ID" alone still selects an
          // ID-based target.
          iID      = Convert.ToInt32( sMessage.Trim() ) ;
        }
        catch
        {
          iID      = 1 ;
        }
      }
      else
      {
        // A negative ID means the name carries no ID, which selects the passive or plain prism
        // variants below.
        iID      = -1 ;
      }
      // The flag only changes the result for 360° reflectors that have an ID.
      bMultiTrack  = sReflektorname.Contains( "_AT_" );

      // sMessage is reused as the error text, and it stays empty when a target is found.
      sMessage = "";
      try
      {
        // The supported types are fetched once, and each branch checks them before calling
        // CreateTarget.
        var  oTargetTypes = obPolarTargets.ListSupportedTargetTypes() ;
        switch( Reflektortyp )
        {
          case RALVITECPolarReflektortyp.rtReflektorHDS :
            if ( iID >= 0 )
            {
              // With an ID, HDS needs the MultiTrack type, and the ID must be in that target's
              // supported list. The Default check mode is set only when the target offers it.
              if ( oTargetTypes.Contains( TargetType.TrimbleMultiTrack ) )
              {
                var oTargetMultiTrack = (obPolarTargets.CreateTarget( TargetType.TrimbleMultiTrack ) as ITrimbleMultiTrackTarget) ;
                if ( oTargetMultiTrack != null )
                {
                  if ( oTargetMultiTrack.ListSupportedTargetIds().Contains( iID ) )
                  {
                    oTargetMultiTrack.TargetId = iID ;
                    if ( oTargetMultiTrack.ListSupportedCheckIdModes().Contains( TrimbleMultiTrackCheckIdMode.Default ) )
                      oTargetMultiTrack.CheckIdMode = TrimbleMultiTrackCheckIdMode.Default;
                    obTarget   = oTargetMultiTrack ;
                  }
                  else
                  {
                    sMessage = "Der Zieltyp HDS (TrimbleMultiTrack) unterstützt die verwendete ID " + iID.ToString() + " nicht." ;
                  }
                }
              }
              else
              {
                sMessage = "Der Zieltyp HDS (TrimbleMultiTrack) mit ID wird nicht unterstützt." ;
              }
            }
            else
            {
              // Without an ID, HDS uses the passive MultiTrack variant, so no ID list is checked.
              if ( oTargetTypes.Contains( TargetType.TrimbleMultiTrackPassive ) )
              {
                obTarget   = obPolarTargets.CreateTarget( TargetType.TrimbleMultiTrackPassive ) ;
              }
              else
              {
                sMessage = "Der Zieltyp HDS (TrimbleMultiTrackPassive) wird nicht unterstützt." ;
              }
            }
            break ;

          // Round, mini and foil reflectors are treated alike and become a PrismId target with an
          // ID, or a plain prism without one.
          case RALVITECPolarReflektortyp.rtReflektorRund :
          case RALVITECPolarReflektortyp.rtReflektorMini :
          case RALVITECPolarReflektortyp.rtReflektorFolie :
            if ( iID >= 0 )
            {
              if ( oTargetTypes.Contains( TargetType.PrismId ) )
              {
                var oTargetPrismId = (obPolarTargets.CreateTarget( TargetType.PrismId ) as IPrismIdTarget) ;
                if ( oTargetPrismId != null )
                {
                  // An ID the target does not list leaves obTarget null and reports the
                  // unsupported ID.
                  if ( oTargetPrismId.ListSupportedTargetIds().Contains( iID ) )
                  {
                    oTargetPrismId.TargetId = iID ;
                    obTarget   = oTargetPrismId ;
                  }
                  else
                  {
                    sMessage = "Der Zieltyp PrismID unterstützt die verwendete ID " + iID.ToString() + " nicht." ;
                  }
                }
              }
              else
              {
                sMessage = "Der Zieltyp PrismID wird nicht unterstützt." ;
              }
            }
            else
            {
              if ( oTargetTypes.Contains( TargetType.Prism ) )
              {
                obTarget   = obPolarTargets.CreateTarget( TargetType.Prism ) ;
              }
            }
            break ;

          case RALVITECPolarReflektortyp.rtReflektor360 :
          case RALVITECPolarReflektortyp.rtReflektorMini360 :
            if ( iID >= 0 )
            {
              // With an ID, "_AT_" in the name selects ActiveTrack360. Otherwise Trimble360 is
              // used, with the Id360On360off check mode applied only when it is supported.
              if ( bMultiTrack )
              { // multi track
                if ( oTargetTypes.Contains( TargetType.TrimbleActiveTrack360 ) )
                {
                  var oTargetMultiTrack = (obPolarTargets.CreateTarget( TargetType.TrimbleActiveTrack360 ) as ITrimbleActiveTrack360Target) ;
                  if ( oTargetMultiTrack != null )
                  {
                    if ( oTargetMultiTrack.ListSupportedTargetIds().Contains( iID ) )
                    {
                      oTargetMultiTrack.TargetId = iID ;
                      obTarget   = oTargetMultiTrack ;
                    }
                    else
                    {
                      sMessage = "Der Zieltyp 360° (TrimbleActiveTrack360) unterstützt die verwendete ID " + iID.ToString() + " nicht." ;
                    }
                  }
                }
                else
                {
                  sMessage = "Der Zieltyp 360° (TrimbleActiveTrack360) mit ID wird nicht unterstützt." ;
                }
              }
              else
              {
                if ( oTargetTypes.Contains( TargetType.Trimble360 ) )
                {
                  var oTargetSingleTrack = (obPolarTargets.CreateTarget( TargetType.Trimble360 ) as ITrimble360Target) ;
                  if ( oTargetSingleTrack != null )
                  {
                    if ( oTargetSingleTrack.ListSupportedTargetIds().Contains( iID ) )
                    {
                      oTargetSingleTrack.TargetId = iID ;
                      if ( oTargetSingleTrack.ListSupportedCheckIdModes().Contains( Trimble360CheckIdMode.Id360On360off ) )
                        oTargetSingleTrack.CheckIdMode = Trimble360CheckIdMode.Id360On360off;
                      obTarget   = oTargetSingleTrack ;
                    }
                    else
                    {
                      sMessage = "Der Zieltyp 360° (Trimble360) unterstützt die verwendete ID " + iID.ToString() + " nicht." ;
                    }
                  }
                }
                else
                {
                  sMessage = "Der Zieltyp 360° (Trimble360) mit ID wird nicht unterstützt." ;
                }
              }
            }
            else
            {
              // Without an ID, the "_AT_" flag is ignored and the passive 360 target is requested.
              if ( oTargetTypes.Contains( TargetType.Trimble360passive ) )
              {
                obTarget   = obPolarTargets.CreateTarget( TargetType.Trimble360passive ) ;
              }
              else
              {
                sMessage = "Der Zieltyp 360° (Trimble360Passive) wird nicht unterstützt." ;
              }
            }
            break ;

          // Mini 0mm ignores both the ID and the "_AT_" flag and always requests PrismLongRange.
          case RALVITECPolarReflektortyp.rtReflektorMini0mm :
            if ( oTargetTypes.Contains( TargetType.PrismLongRange ) )
            {
              obTarget   = obPolarTargets.CreateTarget( TargetType.PrismLongRange ) ;
            }
            else
            {
              sMessage = "Der Zieltyp Mini 0mm (PrismLongRange) wird nicht unterstützt." ;
            }
            break ;

        }

      }
      catch( Exception e )
      {
        // Any exception from the driver calls is reported separately. Clearing sMessage prevents a
        // second message, and the result is forced to null even if a target had already been
        // created.
        DoMessageException( e );
        sMessage = "" ;
        obTarget = null ;
      }

      // At most one message is shown per call, and it names the first unsupported choice that was
      // hit.
      if ( !string.IsNullOrEmpty( sMessage ) )
        DoMessage( sMessage );
      return( obTarget );
    }

    // ---------------------------------------------
    private void PolarScannerScanStateChanged( Object oSender, ScanStateChangeEventArgs oArgs )
    {
      if ( oArgs == null ) return ;
      // Both fields are reset only when a result exists, the scanner reports Ready and the result
      // is completed. Any other state change leaves them untouched.
      if ( ( obPolarScanResult != null ) && ( oArgs.State == ScanState.Ready ) && ( obPolarScanResult.IsCompleted ) )
      { // End of scanning
        obPolarScanResult = null ;
        // Clearing this flag marks the instrument as no longer moving once the scan ends.
        oPolarInstrumentInBewegung = false ;
      }
    }

    // ---------------------------------------------
    private void PolarScannerScanProgress( Object oSender, ScanProgressEventArgs oArgs )
    {
      if ( oArgs == null ) return ;
      // PercentageDone is multiplied by 100 and rounded. For example, 0.257 gives 25.7 and then
      // "26%", followed on a new line by the scanned point count.
      DoStatusMessage( Convert.ToInt32( oArgs.PercentageDone * 100.0 ).ToString() + "%" + Environment.NewLine + oArgs.Estimate.PointsNumberScanned.ToString() + " Punkte gescannt")  ;
    }

    // ---------------------------------------------
    private void PolarScannerScanData( Object oSender, ScanDataEventArgs oArgs )
    {
      if ( oArgs == null ) return ;
      RALVITECMessageBlockWrite  oMessage ;
      // Point formats other than the three handled here produce no message.
      switch( oArgs.PointFormatType )
      {
        case PointFormatType.Cartesian3D :
          // The buffer holds 8 bytes plus 24 per point, which is three doubles. For 100 points
          // that is 8 + 2400 = 2408 bytes.
          oMessage   = new RALVITECMessageBlockWrite(8 + oArgs.PointSet.Count() * 24);
          oMessage.UnsignedIntegerSet( (UInt32) oArgs.PointSet.Count() );
          foreach ( I3DPoint obScanPoint in oArgs.PointSet )
          {
            // The cast assumes every point in this format is a Cartesian3DPoint, and any other
            // type would throw.
            Cartesian3DPoint oPoint3D = (Cartesian3DPoint) obScanPoint ;
            // Coordinates are multiplied by dPolarStreckenfaktor before they are written, in X, Y,
            // Z order.
            oMessage.DoubleSet( oPoint3D.X * dPolarStreckenfaktor );
            oMessage.DoubleSet( oPoint3D.Y * dPolarStreckenfaktor );
            oMessage.DoubleSet( oPoint3D.Z * dPolarStreckenfaktor );
          }
          DoEventMessage( MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT, oMessage );
          break ;

        case PointFormatType.Cartesian3DWithLuminance :
          // Each point writes three doubles and one luminance byte. For 100 points the size is 8 +
          // 100*25 + 99*7 = 3201 bytes.
          oMessage   = new RALVITECMessageBlockWrite(8 + oArgs.PointSet.Count() * 25 + ( oArgs.PointSet.Count() - 1 ) * 7);
          oMessage.UnsignedIntegerSet( (UInt32) oArgs.PointSet.Count() );
          foreach ( I3DPoint obScanPoint in oArgs.PointSet )
          {
            Cartesian3DPoint oPoint3D = (Cartesian3DPoint) obScanPoint ;
            var oPoint3DWithLuminance = ( oPoint3D as Cartesian3DPointAndLuminance );
            oMessage.DoubleSet( oPoint3DWithLuminance.X * dPolarStreckenfaktor );
            oMessage.DoubleSet( oPoint3DWithLuminance.Y * dPolarStreckenfaktor );
            oMessage.DoubleSet( oPoint3DWithLuminance.Z * dPolarStreckenfaktor );
            // The luminance byte follows the three coordinates of the same point.
            oMessage.ByteSet( oPoint3DWithLuminance.Luminance );
          }
          DoEventMessage( MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT_L, oMessage );
          break ;
        case PointFormatType.Cartesian3DWithLuminanceAndRgb :
          // Each point writes three doubles and four bytes: luminance, red, green and blue. For
          // 100 points the size is 8 + 100*28 + 99*4 = 3204 bytes.
          oMessage   = new RALVITECMessageBlockWrite(8 + oArgs.PointSet.Count() * 28 + ( oArgs.PointSet.Count() - 1 ) * 4);
          oMessage.UnsignedIntegerSet( (UInt32) oArgs.PointSet.Count() );
          foreach ( I3DPoint obScanPoint in oArgs.PointSet )
          {
            Cartesian3DPoint oPoint3D = (Cartesian3DPoint) obScanPoint ;
            var oPoint3DWithLuminanceAndRgb = ( oPoint3D as Cartesian3DPointLuminanceRgb );
            oMessage.DoubleSet( oPoint3DWithLuminanceAndRgb.X * dPolarStreckenfaktor );
            oMessage.DoubleSet( oPoint3DWithLuminanceAndRgb.Y * dPolarStreckenfaktor );
            oMessage.DoubleSet( oPoint3DWithLuminanceAndRgb.Z * dPolarStreckenfaktor );
            oMessage.ByteSet( oPoint3DWithLuminanceAndRgb.Luminance );
            oMessage.ByteSet( oPoint3DWithLuminanceAndRgb.Red );
            oMessage.ByteSet( oPoint3DWithLuminanceAndRgb.Green );
            oMessage.ByteSet( oPoint3DWithLuminanceAndRgb.Blue );
          }
          // A separate event id lets the receiver tell this layout apart from the plain and
          // luminance-only point messages.
          DoEventMessage( MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT_LRGB, oMessage );
          break ;
      }
    }
  } ;

}
