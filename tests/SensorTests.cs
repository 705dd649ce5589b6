/*
 * Exercises the sensor layer of the connection through a host built on a text scene that describes
 * one simulated instrument: its identity, charge, connection kinds and visible networks. Created
 * loads the simulator driver and creates the sensor, after which tests connect, query and free it.
 * Tests that need an established link use Host.Connected, and the IP and WiFi searches run on a
 * bare host. Replies are read back value by value in a fixed order. Failures show up as a null
 * reply, a false CommandOk or one of the German texts the host collects.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using R = RALVITEC.RALVITECConnection;

namespace RALVITEC.Tests
{
    public class SensorTests
    {
        /// <summary>
        /// Each line of the scene describes one part of the simulated instrument, and the tests
        /// read their expected values back from it: the power line gives the charge 87, and the two
        /// network lines give the IP search result.
        /// </summary>
        private const string Scene = "instrument SX12 SX12-Sim 37110042 S2.1.8\npower 87\n" +
            "connections Serial Usb IP Wifi BluetoothSocketPort Radio BluetoothNotification\n" +
            "network SX12-Lab 127.0.0.12 5434\nnetwork S7-Hall 127.0.0.17 5434\n" +
            "wifi SX12-37110042 127.0.0.42\nwifi Office 127.0.0.99\n";

        /// <summary>
        /// Loads the simulator driver and creates the sensor, asserting that both succeed, but does
        /// not connect; tests that need a connection use Host.Connected instead.
        /// </summary>
        private static Host Created(string scene = Scene)
        {
            Host host = new Host(scene);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "Simulator.dll"));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_SENSOR_CREATE));
            return host;
        }

        /// <summary>
        /// Flattens a reply made of repeated entries into strings. Each entry starts with a string
        /// and may add a second string and an unsigned port. Reading stops at the first entry whose
        /// leading string is absent, and a null reply gives an empty list.
        /// </summary>
        private static List<string> Strings(RALVITECMessageBlockRead result)
        {
            List<string> values = new List<string>();
            string text;
            uint port;
            while (result != null && result.StringGet(out text))
            {
                values.Add(text);
                if (result.StringGet(out text)) values.Add(text);
                if (result.UnsignedIntegerGet(out port)) values.Add(port.ToString());
            }
            return values;
        }

        [Fact]
        public void SensorFreeEndsTheSensor()
        {
            Host host = Created();
            Assert.True(host.CommandOk(R.MSG_RALVITEC_SENSOR_FREE));
            // Once the sensor is freed, the same query gets no reply at all.
            Assert.Null(host.Command(R.MSG_RALVITEC_SENSOR_VERBINDUNGSARTEN));
        }

        [Fact]
        public void ConnectionKindsComeFromTheInstrument()
        {
            System.Func<string, bool[]> kinds = scene =>
            {
                RALVITECMessageBlockRead result = Created(scene).Command(R.MSG_RALVITEC_SENSOR_VERBINDUNGSARTEN);
                bool[] flags = new bool[8];
                // Eight booleans are read in order and a failed BooleanGet goes unchecked. The
                // first flag is true in both expectations below, and for "Usb Radio" the third and
                // seventh are set as well.
                for (int i = 0; i < 8; i++) result.BooleanGet(out flags[i]);
                return flags;
            };
            Assert.Equal(new[] { true, false, true, false, false, false, true, false }, kinds("connections Usb Radio\n"));
            // an R-series receiver that connects over IP also reports the Bluetooth radio
            Assert.Equal(new[] { true, false, false, true, true, false, false, false }, kinds("driver RSeries R10\nconnections IP\n"));
        }

        /// <summary>
        /// Each row gives a connection kind and the arguments that kind takes; the test appends
        /// them after the kind in the connect message.
        /// </summary>
        [Theory]
        [InlineData(R.RALVITEC_SENSOR_CONNECT_SERIELL, new object[] { 3u })]
        [InlineData(R.RALVITEC_SENSOR_CONNECT_USB, new object[0])]
        [InlineData(R.RALVITEC_SENSOR_CONNECT_IP, new object[] { "127.0.0.12", 5434u })]
        [InlineData(R.RALVITEC_SENSOR_CONNECT_WIFI, new object[0])]
        [InlineData(R.RALVITEC_SENSOR_CONNECT_BT, new object[] { "1A2B3C4D5E" })]
        [InlineData(R.RALVITEC_SENSOR_CONNECT_BTS, new object[] { 4u })]
        [InlineData(R.RALVITEC_SENSOR_CONNECT_RADIO, new object[] { 5u, 3u, 1u })]
        [InlineData(R.RALVITEC_SENSOR_CONNECT_RADIO_BT, new object[] { "1A2B3C4D5E", 3u, 1u })]
        [InlineData(R.RALVITEC_SENSOR_CONNECT_RADIO_BTS, new object[] { 5u, 3u, 1u })]
        public void ConnectsEachKindAndDisconnects(uint kind, object[] args)
        {
            Host host = Created();
            Assert.True(host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, new object[] { kind }.Concat(args).ToArray()));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_SENSOR_DISCONNECT, false));
            // One connect followed by one disconnect must raise exactly four connection-state
            // events whose first bytes run 0, 1, 0, 0.
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, host.EventsOf(R.MSG_RALVITEC_EVENT_CONNECTION_STATE).Select(e => e[0]));
        }

        [Fact]
        public void ConnectFailsForAKindTheInstrumentLacksOrMissingArguments()
        {
            Host host = Created("connections Usb\n");
            // The scene offers only Usb, so a serial connect fails and leaves exactly one text at
            // this point.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, R.RALVITEC_SENSOR_CONNECT_SERIELL, 3u));
            Assert.StartsWith("Es konnte keine Verbindung hergestellt werden.", host.Texts().Single());
            // IP is refused here because its port argument is left out, and kind 99 matches no
            // kind at all.
            Assert.False(host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, R.RALVITEC_SENSOR_CONNECT_IP, "127.0.0.12"));
            Assert.False(host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, 99u));
            // None of the three failed attempts may raise a connection-state event.
            Assert.Empty(host.EventsOf(R.MSG_RALVITEC_EVENT_CONNECTION_STATE));
        }

        [Fact]
        public void ConnectCanBeCanceledWhileItRuns()
        {
            Host host = Created();
            // The cancel is sent from Loop, which this test expects to be called while the connect
            // is still running, so the connect ends as a failure with the abort text.
            host.Loop = () => host.Message(R.MSG_RALVITEC_SENSOR_CONNECT_CANCEL);
            Assert.False(host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, R.RALVITEC_SENSOR_CONNECT_USB));
            Assert.Equal("Der Vorgang wurde abgebrochen.", host.Texts().Single());
        }

        [Fact]
        public void SdkErrorsReachTheHostAsTexts()
        {
            // Host.Connected starts out connected, so a second connect fails with the
            // already-connected text. After one disconnect, a second disconnect fails with the
            // not-connected text, and both texts arrive in that order.
            Host host = Host.Connected(Scene);
            Assert.False(host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, R.RALVITEC_SENSOR_CONNECT_USB));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_SENSOR_DISCONNECT, true));
            Assert.False(host.CommandOk(R.MSG_RALVITEC_SENSOR_DISCONNECT, false));
            Assert.Equal(new[] { "Es besteht bereits eine Verbindung.", "Es besteht keine Verbindung." }, host.Texts());
        }

        [Fact]
        public void SensorInfoReportsTheInstrument()
        {
            Host host = Host.Connected(Scene);
            // The reply starts with an ok flag, then the model, name, serial and firmware strings
            // and a power flag. The scene's instrument line lists the name before the model, so
            // the asserted order differs from the scene's.
            RALVITECMessageBlockRead result = host.Command(R.MSG_RALVITEC_SENSOR_INFO);
            bool ok, power;
            string model, name, serial, firmware;
            Assert.True(result.BooleanGet(out ok) && ok);
            result.StringGet(out model);
            result.StringGet(out name);
            result.StringGet(out serial);
            result.StringGet(out firmware);
            result.BooleanGet(out power);
            Assert.Equal(new[] { "SX12-Sim", "SX12", "37110042", "S2.1.8" }, new[] { model, name, serial, firmware });
            Assert.True(power);
        }

        [Fact]
        public void PowerGivesTheBatteryChargeAndNothingWithoutPower()
        {
            // 87 comes from the scene's power line; a scene with no power line gets no reply at
            // all, not a failed one.
            RALVITECMessageBlockRead result = Host.Connected(Scene).Command(R.MSG_RALVITEC_SENSOR_POWER);
            bool ok;
            uint charge = 0;
            Assert.True(result.BooleanGet(out ok) && ok && result.UnsignedIntegerGet(out charge));
            Assert.Equal(87u, charge);
            Assert.Null(Host.Connected("").Command(R.MSG_RALVITEC_SENSOR_POWER));
        }

        [Fact]
        public void IPSearchFindsTheInstrumentsOnTheNetwork()
        {
            // No driver is loaded and no sensor created; each network line becomes one name,
            // address and port triple in Strings.
            Host host = new Host(Scene);
            Assert.Equal(new[] { "SX12-Lab", "127.0.0.12", "5434", "S7-Hall", "127.0.0.17", "5434" }, Strings(host.Command(R.MSG_RALVITEC_IP_SUCHE)));
        }

        [Fact]
        public void WiFiConnectsToAKnownNetworkOnly()
        {
            Host host = new Host(Scene);
            // An SSID that is not among the scene's wifi lines gets no reply.
            Assert.Null(host.Command(R.MSG_RALVITEC_WIFI_VERBINDUNG, "Nowhere"));
            RALVITECMessageBlockRead result = host.Command(R.MSG_RALVITEC_WIFI_VERBINDUNG, "SX12-37110042");
            bool ok;
            string ip = null;
            Assert.True(result.BooleanGet(out ok) && ok && result.StringGet(out ip));
            Assert.Equal("127.0.0.42", ip);
            // After the join, the WiFi search lists both networks, but only the joined one carries
            // an address; the other has an empty string, and both report port 0.
            Assert.Equal(new[] { "SX12-37110042", "127.0.0.42", "0", "Office", "", "0" }, Strings(host.Command(R.MSG_RALVITEC_WIFI_SUCHE)));
        }
    }
}
