/*
 * Checks that the installer's Commit writes the COM LocalServer32 path and the ProgID's CLSID
 * under HKEY_CLASSES_ROOT. It also checks that Uninstall removes both keys and that Rollback
 * removes the server key.
 */
using System.Collections;
using Microsoft.Win32;
using Xunit;

namespace CaoProvGoogleCloudIoTCore.Tests
{
    public class RegisterTests
    {
        private const string ServerKey = "CLSID\\{BB5A3017-5B49-4DC8-95EF-F14BC1F0B4DF}\\LocalServer32";
        private const string ProgIdKey = "CaoProvGoogleCloudIoTCore.CaoManagedProvController\\CLSID";

        private static string Read(string key)
        {
            using (RegistryKey opened = Registry.ClassesRoot.OpenSubKey(key))
            {
                // GetValue("") reads the key's default value, and a missing key gives null.
                return opened == null ? null : (string)opened.GetValue("");
            }
        }

        [Fact]
        public void CommitRegistersAndUninstallOrRollbackUnregisters()
        {
            ProviderInstaller installer = new ProviderInstaller();
            installer.Commit(new Hashtable());
            Assert.Equal(typeof(CaoManagedProvController).Assembly.Location, Read(ServerKey));
            Assert.Equal("{BB5A3017-5B49-4DC8-95EF-F14BC1F0B4DF}", Read(ProgIdKey));

            installer.Uninstall(new Hashtable());
            Assert.Null(Read(ServerKey));
            Assert.Null(Read(ProgIdKey));

            installer.Commit(new Hashtable());
            installer.Rollback(new Hashtable());
            Assert.Null(Read(ServerKey));
            // A final Uninstall after Rollback removes both keys, so none remain once the test
            // ends.
            installer.Uninstall(new Hashtable());
        }
    }
}
