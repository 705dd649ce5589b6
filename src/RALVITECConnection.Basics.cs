/*
 * Handles several commands for a total-station connection: saving a captured camera image together
 * with a parameter file, cancelling running instrument operations, switching idle-angle streaming
 * on or off, and choosing the active measurement target. The command handlers read their arguments
 * from a RALVITECMessageBlockRead and reply with one boolean in a RALVITECMessageBlockWrite.
 * Instrument interfaces and state live in shared fields of the partial class, such as the
 * obPolar... interfaces, obPolarTargetCurrent, obPolarTargetDictionary and dPolarLetzteSD. A null
 * interface field means that feature is unavailable. Asynchronous instrument calls are awaited by
 * pumping DoMessageLoop. Exceptions are reported through DoMessageException instead of being
 * passed on, except in PolarStopp, which discards them.
 */
using System;
using System.Collections.Generic;

namespace RALVITEC
{
    public partial class RALVITECConnection
    {
        /// <summary>
        /// Writes the capture's bytes to sBildpfad as a timestamped .jpg and writes a .bp parameter
        /// file with the same base name. The parameter file holds angles, distance, camera data, an
        /// optional target-mark pixel and any calibration properties the capture carries. Returns
        /// true only when the JPEG was written and the parameter file could be opened. It returns
        /// false on a failed guard check or on any exception, and then the JPEG may already exist
        /// on disk and sBildname may already hold its name.
        /// </summary>
        private bool PolarBildSpeichern(string sBildpfad, RALVITECPolarKameraInformation obKamera, Trimble.Ssi.Interfaces.Vision.Image.ICapture obCapture, double dOrientierung, double dTeilkreisverdrehung, double dHZ, double dVZ, bool oZielmarke, string sFotomenge, out string sBildname)
        {
            // The out parameter must be assigned before the early returns, so callers get an empty
            // name when a guard check fails.
            sBildname = "";
            if (String.IsNullOrEmpty(sBildpfad))
            {
                return false;
            }
            if (obKamera == null)
            {
                return false;
            }
            if (obCapture == null)
            {
                return false;
            }
            // Only still-image captures are handled. Any other capture type returns false before
            // anything is written.
            if (obCapture.CaptureType != Trimble.Ssi.Interfaces.Vision.Image.CaptureType.Image)
            {
                return false;
            }
            bool oBild = false;
            try
            {
                bool oFlip;
                RALVITECPolarKameraInformation obKameraNew;
                Trimble.Ssi.Interfaces.Vision.Image.IImageCapture obImageCapture;
                System.IO.Stream obImageStream;
                int iImageWidth;
                int iImageHeight;
                double dEntfernung;
                string sBildnameBP;

                obImageCapture = obCapture as Trimble.Ssi.Interfaces.Vision.Image.IImageCapture;
                obImageStream = obImageCapture.Stream;

                // The stream is rewound and decoded only to read the pixel size, and the decoded
                // image is disposed straight away. Width and height are needed later to turn the
                // target mark into pixel coordinates.
                obImageStream.Seek(0, System.IO.SeekOrigin.Begin);
                System.Drawing.Image obImageRaw = System.Drawing.Image.FromStream(obImageStream);
                iImageWidth = obImageRaw.Width;
                iImageHeight = obImageRaw.Height;
                obImageRaw.Dispose();

                // The base name uses the local clock in the form yyyyMMdd-HHmmss. Two captures
                // within the same second get the same name, and FileMode.Create then replaces the
                // earlier files.
                sBildname = System.DateTime.Now.ToString("yyyyMMdd") + "-" + System.DateTime.Now.ToString("HHmmss");
                sBildnameBP = sBildname + ".bp";
                sBildname = sBildname + ".jpg";

                using (System.IO.FileStream obStream = new System.IO.FileStream(System.IO.Path.Combine(sBildpfad, sBildname), System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // Image.FromStream has moved the stream position, so the stream is rewound
                    // again. The original encoded bytes are copied unchanged, with no re-encoding.
                    obImageStream.Seek(0, System.IO.SeekOrigin.Begin);
                    obImageStream.CopyTo(obStream);
                    obStream.Close();
                }

                // From this point the JPEG exists. A later failure only changes the return value
                // and leaves the file in place.
                oBild = true;

                // The caller's camera is the default. It is replaced by the first entry in
                // obPolarKameraList whose iCameraID matches the capture's CameraID property.
                obKameraNew = obKamera;

                oFlip = false;
                // The default distance is the last slope distance stored in dPolarLetzteSD. When a
                // target mark is requested, a distance carried by the capture overrides it.
                dEntfernung = dPolarLetzteSD;

                if (obImageCapture.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraID))
                {
                    Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId obProperty = obImageCapture.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraID);
                    foreach (RALVITECPolarKameraInformation oKamera in obPolarKameraList)
                    {
                        if (oKamera.iCameraID == obProperty.ID)
                        {
                            obKameraNew = oKamera;
                            break;
                        }
                    }
                }

                // Flip and slope distance are read only when a target mark is requested. Otherwise
                // oFlip stays false, so ImageFlipped is never written for such images.
                if (oZielmarke)
                {
                    if (obImageCapture.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyFlip>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Flip))
                    {
                        Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyFlip obFlip = obImageCapture.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyFlip>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Flip);
                        oFlip = (obFlip.FlipType == Trimble.Ssi.Interfaces.Vision.Image.FlipType.Horizontal);
                    }
                    if (obImageCapture.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertySlopeDistance>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.SlopeDistance))
                    {
                        Trimble.Ssi.Interfaces.Vision.Property.IImagePropertySlopeDistance obProperty = obImageCapture.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertySlopeDistance>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.SlopeDistance);
                        dEntfernung = obProperty.SlopeDistance;
                    }
                }

                // Opens the .bp file with the element name Bildparameter. If opening fails,
                // nothing more is written and the method reports false.
                BTSIXML xml = new BTSIXML();
                if (xml.Open(System.IO.Path.Combine(sBildpfad, sBildnameBP), "Bildparameter"))
                {
                    xml.NodeValue("HZ", dHZ, "F6");
                    xml.NodeValue("VZ", dVZ, "F6");
                    // SD is written only for images with a target mark. Otherwise NaN is passed in
                    // its place.
                    xml.NodeValue("SD", (oZielmarke) ? dEntfernung : Double.NaN, "F3");
                    // Verdrehung is written only together with Orientierung. A rotation given
                    // without an orientation is dropped.
                    if (!Double.IsNaN(dOrientierung))
                    {
                        xml.NodeValue("Orientierung", dOrientierung, "F6");
                        if (!Double.IsNaN(dTeilkreisverdrehung))
                        {
                            xml.NodeValue("Verdrehung", dTeilkreisverdrehung, "F6");
                        }
                    }
                    xml.NodeValue("Kameratyp", obKameraNew.sKameratyp);
                    if (oZielmarke)
                    {
                        // Cameras flagged FadenkreuzHauptpunkt put the mark at the image centre.
                        // For example, 4000x3000 gives "2000 1500", and a width of 2591 gives
                        // 1295.5, which rounds to even as 1296.
                        if ((obKameraNew.Eigenschaften & RALVITECPolarKameraEigenschaft.FadenkreuzHauptpunkt) != 0)
                        {
                            double dColumn, dRow;

                            dColumn = 0.5 * Convert.ToDouble(iImageWidth);
                            dRow = 0.5 * Convert.ToDouble(iImageHeight);
                            xml.NodeValue("Zielmarke", Convert.ToInt32(Math.Round(dColumn, 0, MidpointRounding.ToEven)).ToString() + ' ' + Convert.ToInt32(Math.Round(dRow, 0, MidpointRounding.ToEven)).ToString());
                        }
                        else
                        {
                            Trimble.Sil.Interfaces.ISpatialImage obSpatialImage;
                            // When no distance is known, 1000.0 is used for the beam projection,
                            // so the mark still gets a position.
                            if (Double.IsNaN(dEntfernung))
                            {
                                dEntfernung = 1000.0;
                            }
                            // If no spatial image can be extracted, no Zielmarke node is written,
                            // but the save still counts as successful.
                            if (PolarExtractSpatialImage(obImageCapture, out obSpatialImage))
                            {
                                double dColumn, dRow;
                                // The returned column and row are multiplied by the image size
                                // below, so they are used as fractions of width and height.
                                obSpatialImage.GetTelescopeBeam(out dColumn, out dRow, dEntfernung);
                                // A flipped image is mirrored on both axes. For example, 0.3, 0.4
                                // becomes 0.7, 0.6, which on a 4000x3000 image gives "2800 1800".
                                if (oFlip)
                                {
                                    dColumn = 1.0 - dColumn;
                                    dRow = 1.0 - dRow;
                                }
                                dColumn = dColumn * Convert.ToDouble(iImageWidth);
                                dRow = dRow * Convert.ToDouble(iImageHeight);
                                xml.NodeValue("Zielmarke", Convert.ToInt32(Math.Round(dColumn, 0, MidpointRounding.ToEven)).ToString() + ' ' + Convert.ToInt32(Math.Round(dRow, 0, MidpointRounding.ToEven)).ToString());
                            }
                        }
                    }
                    if (!String.IsNullOrEmpty(sFotomenge))
                    {
                        xml.NodeValue("Menge", sFotomenge);
                    }
                    // Instrument and calibration data go into a nested Trimble element, which
                    // NodeEnd closes before the file is closed.
                    xml.NodeStart("Trimble");
                    // Without sensor properties, the instrument name, model and serial number are
                    // left out. Each of them is also left out on its own if the instrument does
                    // not report it.
                    if (obSensorProperties != null)
                    {
                        if (obSensorProperties.HasProperty(Trimble.Ssi.Interfaces.SensorProperties.SensorPropertyType.Name))
                        {
                            xml.NodeValue("Instrument", obSensorProperties.GetProperty<Trimble.Ssi.Interfaces.SensorProperties.ISensorNameProperty>(Trimble.Ssi.Interfaces.SensorProperties.SensorPropertyType.Name).Value);
                        }
                        if (obSensorProperties.HasProperty(Trimble.Ssi.Interfaces.SensorProperties.SensorPropertyType.Model))
                        {
                            xml.NodeValue("Modell", obSensorProperties.GetProperty<Trimble.Ssi.Interfaces.SensorProperties.ISensorModelProperty>(Trimble.Ssi.Interfaces.SensorProperties.SensorPropertyType.Model).Value);
                        }
                        if (obSensorProperties.HasProperty(Trimble.Ssi.Interfaces.SensorProperties.SensorPropertyType.SerialNumber))
                        {
                            xml.NodeValue("Seriennummer", obSensorProperties.GetProperty<Trimble.Ssi.Interfaces.SensorProperties.ISensorSerialNumberProperty>(Trimble.Ssi.Interfaces.SensorProperties.SensorPropertyType.SerialNumber).Value);
                        }
                    }
                    xml.NodeValue("Kamera", obKameraNew.sBezeichnung);
                    // A negative camera ID is not written.
                    if (obKameraNew.iCameraID >= 0)
                    {
                        xml.NodeValue("KameraID", obKameraNew.iCameraID);
                    }

                    // Each calibration block is written only if the capture carries it, as one
                    // space-separated string. InvariantCulture keeps the decimal point as '.' in
                    // every locale. Positions use four decimals and rotations use fourteen.
                    if (obImageCapture.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicTelescopeRelativeToInstrument>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.TelescopeRelativeToInstrument))
                    {
                        Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicTelescopeRelativeToInstrument obProperty = obImageCapture.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicTelescopeRelativeToInstrument>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.TelescopeRelativeToInstrument);
                        xml.NodeValue("TelescopeRelativeToInstrument", obProperty.PositionX.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.PositionY.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.PositionZ.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.RotationX.ToString("F14", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.RotationY.ToString("F14", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.RotationZ.ToString("F14", System.Globalization.CultureInfo.InvariantCulture));
                    }

                    if (obImageCapture.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicCameraRelativeToTelescope>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraRelativeToTelescope))
                    {
                        Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicCameraRelativeToTelescope obProperty = obImageCapture.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicCameraRelativeToTelescope>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraRelativeToTelescope);
                        xml.NodeValue("CameraRelativeToTelescope", obProperty.CameraPositionX.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.CameraPositionY.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.CameraPositionZ.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.CameraRotationX.ToString("F14", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.CameraRotationY.ToString("F14", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.CameraRotationZ.ToString("F14", System.Globalization.CultureInfo.InvariantCulture));
                    }

                    if (obImageCapture.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsic>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Intrinsic))
                    {
                        Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsic obProperty = obImageCapture.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsic>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Intrinsic);
                        xml.NodeValue("Intrinsic", obProperty.PrincipalPointColumnInPixel.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.PrincipalPointRowInPixel.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.PrincipalDistanceInPixel.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.WidthInPixel.ToString() + ' ' + obProperty.HeightInPixel.ToString());
                    }
                    if (obImageCapture.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicImage>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.IntrinsicImage))
                    {
                        Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicImage obProperty = obImageCapture.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicImage>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.IntrinsicImage);
                        xml.NodeValue("IntrinsicImage", obProperty.SourceWidthInPixel.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.SourceHeightInPixel.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.SourceColumnInPixel.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.SourceRowInPixel.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.ImageWidth.ToString() + ' ' + obProperty.ImageHeight.ToString());
                    }
                    if (obImageCapture.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyCameraSpecs>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraSpecs))
                    {
                        Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyCameraSpecs obProperty = obImageCapture.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyCameraSpecs>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraSpecs);
                        xml.NodeValue("CameraSpecs", obProperty.PixelSize, "F10");
                    }
                    if (obImageCapture.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicDistortion>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Distortion))
                    {
                        Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicDistortion obProperty = obImageCapture.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicDistortion>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Distortion);
                        xml.NodeValue("Distortion", obProperty.Lens.ToString() + ' ' + obProperty.AngularMagnification.ToString("F14", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.Symmetric2.ToString("F14", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.Symmetric4.ToString("F14", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.Symmetric6.ToString("F14", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.Symmetric8.ToString("F14", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.AsymmetricCol.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ' ' + obProperty.AsymmetricRow.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    // Written only when a horizontal flip was detected on the target-mark path.
                    if (oFlip)
                    {
                        xml.NodeValue("ImageFlipped", true);
                    }
                    // NodeEnd must come before Close so the Trimble element is closed inside the
                    // file.
                    xml.NodeEnd();
                    xml.Close();
                }
                else
                {
                    // The parameter file could not be opened. False is returned even though the
                    // JPEG was already saved.
                    oBild = false;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a stream, file or property error, is reported and turns
                // the result into false.
                DoMessageException(ex);
                oBild = false;
            }
            return oBild;
        }

        /// <summary>
        /// Cancels each running operation: measurement, servo turn and search. An operation counts
        /// as running when both its result handle and its interface are non-null. Each cancel has
        /// its own try block, so an error in one does not stop the others. Errors are discarded
        /// without a report, and the result fields are left unchanged.
        /// </summary>
        private void PolarStopp(RALVITECMessageBlockRead obArgs)
        {
            if (obPolarMeasureResult != null && obPolarMeasurement != null)
            {
                try
                {
                    obPolarMeasurement.CancelMeasure();
                }
                catch
                {
                }
            }

            if (obPolarServoResult != null && obPolarServo != null)
            {
                try
                {
                    obPolarServo.CancelTurnTo();
                }
                catch
                {
                }
            }

            if (obPolarSearchResult != null && obPolarSearch != null)
            {
                try
                {
                    obPolarSearch.CancelSearch();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A boolean argument set to true starts idle-angle streaming and false stops it. One
        /// boolean reports whether the End call completed without an exception. If
        /// obPolarIdleAngles is null, the method returns without writing anything to obResult.
        /// </summary>
        private void PolarHZVZTracking(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obPolarIdleAngles == null)
            {
                return;
            }

            bool oErfolgreich = false;

            bool oAn;

            obArgs.BooleanGet(out oAn);

            IAsyncResult obWork;

            if (oAn)
            {
                try
                {
                    // A failure to begin the call sets obWork to null. This skips the waiting loop
                    // and the End call, and the result stays false.
                    obWork = obPolarIdleAngles.BeginStartStreamingIdleAngles(null, null);
                }
                catch (Exception ex)
                {
                    DoMessageException(ex);
                    obWork = null;
                }

                // Pumps DoMessageLoop until the asynchronous call finishes. Checking
                // obPolarIdleAngles on every pass ends the wait if the field is cleared while
                // messages are processed.
                while ((obPolarIdleAngles != null) && (obWork != null) && (!obWork.IsCompleted))
                {
                    DoMessageLoop();
                }

                if (obPolarIdleAngles != null && obWork != null)
                {
                    try
                    {
                        // The End call raises any error from the asynchronous operation, so
                        // success is set only after it returns normally.
                        obPolarIdleAngles.EndStartStreamingIdleAngles(obWork);
                        oErfolgreich = true;
                    }
                    catch (Exception ex)
                    {
                        DoMessageException(ex);
                    }
                }
            }
            else
            {
                try
                {
                    // The stop branch follows the same begin, wait and end steps as the start
                    // branch.
                    obWork = obPolarIdleAngles.BeginStopStreamingIdleAngles(null, null);
                }
                catch (Exception ex)
                {
                    DoMessageException(ex);
                    obWork = null;
                }

                while ((obPolarIdleAngles != null) && (obWork != null) && (!obWork.IsCompleted))
                {
                    DoMessageLoop();
                }

                if (obPolarIdleAngles != null && obWork != null)
                {
                    try
                    {
                        obPolarIdleAngles.EndStopStreamingIdleAngles(obWork);
                        oErfolgreich = true;
                    }
                    catch (Exception ex)
                    {
                        DoMessageException(ex);
                    }
                }
            }

            // The reply always holds exactly one boolean once the interface was present.
            obResult.Length(1);
            obResult.BooleanSet(oErfolgreich);
        }

        /// <summary>
        /// Reads a detection flag, a target type and a name, in that order, and if any read fails
        /// the reply is false. With the flag set, a prism-type target is selected. Without it, the
        /// first available reflectorless or laser target is selected. On a successful set,
        /// obPolarTargetCurrent tracks the active target. If obPolarTargets is null, the method
        /// returns without writing anything.
        /// </summary>
        private void PolarReflektor(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
        {
            if (obPolarTargets == null)
            {
                return;
            }

            bool oErfolgreich = false;

            bool oErkennung;
            uint iTyp;
            string sName;

            if (obArgs.BooleanGet(out oErkennung))
            {
                if (obArgs.UnsignedIntegerGet(out iTyp))
                {
                    if (obArgs.StringGet(out sName))
                    {
                        RALVITECPolarReflektortyp Reflektortyp = (RALVITECPolarReflektortyp)iTyp;
                        if (oErkennung)
                        {
                            Trimble.Ssi.Interfaces.TotalStation.Targets.ITarget obTarget = null;

                            // Named targets are cached in obPolarTargetDictionary. A name seen for
                            // the first time is created with the given type, and only non-null
                            // results are cached, so a failed creation is tried again on the next
                            // call.
                            if (!String.IsNullOrEmpty(sName))
                            {
                                if (!obPolarTargetDictionary.TryGetValue(sName, out obTarget))
                                {
                                    obTarget = PolarReflektorErzeugen(Reflektortyp, sName);

                                    if (obTarget != null)
                                    {
                                        obPolarTargetDictionary.Add(sName, obTarget);
                                    }
                                }
                            }

                            // An unnamed or uncreatable target falls back to the advanced prism,
                            // and to the plain prism only if no advanced prism exists.
                            if (obTarget == null)
                            {
                                if (obPolarTargetPrismaAdvanced != null)
                                {
                                    obTarget = obPolarTargetPrismaAdvanced;
                                }
                                else if (obPolarTargetPrisma != null)
                                {
                                    obTarget = obPolarTargetPrisma;
                                }
                            }

                            // The instrument is reconfigured only when the chosen target differs
                            // from the active one.
                            if (obTarget != null && obTarget != obPolarTargetCurrent)
                            {
                                if (obTarget is Trimble.Ssi.Interfaces.TotalStation.Targets.IPrismAdvancedTarget)
                                {
                                    // Advanced prisms get their working mode from the current
                                    // autolock state before being set.
                                    PolarTargetWorkingMode(obTarget as Trimble.Ssi.Interfaces.TotalStation.Targets.IPrismAdvancedTarget, oPolarAutolockAktiv);
                                }

                                if (PolarSetTarget(obTarget))
                                {
                                    obPolarTargetCurrent = obTarget;
                                    oErfolgreich = true;
                                }
                                else
                                {
                                    // Clearing the current target after a failed set means the
                                    // same target is tried again on the next call instead of being
                                    // treated as already active.
                                    obPolarTargetCurrent = null;
                                }

                                // If the chosen target could not be set, the plain prism is tried
                                // instead. Success is then reported even though a different target
                                // than the one requested is active.
                                if (obPolarTargetPrisma != null && obPolarTargetPrisma != obTarget && obPolarTargetCurrent == null && PolarSetTarget(obPolarTargetPrisma))
                                {
                                    obPolarTargetCurrent = obPolarTargetPrisma;
                                    oErfolgreich = true;
                                }
                            }
                            else if (obTarget != null && (String.IsNullOrEmpty(sName) || obPolarTargetDictionary.ContainsKey(sName)))
                            {
                                oErfolgreich = true;
                            }
                        }
                        else
                        {
                            // Reflectorless targets are tried in priority order: advanced laser
                            // pointer, then advanced direct reflex, then plain direct reflex. If
                            // none of them exists, the reply is false.
                            if (obPolarTargetLaserPointerAdvanced != null)
                            {
                                if (obPolarTargetLaserPointerAdvanced != obPolarTargetCurrent)
                                {
                                    // PolarVideoLaserCheck runs before switching to the laser
                                    // pointer target, and only when a switch is actually needed.
                                    PolarVideoLaserCheck();

                                    if (PolarSetTarget(obPolarTargetLaserPointerAdvanced))
                                    {
                                        obPolarTargetCurrent = obPolarTargetLaserPointerAdvanced;
                                        oErfolgreich = true;
                                    }
                                    else
                                    {
                                        obPolarTargetCurrent = null;
                                    }
                                }
                                else
                                {
                                    // The target is already active, so success is reported without
                                    // calling PolarSetTarget again.
                                    oErfolgreich = true;
                                }
                            }
                            else if (obPolarTargetDirectReflexAdvanced != null)
                            {
                                if (obPolarTargetDirectReflexAdvanced != obPolarTargetCurrent)
                                {
                                    if (PolarSetTarget(obPolarTargetDirectReflexAdvanced))
                                    {
                                        obPolarTargetCurrent = obPolarTargetDirectReflexAdvanced;
                                        oErfolgreich = true;
                                    }
                                    else
                                    {
                                        obPolarTargetCurrent = null;
                                    }
                                }
                                else
                                {
                                    oErfolgreich = true;
                                }
                            }
                            else if (obPolarTargetDirectReflex != null)
                            {
                                if (obPolarTargetDirectReflex != obPolarTargetCurrent)
                                {
                                    if (PolarSetTarget(obPolarTargetDirectReflex))
                                    {
                                        obPolarTargetCurrent = obPolarTargetDirectReflex;
                                        oErfolgreich = true;
                                    }
                                    else
                                    {
                                        obPolarTargetCurrent = null;
                                    }
                                }
                                else
                                {
                                    oErfolgreich = true;
                                }
                            }
                        }
                    }
                }
            }

            // One boolean is written on every path that got past the null check, including when
            // argument parsing failed.
            obResult.Length(1);
            obResult.BooleanSet(oErfolgreich);
        }
    }
}
