using System;

namespace SignsCommon
{
    /// <summary>
    /// This class allows us in code to tell this class when to construct and dispose
    /// without the using structure imposing its wills.
    /// </summary>
    public class ExplicitLifeCycle : IDisposable
    {
        /// <summary>
        /// Runs the construction action immediately and the disposal action on Dispose, so a using
        /// block brackets a setup and teardown pair.
        /// </summary>
        private Action OnDisposal;

        public ExplicitLifeCycle(Action onConstruction, Action onDisposal)
        {
            // this special LifeCycle class doesnt construct anything but it WILL 
            // call the function sent in from the using
            OnDisposal = onDisposal;

            // If this action throws, no object is returned, so the disposal action never runs.
            onConstruction.Invoke();
            
        }

        /// <summary>
        /// Each call runs the disposal action again, because there is no guard against a second
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            // this will be called at the end of our function scope 
            // if in a using.
            OnDisposal.Invoke();
        }
    }
}
