/*
 * Runs the provider as an out-of-process COM server, and its installer actions register or
 * unregister the controller class.
 */
using ORiN2.ManagedCaoProvBase;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;

namespace CaoProvGoogleCloudIoTCore
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProviderInstaller : System.Configuration.Install.Installer
    {
        public override void Commit(System.Collections.IDictionary stateSaver)
        {
            // Registration happens when the install commits, and both rollback and uninstall
            // remove it.
            CaoManagedProvController.RegisterFunction(typeof(CaoManagedProvController));
        }

        public override void Rollback(System.Collections.IDictionary savedState)
        {
            CaoManagedProvController.UnregisterFunction(typeof(CaoManagedProvController));
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            CaoManagedProvController.UnregisterFunction(typeof(CaoManagedProvController));
        }
    }

    internal class Program
    {
        internal static void Main(string[] args)
        {
            // Initialize must come before Run, which then serves COM requests for the controller
            // class.
            ExeCOMServer.Initialize(typeof(CaoManagedProvController));
            ExeCOMServer.Instance.Run();
        }
    }
}
