/*
 * Serves total-station requests that arrive as message blocks. Each handler reads its arguments in
 * a fixed order from an RALVITECMessageBlockRead, drives the instrument through Trimble SSI
 * interfaces held in shared fields, and writes a length followed by its result values to an
 * RALVITECMessageBlockWrite, unless a guard returns early. Long instrument operations share one
 * pattern: call Begin, pump DoMessageLoop until IsCompleted, then call End, with exceptions handed
 * to DoMessageException. Failures usually show up as a false flag or NaN values rather than as an
 * exception. Shared state links the handlers: obPolarTargetCurrent decides which target-specific
 * branch runs, and oPolarInstrumentInBewegung is true while the servo turns or searches. The
 * image-position and zoom handlers do nothing unless the video fields oPolarVideoAktiv,
 * obPolarKameraVideo, the calibration and the image size are set.
 */
using System;
using System.Linq;
using Trimble.Ssi;
using Trimble.Csi;
using Trimble.Ssi.Interfaces;
using Trimble.Ssi.Interfaces.Servo;
using Trimble.Ssi.Interfaces.TotalStation;
using Trimble.Ssi.Interfaces.TotalStation.Observations;
using Trimble.Ssi.Interfaces.TotalStation.Search;
using Trimble.Ssi.Interfaces.TotalStation.Targets;
using Trimble.Ssi.Interfaces.Vision.Image;
using Trimble.Sil.Interfaces;

namespace RALVITEC
{
   /// <summary>
   /// Hauptklasse
   /// </summary>
   public partial class RALVITECConnection
   {
      #region Polar - Optisches System
      #region - Polar - Messung
      /// <summary>
      /// Distanz- und Richtungsmessung
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarMessung(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Returns without writing anything when the measurement or target interface is missing,
         // so the caller gets an empty result block.
         if (obPolarMeasurement == null)
            return;
         if (obPolarTargets == null)
            return;

         // The only argument selects a dual-face measurement (true) or a single-face one (false).
         // The return value of BooleanGet is not checked here.
         bool bMessungMit2Gesichtern;
         obArgs.BooleanGet(out bMessungMit2Gesichtern);

         if (!bMessungMit2Gesichtern)
         {
            // For a single-face measurement, a current target that is neither direct-reflex,
            // advanced direct-reflex, advanced laser pointer nor prism is replaced by the prism
            // target for this measurement, but only if a prism target exists. The same condition
            // is checked again afterwards so the target held in obPolarTargetCurrent is applied
            // again.
            if ((obPolarTargetCurrent != obPolarTargetDirectReflex) &&
                (obPolarTargetCurrent != obPolarTargetDirectReflexAdvanced) &&
                (obPolarTargetCurrent != obPolarTargetLaserPointerAdvanced) &&
                (obPolarTargetCurrent != obPolarTargetPrisma) &&
                (obPolarTargetPrisma != null))
               PolarSetTarget(obPolarTargetPrisma);
         }
         else
         {
            // Streckenkorrekturparameter vor der Dualface-Messung aktualisieren
            PolarStreckenkorrekturParameterUpdate();
         } // if (!bMessungMit2Gesichtern)

         // The measurement type follows the argument directly; the target handling above is the
         // only other difference between the two modes.
         MeasurementSettings obMeasurementSetting;
         if (bMessungMit2Gesichtern)
            obMeasurementSetting = new MeasurementSettings(MeasurementType.DualFace);
         else
            obMeasurementSetting = new MeasurementSettings(MeasurementType.SingleFace);

         try
         {
            // The pending result is kept in the field obPolarMeasureResult rather than in a local,
            // and it is cleared again once the measurement has been collected.
            obPolarMeasureResult = obPolarMeasurement.BeginMeasure(obMeasurementSetting, null, null);
         }
         catch (Exception oEx)
         {
            DoMessageException(oEx);
            obPolarMeasureResult = null;
         } // try

         // Blocks by pumping messages until the instrument finishes. Both fields are re-read on
         // every pass, so if either is cleared while messages are pumped, the wait ends and
         // EndMeasure is skipped.
         while ((obPolarMeasurement != null) &&
                (obPolarMeasureResult != null) &&
                (!obPolarMeasureResult.IsCompleted))
            DoMessageLoop();

         IObservationContainer oData;
         if ((obPolarMeasurement != null) &&
             (obPolarMeasureResult != null))
         {
            try
            {
               // EndMeasure returns the observations. If it throws, oData stays null and no result
               // block is written for this request.
               oData = obPolarMeasurement.EndMeasure(obPolarMeasureResult);
            }
            catch (Exception oEx)
            {
               DoMessageException(oEx);
               oData = null;
            } // try
         }
         else
            oData = null;

         // Clears the pending-measurement field whether or not the measurement succeeded.
         obPolarMeasureResult = null;

         // Bei der Einzelmessung muss das Ziel wieder zurueckgesetzt werden
         if (!bMessungMit2Gesichtern)
         {
            // Undoes the prism substitution for a single-face measurement by applying the stored
            // current target again. A null current target is skipped.
            if ((obPolarTargetCurrent != obPolarTargetDirectReflex) &&
                (obPolarTargetCurrent != obPolarTargetDirectReflexAdvanced) &&
                (obPolarTargetCurrent != obPolarTargetLaserPointerAdvanced) &&
                (obPolarTargetCurrent != obPolarTargetPrisma) &&
                (obPolarTargetCurrent != null))
               PolarSetTarget(obPolarTargetCurrent);
         } // if (!bMessungMit2Gesichtern)

         if (oData != null)
         {
            // Each value starts as NaN, so a missing angle or distance observation reaches the
            // caller as NaN instead of zero.
            double dHz = double.NaN;
            double dV = double.NaN;
            double dSD = double.NaN;
            try
            {
               // Angles are read only when the container actually holds an angle observation.
               if (oData.HasObservation<IAngleObservation>())
               {
                  IAngleObservation oAngleObservation = oData.GetObservation<IAngleObservation>();
                  dHz = oAngleObservation.Angles.HorizontalAngle;
                  dV = oAngleObservation.Angles.VerticalAngle;
               } // if (oData.HasObservation(typeof(IAngleObservation)))

               if (oData.HasObservation<IDistanceObservation>())
               {
                  IDistanceObservation oDistanceObservation = oData.GetObservation<IDistanceObservation>();
                  // The raw slope distance is multiplied by dPolarStreckenfaktor, e.g. 100.0 m
                  // with a factor of 1.00002 gives 100.002 m. The scaled value is also kept in
                  // dPolarLetzteSD for later use, and a NaN distance leaves both untouched.
                  if (!double.IsNaN(oDistanceObservation.SlopeDistance))
                  {
                     dSD = oDistanceObservation.SlopeDistance * dPolarStreckenfaktor;
                     dPolarLetzteSD = dSD;
                  } // if (!double.IsNaN(oDistanceObservation.SlopeDistance))
               } // if (oData.HasObservation(typeof(IDistanceObservation)))
            }
            catch (Exception oEx)
            {
               DoMessageException(oEx);
            } // try

            // Three doubles of eight bytes each are written, 24 bytes in all, in the order Hz, V,
            // SD. An exception while reading the observations still produces this block, holding
            // whatever values were read before it.
            obResult.Length(3 * 8);
            obResult.DoubleSet(dHz);
            obResult.DoubleSet(dV);
            obResult.DoubleSet(dSD);
         } // if (oData != null)
      } // private void PolarMessung
      #endregion

      #region - Polar - Position
      /// <summary>
      /// Position
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarPosition(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Without a servo interface the handler returns without any result block.
         if (obPolarServo == null)
            return;

         double dHz, dV;
         uint uiFace;
         bool bResult = false;

         // Reads Hz, V and the requested face in that order. If any read fails, nothing moves and
         // false is returned. Either angle may be NaN to leave that axis unchanged.
         if (obArgs.DoubleGet(out dHz) &&
             obArgs.DoubleGet(out dV) &&
             obArgs.UnsignedIntegerGet(out uiFace))
         {
            // Einordnung, ob sich das Fernrohr im definierten Gesicht befindet,
            // evtl. muss der Winkel korrigiert werden
            if ((uiFace != 0) && (obPolarFace != null))     // Gesicht definiert
            {
               // Face 0 means no face was requested. When a face is requested, the instrument is
               // asked which face it is in, and if the query fails the code assumes Face1.
               InstrumentFace oActualFace = InstrumentFace.Face1;
               IAsyncResult obFaceResult;
               try
               {
                  obFaceResult = obPolarFace.BeginGetFace(null, null);
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
                  obFaceResult = null;
               } // try

               // Waits for the face query, stopping early if obPolarFace is cleared while messages
               // are pumped.
               while ((obPolarFace != null) &&
                      (obFaceResult != null) &&
                      (!obFaceResult.IsCompleted))
                  DoMessageLoop();

               if ((obPolarFace != null) &&
                   (obFaceResult != null))
               {
                  try
                  {
                     oActualFace = obPolarFace.EndGetFace(obFaceResult);
                  }
                  catch (Exception oEx)
                  {
                     DoMessageException(oEx);
                  } // try
               } // if ((obPolarFace != null) && ...

               // When the requested face differs from the actual one, the direction is converted
               // to the other face: Hz gains π and V becomes 2π − V. For example Hz 1.0 and V 1.5
               // become Hz 4.1416 and V 4.7832. The sum for Hz is passed on as is, and face values
               // other than 1 and 2 leave the angles alone.
               if (((oActualFace == InstrumentFace.Face1) && (uiFace == 2)) ||
                   ((oActualFace == InstrumentFace.Face2) && (uiFace == 1)))
               {
                  if (!double.IsNaN(dHz))
                     dHz = dHz + Math.PI;
                  if (!double.IsNaN(dV))
                     dV = 2 * Math.PI - dV;
               } // if (((oActualFace == InstrumentFace.Face1) && (uiFace == 2)) ||
            } // if ((uiFace != 0) && (obPolarFace != null))

            // The kind of turn parameter depends on which angles are valid. If both are NaN,
            // oAngle stays null and the result is false.
            ITurnToParameter oAngle = null;
            if (!double.IsNaN(dHz) && !double.IsNaN(dV))
            {
               try
               {
                  ITurnToParameterAngle obTurnToParameterAngle = obPolarServo.CreateTurnToParameter(TurnToParameterType.Angle) as ITurnToParameterAngle;
                  // The vertical angle must lie within the Face1 or the Face2 limits of the
                  // created parameter. Outside both ranges no turn parameter is set and the
                  // instrument does not move.
                  if (((dV >= obTurnToParameterAngle.MinLimitVerticalAngle) && (dV <= obTurnToParameterAngle.MaxLimitVerticalAngle)) ||
                      ((dV >= obTurnToParameterAngle.MinLimitVerticalAngleF2) && (dV <= obTurnToParameterAngle.MaxLimitVerticalAngleF2)))
                  {
                     obTurnToParameterAngle.Angles = new SphericalAngles(dHz, dV);
                     oAngle = obTurnToParameterAngle;
                  } // if (((dV >= ...
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
               } // try
            } // if (!double.IsNaN(dHz) && !double.IsNaN(dV))
            else if (!double.IsNaN(dHz))
            {
               // With only Hz valid, a horizontal-only parameter is used, which has no limit
               // check.
               try
               {
                  // Nur horizontale Richtung
                  ITurnToParameterHorizontalAngle obTurnToParameterHorizontalAngle = obPolarServo.CreateTurnToParameter(TurnToParameterType.HorizontalAngle) as ITurnToParameterHorizontalAngle;
                  obTurnToParameterHorizontalAngle.HorizontalAngle = dHz;
                  oAngle = obTurnToParameterHorizontalAngle;
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
               } // try
            }
            else if (!double.IsNaN(dV))
            {
               try
               {
                  // Nur vertikale Richtung
                  ITurnToParameterVerticalAngle obTurnToParameterVerticalAngle = obPolarServo.CreateTurnToParameter(TurnToParameterType.VerticalAngle) as ITurnToParameterVerticalAngle;
                  // With only V valid, the same Face1/Face2 range check applies before the
                  // vertical-only parameter is used.
                  if (((dV >= obTurnToParameterVerticalAngle.MinLimitVerticalAngle) && (dV <= obTurnToParameterVerticalAngle.MaxLimitVerticalAngle)) ||
                      ((dV >= obTurnToParameterVerticalAngle.MinLimitVerticalAngleF2) && (dV <= obTurnToParameterVerticalAngle.MaxLimitVerticalAngleF2)))
                  {
                     obTurnToParameterVerticalAngle.VerticalAngle = dV;
                     oAngle = obTurnToParameterVerticalAngle;
                  } // if (((dV >= obTurnToParameterVerticalAngle.MinLimitVerticalAngle) && ...
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
               } // try
            } // if (!double.IsNaN(dV))

            // The motion flag is true for the whole turn, including the message pumping, and is
            // reset afterwards whether or not the turn succeeded.
            if (oAngle != null)
            {
               oPolarInstrumentInBewegung = true;

               try
               {
                  obPolarServoResult = obPolarServo.BeginTurnTo(oAngle, null, null);
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
                  obPolarServoResult = null;
               } // try

               // Waits for the servo turn, stopping early if the servo interface or its pending
               // result is cleared while messages are pumped.
               while ((obPolarServo != null) &&
                      (obPolarServoResult != null) &&
                      (!obPolarServoResult.IsCompleted))
                  DoMessageLoop();

               if ((obPolarServo != null) &&
                   (obPolarServoResult != null))
               {
                  try
                  {
                     // Success means only that EndTurnTo returned without throwing; the final
                     // angles are not checked.
                     obPolarServo.EndTurnTo(obPolarServoResult);
                     bResult = true;
                  }
                  catch (Exception oEx)
                  {
                     DoMessageException(oEx);
                  } // try
               } // if ((obPolarServo != null) && ...

               // Clears the pending servo result so no stale handle stays in the field.
               obPolarServoResult = null;

               oPolarInstrumentInBewegung = false;
            } // if (oAngle != null)
         } // if (obArgs.DoubleGet(out dHz) && ...

         // The result is one boolean byte.
         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // private void PolarPosition
      #endregion

      #region - Polar - Kompensator
      /// <summary>
      /// Kompensator überprüfen
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarKompensatorAktivGet(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // No compensator interface means no result block at all.
         if (obPolarCompensator == null)
            return;

         bool bIsCompensatorEnabled;
         try
         {
            // A failing query is reported through DoMessageException and answered as "disabled".
            bIsCompensatorEnabled = obPolarCompensator.IsCompensatorEnabled;
         }
         catch (Exception oEx)
         {
            DoMessageException(oEx);
            bIsCompensatorEnabled = false;
         } // try

         // One boolean byte holding the compensator state.
         obResult.Length(1);
         obResult.BooleanSet(bIsCompensatorEnabled);
      } // private void PolarKompensatorAktivGet

      /// <summary>
      /// Kompensator aktivieren / deaktivieren
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarKompensatorAktivSet(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Returns without any result block when the compensator interface is missing.
         if (obPolarCompensator == null)
            return;

         bool bNewValue;
         bool bResult = false;

         // True enables the compensator and false disables it. If the argument cannot be read,
         // false is returned and nothing changes.
         if (obArgs.BooleanGet(out bNewValue))
         {
            IAsyncResult obCompensatorResult;
            if (bNewValue)
            {
               try
               {
                  // Starts enabling asynchronously; a failing Begin leaves the result handle null.
                  obCompensatorResult = obPolarCompensator.BeginEnableCompensator(null, null);
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
                  obCompensatorResult = null;
               } // try

               // Pumps messages until enabling completes or the compensator field is cleared.
               while ((obPolarCompensator != null) &&
                      (obCompensatorResult != null) &&
                      (!obCompensatorResult.IsCompleted))
                  DoMessageLoop();

               try
               {
                  // The flag becomes true only if EndEnableCompensator returns without throwing.
                  obPolarCompensator.EndEnableCompensator(obCompensatorResult);
                  bResult = true;
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
               } // try
            }
            else
            {
               try
               {
                  // The disable path mirrors the enable path with BeginDisableCompensator and
                  // EndDisableCompensator.
                  obCompensatorResult = obPolarCompensator.BeginDisableCompensator(null, null);
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
                  obCompensatorResult = null;
               } // try

               while ((obPolarCompensator != null) &&
                      (obCompensatorResult != null) &&
                      (!obCompensatorResult.IsCompleted))
                  DoMessageLoop();

               try
               {
                  obPolarCompensator.EndDisableCompensator(obCompensatorResult);
                  bResult = true;
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
               } // try
            } // if (bNewValue)
         } // if (obArgs.BooleanGet(out bNewValue))

         // One boolean byte, true only when the chosen End call succeeded.
         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // private void PolarKompensatorAktivSet
      #endregion

      #region - Polar - Libellenwerte
      /// <summary>
      /// Libellenwerte ab- und anmelden
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarLibellenwerte(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Without a tilt interface the handler returns without a result block.
         if (obPolarTilt == null)
            return;

         bool bResult = false;

         bool bValuesOn;
         // True starts streaming tilt values and false stops it. An unreadable argument gives
         // false without calling the instrument.
         if (obArgs.BooleanGet(out bValuesOn))
         {
            IAsyncResult obTiltResult;
            if (bValuesOn)
            {
               try
               {
                  // Starts the tilt stream asynchronously and pumps messages until it completes.
                  obTiltResult = obPolarTilt.BeginStartStreamingTiltValues(null, null);
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
                  obTiltResult = null;
               } // try

               while ((obPolarTilt != null) &&
                      (obTiltResult != null) &&
                      (!obTiltResult.IsCompleted))
                  DoMessageLoop();

               try
               {
                  // Success is set only when EndStartStreamingTiltValues does not throw.
                  obPolarTilt.EndStartStreamingTiltValues(obTiltResult);
                  bResult = true;
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
               } // try
            }
            else
            {
               try
               {
                  // The stop path follows the same Begin, pump, End order as the start path.
                  obTiltResult = obPolarTilt.BeginStopStreamingTiltValues(null, null);
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
                  obTiltResult = null;
               } // try

               while ((obPolarTilt != null) &&
                      (obTiltResult != null) &&
                      (!obTiltResult.IsCompleted))
                  DoMessageLoop();

               try
               {
                  obPolarTilt.EndStopStreamingTiltValues(obTiltResult);
                  bResult = true;
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
               } // try
            } // if (bValuesOn)
         } // if (obArgs.BooleanGet(out bValuesOn))

         // One boolean byte reports whether the start or stop call succeeded.
         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // private void PolarLibellenwerte
      #endregion

      #region - Polar - Autolock per Taste
      /// <summary>
      /// Autolock per Taste ein- und ausschalten
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarAutolock(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Returns without a result block when no target interface is available.
         if (obPolarTargets == null)
            return;

         bool bResult = false;

         bool bAutolockAn;
         if (obArgs.BooleanGet(out bAutolockAn))
         {
            // Autolock can only be switched on an advanced prism target. Any other target, or an
            // unreadable argument, clears oPolarAutolockAktiv and returns false.
            if ((obPolarTargetCurrent != null) && (obPolarTargetCurrent is IPrismAdvancedTarget))
            {
               IPrismAdvancedTarget obPrismTarget = obPolarTargetCurrent as IPrismAdvancedTarget;

               // Starts as true, so a working mode that PolarTargetWorkingMode does not report as
               // changed still counts as success.
               bResult = true;
               // When PolarTargetWorkingMode returns true, the target is applied again so the new
               // working mode reaches the instrument, and the result then depends on that call.
               if (PolarTargetWorkingMode(obPrismTarget, bAutolockAn))
                  bResult = PolarSetTarget(obPolarTargetCurrent);

               // Pruefen, ob der Autolock aktiv ist
               try
               {
                  // The flag oPolarAutolockAktiv is taken from the target's actual working mode,
                  // not from the requested value.
                  oPolarAutolockAktiv = obPrismTarget.WorkingMode == WorkingMode.Autolock;
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
               } // try
            }
            else
               oPolarAutolockAktiv = false;
         }
         else
            oPolarAutolockAktiv = false;

         // One boolean byte with the outcome of switching.
         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // private void PolarAutolock
      #endregion

      #region - Polar - Suche Prisma
      /// <summary>
      /// Prisma oder Laser wird gesucht
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarSuche(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Returns without a result block when no search interface exists.
         if (obPolarSearch == null)
            return;

         bool bResult = false;
         double dBreiteSuche = double.NaN;
         double dHoeheSuche = double.NaN;

         // Reads the search width and then the height as relative angles. Both may be NaN to ask
         // for the default, and a current target is required.
         if (obArgs.DoubleGet(out dBreiteSuche) &&
             obArgs.DoubleGet(out dHoeheSuche) &&
             (obPolarTargetCurrent != null))
         {
            try
            {
               // Targets the search interface does not support get no search; the result is false
               // and the inputs are echoed back unchanged.
               if (obPolarSearch.IsTargetSupported(obPolarTargetCurrent))
               {
                  // The parameter object supplies the allowed minimum and maximum for both axes,
                  // and the chosen sizes are stored back into it.
                  ISearchParameterRelativeAngles obParameterRelativeAngles = obPolarSearch.CreateParameter(SearchParameterType.RelativeAngles) as ISearchParameterRelativeAngles;

                  // NaN becomes a quarter of the maximum but not less than the minimum; other
                  // values are capped at a quarter of the maximum. For example with min 0.01 and
                  // max 2.0, NaN gives 0.5 and 1.0 is capped to 0.5.
                  if (double.IsNaN(dBreiteSuche))
                     dBreiteSuche = Math.Max(obParameterRelativeAngles.HorizontalAngleMinimum, obParameterRelativeAngles.HorizontalAngleMaximum / 4);
                  else
                     dBreiteSuche = Math.Max(obParameterRelativeAngles.HorizontalAngleMinimum, Math.Min(dBreiteSuche, obParameterRelativeAngles.HorizontalAngleMaximum / 4));

                  // The height uses the same rule with the vertical limits.
                  if (double.IsNaN(dHoeheSuche))
                     dHoeheSuche = Math.Max(obParameterRelativeAngles.VerticalAngleMinimum, obParameterRelativeAngles.VerticalAngleMaximum / 4);
                  else
                     dHoeheSuche = Math.Max(obParameterRelativeAngles.VerticalAngleMinimum, Math.Min(dHoeheSuche, obParameterRelativeAngles.VerticalAngleMaximum / 4));

                  // Sicherstellen, dass Eingabe innerhalb des definierten Suchbereiches liegt
                  dBreiteSuche = Math.Min(Math.Max(dBreiteSuche, obParameterRelativeAngles.HorizontalAngleMinimum), obParameterRelativeAngles.HorizontalAngleMaximum);
                  dHoeheSuche = Math.Min(Math.Max(dHoeheSuche, obParameterRelativeAngles.VerticalAngleMinimum), obParameterRelativeAngles.VerticalAngleMaximum);

                  // The clamped sizes are written into the parameter and also returned to the
                  // caller, so the caller learns the area actually searched.
                  obParameterRelativeAngles.HorizontalAngle = dBreiteSuche;
                  obParameterRelativeAngles.VerticalAngle = dHoeheSuche;

                  // Marks the instrument as moving for the whole search; both the normal path and
                  // the exception path reset the flag.
                  oPolarInstrumentInBewegung = true;

                  try
                  {
                     // Keeps the pending search in the field obPolarSearchResult, which is cleared
                     // once the search has ended.
                     obPolarSearchResult = obPolarSearch.BeginSearch(obParameterRelativeAngles, null, null);
                  }
                  catch (Exception oEx)
                  {
                     DoMessageException(oEx);
                     obPolarSearchResult = null;
                  } // try

                  // Pumps messages until the search completes, or until obPolarSearch or its
                  // pending result is cleared.
                  while ((obPolarSearch != null) &&
                         (obPolarSearchResult != null) &&
                         (!obPolarSearchResult.IsCompleted))
                     DoMessageLoop();

                  if ((obPolarSearch != null) &&
                      (obPolarSearchResult != null))
                  {
                     try
                     {
                        // Success means only that EndSearch returned without an exception.
                        obPolarSearch.EndSearch(obPolarSearchResult);
                        bResult = true;
                     }
                     catch (Exception oEx)
                     {
                        DoMessageException(oEx);
                     } // try
                  } // if ((obPolarSearch != null) && ...

                  // Clears the pending search after the End call.
                  obPolarSearchResult = null;

                  oPolarInstrumentInBewegung = false;
               } // if (obPolarSearch.IsTargetSupported(obPolarTargetCurrent))
            }
            catch (Exception oEx)
            {
               // Any exception from the parameter or support queries lands here and resets the
               // pending result and the motion flag.
               DoMessageException(oEx);
               obPolarSearchResult = null;
               oPolarInstrumentInBewegung = false;
            } // try
         } // if (obArgs.DoubleGet(out dBreiteSuche) && ...
         else
         {
            // When the arguments cannot be read or no target is set, NaN is returned for both
            // sizes.
            dBreiteSuche = double.NaN;
            dHoeheSuche = double.NaN;
         } // if (... else 

         // Writes the success flag followed by the two search sizes actually used.
         obResult.Length(3 * 8);
         obResult.BooleanSet(bResult);
         obResult.DoubleSet(dBreiteSuche);
         obResult.DoubleSet(dHoeheSuche);
      } // private void PolarSuche
      #endregion

      #region - Polar - Signalisierung Laser
      /// <summary>
      /// Aktivieren / deaktivieren
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarLaserpointer(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // The guard checks only obSensor; the target fields are checked below.
         if (obSensor == null)
            return;

         bool bResult = false;

         bool bLaserpointerAn;
         if (obArgs.BooleanGet(out bLaserpointerAn))
         {
            // What switching the laser means depends on the current target; any other target, such
            // as the prism, leaves the result false.
            if (obPolarTargetCurrent != null)
            {
               if (obPolarTargetCurrent == obPolarTargetLaserPointerAdvanced)
               {
                  try
                  {
                     // For the advanced laser-pointer target, "on" uses the configured
                     // PolarLaserPointerAdvancedOperationMode and "off" sets Off.
                     // PolarVideoLaserCheck runs before the target is applied again so the new
                     // mode takes effect.
                     if (bLaserpointerAn)
                        obPolarTargetLaserPointerAdvanced.OperationMode = PolarLaserPointerAdvancedOperationMode;
                     else
                        obPolarTargetLaserPointerAdvanced.OperationMode = LaserPointerOperationMode.Off;
                     PolarVideoLaserCheck();
                     bResult = PolarSetTarget(obPolarTargetLaserPointerAdvanced);
                  }
                  catch (Exception oEx)
                  {
                     DoMessageException(oEx);
                  } // try
               }
               else if (obPolarTargetCurrent == obPolarTargetDirectReflexAdvanced)
               {
                  try
                  {
                     // Direct-reflex targets switch their laser pointer only when the target
                     // reports laser support; otherwise the result stays false. Changing the flag
                     // takes effect by applying the target again.
                     if (obPolarTargetDirectReflexAdvanced.IsLaserSupported)
                     {
                        obPolarTargetDirectReflexAdvanced.UseLaserPointer = bLaserpointerAn;
                        bResult = PolarSetTarget(obPolarTargetDirectReflexAdvanced);
                     } // if (obPolarTargetDirectReflexAdvanced.IsLaserSupported)
                  }
                  catch (Exception oEx)
                  {
                     DoMessageException(oEx);
                  } // try
               }
               else if (obPolarTargetCurrent == obPolarTargetDirectReflex)
               {
                  try
                  {
                     // The plain direct-reflex target follows the same rule as the advanced one.
                     if (obPolarTargetDirectReflex.IsLaserSupported)
                     {
                        obPolarTargetDirectReflex.UseLaserPointer = bLaserpointerAn;
                        bResult = PolarSetTarget(obPolarTargetDirectReflex);
                     } // if (obPolarTargetDirectReflex.IsLaserSupported)
                  }
                  catch (Exception oEx)
                  {
                     DoMessageException(oEx);
                  } // try
               } // if (obPolarTargetCurrent == obPolarTargetLaserPointerAdvanced)
            } // if (obPolarTargetCurrent != null)
         } // if (obArgs.BooleanGet(out bLaserpointerAn))

         // One boolean byte, taken from PolarSetTarget when a target was applied.
         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // private void PolarLaserpointer
      #endregion

      #region - Polar - Tracklight
      /// <summary>
      /// Tracklight aktivieren / deaktivieren
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarTracklight(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Returns without a result block when there is no sensor.
         if (obSensor == null)
            return;

         bool bResult = false;

         bool bTracklightAn;
         if (obArgs.BooleanGet(out bTracklightAn))
         {
            // The track light is switched only when a track light interface exists and the current
            // target is not one of the laser-pointer or direct-reflex targets.
            if ((obPolarTracklight != null) &&
               (obPolarTargetCurrent != null) &&
               (obPolarTargetCurrent != obPolarTargetLaserPointerAdvanced) &&
               (obPolarTargetCurrent != obPolarTargetDirectReflexAdvanced) &&
               (obPolarTargetCurrent != obPolarTargetDirectReflex))
            {
               try
               {
                  // Sets the state synchronously; there is no Begin/End pair here.
                  if (bTracklightAn)
                     obPolarTracklight.SetTrackLightState(TrackLightState.On);
                  else
                     obPolarTracklight.SetTrackLightState(TrackLightState.Off);
                  // True is reported once SetTrackLightState returns without throwing.
                  bResult = true;
               }
               catch (Exception oEx)
               {
                  DoMessageException(oEx);
               } // try
            } // if (obPolarTargetCurrent != obPolarTargetLaserPointerAdvanced) && ...
         } // if (obArgs.BooleanGet(out bTracklightAn))

         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // private void PolarTracklight
      #endregion

      #region - Polar - Tracking
      /// <summary>
      /// Tracking aktivieren / deaktivieren
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarTracking(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Returns without a result block when there is no sensor.
         if (obSensor == null)
            return;

         bool bResult = false;

         bool bTrackingAn;
         if (obArgs.BooleanGet(out bTrackingAn))
         {
            // Needs both a tracking interface and a current target; otherwise the result is false.
            if ((obPolarTracking != null) && (obPolarTargetCurrent != null))
            {
               if (bTrackingAn)
               {
                  // Tracking is started only from the Error or NotRunning states. Running or
                  // LostTarget already count as tracking and give true without a new start.
                  bool bTrackingOff = false;
                  try
                  {
                     if (obPolarTracking.IsTargetSupported(obPolarTargetCurrent))
                     {
                        bTrackingOff = ((obPolarTracking.TrackingState == TrackingState.Error) ||
                                        (obPolarTracking.TrackingState == TrackingState.NotRunning));
                        bResult = ((obPolarTracking.TrackingState == TrackingState.Running) ||
                                   (obPolarTracking.TrackingState == TrackingState.LostTarget));
                     } // if (obPolarTracking.IsTargetSupported(obPolarTargetCurrent))
                  }
                  catch
                  {
                     // An exception while reading the state prevents a start attempt, and the
                     // result stays at whatever was set before the exception.
                     bTrackingOff = false;
                  } // try

                  if (bTrackingOff)
                  {
                     // The distance-correction parameters are refreshed before tracking starts,
                     // just as before a dual-face measurement.
                     PolarStreckenkorrekturParameterUpdate();

                     IAsyncResult obTrackingResult;
                     try
                     {
                        // Starts tracking asynchronously and pumps messages until it completes or
                        // the interface is cleared.
                        obTrackingResult = obPolarTracking.BeginStartTracking(null, null);
                     }
                     catch (Exception oEx)
                     {
                        DoMessageException(oEx);
                        obTrackingResult = null;
                     } // try

                     while ((obPolarTracking != null) &&
                            (obTrackingResult != null) &&
                            (!obTrackingResult.IsCompleted))
                        DoMessageLoop();

                     if ((obPolarTracking != null) &&
                         (obTrackingResult != null))
                     {
                        try
                        {
                           // True only when EndStartTracking returns without throwing.
                           obPolarTracking.EndStartTracking(obTrackingResult);
                           bResult = true;
                        }
                        catch (Exception oEx)
                        {
                           DoMessageException(oEx);
                        } // try
                     } // if ((obPolarTracking != null) && ...
                  } // if (bTrackingOff)
               }
               else
               {
                  // Stopping is attempted only from Running or LostTarget. A target that tracking
                  // does not support counts as already stopped.
                  bool bTrackingOn = false;
                  try
                  {
                     if (obPolarTracking.IsTargetSupported(obPolarTargetCurrent))
                        bTrackingOn = ((obPolarTracking.TrackingState == TrackingState.Running) ||
                                       (obPolarTracking.TrackingState == TrackingState.LostTarget));
                  }
                  catch
                  {
                     // If the state cannot be read, the code assumes tracking may still run and
                     // tries to stop it anyway.
                     bTrackingOn = true;
                  } // try

                  // When tracking is already off, the request is treated as fulfilled and true is
                  // returned.
                  if (bTrackingOn)
                  {
                     IAsyncResult obTrackingResult;
                     try
                     {
                        obTrackingResult = obPolarTracking.BeginStopTracking(null, null);
                     }
                     catch (Exception oEx)
                     {
                        DoMessageException(oEx);
                        obTrackingResult = null;
                     } // try

                     while ((obPolarTracking != null) &&
                            (obTrackingResult != null) &&
                            (!obTrackingResult.IsCompleted))
                        DoMessageLoop();

                     if ((obPolarTracking != null) &&
                         (obTrackingResult != null))
                     {
                        try
                        {
                           // True only when EndStopTracking returns without throwing.
                           obPolarTracking.EndStopTracking(obTrackingResult);
                           bResult = true;
                        }
                        catch (Exception oEx)
                        {
                           DoMessageException(oEx);
                        } // try
                     } // if ((obPolarTracking != null) && ...
                  }
                  else
                     bResult = true;
               } // if (bTrackingAn)
            } // if ((obPolarTracking != null) && (obPolarTargetCurrent != null))
         } // if (obArgs.BooleanGet(out bTrackingAn))

         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // private void PolarTracking
      #endregion

      #region - Polar - Videostream
      /// <summary>
      /// Videostream aktivieren / deaktivieren
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarVideo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Returns without a result block when no camera list exists.
         if (obPolarKameraList == null)
            return;

         bool bResult;
         bool bAn;
         // True starts the stream and false stops it.
         obArgs.BooleanGet(out bAn);
         if (bAn)
         {
            // If no video camera has been chosen yet, the first camera in the list that offers
            // video is used. If none does, obPolarKameraVideo stays null before PolarVideoStart is
            // called.
            if (obPolarKameraVideo == null)
            {
               foreach (RALVITECPolarKameraInformation oKamera in obPolarKameraList)
               {
                  if (oKamera.obVideo != null)
                  {
                     obPolarKameraVideo = oKamera;
                     break;
                  } // if (oKamera.obVideo != null)
               } // foreach (RALVITECPolarKameraInformation oKamera in obPolarKameraList)
            } // if (obPolarKameraVideo == null)

            // The reported result is whatever PolarVideoStart or PolarVideoStop returns.
            bResult = PolarVideoStart();
         }
         else
            bResult = PolarVideoStop();

         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // private void PolarVideo

      /// <summary>
      /// Videostream Kamera setzen
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarVideoKamera(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Returns without a result block when no camera list exists.
         if (obPolarKameraList == null)
            return;

         bool bErsetzt = false;
         string sAlterName;
         string sNeuerName;

         // The name of the previously selected camera is always returned, or an empty string if
         // none was selected.
         if (obPolarKameraVideo != null)
            sAlterName = obPolarKameraVideo.sBezeichnung;
         else
            sAlterName = "";

         if (obArgs.StringGet(out sNeuerName))
         {
            // Selecting the camera that is already active succeeds without stopping the stream.
            if ((obPolarKameraVideo != null) && (obPolarKameraVideo.sBezeichnung == sNeuerName))
               bErsetzt = true;
            else
            {
               // Remembers whether video was running, because the stream is stopped before the
               // camera is switched and is restarted only if it was running.
               bool bVideoLaeuft = oPolarVideoAktiv;
               PolarVideoStop();

               // Only cameras with a video interface whose name matches exactly can be chosen. If
               // none matches, the old selection stays, video remains stopped and false is
               // returned.
               foreach (RALVITECPolarKameraInformation oKamera in obPolarKameraList)
               {
                  if ((oKamera.obVideo != null) && (oKamera.sBezeichnung == sNeuerName))
                  {
                     obPolarKameraVideo = oKamera;
                     bErsetzt = true;
                     break;
                  } // if ((oKamera.obVideo != null) && (oKamera.sBezeichnung == sNeuerName))
               } // foreach (...) 

               // After a successful switch, the result depends on restarting the stream if it had
               // been running.
               if (bErsetzt)
                  if (bVideoLaeuft)
                     bErsetzt = PolarVideoStart();
            } // if ((obPolarKameraVideo != null) && (obPolarKameraVideo.sBezeichnung == sNeuerName))
         } // if (obArgs.StringGet(out sNeuerName))

         // The length counts the boolean byte, the characters of the old name and one more.
         obResult.Length(1 + sAlterName.Length + 1);
         obResult.BooleanSet(bErsetzt);
         obResult.StringSet(sAlterName);
      } // private void PolarVideoKamera

      /// <summary>
      /// Bildposition bestimmen
      /// (Aufruf für einzelne Markierung auf dem Videospektrum)
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarBildpositionXY(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Every guard here returns without a result block: video must be running with a
         // calibration, a positive image size and a selected camera.
         if (!oPolarVideoAktiv)
            return;

         if (obPolarVideoImageCalibration == null)
            return;

         if (iPolarVideoImageWidth <= 0)
            return;

         if (iPolarVideoImageHeight <= 0)
            return;

         if (obPolarKameraVideo == null)
            return;

         // Kamera ohne Positionierung
         if ((obPolarKameraVideo.Eigenschaften &
              RALVITECPolarKameraEigenschaft.Positionierung) == 0)
            return;

         // Angles start as NaN so a failed argument read or a failed conversion returns NaN.
         bool bResult = false;
         int x, y;
         double dHz = double.NaN;
         double dV = double.NaN;

         // Reads the pixel coordinates x and then y.
         if (obArgs.IntegerGet(out x) && 
             obArgs.IntegerGet(out y))
         {
            // Pixels are turned into fractions of the image size, e.g. x = 160 in a 640-pixel-wide
            // image gives 0.25.
            double dX = Convert.ToDouble(x) / Convert.ToDouble(iPolarVideoImageWidth);
            double dY = Convert.ToDouble(y) / Convert.ToDouble(iPolarVideoImageHeight);

            // Spiegelung muss berücksichtigt werden
            if (oPolarVideoImageFlipped)
            {
               // For a flipped image both fractions are mirrored, e.g. 0.25 becomes 0.75.
               dX = 1 - dX;
               dY = 1 - dY;
            } // if (oPolarVideoImageFlipped)

            // Uses the stored image distance when there is one, otherwise a fixed 1000.0 for the
            // pixel-to-angle conversion.
            double dSD;
            if (double.IsNaN(dPolarVideoImageSD))
               dSD = 1000.0;
            else
               dSD = dPolarVideoImageSD;
            // The calibration converts the fractions and the distance into Hz and V.
            obPolarVideoImageCalibration.PixelToAngles(dX, dY, dSD, out dHz, out dV);
            // Success means both angles came back as numbers.
            bResult = (!double.IsNaN(dHz) && !double.IsNaN(dV));
         } // if (obArgs.IntegerGet(out x), ...

         // Writes the success flag followed by Hz and V.
         obResult.Length(3 * 8);
         obResult.BooleanSet(bResult);
         obResult.DoubleSet(dHz);
         obResult.DoubleSet(dV);
      } // void PolarBildpositionXY

      /// <summary>
      /// Bildpositionen bestimmen
      /// (Aufruf für den Umriss einer Markierung auf dem Videospektrum)
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarBildpositionLTRB(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // The same guards as for a single point apply; any failed guard returns without a result
         // block.
         if (!oPolarVideoAktiv)
            return;

         if (obPolarVideoImageCalibration == null)
            return;

         if (iPolarVideoImageWidth <= 0)
            return;

         if (iPolarVideoImageHeight <= 0)
            return;

         if (obPolarKameraVideo == null)
            return;

         // Kamera ohne Positionierung
         if ((obPolarKameraVideo.Eigenschaften &
              RALVITECPolarKameraEigenschaft.Positionierung) == 0)
            return;

         bool bResult = false;
         int l, t, r, b;
         double dHz = double.NaN;
         double dV = double.NaN;
         double dHzBreite = double.NaN;
         double dVHoehe = double.NaN;

         // Reads the left, top, right and bottom pixel edges of the marked rectangle.
         if (obArgs.IntegerGet(out l) && 
             obArgs.IntegerGet(out t) && 
             obArgs.IntegerGet(out r) && 
             obArgs.IntegerGet(out b))
         {
            // Each edge becomes a fraction of the image width or height.
            double dXl = Convert.ToDouble(l) / Convert.ToDouble(iPolarVideoImageWidth);
            double dXt = Convert.ToDouble(t) / Convert.ToDouble(iPolarVideoImageHeight);
            double dXr = Convert.ToDouble(r) / Convert.ToDouble(iPolarVideoImageWidth);
            double dXb = Convert.ToDouble(b) / Convert.ToDouble(iPolarVideoImageHeight);
            // The centre is averaged from the edge fractions before mirroring. Mirroring a mean
            // gives the same value as the mean of the mirrored edges, so the order does not
            // matter.
            double dXz = (dXl + dXr) / 2;
            double dXh = (dXt + dXb) / 2;

            // Spiegelung muss berücksichtigt werden
            if (oPolarVideoImageFlipped)
            {
               // In a flipped image, left and right (and top and bottom) swap their meaning; the
               // width and height computations below allow for this.
               dXl = 1 - dXl;
               dXt = 1 - dXt;
               dXr = 1 - dXr;
               dXb = 1 - dXb;
               dXz = 1 - dXz;
               dXh = 1 - dXh;
            } // if (oPolarVideoImageFlipped)

            double dSD;
            if (double.IsNaN(dPolarVideoImageSD))
               dSD = 1000.0;
            else
               dSD = dPolarVideoImageSD;

            // Three conversions: the top-left corner, the bottom-right corner and the centre,
            // whose angles become the returned direction.
            double dHzl, dHzr, dVt, dVb;
            obPolarVideoImageCalibration.PixelToAngles(dXl, dXt, dSD, out dHzl, out dVt);
            obPolarVideoImageCalibration.PixelToAngles(dXr, dXb, dSD, out dHzr, out dVb);
            obPolarVideoImageCalibration.PixelToAngles(dXz, dXh, dSD, out dHz, out dV);

            // All six angles must be numbers; otherwise width and height stay NaN and false is
            // returned.
            bResult = (!double.IsNaN(dHzl) && 
                       !double.IsNaN(dVt) && 
                       !double.IsNaN(dHzr) && 
                       !double.IsNaN(dVb) && 
                       !double.IsNaN(dHz) && 
                       !double.IsNaN(dV));
            if (bResult)
            {
               // The width handles the wrap at 2π: with left 6.2 and right 0.1 rad it is 2π − 6.2
               // + 0.1 ≈ 0.183 rad.
               if (dHzr > dHzl)
                  dHzBreite = dHzr - dHzl;
               else
                  dHzBreite = 2 * Math.PI - dHzl + dHzr;
               // The height is the absolute difference of the two vertical angles, so a mirrored
               // order still gives a positive value.
               if (dVb > dVt)
                  dVHoehe = dVb - dVt;
               else
                  dVHoehe = dVt - dVb;
            } // if (bResult)
         } // if (obArgs.IntegerGet(out l), ...

         // Writes the flag followed by the centre Hz and V and then the angular width and height.
         obResult.Length(5 * 8);
         obResult.BooleanSet(bResult);
         obResult.DoubleSet(dHz);
         obResult.DoubleSet(dV);
         obResult.DoubleSet(dHzBreite);
         obResult.DoubleSet(dVHoehe);
      } // void PolarBildpositionLTRB

      /// <summary>
      /// Stufe des Digizoom einstellen
      /// (für Messung)
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarBildzoom(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Does nothing while video is off or while another zoom change is running, since both
         // zoom handlers check oPolarVideoInZoom.
         if (!oPolarVideoAktiv)
            return;
         if (oPolarVideoInZoom)
            return;

         if (obPolarKameraVideo == null)
            return;

         bool bResult = false;
         int iNeueStufe;
         if (obArgs.IntegerGet(out iNeueStufe))
         {
            // The caller's level is zero-based and the camera's level one-based, so level 0
            // becomes 1. Valid caller values therefore run from 0 to iVideoZoomMaximum − 1.
            iNeueStufe++;
            // Out-of-range levels are rejected with false and leave the zoom unchanged.
            if ((iNeueStufe > 0) && (iNeueStufe <= obPolarKameraVideo.iVideoZoomMaximum))
            {
               // The flag is set around the parameter update so the zoom handlers stay blocked
               // until the update returns.
               oPolarVideoInZoom = true;
               obPolarKameraVideo.iVideoZoom = iNeueStufe;
               PolarVideoParameterUpdate();
               oPolarVideoInZoom = false;
               bResult = true;
            } // if ((iNeueStufe > 0) && (iNeueStufe <= obPolarKameraVideo.iVideoZoomMaximum))
         } // if (obArgs.IntegerGet(out iNeueStufe))

         // One boolean byte.
         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // void PolarBildzoom

      /// <summary>
      /// Stufe Digizoom bestimmen
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarBildzoomBereich(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // Returns without a result block while video is off, while a zoom change is running,
         // without a camera, or when the zoom is already at its maximum.
         if (!oPolarVideoAktiv)
            return;
         if (oPolarVideoInZoom)
            return;

         if (obPolarKameraVideo == null)
            return;
         if (obPolarKameraVideo.iVideoZoom >= obPolarKameraVideo.iVideoZoomMaximum)
            return;

         bool bResult = false;
         double dFieldOfViewWidthInRadian, dFieldOfViewHeightInRadian;

         // Reads the required field-of-view width and height in radians.
         if (obArgs.DoubleGet(out dFieldOfViewWidthInRadian) &&
             obArgs.DoubleGet(out dFieldOfViewHeightInRadian))
         {
            // Syncs the image data before the search.
            PolarVideoImageSync();

            // Blocks other zoom requests during the search. The flag is cleared only when the
            // search loop ends.
            oPolarVideoInZoom = true;
            // iJetzigeStufe is one level above the current zoom, the lowest level the search may
            // end on.
            int iJetzigeStufe = obPolarKameraVideo.iVideoZoom + 1;
            // Starts halfway toward the maximum using integer division, e.g. current 0 and maximum
            // 8 give a start level of 4. With current 7 and maximum 8, (8 − 7) / 2 is 0, so the
            // start is 7, below iJetzigeStufe 8, and the loop does not run.
            int iNeueStufe = obPolarKameraVideo.iVideoZoom + Math.Max(0, (obPolarKameraVideo.iVideoZoomMaximum - obPolarKameraVideo.iVideoZoom) / 2);
            bool bGefunden = false;
            // Each pass applies a level, syncs the image and tests it. The search climbs until the
            // field of view becomes too small and then steps down until the area fits again.
            while ((iNeueStufe >= iJetzigeStufe) && (iNeueStufe <= obPolarKameraVideo.iVideoZoomMaximum))
            {
               obPolarKameraVideo.iVideoZoom = iNeueStufe;
               PolarVideoParameterUpdate();

               PolarVideoImageSync();
               if (obPolarVideoImageCalibration != null)
               {
                  // A level is too tight when its field of view, with a 10% margin, is smaller
                  // than the requested width or height.
                  if (1.1 * obPolarVideoImageCalibration.HorizontalFieldOfViewInRadian() < dFieldOfViewWidthInRadian	||
                      1.1 * obPolarVideoImageCalibration.VerticalFieldOfViewInRadian() < dFieldOfViewHeightInRadian)
                  {
                     bGefunden = true;
                     // Too tight at the lowest allowed level ends the search there; otherwise the
                     // next pass goes one level down.
                     if (iNeueStufe == iJetzigeStufe)
                        break;
                  }
                  else
                  {
                     // A fitting level after a too-tight one is the answer, so the loop stops with
                     // that level applied. For example, tight at 6 then fitting at 5 leaves the
                     // zoom at 5.
                     if (bGefunden)
                        break;
                  }
                  // Steps down after a level was found too tight and up otherwise. Climbing past
                  // the maximum leaves the last level tried applied.
                  if (bGefunden)
                     iNeueStufe--;
                  else
                     iNeueStufe++;
               } // if (obPolarVideoImageCalibration != null)
               else
                  break;
            } // while ((iNeueStufe >= iJetzigeStufe) && (iNeueStufe <= obPolarKameraVideo.iVideoZoomMaximum))
            // True is reported whenever the arguments were read, whether or not a fitting level
            // was found.
            bResult = true;
            oPolarVideoInZoom = false;
         } // if (obArgs.DoubleGet(out dFieldOfViewWidthInRadian), ...

         obResult.Length(1);
         obResult.BooleanSet(bResult);
      } // void PolarBildzoomBereich
      #endregion

      #region - Polar - Standbild
      /// <summary>
      /// Kamerabild aufnehmen
      /// </summary>
      /// <param name="obArgs">Argument-Nachricht</param>
      /// <param name="obResult">Ergebnis-Nachricht</param>
      private void PolarBild(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
      {
         // A still image is taken only while the video stream is off and a camera list exists;
         // otherwise there is no result block.
         if (oPolarVideoAktiv)
            return;
         if (obPolarKameraList == null)
            return;

         bool bResult = false;
         string sDateiname = "";

         string sKameraName, sBildpfad;
         double dOrientierung, dTeilkreisverdrehung, dHZ, dVZ;
         bool bZielmarke;
         string sFotomenge;
         // Arguments in order: camera name, image path, orientation, circle rotation, Hz, V,
         // target-mark flag and photo set. If any read fails, false and an empty file name are
         // returned.
         if (obArgs.StringGet(out sKameraName) &&
            obArgs.StringGet(out sBildpfad) &&
            obArgs.DoubleGet(out dOrientierung) &&
            obArgs.DoubleGet(out dTeilkreisverdrehung) &&
            obArgs.DoubleGet(out dHZ) &&
            obArgs.DoubleGet(out dVZ) &&
            obArgs.BooleanGet(out bZielmarke) &&
            obArgs.StringGet(out sFotomenge))
         {
            RALVITECPolarKameraInformation obKamera = null;
            // Only cameras with an image interface whose name matches exactly qualify; the first
            // match is used.
            foreach (RALVITECPolarKameraInformation oKamera in obPolarKameraList)
            {
               if ((oKamera.obImage != null) && (oKamera.sBezeichnung == sKameraName))
               {
                  obKamera = oKamera;
                  break;
               } // if ((oKamera.obImage != null) && (oKamera.sBezeichnung == sKameraName))
            } // foreach (...) 

            if (obKamera != null)
            {
               ICapture obCapture;
               // Capture, save and display run in this order, and each step runs only if the one
               // before succeeded.
               if (PolarBildCapture(obKamera, out obCapture))
               {
                  // Saving supplies the file name that is returned, using the path, the camera and
                  // the angle values passed in.
                  if (PolarBildSpeichern(sBildpfad, obKamera, obCapture, dOrientierung, dTeilkreisverdrehung, dHZ, dVZ,
                     bZielmarke, sFotomenge, out sDateiname))
                  {
                     // The capture is shown only after it was saved, and success is reported only
                     // then.
                     PolarBildAnzeige(obKamera, obCapture);
                     bResult = true;
                  } // if (PolarBildSpeichern(...
               } // if (PolarBildCapture(...
            } // if (obKamera != null)
         } // if (obArgs.StringGet(out sKameraName), ...

         // The length counts the boolean byte, the file-name characters and one more. The name is
         // empty when any step failed.
         obResult.Length(1 + sDateiname.Length + 1);
         obResult.BooleanSet(bResult);
         obResult.StringSet(sDateiname);
      } // private void PolarBild
      #endregion
      #endregion
   } // public partial class RALVITECConnection
} // namespace RALVITEC
