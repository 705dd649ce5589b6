// The simulated instrument: the observations of one measurement or epoch, found by their interface.
using System.Collections.Generic;
using System.Linq;
using Trimble.Ssi.Interfaces;
using Trimble.Ssi.Interfaces.Gnss.Positioning;

namespace Simulator
{
    public class Observations : IObservationContainer
    {
        private readonly List<object> items = new List<object>();

        public Observations Add(object observation)
        {
            items.Add(observation);
            return this;
        }

        public bool HasObservation<T>() { return items.OfType<T>().Any(); }
        public T GetObservation<T>() { return items.OfType<T>().First(); }
        /// <summary>
        /// The type argument is ignored in this stub, and the first observation of interface T
        /// answers, whereas the SSI container selects the observation of that ObservationType.
        /// </summary>
        public bool HasObservation<T>(ObservationType type) { return HasObservation<T>(); }
        public T GetObservation<T>(ObservationType type) { return GetObservation<T>(); }
    }
}
