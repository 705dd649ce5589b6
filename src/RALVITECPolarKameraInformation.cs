/*
 * Holds the settings and device handles for one camera. The constructor derives display strings
 * and property flags from the camera type and fills in defaults. It then queries the supplied
 * camera for its ID, focus support, and image and video features. VideoParameterList and
 * FotoParameterList turn the stored settings into capture parameter lists, clamping each setting
 * to the range the device reports and writing the clamped value back into its field. Callers
 * change the public fields directly and rebuild the lists; with no camera or no matching feature,
 * a list comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Trimble.Ssi.Interfaces.Vision.Camera;
using Trimble.Ssi.Interfaces.Vision.CaptureParameter;
using Trimble.Ssi.Interfaces.Vision.Image;

namespace RALVITEC
{
    public class RALVITECPolarKameraInformation
    {
        public RALVITECPolarKameraTyp Typ;
        public string sAnzeigename;
        public string sBezeichnung;
        public string sKameratyp;
        /// <summary>
        /// Flags set from the type in the constructor; Fokus is added only when the camera reports
        /// a focus feature.
        /// </summary>
        public RALVITECPolarKameraEigenschaft Eigenschaften;
        public ICamera obCamera;
        /// <summary>
        /// Still-image and video features of obCamera. They stay null when there is no camera or it
        /// lacks the feature, and the matching list method then returns an empty list.
        /// </summary>
        public ICameraFeatureImage obImage;
        public ICameraFeatureVideo obVideo;
        /// <summary>
        /// Stays -1 unless the camera exposes a CameraID property.
        /// </summary>
        public int iCameraID;
        /// <summary>
        /// Kept within 1 to iVideoZoomMaximum each time the video list is built.
        /// </summary>
        public int iVideoZoom;
        public int iVideoZoomMaximum;
        public WhiteBalanceType Weissabgleich;
        /// <summary>
        /// Brightness starts at 0 and sharpness at 10, and both are clamped to the device range
        /// whenever a list is built.
        /// </summary>
        public int iHelligkeit;
        public int iSchaerfe;
        public double dFokusdistanz;
        /// <summary>
        /// Starts as QXGA2048x1536; the constructor replaces it when the image feature does not
        /// support that size.
        /// </summary>
        public Resolution BildGroesse;
        /// <summary>
        /// JPEG quality written into the image format parameter, 0.5 by default.
        /// </summary>
        public double dBildQualitaet;

        public RALVITECPolarKameraInformation(RALVITECPolarKameraTyp _Typ, ICamera _obCamera, bool oEineKamera = false)
        {
            Typ = _Typ;
            // Each type sets a display name, a label, a type string and property flags. Any other
            // value falls to the default case, with empty strings and Keine.
            switch (Typ)
            {
                case RALVITECPolarKameraTyp.Standard:
                    sAnzeigename = "Standard";
                    sBezeichnung = "Standard";
                    // oEineKamera matters only for the Standard type, where it sets the type
                    // string to "Weitwinkel" instead of an empty string.
                    if (oEineKamera) sKameratyp = "Weitwinkel"; else sKameratyp = "";
                    Eigenschaften = RALVITECPolarKameraEigenschaft.Positionierung | 
                                    RALVITECPolarKameraEigenschaft.Bildmenge | 
                                    RALVITECPolarKameraEigenschaft.TargetLaserPointerAdvancedKonflikt;
                break;

                case RALVITECPolarKameraTyp.Laser:
                    sAnzeigename = "Laser";
                    sBezeichnung = "Laser";
                    sKameratyp = "";
                    Eigenschaften = RALVITECPolarKameraEigenschaft.Positionierung;
                    break;

                case RALVITECPolarKameraTyp.Uebersicht:
                    // This is the only type whose display name and label differ: the display name
                    // has an umlaut and the label does not.
                    sAnzeigename = "Übersicht";
                    sBezeichnung = "Uebersicht";
                    sKameratyp = "Weitwinkel";
                    Eigenschaften = RALVITECPolarKameraEigenschaft.Positionierung | 
                                    RALVITECPolarKameraEigenschaft.Bildmenge;
                    break;

                case RALVITECPolarKameraTyp.Messung:
                    sAnzeigename = "Messung";
                    sBezeichnung = "Messung";
                    sKameratyp = "Weitwinkel";
                    Eigenschaften = RALVITECPolarKameraEigenschaft.Positionierung | 
                                    RALVITECPolarKameraEigenschaft.Bildmenge;
                    break;

                case RALVITECPolarKameraTyp.Teleskop:
                    sAnzeigename = "Teleskop";
                    sBezeichnung = "Teleskop";
                    sKameratyp = "Koaxial";
                    Eigenschaften = RALVITECPolarKameraEigenschaft.Positionierung | 
                                    RALVITECPolarKameraEigenschaft.TargetLaserPointerAdvancedKonflikt;
                break;

                case RALVITECPolarKameraTyp.Lot:
                    sAnzeigename = "Lot";
                    sBezeichnung = "Lot";
                    sKameratyp = "Lot";
                    // Among the named types, Lot is the only one without the Positionierung flag;
                    // it gets FadenkreuzHauptpunkt instead.
                    Eigenschaften = RALVITECPolarKameraEigenschaft.FadenkreuzHauptpunkt;
                    break;

                default:
                    sAnzeigename = "";
                    sBezeichnung = "";
                    sKameratyp = "";
                    Eigenschaften = RALVITECPolarKameraEigenschaft.Keine;
                    break;
            }

            // These defaults apply to every type. The camera queries below may replace iCameraID,
            // BildGroesse and the zoom values and add the Fokus flag.
            obCamera = _obCamera;
            obImage = null;
            obVideo = null;
            iCameraID = -1;
            iVideoZoom = 1;
            iVideoZoomMaximum = 1;
            Weissabgleich = WhiteBalanceType.Automatic;
            iHelligkeit = 0;
            iSchaerfe = 10;
            dFokusdistanz = double.NaN;
            BildGroesse = Resolution.QXGA2048x1536;
            dBildQualitaet = 0.5;

            // With a null camera no features are fetched, so obImage and obVideo stay null.
            if (obCamera != null)
            {
                if (obCamera.HasProperty(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraID))
                {
                    Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId obProperty = obCamera.GetProperty<Trimble.Ssi.Interfaces.Vision.Property.ICameraImagePropertyCameraId>(Trimble.Ssi.Interfaces.Vision.Property.ImagingPropertyType.CameraID);
                    iCameraID = obProperty.ID;
                }

                if (obCamera.HasFeature(CameraFeatureType.Focus))
                {
                    Eigenschaften |= RALVITECPolarKameraEigenschaft.Fokus;
                    ICameraFeatureFocus obFeature = obCamera.GetFeature<ICameraFeatureFocus>(CameraFeatureType.Focus);
                    // Switches the device's focus feature to manual mode as a side effect of
                    // construction.
                    obFeature.FocusMode = Trimble.Ssi.Interfaces.Vision.Focus.FocusMode.Manual;
                }

                if (obCamera.HasFeature(CameraFeatureType.Image))
                {
                    obImage = obCamera.GetFeature<ICameraFeatureImage>(CameraFeatureType.Image);
                    if (obImage != null)
                    {
                        if (obImage.IsSupported(CaptureParameterType.ImageResolution))
                        {
                            ICaptureParameterImageResolution obParameter = obImage.CreateCaptureParameter(CaptureParameterType.ImageResolution) as ICaptureParameterImageResolution;
                            // If the default size is unsupported, the chain tries sizes from
                            // 160x120 upward and keeps the first one supported, which is the
                            // smallest. If none is supported, BildGroesse keeps the default, and
                            // FotoParameterList then leaves out the resolution parameter.
                            if (!obParameter.IsSupported(BildGroesse))
                            {
                                if (obParameter.IsSupported(Resolution.QQVGA160x120)) BildGroesse = Resolution.QQVGA160x120; else
                                if (obParameter.IsSupported(Resolution.WVGA16TH184x120)) BildGroesse = Resolution.WVGA16TH184x120; else
                                if (obParameter.IsSupported(Resolution.XGA16TH256x192)) BildGroesse = Resolution.XGA16TH256x192; else
                                if (obParameter.IsSupported(Resolution.QVGA320x240)) BildGroesse = Resolution.QVGA320x240; else
                                if (obParameter.IsSupported(Resolution.WVGA4TH376x240)) BildGroesse = Resolution.WVGA4TH376x240; else
                                if (obParameter.IsSupported(Resolution.XGA4TH512x384)) BildGroesse = Resolution.XGA4TH512x384; else
                                if (obParameter.IsSupported(Resolution.VGA640x480)) BildGroesse = Resolution.VGA640x480; else
                                if (obParameter.IsSupported(Resolution.WVGA752x480)) BildGroesse = Resolution.WVGA752x480; else
                                if (obParameter.IsSupported(Resolution.XGA1024x768)) BildGroesse = Resolution.XGA1024x768; else
                                if (obParameter.IsSupported(Resolution.QXGA2048x1536)) BildGroesse = Resolution.QXGA2048x1536; else
                                if (obParameter.IsSupported(Resolution.FiveMP2592x1944)) BildGroesse = Resolution.FiveMP2592x1944; else
                                if (obParameter.IsSupported(Resolution.EightMP3296x2472)) BildGroesse = Resolution.EightMP3296x2472;

                            }
                        }
                    }
                }

                if (obCamera.HasFeature(CameraFeatureType.Video))
                {
                    obVideo = obCamera.GetFeature<ICameraFeatureVideo>(CameraFeatureType.Video);
                    if (obVideo != null)
                    {
                        if (obVideo.IsSupported(CaptureParameterType.VideoDigitalZoom))
                        {
                            ICaptureParameterVideoDigitalZoom obParameter = obVideo.CreateCaptureParameter(CaptureParameterType.VideoDigitalZoom) as ICaptureParameterVideoDigitalZoom;
                            // The maximum is the number of digital zoom steps; without digital
                            // zoom it stays 1. The current step is reset to 1 either way.
                            iVideoZoomMaximum = obParameter.NumberOfSteps;
                        }
                        else
                        {
                            iVideoZoomMaximum = 1;
                        }
                        iVideoZoom = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the video parameters: digital zoom, white balance, brightness and sharpness, each
        /// added only when the feature supports it. Unlike FotoParameterList, an exception here
        /// reaches the caller.
        /// </summary>
        public List<IVideoCaptureParameter> VideoParameterList()
        {
            List<IVideoCaptureParameter> obListeD = new List<IVideoCaptureParameter>();

            if (obVideo == null) return obListeD;

            if (obVideo.IsSupported(CaptureParameterType.VideoDigitalZoom))
            {
                ICaptureParameterVideoDigitalZoom obParameter = obVideo.CreateCaptureParameter(CaptureParameterType.VideoDigitalZoom) as ICaptureParameterVideoDigitalZoom;
                if (obParameter != null)
                {
                    iVideoZoomMaximum = obParameter.NumberOfSteps;
                    // Example: a stored step of 7 with 4 steps gives 4. With 0 steps, Min gives 0
                    // and Max lifts it to 1, so the step is never below 1.
                    iVideoZoom = Math.Max(1, Math.Min(iVideoZoom, iVideoZoomMaximum));
                    obParameter.ZoomStep = iVideoZoom;
                    obListeD.Add(obParameter);
                }
            }
            if (obVideo.IsSupported(CaptureParameterType.ImageWhiteBalance))
            {
                ICaptureParameterWhiteBalance obParameter = obVideo.CreateCaptureParameter(CaptureParameterType.ImageWhiteBalance) as ICaptureParameterWhiteBalance;
                if (obParameter != null)
                {
                    // An unsupported white balance mode leaves this parameter out rather than
                    // substituting another mode, and Weissabgleich is not changed.
                    if (obParameter.IsSupported(Weissabgleich))
                    {
                        obParameter.WhiteBalanceType = Weissabgleich;
                        obListeD.Add(obParameter);
                    }
                }
            }
            if (obVideo.IsSupported(CaptureParameterType.ImageBrightness))
            {
                ICaptureParameterBrightness obParameter = obVideo.CreateCaptureParameter(CaptureParameterType.ImageBrightness) as ICaptureParameterBrightness;
                if (obParameter != null)
                {
                    // Clamped to [MinBrightness, MaxBrightness] and stored back, so a stored 5
                    // with range -3 to 3 becomes 3 for this call and later ones.
                    iHelligkeit = Math.Max(obParameter.MinBrightness, Math.Min(obParameter.MaxBrightness, iHelligkeit));
                    obParameter.Brightness = iHelligkeit;
                    obListeD.Add(obParameter);
                }
            }
            if (obVideo.IsSupported(CaptureParameterType.Sharpness))
            {
                ICaptureParameterSharpness obParameter = obVideo.CreateCaptureParameter(CaptureParameterType.Sharpness) as ICaptureParameterSharpness;
                if (obParameter != null)
                {
                    // Clamped to 0 through MaxSharpnessValue, so the default 10 becomes 6 on a
                    // device whose maximum is 6.
                    iSchaerfe = Math.Max(0, Math.Min(obParameter.MaxSharpnessValue, iSchaerfe));
                    obParameter.SharpnessModifier = iSchaerfe;
                    obListeD.Add(obParameter);
                }
            }

            return obListeD;
        }

        /// <summary>
        /// Builds the still-image parameters in this order: white balance, brightness, sharpness,
        /// resolution and JPEG format. Each sits in its own try block, so a parameter that throws
        /// is skipped and the rest are still added.
        /// </summary>
        public List<IImageCaptureParameter> FotoParameterList()
        {
            List<IImageCaptureParameter> obListeD = new List<IImageCaptureParameter>();

            if (obImage == null) return obListeD;

            if (obImage.IsSupported(CaptureParameterType.ImageWhiteBalance))
            {
                try
                {
                ICaptureParameterWhiteBalance obParameter = obImage.CreateCaptureParameter(CaptureParameterType.ImageWhiteBalance) as ICaptureParameterWhiteBalance;
                if (obParameter != null)
                {
                    if (obParameter.IsSupported(Weissabgleich))
                    {
                        obParameter.WhiteBalanceType = Weissabgleich;
                        obListeD.Add(obParameter);
                    }
                }
                }
                catch {}
            }
            if (obImage.IsSupported(CaptureParameterType.ImageBrightness))
            {
                try
                {
                ICaptureParameterBrightness obParameter = obImage.CreateCaptureParameter(CaptureParameterType.ImageBrightness) as ICaptureParameterBrightness;
                if (obParameter != null)
                {
                    // Uses the same clamping and write-back as the video list. Both lists share
                    // iHelligkeit and iSchaerfe, so clamping for one feature also narrows the
                    // value the other feature gets.
                    iHelligkeit = Math.Max(obParameter.MinBrightness, Math.Min(obParameter.MaxBrightness, iHelligkeit));
                    obParameter.Brightness = iHelligkeit;
                    obListeD.Add(obParameter);
                }
                }
                catch {}
            }
            if (obImage.IsSupported(CaptureParameterType.Sharpness))
            {
                try
                {
                ICaptureParameterSharpness obParameter = obImage.CreateCaptureParameter(CaptureParameterType.Sharpness) as ICaptureParameterSharpness;
                if (obParameter != null)
                {
                    iSchaerfe = Math.Max(0, Math.Min(obParameter.MaxSharpnessValue, iSchaerfe));
                    obParameter.SharpnessModifier = iSchaerfe;
                    obListeD.Add(obParameter);
                }
                }
                catch {}
            }
            if (obImage.IsSupported(CaptureParameterType.ImageResolution))
            {
                try
                {
                ICaptureParameterImageResolution obParameter = obImage.CreateCaptureParameter(CaptureParameterType.ImageResolution) as ICaptureParameterImageResolution;
                if (obParameter != null)
                {
                    // Fails when neither the default nor any size tried in the constructor is
                    // supported, or when a caller has stored a size this feature lacks; the
                    // resolution parameter is then omitted.
                    if (obParameter.IsSupported(BildGroesse))
                    {
                        obParameter.Resolution = BildGroesse;
                        obListeD.Add(obParameter);
                    }
                }
                }
                catch {}
            }
            if (obImage.IsSupported(CaptureParameterType.ImageFormat))
            {
                try
                {
                ICaptureParameterImageFormat obParameter = obImage.CreateCaptureParameter(CaptureParameterType.ImageFormat) as ICaptureParameterImageFormat;
                if (obParameter != null)
                {
                    // Only JPEG is ever requested; if the device lacks it, no format parameter is
                    // added. The quality is set on the newly created JPEG format object.
                    if (obParameter.IsSupported(ImageFormatType.Jpeg))
                    {
                        obParameter.ImageFormat = obParameter.CreateImageFormat(ImageFormatType.Jpeg);
                        (obParameter.ImageFormat as IImageFormatJpeg).Quality = dBildQualitaet;
                        obListeD.Add(obParameter);
                    }
                }
                }
                catch {}
            }

            return obListeD;
        }
    }
}
