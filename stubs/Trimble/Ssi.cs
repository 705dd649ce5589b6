// Stand-in for the Trimble Precision SDK (TPSDK): driver, sensor, connection, exceptions and the common interfaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Trimble.Ssi.Connection;

namespace Trimble.Ssi
{
    public interface IDriverInformation
    {
        string Name { get; }
        string LicenseName { get; }
    }

    public interface IDriver : IDisposable
    {
        IDriverInformation Information { get; }
        ISensor CreateSensor();
    }

    public interface ISensor : IDisposable
    {
        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        IEnumerable<ConnectionType> ListSupportedConnectionTypes();
        IConnectionParameter CreateConnectionParameter(ConnectionParameterType type);
        IAsyncResult BeginConnect(ConnectionSettings settings, AsyncCallback callback, object state);
        void EndConnect(IAsyncResult result);
        void CancelConnect();
        bool IsSupported(DisconnectMode mode);
        IAsyncResult BeginDisconnect(DisconnectMode mode, AsyncCallback callback, object state);
        void EndDisconnect(IAsyncResult result);
        bool IsSupported<T>();
        T GetInterface<T>();
        T GetInterface<T>(InterfaceType<T> type);
    }

    public class InterfaceType<T>
    {
        public InterfaceType(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class LicenseException : Exception { public LicenseException(string message) : base(message) { } }
    public class DriverException : Exception { public DriverException(string message) : base(message) { } }
    public class SensorCreationException : Exception { public SensorCreationException(string message) : base(message) { } }
    public class NotConnectedException : Exception { public NotConnectedException(string message) : base(message) { } }
    public class OperationNotSupportedException : Exception { public OperationNotSupportedException(string message) : base(message) { } }
    public class SensorException : Exception { public SensorException(string message) : base(message) { } }
    public class SensorBusyException : Exception { public SensorBusyException(string message) : base(message) { } }
    public class NotSupportedModeException : Exception { public NotSupportedModeException(string message) : base(message) { } }
    public class OperationCanceledException : Exception { public OperationCanceledException(string message) : base(message) { } }
    public class OperationTimeoutException : Exception { public OperationTimeoutException(string message) : base(message) { } }
    public class EnvironmentException : Exception { public EnvironmentException(string message) : base(message) { } }
    public class FileIOException : Exception { public FileIOException(string message) : base(message) { } }
    public class InstrumentConfigurationMissingException : Exception { public InstrumentConfigurationMissingException(string message) : base(message) { } }
}

namespace Trimble.Ssi.Connection
{
    public enum ConnectionState { Disconnected, Connecting, Connected, Disconnecting, Reconnecting }

    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionState state) { ConnectionState = state; }
        public ConnectionState ConnectionState { get; private set; }
    }

    public enum ConnectionType { Serial, Usb, IP, Wifi, BluetoothRadio, BluetoothSocketPort, Radio, BluetoothNotification }

    public enum ConnectionParameterType { Serial, IP, BluetoothSocket, Radio }

    public enum DisconnectMode { Default, Force }

    public interface IConnectionParameter
    {
        ConnectionParameterType Type { get; }
    }

    public interface IConnectionParameterSerialSettings : IConnectionParameter
    {
        int Port { get; set; }
    }

    public interface IConnectionParameterIPSettings : IConnectionParameter
    {
        string Host { get; set; }
        int Port { get; set; }
    }

    public interface IConnectionParameterRadioCommonSettings : IConnectionParameter
    {
        int Channel { get; set; }
        int NetworkId { get; set; }
    }

    public interface IConnectionParameterBluetoothSocketSettings : IConnectionParameter
    {
        BluetoothParameter BluetoothParameter { get; set; }
        BluetoothParameter CreateBluetoothParameter(int port);
        BluetoothParameter CreateBluetoothParameter(string address);
    }

    /// <summary>Bluetooth peer: a local port, or a 12 digit address.</summary>
    public class BluetoothParameter { }

    public class ConnectionSettings
    {
        public ConnectionSettings(ConnectionType type) : this(type, new List<IConnectionParameter>()) { }
        public ConnectionSettings(ConnectionType type, IEnumerable<IConnectionParameter> parameters)
        {
            ConnectionType = type;
            Parameters = parameters.ToList();
        }
        public ConnectionType ConnectionType { get; private set; }
        public IList<IConnectionParameter> Parameters { get; private set; }
    }

    public class ConnectionException : Exception { public ConnectionException(string message) : base(message) { } }
    public class AlreadyConnectedException : ConnectionException { public AlreadyConnectedException(string message) : base(message) { } }
}

namespace Trimble.Ssi.DriverManagement
{
    public interface IIsvDetails
    {
        string ApplicationName { get; }
        string ApplicationId { get; }
    }

    /// <summary>Carries the application's two strings; nothing is checked.</summary>
    public class IsvDetails : IIsvDetails
    {
        public IsvDetails(string applicationName, string applicationId)
        {
            ApplicationName = applicationName;
            ApplicationId = applicationId;
        }
        public string ApplicationName { get; private set; }
        public string ApplicationId { get; private set; }
    }

    public interface IDriverManager
    {
        void RegisterDriverAssembly(Assembly assembly);
        IList<IDriverInformation> ListAvailableDrivers();
        IDriver CreateDriver(IDriverInformation information);
    }

    public class DriverManagerBase
    {
        /// <summary>Folder of the SDK log file; empty: no log.</summary>
        public static string DriverLogFilePath { get; set; } = "";

        protected static void Log(string text)
        {
            if (string.IsNullOrEmpty(DriverLogFilePath)) return;
            File.AppendAllText(Path.Combine(DriverLogFilePath, "TPSDK.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
        }
    }

    /// <summary>Finds the public driver classes (IDriver with a constructor without arguments) of the registered assemblies.</summary>
    public class DriverManager : DriverManagerBase, IDriverManager
    {
        private class DriverInformation : IDriverInformation
        {
            public string Name { get; set; }
            public string LicenseName { get; set; }
            public Type DriverType { get; set; }
        }

        private readonly List<Type> driverTypes = new List<Type>();

        public DriverManager(IIsvDetails isvDetails)
        {
            Log("Driver manager for " + isvDetails.ApplicationName);
        }

        public void RegisterDriverAssembly(Assembly assembly)
        {
            foreach (Type type in assembly.GetExportedTypes())
            {
                if (typeof(IDriver).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                {
                    driverTypes.Add(type);
                }
            }
            Log("Registered " + assembly.GetName().Name + ": " + driverTypes.Count + " driver(s)");
        }

        public IList<IDriverInformation> ListAvailableDrivers()
        {
            List<IDriverInformation> list = new List<IDriverInformation>();
            foreach (Type type in driverTypes)
            {
                using (IDriver driver = (IDriver)Activator.CreateInstance(type))
                {
                    list.Add(new DriverInformation { Name = driver.Information.Name, LicenseName = driver.Information.LicenseName, DriverType = type });
                }
            }
            return list;
        }

        public IDriver CreateDriver(IDriverInformation information)
        {
            DriverInformation info = information as DriverInformation;
            if (info == null) throw new DriverException("Unknown driver " + information.Name);
            Log("Create driver " + info.Name);
            return (IDriver)Activator.CreateInstance(info.DriverType);
        }
    }
}

namespace Trimble.Ssi.Interfaces
{
    public class SphericalAngles
    {
        public SphericalAngles(double horizontalAngle, double verticalAngle)
        {
            HorizontalAngle = horizontalAngle;
            VerticalAngle = verticalAngle;
        }
        public double HorizontalAngle { get; private set; }
        public double VerticalAngle { get; private set; }
    }

    /// <summary>Observations of one epoch or measurement, by their interface and, for GNSS, by their type.</summary>
    public interface IObservationContainer
    {
        bool HasObservation<T>();
        T GetObservation<T>();
        bool HasObservation<T>(Trimble.Ssi.Interfaces.Gnss.Positioning.ObservationType type);
        T GetObservation<T>(Trimble.Ssi.Interfaces.Gnss.Positioning.ObservationType type);
    }

    public interface ISsiPpmCorrectionParameter
    {
        double CarrierWaveLength { get; }
        double RefractiveIndex { get; }
    }

    public interface ISsiPressure
    {
        double GetPressure();
    }

    public interface ISsiTemperature
    {
        double GetTemperature();
    }
}

namespace Trimble.Ssi.Interfaces.SensorProperties
{
    public enum SensorPropertyType { Name, Model, SerialNumber, Firmware }

    public interface ISensorNameProperty { string Value { get; } }
    public interface ISensorModelProperty { string Value { get; } }
    public interface ISensorSerialNumberProperty { string Value { get; } }
    public interface ISensorFirmwareProperty { string Value { get; } }

    public interface ISsiSensorProperties
    {
        bool HasProperty(SensorPropertyType type);
        T GetProperty<T>(SensorPropertyType type);
    }
}

namespace Trimble.Ssi.Interfaces.Power
{
    public interface ISsiPower
    {
        /// <summary>Battery charge in percent.</summary>
        int GetBatteryLevel();
    }
}
