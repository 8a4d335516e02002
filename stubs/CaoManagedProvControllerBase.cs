// Stand-in for the CAO engine's provider base library (ORiN2.ManagedCaoProvBase): the engine is a
// Windows COM host that cannot be had here, so this holds only the calls through which the engine
// drives a controller.
using System;

namespace ORiN2.ManagedCaoProvBase
{
    public delegate void CaoMessageEventHandler(int number, DateTime time, string source, object value);

    public abstract class CaoManagedProvControllerBase : CaoManagedProvBase
    {
        /// <summary>
        /// Raised for the client with each message the controller hands on.
        /// </summary>
        public event CaoMessageEventHandler OnMessage;

        /// <summary>
        /// The engine's call when a client connects a controller.
        /// </summary>
        public void Initialize(string bstrName, string bstrOption)
        {
            Name = bstrName;
            FinalInitialize(bstrName, bstrOption);
        }

        protected abstract void FinalInitialize(string bstrName, string bstrOption);

        /// <summary>
        /// The engine's call when a client adds a variable to the controller.
        /// </summary>
        public abstract CaoManagedProvVariableBase AddVariable(string bstrName, string bstrOption);

        protected void RaiseMessage(int number, DateTime time, string source, object value)
        {
            CaoMessageEventHandler handler = OnMessage;
            if (handler != null)
            {
                handler(number, time, source, value);
            }
        }
    }
}
