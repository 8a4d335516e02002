// Stand-in for the CAO engine's provider base library (ORiN2.ManagedCaoProvBase): there is no COM
// here, so the server only names the class it serves and runs until its standard input closes or it
// is stopped.
using System;

namespace ORiN2.ManagedCaoProvBase
{
    public class ExeCOMServer
    {
        private readonly Type _servedType;

        public static ExeCOMServer Instance { get; private set; }

        private ExeCOMServer(Type servedType)
        {
            _servedType = servedType;
        }

        public static void Initialize(Type servedType)
        {
            Instance = new ExeCOMServer(servedType);
        }

        public void Run()
        {
            Console.WriteLine("Serving " + _servedType.FullName + "; close standard input to stop.");
            Console.In.ReadToEnd();
        }
    }
}
