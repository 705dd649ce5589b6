// Stand-in for the Trimble Precision SDK (TPSDK): cameras, captures, image properties and the spatial image
// (Trimble.Sil) that turns the calibration properties of a capture into angles (a pinhole camera).
using System;
using System.Collections.Generic;
using System.IO;
using Trimble.Contracts.SpatialImaging;
using Trimble.Ssi.Interfaces.Vision.CaptureParameter;
using Trimble.Ssi.Interfaces.Vision.Focus;
using Trimble.Ssi.Interfaces.Vision.Image;
using Trimble.Ssi.Interfaces.Vision.Property;
using Trimble.Ssi.Interfaces.Vision.Video;

namespace Trimble.Ssi.Interfaces.Vision
{
    public interface ISsiVision
    {
        IEnumerable<Camera.CameraInformation> ListAvailableCameras();
        Camera.ICamera GetCamera(Camera.CameraInformation camera);
    }
}

namespace Trimble.Ssi.Interfaces.Vision.Camera
{
    public enum CameraInformation { Standard, MeasureCam, Overview, HighResolution, Telescope, Plumb }

    public enum CameraFeatureType { Focus, Image, Video }

    public interface ICamera
    {
        bool HasProperty(ImagingPropertyType type);
        T GetProperty<T>(ImagingPropertyType type);
        bool HasFeature(CameraFeatureType type);
        T GetFeature<T>(CameraFeatureType type);
    }

    public interface ICameraFeatureFocus
    {
        FocusMode FocusMode { get; set; }
        void FocusToDistance(double distance);
    }

    public interface ICameraFeatureImage
    {
        bool IsSupported(CaptureParameterType type);
        ICaptureParameter CreateCaptureParameter(CaptureParameterType type);
        IAsyncResult BeginCaptureImage(IEnumerable<IImageCaptureParameter> parameters, AsyncCallback callback, object state);
        ICapture EndCaptureImage(IAsyncResult result);
    }

    public interface ICameraFeatureVideo
    {
        event EventHandler<VideoStreamingUpdateEventArgs> VideoUpdate;
        bool IsSupported(CaptureParameterType type);
        ICaptureParameter CreateCaptureParameter(CaptureParameterType type);
        IAsyncResult BeginStartVideo(IEnumerable<IVideoCaptureParameter> parameters, AsyncCallback callback, object state);
        void EndStartVideo(IAsyncResult result);
        IAsyncResult BeginChangeVideo(IEnumerable<IVideoCaptureParameter> parameters, AsyncCallback callback, object state);
        void EndChangeVideo(IAsyncResult result);
        IAsyncResult BeginStopVideo(AsyncCallback callback, object state);
        void EndStopVideo(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.Vision.Focus
{
    public enum FocusMode { Infinity, Manual }
}

namespace Trimble.Ssi.Interfaces.Vision.Video
{
    public class VideoStreamingUpdateEventArgs : EventArgs
    {
        public VideoStreamingUpdateEventArgs(ICapture image) { Image = image; }
        public ICapture Image { get; private set; }
    }
}

namespace Trimble.Ssi.Interfaces.Vision.CaptureParameter
{
    public enum CaptureParameterType
    {
        WhiteBalance, ImageWhiteBalance = WhiteBalance, Brightness, ImageBrightness = Brightness,
        Sharpness, ImageResolution, ImageFormat, VideoDigitalZoom
    }

    public enum WhiteBalanceType { Automatic, Cloudy, Outdoor, Tungsten, Fluorescent }

    public enum ImageFormatType { Jpeg }

    public interface ICaptureParameter
    {
        CaptureParameterType Type { get; }
    }

    public interface IImageCaptureParameter : ICaptureParameter { }

    public interface IVideoCaptureParameter : ICaptureParameter { }

    public interface ICaptureParameterWhiteBalance : IImageCaptureParameter, IVideoCaptureParameter
    {
        bool IsSupported(WhiteBalanceType type);
        WhiteBalanceType WhiteBalanceType { get; set; }
    }

    public interface ICaptureParameterBrightness : IImageCaptureParameter, IVideoCaptureParameter
    {
        int MinBrightness { get; }
        int MaxBrightness { get; }
        int Brightness { get; set; }
    }

    public interface ICaptureParameterSharpness : IImageCaptureParameter, IVideoCaptureParameter
    {
        int MaxSharpnessValue { get; }
        int SharpnessModifier { get; set; }
    }

    public interface ICaptureParameterImageResolution : IImageCaptureParameter
    {
        IEnumerable<Resolution> ListSupportedResolutions();
        bool IsSupported(Resolution resolution);
        Resolution Resolution { get; set; }
    }

    public interface IImageFormat
    {
        ImageFormatType Type { get; }
    }

    public interface IImageFormatJpeg : IImageFormat
    {
        double Quality { get; set; }
    }

    public interface ICaptureParameterImageFormat : IImageCaptureParameter
    {
        bool IsSupported(ImageFormatType type);
        IImageFormat CreateImageFormat(ImageFormatType type);
        IImageFormat ImageFormat { get; set; }
    }

    public interface ICaptureParameterVideoDigitalZoom : IVideoCaptureParameter
    {
        int NumberOfSteps { get; }
        int ZoomStep { get; set; }
    }
}

namespace Trimble.Ssi.Interfaces.Vision.Image
{
    public enum Resolution
    {
        QQVGA160x120, WVGA16TH184x120, XGA16TH256x192, QVGA320x240, WVGA4TH376x240, XGA4TH512x384, VGA640x480,
        WVGA752x480, XGA1024x768, QXGA2048x1536, FiveMP2592x1944, EightMP3296x2472
    }

    public enum CaptureType { Image }

    public enum FlipType { None, Horizontal, CameraFlip }

    public interface IImagePropertyCapture
    {
        bool HasProperty<T>(ImagingPropertyType type);
        T GetProperty<T>(ImagingPropertyType type);
    }

    public interface ICapture : IImagePropertyCapture
    {
        CaptureType CaptureType { get; }
    }

    public interface IImageCapture : ICapture
    {
        Stream Stream { get; }
        int Width { get; }
        int Height { get; }
    }
}

namespace Trimble.Ssi.Interfaces.Vision.Property
{
    public enum ImagingPropertyType
    {
        CameraID, Flip, SlopeDistance, Intrinsic, IntrinsicImage, Distortion, CameraRelativeToTelescope,
        TelescopeRelativeToInstrument, EdmRelativeToTelescope, CameraSpecs
    }

    public interface ICameraImagePropertyCameraId { int ID { get; } }

    public interface IImagePropertyFlip { FlipType FlipType { get; } }

    public interface IImagePropertySlopeDistance { double SlopeDistance { get; } }

    public interface IImagePropertyIntrinsic : IIntrinsicProperty { }

    public interface IImagePropertyExtrinsicCameraRelativeToTelescope : IExtrinsicCameraRelativeToTelescopeProperty { }

    public interface IImagePropertyIntrinsicImage
    {
        double SourceWidthInPixel { get; }
        double SourceHeightInPixel { get; }
        double SourceColumnInPixel { get; }
        double SourceRowInPixel { get; }
        int ImageWidth { get; }
        int ImageHeight { get; }
    }

    public interface IImagePropertyIntrinsicDistortion
    {
        int Lens { get; }
        double AngularMagnification { get; }
        double Symmetric2 { get; }
        double Symmetric4 { get; }
        double Symmetric6 { get; }
        double Symmetric8 { get; }
        double AsymmetricCol { get; }
        double AsymmetricRow { get; }
    }

    /// <summary>The telescope's pose: RotationZ its horizontal angle, RotationX its vertical (zenith) angle.</summary>
    public interface IImagePropertyExtrinsicTelescopeRelativeToInstrument
    {
        double PositionX { get; }
        double PositionY { get; }
        double PositionZ { get; }
        double RotationX { get; }
        double RotationY { get; }
        double RotationZ { get; }
    }

    public interface IImagePropertyExtrinsicEdmRelativeToTelescope { }

    public interface IImagePropertyCameraSpecs { double PixelSize { get; } }
}

namespace Trimble.Contracts.SpatialImaging
{
    public interface IIntrinsicProperty
    {
        double PrincipalPointColumnInPixel { get; }
        double PrincipalPointRowInPixel { get; }
        double PrincipalDistanceInPixel { get; }
        int WidthInPixel { get; }
        int HeightInPixel { get; }
    }

    /// <summary>Projection centre of the camera in the telescope (X right, Y along the line of sight, Z up) and its rotations.</summary>
    public interface IExtrinsicCameraRelativeToTelescopeProperty
    {
        double CameraPositionX { get; }
        double CameraPositionY { get; }
        double CameraPositionZ { get; }
        double CameraRotationX { get; }
        double CameraRotationY { get; }
        double CameraRotationZ { get; }
    }
}

namespace Trimble.Sil.Interfaces
{
    /// <summary>A picture with its calibration; image positions are fractions of the width and height (0 .. 1).</summary>
    public interface ISpatialImage
    {
        void PixelToAngles(double column, double row, double distance, out double horizontalAngle, out double verticalAngle);
        void GetTelescopeBeam(out double column, out double row, double distance);
        double HorizontalFieldOfViewInRadian();
        double VerticalFieldOfViewInRadian();
    }
}

namespace Trimble.Sil.SpatialImageProvider
{
    public static class SpatialImageFactory
    {
        public static Trimble.Sil.Interfaces.ISpatialImage CreateSpatialImage(IIntrinsicProperty intrinsic,
            IExtrinsicCameraRelativeToTelescopeProperty cameraRelativeToTelescope, IImagePropertyIntrinsicDistortion distortion,
            IImagePropertyIntrinsicImage intrinsicImage, IImagePropertyExtrinsicTelescopeRelativeToInstrument telescopeRelativeToInstrument,
            IImagePropertyExtrinsicEdmRelativeToTelescope edmRelativeToTelescope, IImagePropertyCameraSpecs cameraSpecs)
        {
            if (intrinsic == null || cameraRelativeToTelescope == null || telescopeRelativeToInstrument == null)
                throw new ArgumentNullException("intrinsic");
            return new PinholeSpatialImage(intrinsic, cameraRelativeToTelescope, intrinsicImage, telescopeRelativeToInstrument);
        }
    }

    /// <summary>Pinhole camera fixed to the telescope; no lens distortion.</summary>
    internal class PinholeSpatialImage : Trimble.Sil.Interfaces.ISpatialImage
    {
        private readonly double cx, cy, f;
        private readonly double sourceColumn, sourceRow, sourceWidth, sourceHeight;
        private readonly double[] camera;      // projection centre in the telescope frame
        private readonly double rotX, rotZ;    // camera pitch and yaw against the telescope
        private readonly double hz, v;         // telescope angles

        public PinholeSpatialImage(IIntrinsicProperty intrinsic, IExtrinsicCameraRelativeToTelescopeProperty cam,
            IImagePropertyIntrinsicImage image, IImagePropertyExtrinsicTelescopeRelativeToInstrument telescope)
        {
            cx = intrinsic.PrincipalPointColumnInPixel;
            cy = intrinsic.PrincipalPointRowInPixel;
            f = intrinsic.PrincipalDistanceInPixel;
            sourceColumn = image != null ? image.SourceColumnInPixel : 0;
            sourceRow = image != null ? image.SourceRowInPixel : 0;
            sourceWidth = image != null ? image.SourceWidthInPixel : intrinsic.WidthInPixel;
            sourceHeight = image != null ? image.SourceHeightInPixel : intrinsic.HeightInPixel;
            camera = new[] { cam.CameraPositionX, cam.CameraPositionY, cam.CameraPositionZ };
            rotX = cam.CameraRotationX;
            rotZ = cam.CameraRotationZ;
            hz = telescope.RotationZ;
            v = telescope.RotationX;
        }

        // telescope frame (right, forward, up) -> camera frame and back: yaw about up, then pitch about right
        private double[] ToTelescope(double[] c)
        {
            double y1 = c[1] * Math.Cos(rotX) - c[2] * Math.Sin(rotX), z1 = c[1] * Math.Sin(rotX) + c[2] * Math.Cos(rotX);
            return new[] { c[0] * Math.Cos(rotZ) + y1 * Math.Sin(rotZ), -c[0] * Math.Sin(rotZ) + y1 * Math.Cos(rotZ), z1 };
        }

        private double[] ToCamera(double[] t)
        {
            double x1 = t[0] * Math.Cos(rotZ) - t[1] * Math.Sin(rotZ), y1 = t[0] * Math.Sin(rotZ) + t[1] * Math.Cos(rotZ);
            return new[] { x1, y1 * Math.Cos(rotX) + t[2] * Math.Sin(rotX), -y1 * Math.Sin(rotX) + t[2] * Math.Cos(rotX) };
        }

        public void PixelToAngles(double column, double row, double distance, out double horizontalAngle, out double verticalAngle)
        {
            double[] ray = ToTelescope(new[] { (sourceColumn + column * sourceWidth - cx) / f, 1.0, -(sourceRow + row * sourceHeight - cy) / f });
            double n = Math.Sqrt(ray[0] * ray[0] + ray[1] * ray[1] + ray[2] * ray[2]);
            double cr = (camera[0] * ray[0] + camera[1] * ray[1] + camera[2] * ray[2]) / n;
            double cc = camera[0] * camera[0] + camera[1] * camera[1] + camera[2] * camera[2];
            double t = -cr + Math.Sqrt(Math.Max(0, cr * cr - cc + distance * distance));
            double x = camera[0] + t * ray[0] / n, y = camera[1] + t * ray[1] / n, z = camera[2] + t * ray[2] / n;

            // telescope frame -> instrument (east, north, up)
            double sh = Math.Sin(hz), ch = Math.Cos(hz), sv = Math.Sin(v), cv = Math.Cos(v);
            double[] right = { ch, -sh, 0 }, forward = { sv * sh, sv * ch, cv };
            double[] up = { right[1] * forward[2] - right[2] * forward[1], right[2] * forward[0] - right[0] * forward[2], right[0] * forward[1] - right[1] * forward[0] };
            double e = x * right[0] + y * forward[0] + z * up[0];
            double nn = x * right[1] + y * forward[1] + z * up[1];
            double u = x * right[2] + y * forward[2] + z * up[2];

            horizontalAngle = Math.Atan2(e, nn);
            verticalAngle = Math.Acos(u / Math.Sqrt(e * e + nn * nn + u * u));
            if (v > Math.PI)
            {
                horizontalAngle += Math.PI;
                verticalAngle = 2 * Math.PI - verticalAngle;
            }
            horizontalAngle = (horizontalAngle % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        }

        public void GetTelescopeBeam(out double column, out double row, double distance)
        {
            double[] q = ToCamera(new[] { -camera[0], distance - camera[1], -camera[2] });
            column = (cx + f * q[0] / q[1] - sourceColumn) / sourceWidth;
            row = (cy - f * q[2] / q[1] - sourceRow) / sourceHeight;
        }

        public double HorizontalFieldOfViewInRadian()
        {
            return 2 * Math.Atan(sourceWidth / 2 / f);
        }

        public double VerticalFieldOfViewInRadian()
        {
            return 2 * Math.Atan(sourceHeight / 2 / f);
        }
    }
}
