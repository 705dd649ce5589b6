// Stand-in for the Trimble Precision SDK (TPSDK): the scanner (parameters, frames, resolution, estimate, points).
using System;
using System.Collections.Generic;
using Trimble.Ssi.Interfaces.Scanner.Points;

namespace Trimble.Ssi.Interfaces.Scanner
{
    public enum PointFormatType { Raw, Filtered, Processed, Cartesian3D, Cartesian3DWithLuminance, Cartesian3DWithLuminanceAndRgb }

    public enum ResolutionType { Angular }

    public enum FrameType { Rectangle, Polygonal }

    public enum ScanState { Ready, Scanning, Suspended }

    public class HaVaAngles
    {
        public HaVaAngles(double horizontalAngle, double verticalAngle)
        {
            HorizontalAngle = horizontalAngle;
            VerticalAngle = verticalAngle;
        }
        public double HorizontalAngle { get; private set; }
        public double VerticalAngle { get; private set; }
    }

    public interface IResolution
    {
        ResolutionType Type { get; }
    }

    public interface IResolutionAngular : IResolution
    {
        SphericalAngles ResolutionMin { get; }
        SphericalAngles ResolutionMax { get; }
        SphericalAngles IntervalInRadian { get; set; }
    }

    public interface IFrame
    {
        FrameType Type { get; }
        double VerticalLimitMin { get; }
        double VerticalLimitMax { get; }
    }

    public interface IFrameRectangular : IFrame
    {
        void SetOppositeCorners(HaVaAngles first, HaVaAngles second);
    }

    public interface IFramePolygonal : IFrame
    {
        List<HaVaAngles> VertexList { get; set; }
    }

    public interface ITimeEstimate
    {
        TimeSpan PredictedDuration { get; }
    }

    public interface IScanEstimate
    {
        int PointsNumberPredicted { get; }
        int PointsNumberScanned { get; }
        ITimeEstimate TimeEstimate { get; }
    }

    public interface IScanParameter
    {
        IEnumerable<PointFormatType> ListAllPointFormatTypes();
        PointFormatType PointFormatType { get; set; }
        IEnumerable<ResolutionType> ListAllScanResolutionTypes();
        IResolution CreateScanResolution(ResolutionType type);
        IResolution Resolution { get; set; }
        IEnumerable<FrameType> ListAllFrameTypes();
        IFrame CreateScanFrame(FrameType type);
        IFrame Frame { get; set; }
        IAsyncResult BeginEstimateScan(AsyncCallback callback, object state);
        IScanEstimate EndEstimateScan(IAsyncResult result);
    }

    public class ScanStateChangeEventArgs : EventArgs
    {
        public ScanStateChangeEventArgs(ScanState state) { State = state; }
        public ScanState State { get; private set; }
    }

    public class ScanProgressEventArgs : EventArgs
    {
        public ScanProgressEventArgs(double percentageDone, IScanEstimate estimate)
        {
            PercentageDone = percentageDone;
            Estimate = estimate;
        }
        /// <summary>Share done, 0 .. 1.</summary>
        public double PercentageDone { get; private set; }
        public IScanEstimate Estimate { get; private set; }
    }

    public class ScanDataEventArgs : EventArgs
    {
        public ScanDataEventArgs(PointFormatType pointFormatType, IEnumerable<I3DPoint> pointSet)
        {
            PointFormatType = pointFormatType;
            PointSet = pointSet;
        }
        public PointFormatType PointFormatType { get; private set; }
        public IEnumerable<I3DPoint> PointSet { get; private set; }
    }

    public interface ISsiScanner
    {
        event EventHandler<ScanStateChangeEventArgs> ScanStateChanged;
        event EventHandler<ScanProgressEventArgs> ScanProgress;
        event EventHandler<ScanDataEventArgs> ScanData;
        IScanParameter CreateScanParameter();
        IAsyncResult BeginStartScan(IScanParameter parameter, AsyncCallback callback, object state);
        IAsyncResult BeginSuspendScan(AsyncCallback callback, object state);
        void EndSuspendScan(IAsyncResult result);
        IAsyncResult BeginResumeScan(AsyncCallback callback, object state);
        IAsyncResult BeginStopScan(AsyncCallback callback, object state);
        void EndStopScan(IAsyncResult result);
    }
}

namespace Trimble.Ssi.Interfaces.Scanner.Points
{
    public interface I3DPoint { }

    public class Cartesian3DPoint : I3DPoint
    {
        public Cartesian3DPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
    }

    public class Cartesian3DPointAndLuminance : Cartesian3DPoint
    {
        public Cartesian3DPointAndLuminance(double x, double y, double z, byte luminance) : base(x, y, z) { Luminance = luminance; }
        public byte Luminance { get; private set; }
    }

    public class Cartesian3DPointLuminanceRgb : Cartesian3DPoint
    {
        public Cartesian3DPointLuminanceRgb(double x, double y, double z, byte luminance, byte red, byte green, byte blue) : base(x, y, z)
        {
            Luminance = luminance;
            Red = red;
            Green = green;
            Blue = blue;
        }
        public byte Luminance { get; private set; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
    }
}
