/*
 * Drives the camera commands of the RALVITEC plugin against a host built from a scene text, and
 * checks the replies and events that come back. Each test calls Instrument with a scene (telescope
 * angles, an optional prism, the camera list and imaging limits). Instrument also creates the
 * polar sensor interfaces and keeps the host in a field, so Dispose can disconnect it after the
 * test. Commands go out through the Host helpers or Ask, and Reader unpacks each reply field by
 * field in the order it was written. Video must be started before Next can return a frame, and
 * Frame decodes that frame into camera, beam pixel, angles, zoom and JPEG.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using R = RALVITEC.RALVITECConnection;

namespace RALVITEC.Tests
{
    public class CameraTests : IDisposable
    {
        // Overview: 4:3 sensor, 1400 px principal distance, 6 cm below the line of sight; the prism 5 m away in the sight
        private const string Cameras =
            "camera Overview 1 1400 2592 1944 0.0000022 0 0.05 -0.06 no 4 640x480 2592x1944 1024x768\n" +
            "camera Telescope 3 36000 2592 1944 0.0000022 0 0 0 yes 8 640x480 2048x1536\n" +
            "camera Plumb 4 700 640 480 0.000006 0 0.2 0 no 1 320x240 640x480\n" +
            "imaging Overview -3 3 10 Cloudy Outdoor\n";
        /// <summary>
        /// The telescope points at 0.5 and 1.4 rad, the same angles as the prism 5 m away, so the
        /// frames and pictures below are checked against these two angles.
        /// </summary>
        private const string Face1 = "telescope 0.5 1.4\nprism 0.5 1.4 5\n" + Cameras;

        /// <summary>
        /// Every getter reads the next field of the reply, so callers must read the fields in
        /// exactly the order the reply holds them.
        /// </summary>
        private class Reader : RALVITECMessageBlockRead
        {
            public Reader(byte[] data) : base(data) { }
            public bool B() { bool v; BooleanGet(out v); return v; }
            public int I() { int v; IntegerGet(out v); return v; }
            public double D() { double v; DoubleGet(out v); return v; }
            public string S() { string v; StringGet(out v); return v; }

            /// <summary>
            /// Reads a length, then returns that many bytes from the current offset; iOffset is not
            /// moved past them, so Stream is only used for the last field of a block.
            /// </summary>
            public byte[] Stream()
            {
                uint n;
                UnsignedIntegerGet(out n);
                return abData.Skip(iOffset).Take((int)n).ToArray();
            }
        }

        /// <summary>
        /// Layout of a video frame event: camera name, a string that is skipped, the beam pixel,
        /// Hz, V, slope distance, the zoom step count and the current step, an optional grid of 484
        /// doubles behind a flag, and finally the JPEG.
        /// </summary>
        private class Frame
        {
            public readonly string Camera;
            public readonly int X, Y, Steps, Step;
            public readonly double Hz, V, Sd;
            public readonly double[] Grid;
            public readonly byte[] Jpeg;

            public Frame(byte[] data)
            {
                Reader r = new Reader(data);
                Camera = r.S();
                r.S();
                X = r.I(); Y = r.I(); Hz = r.D(); V = r.D(); Sd = r.D(); Steps = r.I(); Step = r.I();
                if (r.B()) Grid = Enumerable.Range(0, 484).Select(i => r.D()).ToArray();
                Jpeg = r.Stream();
            }
        }

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so this holds at
        /// most the one host that test connected.
        /// </summary>
        private Host connected;

        private Host Instrument(string scene)
        {
            connected = Host.Connected(scene);
            connected.Command(R.MSG_RALVITEC_POLAR_SENSOR_INTERFACES_CREATE);   // false without the total-station part
            return connected;
        }

        /// <summary>Disconnecting ends the video stream.</summary>
        public void Dispose()
        {
            if (connected != null) connected.Command(R.MSG_RALVITEC_SENSOR_DISCONNECT);
        }

        /// <summary>
        /// Sends straight to the plugin; a null reply gives a null Reader, so tests that expect no
        /// answer use host.Command and Assert.Null instead.
        /// </summary>
        private static Reader Ask(Host host, uint id, params object[] args)
        {
            byte[] result = host.Plugin.Command(id, Host.Pack(args));
            return result == null ? null : new Reader(result);
        }

        /// <summary>The next video frame that arrives.</summary>
        private static Frame Next(Host host)
        {
            int seen = host.EventsOf(R.MSG_RALVITEC_EVENT_POLAR_VIDEOBILD).Count;
            // Polls every 10 ms for up to 200 rounds (about 2 s) until the count grows; on timeout
            // the older last frame is decoded, and Last throws if there has never been one.
            for (int i = 0; i < 200 && host.EventsOf(R.MSG_RALVITEC_EVENT_POLAR_VIDEOBILD).Count <= seen; i++) Thread.Sleep(10);
            return new Frame(host.EventsOf(R.MSG_RALVITEC_EVENT_POLAR_VIDEOBILD).Last());
        }

        /// <summary>Width and height from the JPEG's frame header.</summary>
        private static int[] JpegSize(byte[] jpeg)
        {
            // Finds only the baseline start-of-frame marker FF C0; First throws when a JPEG has
            // none.
            int i = Enumerable.Range(2, jpeg.Length - 9).First(k => jpeg[k] == 0xFF && jpeg[k + 1] == 0xC0);
            // After the marker come 2 length bytes and 1 precision byte, then the height (i+5,
            // i+6) and the width (i+7, i+8), both big-endian; the result is width first.
            return new[] { jpeg[i + 7] << 8 | jpeg[i + 8], jpeg[i + 5] << 8 | jpeg[i + 6] };
        }

        [Fact]
        public void CameraInfoListsTheCameras()
        {
            Reader r = Ask(Instrument(Face1), R.MSG_RALVITEC_POLAR_KAMERA_INFO);
            Assert.True(r.B());
            // C# evaluates the operands from left to right, so the six reads per camera happen in
            // reply order. The scene names Overview, Telescope and Plumb come back as Uebersicht,
            // Teleskop and Lot.
            string[] cameras = Enumerable.Range(0, 3).Select(i => r.S() + " " + (r.S() != "") + " " + r.B() + " " + r.B() + " " + r.B() + " " + r.I()).ToArray();
            Assert.Equal(new[] { "Uebersicht True True True True 3", "Teleskop True True False True 5", "Lot True True False True 6" }, cameras);
        }

        private static string Parameters(Host host, string camera)
        {
            Reader r = Ask(host, R.MSG_RALVITEC_POLAR_KAMERA_PARAMETER_GET, camera);
            // Reads the 14 fields of the GET reply. In the asserts below, SET's white balance,
            // brightness, sharpness, resolution and quality show up as fields 11, 8, 10, 12–14 and
            // 4, while the focus flag and focus distance come second and third.
            return string.Join(" ", r.B(), r.B(), r.D(), r.D(), r.I(), r.I(), r.I(), r.I(), r.I(), r.I(), r.S(), r.S(), r.S(), r.S());
        }

        [Fact]
        public void CameraParametersAreSetAndReadBackWithinTheCamerasLimits()
        {
            Host host = Instrument(Face1);
            Assert.Equal("True False NaN 0.5 3 -3 3 0 10 10 Automatisch|Bewölkt|Tageslicht Automatisch 2592x1944|1024x768 1024x768",
                Parameters(host, "Uebersicht"));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_KAMERA_PARAMETER_SET, "Uebersicht", "Tageslicht", 2, 7, 25.0, "2592x1944", 0.8));
            Assert.Equal("True False NaN 0.8 3 -3 3 2 10 7 Automatisch|Bewölkt|Tageslicht Tageslicht 2592x1944|1024x768 2592x1944",
                Parameters(host, "Uebersicht"));

            // beyond the camera: brightness and sharpness clamped, a white balance it lacks gives automatic, a resolution it lacks is ignored
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_KAMERA_PARAMETER_SET, "Uebersicht", "Neon", 9, 99, 25.0, "640x480", 0.8));
            // Brightness 9 ends at the maximum 3, and sharpness 99 ends at the maximum 10.
            Assert.Equal("True False NaN 0.8 3 -3 3 3 10 10 Automatisch|Bewölkt|Tageslicht Automatisch 2592x1944|1024x768 2592x1944",
                Parameters(host, "Uebersicht"));
            // the focus distance is kept for a camera that focuses
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_KAMERA_PARAMETER_SET, "Teleskop", "", 0, 0, 25.0, "2048x1536", 0.8));
            // The telescope camera has no imaging line, so its brightness range reads 0 0 and
            // Automatisch is its only white balance.
            Assert.Equal("True True 25 0.8 5 0 0 0 10 10 Automatisch Automatisch 2048x1536 2048x1536", Parameters(host, "Teleskop"));

            // An unknown camera name gets no reply to GET, and SET fails.
            Assert.Null(host.Command(R.MSG_RALVITEC_POLAR_KAMERA_PARAMETER_GET, "Weitwinkel"));
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_KAMERA_PARAMETER_SET, "Weitwinkel", "Tageslicht", 0, 0, 0.0, "1024x768", 0.5));
        }

        [Fact]
        public void VideoStreamsFramesAndSwitchesItsCamera()
        {
            Host host = Instrument(Face1);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_VIDEO, true));
            Frame frame = Next(host);
            // the beam to the prism 5 m away shows above the centre of a camera below the line of sight
            Assert.Equal("Uebersicht 320 236 5 3 0 484", string.Join(" ", frame.Camera, frame.X, frame.Y, frame.Sd, frame.Steps, frame.Step, frame.Grid.Length));
            Assert.Equal(0.5, frame.Hz, 9);
            Assert.Equal(1.4, frame.V, 9);
            Assert.Equal(new[] { 640, 480 }, JpegSize(frame.Jpeg));

            Reader r = Ask(host, R.MSG_RALVITEC_POLAR_VIDEO_KAMERA, "Teleskop");
            // The reply confirms the switch and names the camera that was shown before.
            Assert.Equal("True Uebersicht", r.B() + " " + r.S());
            frame = Next(host);
            Assert.Equal("Teleskop 320 240 7", string.Join(" ", frame.Camera, frame.X, frame.Y, frame.Steps));

            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_VIDEO, false));
            // After the stream stops, no further frame may arrive within 300 ms.
            int frames = host.EventsOf(R.MSG_RALVITEC_EVENT_POLAR_VIDEOBILD).Count;
            Thread.Sleep(300);
            Assert.Equal(frames, host.EventsOf(R.MSG_RALVITEC_EVENT_POLAR_VIDEOBILD).Count);
        }

        [Fact]
        public void PicturePositionsGiveTheAnglesOfThePixelAndTheBox()
        {
            Host host = Instrument(Face1);
            host.Command(R.MSG_RALVITEC_POLAR_VIDEO, true);
            Frame frame = Next(host);
            Reader r = Ask(host, R.MSG_RALVITEC_POLAR_BILDPOSITION_XY, frame.X, frame.Y);
            Assert.True(r.B());
            // One frame pixel spans 2592 / 640 ≈ 4.05 sensor pixels, about 0.0029 rad, which is
            // why Hz is compared to three decimals only.
            Assert.Equal(0.5, r.D(), 3);     // within the pixel: 2592 / 640 sensor pixels at 1400 px principal distance
            Assert.Equal(1.4, r.D(), 2);

            r = Ask(host, R.MSG_RALVITEC_POLAR_BILDPOSITION_LTRB, frame.X - 20, frame.Y - 20, frame.X + 20, frame.Y + 20);
            Assert.True(r.B());
            Assert.Equal(0.5, r.D(), 3);
            Assert.Equal(1.4, r.D(), 2);
            // The box is 40 frame pixels on each side: 40 × 2592 / 640 = 162 sensor pixels, and
            // 162 / 1400 ≈ 0.116 rad; the height gives the same, 40 × 1944 / 480 = 162.
            Assert.Equal(40 * 2592 / 640 / 1400.0, r.D(), 0.003);
            Assert.Equal(40 * 1944 / 480 / 1400.0, r.D(), 0.003);
        }

        [Fact]
        public void ZoomStepShowsInTheFollowingFrames()
        {
            Host host = Instrument(Face1);
            host.Command(R.MSG_RALVITEC_POLAR_VIDEO, true);
            // At step 0 the beam lies about 4 pixels above the centre (see the video test).
            int offset = 240 - Next(host).Y;
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_BILDZOOM, 2));
            Frame frame = Next(host);
            Assert.Equal(2, frame.Step);
            // Step 2 triples that offset, so about 4 becomes about 12; the tolerance of one pixel
            // absorbs the rounding of Y.
            Assert.Equal(3 * offset, 240 - frame.Y, 1.0);      // three times the zoom: three times the beam's offset
            // Step 4 is beyond the 3 steps that the Overview frames report.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_BILDZOOM, 4));

            // the most zoom that still shows 0.8 x 0.6 rad with a tenth to spare: the window of step 1 (0.87 x 0.67 rad)
            host.CommandOk(R.MSG_RALVITEC_POLAR_BILDZOOM, 0);
            // The window of step 2 (about 0.60 × 0.46 rad) would be too small, so the command
            // lands on step 1.
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_BILDZOOM_BEREICH, 0.8, 0.6));
            Assert.Equal(1, Next(host).Step);
        }

        [Fact]
        public void PictureIsSavedWithItsParameters()
        {
            Host host = Instrument(Face1);
            // The folder gets a unique name and is removed in finally, even when an assert fails.
            string folder = Path.Combine(Path.GetTempPath(), "CameraTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                host.CommandOk(R.MSG_RALVITEC_POLAR_KAMERA_PARAMETER_SET, "Uebersicht", "", 0, 0, double.NaN, "2592x1944", 0.7);
                // The reply is a success flag and the name of the written file, which is built
                // from digits only.
                Reader r = Ask(host, R.MSG_RALVITEC_POLAR_BILD, "Uebersicht", folder, double.NaN, double.NaN, 0.5, 1.4, true, "Set1");
                Assert.True(r.B());
                string name = r.S();
                Assert.Matches(@"^\d{8}-\d{6}\.jpg$", name);
                Assert.Equal(new[] { 2592, 1944 }, JpegSize(File.ReadAllBytes(Path.Combine(folder, name))));
                XElement bp = XDocument.Load(Path.Combine(folder, name.Replace(".jpg", ".bp"))).Root;
                // Zielmarke 955 is the centre row 972 less the same 17 or so sensor pixels of beam
                // offset that the video frames show as 236; KameraID 1 is the ID from the scene's
                // Overview line.
                Assert.Equal("5.000 1296 955 Set1 1", string.Join(" ", (string)bp.Element("SD"), (string)bp.Element("Zielmarke"),
                    (string)bp.Element("Menge"), (string)bp.Element("Trimble").Element("KameraID")));
                // The picture uses the whole 2592 × 1944 sensor, so there is no crop offset.
                Assert.Equal("2592.0000 1944.0000 0.0000 0.0000 2592 1944", (string)bp.Element("Trimble").Element("IntrinsicImage"));
                // Taking a picture also raises exactly one picture event, which carries the camera
                // name and the same JPEG.
                Reader picture = new Reader(host.EventsOf(R.MSG_RALVITEC_EVENT_POLAR_BILD).Single());
                Assert.Equal("Uebersicht", picture.S());
                Assert.Equal(new[] { 2592, 1944 }, JpegSize(picture.Stream()));

                // A folder that does not exist makes the picture fail, and the host's last text
                // names the path.
                r = Ask(host, R.MSG_RALVITEC_POLAR_BILD, "Uebersicht", Path.Combine(folder, "missing"), double.NaN, double.NaN, 0.5, 1.4, true, "");
                Assert.False(r.B());
                Assert.Contains("missing", host.Texts().Last());

                // without the interfaces there are no cameras, and no answer
                host.Command(R.MSG_RALVITEC_POLAR_SENSOR_INTERFACES_FREE);
                Assert.Null(host.Command(R.MSG_RALVITEC_POLAR_BILD, "Uebersicht", folder, double.NaN, double.NaN, 0.5, 1.4, true, ""));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FieldOfViewIsThatOfTheCamerasPicture()
        {
            Reader r = Ask(Instrument(Face1), R.MSG_RALVITEC_POLAR_BILD_AUSDEHNUNG, "Uebersicht");
            Assert.True(r.B());
            // Half the sensor width (1296 px) over the 1400 px principal distance gives about 1.49
            // rad; half the height (972 px) gives about 1.21 rad.
            Assert.Equal(2 * Math.Atan(1296 / 1400.0), r.D(), 9);
            Assert.Equal(2 * Math.Atan(972 / 1400.0), r.D(), 9);
        }

        [Fact]
        public void InFace2TheCameraIsTurnedOverAndTheBeamPixelFlipped()
        {
            // The same line of sight in face 2: Hz turned by π and V mirrored to 2π − 1.4.
            Host host = Instrument("telescope " + (0.5 + Math.PI) + " " + (2 * Math.PI - 1.4) + "\nprism 0.5 1.4 5\n" + Cameras);
            host.Command(R.MSG_RALVITEC_POLAR_VIDEO, true);
            Frame frame = Next(host);
            // With the camera turned over, the beam's 4-pixel offset shows below the centre
            // instead of above.
            Assert.Equal("320 244", frame.X + " " + frame.Y);      // face 1: 320 236
            Reader r = Ask(host, R.MSG_RALVITEC_POLAR_BILDPOSITION_XY, frame.X, frame.Y);
            Assert.True(r.B());
            Assert.Equal(0.5 + Math.PI, r.D(), 3);
            Assert.Equal(2 * Math.PI - 1.4, r.D(), 2);
            // a box's height is the V between its corners
            Func<int, int, double> v = (x, y) => { Reader c = Ask(host, R.MSG_RALVITEC_POLAR_BILDPOSITION_XY, x, y); c.B(); c.D(); return c.D(); };
            r = Ask(host, R.MSG_RALVITEC_POLAR_BILDPOSITION_LTRB, frame.X - 20, frame.Y - 20, frame.X + 20, frame.Y + 20);
            Assert.True(r.B());
            // Skips Hz, V and the width of the box, so the next read is its height.
            r.D(); r.D(); r.D();
            Assert.Equal(Math.Abs(v(frame.X - 20, frame.Y - 20) - v(frame.X + 20, frame.Y + 20)), r.D(), 9);
            // the grid follows the picture as shown: its top left (the camera's bottom right) lies left of and above the beam
            Assert.True(frame.Grid[0] < 0.5 + Math.PI && frame.Grid[1] > 2 * Math.PI - 1.4);
        }

        [Fact]
        public void WithoutADistanceTheBeamIsTakenAt1000mAndThePlumbCameraHasItsCrossInTheMiddle()
        {
            Host host = Instrument("telescope 0.5 1.4\n" + Cameras);
            host.Command(R.MSG_RALVITEC_POLAR_VIDEO, true);
            Frame frame = Next(host);
            // At 1000 m the 6 cm offset is only 1400 × 0.06 / 1000 ≈ 0.08 sensor pixels, so the
            // beam rounds to the frame centre.
            Assert.Equal("1000 320 240", frame.Sd + " " + frame.X + " " + frame.Y);

            host.Command(R.MSG_RALVITEC_POLAR_VIDEO_KAMERA, "Lot");
            frame = Next(host);
            // The plumb frames report no slope distance and carry no grid, and their cross sits at
            // the middle of a 320 × 240 frame.
            Assert.Equal("Lot NaN 160 120 True", frame.Camera + " " + frame.Sd + " " + frame.X + " " + frame.Y + " " + (frame.Grid == null));
            // For the plumb camera a picture position gets no reply at all.
            Assert.Null(host.Command(R.MSG_RALVITEC_POLAR_BILDPOSITION_XY, 160, 120));
        }
    }
}
