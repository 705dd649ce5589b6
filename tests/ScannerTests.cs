using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using R = RALVITEC.RALVITECConnection;

namespace RALVITEC.Tests
{
    public class ScannerTests
    {
        // ground 1.5 m below the axis; resolution 0.01 .. 0.2 rad; frames from V 1.0 to 3.0
        private const string Scene = "surface 1.5\nscan_frames Rectangle Polygonal\nscan_resolution 0.01 0.01 0.2 0.2\n" +
                                     "scan_vertical 1.0 3.0\nscan_colour 90 200 120 40\n";
        /// <summary>
        /// 2π rather than 0, so a vertex left of north can be written as North - 0.2, about 6.083.
        /// </summary>
        private const double North = 2 * Math.PI;

        private static Host Scanner(string scanner)
        {
            Host host = Host.Connected(Scene + "scanner " + scanner + "\n");
            host.Command(R.MSG_RALVITEC_POLAR_SENSOR_INTERFACES_CREATE);   // false without the total station, but fetches the scanner
            return host;
        }

        private static int[] Estimate(Host host, params object[] args)
        {
            RALVITECMessageBlockRead result = host.Command(R.MSG_RALVITEC_POLAR_SCAN_ESTIMATE, args);
            bool ok;
            result.BooleanGet(out ok);
            int[] values = new int[5];   // points, days, hours, minutes, seconds
            for (int i = 0; i < 5; i++) result.IntegerGet(out values[i]);
            // The five integers are read even when ok is false, but the caller then gets null.
            return ok ? values : null;
        }

        private static bool Running(Host host)
        {
            RALVITECMessageBlockRead result = host.Command(R.MSG_RALVITEC_POLAR_SCAN_STATE);
            bool ok, running;
            result.BooleanGet(out ok);
            result.BooleanGet(out running);
            // The ok flag is ignored; only the running flag counts.
            return running;
        }

        private static void WaitEnd(Host host)
        {
            // Waits at most 300 polls of about 10 ms each. If the scan is still running after
            // that, the method returns anyway and later asserts fail.
            for (int i = 0; i < 300 && Running(host); i++) Thread.Sleep(10);
        }

        /// <summary>The points of all batches of this event, each as x, y, z and the bytes after them.</summary>
        private static List<double[]> Points(Host host, uint id, int bytes)
        {
            List<double[]> points = new List<double[]>();
            foreach (byte[] data in host.EventsOf(id))
            {
                RALVITECMessageBlockRead read = new RALVITECMessageBlockRead(data);
                uint count;
                // Each batch starts with its point count.
                read.UnsignedIntegerGet(out count);
                for (int i = 0; i < count; i++)
                {
                    double[] point = new double[3 + bytes];
                    for (int k = 0; k < 3; k++) read.DoubleGet(out point[k]);
                    for (int k = 0; k < bytes; k++) { byte b; read.ByteGet(out b); point[3 + k] = b; }
                    points.Add(point);
                }
            }
            return points;
        }

        // a rectangle from Hz 6.0 clockwise through north to 0.3, V 1.8 .. 2.3
        private static readonly object[] Rectangle = { 0u, 6.0, 1.8, 0.3, 2.3 };

        private static object[] Args(double dh, double dv, object[] frame)
        {
            // The horizontal and vertical resolution go before the frame.
            return new object[] { dh, dv }.Concat(frame).ToArray();
        }

        [Fact]
        public void ScanInfoAndEstimateFollowFromFrameAndResolution()
        {
            Host host = Scanner("40 Cartesian3D Raw");
            RALVITECMessageBlockRead info = host.Command(R.MSG_RALVITEC_POLAR_SCAN_INFO);
            bool ok, rect, poly;
            double[] limits = new double[4];
            info.BooleanGet(out ok);
            info.BooleanGet(out rect);
            info.BooleanGet(out poly);
            for (int i = 0; i < 4; i++) info.DoubleGet(out limits[i]);
            Assert.True(ok && rect && poly);
            // The scene lists both minimums, then both maximums. The info gives each minimum
            // followed by its maximum.
            Assert.Equal(new[] { 0.01, 0.2, 0.01, 0.2 }, limits);

            // 12 columns (0.583 rad clockwise) x 11 rows; 132 points at 40 a second
            Assert.Equal(new[] { 132, 0, 0, 0, 3 }, Estimate(host, Args(0.05, 0.05, Rectangle)));
            // a triangle across north: the 15 grid directions with i + j <= 4
            object[] triangle = { 1u, 3u, North - 0.2, 2.0, 0.25, 2.0, North - 0.2, 2.45 };
            // Hz runs from North - 0.2 to 0.25 and V from 2.0 to 2.45, both 0.45. Grid points with
            // i·0.1 + j·0.1 <= 0.45 give 5 + 4 + 3 + 2 + 1 = 15.
            Assert.Equal(15, Estimate(host, Args(0.1, 0.1, triangle))[0]);
        }

        [Fact]
        public void EstimateClampsResolutionAndVerticalLimitsAndCountsOnlyGroundHits()
        {
            Host host = Scanner("40 Cartesian3D Raw");
            // resolution 1.0 -> 0.2: 3 columns; V 0.5 -> 1.0: rows 1.0 .. 2.2, of which 1.6 .. 2.2 reach the ground
            Assert.Equal(12, Estimate(host, Args(1.0, 1.0, new object[] { 0u, 6.0, 0.5, 0.3, 2.3 }))[0]);
        }

        [Fact]
        public void ScanSendsItsPointsUntilItEnds()
        {
            Host host = Scanner("400 Cartesian3D Filtered");
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_START, Args(0.1, 0.1, Rectangle)));
            Assert.True(Running(host));
            WaitEnd(host);
            Assert.False(Running(host));
            List<double[]> points = Points(host, R.MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT, 0);
            // 0.583 / 0.1 gives 6 columns, and 0.5 / 0.1 gives 6 rows.
            Assert.Equal(36, points.Count);   // 6 columns x 6 rows
            // the first: Hz 6.0, V 1.8 on the ground 1.5 m below
            double sd = 1.5 / -Math.Cos(1.8);
            Assert.Equal(new[] { sd * Math.Sin(1.8) * Math.Sin(6.0), sd * Math.Sin(1.8) * Math.Cos(6.0), -1.5 }, points[0].Select(c => Math.Round(c, 9)),
                new RoundedComparer());
            // The final status joins the percentage and the count with the platform's newline.
            Assert.Contains("100%" + Environment.NewLine + "36 Punkte gescannt", host.Texts(R.MSG_RALVITEC_EVENT_STATUS_MESSAGE));
        }

        private class RoundedComparer : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) { return Math.Abs(a - b) < 1e-9; }
            /// <summary>
            /// The tolerance is not transitive, so no hash can match it. A constant hash leaves
            /// every comparison to Equals.
            /// </summary>
            public int GetHashCode(double a) { return 0; }
        }

        [Fact]
        public void SuspendResumeAndEndControlARunningScan()
        {
            Host host = Scanner("100 Cartesian3D Raw");
            object[] args = Args(0.02, 0.05, Rectangle);   // 30 columns x 11 rows at 100 a second
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_START, args));
            Assert.Null(host.Command(R.MSG_RALVITEC_POLAR_SCAN_START, args));   // one at a time
            // At 100 points a second about 25 points go out in this time, far short of the 330 in
            // the frame.
            Thread.Sleep(250);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_SUSPEND));
            Assert.False(Running(host));
            int suspended = Points(host, R.MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT, 0).Count;
            Thread.Sleep(150);
            // No points arrive while the scan is suspended.
            Assert.Equal(suspended, Points(host, R.MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT, 0).Count);

            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_RESUME));
            Assert.True(Running(host));
            Thread.Sleep(250);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_END));
            Assert.False(Running(host));
            List<double[]> points = Points(host, R.MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT, 0);
            int ended = points.Count;
            // After resuming, at least 10 more points must arrive (about 25 are expected). Fewer
            // than 330 proves that END stopped the scan before the frame was finished.
            Assert.InRange(ended, suspended + 10, 329);
            Assert.Equal(ended, points.Select(p => string.Join(" ", p)).Distinct().Count());   // resumed where it stopped
            Thread.Sleep(150);
            // Nothing arrives after END.
            Assert.Equal(ended, Points(host, R.MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT, 0).Count);
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_RESUME));   // nothing suspended
        }

        [Fact]
        public void PointsComeInTheScannersLayoutWithTheSurfacesColour()
        {
            Host host = Scanner("1000 Cartesian3DWithLuminanceAndRgb Processed");
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_START, Args(0.1, 0.1, Rectangle)));
            WaitEnd(host);
            List<double[]> points = Points(host, R.MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT_LRGB, 4);
            Assert.Equal(36, points.Count);
            // Skip(2) drops x and y. What remains is z and the four bytes of scan_colour in scene
            // order.
            Assert.All(points, p => Assert.Equal(new double[] { -1.5, 90, 200, 120, 40 }, p.Skip(2).Select(c => Math.Round(c, 9))));

            host = Scanner("1000 Cartesian3DWithLuminance Processed");
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_START, Args(0.1, 0.1, Rectangle)));
            WaitEnd(host);
            // With luminance only, a different event carries one byte: the first scan_colour
            // value.
            Assert.Equal(new double[] { -1.5, 90 }, Points(host, R.MSG_RALVITEC_EVENT_POLAR_SCAN_PUNKT_L, 1).Last().Skip(2).Select(c => Math.Round(c, 9)));
        }

        [Fact]
        public void StartRefusesWhatItCannotScan()
        {
            Host host = Scanner("1000 Cartesian3D Raw");
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_START, 0.1, 0.1, 2u, 6.0, 1.8, 0.3, 2.3));   // frame type 2
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_START, 0.1, 0.1, 0u, 6.0, 1.8));            // corner missing
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_START, 0.1));                               // resolution missing
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_START, 0.1, 0.1, 1u, 2u, 6.0, 1.8, 0.3, 2.3)); // two vertices
            Assert.Contains(host.Texts(), t => t.Contains("three vertices"));
            // A refused start leaves no scan running.
            Assert.False(Running(host));

            host = Scanner("1000 Cartesian3D");   // offers no point format the plug-in takes
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_SCAN_START, Args(0.1, 0.1, Rectangle)));
        }
    }
}
