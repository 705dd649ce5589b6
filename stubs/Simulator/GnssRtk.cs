// The simulated instrument: the GNSS receiver's RTK part (option codes, RTK survey over its internal modem or its NTRIP
// client, RTK initialisation). The modem and the caster belong to the simulated instrument: nothing goes on a network.
// Scene lines:
//   rtk STATION FIXEPOCHS   (reference station id of the corrections; epochs reported as Float after a start or reset)
//   modem PIN NUMBER        (the SIM's PIN and the dial-in number of the base that answers)
//   caster HOST PORT USER PASSWORD MOUNTPOINT...   (the NTRIP caster and the mount points it offers)
using System;
using System.Linq;
using System.Threading;
using Trimble.Ssi;
using Trimble.Ssi.Connection;
using Trimble.Ssi.Interfaces.Gnss;
using Trimble.Ssi.Interfaces.Gnss.Rtk;
using Trimble.Ssi.Interfaces.Gnss.RtkInitialization;

namespace Simulator
{
    public partial class SimulatorSensor
    {
        /// <summary>Option codes "NAME,On" / "NAME,Off" switch a receiver option.</summary>
        private class OptionCode : ISsiOptionCode
        {
            private readonly Receiver receiver;

            public OptionCode(Receiver receiver) { this.receiver = receiver; }

            /// <summary>
            /// The callback and state are ignored in this stub, so no callback ever runs. In the
            /// .NET Begin/End pattern, a Begin method calls the callback when the operation
            /// completes and hands state back as AsyncState. Every Begin method in this file drops
            /// both in the same way.
            /// </summary>
            public IAsyncResult BeginInstallOptionCode(string optionCode, AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    string[] words = optionCode.Split(',');
                    if (words.Length != 2 || (words[1] != "On" && words[1] != "Off")) throw new SensorException("Invalid option code " + optionCode + ".");
                    lock (receiver.Options)
                    {
                        if (words[1] == "On") receiver.Options.Add(words[0]);
                        else receiver.Options.Remove(words[0]);
                    }
                });
            }

            public void EndInstallOptionCode(IAsyncResult result) { Async.End(result); }
        }

        private class RtkInitialization : ISsiRtkInitialization
        {
            private readonly Receiver receiver;

            public RtkInitialization(Receiver receiver) { this.receiver = receiver; }

            public IAsyncResult BeginReset(AsyncCallback callback, object state) { return Async.Run(200, () => receiver.Survey.Reset()); }
            public void EndReset(IAsyncResult result) { Async.End(result); }
        }

        private class Link : ILinkParameterInternalModemSettings, ILinkParameterInternalInternetSettings
        {
            public LinkParameterType Type { get; set; }
            public string Pin { get; set; }
            public string APN { get; set; }
            public string User { get; set; }
            public string Password { get; set; }
        }

        private class GsmSource : ICorrectionDataSourceGSMInternalSettings
        {
            public event EventHandler<DialInStatusChangedEventArgs> DialInStatusChanged;
            public CorrectionDataSourceType Type { get { return CorrectionDataSourceType.GprsDataCall; } }
            public CorrectionDataFormat DataFormat { get; set; }
            public string DialInitCommand { get; set; }
            public string DialCommand { get; set; }
            public string DialInNumber { get; set; }
            public void Report(GSMModemDialStatus status) { DialInStatusChanged?.Invoke(this, new DialInStatusChangedEventArgs(status)); }
        }

        private class NtripSource : ICorrectionDataSourceNTRIPSettings
        {
            public event EventHandler<NtripConnectionStatusChangedEventArgs> ConnectionStatusChanged;
            public CorrectionDataSourceType Type { get { return CorrectionDataSourceType.Ntrip; } }
            public CorrectionDataFormat DataFormat { get; set; }
            public string ServerAddress { get; set; }
            public int ServerPort { get; set; }
            public string MountPoint { get; set; }
            public string User { get; set; }
            public string Password { get; set; }
            public void Report(GPRSNtripStartStatus status) { ConnectionStatusChanged?.Invoke(this, new NtripConnectionStatusChangedEventArgs(status)); }
        }

        /// <summary>The survey: dials the base or logs into the caster step by step, then receives corrections.</summary>
        private class RtkSurvey : ISsiRtkSurvey
        {
            private readonly Receiver receiver;
            private readonly CancelFlag cancel = new CancelFlag();
            private GsmSource dialed;
            private int sinceFix;

            public event EventHandler<ReferenceStationUpdateEventArgs> ReferenceStationUpdated;
            public event EventHandler<SurveyStateChangedEventArgs> SurveyStateChanged;

            public RtkSurvey(Receiver receiver) { this.receiver = receiver; }

            public volatile bool Active;

            /// <summary>True while the receiver has no fix yet (counts the epochs since the start or reset).</summary>
            public bool Fixing()
            {
                return sinceFix++ < receiver.Sensor.Scene.Number("rtk", 1, 0);
            }

            public void Reset() { sinceFix = 0; }

            public ILinkParameter CreateLinkParameter(LinkParameterType type) { return new Link { Type = type }; }

            public ICorrectionDataSource CreateCorrectionDataSource(CorrectionDataSourceType type)
            {
                return type == CorrectionDataSourceType.Ntrip ? (ICorrectionDataSource)new NtripSource() : new GsmSource();
            }

            /// <summary>Waits a moment (ends when canceled), then reports the status.</summary>
            private void Step(Action report)
            {
                for (int waited = 0; waited < 80; waited += 10)
                {
                    if (cancel.Canceled) throw new Trimble.Ssi.OperationCanceledException("RTK start canceled");
                    Thread.Sleep(10);
                }
                report();
            }

            private void CheckPin(Link link)
            {
                if (link.Pin != receiver.Sensor.Scene.Text("modem", 0, null)) throw new SensorException("The SIM card refuses the PIN.");
            }

            public IAsyncResult BeginStartSurvey(SurveySettings settings, AsyncCallback callback, object state)
            {
                return Async.Run(0, () =>
                {
                    Link link = settings.LinkParameter as Link;
                    GsmSource gsm = settings.CorrectionDataSource as GsmSource;
                    NtripSource ntrip = settings.CorrectionDataSource as NtripSource;
                    if (Active) throw new SensorBusyException("The survey runs already.");
                    if (link == null || (gsm == null) == (link.Type == LinkParameterType.InternalGsm) || (gsm == null && ntrip == null))
                        throw new NotSupportedModeException("No correction source for this link.");
                    if (gsm != null)
                    {
                        Step(() => gsm.Report(GSMModemDialStatus.Preparing));
                        Step(() => gsm.Report(GSMModemDialStatus.InitializingGsm));
                        Step(() => gsm.Report(GSMModemDialStatus.CheckingPin));
                        CheckPin(link);
                        Step(() => gsm.Report(GSMModemDialStatus.CheckingForGsmNetworkFinished));
                        Step(() => gsm.Report(GSMModemDialStatus.DialingIn));
                        if (gsm.DialInNumber != receiver.Sensor.Scene.Text("modem", 1, null))
                            throw new ConnectionException("No base station answers at " + gsm.DialInNumber + ".");
                        Step(() => gsm.Report(GSMModemDialStatus.DialInSucceeded));
                        dialed = gsm;
                    }
                    else
                    {
                        string[] caster = receiver.Sensor.Scene.Line("caster") ?? new string[0];
                        Step(() => ntrip.Report(GPRSNtripStartStatus.Preparing));
                        if (link.Type == LinkParameterType.InternalLan)
                        {
                            Step(() => ntrip.Report(GPRSNtripStartStatus.CheckingPin));
                            CheckPin(link);
                        }
                        Step(() => ntrip.Report(GPRSNtripStartStatus.InitializingNtrip));
                        Step(() => ntrip.Report(GPRSNtripStartStatus.StartingNtrip));
                        if (caster.Length < 4 || ntrip.ServerAddress != caster[0] || ntrip.ServerPort.ToString() != caster[1])
                            throw new NTRIPSetupException("No caster at " + ntrip.ServerAddress + ":" + ntrip.ServerPort + ".") { HasSetupFailed = true };
                        if (ntrip.User != caster[2] || ntrip.Password != caster[3])
                            throw new NTRIPSetupException("The caster refuses the login.") { IsAuthorizationFaulty = true };
                        Step(() => ntrip.Report(GPRSNtripStartStatus.DetermineMountpointNumber));
                        Step(() => ntrip.Report(GPRSNtripStartStatus.DetermineMountpointTable));
                        if (!caster.Skip(4).Contains(ntrip.MountPoint))
                            throw new NTRIPSetupException("Unknown mount point " + ntrip.MountPoint + ".") { IsMountpointWrong = true };
                        Step(() => ntrip.Report(GPRSNtripStartStatus.WaitingForCorrection));
                        Step(() => ntrip.Report(GPRSNtripStartStatus.NtripRunning));
                    }
                    sinceFix = 0;
                    Active = true;
                    SurveyStateChanged?.Invoke(this, new SurveyStateChangedEventArgs(SurveyState.Active));
                    ReferenceStationUpdated?.Invoke(this, new ReferenceStationUpdateEventArgs(new ReferenceStation((int)receiver.Sensor.Scene.Number("rtk", 0, 0))));
                }, cancel);
            }

            public void EndStartSurvey(IAsyncResult result) { Async.End(result); }

            public void CancelStartSurvey() { cancel.Canceled = true; }

            public IAsyncResult BeginEndSurvey(AsyncCallback callback, object state)
            {
                return Async.Run(100, () =>
                {
                    if (!Active) return;
                    Active = false;
                    if (dialed != null) dialed.Report(GSMModemDialStatus.Hangup);
                    dialed = null;
                    SurveyStateChanged?.Invoke(this, new SurveyStateChangedEventArgs(SurveyState.Idle));
                });
            }

            public void EndEndSurvey(IAsyncResult result) { Async.End(result); }
        }
    }
}
