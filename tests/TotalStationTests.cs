/*
 * Drives the simulated total station through the host's polar commands and checks each reply,
 * event stream and error text against one shared scene: a prism at Hz 0.8, V 1.55 and 100 m, a
 * surface for direct reflex, and servo and search limits. Station connects and creates the polar
 * interfaces, so every test except the radio one starts from that state. Read decodes replies by a
 * type string, Measure and Position wrap the two commands most tests use, and Streamed switches a
 * stream on and off and decodes the events it raised. Scene lines added per test, such as ppm,
 * tilt or pressure, change the expected numbers, which are worked out inside the asserts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;
using R = RALVITEC.RALVITECConnection;

namespace RALVITEC.Tests
{
    public class TotalStationTests
    {
        // prism at Hz 0.8, V 1.55, 100 m; telescope starts at Hz 0, V pi/2; PrismId knows the ids 2 and 12
        private const string Scene = "prism 0.8 1.55 100\nsurface 1.6\ntarget Prism\ntarget PrismAdvanced\n" +
            "target DirectReflexAdvanced\ntarget PrismId 2 12\ndirectreflex 1.5 1200 laser\nservo 0.35 2.79\nsearch 0.02 6.2832 0.02 1.0\n";
        /// <summary>
        /// The text the host must receive whenever no target answers; measure, direct-reflex range
        /// and search failures all check for it.
        /// </summary>
        private const string NoSignal = "Kein Signal vom Ziel vorhanden.";

        /// <summary>
        /// Builds on a connected host and creates the polar interfaces. The extra lines are
        /// appended to the scene, so a ppm or tilt line adds to the shared prism setup.
        /// </summary>
        private static Host Station(string extra = "")
        {
            Host host = Host.Connected(Scene + extra);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SENSOR_INTERFACES_CREATE));
            return host;
        }

        /// <summary>
        /// Decodes a reply by a type string with one letter per value: b is a boolean, u an
        /// unsigned integer, and any other letter a double. Every get must succeed, so a reply
        /// shorter than the string fails the test, while extra trailing values are ignored.
        /// </summary>
        private static object[] Read(RALVITECMessageBlockRead result, string types)
        {
            Assert.NotNull(result);
            return types.Select(t =>
            {
                bool b; uint u; double d;
                if (t == 'b') { Assert.True(result.BooleanGet(out b)); return (object)b; }
                if (t == 'u') { Assert.True(result.UnsignedIntegerGet(out u)); return u; }
                Assert.True(result.DoubleGet(out d));
                return d;
            }).ToArray();
        }

        /// <summary>
        /// Sends the command with its arguments and decodes the reply; a null reply fails the
        /// NotNull check in Read.
        /// </summary>
        private static object[] Read(Host host, uint id, string types, params object[] args) { return Read(host.Command(id, args), types); }

        /// <summary>
        /// Compares element by element to nine decimal places, so a distance off by 1e-10 still
        /// passes while one off by 1e-8 fails.
        /// </summary>
        private static void Near(double[] expected, object[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], (double)actual[i], 9);
        }

        /// <summary>
        /// A missing reply comes back as null, which the tests treat as a failed measurement;
        /// otherwise the values are Hz, V and slope distance.
        /// </summary>
        private static object[] Measure(Host host, bool twoFaces = false)
        {
            RALVITECMessageBlockRead result = host.Command(R.MSG_RALVITEC_POLAR_MESSUNG, twoFaces);
            return result == null ? null : Read(result, "ddd");
        }

        /// <summary>
        /// The face value is passed through unchanged; the tests use 0, 1 and 2.
        /// </summary>
        private static bool Position(Host host, double hz, double v, uint face) { return host.CommandOk(R.MSG_RALVITEC_POLAR_POSITION, hz, v, face); }

        /// <summary>
        /// Reads the lock flag from every target-lock event raised so far, oldest first.
        /// </summary>
        private static List<bool> Locks(Host host)
        {
            return host.EventsOf(R.MSG_RALVITEC_EVENT_POLAR_ZIEL_ERFASST).Select(e => (bool)Read(new RALVITECMessageBlockRead(e), "b")[0]).ToList();
        }

        /// <summary>Switches a stream on and off; the values it gave (it stops with the off).</summary>
        private static List<object[]> Streamed(Host host, uint command, uint ev, string types, Action whileOn = null)
        {
            // The stream stays on for 350 ms so that some events arrive before whileOn runs and
            // the stream is switched off.
            Assert.True(host.CommandOk(command, true));
            Thread.Sleep(350);
            if (whileOn != null) whileOn();
            Assert.True(host.CommandOk(command, false));
            // The count is taken right after the off and checked again 250 ms later, so any event
            // raised after the off fails the test.
            int count = host.EventsOf(ev).Count;
            Thread.Sleep(250);
            Assert.Equal(count, host.EventsOf(ev).Count);
            // Null or empty events carry no values, so they are skipped before decoding.
            return host.EventsOf(ev).Where(e => e != null && e.Length > 0).Select(e => Read(new RALVITECMessageBlockRead(e), types)).ToList();
        }

        [Fact]
        public void InterfacesCreateReportTheInstrumentAndFree()
        {
            Host host = Station();
            // model, absolute measuring (direct reflex), tilt, servo, search, tracking, track light
            Assert.Equal(Enumerable.Repeat((object)true, 7), Read(host, R.MSG_RALVITEC_POLAR_SENSOR_INFO, "bbbbbbb"));
            // The telescope is aimed at the prism, so the null Measure after the free can only
            // come from the freed interfaces.
            Assert.True(Position(host, 0.8, 1.55, 0));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SENSOR_INTERFACES_FREE));
            Assert.Null(Measure(host));
        }

        [Fact]
        public void RadioSettingIsClampedAndIsTheOneToConnectOn()
        {
            // The radio line is placed before the shared scene, and this host connects over radio
            // itself instead of using Host.Connected.
            Host host = new Host("connections Usb Radio\nradio 3 101 1 24 0 255\n" + Scene);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "Simulator.dll") && host.CommandOk(R.MSG_RALVITEC_SENSOR_CREATE));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, R.RALVITEC_SENSOR_CONNECT_RADIO, 0u, 3u, 101u));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_SENSOR_INTERFACES_CREATE));
            // The requested 40 and 300 do not come back as given; the reply holds 24 and 255.
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_RADIO_KONFIG_SET, 40u, 300u));
            Assert.Equal(new object[] { true, 24u, 255u }, Read(host, R.MSG_RALVITEC_POLAR_RADIO_KONFIG_GET, "buu"));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_SENSOR_DISCONNECT));
            // After the disconnect the old setting no longer connects and only the returned one
            // does, so the new setting took effect on the radio.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, R.RALVITEC_SENSOR_CONNECT_RADIO, 0u, 3u, 101u));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, R.RALVITEC_SENSOR_CONNECT_RADIO, 0u, 24u, 255u));
        }

        [Fact]
        public void ParametersComeBackAndCorrectTheDistance()
        {
            Host host = Station("ppm 79.39 274.4\n");
            // 30 C, 900 hPa, orientation 0.1, DR range 2..500 with weak signal, status light blinking, no laser mode
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_PARAMETER_SET, 30.0, 900.0, true, 0.1, true, 2.0, 500.0, true, true, 2u, false));
            Assert.Equal(new object[] { true, true, true, true, true, false, 30.0, 900.0, 0.1, 2.0, 500.0, 2u, 2u },
                Read(host, R.MSG_RALVITEC_POLAR_PARAMETER_GET, "bbbbbbddddduu"));
            Assert.True(Position(host, 0.9, 1.55, 0));
            // At 30 °C, taken as 303.16 K, and 900 hPa the correction is 274.4 - 79.39 * 900 /
            // 303.16 ≈ 38.71 ppm, so 100 m reads about 100.00387 m. The prism at scene Hz 0.8 is
            // reported as 0.9, which matches the orientation of 0.1.
            Near(new[] { 0.9, 1.55, 100 * (1 + (274.4 - 79.39 * 900 / 303.16) * 1e-6) }, Measure(host));
        }

        [Fact]
        public void DistanceFactorTakesTheInstrumentsReadingsWhenTheHostGivesNone()
        {
            Host host = Station("ppm 79.39 274.4\npressure 950\ntemperature 5\n");
            // Both weather values are NaN and every flag is false, so the expectation uses the
            // scene's 950 hPa and 5 °C: 274.4 - 79.39 * 950 / 278.16 ≈ 3.26 ppm, about 100.00033
            // m.
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_PARAMETER_SET, double.NaN, double.NaN, false, false, false, false));
            Assert.True(Position(host, 0.8, 1.55, 0));
            Near(new[] { 0.8, 1.55, 100 * (1 + (274.4 - 79.39 * 950 / 278.16) * 1e-6) }, Measure(host));
        }

        [Fact]
        public void ReflectorPicksTheTargetAndReportsTheLock()
        {
            Host host = Station();
            Assert.True(Position(host, 0.8, 1.55, 0));
            // PrismId in the scene knows only the ids 2 and 12, so id 9 is refused with a text
            // while id 12 is accepted; an empty name is accepted as well.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_REFLEKTOR, true, 2u, "Rund_ID9"));
            Assert.Equal("Der Zieltyp PrismID unterstützt die verwendete ID 9 nicht.", host.Texts().Last());
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_REFLEKTOR, true, 2u, "Rund_ID12"));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_REFLEKTOR, true, 2u, ""));
            Assert.Equal(new[] { false, true, true }, Locks(host));   // created off the prism, turned onto it, set again
        }

        [Fact]
        public void ReflectorNamesGiveTypeAndId()
        {
            Host host = Station();
            var cases = new[]
            {
                Tuple.Create(2u, "A_ID12x", (string)null),
                Tuple.Create(3u, "B_ID", "Der Zieltyp PrismID unterstützt die verwendete ID 1 nicht."),
                Tuple.Create(5u, "C_AT_ID3", "Der Zieltyp 360° (TrimbleActiveTrack360) mit ID wird nicht unterstützt."),
                Tuple.Create(6u, "D_ID3", "Der Zieltyp 360° (Trimble360) mit ID wird nicht unterstützt."),
                Tuple.Create(5u, "E_AT_", "Der Zieltyp 360° (Trimble360Passive) wird nicht unterstützt."),
                Tuple.Create(7u, "G_ID2", "Der Zieltyp Mini 0mm (PrismLongRange) wird nicht unterstützt.")
            };
            foreach (var c in cases)
            {
                // Only the texts added by this case are compared, and null means the case must add
                // none. A_ID12x passes as id 12 even though a character follows the digits, and
                // B_ID without digits is reported as id 1.
                int count = host.Texts().Count;
                host.Command(R.MSG_RALVITEC_POLAR_REFLEKTOR, true, c.Item1, c.Item2);
                Assert.Equal(c.Item3, host.Texts().Skip(count).FirstOrDefault());
            }
        }

        [Fact]
        public void MeasureGivesThePrismInEitherFaceOrNothing()
        {
            Host host = Station();
            // The telescope starts at Hz 0 while the prism sits at Hz 0.8, so there is nothing to
            // measure yet.
            Assert.Null(Measure(host));
            Assert.Equal(NoSignal, host.Texts().Last());
            Assert.True(Position(host, 0.801, 1.55, 0));
            // The aim is 0.001 off, yet the measurement gives the prism's own 0.8.
            Near(new[] { 0.8, 1.55, 100 }, Measure(host));
            Assert.True(Position(host, 0.8, 1.55, 2));
            // In face 2 the same prism reads as Hz + pi and 2pi - V, so V 1.55 becomes about
            // 4.733.
            Near(new[] { 0.8 + Math.PI, 2 * Math.PI - 1.55, 100 }, Measure(host, true));
        }

        [Fact]
        public void DirectReflexMeasuresTheGroundWithinItsRange()
        {
            Host host = Station();
            // Switches to the direct-reflex target, so the distance comes from the surface line
            // instead of the prism.
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_REFLEKTOR, false, 1u, ""));
            Assert.True(Position(host, 0.8, 1.7, 0));
            // At V 1.7, cos 1.7 ≈ -0.1288, so the surface value 1.6 gives 1.6 / 0.1288 ≈ 12.42 m,
            // which lies inside the scene's directreflex range.
            Near(new[] { 0.8, 1.7, 1.6 / -Math.Cos(1.7) }, Measure(host));
            // A range from 20 to 500 excludes the 12.42 m reading, so the same measurement now
            // finds no signal.
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_PARAMETER_SET, 20.0, double.NaN, false, true, 20.0, 500.0, false, false, false));
            Assert.Null(Measure(host));
            Assert.Equal(NoSignal, host.Texts().Last());
        }

        [Fact]
        public void PositionTurnsFaceAwareWithinTheServoLimits()
        {
            Host host = Station();
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_REFLEKTOR, false, 1u, ""));
            double sd = 1.6 / -Math.Cos(1.7);
            // Asking face 2 at Hz 1.0 and V 1.7 leaves the telescope at 1.0 + pi and 2pi - 1.7 ≈
            // 4.583.
            Assert.True(Position(host, 1.0, 1.7, 2));
            Near(new[] { 1.0 + Math.PI, 2 * Math.PI - 1.7, sd }, Measure(host));
            // the given angles count in the telescope's face: face 1 asked in face 2 turns back
            Assert.True(Position(host, 1.0 + Math.PI, 2 * Math.PI - 1.7, 1));
            Near(new[] { 1.0, 1.7, sd }, Measure(host));
            // Face 0 takes the angles as given, so face-2 angles put the telescope in face 2.
            Assert.True(Position(host, 1.0 + Math.PI, 2 * Math.PI - 1.7, 0));
            // V 0.2 lies below the scene's servo value 0.35, so the turn is refused and the
            // telescope stays where it was, as the measurement after it shows.
            Assert.False(Position(host, 1.0, 0.2, 0));
            Near(new[] { 1.0 + Math.PI, 2 * Math.PI - 1.7, sd }, Measure(host));
        }

        [Fact]
        public void StopCancelsMeasureTurnAndSearch()
        {
            Host host = Station();
            Stopwatch time = new Stopwatch();
            bool sent = false;
            // Loop sends one stop once 120 ms have passed since the timer restart. The stopped
            // helper clears the sent flag and restarts the timer before each command, so each
            // command gets its own stop.
            host.Loop = () =>
            {
                if (!sent && time.ElapsedMilliseconds > 120) { sent = true; host.Message(R.MSG_RALVITEC_POLAR_STOPP); }
            };
            Func<Func<object>, object> stopped = command => { sent = false; time.Restart(); return command(); };
            Assert.True(Position(host, 0.8, 1.55, 0));
            Assert.Null(stopped(() => Measure(host)));
            Assert.Equal(false, stopped(() => Position(host, 2.0, 1.5, 0)));
            Assert.Equal(false, stopped(() => host.CommandOk(R.MSG_RALVITEC_POLAR_SUCHE, 1.0, 0.5)));
            // Each of the three cancelled commands adds the cancel text once.
            Assert.Equal(3, host.Texts().Count(t => t == "Der Vorgang wurde abgebrochen."));
            // Reset leaves the watch stopped at 0, so Loop never sends another stop and this
            // measurement runs to completion.
            time.Reset();
            Near(new[] { 0.8, 1.55, 100 }, Measure(host));
        }

        [Fact]
        public void CompensatorGuardsAgainstATiltBeyondItsRange()
        {
            Host host = Station("tilt 0.001 0 0.0005\n");
            Assert.True(Position(host, 0.8, 1.55, 0));
            Assert.Equal(true, Read(host, R.MSG_RALVITEC_POLAR_KOMPENSATORAKTIV_GET, "b")[0]);
            // With the compensator active, the scene's tilt makes the measurement fail with the
            // tilted-instrument text; switching the compensator off lets the same measurement
            // succeed.
            Assert.Null(Measure(host));
            Assert.Equal("Das Gerät steht schief.", host.Texts().Last());
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_KOMPENSATORAKTIV_SET, false));
            Assert.Equal(false, Read(host, R.MSG_RALVITEC_POLAR_KOMPENSATORAKTIV_GET, "b")[0]);
            Assert.NotNull(Measure(host));
        }

        [Fact]
        public void TiltValuesStreamWhileOn()
        {
            Host host = Station("tilt 0.0001 -0.0002\n");
            List<object[]> values = Streamed(host, R.MSG_RALVITEC_POLAR_LIBELLENWERTE, R.MSG_RALVITEC_EVENT_POLAR_LIBELLENWERTE, "dd");
            Assert.NotEmpty(values);
            // The streamed values are the scene's tilt values with both signs flipped: 0.0001 and
            // -0.0002 come back as -0.0001 and 0.0002.
            Near(new[] { -0.0001, 0.0002 }, values[0]);
        }

        [Fact]
        public void AnglesStreamWhileOn()
        {
            Host host = Station();
            Assert.True(Position(host, 1.0, 1.7, 0));
            List<object[]> values = Streamed(host, R.MSG_RALVITEC_POLAR_HZVZ_TRACKING, R.MSG_RALVITEC_EVENT_POLAR_WINKELWERTE, "dd");
            Assert.NotEmpty(values);
            // The last streamed pair must equal the position just set.
            Near(new[] { 1.0, 1.7 }, values.Last());
        }

        [Fact]
        public void AutolockSetsTheWorkingMode()
        {
            Host host = Station();
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_AUTOLOCK, true));
            Assert.True(Position(host, 0.8, 1.55, 0));
            // With autolock on and the telescope on the prism all four flags are true; switching
            // it off clears the last two flags and leaves the first two.
            Assert.Equal(new object[] { true, true, true, true }, Read(host, R.MSG_RALVITEC_POLAR_AUTOLOCK_INFO, "bbbb"));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_AUTOLOCK, false));
            Assert.Equal(new object[] { true, true, false, false }, Read(host, R.MSG_RALVITEC_POLAR_AUTOLOCK_INFO, "bbbb"));
        }

        [Fact]
        public void SearchFindsThePrismInTheWindowOnly()
        {
            Host host = Station();
            // no window given: the instrument's width / 4, the height clamped to its minimum
            Assert.Equal(new object[] { false, 6.2832 / 4, 0.02 }, Read(host, R.MSG_RALVITEC_POLAR_SUCHE, "bdd", double.NaN, 0.001));
            Assert.True(Position(host, 0.7, 1.6, 0));
            // From Hz 0.7 and V 1.6 the prism is 0.1 away in Hz and 0.05 in V; a window 0.1 wide
            // does not find it, but one 0.3 wide does.
            Assert.Equal(false, Read(host, R.MSG_RALVITEC_POLAR_SUCHE, "b", 0.1, 0.2)[0]);
            Assert.Equal(NoSignal, host.Texts().Last());
            Assert.Equal(true, Read(host, R.MSG_RALVITEC_POLAR_SUCHE, "b", 0.3, 0.2)[0]);
            Assert.True(Locks(host).Last());
            // The successful search leaves the telescope locked on the prism, so the measurement
            // gives the prism's exact angles.
            Near(new[] { 0.8, 1.55, 100 }, Measure(host));
        }

        [Fact]
        public void LaserPointerWorksWithTheDirectReflexTarget()
        {
            Host host = Station();
            // With the prism target in place the pointer cannot be switched on; with direct reflex
            // it can.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_LASERPOINTER, true));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_REFLEKTOR, false, 1u, ""));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_LASERPOINTER, true));
            Assert.Equal(new object[] { true, true, true }, Read(host, R.MSG_RALVITEC_POLAR_LASERPOINTER_INFO, "bbb"));
        }

        [Fact]
        public void LaserPointerTargetReportsItsLaserOnAndOff()
        {
            Host host = Station("target LaserPointerAdvanced\n");
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_REFLEKTOR, false, 1u, ""));
            // One option is switched on with the value 1 before the pointer, and the last info
            // flag follows the pointer's on and off switches.
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_PARAMETER_SET, double.NaN, double.NaN, false, false, false, true, 1u));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_LASERPOINTER, true));
            Assert.Equal(new object[] { true, true, true }, Read(host, R.MSG_RALVITEC_POLAR_LASERPOINTER_INFO, "bbb"));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_LASERPOINTER, false));
            Assert.Equal(new object[] { true, true, false }, Read(host, R.MSG_RALVITEC_POLAR_LASERPOINTER_INFO, "bbb"));
        }

        [Fact]
        public void TrackLightWorksWithThePrismTarget()
        {
            Host host = Station();
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_TRACKLIGHT, true));
            Assert.Equal(new object[] { true, true, true }, Read(host, R.MSG_RALVITEC_POLAR_TRACKLIGHT_INFO, "bbb"));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_POLAR_REFLEKTOR, false, 1u, ""));
            // The track light switches on with the prism target, but after the switch to direct
            // reflex even the off switch is refused.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_POLAR_TRACKLIGHT, false));
        }

        [Fact]
        public void TrackingStreamsThePrismWhileOn()
        {
            Host host = Station("ppm 79.39 274.4\n");
            Assert.True(Position(host, 0.8, 1.55, 0));
            List<object[]> values = Streamed(host, R.MSG_RALVITEC_POLAR_TRACKING, R.MSG_RALVITEC_EVENT_POLAR_TRACKINGWERTE, "ddd",
                () => Assert.Equal(new object[] { true, true, true }, Read(host, R.MSG_RALVITEC_POLAR_TRACKING_INFO, "bbb")));
            Assert.NotEmpty(values);
            // No weather was set, so the expectation uses 1023.25 hPa and 293.16 K (20 °C): 274.4
            // - 79.39 * 1023.25 / 293.16 ≈ -2.70 ppm, about 99.99973 m.
            Near(new[] { 0.8, 1.55, 100 * (1 + (274.4 - 79.39 * 1023.25 / 293.16) * 1e-6) }, values[0]);
        }
    }
}
