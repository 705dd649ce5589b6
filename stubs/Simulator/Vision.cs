// The simulated instrument: its cameras (ISsiVision). Each camera is a pinhole fixed to the telescope (the plumb camera:
// to the alidade, looking down); its pictures are blank JPEGs of the asked resolution whose properties describe the
// camera and the telescope's angles at the moment of the capture. Scene lines:
//   camera KIND ID F W H PIXEL DX DY DZ FOCUS ZOOM VIDEO [RES ...]
//     KIND a CameraInformation (Standard, MeasureCam, Overview, HighResolution, Telescope, Plumb), ID its camera id,
//     F the principal distance in pixel, W H the sensor in pixel, PIXEL the pixel size in metres, DX DY DZ the
//     projection centre against the telescope's axes in metres (right, along the line of sight, up), FOCUS yes/no,
//     ZOOM the video's digital zoom steps, VIDEO the video frame size (e.g. 640x480, '-' = no video), RES the
//     resolutions of still pictures (e.g. 2592x1944 1024x768; none = no still pictures).
//   imaging KIND BMIN BMAX SMAX [WHITEBALANCE ...]
//     the camera's adjustable brightness BMIN..BMAX, sharpness 0..SMAX and white balances besides Automatic
//     (Cloudy Outdoor Tungsten Fluorescent); without this line the camera has none of these parameters.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Trimble.Ssi;
using Trimble.Ssi.Interfaces.Vision;
using Trimble.Ssi.Interfaces.Vision.Camera;
using Trimble.Ssi.Interfaces.Vision.CaptureParameter;
using Trimble.Ssi.Interfaces.Vision.Focus;
using Trimble.Ssi.Interfaces.Vision.Image;
using Trimble.Ssi.Interfaces.Vision.Property;
using Trimble.Ssi.Interfaces.Vision.Video;
using Imaging = System.Drawing.Imaging;

namespace Simulator
{
    public partial class SimulatorSensor
    {
        partial void AddVision()
        {
            if (Scene.Has("camera")) Add<ISsiVision>(new Vision(this));
        }

        private class Vision : ISsiVision
        {
            private readonly List<Camera> cameras;

            public Vision(SimulatorSensor sensor)
            {
                cameras = sensor.Scene.All("camera").Select(w => new Camera(sensor, w)).ToList();
            }

            public IEnumerable<CameraInformation> ListAvailableCameras()
            {
                return cameras.Select(c => c.Kind).ToList();
            }

            public ICamera GetCamera(CameraInformation kind)
            {
                Camera camera = cameras.FirstOrDefault(c => c.Kind == kind);
                if (camera == null) throw new OperationNotSupportedException("The instrument has no " + kind + " camera.");
                return camera;
            }

            /// <summary>A resolution by the size in its name, as the plug-in names it (QXGA2048x1536: 2048x1536).</summary>
            private static string Name(Resolution resolution)
            {
                return Regex.Match(resolution.ToString(), @"\d+x\d+$").Value;
            }

            private static int[] Size(string text)
            {
                return text.Split('x').Select(int.Parse).ToArray();
            }

            private class Camera : ICamera, ICameraImagePropertyCameraId
            {
                public readonly SimulatorSensor Sensor;
                public readonly CameraInformation Kind;
                private readonly double f, pixelSize, dx, dy, dz;
                private readonly int width, height;
                private readonly int[] video;
                private readonly Focus focus;
                private readonly Stills stills;
                private readonly Video stream;
                public readonly List<Resolution> Resolutions;
                public readonly int ZoomSteps;
                public readonly bool Adjustable;
                public readonly int MinBrightness, MaxBrightness, MaxSharpness;
                public readonly List<WhiteBalanceType> WhiteBalances = new List<WhiteBalanceType> { WhiteBalanceType.Automatic };

                // what the capture parameters set
                public WhiteBalanceType WhiteBalance;
                public int Brightness, Sharpness, Zoom = 1;
                public Resolution Resolution;
                public double Quality = double.NaN;

                public Camera(SimulatorSensor sensor, string[] w)
                {
                    Sensor = sensor;
                    Kind = (CameraInformation)Enum.Parse(typeof(CameraInformation), w[0], true);
                    ID = int.Parse(w[1]);
                    f = Scene.ParseNumber(w[2]);
                    width = int.Parse(w[3]);
                    height = int.Parse(w[4]);
                    pixelSize = Scene.ParseNumber(w[5]);
                    dx = Scene.ParseNumber(w[6]);
                    dy = Scene.ParseNumber(w[7]);
                    dz = Scene.ParseNumber(w[8]);
                    if (w[9] == "yes") focus = new Focus();
                    ZoomSteps = int.Parse(w[10]);
                    if (w[11] != "-")
                    {
                        video = Size(w[11]);
                        stream = new Video(this);
                    }
                    Resolutions = w.Skip(12).Select(text =>
                    {
                        foreach (Resolution resolution in Enum.GetValues(typeof(Resolution)))
                            if (Name(resolution) == text) return resolution;
                        throw new FormatException("Unknown resolution " + text + " in the scene's camera line.");
                    }).ToList();
                    if (Resolutions.Count > 0)
                    {
                        Resolution = Resolutions[0];
                        stills = new Stills(this);
                    }
                    string[] imaging = sensor.Scene.All("imaging").FirstOrDefault(i => i[0] == w[0]);
                    if (imaging != null)
                    {
                        Adjustable = true;
                        MinBrightness = int.Parse(imaging[1]);
                        MaxBrightness = int.Parse(imaging[2]);
                        MaxSharpness = int.Parse(imaging[3]);
                        WhiteBalances.AddRange(imaging.Skip(4).Select(t => (WhiteBalanceType)Enum.Parse(typeof(WhiteBalanceType), t, true)));
                        Brightness = Math.Max(MinBrightness, Math.Min(MaxBrightness, 0));
                    }
                }

                public int ID { get; private set; }

                public bool HasProperty(ImagingPropertyType type)
                {
                    return type == ImagingPropertyType.CameraID;
                }

                public T GetProperty<T>(ImagingPropertyType type)
                {
                    if (!HasProperty(type)) throw new OperationNotSupportedException(type.ToString());
                    return (T)(object)this;
                }

                public bool HasFeature(CameraFeatureType type)
                {
                    return Feature(type) != null;
                }

                public T GetFeature<T>(CameraFeatureType type)
                {
                    object feature = Feature(type);
                    if (feature == null) throw new OperationNotSupportedException(type.ToString());
                    return (T)feature;
                }

                private object Feature(CameraFeatureType type)
                {
                    return type == CameraFeatureType.Focus ? focus : type == CameraFeatureType.Image ? (object)stills : stream;
                }

                public bool Adjusts(CaptureParameterType type)
                {
                    return Adjustable && (type == CaptureParameterType.WhiteBalance || type == CaptureParameterType.Brightness || type == CaptureParameterType.Sharpness);
                }

                /// <summary>Takes over the capture parameters (refusing values the camera can't do).</summary>
                public void Apply(IEnumerable<ICaptureParameter> parameters)
                {
                    foreach (Setting s in parameters)
                    {
                        switch (s.Type)
                        {
                            case CaptureParameterType.WhiteBalance:
                                if (!WhiteBalances.Contains(s.WhiteBalanceType)) throw new ArgumentException("White balance " + s.WhiteBalanceType + " is not supported.");
                                WhiteBalance = s.WhiteBalanceType;
                                break;
                            case CaptureParameterType.Brightness:
                                Brightness = Checked(s.Brightness, MinBrightness, MaxBrightness, "Brightness");
                                break;
                            case CaptureParameterType.Sharpness:
                                Sharpness = Checked(s.SharpnessModifier, 0, MaxSharpness, "Sharpness");
                                break;
                            case CaptureParameterType.ImageResolution:
                                if (!Resolutions.Contains(s.Resolution)) throw new ArgumentException("Resolution " + s.Resolution + " is not supported.");
                                Resolution = s.Resolution;
                                break;
                            case CaptureParameterType.ImageFormat:
                                double quality = ((IImageFormatJpeg)s.ImageFormat).Quality;
                                if (!(quality >= 0 && quality <= 1)) throw new ArgumentOutOfRangeException("Quality", quality, "JPEG quality out of 0 .. 1.");
                                Quality = quality;
                                break;
                            case CaptureParameterType.VideoDigitalZoom:
                                Zoom = Checked(s.ZoomStep, 1, ZoomSteps, "ZoomStep");
                                break;
                        }
                    }
                }

                private static int Checked(int value, int min, int max, string name)
                {
                    if (value < min || value > max) throw new ArgumentOutOfRangeException(name, value, name + " out of " + min + " .. " + max + ".");
                    return value;
                }

                /// <summary>A picture of the given size: the sensor's window of that aspect, narrowed by the zoom step.</summary>
                public Capture Take(int[] size, int zoom)
                {
                    double hz = Sensor.Hz, v = Kind == CameraInformation.Plumb ? Math.PI : Sensor.V;
                    double sourceWidth = Math.Min(width, height * (double)size[0] / size[1]) / zoom, sourceHeight = sourceWidth * size[1] / size[0];
                    Capture capture = new Capture
                    {
                        Stream = Jpeg(size[0], size[1]), Width = size[0], Height = size[1], ID = ID,
                        FlipType = v > Math.PI ? FlipType.CameraFlip : FlipType.None,
                        PrincipalPointColumnInPixel = width / 2.0, PrincipalPointRowInPixel = height / 2.0, PrincipalDistanceInPixel = f,
                        WidthInPixel = width, HeightInPixel = height,
                        SourceWidthInPixel = sourceWidth, SourceHeightInPixel = sourceHeight,
                        SourceColumnInPixel = (width - sourceWidth) / 2, SourceRowInPixel = (height - sourceHeight) / 2,
                        ImageWidth = size[0], ImageHeight = size[1], AngularMagnification = 1,
                        CameraPositionX = dx, CameraPositionY = dy, CameraPositionZ = dz,
                        RotationX = v, RotationZ = Normalize(hz + Sensor.HzOffset), PixelSize = pixelSize,
                    };
                    double phz, pv, sd;   // to the prism when the line of sight meets it, else to the ground
                    if (!Sensor.Prism(out phz, out pv, out sd) || !Sensor.PrismNear(hz, v, 1e-4)) sd = Sensor.SurfaceDistance(hz, v);
                    capture.SlopeDistance = sd;
                    if (double.IsNaN(sd)) capture.Present.Remove(ImagingPropertyType.SlopeDistance);
                    return capture;
                }

                public Capture TakeStill()
                {
                    return Take(Size(Name(Resolution)), 1);
                }

                public Capture TakeFrame()
                {
                    return Take(video, Zoom);
                }

                private MemoryStream Jpeg(int width, int height)
                {
                    MemoryStream jpeg = new MemoryStream();
                    using (Bitmap bitmap = new Bitmap(width, height))
                    {
                        if (double.IsNaN(Quality))
                            bitmap.Save(jpeg, Imaging.ImageFormat.Jpeg);
                        else
                        {
                            Imaging.EncoderParameters parameters = new Imaging.EncoderParameters(1);
                            parameters.Param[0] = new Imaging.EncoderParameter(Imaging.Encoder.Quality, (long)Math.Round(Quality * 100));
                            bitmap.Save(jpeg, Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == Imaging.ImageFormat.Jpeg.Guid), parameters);
                        }
                    }
                    jpeg.Position = 0;
                    return jpeg;
                }
            }

            private class Focus : ICameraFeatureFocus
            {
                public double Distance = double.PositiveInfinity;

                public FocusMode FocusMode { get; set; }

                public void FocusToDistance(double distance)
                {
                    if (FocusMode != FocusMode.Manual) throw new InvalidOperationException("Focusing to a distance needs the manual focus mode.");
                    if (!(distance > 0)) throw new ArgumentOutOfRangeException("distance", distance, "The focus distance must be positive.");
                    Distance = distance;
                }
            }

            private class Stills : ICameraFeatureImage
            {
                private readonly Camera camera;

                public Stills(Camera camera) { this.camera = camera; }

                public bool IsSupported(CaptureParameterType type)
                {
                    return type == CaptureParameterType.ImageResolution || type == CaptureParameterType.ImageFormat || camera.Adjusts(type);
                }

                public ICaptureParameter CreateCaptureParameter(CaptureParameterType type)
                {
                    if (!IsSupported(type)) throw new OperationNotSupportedException(type.ToString());
                    return new Setting(camera, type);
                }

                /// <summary>
                /// This Begin method, like every Begin method in this file, never passes its
                /// callback or state on to Async.Run, so no callback is made when the capture or
                /// video call ends and the state is not carried along. The .NET Begin/End pattern
                /// that these interfaces follow instead calls the callback once the operation
                /// completes. Callers must therefore wait through the End method.
                /// </summary>
                public IAsyncResult BeginCaptureImage(IEnumerable<IImageCaptureParameter> parameters, AsyncCallback callback, object state)
                {
                    return Async.Run(150, () =>
                    {
                        camera.Apply(parameters);
                        return camera.TakeStill();
                    });
                }

                public ICapture EndCaptureImage(IAsyncResult result)
                {
                    return Async.End<ICapture>(result);
                }
            }

            private class Video : ICameraFeatureVideo
            {
                private readonly Camera camera;
                private readonly object gate = new object();
                private Ticker ticker;

                public Video(Camera camera) { this.camera = camera; }

                public event EventHandler<VideoStreamingUpdateEventArgs> VideoUpdate;

                public bool IsSupported(CaptureParameterType type)
                {
                    return type == CaptureParameterType.VideoDigitalZoom || camera.Adjusts(type);
                }

                public ICaptureParameter CreateCaptureParameter(CaptureParameterType type)
                {
                    if (!IsSupported(type)) throw new OperationNotSupportedException(type.ToString());
                    return new Setting(camera, type);
                }

                public IAsyncResult BeginStartVideo(IEnumerable<IVideoCaptureParameter> parameters, AsyncCallback callback, object state)
                {
                    return Async.Run(100, () =>
                    {
                        lock (gate)
                        {
                            camera.Apply(parameters);
                            if (ticker != null) ticker.Dispose();
                            ticker = camera.Sensor.Keep(new Ticker(100, Frame));
                        }
                    });
                }

                /// <summary>One frame; under the gate, so that none comes after a change or stop has ended.</summary>
                private void Frame()
                {
                    lock (gate)
                        if (ticker != null) VideoUpdate?.Invoke(this, new VideoStreamingUpdateEventArgs(camera.TakeFrame()));
                }

                public void EndStartVideo(IAsyncResult result) { Async.End(result); }

                public IAsyncResult BeginChangeVideo(IEnumerable<IVideoCaptureParameter> parameters, AsyncCallback callback, object state)
                {
                    return Async.Run(50, () =>
                    {
                        lock (gate) camera.Apply(parameters);
                    });
                }

                public void EndChangeVideo(IAsyncResult result) { Async.End(result); }

                public IAsyncResult BeginStopVideo(AsyncCallback callback, object state)
                {
                    return Async.Run(50, () =>
                    {
                        lock (gate)
                        {
                            if (ticker != null) ticker.Dispose();
                            ticker = null;
                        }
                    });
                }

                public void EndStopVideo(IAsyncResult result) { Async.End(result); }
            }

            /// <summary>A capture parameter, filled with the camera's current value and limits.</summary>
            private class Setting : ICaptureParameterWhiteBalance, ICaptureParameterBrightness, ICaptureParameterSharpness,
                ICaptureParameterImageResolution, ICaptureParameterImageFormat, ICaptureParameterVideoDigitalZoom
            {
                private readonly Camera camera;

                public Setting(Camera camera, CaptureParameterType type)
                {
                    this.camera = camera;
                    Type = type;
                    WhiteBalanceType = camera.WhiteBalance;
                    Brightness = camera.Brightness;
                    SharpnessModifier = camera.Sharpness;
                    Resolution = camera.Resolution;
                    ImageFormat = new Jpeg { Quality = camera.Quality };
                    ZoomStep = camera.Zoom;
                }

                public CaptureParameterType Type { get; private set; }
                public bool IsSupported(WhiteBalanceType type) { return camera.WhiteBalances.Contains(type); }
                public WhiteBalanceType WhiteBalanceType { get; set; }
                public int MinBrightness { get { return camera.MinBrightness; } }
                public int MaxBrightness { get { return camera.MaxBrightness; } }
                public int Brightness { get; set; }
                public int MaxSharpnessValue { get { return camera.MaxSharpness; } }
                public int SharpnessModifier { get; set; }
                public IEnumerable<Resolution> ListSupportedResolutions() { return camera.Resolutions; }
                public bool IsSupported(Resolution resolution) { return camera.Resolutions.Contains(resolution); }
                public Resolution Resolution { get; set; }
                public bool IsSupported(ImageFormatType type) { return type == ImageFormatType.Jpeg; }
                public IImageFormat CreateImageFormat(ImageFormatType type) { return new Jpeg(); }
                public IImageFormat ImageFormat { get; set; }
                public int NumberOfSteps { get { return camera.ZoomSteps; } }
                public int ZoomStep { get; set; }
            }

            private class Jpeg : IImageFormatJpeg
            {
                public ImageFormatType Type { get { return ImageFormatType.Jpeg; } }
                public double Quality { get; set; }
            }

            /// <summary>A picture and its properties (all of them, the slope distance when there is one).</summary>
            private class Capture : IImageCapture, ICameraImagePropertyCameraId, IImagePropertyFlip, IImagePropertySlopeDistance,
                IImagePropertyIntrinsic, IImagePropertyIntrinsicImage, IImagePropertyIntrinsicDistortion,
                IImagePropertyExtrinsicCameraRelativeToTelescope, IImagePropertyExtrinsicTelescopeRelativeToInstrument,
                IImagePropertyExtrinsicEdmRelativeToTelescope, IImagePropertyCameraSpecs
            {
                public readonly HashSet<ImagingPropertyType> Present =
                    new HashSet<ImagingPropertyType>(Enum.GetValues(typeof(ImagingPropertyType)).Cast<ImagingPropertyType>());

                public CaptureType CaptureType { get { return CaptureType.Image; } }
                public bool HasProperty<T>(ImagingPropertyType type) { return Present.Contains(type) && this is T; }

                public T GetProperty<T>(ImagingPropertyType type)
                {
                    if (!HasProperty<T>(type)) throw new OperationNotSupportedException(type.ToString());
                    return (T)(object)this;
                }

                public Stream Stream { get; set; }
                public int Width { get; set; }
                public int Height { get; set; }
                public int ID { get; set; }
                public FlipType FlipType { get; set; }
                public double SlopeDistance { get; set; }
                public double PrincipalPointColumnInPixel { get; set; }
                public double PrincipalPointRowInPixel { get; set; }
                public double PrincipalDistanceInPixel { get; set; }
                public int WidthInPixel { get; set; }
                public int HeightInPixel { get; set; }
                public double SourceWidthInPixel { get; set; }
                public double SourceHeightInPixel { get; set; }
                public double SourceColumnInPixel { get; set; }
                public double SourceRowInPixel { get; set; }
                public int ImageWidth { get; set; }
                public int ImageHeight { get; set; }
                public int Lens { get; set; }
                public double AngularMagnification { get; set; }
                public double Symmetric2 { get; set; }
                public double Symmetric4 { get; set; }
                public double Symmetric6 { get; set; }
                public double Symmetric8 { get; set; }
                public double AsymmetricCol { get; set; }
                public double AsymmetricRow { get; set; }
                public double CameraPositionX { get; set; }
                public double CameraPositionY { get; set; }
                public double CameraPositionZ { get; set; }
                public double CameraRotationX { get; set; }
                public double CameraRotationY { get; set; }
                public double CameraRotationZ { get; set; }
                public double PositionX { get; set; }
                public double PositionY { get; set; }
                public double PositionZ { get; set; }
                public double RotationX { get; set; }
                public double RotationY { get; set; }
                public double RotationZ { get; set; }
                public double PixelSize { get; set; }
            }
        }
    }
}
