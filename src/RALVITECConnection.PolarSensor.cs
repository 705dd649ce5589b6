/*
 * Handles the polar-instrument requests of a connection: each handler reads its arguments from a
 * RALVITECMessageBlockRead and writes a result of fixed size into a RALVITECMessageBlockWrite.
 * PolarSensorInterfacesCreate asks the sensor for each optional SSI interface it supports, keeps
 * the ones it gets in shared obPolar fields, hooks their events and picks a current target. The
 * info handlers only read those fields, so the create handler has to run first. Device calls that
 * are asynchronous all follow one pattern: Begin, pump DoMessageLoop until IsCompleted, then End,
 * with exceptions passed to DoMessageException instead of being thrown on. A handler that returns
 * early writes nothing to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Imaging;
using Trimble.Ssi;
using Trimble.Ssi.Interfaces;
using Trimble.Ssi.Interfaces.Gnss;
using Trimble.Ssi.Interfaces.Scanner;
using Trimble.Ssi.Interfaces.StartupConfiguration;
using Trimble.Ssi.Interfaces.StatusLight;
using Trimble.Ssi.Interfaces.Tilt;
using Trimble.Ssi.Interfaces.TotalStation;
using Trimble.Ssi.Interfaces.TotalStation.Observations;
using Trimble.Ssi.Interfaces.TotalStation.RadioConfigurationTS;
using Trimble.Ssi.Interfaces.TotalStation.Search;
using Trimble.Ssi.Interfaces.TotalStation.Targets;
using Trimble.Ssi.Interfaces.Vision;
using Trimble.Ssi.Interfaces.Vision.Camera;
using Trimble.Ssi.Interfaces.Servo;

namespace RALVITEC
	{
	public partial class RALVITECConnection
		{
		/// <summary>
		/// Returns without writing a result when there is no driver or no sensor; otherwise writes
		/// one boolean that is true only if both the measurement and the targets interfaces were
		/// obtained.
		/// </summary>
		private void PolarSensorInterfacesCreate(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			if (this.obTreiber == null)
				return;
			if (this.obSensor == null)
				return;

			// Resets the polar state and starts an empty target dictionary before probing, so
			// references from an earlier sensor are not mixed with the new ones.
			ClearPolar();
			obPolarTargetDictionary = new Dictionary<String, ITarget>();
			// Any exception while probing is reported and ClearPolar runs again, so the handler
			// resets the state instead of keeping a half-built set of interfaces.
			try
				{
				if (obSensor.IsSupported<ISsiStartupConfiguration>())
					obPolarStartupConfiguration = obSensor.GetInterface<ISsiStartupConfiguration>();

				if (obSensor.IsSupported<ISsiRadioConfigurationTS>())
					obPolarRadioConfigurationTS = obSensor.GetInterface<ISsiRadioConfigurationTS>();

				if (obSensor.IsSupported<ISsiTargets>())
					{
					obPolarTargets = obSensor.GetInterface<ISsiTargets>();
					if (obPolarTargets != null)
						{
						// The target-change handler is hooked before any target is created or set,
						// so it can see the PolarSetTarget calls below.
						obPolarTargets.TargetChanged += new EventHandler<TargetChangedEventArgs>(PolarTargetsTargetChanged);
						if (obPolarTargets.IsSupported(TargetType.Prism))
							obPolarTargetPrisma = obPolarTargets.CreateTarget(TargetType.Prism) as IPrismTarget;
						if (obPolarTargets.IsSupported(TargetType.PrismAdvanced))
							{
							obPolarTargetPrismaAdvanced = obPolarTargets.CreateTarget(TargetType.PrismAdvanced) as IPrismAdvancedTarget;
							this.PolarTargetWorkingMode(obPolarTargetPrismaAdvanced, false);
							}
						// Only one reflectorless target is created, in priority order: advanced
						// laser pointer, then advanced direct reflex, then plain direct reflex.
						// The laser pointer starts in Distance mode, and the direct-reflex targets
						// start with their pointer off.
						if (obPolarTargets.IsSupported(TargetType.LaserPointerAdvanced))
							{
							obPolarTargetLaserPointerAdvanced = obPolarTargets.CreateTarget(TargetType.LaserPointerAdvanced) as ILaserPointerAdvancedTarget;
							obPolarTargetLaserPointerAdvanced.OperationMode = LaserPointerOperationMode.Distance;
							}
						else if (obPolarTargets.IsSupported(TargetType.DirectReflexAdvanced))
							{
							obPolarTargetDirectReflexAdvanced = obPolarTargets.CreateTarget(TargetType.DirectReflexAdvanced) as IDirectReflexAdvancedTarget;
							if (obPolarTargetDirectReflexAdvanced.IsLaserSupported)
								obPolarTargetDirectReflexAdvanced.UseLaserPointer = false;
							}
						else if (obPolarTargets.IsSupported(TargetType.DirectReflex))
							{
							obPolarTargetDirectReflex = obPolarTargets.CreateTarget(TargetType.DirectReflex) as IDirectReflexTarget;
							if (obPolarTargetDirectReflex.IsLaserSupported)
								obPolarTargetDirectReflex.UseLaserPointer = false;
							}
						// The current target is the advanced prism if the instrument accepts it,
						// and otherwise the plain prism. Reflectorless targets are never made
						// current here. If neither prism is accepted, obPolarTargetCurrent stays
						// null.
						if ((obPolarTargetPrismaAdvanced != null) && PolarSetTarget(obPolarTargetPrismaAdvanced))
							obPolarTargetCurrent = obPolarTargetPrismaAdvanced;
						if ((obPolarTargetCurrent == null) && (obPolarTargetPrisma != null) && PolarSetTarget(obPolarTargetPrisma))
							obPolarTargetCurrent = obPolarTargetPrisma;
						}
					}

				if (obSensor.IsSupported<ISsiMeasurement>())
					obPolarMeasurement = obSensor.GetInterface<ISsiMeasurement>();

				if (obSensor.IsSupported<ISsiIdleAngles>())
					{
					obPolarIdleAngles = obSensor.GetInterface<ISsiIdleAngles>();
					if (obPolarIdleAngles != null)
						obPolarIdleAngles.IdleAnglesChanged += new EventHandler<IdleAnglesEventArgs>(PolarIdleAnglesIdleAnglesChanged);
					}

				if (obSensor.IsSupported<ISsiTracking>())
					{
					obPolarTracking = obSensor.GetInterface<ISsiTracking>();
					if (obPolarTracking != null)
						obPolarTracking.NewTrackingObservations += new EventHandler<TrackingObservationsEventArgs>(PolarTrackingNewTrackingObservations);
					}

				if (obSensor.IsSupported<ISsiServo>())
					obPolarServo = obSensor.GetInterface<ISsiServo>();

				if (obSensor.IsSupported<ISsiSearch>())
					obPolarSearch = obSensor.GetInterface<ISsiSearch>();

				if (obSensor.IsSupported<ISsiTrackLight>())
					obPolarTracklight = obSensor.GetInterface<ISsiTrackLight>();

				if (obSensor.IsSupported<ISsiStatusLight>())
					obPolarStatusLight = obSensor.GetInterface<ISsiStatusLight>();

				if (obSensor.IsSupported<ISsiFace>())
					obPolarFace = obSensor.GetInterface<ISsiFace>();

				if (obSensor.IsSupported<ISsiTilt>())
					{
					obPolarTilt = obSensor.GetInterface<ISsiTilt>();
					if (obPolarTilt != null)
						{
						obPolarTilt.StreamingStateChanged += new EventHandler<StreamingStateChangedEventArgs>(PolarTiltStreamingStateChanged);
						obPolarTilt.TiltChanged += new EventHandler<TiltChangedEventArgs>(PolarTiltTiltChanged);
						obPolarTilt.TiltStateChanged += new EventHandler<TiltStateChangedEventArgs>(PolarTiltTiltStateChanged);
						}
					}

				if (obSensor.IsSupported<ISsiTiltCompensator>())
					obPolarCompensator = obSensor.GetInterface<ISsiTiltCompensator>();

				if (obSensor.IsSupported<ISsiPpmCorrectionParameter>())
					obPolarPpmCorrectionParameter = obSensor.GetInterface<ISsiPpmCorrectionParameter>();

				if (obSensor.IsSupported<ISsiPressure>())
					obPolarPressure = obSensor.GetInterface<ISsiPressure>();

				if (obSensor.IsSupported<ISsiTemperature>())
					obPolarTemperature = obSensor.GetInterface<ISsiTemperature>();

				if (obSensor.IsSupported<ISsiHorizontalAngleAdjustment>())
					obPolarHorizontalAngleAdjustment = obSensor.GetInterface<ISsiHorizontalAngleAdjustment>();

				if (obSensor.IsSupported<ISsiVision>())
					{
					obPolarVision = obSensor.GetInterface<ISsiVision>();
					// The camera list is built only when at least one camera is reported. Cameras
					// are added in a fixed order (Standard, MeasureCam, Overview, HighResolution,
					// Telescope, Plumb), and PolarKameraInfo reports them in that same order.
					IEnumerable<CameraInformation> obList = obPolarVision.ListAvailableCameras();
					if ((obList != null) && (obList.Count() > 0))
						{
						obPolarKameraList = new List<RALVITECPolarKameraInformation>();
						// The last argument is true for the Standard camera only when it is the
						// only camera. For example, a list of {Standard, Overview} has a count of
						// 2, so the argument is false.
						if (obList.Contains<CameraInformation>(CameraInformation.Standard))
							obPolarKameraList.Add(new RALVITECPolarKameraInformation(RALVITECPolarKameraTyp.Standard, obPolarVision.GetCamera(CameraInformation.Standard), (obList.Count() < 2)));
						if (obList.Contains<CameraInformation>(CameraInformation.MeasureCam))
							obPolarKameraList.Add(new RALVITECPolarKameraInformation(RALVITECPolarKameraTyp.Laser, obPolarVision.GetCamera(CameraInformation.MeasureCam), false));
						if (obList.Contains<CameraInformation>(CameraInformation.Overview))
							obPolarKameraList.Add(new RALVITECPolarKameraInformation(RALVITECPolarKameraTyp.Uebersicht, obPolarVision.GetCamera(CameraInformation.Overview), false));
						if (obList.Contains<CameraInformation>(CameraInformation.HighResolution))
							obPolarKameraList.Add(new RALVITECPolarKameraInformation(RALVITECPolarKameraTyp.Messung, obPolarVision.GetCamera(CameraInformation.HighResolution), false));
						if (obList.Contains<CameraInformation>(CameraInformation.Telescope))
							obPolarKameraList.Add(new RALVITECPolarKameraInformation(RALVITECPolarKameraTyp.Teleskop, obPolarVision.GetCamera(CameraInformation.Telescope), false));
						if (obList.Contains<CameraInformation>(CameraInformation.Plumb))
							obPolarKameraList.Add(new RALVITECPolarKameraInformation(RALVITECPolarKameraTyp.Lot, obPolarVision.GetCamera(CameraInformation.Plumb), false));
						}
					}

				if (obSensor.IsSupported<ISsiScanner>())
					{
					obPolarScanner = obSensor.GetInterface<ISsiScanner>();
					if (obPolarScanner != null)
						{
						obPolarScanner.ScanStateChanged += new EventHandler<ScanStateChangeEventArgs>(PolarScannerScanStateChanged);
						obPolarScanner.ScanProgress += new EventHandler<ScanProgressEventArgs>(PolarScannerScanProgress);
						obPolarScanner.ScanData += new EventHandler<ScanDataEventArgs>(PolarScannerScanData);
						}
					}
				}
			catch (Exception e)
				{
				DoMessageException(e);
				ClearPolar();
				}
			// This is also reached after a caught exception, so the caller always gets an answer
			// once a driver and a sensor exist.
			obResult.Length(1);
			obResult.BooleanSet((obPolarMeasurement != null) && (obPolarTargets != null));
			}

		/// <summary>
		/// Releases the polar state and always reports true.
		/// </summary>
		private void PolarSensorInterfacesFree(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			ClearPolar();
			obResult.Length(1);
			obResult.BooleanSet(true);
			}

		/// <summary>
		/// Writes a success flag, the channel and the network id. All three stay false or 0 unless
		/// the radio supports the 868 IEEE 802.15.4 mode and the configuration it reads back is in
		/// that mode.
		/// </summary>
		private void PolarRadioKonfigGet(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			if (obPolarRadioConfigurationTS == null)
				return;
			Boolean BoolErgebnis = false;
			UInt32 ChannelErgebnis = 0;
			UInt32 NeztwerkidErgebnis = 0;
			if (obPolarRadioConfigurationTS.IsSupported(RadioMode.IEEE_802_15_4_868))
				{
				IRadioConfigurationTS obRadioConfigurationTS = null;
				IAsyncResult obAsyncResult;
				try
					{
					obAsyncResult = obPolarRadioConfigurationTS.BeginGetRadioConfiguration(null, null);
					}
				catch (Exception e)
					{
					DoMessageException(e);
					obAsyncResult = null;
					}
				// Messages are pumped while waiting. The field is checked again on each pass, so
				// if it becomes null during pumping, the wait ends and EndGetRadioConfiguration is
				// skipped.
				while ((obPolarRadioConfigurationTS != null) && (obAsyncResult != null) && (obAsyncResult.IsCompleted == false))
					DoMessageLoop();
				if ((obPolarRadioConfigurationTS != null) && (obAsyncResult != null))
					{
					try
						{
						obRadioConfigurationTS = obPolarRadioConfigurationTS.EndGetRadioConfiguration(obAsyncResult);
						}
					catch (Exception e)
						{
						DoMessageException(e);
						}
					}
				if ((obRadioConfigurationTS != null) && (obRadioConfigurationTS.Mode == RadioMode.IEEE_802_15_4_868))
					{
					ChannelErgebnis = (UInt32)obRadioConfigurationTS.Channel;
					NeztwerkidErgebnis = (UInt32)obRadioConfigurationTS.NetworkId;
					BoolErgebnis = true;
					}
				}
			// The size covers the boolean and the two 32-bit unsigned values written below, in
			// that order.
			obResult.Length(4 + 4 + 4);
			obResult.BooleanSet(BoolErgebnis);
			obResult.UnsignedIntegerSet(ChannelErgebnis);
			obResult.UnsignedIntegerSet(NeztwerkidErgebnis);
			}

		/// <summary>
		/// Expects the channel and then the network id as unsigned integers; if either is missing,
		/// the result is false. If the startup configuration supports it, startup mode Nothing is
		/// set before the radio is written. A failure there is only reported and does not stop the
		/// radio update.
		/// </summary>
		private void PolarRadioKonfigSet(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			if (obPolarRadioConfigurationTS == null)
				return;
			Boolean BoolErgebnis = false;
			UInt32 Channel;
			UInt32 Neztwerkid;
			if (obArgs.UnsignedIntegerGet(out Channel) && obArgs.UnsignedIntegerGet(out Neztwerkid))
				if (obPolarRadioConfigurationTS.IsSupported(RadioMode.IEEE_802_15_4_868))
					{
					IRadioConfigurationTS obRadioConfigurationTS;
					IAsyncResult obAsyncResult;
					if ((obPolarStartupConfiguration != null) && obPolarStartupConfiguration.IsSupported(StartupMode.Nothing))
						{
						try
							{
							obAsyncResult = obPolarStartupConfiguration.BeginSetStartupMode(StartupMode.Nothing, null, null);
							}
						catch (Exception e)
							{
							DoMessageException(e);
							obAsyncResult = null;
							}
						while ((obPolarStartupConfiguration != null) && (obAsyncResult != null) && (obAsyncResult.IsCompleted == false))
							DoMessageLoop();
						if ((obPolarStartupConfiguration != null) && (obAsyncResult != null))
							{
							try
								{
								obPolarStartupConfiguration.EndSetStartupMode(obAsyncResult);
								}
							catch (Exception e)
								{
								DoMessageException(e);
								}
							}
						}
					obRadioConfigurationTS = obPolarRadioConfigurationTS.CreateRadioConfiguration(RadioMode.IEEE_802_15_4_868);
					// Both values are clamped into the range the configuration reports. With a
					// minimum of 1 and a maximum of 10, a channel of 15 becomes 10 and 0 becomes
					// 1. An unsigned value above Int32.MaxValue, such as 4294967295, casts to -1
					// and so becomes the minimum.
					Channel = (UInt32)Math.Max(obRadioConfigurationTS.ChannelMinimum, Math.Min(obRadioConfigurationTS.ChannelMaximum, (Int32)Channel));
					Neztwerkid = (UInt32)Math.Max(obRadioConfigurationTS.NetworkIdMinimum, Math.Min(obRadioConfigurationTS.NetworkIdMaximum, (Int32)Neztwerkid));
					obRadioConfigurationTS.Channel = (Int32)Channel;
					obRadioConfigurationTS.NetworkId = (Int32)Neztwerkid;
					try
						{
						obAsyncResult = obPolarRadioConfigurationTS.BeginSetRadioConfiguration(obRadioConfigurationTS, null, null);
						}
					catch (Exception e)
						{
						DoMessageException(e);
						obAsyncResult = null;
						}
					while ((obPolarRadioConfigurationTS != null) && (obAsyncResult != null) && (obAsyncResult.IsCompleted == false))
						DoMessageLoop();
					if ((obPolarRadioConfigurationTS != null) && (obAsyncResult != null))
						{
						try
							{
							obPolarRadioConfigurationTS.EndSetRadioConfiguration(obAsyncResult);
							// Success is reported only after EndSetRadioConfiguration returns
							// without an exception.
							BoolErgebnis = true;
							}
						catch (Exception e)
							{
							DoMessageException(e);
							}
						}
					}
			obResult.Length(1);
			obResult.BooleanSet(BoolErgebnis);
			}

		/// <summary>
		/// Reports the instrument's features as twelve booleans in a fixed order, which the reader
		/// has to follow. Most of them just test whether PolarSensorInterfacesCreate obtained the
		/// matching interface.
		/// </summary>
		private void PolarSensorInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			if (this.obTreiber == null)
				return;
			if (this.obSensor == null)
				return;

			Boolean BoolGerätemodell = true;
			// Absolute (reflectorless) measurement counts as available when any of the three
			// reflectorless targets was created, even though none of them is made current at
			// creation.
			Boolean BoolAbsolutemessung = (obPolarTargetLaserPointerAdvanced != null) || (obPolarTargetDirectReflexAdvanced != null) || (obPolarTargetDirectReflex != null);

			Boolean BoolNeigungsmesserVorhanden = (obPolarTilt != null);
			Boolean BoolMotorengetriebe = (obPolarServo != null);
			Boolean BoolSuchfunktionen = (obPolarSearch != null);
			Boolean BoolTracking = (obPolarTracking != null);
			Boolean BoolZielbeleuchtung = (obPolarTracklight != null);
			Boolean BoolVideofunktionen = (obPolarVision != null);
			Boolean BoolBildspeicherung = false;
			Boolean BoolStreaming = false;
			Boolean BoolMehrkamerasystem = false;
			Boolean BoolScanner = (obPolarScanner != null);

			// Image storage and streaming are true if at least one camera has an image or a video
			// source, respectively.
			if (obPolarKameraList != null)
				foreach (RALVITECPolarKameraInformation obKamera in obPolarKameraList)
					{
					if (obKamera.obImage != null)
						BoolBildspeicherung = true;
					if (obKamera.obVideo != null)
						BoolStreaming = true;
					}

			// The multi-camera flag also needs streaming, and the driver's license name has to
			// contain the given series text.
			if (BoolStreaming && (this.obTreiber != null) && (this.obTreiber.Information != null) &&
				this.obTreiber.Information.LicenseName.Contains("SXSeries"))
				{
				BoolMehrkamerasystem = true;
				}

			// 1 + 4 + 4 + 3 adds up to 12, one unit for each boolean written below.
			obResult.Length(1 + 4 + 4 + 3);
			obResult.BooleanSet(BoolGerätemodell);
			obResult.BooleanSet(BoolAbsolutemessung);

			obResult.BooleanSet(BoolNeigungsmesserVorhanden);
			obResult.BooleanSet(BoolMotorengetriebe);
			obResult.BooleanSet(BoolSuchfunktionen);
			obResult.BooleanSet(BoolTracking);
			obResult.BooleanSet(BoolZielbeleuchtung);
			obResult.BooleanSet(BoolVideofunktionen);
			obResult.BooleanSet(BoolBildspeicherung);
			obResult.BooleanSet(BoolStreaming);
			obResult.BooleanSet(BoolMehrkamerasystem);
			obResult.BooleanSet(BoolScanner);
			}

		/// <summary>
		/// Writes a leading true and then one record per camera: identifier, display name, three
		/// capability booleans and the type as an unsigned integer. Returns without writing if
		/// PolarSensorInterfacesCreate built no camera list.
		/// </summary>
		private void PolarKameraInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			if (obPolarKameraList == null)
				return;

			// Each record adds both string lengths plus one unit per string and 3 for the
			// booleans, aligns the total to 4 and then adds 4 for the type. For names of 8 and 5
			// characters, Laenge goes from 1 to 19, is aligned and then grows by 4.
			int Laenge = 1;
			foreach (RALVITECPolarKameraInformation obKamera in obPolarKameraList)
				{
				Laenge += obKamera.sBezeichnung.Length + 1 + obKamera.sAnzeigename.Length + 1 + 3; LengthAligment(ref Laenge, 4);
				Laenge += 4;
				}
			obResult.Length(Laenge);

			obResult.BooleanSet(true);

			foreach (RALVITECPolarKameraInformation obKamera in obPolarKameraList)
				{
				obResult.StringSet(obKamera.sBezeichnung);
				obResult.StringSet(obKamera.sAnzeigename);
				obResult.BooleanSet(obKamera.obImage != null);
				// Multi-image capture is reported only when the camera has an image source and its
				// properties include the Bildmenge flag.
				obResult.BooleanSet((obKamera.obImage != null) && ((obKamera.Eigenschaften & RALVITECPolarKameraEigenschaft.Bildmenge) != 0));
				obResult.BooleanSet(obKamera.obVideo != null);
				obResult.UnsignedIntegerSet((uint)obKamera.Typ);
				}
			}

		/// <summary>
		/// Reports whether the current target has a laser pointer and whether it is on. Both values
		/// are false for a prism target or when there is no current target.
		/// </summary>
		private void PolarLaserpointerInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			if (this.obSensor == null)
				return;

			Boolean BoolDrahtmesspunkt = false;
			Boolean BoolLasermesspunkt = false;

			if (obPolarTargetCurrent != null)
				{
				if (obPolarTargetCurrent == obPolarTargetLaserPointerAdvanced)
					{
					try
						{
						// The laser pointer target always has a pointer. It counts as on when its
						// mode is anything other than Distance, the mode set at creation.
						BoolDrahtmesspunkt = true;
						BoolLasermesspunkt = (obPolarTargetLaserPointerAdvanced.OperationMode != LaserPointerOperationMode.Distance);
						}
					catch
						{
						}
					}
				else if (obPolarTargetCurrent == obPolarTargetDirectReflexAdvanced)
					{
					try
						{
						BoolDrahtmesspunkt = obPolarTargetDirectReflexAdvanced.IsLaserSupported;
						BoolLasermesspunkt = obPolarTargetDirectReflexAdvanced.UseLaserPointer;
						}
					catch
						{
						}
					}
				else if (obPolarTargetCurrent == obPolarTargetDirectReflex)
					{
					try
						{
						BoolDrahtmesspunkt = obPolarTargetDirectReflex.IsLaserSupported;
						BoolLasermesspunkt = obPolarTargetDirectReflex.UseLaserPointer;
						}
					catch
						{
						}
					}
				}
			obResult.Length(3);
			obResult.BooleanSet(true);
			obResult.BooleanSet(BoolDrahtmesspunkt);
			obResult.BooleanSet(BoolLasermesspunkt);
			}

		/// <summary>
		/// Track light control counts as active only when the interface exists and the current
		/// target is not one of the three reflectorless targets, which in practice means a prism.
		/// </summary>
		private void PolarTracklightInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			if (this.obSensor == null)
				return;

			Boolean BoolAktiv = false;
			Boolean BoolEin = false;

			if ((obPolarTracklight != null) && (obPolarTargetCurrent != null) && (obPolarTargetCurrent != obPolarTargetLaserPointerAdvanced) &&
				(obPolarTargetCurrent != obPolarTargetDirectReflexAdvanced) && (obPolarTargetCurrent != obPolarTargetDirectReflex))
				{
				try
					{
					BoolAktiv = true;
					// If reading the state throws, the handler still reports active as true and on
					// as false.
					BoolEin = (obPolarTracklight.GetTrackLightState() == TrackLightState.On);
					}
				catch
					{
					}
				}
			obResult.Length(3);
			obResult.BooleanSet(true);
			obResult.BooleanSet(BoolAktiv);
			obResult.BooleanSet(BoolEin);
			}

		/// <summary>
		/// Tracking counts as active when the tracking interface accepts the current target. It
		/// counts as running in both the Normal and the LostLock states, so a briefly lost lock
		/// still reports running.
		/// </summary>
		private void PolarTrackingInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			if (this.obSensor == null)
				return;

			Boolean BoolAktiv = false;
			Boolean BoolLaeuft = false;

			if ((obPolarTracking != null) && (obPolarTargetCurrent != null))
				{
				try
					{
					BoolAktiv = obPolarTracking.IsTargetSupported(obPolarTargetCurrent);
					if (BoolAktiv)
						BoolLaeuft = ((obPolarTracking.TrackingState == TrackingState.Normal) || (obPolarTracking.TrackingState == TrackingState.LostLock));
					}
				catch
					{
					}
				}
			obResult.Length(3);
			obResult.BooleanSet(true);
			obResult.BooleanSet(BoolAktiv);
			obResult.BooleanSet(BoolLaeuft);
			}

		/// <summary>
		/// Asks the instrument for the target it actually has set instead of trusting the cached
		/// one, but only when the current target is an advanced prism. Writes four booleans: a
		/// leading true, then active, autolock on, and locked on target.
		/// </summary>
		private void PolarAutolockInfo(RALVITECMessageBlockRead obArgs, RALVITECMessageBlockWrite obResult)
			{
			if (this.obSensor == null)
				return;

			Boolean BoolAktiv = false;
			Boolean BoolEin = false;
			Boolean BoolTarget = false;

			if ((obPolarTargetCurrent != null) && (obPolarTargetCurrent is IPrismAdvancedTarget) &&
				(this.obPolarTargets != null))
				{
				ITarget obPolarTargetPolar = null;
				IAsyncResult obAsyncResult;
				try
					{
					obAsyncResult = obPolarTargets.BeginGetTarget(null, null);
					}
				catch (Exception e)
					{
					DoMessageException(e);
					obAsyncResult = null;
					}
				while ((obPolarTargets != null) && (obAsyncResult != null) && (obAsyncResult.IsCompleted == false))
					DoMessageLoop();
				if ((obPolarTargets != null) && (obAsyncResult != null))
					{
					try
						{
						obPolarTargetPolar = obPolarTargets.EndGetTarget(obAsyncResult);
						}
					catch (Exception e)
						{
						DoMessageException(e);
						}
					}
				if ((obPolarTargetPolar != null) && (obPolarTargetPolar is IPrismAdvancedTarget))
					{
					try
						{
						IPrismAdvancedTarget obPolarTarget = obPolarTargetPolar as IPrismAdvancedTarget;
						BoolAktiv = true;
						BoolEin = (obPolarTarget.WorkingMode == WorkingMode.Autolock);
						// The lock state is read only when the working mode is Autolock; otherwise
						// BoolTarget stays false.
						if (BoolEin)
							BoolTarget = (obPolarTarget.State == TargetState.OnTargetAndLocked);
						}
					catch
						{
						}
					// The cached autolock flag is updated only when the instrument returned an
					// advanced prism target, even if reading its properties failed, in which case
					// it is set to false.
					oPolarAutolockAktiv = BoolEin;
					}
				}
			obResult.Length(4);
			obResult.BooleanSet(true);
			obResult.BooleanSet(BoolAktiv);
			obResult.BooleanSet(BoolEin);
			obResult.BooleanSet(BoolTarget);
			}
		}
	}
