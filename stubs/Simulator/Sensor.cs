// The simulated instrument: the driver and its sensor, connection side (connection kinds, connect, disconnect,
// properties, power). The total-station, camera, scanner and GNSS parts add their interfaces in their own files.
using System;
using System.Collections.Generic;
using System.Linq;
using Trimble.Ssi;
using Trimble.Ssi.Connection;
using Trimble.Ssi.Interfaces.Power;
using Trimble.Ssi.Interfaces.SensorProperties;

namespace Simulator
{
    /// <summary>
    /// Builds a simulated sensor from the scene file; the driver reads the file anew on each call
    /// to CreateSensor or LicenseName. At construction the sensor registers its components by
    /// interface type: properties and power when the scene has those lines, then whatever the
    /// partial Add methods add. IsSupported gives false and GetInterface throws until the sensor is
    /// connected. BeginConnect runs through Async.Run and rejects a second connect, a connection
    /// type missing from the "connections" line, an IP host and port matching no "network" line
    /// (its second and third values), and a radio that RadioMatches refuses. Disconnecting disposes
    /// the streams kept with Keep.
    /// </summary>
    public class SimulatorDriver : IDriver, IDriverInformation
    {
        public IDriverInformation Information { get { return this; } }
        public string Name { get { return "Simulator"; } }
        /// <summary>The driver family from the scene line "driver NAME", default a scanning total station with cameras (SX series).</summary>
        public string LicenseName { get { return string.Join(" ", Scene.Load().Line("driver") ?? new[] { "SXSeries", "Simulator" }); } }

        public ISensor CreateSensor()
        {
            return new SimulatorSensor(Scene.Load());
        }

        public void Dispose() { }
    }

    public partial class SimulatorSensor : ISensor
    {
        public readonly Scene Scene;
        public volatile bool Connected;
        private readonly Dictionary<Type, object> interfaces = new Dictionary<Type, object>();
        private readonly List<IDisposable> streams = new List<IDisposable>();
        private readonly CancelFlag connectCancel = new CancelFlag();

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public SimulatorSensor(Scene scene)
        {
            Scene = scene;
            Hz = scene.Number("telescope", 0, 0);
            V = scene.Number("telescope", 1, Math.PI / 2);
            if (scene.Has("instrument")) Add<ISsiSensorProperties>(new Properties(scene.Line("instrument")));
            if (scene.Has("power")) Add<ISsiPower>(new Power((int)scene.Number("power", 0, 0)));
            AddTotalStation();
            AddVision();
            AddScanner();
            AddGnss();
        }

        partial void AddTotalStation();
        partial void AddVision();
        partial void AddScanner();
        partial void AddGnss();

        public void Add<T>(T component)
        {
            interfaces[typeof(T)] = component;
        }

        /// <summary>Keeps a stream (ticker) so that it ends with the sensor.</summary>
        public T Keep<T>(T stream) where T : IDisposable
        {
            lock (streams) streams.Add(stream);
            return stream;
        }

        public IEnumerable<ConnectionType> ListSupportedConnectionTypes()
        {
            string[] line = Scene.Line("connections") ?? new string[0];
            return line.Select(w => (ConnectionType)Enum.Parse(typeof(ConnectionType), w, true)).ToList();
        }

        public IConnectionParameter CreateConnectionParameter(ConnectionParameterType type)
        {
            return new ConnectionParameter(type);
        }

        public IAsyncResult BeginConnect(ConnectionSettings settings, AsyncCallback callback, object state)
        {
            return Async.Run(300, () =>
            {
                if (Connected) throw new AlreadyConnectedException("The sensor is connected already.");
                if (!ListSupportedConnectionTypes().Contains(settings.ConnectionType))
                    throw new ConnectionException("The instrument has no " + settings.ConnectionType + " connection.");
                foreach (ConnectionParameter parameter in settings.Parameters)
                {
                    if (parameter.Type == ConnectionParameterType.IP &&
                        !Scene.All("network").Any(w => w.Length >= 3 && w[1] == parameter.Host && w[2] == parameter.Port.ToString()))
                        throw new ConnectionException("No instrument answers at " + parameter.Host + ":" + parameter.Port + ".");
                    if (parameter.Type == ConnectionParameterType.Radio && !RadioMatches(parameter.Channel, parameter.NetworkId))
                        throw new ConnectionException("No instrument on radio channel " + parameter.Channel + ", network " + parameter.NetworkId + ".");
                }
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Connecting));
                Connected = true;
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Connected));
            }, connectCancel);
        }

        /// <summary>The radio's channel and network id; the total-station part replaces it with its configuration.</summary>
        public Func<int, int, bool> RadioMatches = (channel, network) => true;

        public void EndConnect(IAsyncResult result)
        {
            Async.End(result);
        }

        public void CancelConnect()
        {
            connectCancel.Canceled = true;
        }

        public bool IsSupported(DisconnectMode mode)
        {
            return true;
        }

        public IAsyncResult BeginDisconnect(DisconnectMode mode, AsyncCallback callback, object state)
        {
            return Async.Run(mode == DisconnectMode.Force ? 0 : 100, () =>
            {
                if (!Connected) throw new NotConnectedException("The sensor is not connected.");
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnecting));
                StopStreams();
                Connected = false;
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected));
            });
        }

        public void EndDisconnect(IAsyncResult result)
        {
            Async.End(result);
        }

        public bool IsSupported<T>()
        {
            return Connected && interfaces.ContainsKey(typeof(T));
        }

        public T GetInterface<T>()
        {
            if (!Connected) throw new NotConnectedException("The sensor is not connected.");
            object component;
            if (!interfaces.TryGetValue(typeof(T), out component)) throw new OperationNotSupportedException(typeof(T).Name);
            return (T)component;
        }

        public T GetInterface<T>(InterfaceType<T> type)
        {
            return GetInterface<T>();
        }

        private void StopStreams()
        {
            lock (streams)
            {
                foreach (IDisposable stream in streams) stream.Dispose();
                streams.Clear();
            }
        }

        public void Dispose()
        {
            StopStreams();
            Connected = false;
        }

        private class ConnectionParameter : IConnectionParameterSerialSettings, IConnectionParameterIPSettings,
            IConnectionParameterRadioCommonSettings, IConnectionParameterBluetoothSocketSettings
        {
            public ConnectionParameter(ConnectionParameterType type) { Type = type; }
            public ConnectionParameterType Type { get; private set; }
            public int Port { get; set; }
            public string Host { get; set; }
            public int Channel { get; set; }
            public int NetworkId { get; set; }
            public BluetoothParameter BluetoothParameter { get; set; }
            public BluetoothParameter CreateBluetoothParameter(int port) { return new BluetoothParameter(); }
            public BluetoothParameter CreateBluetoothParameter(string address) { return new BluetoothParameter(); }
        }

        private class Properties : ISsiSensorProperties, ISensorNameProperty, ISensorModelProperty, ISensorSerialNumberProperty, ISensorFirmwareProperty
        {
            private readonly string[] values;   // name, model, serial number, firmware
            private int index;

            public Properties(string[] values) { this.values = values; }

            public bool HasProperty(SensorPropertyType type)
            {
                return (int)type < values.Length;
            }

            public T GetProperty<T>(SensorPropertyType type)
            {
                return (T)(object)new Properties(values) { index = (int)type };
            }

            public string Value { get { return values[index]; } }
        }

        private class Power : ISsiPower
        {
            private readonly int level;
            public Power(int level) { this.level = level; }
            public int GetBatteryLevel() { return level; }
        }
    }
}
