// Stand-in for the CAO engine's provider base library (ORiN2.ManagedCaoProvBase): the engine is a
// Windows COM host that cannot be had here, so this holds only what the provider calls.
using System;

namespace ORiN2.ManagedCaoProvBase
{
    public abstract class CaoManagedProvBase : IDisposable
    {
        public string Name { get; protected set; }

        public CaoManagedProvBase Parent { get; protected set; }

        protected virtual void DisposeManagedObjects()
        {
        }

        protected virtual void DisposeUnmanagedObjects()
        {
        }

        /// <summary>
        /// Called by the engine when the client releases the object.
        /// </summary>
        public void Dispose()
        {
            DisposeManagedObjects();
            DisposeUnmanagedObjects();
        }
    }
}
