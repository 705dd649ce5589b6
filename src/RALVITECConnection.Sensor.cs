/*
 * Handles the sensor side of a message-driven bridge: creating and freeing a driver sensor,
 * reporting its connection types, connecting and disconnecting it, reading its properties and
 * battery, searching for network and WiFi devices, switching driver logging and resetting GNSS
 * state. Each handler reads its arguments in order from a RALVITECMessageBlockRead and writes a
 * reply into a RALVITECMessageBlockWrite, which most handlers size with Length and start with a
 * success boolean. Asynchronous driver calls are awaited by calling DoMessageLoop until
 * IsCompleted, so other messages are processed during the wait. SensorCreate must run first to set
 * obSensor, and a successful SensorConnect sets obSensorProperties and obPower, which SensorInfo
 * and SensorPower need. The search handlers share obIOSearchResult and sIOSSID with their
 * discovery callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Trimble.Csi.IO;
using Trimble.Csi.IO.Win32;
using Trimble.Ssi;
using Trimble.Ssi.Connection;
using Trimble.Ssi.DriverManagement;
using Trimble.Ssi.Interfaces.Power;
using Trimble.Ssi.Interfaces.SensorProperties;

namespace RALVITEC
{
	public partial class RALVITECConnection
	{
		/// <summary>
		/// Turns a driver connection-state change into a one-boolean event message: Connected sends
		/// true, and Disconnected, Connecting and Disconnecting send false. Reconnecting and any
		/// state not listed return without sending anything.
		/// </summary>
		private void Sensor_ConnectionStateChanged(object sender, ConnectionStateChangedEventArgs obEventArgs)
		{
			if (obEventArgs == null) return;
			bool oConnected;
			switch (obEventArgs.ConnectionState)
			{
				case Trimble.Ssi.Connection.ConnectionState.Connected:
					oConnected = true;
					break;

				case Trimble.Ssi.Connection.ConnectionState.Disconnected:
				case Trimble.Ssi.Connection.ConnectionState.Connecting:
				case Trimble.Ssi.Connection.ConnectionState.Disconnecting:
					oConnected = false;
					break;

				case Trimble.Ssi.Connection.ConnectionState.Reconnecting:
					return;

				default:
					return;
			}

			// The block holds exactly the single boolean written next.
			RALVITECMessageBlockWrite obResult = new RALVITECMessageBlockWrite(1);
			obResult.BooleanSet(oConnected);
			DoEventMessage(MSG_RALVITEC_EVENT_CONNECTION_STATE, obResult);
		}

		/// <summary>
		/// Sensorobjekt erstellen
		/// </summary>
		private void SensorCreate(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			// Without a driver, nothing is written to obResult.
			if (obTreiber == null) return;
			try
			{
				obSensor = obTreiber.CreateSensor();
				if (obSensor != null)
				{
					// The handler is detached again in SensorFree before Dispose, so a freed
					// sensor no longer raises events into this object.
					obSensor.ConnectionStateChanged += Sensor_ConnectionStateChanged;
				}

			}
			catch (Exception obException)
			{
				DoMessageException(obException);
				// If the handler registration throws after CreateSensor succeeded, the sensor is
				// dropped here too, so the reply is false.
				obSensor = null;
			}

			obResult.Length(1);
			obResult.BooleanSet(obSensor != null);
		}

		/// <summary>
		/// Clears sensor data, unhooks the state handler, disposes the sensor and drops the
		/// reference, ignoring any error from unhooking or disposal. The reply is true even when no
		/// sensor existed, so repeated calls are harmless.
		/// </summary>
		private void SensorFree(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			if (obSensor != null)
			{
				ClearSensorData();
				try
				{
					obSensor.ConnectionStateChanged -= Sensor_ConnectionStateChanged;
					obSensor.Dispose();
				}
				catch
				{
				}

				obSensor = null;
			}

			obResult.Length(1);
			obResult.BooleanSet(true);
		}

		/// <summary>
		/// Liefert die aktuell unterstützten Verbindungsarten
		/// siehe RALVITECVerbindungsart
		/// </summary>
		private void SensorVerbindungsarten(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			// With no sensor, the method returns before writing anything, not even a false flag.
			if (obSensor == null) return;
			bool oOK = false;

			bool oSerial = false;
			bool oUSB = false;
			bool oIP = false;
			bool oBluetoothRadio = false;
			bool oBluetoothUSB = false;
			bool oRadio = false;
			bool oRadioBluetooth = false;

			try
			{
				// The flag names do not all match the driver types: BluetoothSocketPort sets
				// oBluetoothUSB and BluetoothNotification sets oRadioBluetooth. The reply order
				// below follows these flags, and SensorConnect uses the same two types for its
				// BTS/BT and RADIO_BTS/RADIO_BT cases.
				IEnumerable<ConnectionType> obListe = obSensor.ListSupportedConnectionTypes();
				oSerial = obListe.Contains(ConnectionType.Serial); 
				oUSB = obListe.Contains(ConnectionType.Usb); 
				oIP = obListe.Contains(ConnectionType.IP); 
				oBluetoothRadio = obListe.Contains(ConnectionType.BluetoothRadio);
				oBluetoothUSB = obListe.Contains(ConnectionType.BluetoothSocketPort);
				oRadio = obListe.Contains(ConnectionType.Radio);
				oRadioBluetooth = obListe.Contains(ConnectionType.BluetoothNotification);

				if ((obTreiber != null) && (obTreiber.Information != null))
				{
					// For a driver whose license name contains "RSeries", IP support also switches
					// on the BluetoothRadio flag. For example, a list holding only IP and Usb then
					// reports IP, USB and BluetoothRadio as true.
					if (obTreiber.Information.LicenseName.Contains("RSeries"))
					{
						if (oIP)
						{
							oBluetoothRadio = true;
						}
					} 
				}
				oOK = true;
			}
			catch (Exception obException)
			{
				DoMessageException(obException);
			}

			// The reply is the OK flag followed by seven flags in a fixed order that the receiver
			// reads by position. On an exception, OK is false and any flag computed before the
			// throw keeps its value.
			obResult.Length(1 + 7);
			obResult.BooleanSet(oOK);
			obResult.BooleanSet(oSerial);
			obResult.BooleanSet(oUSB);
			obResult.BooleanSet(oIP);
			obResult.BooleanSet(oBluetoothRadio);
			obResult.BooleanSet(oBluetoothUSB);
			obResult.BooleanSet(oRadio);
			obResult.BooleanSet(oRadioBluetooth);
		}

		/// <summary>
		/// Reads a connection kind and its kind-specific parameters, builds ConnectionSettings,
		/// starts an asynchronous connect and pumps messages until it completes. On success it
		/// fetches the optional properties and power interfaces. The reply is a single boolean that
		/// is true only when EndConnect did not throw.
		/// </summary>
		private void SensorConnect(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			if (obSensor == null) return;

			// This runs before any argument is read, so it happens even when parsing or connecting
			// later fails.
			ClearSensorData();
			bool oOK = false;
			uint uiVerbindungsart;
			// If the kind cannot be read, or is a value not handled by the switch, obVerbindung
			// stays null and the reply is false.
			if (obArgs.UnsignedIntegerGet(out uiVerbindungsart))
			{
				ConnectionSettings obVerbindung = null;
				switch (uiVerbindungsart)
				{
					case RALVITEC_SENSOR_CONNECT_SERIELL:
						uint uiPort;
						if (obArgs.UnsignedIntegerGet(out uiPort))
						{
							try
							{
								List<IConnectionParameter> obListe = new List<IConnectionParameter>();

								// If the driver returns an object of another type, the as-cast
								// yields null and the next assignment throws a
								// NullReferenceException. The catch reports it, and the connect
								// then fails because no settings were built.
								IConnectionParameterSerialSettings obSet = obSensor.CreateConnectionParameter(ConnectionParameterType.Serial) as IConnectionParameterSerialSettings;
								// In an unchecked context, a port above int.MaxValue becomes
								// negative on this cast.
								obSet.Port = (int) uiPort;
								obListe.Add(obSet);

								obVerbindung = new ConnectionSettings(ConnectionType.Serial, obListe);
							}
							catch (Exception obException)
							{
								DoMessageException(obException);
							}
						}
						break;

					case RALVITEC_SENSOR_CONNECT_USB:
						obVerbindung = new ConnectionSettings(ConnectionType.Usb);
						break;

					case RALVITEC_SENSOR_CONNECT_IP:
					// IP and INTERN take the same arguments: the host string first, then the port.
					case RALVITEC_SENSOR_CONNECT_INTERN:
						string sHost;
						uint uiIPPort;
						if ((obArgs.StringGet(out sHost)) && (obArgs.UnsignedIntegerGet(out uiIPPort)))
						{
							try
							{
								List<IConnectionParameter> obListe = new List<IConnectionParameter>();

								IConnectionParameterIPSettings obSet = obSensor.CreateConnectionParameter(ConnectionParameterType.IP) as IConnectionParameterIPSettings;
								obSet.Host = sHost;
								obSet.Port = (int) uiIPPort;
								obListe.Add(obSet);

								obVerbindung = new ConnectionSettings(ConnectionType.IP, obListe);
							}
							catch (Exception obException)
							{
								DoMessageException(obException);
							}
						}
						break;

					case RALVITEC_SENSOR_CONNECT_BTS:
						// uiPort is the variable declared in the serial case, because one switch
						// block shares its locals across all cases. It is assigned here by the out
						// argument.
						if (obArgs.UnsignedIntegerGet(out uiPort))
						{
							try
							{
								List<IConnectionParameter> obListe = new List<IConnectionParameter>();

								IConnectionParameterBluetoothSocketSettings obSet = obSensor.CreateConnectionParameter(ConnectionParameterType.BluetoothSocket) as IConnectionParameterBluetoothSocketSettings;
								// Here the Bluetooth parameter is built from a number, while the
								// BT case below builds it from a string.
								obSet.BluetoothParameter = obSet.CreateBluetoothParameter((int) uiPort);
								obListe.Add(obSet);

								obVerbindung = new ConnectionSettings(ConnectionType.BluetoothSocketPort, obListe);
							}
							catch (Exception obException)
							{
								DoMessageException(obException);
							}
						}
						break;

					case RALVITEC_SENSOR_CONNECT_BT:
						if (obArgs.StringGet(out sHost))
						{
							try
							{
								List<IConnectionParameter> obListe = new List<IConnectionParameter>();

								IConnectionParameterBluetoothSocketSettings obSet = obSensor.CreateConnectionParameter(ConnectionParameterType.BluetoothSocket) as IConnectionParameterBluetoothSocketSettings;
								// The host is left-padded with zeros to 12 characters, for example
								// "1A2B3C4D5E" becomes "001A2B3C4D5E". Strings of 12 or more
								// characters stay unchanged.
								obSet.BluetoothParameter = obSet.CreateBluetoothParameter(sHost.PadLeft(12, '0'));
								obListe.Add(obSet);

								obVerbindung = new ConnectionSettings(ConnectionType.BluetoothSocketPort, obListe);
							}
							catch (Exception obException)
							{
								DoMessageException(obException);
							}
						}
						break;

					case RALVITEC_SENSOR_CONNECT_RADIO:
						uint uiRadioKanal;
						uint uiRadioNetzwerkID;
						// Three unsigned integers are read in order: port, channel, network id.
						// Because && short-circuits, a failed read skips the remaining reads and
						// no settings are built.
						if ((obArgs.UnsignedIntegerGet(out uiPort)) && (obArgs.UnsignedIntegerGet(out uiRadioKanal)) && (obArgs.UnsignedIntegerGet(out uiRadioNetzwerkID)))
						{
							try
							{
								List<IConnectionParameter> obListe = new List<IConnectionParameter>();

								IConnectionParameterRadioCommonSettings obSet1 = obSensor.CreateConnectionParameter(ConnectionParameterType.Radio) as IConnectionParameterRadioCommonSettings;
								obSet1.Channel = (int) uiRadioKanal;
								obSet1.NetworkId = (int) uiRadioNetzwerkID;
								obListe.Add(obSet1);

								IConnectionParameterSerialSettings obSet2 = obSensor.CreateConnectionParameter(ConnectionParameterType.Serial) as IConnectionParameterSerialSettings;
								obSet2.Port = (int) uiPort;
								obListe.Add(obSet2);

								// A radio connection carries two parameters: the channel and
								// network id, plus the serial port through which the radio is
								// reached.
								obVerbindung = new ConnectionSettings(ConnectionType.Radio, obListe);
							}
							catch (Exception obException)
							{
								DoMessageException(obException);
							}
						}
						break;

					case RALVITEC_SENSOR_CONNECT_RADIO_BTS:
						if ((obArgs.UnsignedIntegerGet(out uiPort)) && (obArgs.UnsignedIntegerGet(out uiRadioKanal)) && (obArgs.UnsignedIntegerGet(out uiRadioNetzwerkID)))
						{
							try
							{
								List<IConnectionParameter> obListe = new List<IConnectionParameter>();

								IConnectionParameterRadioCommonSettings obSet1 = obSensor.CreateConnectionParameter(ConnectionParameterType.Radio) as IConnectionParameterRadioCommonSettings;
								obSet1.Channel = (int) uiRadioKanal;
								obSet1.NetworkId = (int) uiRadioNetzwerkID;
								obListe.Add(obSet1);

								IConnectionParameterBluetoothSocketSettings obSet2 = obSensor.CreateConnectionParameter(ConnectionParameterType.BluetoothSocket) as IConnectionParameterBluetoothSocketSettings;
								obSet2.BluetoothParameter = obSet2.CreateBluetoothParameter((int) uiPort);
								obListe.Add(obSet2);

								// Radio over Bluetooth uses the BluetoothNotification type, which
								// SensorVerbindungsarten reports as oRadioBluetooth.
								obVerbindung = new ConnectionSettings(ConnectionType.BluetoothNotification, obListe);
							}
							catch (Exception obException)
							{
								DoMessageException(obException);
							}
						}
						break;

					case RALVITEC_SENSOR_CONNECT_RADIO_BT:
						if ((obArgs.StringGet(out sHost)) && (obArgs.UnsignedIntegerGet(out uiRadioKanal)) && (obArgs.UnsignedIntegerGet(out uiRadioNetzwerkID)))
						{
							try
							{
								List<IConnectionParameter> obListe = new List<IConnectionParameter>();

								IConnectionParameterRadioCommonSettings obSet1 = obSensor.CreateConnectionParameter(ConnectionParameterType.Radio) as IConnectionParameterRadioCommonSettings;
								obSet1.Channel = (int) uiRadioKanal;
								obSet1.NetworkId = (int) uiRadioNetzwerkID;
								obListe.Add(obSet1);

								IConnectionParameterBluetoothSocketSettings obSet2 = obSensor.CreateConnectionParameter(ConnectionParameterType.BluetoothSocket) as IConnectionParameterBluetoothSocketSettings;
								// Same zero-padding to 12 characters as in the BT case.
								obSet2.BluetoothParameter = obSet2.CreateBluetoothParameter(sHost.PadLeft(12, '0'));
								obListe.Add(obSet2);

								obVerbindung = new ConnectionSettings(ConnectionType.BluetoothNotification, obListe);
							}
							catch (Exception obException)
							{
								DoMessageException(obException);
							}
						}
						break;

					case RALVITEC_SENSOR_CONNECT_WIFI:
						// Like USB, WiFi builds its settings without any parameter list.
						obVerbindung = new ConnectionSettings(ConnectionType.Wifi);
						break;						
					
				}

				if (obVerbindung != null)
				{
					try
					{
						// Stored in a field rather than a local so that SensorConnectCancel,
						// reached while messages are pumped below, can see that a connect is
						// pending.
						obSensorConnectResult = obSensor.BeginConnect(obVerbindung, null, null);
					}
					catch (Exception obException)
					{
						//mit Ausnahme versehen
						DoMessageException(obException);
						obSensorConnectResult = null;
					}

					// If a message processed inside DoMessageLoop sets obSensor to null, the loop
					// ends and EndConnect is skipped, so the reply is false.
					while ((obSensor != null) && (obSensorConnectResult != null) && (!obSensorConnectResult.IsCompleted))
					{
						DoMessageLoop();
					}

					// Statusabfrage
					if ((obSensor != null) && (obSensorConnectResult != null))
					{
						// Abfrage ob er connected ist?
						try
						{
							// Any exception from EndConnect, including one after a cancel, leaves
							// oOK false.
							obSensor.EndConnect(obSensorConnectResult);
							oOK = true;
						}
						catch (Exception obException)
						{
							DoMessageException(obException);
						}
					}

					// Clearing the field makes a later SensorConnectCancel return without calling
					// the driver.
					obSensorConnectResult = null;

					if (oOK)
					{
						// Each interface is requested only when the sensor reports it as
						// supported. SensorInfo and SensorPower send no reply while the respective
						// field is null.
						if (obSensor.IsSupported<ISsiSensorProperties>())
						{
							try
							{
								obSensorProperties = obSensor.GetInterface<ISsiSensorProperties>(new InterfaceType<ISsiSensorProperties>("SensorProperties"));
							}
							catch (Exception obException)
							{
								DoMessageException(obException);
								obSensorProperties = null;
							}
						}

						if (obSensor.IsSupported<ISsiPower>())
						{
							try
							{
								obPower = obSensor.GetInterface<ISsiPower>();
							}
							catch (Exception obException)
							{
								DoMessageException(obException);
								obPower = null;
							}
						}

					}
				}



			}

			obResult.Length(1);
			obResult.BooleanSet(oOK);
		}

		/// <summary>
		/// Cancels a pending connect. obSensorConnectResult is non-null only while SensorConnect is
		/// waiting, so this acts only during that wait; driver errors are ignored and nothing is
		/// replied.
		/// </summary>
		private void SensorConnectCancel()
		{
			if (obSensor == null) return;

			if (obSensorConnectResult == null) return;

			try
			{
				obSensor.CancelConnect();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Beendet die Verbindung über die asynchrone connect-Schleife des drivers.
		/// Die connect-Schleife wird über BeginConnect gestartet.
		/// </summary>
		private void SensorDisconnect(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			// Without a sensor, nothing is written to obResult.
			if (obSensor == null) return;

			ClearSensorData();

			IAsyncResult obDisconnectResult;
			DisconnectMode obMode;
			bool oOK = false;
			
			bool oForce;
			// Force is used only when the argument is present, true and supported by the sensor. A
			// missing argument, false, or no Force support all give Default.
			if ((obArgs.BooleanGet(out oForce))&&(oForce))
			{
				if (obSensor.IsSupported(DisconnectMode.Force))
				{
					obMode = DisconnectMode.Force;
				}
				else
				{
					obMode = DisconnectMode.Default;
				}
			}
			else
			{
				obMode = DisconnectMode.Default;
			}

			try
			{
				obDisconnectResult = obSensor.BeginDisconnect(obMode, null, null);
			}
			catch (Exception obException)
			{
				//mit Ausnahme versehen
				DoMessageException(obException);
				obDisconnectResult = null;
			}

			// Same wait as in SensorConnect: messages keep being processed, and the loop stops
			// early if obSensor becomes null.
			while ((obSensor != null) && (obDisconnectResult != null) && (!obDisconnectResult.IsCompleted))
			{
				DoMessageLoop();
			}

			// das REsultat AsyncResult.EndDisconnect in einen try-Block einschließen, da Ausnahmen
			// möglich sind.
			if ((obSensor != null) && (obDisconnectResult != null))
			{
				try
				{
					obSensor.EndDisconnect(obDisconnectResult);
					oOK = true;
				}
				catch (Exception obException)
				{
					DoMessageException(obException);
				}
			}



			// The reply is true only when EndDisconnect ran without throwing.
			obResult.Length(1);
			obResult.BooleanSet(oOK);
		}

		/// <summary>
		/// Liefert die aktuellen Werte für die verbundene Sensorinstanz
		/// </summary>
		private void SensorInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			// obSensorProperties is set only by a successful SensorConnect, so before that this
			// handler writes no reply.
			if (obSensorProperties == null) return;

			bool oOK = true;
			string sModel = "";
			string sName = "";
			string sSerial = "";
			string sFirmware = "";
			try
			{
				// Each property is read only if present, and an absent one stays "". If a read
				// throws, values read before it are still sent, but OK is false.
				if (obSensorProperties.HasProperty(Trimble.Ssi.Interfaces.SensorProperties.SensorPropertyType.Name))
				{
					sName = obSensorProperties.GetProperty<ISensorNameProperty>(SensorPropertyType.Name).Value;
				}

				if (obSensorProperties.HasProperty(SensorPropertyType.Model))
				{
					sModel = obSensorProperties.GetProperty<ISensorModelProperty>(SensorPropertyType.Model).Value;
				}

				if (obSensorProperties.HasProperty(SensorPropertyType.SerialNumber))
				{
					sSerial = obSensorProperties.GetProperty<ISensorSerialNumberProperty>(SensorPropertyType.SerialNumber).Value;
				}

				if (obSensorProperties.HasProperty(SensorPropertyType.Firmware))
				{
					sFirmware = obSensorProperties.GetProperty<ISensorFirmwareProperty>(SensorPropertyType.Firmware).Value;
				}

			}
			catch (Exception obException)
			{
				DoMessageException(obException);
				oOK = false;
			}

			// The length adds 1 for the OK flag, each string length plus 1, and 1 for the final
			// flag. For example, model "ABC", an empty name, serial "12345" and empty firmware
			// give 1+3+1+0+1+5+1+0+1+1 = 14.
			obResult.Length(1 + sModel.Length + 1 + sName.Length + 1 + sSerial.Length + 1 + sFirmware.Length + 1 + 1);
			obResult.BooleanSet(oOK);
			obResult.StringSet(sModel);
			obResult.StringSet(sName);
			obResult.StringSet(sSerial);
			obResult.StringSet(sFirmware);
			// Tells the receiver whether a power interface exists, and so whether SensorPower will
			// answer.
			obResult.BooleanSet(obPower != null);
		}

		/// <summary>
		/// Liefert den Ladezustand der Batterie in Prozent
		/// </summary>
		private void SensorPower(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			// Both the sensor and the power interface are required; otherwise no reply is written.
			if (obSensor == null) return;
			if (obPower == null) return;

			bool oOK = true;
			uint uiLadezustand = 0;
			try
			{
				// On an exception the level stays 0 and OK is false, so a 0 counts only when OK is
				// true.
				uiLadezustand = (uint) obPower.GetBatteryLevel();
			}
			catch (Exception obException)
			{
				DoMessageException(obException);
				oOK = false;
			}

			obResult.Length(4 + 4);
			obResult.BooleanSet(oOK);
			obResult.UnsignedIntegerSet(uiLadezustand);
		}


		/// <summary>
		/// Runs a network device discovery and lets IPDeviceDiscovered append one entry per found
		/// device into obResult through the shared obIOSearchResult field. A new DeviceManager is
		/// used for each search, and the handler is attached before discovery starts so that
		/// devices reported during BeginDiscover are caught.
		/// </summary>
		private void IPSuche(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			//wird in IPDeviceDiscovered benutzt
			obIOSearchResult = obResult;

			IAsyncResult obSearch;
			IDeviceProvider obProvider;
			try
			{
				DeviceManager obManager = new DeviceManager();
				obManager.DeviceDiscovered += IPDeviceDiscovered;
				obProvider = obManager.GetDeviceProvider<INetworkDevice>(LinkType.Network);
				obSearch = obProvider.BeginDiscover(null);
			}
			catch (Exception obException)
			{
				DoMessageException(obException);
				obSearch = null;
				obProvider = null;
			}

			// Discovery is awaited by pumping messages, as in SensorConnect.
			while ((obProvider != null) && (obSearch != null) && (!obSearch.IsCompleted))
			{
				DoMessageLoop();
			}

			if ((obProvider != null) && (obSearch != null))
			{
				try
				{
					obProvider.EndDiscover(obSearch);
				}
				catch (Exception obException)
				{
					DoMessageException(obException);
				}
			}

			// After the search, the handler's null check drops any late events instead of writing
			// into a finished reply.
			obIOSearchResult = null;
		}

		/// <summary>
		/// Appends name, IP and port for each discovered network device while a search is active.
		/// Other device types are skipped, and any exception is ignored so discovery continues.
		/// </summary>
		private void IPDeviceDiscovered(object sender, DeviceDiscoveredEventArgs e)
		{
			if (obIOSearchResult == null) return;

			try
			{
				IDeviceProvider obProvider = (IDeviceProvider) sender;
				IDevice obDevice = obProvider.GetDevice(e.DeviceInfo);
				if (obDevice is INetworkDevice)
				{
					INetworkDevice obIPDevice = obDevice as INetworkDevice;
					obIOSearchResult.StringSet(obIPDevice.Info.Name);
					obIOSearchResult.StringSet(obIPDevice.IP);
					obIOSearchResult.UnsignedIntegerSet((uint) obIPDevice.Port);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Same discovery pattern as IPSuche, for WiFi devices, with WiFiDeviceDiscovered writing
		/// the entries.
		/// </summary>
		private void WiFiSuche(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			//wird in WiFiDeviceDiscovered benutzt
			obIOSearchResult = obResult;

			IAsyncResult obSearch;
			IDeviceProvider obProvider;
			try
			{
				DeviceManager obManager = new DeviceManager();
				obManager.DeviceDiscovered += WiFiDeviceDiscovered;
				obProvider = obManager.GetDeviceProvider<IWifiDevice>(LinkType.Wifi);
				obSearch = obProvider.BeginDiscover(null);
			}
			catch (Exception obException)
			{
				DoMessageException(obException);
				obSearch = null;
				obProvider = null;
			}

			while ((obProvider != null) && (obSearch != null) && (!obSearch.IsCompleted))
			{
				DoMessageLoop();
			}

			if ((obProvider != null) && (obSearch != null))
			{
				try
				{
					obProvider.EndDiscover(obSearch);
				}
				catch (Exception obException)
				{
					DoMessageException(obException);
				}
			}

			obIOSearchResult = null;
		}

		/// <summary>
		/// Each WiFi entry uses the same three-field layout as an IP entry: the SSID, the IP
		/// address or "" when not connected or no address is known, and a port that is always 0.
		/// </summary>
		private void WiFiDeviceDiscovered(object sender, DeviceDiscoveredEventArgs e)
		{
			if (obIOSearchResult == null) return;

			try
			{
				IDeviceProvider obProvider = (IDeviceProvider) sender;
				IDevice obDevice = obProvider.GetDevice(e.DeviceInfo);
				if (obDevice is IWifiDevice)
				{
					IWifiDevice obWiFiDevice = obDevice as IWifiDevice;
					obIOSearchResult.StringSet(obWiFiDevice.SSID);
					if ((obWiFiDevice.ConnectionStatus.ConnectionState == Trimble.Csi.IO.ConnectionState.Connected)&&(obWiFiDevice.ConnectionStatus.IPAddress != null))
					{
						obIOSearchResult.StringSet(obWiFiDevice.ConnectionStatus.IPAddress.ToString());
					}
					else
					{
						obIOSearchResult.StringSet("");
					}
					obIOSearchResult.UnsignedIntegerSet(0);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The SSID to join goes into sIOSSID for WiFiDeviceConnect. Whether or not it could be
		/// read, both shared fields are reset afterwards so that later discovery events write
		/// nothing.
		/// </summary>
		private void WiFiVerbindung(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			if (obArgs.StringGet(out sIOSSID))
			{
				//wird in WiFiDeviceConnect benutzt
				obIOSearchResult = obResult;

				IAsyncResult obSearch;
				IDeviceProvider obProvider;
				try
				{
					DeviceManager obManager = new DeviceManager();
					obManager.DeviceDiscovered += WiFiDeviceConnect;
					obProvider = obManager.GetDeviceProvider<IWifiDevice>(LinkType.Wifi);
					obSearch = obProvider.BeginDiscover(null);
				}
				catch (Exception obException)
				{
					DoMessageException(obException);
					obSearch = null;
					obProvider = null;
				}

				while ((obProvider != null) && (obSearch != null) && (!obSearch.IsCompleted))
				{
					DoMessageLoop();
				}

				if ((obProvider != null) && (obSearch != null))
				{
					try
					{
						obProvider.EndDiscover(obSearch);
					}
					catch (Exception obException)
					{
						DoMessageException(obException);
					}
				}
			}
			sIOSSID = "";
			obIOSearchResult = null;
		}

		/// <summary>
		/// For the device whose SSID matches sIOSSID, an associating or connecting attempt is first
		/// dropped, a disconnected device is told to connect, and the status is then read again.
		/// Only a device reported connected with an address appends true and the IP; otherwise
		/// nothing is appended for it.
		/// </summary>
		private void WiFiDeviceConnect(object sender, DeviceDiscoveredEventArgs e)
		{
			if (obIOSearchResult == null) return;

			try
			{
				IDeviceProvider obProvider = (IDeviceProvider) sender;
				IDevice obDevice = obProvider.GetDevice(e.DeviceInfo);
				if (obDevice is IWifiDevice)
				{
					IWifiDevice obWifiDevice = obDevice as IWifiDevice;
					if (sIOSSID == obWifiDevice.SSID)
					{
						if ((obWifiDevice.ConnectionStatus.ConnectionState == Trimble.Csi.IO.ConnectionState.Associating) || (obWifiDevice.ConnectionStatus.ConnectionState == Trimble.Csi.IO.ConnectionState.Connecting))
						{
							obWifiDevice.Disconnect();
						}

						if (obWifiDevice.ConnectionStatus.ConnectionState == Trimble.Csi.IO.ConnectionState.Disconnected)
						{
							obWifiDevice.Connect(null, null);
						}

						// This check sees whatever state the device reports right after Connect
						// returns, so a connection still in progress appends nothing.
						if ((obWifiDevice.ConnectionStatus.ConnectionState == Trimble.Csi.IO.ConnectionState.Connected)&&(obWifiDevice.ConnectionStatus.IPAddress != null))
						{
							obIOSearchResult.BooleanSet(true);
							obIOSearchResult.StringSet(obWifiDevice.ConnectionStatus.IPAddress.ToString());
						}
					}
				}
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// One boolean argument switches driver logging on or off. When switching on, the log path
		/// becomes a "TPSDK" folder under the temp path, created if missing, and Explorer is opened
		/// on it only when the path actually changed. An unchanged path still reports true. A
		/// missing argument or any exception reports false.
		/// </summary>
		private void LogFile(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
		{
			bool oLogAkiv;
			bool oOK = false;
			if (obArgs.BooleanGet(out oLogAkiv))
			{
				if (oLogAkiv)
				{
					//Logfile einschalten
					try
					{
						string sLogPath = Path.GetTempPath();
						if (!String.IsNullOrEmpty(sLogPath))
						{
							sLogPath = Path.Combine(sLogPath, "TPSDK");
							if (DriverManagerBase.DriverLogFilePath != sLogPath)
							{
								if (!Directory.Exists(sLogPath))
								{
									Directory.CreateDirectory(sLogPath);
								}
								if (Directory.Exists(sLogPath))
								{
									DriverManagerBase.DriverLogFilePath = sLogPath;
									oOK = true;
									Process.Start("explorer.exe", sLogPath);
								}							
							}
							else
							{
								oOK = true;
							}
						}
					}
					catch
					{
					}
				}
				else
				{
					//Logfile AUS
					try
					{
						// An empty path switches logging off.
						DriverManagerBase.DriverLogFilePath = "";
						oOK = true;
					}
					catch
					{
					}
				}
			}

			obResult.Length(1);
			obResult.BooleanSet(oOK);
		}

		/// <summary>
		/// Resets all GNSS settings, averaging state and cached GNSS results to zero, false, the
		/// unknown averaging kind or null. dGNSSStablaengeSchraegmessung is set to NaN instead of
		/// zero.
		/// </summary>
		public void ClearGNSS()
		{
			//Klassenweite definitionen
			dGNSSARPOffset = 0;
			dGNSSVertikaloffset = 0;
			dGNSSStablaengeSchraegmessung = Double.NaN;
			oGNSSBodenpunkt = false;
			oGNSSLibelle = false;
			oGNSSUndulation = false;
			uiGNSSReferenzstationID = 0;

			oGNSSMessung = false;
			GNSSMittelungsart = BTSIGNSSMittelungsart.maUnbekannt;
			dGNSSMessungStreckeHorizontalMax = 0;

			obMessung = null;
			obMittelwertBreite = null;
			obMittelwertLaenge = null;
			obMittelwertHoehe = null;

			obGNSSRTKResult = null;
			obGNSSCalibrationResult = null;

			obGNSSOptionCode = null;
			obGNSSAntenna = null;
			obGNSSPosition = null;
			obGNSSTiltedMeasurement = null;
			obGNSSInertialNavigation = null;
			obGNSSSatellites = null;
			obGNSSRTK = null;
			obGNSSRTKInitialization = null;
			obGNSSBubble = null;
			obGNSSCalibration = null;
			obGNSSCalibrationStep = null;
			obGNSSCalibrationStepText = null;
		}

		/// <summary>
		/// Only MSG_RALVITEC_GNSS_STOPP is handled, and any other message value is ignored without
		/// a reply.
		/// </summary>
		public void MessageGNSS(UInt64 Message, RALVITECMessageBlockRead obArgs)
		{
			switch (Message)
			{
				case MSG_RALVITEC_GNSS_STOPP:
					GNSSStopp(obArgs);
					break;
			}
		}

	}
}
