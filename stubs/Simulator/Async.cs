// The simulated instrument: what the plug-in waits for (Begin... / End...) runs briefly on a background task;
// streams come from a background timer.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Simulator
{
    /// <summary>Set by a Cancel... call; the running operation then ends with OperationCanceledException.</summary>
    public class CancelFlag
    {
        public volatile bool Canceled;
    }

    public static class Async
    {
        /// <summary>Waits the given time (cancelable), then does the work on a background task.</summary>
        public static IAsyncResult Run(int milliseconds, Func<object> work, CancelFlag cancel = null)
        {
            if (cancel != null) cancel.Canceled = false;
            return Task.Run(() =>
            {
                for (int waited = 0; waited < milliseconds; waited += 10)
                {
                    if (cancel != null && cancel.Canceled) throw new Trimble.Ssi.OperationCanceledException("Canceled");
                    Thread.Sleep(10);
                }
                if (cancel != null && cancel.Canceled) throw new Trimble.Ssi.OperationCanceledException("Canceled");
                return work();
            });
        }

        public static IAsyncResult Run(int milliseconds, Action work, CancelFlag cancel = null)
        {
            return Run(milliseconds, () => { work(); return null; }, cancel);
        }

        public static T End<T>(IAsyncResult result)
        {
            try
            {
                return (T)((Task<object>)result).Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
        }

        public static void End(IAsyncResult result)
        {
            End<object>(result);
        }
    }

    /// <summary>Calls the action every period while it runs.</summary>
    public class Ticker : IDisposable
    {
        private readonly Timer timer;
        private readonly object gate = new object();

        public Ticker(int milliseconds, Action action)
        {
            timer = new Timer(_ =>
            {
                if (!Monitor.TryEnter(gate)) return;
                try { action(); }
                catch { }
                finally { Monitor.Exit(gate); }
            }, null, milliseconds, milliseconds);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
