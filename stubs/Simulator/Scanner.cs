// The simulated instrument: its scanner (scan parameters, resolution, frames, estimate, the scan itself).
// The points are where the directions of the frame, at the asked angular resolution, hit the scene's surface; they come
// in instrument coordinates (X east, Y north, Z up, metres), in batches at the scanner's point rate.
// Scene lines: "scanner RATE LAYOUT FORMAT..." (points a second; layout of the points it sends: Cartesian3D,
// Cartesian3DWithLuminance or Cartesian3DWithLuminanceAndRgb; the point formats it offers: Raw, Filtered, Processed),
// "scan_frames TYPE..." (Rectangle, Polygonal), "scan_resolution HMIN VMIN HMAX VMAX" (limits of the angular interval,
// radian), "scan_vertical VMIN VMAX" (zenith angles a frame may reach, radian), "scan_colour L R G B" (luminance and
// colour of the surface, 0..255).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Trimble.Ssi;
using Trimble.Ssi.Interfaces;
using Trimble.Ssi.Interfaces.Scanner;
using Trimble.Ssi.Interfaces.Scanner.Points;

namespace Simulator
{
    public partial class SimulatorSensor
    {
        partial void AddScanner()
        {
            if (Scene.Has("scanner")) Add<ISsiScanner>(new Scanner(this));
        }

        private class Scanner : ISsiScanner
        {
            private readonly SimulatorSensor sensor;
            private readonly object gate = new object();
            private ScanState state = ScanState.Ready;
            private volatile bool suspendAsked, stopAsked;
            private List<I3DPoint> points = new List<I3DPoint>();
            private int next;
            private Task<ScanState> running;

            public event EventHandler<ScanStateChangeEventArgs> ScanStateChanged;
            public event EventHandler<ScanProgressEventArgs> ScanProgress;
            public event EventHandler<ScanDataEventArgs> ScanData;

            public Scanner(SimulatorSensor sensor) { this.sensor = sensor; }

            private static List<T> Names<T>(string[] words, int from)
            {
                return (words ?? new string[0]).Skip(from).Select(w => (T)Enum.Parse(typeof(T), w, true)).ToList();
            }

            /// <summary>The layout of the points the scanner sends.</summary>
            private static PointFormatType Layout(Scene scene)
            {
                return Names<PointFormatType>(scene.Line("scanner"), 1).DefaultIfEmpty(PointFormatType.Cartesian3D).First();
            }

            public IScanParameter CreateScanParameter()
            {
                return new Parameter(sensor);
            }

            /// <summary>
            /// Callback and state are ignored here. The returned Task serves as the IAsyncResult,
            /// so its AsyncState is null and no callback runs, unlike the .NET Begin/End pattern,
            /// which calls the callback on completion and returns state as AsyncState.
            /// BeginResumeScan behaves the same way, and the other Begin methods also drop both.
            /// </summary>
            public IAsyncResult BeginStartScan(IScanParameter parameter, AsyncCallback callback, object state)
            {
                List<I3DPoint> list = ((Parameter)parameter).Points();
                lock (gate)
                {
                    if (this.state == ScanState.Scanning) throw new SensorBusyException("A scan is running.");
                    points = list;
                    next = 0;
                    return Run();
                }
            }

            public IAsyncResult BeginSuspendScan(AsyncCallback callback, object state)
            {
                return Async.Run(0, () =>
                {
                    Task scan;
                    lock (gate)
                    {
                        if (this.state != ScanState.Scanning) throw new SensorException("No scan is running.");
                        suspendAsked = true;
                        scan = running;
                    }
                    scan.Wait();
                });
            }

            public void EndSuspendScan(IAsyncResult result)
            {
                Async.End(result);
            }

            /// <summary>Continues a suspended scan where it stopped, as a new operation.</summary>
            public IAsyncResult BeginResumeScan(AsyncCallback callback, object state)
            {
                lock (gate)
                {
                    if (this.state != ScanState.Suspended) throw new SensorException("No scan is suspended.");
                    return Run();
                }
            }

            public IAsyncResult BeginStopScan(AsyncCallback callback, object state)
            {
                return Async.Run(0, () =>
                {
                    Task scan;
                    lock (gate)
                    {
                        stopAsked = true;
                        scan = running;
                    }
                    if (scan != null) scan.Wait();
                    lock (gate)
                    {
                        if (this.state == ScanState.Ready) return;
                        this.state = ScanState.Ready;   // a suspended scan
                    }
                    ScanStateChanged?.Invoke(this, new ScanStateChangeEventArgs(ScanState.Ready));
                });
            }

            public void EndStopScan(IAsyncResult result)
            {
                Async.End(result);
            }

            /// <summary>Sends the points from next on in batches at the point rate until they end, or it is suspended or stopped
            /// (caller holds the gate). The state it ends in is announced once the operation has completed.</summary>
            private Task<ScanState> Run()
            {
                state = ScanState.Scanning;
                suspendAsked = stopAsked = false;
                double rate = sensor.Scene.Number("scanner", 0, 1);
                PointFormatType layout = Layout(sensor.Scene);
                int batch = Math.Max(1, (int)(rate / 10));
                int period = (int)(1000 * batch / rate);
                ScanStateChanged?.Invoke(this, new ScanStateChangeEventArgs(ScanState.Scanning));
                running = Task.Run(() =>
                {
                    while (true)
                    {
                        for (int waited = 0; waited < period && !suspendAsked && !stopAsked; waited += 10) Thread.Sleep(10);
                        List<I3DPoint> part;
                        int done, total;
                        lock (gate)
                        {
                            if (suspendAsked && !stopAsked) return state = ScanState.Suspended;
                            if (stopAsked || next >= points.Count || !sensor.Connected) return state = ScanState.Ready;
                            part = points.GetRange(next, Math.Min(batch, points.Count - next));
                            next += part.Count;
                            done = next;
                            total = points.Count;
                        }
                        ScanData?.Invoke(this, new ScanDataEventArgs(layout, part));
                        ScanProgress?.Invoke(this, new ScanProgressEventArgs((double)done / total, new Estimate(total, done, rate)));
                    }
                });
                running.ContinueWith(t =>
                {
                    if (t.IsFaulted) lock (gate) state = ScanState.Ready;   // a handler failed
                    ScanStateChanged?.Invoke(this, new ScanStateChangeEventArgs(t.IsFaulted ? ScanState.Ready : t.Result));
                });
                return running;
            }

            private class Parameter : IScanParameter
            {
                private readonly SimulatorSensor sensor;
                private PointFormatType format;

                public Parameter(SimulatorSensor sensor) { this.sensor = sensor; }

                public IEnumerable<PointFormatType> ListAllPointFormatTypes()
                {
                    return Names<PointFormatType>(sensor.Scene.Line("scanner"), 2);
                }

                public PointFormatType PointFormatType
                {
                    get { return format; }
                    set
                    {
                        if (!ListAllPointFormatTypes().Contains(value)) throw new NotSupportedModeException("The scanner has no point format " + value + ".");
                        format = value;
                    }
                }

                public IEnumerable<ResolutionType> ListAllScanResolutionTypes()
                {
                    return sensor.Scene.Has("scan_resolution") ? new[] { ResolutionType.Angular } : new ResolutionType[0];
                }

                public IResolution CreateScanResolution(ResolutionType type)
                {
                    if (!ListAllScanResolutionTypes().Contains(type)) throw new NotSupportedModeException("The scanner has no " + type + " resolution.");
                    Func<int, double> limit = i => sensor.Scene.Number("scan_resolution", i, double.NaN);
                    return new Resolution(new SphericalAngles(limit(0), limit(1)), new SphericalAngles(limit(2), limit(3)));
                }

                public IResolution Resolution { get; set; }

                public IEnumerable<FrameType> ListAllFrameTypes()
                {
                    return Names<FrameType>(sensor.Scene.Line("scan_frames"), 0);
                }

                public IFrame CreateScanFrame(FrameType type)
                {
                    if (!ListAllFrameTypes().Contains(type)) throw new NotSupportedModeException("The scanner has no " + type + " frame.");
                    double min = sensor.Scene.Number("scan_vertical", 0, 0), max = sensor.Scene.Number("scan_vertical", 1, Math.PI);
                    if (type == FrameType.Rectangle) return new RectangularFrame(min, max);
                    return new PolygonalFrame(min, max);
                }

                public IFrame Frame { get; set; }

                public IAsyncResult BeginEstimateScan(AsyncCallback callback, object state)
                {
                    return Async.Run(100, () => new Estimate(Points().Count, 0, sensor.Scene.Number("scanner", 0, 1)));
                }

                public IScanEstimate EndEstimateScan(IAsyncResult result)
                {
                    return Async.End<IScanEstimate>(result);
                }

                /// <summary>The points where the frame's directions at the resolution hit the surface.</summary>
                public List<I3DPoint> Points()
                {
                    Resolution resolution = Resolution as Resolution;
                    Frame frame = Frame as Frame;
                    if (resolution == null || resolution.IntervalInRadian == null || frame == null)
                        throw new SensorException("The scan needs a resolution and a frame.");
                    PointFormatType layout = Layout(sensor.Scene);
                    Func<int, byte> colour = i => (byte)sensor.Scene.Number("scan_colour", i, 0);
                    List<I3DPoint> list = new List<I3DPoint>();
                    foreach (double[] direction in frame.Directions(resolution.IntervalInRadian.HorizontalAngle, resolution.IntervalInRadian.VerticalAngle))
                    {
                        double hz = direction[0], v = direction[1], sd = sensor.SurfaceDistance(hz, v);
                        if (double.IsNaN(sd)) continue;
                        double x = sd * Math.Sin(v) * Math.Sin(hz), y = sd * Math.Sin(v) * Math.Cos(hz), z = sd * Math.Cos(v);
                        if (layout == PointFormatType.Cartesian3DWithLuminance) list.Add(new Cartesian3DPointAndLuminance(x, y, z, colour(0)));
                        else if (layout == PointFormatType.Cartesian3DWithLuminanceAndRgb)
                            list.Add(new Cartesian3DPointLuminanceRgb(x, y, z, colour(0), colour(1), colour(2), colour(3)));
                        else list.Add(new Cartesian3DPoint(x, y, z));
                    }
                    return list;
                }
            }

            private class Resolution : IResolutionAngular
            {
                private SphericalAngles interval;

                public Resolution(SphericalAngles min, SphericalAngles max)
                {
                    ResolutionMin = min;
                    ResolutionMax = max;
                }

                public ResolutionType Type { get { return ResolutionType.Angular; } }
                public SphericalAngles ResolutionMin { get; private set; }
                public SphericalAngles ResolutionMax { get; private set; }

                public SphericalAngles IntervalInRadian
                {
                    get { return interval; }
                    set
                    {
                        if (!(value.HorizontalAngle >= ResolutionMin.HorizontalAngle && value.HorizontalAngle <= ResolutionMax.HorizontalAngle &&
                              value.VerticalAngle >= ResolutionMin.VerticalAngle && value.VerticalAngle <= ResolutionMax.VerticalAngle))
                            throw new SensorException("The resolution lies outside the scanner's limits.");
                        interval = value;
                    }
                }
            }

            private abstract class Frame : IFrame
            {
                protected Frame(double min, double max)
                {
                    VerticalLimitMin = min;
                    VerticalLimitMax = max;
                }

                public abstract FrameType Type { get; }
                public double VerticalLimitMin { get; private set; }
                public double VerticalLimitMax { get; private set; }

                /// <summary>The directions (Hz, V) of the frame at these intervals.</summary>
                public abstract IEnumerable<double[]> Directions(double dh, double dv);

                protected void Check(HaVaAngles corner)
                {
                    if (!(corner.VerticalAngle >= VerticalLimitMin && corner.VerticalAngle <= VerticalLimitMax))
                        throw new SensorException("The frame lies outside the scanner's vertical limits.");
                }

                /// <summary>The grid from (hz, v) on, steps dh and dv, over the width and height (within a billionth of a step).</summary>
                protected static IEnumerable<double[]> Grid(double hz, double v, double width, double height, double dh, double dv)
                {
                    for (int i = 0; i <= (int)Math.Floor(width / dh + 1e-9); i++)
                        for (int j = 0; j <= (int)Math.Floor(height / dv + 1e-9); j++)
                            yield return new[] { Normalize(hz + i * dh), v + j * dv };
                }
            }

            /// <summary>Between two corners: Hz clockwise from the first corner's to the second's, V between theirs.</summary>
            private class RectangularFrame : Frame, IFrameRectangular
            {
                private HaVaAngles first, second;

                public RectangularFrame(double min, double max) : base(min, max) { }

                public override FrameType Type { get { return FrameType.Rectangle; } }

                public void SetOppositeCorners(HaVaAngles first, HaVaAngles second)
                {
                    Check(first);
                    Check(second);
                    this.first = first;
                    this.second = second;
                }

                public override IEnumerable<double[]> Directions(double dh, double dv)
                {
                    if (first == null) throw new SensorException("The frame has no corners.");
                    double top = Math.Min(first.VerticalAngle, second.VerticalAngle);
                    return Grid(first.HorizontalAngle, top, Normalize(second.HorizontalAngle - first.HorizontalAngle),
                        Math.Abs(second.VerticalAngle - first.VerticalAngle), dh, dv);
                }
            }

            /// <summary>The directions inside a polygon in Hz / V (Hz taken the short way round from vertex to vertex).</summary>
            private class PolygonalFrame : Frame, IFramePolygonal
            {
                private List<HaVaAngles> vertices;

                public PolygonalFrame(double min, double max) : base(min, max) { }

                public override FrameType Type { get { return FrameType.Polygonal; } }

                public List<HaVaAngles> VertexList
                {
                    get { return vertices; }
                    set
                    {
                        if (value == null || value.Count < 3) throw new SensorException("A polygonal frame needs three vertices at least.");
                        value.ForEach(Check);
                        vertices = value;
                    }
                }

                public override IEnumerable<double[]> Directions(double dh, double dv)
                {
                    if (vertices == null) throw new SensorException("The frame has no vertices.");
                    List<double> hz = new List<double> { vertices[0].HorizontalAngle };
                    for (int k = 1; k < vertices.Count; k++)
                    {
                        double h = vertices[k].HorizontalAngle, turned = hz[k - 1] + Math.IEEERemainder(h - vertices[k - 1].HorizontalAngle, 2 * Math.PI);
                        hz.Add(h + 2 * Math.PI * Math.Round((turned - h) / (2 * Math.PI)));   // the vertex's own value, whole turns added
                    }
                    List<double> v = vertices.Select(p => p.VerticalAngle).ToList();
                    double left = hz.Min(), top = v.Min();
                    return Grid(left, top, hz.Max() - left, v.Max() - top, dh, dv).Where(d => Inside(hz, v, left + Normalize(d[0] - left), d[1]));
                }

                /// <summary>Even-odd rule.</summary>
                private static bool Inside(List<double> hz, List<double> v, double h, double w)
                {
                    bool inside = false;
                    for (int k = 0, l = hz.Count - 1; k < hz.Count; l = k++)
                        if ((v[k] > w) != (v[l] > w) && h < hz[k] + (w - v[k]) * (hz[l] - hz[k]) / (v[l] - v[k])) inside = !inside;
                    return inside;
                }
            }

            private class Estimate : IScanEstimate, ITimeEstimate
            {
                public Estimate(int predicted, int scanned, double rate)
                {
                    PointsNumberPredicted = predicted;
                    PointsNumberScanned = scanned;
                    PredictedDuration = TimeSpan.FromSeconds(predicted / rate);
                }

                public int PointsNumberPredicted { get; private set; }
                public int PointsNumberScanned { get; private set; }
                public ITimeEstimate TimeEstimate { get { return this; } }
                public TimeSpan PredictedDuration { get; private set; }
            }
        }
    }
}
