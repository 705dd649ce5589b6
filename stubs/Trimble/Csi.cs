// Stand-in for the Trimble Precision SDK (TPSDK): device discovery on the network and over WiFi.
// The devices are those of the simulated world, the lines "network NAME IP PORT" and "wifi SSID IP"
// of Simulator.scene in the current folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Trimble.Csi.IO.Win32;

namespace Trimble.Csi.IO
{
    public enum LinkType { Network, Wifi }

    public enum ConnectionState { Disconnected, Associating, Connecting, Connected }

    public class DeviceInfo
    {
        public DeviceInfo(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class DeviceDiscoveredEventArgs : EventArgs
    {
        public DeviceDiscoveredEventArgs(DeviceInfo deviceInfo) { DeviceInfo = deviceInfo; }
        public DeviceInfo DeviceInfo { get; private set; }
    }

    public interface IDevice
    {
        DeviceInfo Info { get; }
    }

    public interface INetworkDevice : IDevice
    {
        string IP { get; }
        int Port { get; }
    }

    public interface IDeviceProvider
    {
        IAsyncResult BeginDiscover(AsyncCallback callback);
        void EndDiscover(IAsyncResult result);
        IDevice GetDevice(DeviceInfo deviceInfo);
    }

    public class DeviceManager
    {
        public event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;

        public IDeviceProvider GetDeviceProvider<T>(LinkType linkType) where T : IDevice
        {
            switch (linkType)
            {
                case LinkType.Network:
                    return new NetworkDeviceProvider(this);
                case LinkType.Wifi:
                    return new WifiDeviceProvider(this);
            }
            throw new Trimble.Ssi.OperationNotSupportedException("Link type " + linkType);
        }

        internal void OnDeviceDiscovered(IDeviceProvider provider, DeviceInfo deviceInfo)
        {
            DeviceDiscovered?.Invoke(provider, new DeviceDiscoveredEventArgs(deviceInfo));
        }

        /// <summary>The lines of Simulator.scene that start with the keyword, split into words.</summary>
        internal static List<string[]> SceneLines(string keyword)
        {
            List<string[]> lines = new List<string[]>();
            if (!File.Exists("Simulator.scene")) return lines;
            foreach (string line in File.ReadAllLines("Simulator.scene"))
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && words[0] == keyword) lines.Add(words);
            }
            return lines;
        }
    }

    /// <summary>Discovery shared by the providers: runs briefly in the background, reports each device once.</summary>
    public abstract class DeviceProviderBase : IDeviceProvider
    {
        private readonly DeviceManager manager;
        protected readonly Dictionary<string, IDevice> devices = new Dictionary<string, IDevice>();

        protected DeviceProviderBase(DeviceManager manager) { this.manager = manager; }

        protected abstract IEnumerable<IDevice> Discover();

        public IAsyncResult BeginDiscover(AsyncCallback callback)
        {
            Task task = Task.Run(() =>
            {
                foreach (IDevice device in Discover())
                {
                    Thread.Sleep(20);
                    lock (devices) devices[device.Info.Name] = device;
                    manager.OnDeviceDiscovered(this, device.Info);
                }
            });
            if (callback != null) task.ContinueWith(t => callback(t));
            return task;
        }

        public void EndDiscover(IAsyncResult result)
        {
            ((Task)result).Wait();
        }

        public IDevice GetDevice(DeviceInfo deviceInfo)
        {
            lock (devices) return devices[deviceInfo.Name];
        }
    }

    public class NetworkDeviceProvider : DeviceProviderBase
    {
        private class NetworkDevice : INetworkDevice
        {
            public DeviceInfo Info { get; set; }
            public string IP { get; set; }
            public int Port { get; set; }
        }

        public NetworkDeviceProvider(DeviceManager manager) : base(manager) { }

        protected override IEnumerable<IDevice> Discover()
        {
            return DeviceManager.SceneLines("network").Where(w => w.Length >= 4)
                .Select(w => (IDevice)new NetworkDevice { Info = new DeviceInfo(w[1]), IP = w[2], Port = int.Parse(w[3]) }).ToList();
        }
    }
}

namespace Trimble.Csi.IO.Win32
{
    public class WifiConnectionStatus
    {
        public ConnectionState ConnectionState { get; internal set; }
        public IPAddress IPAddress { get; internal set; }
    }

    public interface IWifiDevice : IDevice
    {
        string SSID { get; }
        WifiConnectionStatus ConnectionStatus { get; }
        void Connect(string passphrase, AsyncCallback callback);
        void Disconnect();
    }

    public class WifiDeviceProvider : DeviceProviderBase
    {
        /// <summary>The network this machine is connected to (one at a time, kept while the process runs).</summary>
        private static string connectedSsid;

        private class WifiDevice : IWifiDevice
        {
            public DeviceInfo Info { get; set; }
            public string SSID { get; set; }
            public IPAddress Address { get; set; }

            public WifiConnectionStatus ConnectionStatus
            {
                get
                {
                    bool connected = connectedSsid == SSID;
                    return new WifiConnectionStatus
                    {
                        ConnectionState = connected ? ConnectionState.Connected : ConnectionState.Disconnected,
                        IPAddress = connected ? Address : null
                    };
                }
            }

            /// <summary>
            /// This stub ignores the passphrase and never calls the callback, and the network
            /// counts as connected as soon as the call returns. Under the .NET asynchronous
            /// pattern, an AsyncCallback is called when the operation completes, so a caller that
            /// waits for it here never gets a call.
            /// </summary>
            public void Connect(string passphrase, AsyncCallback callback)
            {
                connectedSsid = SSID;
            }

            public void Disconnect()
            {
                if (connectedSsid == SSID) connectedSsid = null;
            }
        }

        public WifiDeviceProvider(DeviceManager manager) : base(manager) { }

        protected override IEnumerable<IDevice> Discover()
        {
            return DeviceManager.SceneLines("wifi").Where(w => w.Length >= 3)
                .Select(w => (IDevice)new WifiDevice { Info = new DeviceInfo(w[1]), SSID = w[1], Address = IPAddress.Parse(w[2]) }).ToList();
        }
    }
}
