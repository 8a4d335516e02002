// Does the CAO engine's part for one controller: connects it, adds a variable, writes values to it,
// reads @SECURITY_PROTOCOLTYPE, prints the messages the controller raises, then releases it.
// Usage: Example "<controller options>" <variable name> "<variable options>" <seconds to wait> [value...]
using System;
using System.Threading;
using CaoProvGoogleCloudIoTCore;
using ORiN2.ManagedCaoProvBase;

namespace Example
{
    internal class Program
    {
        internal static int Main(string[] args)
        {
            // Fewer than four arguments returns 2 before any controller is created.
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: Example \"<controller options>\" <variable name> \"<variable options>\" <seconds to wait> [value...]");
                return 2;
            }
            CaoManagedProvController controller = new CaoManagedProvController();
            // The handler is attached before connecting, so a message raised while the connection
            // starts is printed too.
            controller.OnMessage += (number, time, source, value) =>
                Console.WriteLine("message " + number + " " + time.ToString("s") + " [" + source + "] " + value);
            // Only a failed connect ends the run, with 1; every later step prints its error and
            // the run carries on.
            if (!Try("connect", () => controller.Initialize("Controller", args[0])))
            {
                return 1;
            }
            CaoManagedProvVariableBase variable = null;
            // If AddVariable throws, variable stays null and the write loop below is skipped.
            Try("add variable", () => variable = controller.AddVariable(args[1], args[2]));
            // Values from args[4] onward are written one by one, in order.
            for (int i = 4; i < args.Length && variable != null; i++)
            {
                string value = args[i];
                Try("write " + value, () => variable.Value = value);
            }
            // A fresh system variable is added with empty options and read on each run.
            Try("read @SECURITY_PROTOCOLTYPE", () =>
                Console.WriteLine("@SECURITY_PROTOCOLTYPE = " + controller.AddVariable(CloudIoTCoreDefine.SECURITY_PROTOCOLTYPE, "").Value));
            // The wait, in seconds, lets messages arrive; for example, 5 sleeps 5000 ms.
            Thread.Sleep(int.Parse(args[3]) * 1000);
            // Disposing disconnects through DisposeManagedObjects.
            controller.Dispose();
            Console.WriteLine("released");
            return 0;
        }

        /// <summary>
        /// Returns true if the action ran without throwing; otherwise it prints the exception's
        /// HResult and message.
        /// </summary>
        private static bool Try(string what, Action action)
        {
            try
            {
                action();
                Console.WriteLine(what + ": ok");
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(what + ": error " + e.HResult + " " + e.Message);
                return false;
            }
        }
    }
}
