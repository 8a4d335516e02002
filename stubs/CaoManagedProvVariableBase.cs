// Stand-in for the CAO engine's provider base library (ORiN2.ManagedCaoProvBase): the engine is a
// Windows COM host that cannot be had here, so this holds only what the provider calls.
namespace ORiN2.ManagedCaoProvBase
{
    public abstract class CaoManagedProvVariableBase : CaoManagedProvBase
    {
        /// <summary>
        /// Sets the name and the parent, then lets the variable initialise itself.
        /// </summary>
        public void Initialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            Name = bstrName;
            Parent = parent;
            FinalInitialize(bstrName, bstrOption, parent);
        }

        protected abstract void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent);

        public abstract int Attribute { get; }

        public abstract string Help { get; }

        public abstract int Microsecond { get; }

        public abstract object Value { get; set; }
    }
}
