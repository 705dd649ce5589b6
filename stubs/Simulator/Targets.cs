// The simulated instrument: its targets (prism kinds, direct-reflex kinds, targets with ids) and the target in use.
// Scene lines: "target TYPE [ID ...]" (a target type the instrument supports, by its TargetType name, with the ids an
// id target accepts; without such lines: Prism, PrismAdvanced, DirectReflexAdvanced), "directreflex MIN MAX [laser]"
// (the limits of the direct-reflex search range in metres, and the word laser when it has a laser pointer).
using System;
using System.Collections.Generic;
using System.Linq;
using Trimble.Ssi.Interfaces.TotalStation.Targets;

namespace Simulator
{
    internal partial class Station
    {
        /// <summary>The target in use, null before one is set.</summary>
        public volatile ITarget Target;

        /// <summary>True when the target measures the surface along the line of sight rather than the prism.</summary>
        public static bool IsDirectReflex(ITarget target)
        {
            // Holds the target in use for the station. Targets maps each type from the "target"
            // lines to the ids it accepts, with three prism and direct-reflex types when there are
            // no such lines, and CreateTarget builds one class per type. Direct-reflex kinds take
            // the laser word and the range limits from the "directreflex" line, with limits of 1
            // and 1000 when it is missing. BeginSetTarget stores the target and raises
            // TargetChanged with the sensor as sender. OnTarget, and with it PrismAdvanced.State,
            // need a prism kind in use and the current telescope angles to pass Sensor.PrismNear
            // within Tolerance.
            return target is IDirectReflexTarget || target is ILaserPointerAdvancedTarget;
        }

        /// <summary>True when the telescope points at the prism and the target in use is a prism kind.</summary>
        public bool OnTarget
        {
            get { return Target != null && !IsDirectReflex(Target) && Sensor.PrismNear(Sensor.Hz, Sensor.V, Tolerance); }
        }

        private class Targets : ISsiTargets
        {
            private readonly Station station;
            private readonly Dictionary<TargetType, int[]> types = new Dictionary<TargetType, int[]>();

            public event EventHandler<TargetChangedEventArgs> TargetChanged;

            public Targets(Station station)
            {
                this.station = station;
                List<string[]> lines = station.Sensor.Scene.All("target");
                if (lines.Count == 0) lines = new[] { "Prism", "PrismAdvanced", "DirectReflexAdvanced" }.Select(w => new[] { w }).ToList();
                foreach (string[] line in lines)
                    types[(TargetType)Enum.Parse(typeof(TargetType), line[0], true)] = line.Skip(1).Select(int.Parse).ToArray();
            }

            public IEnumerable<TargetType> ListSupportedTargetTypes() { return types.Keys.ToList(); }

            public bool IsSupported(TargetType type) { return types.ContainsKey(type); }

            public ITarget CreateTarget(TargetType type)
            {
                if (!IsSupported(type)) throw new TargetNotSupportedException("The instrument has no target " + type + ".");
                Scene scene = station.Sensor.Scene;
                bool laser = scene.Text("directreflex", 2, "") == "laser";
                switch (type)
                {
                    case TargetType.PrismAdvanced: return new PrismAdvanced(station);
                    case TargetType.LaserPointerAdvanced: return new LaserPointer();
                    case TargetType.DirectReflex: return new DirectReflex(type, laser);
                    case TargetType.DirectReflexAdvanced:
                        return new DirectReflexAdvanced(type, laser, scene.Number("directreflex", 0, 1), scene.Number("directreflex", 1, 1000));
                    case TargetType.PrismId:
                    case TargetType.TrimbleMultiTrack:
                    case TargetType.Trimble360:
                    case TargetType.TrimbleActiveTrack360: return new IdTarget(type, types[type]);
                    default: return new Prism(type);
                }
            }

            public IAsyncResult BeginSetTarget(ITarget target, AsyncCallback callback, object state)
            {
                return Async.Run(50, () =>
                {
                    if (!IsSupported(target.Type)) throw new TargetNotSupportedException("The instrument has no target " + target.Type + ".");
                    station.Target = target;
                    Changed();
                });
            }

            public void EndSetTarget(IAsyncResult result) { Async.End(result); }

            public IAsyncResult BeginGetTarget(AsyncCallback callback, object state)
            {
                return Async.Run(20, () =>
                {
                    if (station.Target == null) throw new NoTargetConfiguredException("No target is set.");
                    return (object)station.Target;
                });
            }

            public ITarget EndGetTarget(IAsyncResult result) { return Async.End<ITarget>(result); }

            /// <summary>Reports the target in use (its settings or its lock changed).</summary>
            public void Changed()
            {
                TargetChanged?.Invoke(station.Sensor, new TargetChangedEventArgs(station.Target));
            }
        }

        private class Prism : IPrismTarget
        {
            public Prism(TargetType type) { Type = type; }
            public TargetType Type { get; private set; }
        }

        private class PrismAdvanced : Prism, IPrismAdvancedTarget
        {
            private readonly Station station;
            public PrismAdvanced(Station station) : base(TargetType.PrismAdvanced) { this.station = station; }

            public IEnumerable<WorkingMode> ListSupportedWorkingModes()
            {
                return new[] { WorkingMode.FIXED_MODE, WorkingMode.SEARCH_MODE, WorkingMode.AUTO_LOCK_MODE };
            }

            public WorkingMode WorkingMode { get; set; }

            /// <summary>On target while it is the target in use and the telescope points at the prism.</summary>
            public TargetState State
            {
                get { return station.Target == this && station.OnTarget ? TargetState.OnTargetAndLocked : TargetState.NoTarget; }
            }
        }

        private class IdTarget : Prism, IPrismIdTarget, ITrimbleMultiTrackTarget, ITrimble360Target, ITrimbleActiveTrack360Target
        {
            private readonly int[] ids;
            public IdTarget(TargetType type, int[] ids) : base(type) { this.ids = ids; }

            public IEnumerable<int> ListSupportedTargetIds() { return ids; }
            public int TargetId { get; set; }

            IEnumerable<TrimbleMultiTrackCheckIdMode> ITrimbleMultiTrackTarget.ListSupportedCheckIdModes()
            {
                return (TrimbleMultiTrackCheckIdMode[])Enum.GetValues(typeof(TrimbleMultiTrackCheckIdMode));
            }

            TrimbleMultiTrackCheckIdMode ITrimbleMultiTrackTarget.CheckIdMode { get; set; }

            IEnumerable<Trimble360CheckIdMode> ITrimble360Target.ListSupportedCheckIdModes()
            {
                return (Trimble360CheckIdMode[])Enum.GetValues(typeof(Trimble360CheckIdMode));
            }

            Trimble360CheckIdMode ITrimble360Target.CheckIdMode { get; set; }
        }

        private class LaserPointer : ILaserPointerAdvancedTarget
        {
            public TargetType Type { get { return TargetType.LaserPointerAdvanced; } }
            public LaserPointerOperationMode OperationMode { get; set; }
        }

        private class DirectReflex : IDirectReflexTarget
        {
            public DirectReflex(TargetType type, bool laser) { Type = type; IsLaserSupported = laser; }
            public TargetType Type { get; private set; }
            public bool IsLaserSupported { get; private set; }
            public bool UseLaserPointer { get; set; }
        }

        private class DirectReflexAdvanced : DirectReflex, IDirectReflexAdvancedTarget
        {
            public DirectReflexAdvanced(TargetType type, bool laser, double min, double max) : base(type, laser)
            {
                DRSearchRangeMin = DRSearchRangeMinLimit = min;
                DRSearchRangeMax = DRSearchRangeMaxLimit = max;
            }

            public double DRSearchRangeMin { get; set; }
            public double DRSearchRangeMax { get; set; }
            public double DRSearchRangeMinLimit { get; private set; }
            public double DRSearchRangeMaxLimit { get; private set; }
            public bool UseWeakSignal { get; set; }
        }
    }
}
