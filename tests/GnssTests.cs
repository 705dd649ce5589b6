/*
 * Drives the plug-in's GNSS messages against the simulator, whose world is the Scene text:
 * antenna, rate, RTK station, four epochs, five satellites, bubble, modem and caster. Receiver
 * connects a Host and creates the GNSS interfaces. Parameter then sets offsets, pole and elevation
 * mask, and DATEN_SENDEN starts the streams, whose events arrive through the plug-in's event
 * handler. Await polls the shared Events list, Read splits a position event into its fixed-size
 * blocks, and Clear empties the list so later waits only see new events. Expected values are
 * traced from the scene lines and the parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using R = RALVITEC.RALVITECConnection;

namespace RALVITEC.Tests
{
    public class GnssTests
    {
        /// <summary>
        /// Each epoch line gives lat, lon, height, fix kind, motion, two accuracies, three DOPs, a
        /// correction age and an undulation. The tests derive every expected position from these
        /// values.
        /// </summary>
        private const string Scene = "antenna 1 5544332211 external\nrates 0.1\ngpstime 2024-05-06T10:15:00\nrtk 4711 2\n" +
            "epoch 48.1 11.5 520.000 Rtk Roving 0.020 0.030 0.8 1.2 0.9 1 47.3\n" +
            "epoch 48.1000001 11.5000001 520.010 Rtk Static 0.010 0.020 0.8 1.2 0.9 1 47.3\n" +
            "epoch 48.1000003 11.5000002 520.004 Rtk Static 0.020 0.010 0.8 1.2 0.9 2 47.3\n" +
            "epoch 48.1000009 11.5000009 520.100 Rtk Roving 0.050 0.050 0.8 1.2 0.9 1 47.3\n" +
            "satellite Gps 5 45 62\nsatellite Gps 13 130 35\nsatellite Gps 21 250 12\nsatellite Glonass 7 310 48\nsatellite Galileo 11 80 27\n" +
            "bubble 0.02 -0.015\nmodem 1234 555\ncaster caster.sim 2101 user pw VRS\n";

        /// <summary>A GNSSMessungStruct block: D = lat lon h qB qL qP qH q3D HDOP VDOP TDOP PDOP GDOP age undulation interval.</summary>
        private class Fix { public uint Method, Setup, Station, Count; public bool None; public double[] D = new double[16]; }

        /// <summary>
        /// A position event holds one 168-byte block per fix, so 168 bytes give one Fix and 336
        /// give two. Measuring tests read the second block.
        /// </summary>
        private static Fix[] Read(byte[] data)
        {
            RALVITECMessageBlockRead read = new RALVITECMessageBlockRead(data);
            return Enumerable.Range(0, data.Length / 168).Select(i =>
            {
                Fix f = new Fix();
                // The dates are read into a throwaway variable only to advance the reader to the
                // sixteen doubles.
                double date;   // the two dates are skipped
                // The && chain stops at the first failed read. Its result is not checked, so a
                // short block leaves later fields at their defaults.
                bool ok = read.UnsignedIntegerGet(out f.Method) && read.UnsignedIntegerGet(out f.Setup) && read.UnsignedIntegerGet(out f.Station) &&
                    read.UnsignedIntegerGet(out f.Count) && read.BooleanGet(out f.None) && read.DoubleGet(out date) && read.DoubleGet(out date);
                for (int d = 0; d < 16; d++) read.DoubleGet(out f.D[d]);
                return f;
            }).ToArray();
        }

        /// <summary>
        /// Polls for up to 400 rounds of 10 ms, about four seconds, until count events of the id
        /// are at least length bytes long. On timeout it returns the fewer events found, so an
        /// index into the result then throws.
        /// </summary>
        private static List<byte[]> Await(Host host, uint id, int count, int length = 0)
        {
            // Passing 336 as the length ignores one-block events and waits for those that carry a
            // second block.
            for (int i = 0; i < 400 && host.EventsOf(id).Count(e => e.Length >= length) < count; i++) Thread.Sleep(10);
            return host.EventsOf(id).Where(e => e.Length >= length).ToList();
        }

        private static List<Fix[]> Positions(Host host, int count)
        {
            return Await(host, R.MSG_RALVITEC_EVENT_GNSS_POSITION, count).Select(Read).ToList();
        }

        private static void Clear(Host host)
        {
            // Takes the same lock the Host's event handler uses, so an event arriving from the
            // plug-in cannot interleave with the clear.
            lock (host.Events) host.Events.Clear();
        }

        private static Host Receiver(string scene = Scene)
        {
            Host host = Host.Connected(scene);
            // Every GNSS test needs the interfaces, and a connected instrument without a receiver
            // is refused here, as the interfaces test shows.
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_SENSOR_INTERFACES_CREATE));
            return host;
        }

        /// <summary>ARP offset 0.05, vertical offset 0.1, the pole, the mask, bubble, undulation, GPS GLONASS Galileo BeiDou.</summary>
        private static bool Parameter(Host host, double pole, uint mask, bool bubble = false, bool undulation = false, bool glonass = true)
        {
            // The arguments are boxed by their declared types, double and uint, which decides how
            // Pack encodes them. The plug-in therefore sees the full ten-value parameter set.
            return host.CommandOk(R.MSG_RALVITEC_GNSS_PARAMETER, 0.05, 0.1, pole, mask, bubble, undulation, true, glonass, true, true);
        }

        [Fact]
        public void InterfacesSensorInfoAndAntenna()
        {
            // With only GPS and Galileo in the scene, two of the nine sensor-info flags read
            // false.
            Host host = Receiver(Scene + "constellations Gps Galileo\n");
            RALVITECMessageBlockRead info = host.Command(R.MSG_RALVITEC_GNSS_SENSOR_INFO);
            bool[] flags = new bool[9];
            for (int i = 0; i < 9; i++) info.BooleanGet(out flags[i]);
            Assert.Equal(new[] { true, true, false, true, false, true, true, true, true }, flags);

            // The lambda captures the variable host, not its value, so after host is reassigned
            // below it queries the new receiver.
            Func<uint, string> antenna = id =>
            {
                RALVITECMessageBlockRead r = host.Command(R.MSG_RALVITEC_GNSS_ANTENNE_INFO, id);
                bool ok, external; uint read; string serial;
                r.BooleanGet(out ok); r.UnsignedIntegerGet(out read); r.BooleanGet(out external); r.StringGet(out serial);
                return ok + " " + read + " " + external + " " + serial;
            };
            // Asking with 0 reports the current id, 1 at first. After 42 is set, a later 0 reads
            // back 42 instead of resetting it.
            Assert.Equal("True 1 True 5544332211", antenna(0));
            Assert.Equal("True 42 True 5544332211", antenna(42));
            Assert.Equal("True 42 True 5544332211", antenna(0));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_SENSOR_INTERFACES_FREE));

            // an internal antenna keeps its id; an instrument without a receiver has no GNSS interfaces
            host = Receiver(Scene.Replace("external", "internal"));
            Assert.Equal("True 1 False 5544332211", antenna(9));
            Assert.False(Host.Connected("instrument SX12 SX12 1 1\n").CommandOk(R.MSG_RALVITEC_GNSS_SENSOR_INTERFACES_CREATE));
        }

        [Fact]
        public void ParametersReachTheReceiverAndStreamsFollowThem()
        {
            Host host = Receiver(Scene + "calibrated bubble\n");
            // Only six values are passed, so this incomplete parameter set is refused.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_PARAMETER, 0.05, 0.1, double.NaN, 15u, true, false));
            // A mask of 95 is refused, and the message text names the offending value.
            Assert.False(Parameter(host, double.NaN, 95));
            Assert.Contains(host.Texts(), t => t.Contains("95"));
            // The bubble is only accepted here because the scene says it is calibrated. GLONASS is
            // left out.
            Assert.True(Parameter(host, double.NaN, 15, bubble: true, glonass: false));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));

            RALVITECMessageBlockRead read = new RALVITECMessageBlockRead(Await(host, R.MSG_RALVITEC_EVENT_GNSS_SATELLITEN, 1)[0]);
            List<string> satellites = new List<string>();
            uint type; int number, azimuth, elevation; bool enabled, used;
            // Reads six-value satellite records until the block runs out.
            while (read.UnsignedIntegerGet(out type) && read.IntegerGet(out number) && read.IntegerGet(out azimuth) && read.IntegerGet(out elevation) &&
                read.BooleanGet(out enabled) && read.BooleanGet(out used))
                satellites.Add(string.Join(" ", type, number, azimuth, elevation, enabled, used));
            // With mask 15, GPS 21 at 12° is tracked but unused, and GLONASS 7 is not even enabled
            // because GLONASS is switched off. That leaves GPS 5, GPS 13 and Galileo 11 in use.
            Assert.Equal(new[] { "1 5 45 62 True True", "1 13 130 35 True True", "1 21 250 12 True False", "2 7 310 48 False False", "4 11 80 27 True True" }, satellites);

            // three satellites in use give no position; the bubble streams Y and X
            Assert.True(Positions(host, 1)[0][0].None);
            read = new RALVITECMessageBlockRead(Await(host, R.MSG_RALVITEC_EVENT_GNSS_LIBELLE, 2).Last());
            double y, x = 0;
            Assert.True(read.DoubleGet(out y) && read.DoubleGet(out x));
            // The event carries Y before X, so the scene's bubble 0.02 -0.015 arrives as -0.015
            // then 0.02.
            Assert.Equal(new[] { -0.015, 0.02 }, new[] { y, x });

            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, false));
            // The first sleep lets events already under way land. The count must then stay
            // unchanged over the next 300 ms.
            Thread.Sleep(150);
            int count = host.Events.Count;
            Thread.Sleep(300);
            Assert.Equal(count, host.Events.Count);
        }

        [Fact]
        public void PositionsPerEpochOnTheAntennaOrTheGround()
        {
            Host host = Receiver();
            // With no pole (NaN), positions refer to the antenna and Setup is 1.
            Assert.True(Parameter(host, double.NaN, 10));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));
            Fix[] fixes = Positions(host, 2).Select(p => p[0]).ToArray();
            Fix f = fixes[0];
            Assert.Equal(new uint[] { 1, 1, 0, 1 }, new[] { f.Method, f.Setup, f.Station, f.Count });
            double pdop = Math.Sqrt(0.8 * 0.8 + 1.2 * 1.2);
            // Worked from the first epoch: height 520.000 minus the 0.05 ARP offset is 519.95. qB
            // and qL are 0.02/√2, q3D is √(0.02²+0.03²), PDOP is √(0.8²+1.2²), and GDOP adds TDOP
            // 0.9 squared, 0.81. Age and undulation stay NaN without an RTK link or an undulation
            // request.
            double[] expected = { 48.1, 11.5, 519.95, 0.02 / Math.Sqrt(2), 0.02 / Math.Sqrt(2), 0.02, 0.03, Math.Sqrt(0.02 * 0.02 + 0.03 * 0.03),
                0.8, 1.2, 0.9, pdop, Math.Sqrt(pdop * pdop + 0.81), double.NaN, double.NaN, 1 };
            for (int i = 0; i < 16; i++) Assert.Equal(expected[i], f.D[i], 9);
            // The second epoch, 520.010 minus 0.05.
            Assert.Equal(519.96, fixes[1].D[2], 9);

            // with a pole the receiver gets the antenna height and the plug-in reads ground points
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, false));
            Assert.True(Parameter(host, 1.8, 10));
            // Waits for in-flight events of the old setup before clearing, so the next position
            // read belongs to the pole setting.
            Thread.Sleep(150);
            Clear(host);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));
            f = Positions(host, 1)[0][0];
            Assert.Equal(2u, f.Setup);
            // Ground height is the antenna height minus the pole 1.8, the vertical offset 0.1 and
            // the ARP offset 0.05: 518.05.
            Assert.Equal(520 - 1.8 - 0.1 - 0.05, f.D[2], 9);
        }

        /// <summary>The host answers each calibration step with confirm(); the texts of the steps.</summary>
        private static List<string> Steps(Host host, Func<bool> confirm)
        {
            List<string> steps = new List<string>();
            // Every EventCommand request carries the step's text as its first string. The reply is
            // a packed boolean from confirm, read at answer time so a test can flip it between
            // runs.
            host.Answer = (id, args) =>
            {
                string text;
                new RALVITECMessageBlockRead(args).StringGet(out text);
                steps.Add(text);
                return Host.Pack(new object[] { confirm() });
            };
            return steps;
        }

        [Fact]
        public void CalibrationsRunTheirStepsWithTheHost()
        {
            Host host = Receiver();
            bool confirm = false;
            List<string> steps = Steps(host, () => confirm);
            // The bubble is not calibrated yet, so its OK check fails.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_LIBELLE_OK));
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_LIBELLE_KALIBRIEREN));
            // With confirm false, the first step is refused and the run is canceled. That step's
            // text is still the first entry in steps.
            Assert.Contains("Der Vorgang wurde abgebrochen.", host.Texts());
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_LIBELLE_OK));
            confirm = true;
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_LIBELLE_KALIBRIEREN));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_LIBELLE_OK));
            // The successful run adds one step, so bubble calibration takes a single confirmed
            // step.
            Assert.Equal(2, steps.Count);
            Assert.StartsWith("Empfänger mit kalibrierter Referenz", steps[1]);
            Assert.Contains("100%", host.Texts(R.MSG_RALVITEC_EVENT_STATUS_MESSAGE));

            // tilted measuring: refused before the bias calibration, afterwards ground points compensate the pole's tilt
            Assert.True(Parameter(host, 2.0, 10));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));
            // Tilt measuring is refused while the tilt calibration has not run, and so is starting
            // a measurement.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_OK));
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_MESSUNG, true));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_KALIBRIEREN));
            // The tilt calibration adds nine steps to the two earlier ones, the last one numbered
            // 9.
            Assert.Equal(11, steps.Count);
            Assert.StartsWith("Schritt 9", steps[10]);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_OK));
            Clear(host);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_MESSUNG, true));
            Fix f = Positions(host, 1)[0][0];
            Assert.Equal(2u, f.Setup);
            // The tilt lever is the pole 2.0 plus 0.1 plus 0.05, 2.15 m. The bubble's 0.02 shifts
            // latitude by 2.15·sin(0.02) metres, converted to degrees over the 6378137 m radius.
            Assert.Equal(48.1 - 2.15 * Math.Sin(0.02) / 6378137 * 180 / Math.PI, f.D[0], 10);
            // The height drops by the lever times the cosines of both bubble tilts, 0.02 and
            // -0.015.
            Assert.Equal(520 - 2.15 * Math.Cos(0.02) * Math.Cos(-0.015), f.D[2], 9);
            // The position accuracy grows from the epoch's 0.02 by the test's factor times the
            // pole length times the combined sine of the tilt.
            Assert.Equal(0.02 + 1.2732395 * 2.0 * Math.Sqrt(Math.Pow(Math.Sin(0.02), 2) + Math.Pow(Math.Sin(0.015), 2)), f.D[5], 9);
        }

        [Fact]
        public void WithoutEventHandlersTheReceiverConnectsAndWithoutAnswersTheCalibrationIsCanceled()
        {
            // Only the constructor's side effects are wanted: the scene file and the current
            // folder. The Host's own plug-in is left unused.
            new Host("connections Usb\n" + Scene);      // the scene and the folder
            RALVITEC plugin = new RALVITEC();
            bool Ok(uint id, params object[] args)
            {
                bool b;
                // Same rule as Host.CommandOk: true only when an answer exists and its first
                // boolean is true.
                return new RALVITECMessageBlockRead(plugin.Command(id, Host.Pack(args))).BooleanGet(out b) && b;
            }
            plugin.Message(R.MSG_RALVITEC_INIT, Host.Pack(new object[] { "Tests", Host.Folder }));
            Assert.True(Ok(R.MSG_RALVITEC_DRIVER_LOAD, "Simulator.dll") && Ok(R.MSG_RALVITEC_SENSOR_CREATE) &&
                Ok(R.MSG_RALVITEC_SENSOR_CONNECT, R.RALVITEC_SENSOR_CONNECT_USB) && Ok(R.MSG_RALVITEC_GNSS_SENSOR_INTERFACES_CREATE));
            // with texts but no answers: the step is not confirmed
            List<string> texts = new List<string>();
            // Subscribed only after connecting, so texts holds nothing but what the calibration
            // emits. There is still no EventCommand handler.
            plugin.EventMessage += (id, args) =>
            {
                string text;
                if (id == R.MSG_RALVITEC_EVENT_MESSAGE && new RALVITECMessageBlockRead(args).StringGet(out text)) texts.Add(text);
            };
            // With no EventCommand handler to answer the step, the calibration ends as canceled.
            Assert.False(Ok(R.MSG_RALVITEC_GNSS_LIBELLE_KALIBRIEREN));
            Assert.Equal(new[] { "Der Vorgang wurde abgebrochen." }, texts);
            Assert.True(Ok(R.MSG_RALVITEC_SENSOR_DISCONNECT));
        }

        [Fact]
        public void InertialNavigationMeasuresOnceAlignedWithTheReceiversOwnEpochCount()
        {
            // imu 10 makes the receiver need ten epochs to align, and the scene marks the tilt
            // calibration as done.
            Host host = Receiver(Scene + "imu 10\ncalibrated tilted\n");
            Assert.True(Parameter(host, 2.0, 10));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_OK));
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_MESSUNG, true));
            // The first ten epochs carry no position while the IMU aligns. The eleventh has one,
            // and from then on measuring is accepted.
            Assert.Equal(Enumerable.Repeat(true, 10).Concat(new[] { false }), Positions(host, 11).Take(11).Select(p => p[0].None));

            // the receiver averages the compensated ground points itself and counts them
            Clear(host);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_MESSUNG, true));
            // The second block of the second two-block event is the receiver's own mean, with
            // Setup 2 for ground points and Count 2.
            Fix mean = Read(Await(host, R.MSG_RALVITEC_EVENT_GNSS_POSITION, 2, 336)[1])[1];
            Assert.Equal(new uint[] { 2, 2 }, new[] { mean.Setup, mean.Count });
            // 520.005 is the mean of the first two epoch heights, 520.000 and 520.010, compensated
            // by the same tilt lever as above.
            Assert.Equal(520.005 - 2.15 * Math.Cos(0.02) * Math.Cos(-0.015), mean.D[2], 9);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_MESSUNG, false));

            // the pole off switches the IMU off: on again, it aligns anew
            Assert.True(Parameter(host, double.NaN, 10) && host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));
            Assert.True(Parameter(host, 2.0, 10) && host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));
            // Re-enabling the pole restarts alignment, so measuring is refused again.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_MESSUNG, true));
        }

        [Fact]
        public void MagnetometerCalibrationRunsItsTwoStepsAndDisturbedEpochsDontMeasure()
        {
            // The scene adds a magnetometer, which turns tilt calibration into two steps.
            Host host = Receiver(Scene + "magnetometer 60 20\n");
            List<string> steps = Steps(host, () => true);
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_OK));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_KALIBRIEREN));
            Assert.Equal(new[] { "Schritt 1", "Schritt 2" }, steps.Select(t => t.Substring(0, 9)));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_SCHRAEGMESSUNG_OK));

            Assert.True(Parameter(host, 2.0, 10));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));
            Clear(host);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_MESSUNG, true));
            // The second block of the first measuring event is empty (None), because the
            // magnetometer scene's epochs count as disturbed.
            Assert.True(Read(Await(host, R.MSG_RALVITEC_EVENT_GNSS_POSITION, 1, 336)[0])[1].None);
        }

        [Fact]
        public void MeasuringAveragesStaticEpochsAndSkipsRovingOnes()
        {
            Host host = Receiver();
            Assert.True(Parameter(host, double.NaN, 10));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));
            Clear(host);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_MESSUNG, true));
            // Takes the second block of each two-block event, the running mean.
            List<Fix> mean = Await(host, R.MSG_RALVITEC_EVENT_GNSS_POSITION, 5, 336).Select(e => Read(e)[1]).Take(5).ToList();

            // epochs: roving, static, static, roving, roving; the first static epoch starts the average anew
            Assert.Equal(new uint[] { 1, 1, 2, 2, 2 }, mean.Select(m => m.Count));
            Assert.All(mean, m => Assert.Equal(3u, m.Setup));
            Assert.Equal(519.95, mean[0].D[2], 9);
            Assert.Equal(519.96, mean[1].D[2], 9);
            // The heights 519.96 and 519.954 are weighted by 1/qH², 1/0.0004 and 1/0.0001, so the
            // mean leans toward the 0.01-accurate epoch.
            Assert.Equal((519.96 / 0.0004 + 519.954 / 0.0001) / (1 / 0.0004 + 1 / 0.0001), mean[2].D[2], 9);
            // The mean's height accuracy is 1/√(sum of weights), √(1/12500) ≈ 0.0089.
            Assert.Equal(1 / Math.Sqrt(1 / 0.0004 + 1 / 0.0001), mean[2].D[6], 9);
            Assert.Equal(0.1, mean[2].D[15], 9);
            Assert.Equal(mean[2].D[2], mean[4].D[2]);

            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_MESSUNG, false));
            Clear(host);
            // Once measuring stops, a position event carries just one block again.
            Assert.Single(Positions(host, 1)[0]);
        }

        private static bool Rtk(Host host, params object[] args)
        {
            // Prepends true, the connect flag, to the connection arguments. The false form is sent
            // directly further below.
            return host.CommandOk(R.MSG_RALVITEC_GNSS_RTK_VERBINDUNG, new object[] { true }.Concat(args).ToArray());
        }

        [Fact]
        public void RtkSurveyOverModemAndNtrip()
        {
            Host host = Receiver();
            Assert.True(Parameter(host, double.NaN, 10, undulation: true));
            // Mode 1 dials through the modem, and the PIN 0000 does not match the scene's modem
            // PIN, 1234.
            Assert.False(Rtk(host, 1u, "0000", "555", "ATZ", "ATD", 2u));
            Assert.Contains(host.Texts(), t => t.Contains("PIN"));
            Clear(host);
            Assert.True(Rtk(host, 1u, "1234", "555", "ATZ", "ATD", 2u));
            Assert.Equal(new[] { "Vorbereitung...", "Initialisiere GSM...", "Prüfe PIN...", "Prüfe Mobilfunknetz...", "Wähle...", "Verbunden." },
                host.Texts(R.MSG_RALVITEC_EVENT_STATUS_MESSAGE));
            // The RTK event's single byte 1 reports the link as up.
            Assert.Equal(new byte[] { 1 }, host.EventsOf(R.MSG_RALVITEC_EVENT_GNSS_RTK).Single());

            // float until fixed, then RTK with the station, the correction age and the undulation that was asked for
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_DATEN_SENDEN, true));
            Fix[] fixes = Positions(host, 4).Select(p => p[0]).ToArray();
            // The methods run 5, 5, 3, 3 over the four epochs, and every fix names the scene's
            // station 4711.
            Assert.Equal(new uint[] { 5, 5, 3, 3, 4711 }, fixes.Select(f => f.Method).Concat(fixes.Select(f => f.Station).Distinct()));
            // D[13] takes each epoch's correction age, 1, 1, 2, 1. D[14] is the scene's 47.3
            // because the undulation was requested.
            Assert.Equal(new[] { 1.0, 1, 2, 1, 47.3 }, fixes.Select(f => f.D[13]).Concat(new[] { fixes[0].D[14] }));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_INITIALISIERUNG));
            Clear(host);
            // Re-initialisation sends the method back to 5.
            Assert.Equal(5u, Positions(host, 1)[0][0].Method);

            Assert.True(host.CommandOk(R.MSG_RALVITEC_GNSS_RTK_VERBINDUNG, false));
            Assert.Contains("Trenne Verbindung...", host.Texts(R.MSG_RALVITEC_EVENT_STATUS_MESSAGE));
            Assert.Equal(new byte[] { 0 }, host.EventsOf(R.MSG_RALVITEC_EVENT_GNSS_RTK).Last());
            Clear(host);
            Fix fix = Positions(host, 1)[0][0];
            // After disconnecting, the method is 1 and there is no correction age.
            Assert.True(fix.Method == 1 && double.IsNaN(fix.D[13]));

            // NTRIP over the internal modem and over the Internet: mount point and login are checked by the caster
            Assert.True(Parameter(host, double.NaN, 10));
            // Mode 2 uses the internal modem with an APN. The mount point VRX is not the caster's
            // VRS.
            Assert.False(Rtk(host, 2u, "1234", "apn", "", "", 2u, "caster.sim", 2101u, "VRX", "user", "pw"));
            Assert.Contains("Mountpoint unbekannt.", host.Texts());
            // Mode 3 goes over the Internet, and here the password does not match the caster's.
            Assert.False(Rtk(host, 3u, 2u, "caster.sim", 2101u, "VRS", "user", "wrong"));
            Assert.Contains("Authentifizierungsangaben fehlerhaft.", host.Texts());
            Assert.True(Rtk(host, 3u, 2u, "caster.sim", 2101u, "VRS", "user", "pw"));
            Clear(host);
            fix = Positions(host, 1)[0][0];
            // Parameter was re-sent without undulation, so D[14] is NaN even though the link is up
            // again.
            Assert.True(fix.Method == 5 && double.IsNaN(fix.D[14]));
        }

        [Fact]
        public void StopCancelsRtkStartAndCalibrationStep()
        {
            Host host = Receiver();
            // Installs a Loop hook that fires once the deadline passes. It clears itself first, so
            // STOPP is sent only once, from inside the plug-in's message loop while the command is
            // still running.
            Action<int> stopAfter = ms =>
            {
                DateTime at = DateTime.Now.AddMilliseconds(ms);
                host.Loop = () => { if (DateTime.Now >= at) { host.Loop = () => { }; host.Message(R.MSG_RALVITEC_GNSS_STOPP); } };
            };
            stopAfter(250);
            Assert.False(Rtk(host, 1u, "1234", "555", "ATZ", "ATD", 2u));
            Assert.Contains("Der Vorgang wurde abgebrochen.", host.Texts());
            // The canceled start never reported a link state.
            Assert.Empty(host.EventsOf(R.MSG_RALVITEC_EVENT_GNSS_RTK));

            // Answers every step with true, so only the stop can end the calibration.
            host.Answer = (id, args) => Host.Pack(new object[] { true });
            stopAfter(200);
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_LIBELLE_KALIBRIEREN));
            // The stopped calibration leaves the bubble uncalibrated.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_GNSS_LIBELLE_OK));
        }
    }
}
