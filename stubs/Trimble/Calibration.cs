// Stand-in for the Trimble Precision SDK (TPSDK): the receiver calibrations. A calibration runs its steps one after
// the other in the background; each step is requested (CalibrationStepChanged), waits for Confirm or Cancel, then
// runs and reports its progress; Cancel while it waits or runs ends the calibration with OperationCanceledException.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Trimble.Ssi.Interfaces.Gnss.Calibration;

namespace Trimble.Ssi.Interfaces.Calibration
{
    public enum CalibrationType { TiltSensorCalibration, MagnetometerCalibration, MagnetometerAlignment }

    public enum CalibrationState { Idle, Requested, Running, Completed, Canceled }

    public class CalibrationStateChangedEventArgs : EventArgs
    {
        public CalibrationStateChangedEventArgs(CalibrationState state, int progress)
        {
            State = state;
            Progress = progress;
        }
        public CalibrationState State { get; private set; }
        /// <summary>Percent.</summary>
        public int Progress { get; private set; }
    }

    public class CalibrationStepChangedEventArgs : EventArgs
    {
        public CalibrationStepChangedEventArgs(ICalibrationStep step) { Step = step; }
        public ICalibrationStep Step { get; private set; }
    }

    public interface ICalibrationStep
    {
        event EventHandler<CalibrationStateChangedEventArgs> StateChanged;
        CalibrationState State { get; }
        void Confirm();
        void Cancel();
    }

    public interface ISsiCalibration
    {
        bool HasCalibration(CalibrationType type);
        bool HasCalibration(CalibrationTypeGNSS type);
        T GetCalibration<T>(CalibrationType type);
        T GetCalibration<T>(CalibrationTypeGNSS type);
    }

    public class GnssQualityRequirementForCalibrationException : Exception
    {
        public GnssQualityRequirementForCalibrationException(string message) : base(message) { }
    }

    public class CalibrationStep : ICalibrationStep
    {
        private volatile bool confirmed, canceled;

        public event EventHandler<CalibrationStateChangedEventArgs> StateChanged;

        public CalibrationState State { get; private set; }

        public void Confirm() { confirmed = true; }

        public void Cancel() { canceled = true; }

        internal void Run(Action<ICalibrationStep> requested)
        {
            confirmed = canceled = false;
            State = CalibrationState.Requested;
            requested(this);
            while (!confirmed && !canceled) Thread.Sleep(10);
            for (int progress = 0; !canceled && progress <= 100; progress += 25)
            {
                State = CalibrationState.Running;
                StateChanged?.Invoke(this, new CalibrationStateChangedEventArgs(State, progress));
                Thread.Sleep(100);
            }
            State = canceled ? CalibrationState.Canceled : CalibrationState.Completed;
            if (canceled) throw new OperationCanceledException("Calibration step canceled");
        }
    }

    /// <summary>Steps run in order; the completed action tells the receiver that it is calibrated.</summary>
    public abstract class CalibrationBase
    {
        private readonly List<CalibrationStep> steps = new List<CalibrationStep>();
        private readonly Action completed;

        public event EventHandler<CalibrationStepChangedEventArgs> CalibrationStepChanged;

        protected CalibrationBase(Action completed) { this.completed = completed; }

        protected CalibrationStep NewStep()
        {
            CalibrationStep step = new CalibrationStep();
            steps.Add(step);
            return step;
        }

        public IAsyncResult BeginRunCalibration(AsyncCallback callback)
        {
            Task task = Task.Run(() =>
            {
                foreach (CalibrationStep step in steps)
                {
                    step.Run(s => CalibrationStepChanged?.Invoke(this, new CalibrationStepChangedEventArgs(s)));
                }
                completed();
            });
            if (callback != null) task.ContinueWith(t => callback(t));
            return task;
        }

        public void EndRunCalibration(IAsyncResult result)
        {
            try
            {
                ((Task)result).Wait();
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
        }
    }

    public class TiltSensorCalibration : CalibrationBase
    {
        public TiltSensorCalibration(Action completed) : base(completed) { Step1Calibrate = NewStep(); }
        public ICalibrationStep Step1Calibrate { get; private set; }
    }

    public class MagnetometerCalibration : CalibrationBase
    {
        public MagnetometerCalibration(Action completed) : base(completed) { Step1Rotate3D = NewStep(); }
        public ICalibrationStep Step1Rotate3D { get; private set; }
    }

    public class MagnetometerAlignment : CalibrationBase
    {
        public MagnetometerAlignment(Action completed) : base(completed) { Step1Rotate = NewStep(); }
        public ICalibrationStep Step1Rotate { get; private set; }
    }
}

namespace Trimble.Ssi.Interfaces.Gnss.Calibration
{
    using Trimble.Ssi.Interfaces.Calibration;

    public enum CalibrationTypeGNSS { BiasCalibration }

    public class BiasCalibration : CalibrationBase
    {
        public BiasCalibration(Action completed) : base(completed)
        {
            Step1Init = NewStep();
            Step2GyroCalibration = NewStep();
            Step3FaceDown = NewStep();
            Step4FaceUp = NewStep();
            Step5OnRight = NewStep();
            Step6OnLeft = NewStep();
            Step7UpsideDown = NewStep();
            Step8Upright = NewStep();
            Step9Finish = NewStep();
        }
        public ICalibrationStep Step1Init { get; private set; }
        public ICalibrationStep Step2GyroCalibration { get; private set; }
        public ICalibrationStep Step3FaceDown { get; private set; }
        public ICalibrationStep Step4FaceUp { get; private set; }
        public ICalibrationStep Step5OnRight { get; private set; }
        public ICalibrationStep Step6OnLeft { get; private set; }
        public ICalibrationStep Step7UpsideDown { get; private set; }
        public ICalibrationStep Step8Upright { get; private set; }
        public ICalibrationStep Step9Finish { get; private set; }
    }
}
