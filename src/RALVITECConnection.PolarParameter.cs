/*
 * Handles the polar instrument's parameter messages: atmospheric inputs, horizontal angle offset,
 * direct-reflex search range, status light, advanced laser pointer mode and camera capture
 * settings. Each Get method writes a fixed-order reply into a RALVITECMessageBlockWrite. Each Set
 * method reads its arguments in a fixed order, and once one section fails the later sections are
 * neither read nor applied. Asynchronous instrument calls are begun, then polled while
 * DoMessageLoop runs, then ended. Shared fields connect the methods: stored temperature and
 * pressure feed the distance factor, and the current target and active video camera decide when
 * the laser pointer and video stream must give way to each other.
 */
using System;
using System.Collections.Generic;
using Trimble.Ssi.Interfaces.TotalStation.Targets;
using Trimble.Ssi.Interfaces.StatusLight;
using Trimble.Ssi.Interfaces.Vision.Camera;
using Trimble.Ssi.Interfaces.Vision.CaptureParameter;
using Trimble.Ssi.Interfaces.Vision.Image;
using Trimble.Ssi.Interfaces.Vision.Video;
using Trimble.Ssi.Interfaces.Vision.Focus;

namespace RALVITEC {

  public partial class RALVITECConnection {

    // Methoden

    private void PolarParameterGet(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult) {
      // With no sensor the method returns before writing anything, so no reply block is produced.
      // Each section starts from a "not valid" default and sets its flag only when its reads
      // succeed; NaN doubles mark unknown values.
      if ( obSensor == null ) { return; }

      // Algemein
      bool oErfolg = false;

      // Orientierung
      bool oBereichGueltig;
      // Stays NaN in the reply when there is no horizontal angle adjustment interface or the read
      // throws.
      double dOffset = Double.NaN;
      
      // Ziel
      oBereichGueltig = false;
      double dSuchbereichVon = Double.NaN;
      double dSuchbereichBis = Double.NaN;
      bool oSignalschwach = false;
      
      // TIL
      bool oStatusGueltig = false;    // true: TIL wird verwendet
      // tilAus doubles as the reported state when the status light cannot be read; oStatusGueltig
      // tells the receiver whether to trust it.
      RALVITECPolarTILStatus TILStatus = RALVITECPolarTILStatus.tilAus;
      
      // Fortschrittlicher Laser
      bool oLicht = false;            // true: fortschrittlicher Laser wird verwendet
      RALVITECPolarLaserOperationMode LaserOperationMode = RALVITECPolarLaserOperationMode.lomStandard;

      // oErfolg in the reply reflects only this offset read, not the other sections.
      if ( obPolarHorizontalAngleAdjustment != null ) {
        try {
          dOffset = obPolarHorizontalAngleAdjustment.GetHorizontalAngleOffset();
          oErfolg = true;
        } catch {}
      }

      // If one of the three property reads throws, oBereichGueltig stays false, but values read
      // before the exception remain in the locals and are still sent.
      if ( obPolarTargetDirectReflexAdvanced != null ) {
        try {
          dSuchbereichVon = obPolarTargetDirectReflexAdvanced.DRSearchRangeMin;
          dSuchbereichBis = obPolarTargetDirectReflexAdvanced.DRSearchRangeMax;
          oSignalschwach = obPolarTargetDirectReflexAdvanced.UseWeakSignal;
          oBereichGueltig = true;
        } catch {}
      }

      if ( obPolarStatusLight != null ) {
        try {
          // Only the first configuration of type ReflectorlessDirectReflexState is used because
          // the loop breaks there. On maps to tilAn, Blink to tilLangsam, and every other state to
          // tilAus.
          if ( obPolarStatusLight.IsSupported(StatusLightType.ReflectorlessDirectReflexState) == true ) {
            IEnumerable<IStatusLightConfiguration> aoConfigurations = obPolarStatusLight.GetStatusLightConfiguration();
            foreach ( IStatusLightConfiguration oConfiguration in aoConfigurations ) {
              if ( oConfiguration.LightType == StatusLightType.ReflectorlessDirectReflexState ) {
                switch ( oConfiguration.LightState ) {
                  case StatusLightState.On:
                    TILStatus = RALVITECPolarTILStatus.tilAn;
                    break;
                  case StatusLightState.Blink:
                    TILStatus = RALVITECPolarTILStatus.tilLangsam;
                    break;
                  default:
                    TILStatus = RALVITECPolarTILStatus.tilAus;
                    break;
                }
                oStatusGueltig = true;
                break;
              }
            }
          }
        } catch {}
      }

      // The mode comes from the cached field PolarLaserPointerAdvancedOperationMode, not from the
      // device. It therefore reports the last requested mode even while the pointer is Off. Set
      // stores Flickering for lomStandard, and Flickering falls to the default branch here, so
      // lomStandard survives a Set/Get round trip.
      if ( obPolarTargetLaserPointerAdvanced != null ) {
        oLicht = true;
        switch ( this.PolarLaserPointerAdvancedOperationMode ) {
          case LaserPointerOperationMode.Blinking:
            LaserOperationMode = RALVITECPolarLaserOperationMode.lomLangstreckenBlinken;
            break;
          case LaserPointerOperationMode.Dim:
            LaserOperationMode = RALVITECPolarLaserOperationMode.lomWenigLicht;
            break;
          default:
            LaserOperationMode = RALVITECPolarLaserOperationMode.lomStandard;
            break;
        }
      }

      // Zurückgeben

      obResult.Length(56);          // Länge des Byte-Array in Byte
      // Field order and the declared length must match what the receiver parses. The first boolean
      // is always true, and the remaining flags tell which of the following values are valid.
      obResult.BooleanSet(true);
      obResult.BooleanSet(oErfolg);
      obResult.BooleanSet(oBereichGueltig);
      obResult.BooleanSet(oSignalschwach);
      obResult.BooleanSet(oStatusGueltig);
      obResult.BooleanSet(oLicht);
      // These are the fields last written by PolarParameterSet, not a fresh sensor reading.
      obResult.DoubleSet(dPolarTemperatur);
      obResult.DoubleSet(dPolarLuftdruck);
      obResult.DoubleSet(dOffset);
      obResult.DoubleSet(dSuchbereichVon);
      obResult.DoubleSet(dSuchbereichBis);
      // Enum values are sent as their numeric value, so both sides must use the same numbering.
      obResult.UnsignedIntegerSet((uint)TILStatus);
      obResult.UnsignedIntegerSet((uint)LaserOperationMode);
    }

    /// <summary>
    /// Expected layout: temperature and pressure as doubles, then four sections (orientation,
    /// target, status light, laser). Each section is a boolean flag, followed by that section's
    /// values only when the flag is true. A false flag skips the section and keeps success; a
    /// missing value or a device error sets oErfolg false, which stops reading of all later
    /// sections.
    /// </summary>
    private void PolarParameterSet(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult) {
      // As in the Get counterpart, no reply is written when there is no sensor.
      if ( obSensor == null ) { return; }

      bool oErfolg = false;

      // Both doubles go straight into the shared fields through out. NaN is accepted and makes
      // PolarStreckenkorrekturParameterUpdate fall back to the sensor or to defaults. If only the
      // first read succeeds, dPolarTemperatur is already overwritten but the factor is not
      // recomputed.
      if ( obArgs.DoubleGet(out dPolarTemperatur) && obArgs.DoubleGet(out dPolarLuftdruck) ) {
        // Streckenfaktor aktualisieren
        this.PolarStreckenkorrekturParameterUpdate();
        oErfolg = true;
      }

      // Orientierungskorrektur

      bool oOrientierung;
      // With a true flag the offset double must follow; if it is missing, the else branch marks
      // failure.
      if ( oErfolg && obArgs.BooleanGet(out oOrientierung) ) {
        if ( oOrientierung ) {
          double dOffset;
          if ( obArgs.DoubleGet(out dOffset) ) {
            // A NaN offset or a missing adjustment interface skips the change silently and still
            // counts as success.
            if ( !Double.IsNaN(dOffset) && obPolarHorizontalAngleAdjustment != null ) {
              // Systemorientierung
              IAsyncResult oHandle;
              try {
                oHandle = obPolarHorizontalAngleAdjustment.BeginSetHorizontalAngleOffset(dOffset, null, null);
              } catch ( Exception err ) {
                DoMessageException(err);
                oHandle = null;
                oErfolg = false;
              }
              // Begin/poll/End pattern: DoMessageLoop keeps processing messages while the call
              // runs. The field is re-checked on every pass, so the wait ends if it is cleared
              // meanwhile, and End is then skipped.
              while ( obPolarHorizontalAngleAdjustment != null && oHandle != null && oHandle.IsCompleted == false ) { DoMessageLoop(); }
              if ( obPolarHorizontalAngleAdjustment != null && oHandle != null ) {
                try {
                  obPolarHorizontalAngleAdjustment.EndSetHorizontalAngleOffset(oHandle);
                } catch ( Exception err ) {
                  DoMessageException(err);
                  oErfolg = false;
                }
              }
            }
          } else {
            oErfolg = false;
          }
        }
      }

      // Zieleinstellungen

      bool oZiel;
      if ( oErfolg && obArgs.BooleanGet(out oZiel) ) {
        if ( oZiel ) {

          double dSuchbereichVon, dSuchbereichBis;
          bool oSignalschwach;
          // All three values must be present, or the section fails even when the device has no
          // direct-reflex interface.
          if ( obArgs.DoubleGet(out dSuchbereichVon) && obArgs.DoubleGet(out dSuchbereichBis) && obArgs.BooleanGet(out oSignalschwach) ) {
            // Zieleinstellungen
            if ( obPolarTargetDirectReflexAdvanced != null ) {
              try {
                // NaN for either bound means "use the device limit".
                if ( Double.IsNaN(dSuchbereichVon) ) {
                  dSuchbereichVon = obPolarTargetDirectReflexAdvanced.DRSearchRangeMinLimit;
                }
                if ( Double.IsNaN(dSuchbereichBis) ) {
                  dSuchbereichBis = obPolarTargetDirectReflexAdvanced.DRSearchRangeMaxLimit;
                }
                // Forces the range to be at least 1.0 wide before clamping. Example: Von 10, Bis 8
                // gives Bis 11, then Min = max(MinLimit, 10) and Max = min(MaxLimit, 11). Because
                // clamping follows the widening, a Von close to MaxLimit can still give a narrower
                // range.
                dSuchbereichBis = Math.Max(dSuchbereichBis, dSuchbereichVon + 1.0);
                obPolarTargetDirectReflexAdvanced.DRSearchRangeMin = Math.Max(obPolarTargetDirectReflexAdvanced.DRSearchRangeMinLimit, dSuchbereichVon);
                obPolarTargetDirectReflexAdvanced.DRSearchRangeMax = Math.Min(obPolarTargetDirectReflexAdvanced.DRSearchRangeMaxLimit, dSuchbereichBis);
                obPolarTargetDirectReflexAdvanced.UseWeakSignal = oSignalschwach;
              } catch ( Exception err ) {
                DoMessageException(err);
                oErfolg = false;
              }
              // Ziel übernehmen
              if ( oErfolg && obPolarTargetCurrent == obPolarTargetDirectReflexAdvanced ) {
                // The new settings reach the instrument through PolarSetTarget only when direct
                // reflex is the current target; its result becomes the section's success.
                oErfolg = PolarSetTarget(obPolarTargetDirectReflexAdvanced);
              }
            }
          } else {
            oErfolg = false;
          }
        }
      }

      // statusleuchte

      bool oStatus;
      if ( oErfolg && obArgs.BooleanGet(out oStatus) ) {
        if ( oStatus ) {
          uint iStatus;
          if ( obArgs.UnsignedIntegerGet(out iStatus) ) {
            // The cast has no range check; unknown values reach the default branch and switch the
            // light Off.
            RALVITECPolarTILStatus TILStatus = (RALVITECPolarTILStatus)iStatus;
            if ( obPolarStatusLight != null ) {
              List<IStatusLightConfiguration> aoConfigurations = null;
              try {
                if ( obPolarStatusLight.IsSupported(StatusLightType.ReflectorlessDirectReflexState) == true ) {
                  // A fresh configuration at brightness 100 is sent as a one-element list. If the
                  // light type is unsupported, aoConfigurations stays null, nothing is sent and
                  // the section still succeeds.
                  IStatusLightConfiguration oConfiguration = obPolarStatusLight.CreateStatusLightConfiguration(StatusLightType.ReflectorlessDirectReflexState);
                  switch ( TILStatus ) {
                    case RALVITECPolarTILStatus.tilAn:
                      oConfiguration.LightState = StatusLightState.On;
                      break;
                    case RALVITECPolarTILStatus.tilLangsam:
                      oConfiguration.LightState = StatusLightState.Blink;
                      break;
                    default:
                      oConfiguration.LightState = StatusLightState.Off;
                      break;
                  }
                  oConfiguration.Brightness = 100;
                  aoConfigurations = new List<IStatusLightConfiguration>();
                  aoConfigurations.Add(oConfiguration);
                }
              } catch ( Exception err ) {
                DoMessageException(err);
                oErfolg = false;
              }
              if ( aoConfigurations != null ) {
                IAsyncResult oHandle;
                try {
                  oHandle = obPolarStatusLight.BeginSetStatusLightConfiguration(aoConfigurations, null, null);
                } catch ( Exception err ) {
                  DoMessageException(err);
                  oHandle = null;
                  oErfolg = false;
                }
                // Same wait pattern as the angle offset: poll until done while pumping messages,
                // then End only if the interface still exists.
                while ( obPolarStatusLight != null && oHandle != null && oHandle.IsCompleted == false ) { DoMessageLoop(); }
                if ( obPolarStatusLight != null && oHandle != null ) {
                  try {
                    obPolarStatusLight.EndSetStatusLightConfiguration(oHandle);
                  } catch ( Exception err ) {
                    DoMessageException(err);
                    oErfolg = false;
                  }
                }
              }
            }
          } else {
            oErfolg = false;
          }
        }
      }

      // Fortschrittlicher Laser

      bool oLicht;
      if ( oErfolg && obArgs.BooleanGet(out oLicht) ) {
        if ( oLicht ) {
          uint iLicht;
          if ( obArgs.UnsignedIntegerGet(out iLicht) ) {
            // The requested mode is stored in the field whenever the laser pointer interface
            // exists, even if it is not the current target. PolarParameterGet then reports it, and
            // it is available when the pointer is next applied.
            RALVITECPolarLaserOperationMode LichtBetrieb = (RALVITECPolarLaserOperationMode)iLicht;
            if ( obPolarTargetLaserPointerAdvanced != null ) {
              switch ( LichtBetrieb ) {
                case RALVITECPolarLaserOperationMode.lomLangstreckenBlinken:
                  this.PolarLaserPointerAdvancedOperationMode = LaserPointerOperationMode.Blinking;
                  break;
                case RALVITECPolarLaserOperationMode.lomWenigLicht:
                  this.PolarLaserPointerAdvancedOperationMode = LaserPointerOperationMode.Dim;
                  break;
                default:
                  this.PolarLaserPointerAdvancedOperationMode = LaserPointerOperationMode.Flickering;
                  break;
              }
              if ( obPolarTargetCurrent == obPolarTargetLaserPointerAdvanced ) {
                try {
                  // The device is updated only when the pointer is the current target and not Off,
                  // so a switched-off pointer stays off. PolarVideoLaserCheck runs before
                  // PolarSetTarget so that video can move away from a camera that conflicts with
                  // the pointer.
                  if ( obPolarTargetLaserPointerAdvanced.OperationMode != LaserPointerOperationMode.Off ) {
                    obPolarTargetLaserPointerAdvanced.OperationMode = this.PolarLaserPointerAdvancedOperationMode;
                    this.PolarVideoLaserCheck();
                    oErfolg = this.PolarSetTarget(obPolarTargetLaserPointerAdvanced);
                  }
                } catch ( Exception err ) {
                  DoMessageException(err);
                  oErfolg = false;
                }
              }
            }
          } else {
            oErfolg = false;
          }
        }
      }

      // Zurückgeben

      obResult.Length(1);          // Länge des Byte-Array in Byte: 1 Bestätigungszweige à 1 Byte
      // False if any section that ran failed or lacked an argument; sections after the failure
      // were neither read nor applied.
      obResult.BooleanSet(oErfolg);
    }

    private void PolarKameraParameterGet(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult) {
      // Prüfung der Argumente
      string sKamera;
      RALVITECPolarKameraInformation obKamera;
      // A missing name or an unknown camera returns without writing a reply.
      if ( obArgs.StringGet(out sKamera) == false || PolarKameraGet(sKamera, out obKamera) == false ) { return; }

      int iBildhelligkeit_von, iBildhelligkeit_bis, iBildschaerfe_bis;
      // Selection lists are '|'-separated and always start with "Automatisch". Example: with
      // Cloudy and Outdoor supported, the list becomes "Automatisch|Bewölkt|Tageslicht".
      string sWeissabgleich_Auswahl = "Automatisch";
      string sWeissabgleich = "Automatisch";

      // Videobildparameter ermitteln
      iBildhelligkeit_von = obKamera.iHelligkeit;
      // Without a brightness parameter, min and max both equal the current brightness, which gives
      // a single-value range.
      iBildhelligkeit_bis = obKamera.iHelligkeit;
      iBildschaerfe_bis = obKamera.iSchaerfe;

      // Auswahllisten ermitteln
      string sBildgroesse_Auswahl;
      string sBildgroesse = PolarImageResolutionToString(obKamera.BildGroesse);
      sBildgroesse_Auswahl = sBildgroesse;
      if ( obKamera.obImage != null ) {
        if ( obKamera.obImage.IsSupported(CaptureParameterType.WhiteBalance) ) {
          try {
            ICaptureParameterWhiteBalance obParameter = obKamera.obImage.CreateCaptureParameter(CaptureParameterType.WhiteBalance) as ICaptureParameterWhiteBalance;
            if ( obParameter != null ) {
              if ( obParameter.IsSupported(WhiteBalanceType.Cloudy) ) {
                sWeissabgleich_Auswahl += "|Bewölkt";
              }
              if ( obParameter.IsSupported(WhiteBalanceType.Outdoor) ) {
                sWeissabgleich_Auswahl += "|Tageslicht";
              }
              if ( obParameter.IsSupported(WhiteBalanceType.Tungsten) ) {
                sWeissabgleich_Auswahl += "|Glühlampe";
              }
              if ( obParameter.IsSupported(WhiteBalanceType.Fluorescent) ) {
                sWeissabgleich_Auswahl += "|Neon";
              }
            }
          } catch { }
          // The current white balance name is derived only when white balance is supported;
          // Automatic and any unmapped value keep "Automatisch".
          switch ( obKamera.Weissabgleich ) {
            case WhiteBalanceType.Cloudy:
              sWeissabgleich = "Bewölkt";
              break;
            case WhiteBalanceType.Outdoor:
              sWeissabgleich = "Tageslicht";
              break;
            case WhiteBalanceType.Tungsten:
              sWeissabgleich = "Glühlampe";
              break;
            case WhiteBalanceType.Fluorescent:
              sWeissabgleich = "Neon";
              break;
            default:
              break;
          }
        }
        if ( obKamera.obImage.IsSupported(CaptureParameterType.Brightness) ) {
          try {
            ICaptureParameterBrightness obParameter = obKamera.obImage.CreateCaptureParameter(CaptureParameterType.Brightness) as ICaptureParameterBrightness;
            if ( obParameter != null ) {
              iBildhelligkeit_von = obParameter.MinBrightness;
              iBildhelligkeit_bis = obParameter.MaxBrightness;
              // Clamps the stored brightness into the device range and writes it back, so a Get
              // can change camera state. Example: range 0..10 with stored 15 stores and reports
              // 10.
              obKamera.iHelligkeit = Math.Max(obParameter.MinBrightness, Math.Min(obParameter.MaxBrightness, obKamera.iHelligkeit));
            }
          } catch { }
        }
        if ( obKamera.obImage.IsSupported(CaptureParameterType.Sharpness) ) {
          try {
            ICaptureParameterSharpness obParameter = obKamera.obImage.CreateCaptureParameter(CaptureParameterType.Sharpness) as ICaptureParameterSharpness;
            if ( obParameter != null ) {
              iBildschaerfe_bis = obParameter.MaxSharpnessValue;
              // The sharpness lower bound is fixed at 0; only the maximum comes from the device.
              obKamera.iSchaerfe = Math.Max(0, Math.Min(obParameter.MaxSharpnessValue, obKamera.iSchaerfe));
            }
          } catch { }
        }
        if ( obKamera.obImage.IsSupported(CaptureParameterType.ImageResolution) ) {
          try {
            ICaptureParameterImageResolution obParameter = obKamera.obImage.CreateCaptureParameter(CaptureParameterType.ImageResolution) as ICaptureParameterImageResolution;
            if ( obParameter != null ) {
              // When the resolution parameter is available, the list is rebuilt from the supported
              // resolutions and stays empty if the device lists none. Otherwise it holds only the
              // current size.
              sBildgroesse_Auswahl = "";
              foreach ( Resolution iResolution in obParameter.ListSupportedResolutions() ) {
                if ( string.IsNullOrEmpty(sBildgroesse_Auswahl) ) {
                  sBildgroesse_Auswahl = PolarImageResolutionToString(iResolution);
                } else {
                  sBildgroesse_Auswahl = sBildgroesse_Auswahl + "|" + PolarImageResolutionToString(iResolution);
                }
              }
            }
          } catch { }
        }
      }

      // Zurückgeben
      obResult.Length(48 + sWeissabgleich_Auswahl.Length + 1 + sWeissabgleich.Length + 1 + sBildgroesse_Auswahl.Length + 1 + sBildgroesse.Length + 1);   // Länge des Byte-Array in Byte: Zeichenketten je mit Null-Byte
      obResult.BooleanSet(true);
      // Reports whether the camera has the Fokus property, telling the receiver whether
      // dFokusdistanz is meaningful.
      obResult.BooleanSet((obKamera.Eigenschaften & RALVITECPolarKameraEigenschaft.Fokus) != 0);
      obResult.DoubleSet(obKamera.dFokusdistanz);
      obResult.DoubleSet(obKamera.dBildQualitaet);
      obResult.UnsignedIntegerSet((uint)obKamera.Typ);
      obResult.IntegerSet(iBildhelligkeit_von);
      obResult.IntegerSet(iBildhelligkeit_bis);
      obResult.IntegerSet(obKamera.iHelligkeit);
      obResult.IntegerSet(iBildschaerfe_bis);
      obResult.IntegerSet(obKamera.iSchaerfe);
      obResult.StringSet(sWeissabgleich_Auswahl);
      obResult.StringSet(sWeissabgleich);
      obResult.StringSet(sBildgroesse_Auswahl);
      obResult.StringSet(sBildgroesse);
    }

    /// <summary>
    /// Argument order is name, white balance, brightness, sharpness, focus distance, resolution,
    /// quality, which differs from the Get reply order. Every argument must parse, or nothing
    /// changes and the reply is false.
    /// </summary>
    private void PolarKameraParameterSet(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult) {
      // Prüfung der Argumente
      bool oErfolg = false;
      string sKamera, sWeissabgleich, sBildgroesse;
      RALVITECPolarKameraInformation obKamera;
      int iBildhelligkeit, iBildschaerfe;
      double dFokusdistanz, dBildQualitaet;
      if ( obArgs.StringGet(out sKamera) == true &&
           PolarKameraGet(sKamera, out obKamera) &&
           obArgs.StringGet(out sWeissabgleich) == true &&
           obArgs.IntegerGet(out iBildhelligkeit) == true &&
           obArgs.IntegerGet(out iBildschaerfe) == true &&
           obArgs.DoubleGet(out dFokusdistanz) == true &&
           obArgs.StringGet(out sBildgroesse) == true &&
           obArgs.DoubleGet(out dBildQualitaet) == true ) {
        oErfolg = true;
        // Videobildparameter setzen
        if ( obKamera.obImage != null ) {
          if ( obKamera.obImage.IsSupported(CaptureParameterType.WhiteBalance) ) {
            try {
              ICaptureParameterWhiteBalance obParameter = obKamera.obImage.CreateCaptureParameter(CaptureParameterType.WhiteBalance) as ICaptureParameterWhiteBalance;
              if ( obParameter != null ) {
                // Names must match the German labels produced by PolarKameraParameterGet exactly.
                // An unknown or unsupported name falls back to Automatic.
                if ( sWeissabgleich == "Bewölkt" && obParameter.IsSupported(WhiteBalanceType.Cloudy) == true ) {
                  obKamera.Weissabgleich = WhiteBalanceType.Cloudy;
                } else if ( sWeissabgleich == "Tageslicht" && obParameter.IsSupported(WhiteBalanceType.Outdoor) == true ) {
                  obKamera.Weissabgleich = WhiteBalanceType.Outdoor;
                } else if ( sWeissabgleich == "Glühlampe" && obParameter.IsSupported(WhiteBalanceType.Tungsten) == true ) {
                  obKamera.Weissabgleich = WhiteBalanceType.Tungsten;
                } else if ( sWeissabgleich == "Neon" && obParameter.IsSupported(WhiteBalanceType.Fluorescent) == true ) {
                  obKamera.Weissabgleich = WhiteBalanceType.Fluorescent;
                } else {
                  obKamera.Weissabgleich = WhiteBalanceType.Automatic;
                }
              }
            } catch { }
          }
          if ( obKamera.obImage.IsSupported(CaptureParameterType.Brightness) ) {
            try {
              ICaptureParameterBrightness obParameter = obKamera.obImage.CreateCaptureParameter(CaptureParameterType.Brightness) as ICaptureParameterBrightness;
              if ( obParameter != null ) {
                // Out-of-range input is clamped, not rejected. Example: range 0..10 with request
                // 15 stores 10, and success stays true.
                obKamera.iHelligkeit = Math.Max(obParameter.MinBrightness, Math.Min(obParameter.MaxBrightness, iBildhelligkeit));
              }
            } catch { }
          }
          if ( obKamera.obImage.IsSupported(CaptureParameterType.Sharpness) ) {
            try {
              ICaptureParameterSharpness obParameter = obKamera.obImage.CreateCaptureParameter(CaptureParameterType.Sharpness) as ICaptureParameterSharpness;
              if ( obParameter != null ) {
                obKamera.iSchaerfe = Math.Max(0, Math.Min(obParameter.MaxSharpnessValue, iBildschaerfe));
              }
            } catch { }
          }
          // Stored only for cameras with the Fokus property. NaN is allowed; PolarKameraFokusCheck
          // treats it as infinity focus.
          if ( ( obKamera.Eigenschaften & RALVITECPolarKameraEigenschaft.Fokus ) != 0 ) {
            obKamera.dFokusdistanz = dFokusdistanz;
          }
          // An unsupported resolution string leaves the current size unchanged without failing.
          if ( obKamera.obImage.IsSupported(CaptureParameterType.ImageResolution) ) {
            try {
              ICaptureParameterImageResolution obParameter = obKamera.obImage.CreateCaptureParameter(CaptureParameterType.ImageResolution) as ICaptureParameterImageResolution;
              if ( obParameter != null ) {
                Resolution eBildgroesse = PolarImageResolutionFromString(sBildgroesse);
                if ( obParameter.IsSupported(eBildgroesse) ) {
                  obKamera.BildGroesse = eBildgroesse;
                }
              }
            } catch { }
          }
          // Stored without a range check, and only when the camera has an image interface.
          obKamera.dBildQualitaet = dBildQualitaet;
        }
        // Kameraparameter aktualisieren
        if ( obKamera == this.obPolarKameraVideo ) {
          // Only the active video camera is pushed to the device at once; changes to any other
          // camera stay in its information object.
          this.PolarVideoParameterUpdate();
        }
      }
      // Zurückgeben
      obResult.Length(1);          // Länge des Byte-Array in Byte: 1 Bestätigungszweige à 1 Byte
      obResult.BooleanSet(oErfolg);
    }

    /// <summary>
    /// Computes dPolarStreckenfaktor from the device's carrier wavelength and refractive index
    /// together with air pressure and temperature. PolarParameterSet calls it after storing new
    /// atmospheric values.
    /// </summary>
    private void PolarStreckenkorrekturParameterUpdate() {
      // Parameter ermitteln
      double dLambda = Double.NaN;      // Lambdawert für die Ppm-Bestimmung
      double dBrechungsindex = Double.NaN;          // Brechungsindex
      // Fallback values, used when neither a stored value nor a sensor reading is available.
      double dLuftdruck = 1023.25;      // Luftdruck
      double dTemperatur = 20.0;      // Lufttemperatur
      if ( obPolarPpmCorrectionParameter != null ) {
        try {
          dLambda = obPolarPpmCorrectionParameter.CarrierWaveLength;
          dBrechungsindex = obPolarPpmCorrectionParameter.RefractiveIndex;
        } catch {
          dLambda = Double.NaN;
          dBrechungsindex = Double.NaN;
        }
      }
      // Precedence for each value: the value stored by PolarParameterSet if not NaN, then the
      // sensor, then the default.
      if ( Double.IsNaN(dPolarLuftdruck) == false ) {
        dLuftdruck = dPolarLuftdruck;
      } else if ( obPolarPressure != null ) {
        try {
          dLuftdruck = obPolarPressure.GetPressure();
        } catch {
          dLuftdruck = 1023.25;
        }
      }
      if ( Double.IsNaN(dPolarTemperatur) == false ) {
        dTemperatur = dPolarTemperatur;
      } else if ( obPolarTemperature != null ) {
        try {
          // The lower clamp keeps 273.16 + temperature positive (at least 0.16), so the division
          // below cannot hit zero or flip sign.
          dTemperatur = Math.Max(-273.0, obPolarTemperature.GetTemperature());
        } catch {
          dTemperatur = 20.0;
        }
      }
      // Berechnen
      if ( double.IsNaN(dLambda) == false && double.IsNaN(dBrechungsindex) == false && double.IsNaN(dLuftdruck) == false && double.IsNaN(dTemperatur) == false ) {
        // ppm = index - lambda * pressure / (273.16 + temperature), and factor = 1 + ppm * 1e-6.
        // Example: index 280, lambda 79, pressure 1013.25, temperature 20 gives 80046.75 / 293.16
        // ≈ 273.05, ppm ≈ 6.95, factor ≈ 1.00000695.
        this.dPolarStreckenfaktor = 1.0 + ( dBrechungsindex - ( dLambda * dLuftdruck / ( 273.16 + dTemperatur ) ) ) * 1e-6;
      } else {
        // Without the ppm parameter interface, or after a read exception, the factor is 1.0,
        // meaning no correction.
        this.dPolarStreckenfaktor = 1.0;
      }
    }

    /// <summary>
    /// When video runs on a camera flagged as conflicting with the laser pointer, and the pointer
    /// is the current target and not Off, video is stopped and restarted on the first camera in
    /// obPolarKameraList that has a video interface and no conflict flag. If no such camera exists,
    /// video stays stopped. PolarVideoStop clears oPolarVideoAktiv, which lets PolarVideoStart's
    /// guard pass.
    /// </summary>
    private void PolarVideoLaserCheck() {
      if ( this.oPolarVideoAktiv == false ) { return; }
      if ( this.obPolarKameraVideo == null ) { return; }
      if ( ( this.obPolarKameraVideo.Eigenschaften & RALVITECPolarKameraEigenschaft.TargetLaserPointerAdvancedKonflikt ) == 0 ) { return; }
      if ( this.obPolarTargetLaserPointerAdvanced == null ) { return; }
      if ( this.obPolarTargetCurrent != this.obPolarTargetLaserPointerAdvanced ) { return; }
      try {
        if ( this.obPolarTargetLaserPointerAdvanced.OperationMode != LaserPointerOperationMode.Off ) {
          PolarVideoStop();
          foreach ( RALVITECPolarKameraInformation obKamera in this.obPolarKameraList ) {
            if ( obKamera.obVideo != null && ( obKamera.Eigenschaften & RALVITECPolarKameraEigenschaft.TargetLaserPointerAdvancedKonflikt ) == 0 ) {
              this.obPolarKameraVideo = obKamera;
              PolarVideoStart();
              break;
            }
          }
        }
      } catch ( Exception err ) {
        DoMessageException(err);
      }
    }

    /// <summary>
    /// The reverse of PolarVideoLaserCheck: when the given camera conflicts, the pointer is
    /// switched Off and the target is re-applied. The result of PolarSetTarget is ignored, and
    /// exceptions are only reported.
    /// </summary>
    private void PolarKameraLaserCheck(RALVITECPolarKameraInformation obKamera) {
      if ( obKamera == null ) { return; }
      if ( ( obKamera.Eigenschaften & RALVITECPolarKameraEigenschaft.TargetLaserPointerAdvancedKonflikt ) == 0 ) { return; }
      if ( this.obPolarTargetLaserPointerAdvanced == null ) { return; }
      if ( this.obPolarTargetCurrent != this.obPolarTargetLaserPointerAdvanced ) { return; }
      try {
        if ( this.obPolarTargetLaserPointerAdvanced.OperationMode != LaserPointerOperationMode.Off ) {
          this.obPolarTargetLaserPointerAdvanced.OperationMode = LaserPointerOperationMode.Off;
          this.PolarSetTarget(this.obPolarTargetLaserPointerAdvanced);
        }
      } catch ( Exception err ) {
        DoMessageException(err);
      }
    }

    /// <summary>
    /// NaN focus distance selects infinity mode; any other value selects manual mode and focuses to
    /// that distance. Errors are reported, not propagated, so video start continues.
    /// </summary>
    private void PolarKameraFokusCheck(RALVITECPolarKameraInformation obKamera) {
      if ( obKamera == null ) { return; }
      if ( obKamera.obCamera == null ) { return; }
      // Fokus
      if ( obKamera.obCamera.HasFeature(CameraFeatureType.Focus) == true ) {
        ICameraFeatureFocus obFocus = obKamera.obCamera.GetFeature<ICameraFeatureFocus>(CameraFeatureType.Focus);
        if ( obFocus != null ) {
          try {
            if ( double.IsNaN(obKamera.dFokusdistanz) ) {
              obFocus.FocusMode = FocusMode.Infinity;
            } else {
              obFocus.FocusMode = FocusMode.Manual;
              obFocus.FocusToDistance(obKamera.dFokusdistanz);
            }
          } catch ( Exception err ) {
            DoMessageException(err);
          }
        }
      }
    }

    /// <summary>
    /// Returns false when there is no camera, no video interface, or video is already active. The
    /// laser check runs first so a conflicting pointer is off before streaming begins.
    /// </summary>
    private bool PolarVideoStart() {
      if ( this.obPolarKameraVideo == null || this.obPolarKameraVideo.obVideo == null || this.oPolarVideoAktiv == true ) { return false; }
      bool oErfolg = false;
      // Zielpunktsymbol ausschalten
      PolarKameraLaserCheck(this.obPolarKameraVideo);
      // Fokussierung setzen
      PolarKameraFokusCheck(this.obPolarKameraVideo);
      // Video starten
      List<IVideoCaptureParameter> oListe = this.obPolarKameraVideo.VideoParameterList();
      IAsyncResult oHandle;
      try {
        // Removing the handler before adding it keeps repeated starts from registering
        // PolarVideoUpdate twice; removing an unregistered delegate does nothing.
        this.obPolarKameraVideo.obVideo.VideoUpdate -= new EventHandler<VideoStreamingUpdateEventArgs>(PolarVideoUpdate);
        this.obPolarKameraVideo.obVideo.VideoUpdate += new EventHandler<VideoStreamingUpdateEventArgs>(PolarVideoUpdate);
        oHandle = this.obPolarKameraVideo.obVideo.BeginStartVideo(oListe, null, null);
      } catch ( Exception err ) {
        DoMessageException(err);
        oHandle = null;
      }
      // Same wait pattern: the loop ends early if the camera or its video interface is cleared
      // during DoMessageLoop.
      while ( this.obPolarKameraVideo != null && this.obPolarKameraVideo.obVideo != null && oHandle != null && oHandle.IsCompleted == false ) { DoMessageLoop(); }
      if ( this.obPolarKameraVideo != null && this.obPolarKameraVideo.obVideo != null && oHandle != null ) {
        try {
          this.obPolarKameraVideo.obVideo.EndStartVideo(oHandle);
          oErfolg = true;
          // The active flag is set only after EndStartVideo succeeds, so a failed start leaves
          // PolarVideoStart callable again.
          this.oPolarVideoAktiv = true;
        } catch ( Exception err ) {
          DoMessageException(err);
        }
      }
      return oErfolg;
    }

    private bool PolarVideoStop() {
      // Returns false unless video is active; the handler is removed only after End has been
      // attempted.
      if ( this.obPolarKameraVideo == null || this.obPolarKameraVideo.obVideo == null || this.oPolarVideoAktiv == false ) { return false; }
      bool oErfolg = false;
      IAsyncResult oHandle;
      try {
        oHandle = this.obPolarKameraVideo.obVideo.BeginStopVideo(null, null);
      } catch ( Exception err ) {
        DoMessageException(err);
        oHandle = null;
      }
      while ( this.obPolarKameraVideo != null && this.obPolarKameraVideo.obVideo != null && oHandle != null && oHandle.IsCompleted == false ) { DoMessageLoop(); }
      if ( this.obPolarKameraVideo != null && this.obPolarKameraVideo.obVideo != null && oHandle != null ) {
        try {
          this.obPolarKameraVideo.obVideo.EndStopVideo(oHandle);
          oErfolg = true;
        } catch ( Exception err ) {
          DoMessageException(err);
        }
        try {
          this.obPolarKameraVideo.obVideo.VideoUpdate -= new EventHandler<VideoStreamingUpdateEventArgs>(PolarVideoUpdate);
        } catch { }
      }
      // Videoparameter zurücksetzen
      this.oPolarVideoAktiv = false;
      // The cached image geometry, calibration and beam position are reset even when stopping
      // failed, so oPolarVideoAktiv is false afterwards in every case that passes the guard.
      this.obPolarVideoImageCalibration = null;
      this.oPolarVideoImageFlipped = false;
      this.iPolarVideoImageWidth = -1;
      this.iPolarVideoImageHeight = -1;
      this.dPolarVideoImageHZ = double.NaN;
      this.dPolarVideoImageVZ = double.NaN;
      this.dPolarVideoImageSD = double.NaN;
      this.iPolarVideoImageBeamX = -1;
      this.iPolarVideoImageBeamY = -1;
      return oErfolg;
    }

  }

}
