/*
 * Streams a camera's live video preview and takes still photos from a polar instrument through the
 * vision SDK, and forwards each frame or photo as a serialized message block via DoEventMessage.
 * PolarVideoParameterUpdate and PolarBildCapture each start an asynchronous SDK call, then pump
 * DoMessageLoop until it completes, and reject the result if the camera fields were cleared
 * meanwhile. PolarVideoUpdate handles each streamed frame. It stores per-frame state in the
 * connection's oPolarVideoImage… fields, derives calibration through PolarExtractSpatialImage,
 * computes the beam's pixel position and an optional angle grid, and finally sets
 * oPolarVideoImageUpdated. PolarVideoImageSync waits on that flag, so callers use it after
 * PolarVideoParameterUpdate to wait for a frame taken with the new settings.
 */
namespace RALVITEC
{
    using System;



    /* Polar-Video- und Bild-Funktionen der Klasse RALVITECConnection */
    partial class RALVITECConnection
    {
        #region Private Methoden

        /* Nachführung der Videovorschau aktualisieren */
        private bool PolarVideoParameterUpdate()
        {
            // An inactive preview has nothing to update, so this counts as success rather than
            // failure.
            if (!oPolarVideoAktiv)
                return true;
            if (this.obPolarKameraVideo == null || this.obPolarKameraVideo.obVideo == null)
                return false;

            System.Collections.Generic.List<Trimble.Ssi.Interfaces.Vision.CaptureParameter.IVideoCaptureParameter> oLParameterList;

            // The laser and focus checks run on the video camera before VideoParameterList builds
            // the parameters sent below.
            PolarKameraLaserCheck(this.obPolarKameraVideo);
            PolarKameraFokusCheck(this.obPolarKameraVideo);
            oLParameterList = this.obPolarKameraVideo.VideoParameterList();

            System.IAsyncResult obResult;

            try
            {
                // No callback is given; completion is detected only by polling IsCompleted in the
                // loop below.
                obResult = this.obPolarKameraVideo.obVideo.BeginChangeVideo(oLParameterList, null, null);
            }
            catch (Exception obException)
            {
                // A failed start is reported and obResult is nulled, which skips both the wait and
                // EndChangeVideo, so the method returns false.
                this.DoMessageException(obException);
                obResult = null;
            }

            // Pumps messages while waiting so the caller's thread stays responsive; the camera
            // fields are re-read on every pass, so the wait ends early if they are cleared while
            // messages are handled.
            while ((this.obPolarKameraVideo != null && this.obPolarKameraVideo.obVideo != null) && ((obResult != null) && (!obResult.IsCompleted)))
                this.DoMessageLoop();

            // EndChangeVideo is called only if the camera is still present; if it vanished during
            // the wait the method returns false without ending the call.
            if (this.obPolarKameraVideo != null && this.obPolarKameraVideo.obVideo != null && obResult != null)
            {
                try
                {
                    this.obPolarKameraVideo.obVideo.EndChangeVideo(obResult);
                    // True is returned only when EndChangeVideo completes without an exception.
                    return true;
                }
                catch (Exception obException)
                {
                    this.DoMessageException(obException);
                }
            }

            return false;
        }

        /* Nachführung der Videovorschau auf ein jedes neu zu erfassendes neues Bild warten */
        private void PolarVideoImageSync()
        {
            int i;


            if (!oPolarVideoAktiv)
                return;

            // Clearing the flag first means only a frame handled after this point by
            // PolarVideoUpdate can end the wait.
            this.oPolarVideoImageUpdated = false;
            // The wait is bounded by 1000 message-loop passes, not by time, and also stops as soon
            // as the preview is switched off; the method cannot tell the caller which condition
            // ended it.
            for (i = 0; this.oPolarVideoAktiv && !this.oPolarVideoImageUpdated && i < 1000; i++)
                this.DoMessageLoop();
        }

        /* Properties des erfassten Bildes in eine ISpatialImage übernehmen */
        private bool PolarExtractSpatialImage(Trimble.Ssi.Interfaces.Vision.Image.IImagePropertyCapture obImage, out Trimble.Sil.Interfaces.ISpatialImage obSpatialImage)
        {
            // Assigned first so the out value is defined on every return path, including the null
            // input.
            obSpatialImage = null;

            if (obImage == null)
                return false;

            try
            {
                Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsic obIntrinsic = obImage.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsic>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Intrinsic);
                Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicDistortion obIntrinsicDistortion = obImage.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicDistortion>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Distortion);
                Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicImage obIntrinsicImage = obImage.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyIntrinsicImage>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.IntrinsicImage);
                Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicCameraRelativeToTelescope obCameraRelativeToTelescope = obImage.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicCameraRelativeToTelescope>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraRelativeToTelescope);
                Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicTelescopeRelativeToInstrument obTelescopeRelativeToInstrument = obImage.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicTelescopeRelativeToInstrument>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.TelescopeRelativeToInstrument);
                Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicEdmRelativeToTelescope obEdmRelativeToTelescope = obImage.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyExtrinsicEdmRelativeToTelescope>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.EdmRelativeToTelescope);
                Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyCameraSpecs obCameraSpecs = obImage.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyCameraSpecs>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraSpecs);

                // Only the intrinsic and camera-relative-to-telescope properties are required;
                // distortion, image, telescope, EDM and camera-spec properties are passed on even
                // when null.
                if (obIntrinsic != null && obCameraRelativeToTelescope != null)
                {
                    obSpatialImage = Trimble.Sil.SpatialImageProvider.SpatialImageFactory.CreateSpatialImage(
                        obIntrinsic,
                        obCameraRelativeToTelescope,
                        obIntrinsicDistortion,
                        obIntrinsicImage,
                        obTelescopeRelativeToInstrument,
                        obEdmRelativeToTelescope,
                        obCameraSpecs);
                }
            }
            catch
            {
                // Any exception from a property lookup or the factory yields no calibration and a
                // false result instead of propagating.
                obSpatialImage = null;
            }

            return obSpatialImage != null;
        }

        /* Bearbeitung einer Videovorschau-Rohbild */
        private void PolarVideoUpdate(object sender, Trimble.Ssi.Interfaces.Vision.Video.VideoStreamingUpdateEventArgs e)
        {
            Trimble.Ssi.Interfaces.Vision.Image.IImageCapture obImage;
            RALVITECMessageBlockWrite obMessageBlock;

            // Frames whose capture type is not Image are ignored entirely and do not set
            // oPolarVideoImageUpdated.
            if (e.Image.CaptureType != Trimble.Ssi.Interfaces.Vision.Image.CaptureType.Image)
                return;
            if (this.obPolarKameraVideo == null)
                return;

            obImage = e.Image as Trimble.Ssi.Interfaces.Vision.Image.IImageCapture;

            // Resets the per-frame state before anything is read, so values from an earlier frame
            // never leak: NaN angles and -1 beam coordinates mean not determined, and the distance
            // falls back to the last measured slope distance.
            this.obPolarVideoImageCalibration = null;
            this.oPolarVideoImageFlipped = false;
            this.iPolarVideoImageWidth = obImage.Width;
            this.iPolarVideoImageHeight = obImage.Height;
            this.dPolarVideoImageHZ = double.NaN;
            this.dPolarVideoImageVZ = double.NaN;
            this.dPolarVideoImageSD = this.dPolarLetzteSD;
            this.iPolarVideoImageBeamX = -1;
            this.iPolarVideoImageBeamY = -1;


            /* Kamerabezeichnung */
            double[,] dLPara;
            string sKameraBezeichnung;
            double dSD;

            dLPara = null;
            dSD = double.NaN;
            // The video camera's own name is the default; if the frame carries a camera ID, the
            // first entry in obPolarKameraList with that ID supplies the name instead.
            sKameraBezeichnung = this.obPolarKameraVideo.sBezeichnung;
            if (e.Image.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraID))
            {
                Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId obPropertyCameraIds =
                    e.Image.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraID);

                foreach (RALVITECPolarKameraInformation obInformation in this.obPolarKameraList)
                    if (obInformation.iCameraID == obPropertyCameraIds.ID)
                    {
                        sKameraBezeichnung = obInformation.sBezeichnung;
                        break;
                    }
            }

            /* Spiegelung ("Flip") */
            if (e.Image.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyFlip>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Flip))
                this.oPolarVideoImageFlipped = e.Image.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertyFlip>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.Flip).FlipType == Trimble.Ssi.Interfaces.Vision.Image.FlipType.CameraFlip;

            /* Entfernung */
            if (e.Image.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertySlopeDistance>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.SlopeDistance))
            {
                Trimble.Ssi.Interfaces.Vision.Property.IImagePropertySlopeDistance obPropertySlopeDistance =
                    e.Image.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.IImagePropertySlopeDistance>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.SlopeDistance);

                // A slope distance delivered with the frame replaces the fallback from
                // dPolarLetzteSD.
                this.dPolarVideoImageSD = obPropertySlopeDistance.SlopeDistance;
            }

            /* Bildkalibrierung; Strahlzielpunkt (Bildschirmkoordinaten) ermitteln */
            if (this.PolarExtractSpatialImage(e.Image, out this.obPolarVideoImageCalibration))
            {
                /* Mess-Parameter für AutoHV */
                if ((this.obPolarKameraVideo.Eigenschaften & RALVITECPolarKameraEigenschaft.FadenkreuzHauptpunkt) == 0 && !this.oPolarInstrumentInBewegung)
                {
                    // 11 × 11 grid points at two distances give 242 rows, each holding the two
                    // angles returned by PixelToAngles.
                    dLPara = new double[(11 * 11) * 2, 2];
                    if (this.oPolarVideoImageFlipped)
                    {
                        // Even rows hold the grid at distance 1 and odd rows at distance 1000,
                        // with h stepping across first; e.g. i=100, h=200 is grid point 1·11+2 =
                        // 13, stored in rows 26 and 27 at normalized (0.2, 0.1).
                        for (int j = 0, i = 0; i <= 1000; i += 100)
                            for (int h = 0; h <= 1000; h += 100, j += 2)
                                this.obPolarVideoImageCalibration.PixelToAngles(1d - ((double)h / 1000), 1d - ((double)i / 1000), 1d, out dLPara[j, 0], out dLPara[j, 1]);

                        // The flipped branch passes 1 − h/1000 and 1 − i/1000, the same mirroring
                        // applied to the beam position below; the example point is looked up at
                        // (0.8, 0.9).
                        for (int j = 1, i = 0; i <= 1000; i += 100)
                            for (int h = 0; h <= 1000; h += 100, j += 2)
                                this.obPolarVideoImageCalibration.PixelToAngles(1d - ((double)h / 1000), 1d - ((double)i / 1000), 1000d, out dLPara[j, 0], out dLPara[j, 1]);
                    }
                    else
                    {
                        for (int j = 0, i = 0; i <= 1000; i += 100)
                            for (int h = 0; h <= 1000; h += 100, j += 2)
                                this.obPolarVideoImageCalibration.PixelToAngles((double)h / 1000, (double)i / 1000, 1d, out dLPara[j, 0], out dLPara[j, 1]);

                        for (int j = 1, i = 0; i <= 1000; i += 100)
                            for (int h = 0; h <= 1000; h += 100, j += 2)
                                this.obPolarVideoImageCalibration.PixelToAngles((double)h / 1000, (double)i / 1000, 1000d, out dLPara[j, 0], out dLPara[j, 1]);
                    }
                }

                /* Strahlzielpunkt ermittlen */
                double x;
                double y;

                /* Mittelpunkt des Bildes als Zielstrahl-Position annehmen */
                if ((this.obPolarKameraVideo.Eigenschaften & RALVITECPolarKameraEigenschaft.FadenkreuzHauptpunkt) != 0)
                {
                    // With the crosshair flag set, the image centre is taken as the beam point,
                    // and distance and angles stay NaN.
                    x = 0.5d;
                    y = 0.5d;
                }

                /* Strahlzielpunkt (Zielmarke, Fadenkreuz) suchen */
                else
                {
                    // Without a measured distance the beam is located as if the target were 1000
                    // away.
                    if (double.IsNaN(this.dPolarVideoImageSD))
                        dSD = 1000d;
                    else
                        dSD = this.dPolarVideoImageSD;

                    // The beam comes back in normalized 0..1 coordinates, as the scaling below
                    // shows. Angles are derived only while the instrument is still and the beam
                    // was found; otherwise dSD becomes NaN and is sent as such.
                    this.obPolarVideoImageCalibration.GetTelescopeBeam(out x, out y, dSD);
                    if (!this.oPolarInstrumentInBewegung && !double.IsNaN(x) && !double.IsNaN(y))
                        this.obPolarVideoImageCalibration.PixelToAngles(x, y, dSD, out this.dPolarVideoImageHZ, out this.dPolarVideoImageVZ);
                    else
                        dSD = double.NaN;
                }

                /* Bezogen auf das Bild ("Flip") anpassen */
                if (!double.IsNaN(x) && !double.IsNaN(y))
                {
                    // Mirrors the normalized point before scaling so the pixel coordinates match
                    // the image as delivered.
                    if (this.oPolarVideoImageFlipped)
                    {
                        x = 1 - x;
                        y = 1 - y;
                    }
                    // Scales to pixels; e.g. x = 0.3 with a width of 640 gives 192, or 448 when
                    // flipped (0.7 · 640).
                    x *= Convert.ToDouble(this.iPolarVideoImageWidth);
                    y *= Convert.ToDouble(this.iPolarVideoImageHeight);

                    // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                    // neighbour.
                    this.iPolarVideoImageBeamX = Convert.ToInt32(x);
                    this.iPolarVideoImageBeamY = Convert.ToInt32(y);
                }
            }

                /* Weitergabe des Bildes als Nachricht aufbereiten */
            if (!this.oPolarVideoInZoom)
            {
                System.IO.Stream obStream;
                int iLength;

                obStream = obImage.Stream;
                // The buffer size is precomputed in the same order as the writes below: both names
                // plus one each, two ints, three doubles, two ints and one boolean byte, the
                // optional grid, then a 4-byte prefix and the stream bytes. LengthAligment is
                // applied before each group at that group's boundary, so any change to the writes
                // must be mirrored here.
                iLength = this.obPolarKameraVideo.sBezeichnung.Length + 1 + sKameraBezeichnung.Length + 1;
                LengthAligment(ref iLength, 4);
                iLength += (4 * 2);
                LengthAligment(ref iLength, 8);
                iLength += (8 * 3);
                LengthAligment(ref iLength, 4);
                iLength += (4 * 2 + 1);
                if (dLPara != null)
                {
                    LengthAligment(ref iLength, 8);
                    // The grid adds 8 · 121 · 2 · 2 = 3872 bytes, i.e. 242 rows of two doubles.
                    iLength += 8 * (11 * 11) * 2 * 2;
                }
                LengthAligment(ref iLength, 4);
                iLength += 4 + (int)obStream.Length;

                obMessageBlock = new RALVITECMessageBlockWrite(iLength);
                obMessageBlock.StringSet(this.obPolarKameraVideo.sBezeichnung);
                obMessageBlock.StringSet(sKameraBezeichnung);
                obMessageBlock.IntegerSet(this.iPolarVideoImageBeamX);
                obMessageBlock.IntegerSet(this.iPolarVideoImageBeamY);
                obMessageBlock.DoubleSet(this.dPolarVideoImageHZ);
                obMessageBlock.DoubleSet(this.dPolarVideoImageVZ);
                obMessageBlock.DoubleSet(dSD);
                // The maximum and current zoom are sent reduced by one, i.e. zero-based.
                obMessageBlock.IntegerSet(this.obPolarKameraVideo.iVideoZoomMaximum - 1);
                obMessageBlock.IntegerSet(this.obPolarKameraVideo.iVideoZoom - 1);
                // The boolean tells the receiver whether the 242 angle pairs follow.
                obMessageBlock.BooleanSet(dLPara != null);
                if (dLPara != null)
                    for (int i=0; i<(11 * 11) * 2; i++)
                    {
                        obMessageBlock.DoubleSet(dLPara[i, 0]);
                        obMessageBlock.DoubleSet(dLPara[i, 1]);
                    }
                obMessageBlock.StreamSet(obStream);

                /* Nachricht zur Weitergabe anmelden */
                this.DoEventMessage(RALVITECConnection.MSG_RALVITEC_EVENT_POLAR_VIDEOBILD, obMessageBlock);
            }

            /* Nachführung der Videovorschau abschließen */
            this.oPolarVideoImageUpdated = true;
        }


        /* Direkte Messung eines neues Bildes */
        private bool PolarBildCapture(RALVITECPolarKameraInformation obFotokamera, out Trimble.Ssi.Interfaces.Vision.Image.ICapture obCapture)
        {
            obCapture = null;

            // Same preparation as for the video: laser and focus checks run before the photo
            // parameter list is built.
            PolarKameraLaserCheck(obFotokamera);
            PolarKameraFokusCheck(obFotokamera);
            System.Collections.Generic.List<Trimble.Ssi.Interfaces.Vision.CaptureParameter.IImageCaptureParameter> oLParameterList = obFotokamera.FotoParameterList();

            System.IAsyncResult obResult;

            try
            {
                // Asynchronous capture is started and polled below exactly like the video
                // parameter change.
                obResult = obFotokamera.obImage.BeginCaptureImage(oLParameterList, null, null);
            }
            catch (Exception obException)
            {
                this.DoMessageException(obException);
                obResult = null;
            }

            // Pumps messages until the capture completes, re-checking the camera and its image
            // interface on every pass.
            while ((obFotokamera != null && obFotokamera.obImage != null) && ((obResult != null) && (!obResult.IsCompleted)))
                this.DoMessageLoop();

            if (obFotokamera != null && obFotokamera.obImage != null && obResult != null)
            {
                try
                {
                    // The capture is taken only if the camera is still present; any exception from
                    // EndCaptureImage is reported and leaves obCapture null.
                    obCapture = obFotokamera.obImage.EndCaptureImage(obResult);
                }
                catch (Exception obException)
                {
                    this.DoMessageException(obException);
                    obCapture = null;
                }
            }

            // True only when a capture object was actually obtained.
            return obCapture != null;
        }

        /* Bildanzeige durch Event */
        private bool PolarBildAnzeige(RALVITECPolarKameraInformation obKamera, Trimble.Ssi.Interfaces.Vision.Image.ICapture obCapture)
        {
            string sKameraBezeichnung;
            Trimble.Ssi.Interfaces.Vision.Image.IImageCapture obImage;
            RALVITECMessageBlockWrite obMessageBlock;
            System.IO.Stream obStream;
            int iLength;


            // Missing camera, missing capture or a non-image capture returns false without posting
            // anything.
            if (obKamera == null)
                return false;
            if (obCapture == null)
                return false;
            if (obCapture.CaptureType != Trimble.Ssi.Interfaces.Vision.Image.CaptureType.Image)
                return false;

            obImage = obCapture as Trimble.Ssi.Interfaces.Vision.Image.IImageCapture;

            /* Nachricht erstellen und Bild kopieren */
            sKameraBezeichnung = obKamera.sBezeichnung;
            // Same name lookup as for video frames: a matching camera ID replaces the given
            // camera's name with the first matching list entry's.
            if (obImage.HasProperty<Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraID))
            {
                Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId obPropertyCameraIds =
                    obImage.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraID);

                foreach (RALVITECPolarKameraInformation obInformation in this.obPolarKameraList)
                    if (obInformation.iCameraID == obPropertyCameraIds.ID)
                    {
                        sKameraBezeichnung = obInformation.sBezeichnung;
                        break;
                    }
            }

            obStream = obImage.Stream;

            // Buffer size follows the two writes below: the name plus one, aligned to 4, then a
            // 4-byte prefix plus the stream bytes.
            iLength = sKameraBezeichnung.Length + 1;
            LengthAligment(ref iLength, 4);
            iLength += 4 + (int)obStream.Length;

            obMessageBlock = new RALVITECMessageBlockWrite(iLength);
            obMessageBlock.StringSet(sKameraBezeichnung);
            obMessageBlock.StreamSet(obStream);

            /* Nachricht zur Weitergabe anmelden */
            this.DoEventMessage(RALVITECConnection.MSG_RALVITEC_EVENT_POLAR_BILD, obMessageBlock);

            return true;
        }

        #endregion
    }
}
