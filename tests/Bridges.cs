/*
 * Helpers the tests share to reach local bridges. It finds the .keys folder by walking up from the
 * test binaries and builds controller option strings for MQTT (protocol=1) and HTTP (protocol=2)
 * devices with fixed project, region and registry ids. It also runs mosquitto command-line clients
 * against the TLS listener on port 8883, collects controller events in a blocking queue, and
 * asserts that an action throws CloudIoTCoreException.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using CaoProvGoogleCloudIoTCore;

namespace CaoProvGoogleCloudIoTCore.Tests
{
    /// <summary>
    /// Reaches the stand-in bridges that stubs/start-bridges.sh started, with the keys it made.
    /// </summary>
    internal static class Bridges
    {
        internal const string HttpBaseUrl = "http://127.0.0.1:18080/v1";

        internal static readonly string Keys = FindKeys(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Goes up one directory per call until a .keys folder exists; TrimEnd('/') makes
        /// GetDirectoryName return the parent rather than the same folder for a path ending in a
        /// slash. If no ancestor has .keys, the directory becomes null and Path.Combine throws.
        /// </summary>
        private static string FindKeys(string dir)
        {
            string keys = Path.Combine(dir, ".keys");
            return Directory.Exists(keys) ? keys : FindKeys(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        internal static string Key(string file)
        {
            return Path.Combine(Keys, file);
        }

        internal static string Device(string protocol, string deviceId, string privateKeyFile)
        {
            return "protocol=" + protocol + ",projectId=p1,cloudRegion=r1,registryId=g1,deviceId=" + deviceId + ",privateKeyFile=" + Key(privateKeyFile);
        }

        internal static string Mqtt(string deviceId, string ca = "ca.crt", string privateKeyFile = "rsa_private.pem")
        {
            return Device("1", deviceId, privateKeyFile) + ",caCertificates=" + Key(ca) + ",mqttBridgeHostname=localhost,mqttBridgePort=8883";
        }

        internal static string Http(string deviceId, string privateKeyFile = "rsa_private.pem")
        {
            return Device("2", deviceId, privateKeyFile) + ",baseURL=" + HttpBaseUrl;
        }

        /// <summary>
        /// Runs a mosquitto client against the TLS listener and returns what it printed.
        /// </summary>
        internal static string Mosquitto(string command, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(command, "--cafile " + Key("ca.crt") + " -h localhost -p 8883 " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from stalling on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        internal static BlockingCollection<string> Messages(CaoManagedProvController controller)
        {
            BlockingCollection<string> messages = new BlockingCollection<string>();
            // Each event becomes number, source and value joined by single spaces, so an empty
            // source leaves two spaces together, as the HTTP config test expects.
            controller.OnMessage += (number, time, source, value) => messages.Add(number + " " + source + " " + value);
            return messages;
        }

        internal static CloudIoTCoreException Refused(Action action)
        {
            return Xunit.Assert.Throws<CloudIoTCoreException>(action);
        }
    }
}
