/*
 * Runs the controller against the local HTTP bridge. Config set from the cloud side must arrive as
 * a message event carrying its version number. A variable write must be posted as a device event
 * and show up in the bridge's log, and a device whose key the bridge does not know must be refused
 * with HTTP 401.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace CaoProvGoogleCloudIoTCore.Tests
{
    public class HttpTests
    {
        [Fact]
        public void ConnectsReceivesTheConfigAndPublishes()
        {
            // A fresh device id per run means the config version starts afresh, so the first
            // SetConfig gives version 2 and the second version 3.
            string device = "h" + Guid.NewGuid().ToString("N");
            // The cloud side sets the device's config, which raises its version to 2.
            SetConfig(device, "speed=3");
            using (CaoManagedProvController controller = new CaoManagedProvController())
            {
                BlockingCollection<string> messages = Bridges.Messages(controller);
                controller.Initialize("c", Bridges.Http(device, "ec_private.pem") + ",encryptionAlgorithm=2");
                string message;
                Assert.True(messages.TryTake(out message, 10000));
                Assert.Equal("2  speed=3", message);

                string text = "hello " + device;
                controller.AddVariable("Value", "messageType=1").Value = text;
                Assert.Contains("event from " + device + ": " + text, File.ReadAllText(Bridges.Key("http-bridge.log")));

                // Connected again, the controller polls again, and a config longer than one chunk comes whole.
                string config = new string('x', 40000);
                SetConfig(device, config);
                // Reconnecting the inner transport makes it fetch the config again, now at version
                // 3.
                controller._cloudIoTCoreController.Disconnect();
                controller._cloudIoTCoreController.Connect();
                Assert.True(messages.TryTake(out message, 10000));
                Assert.Equal("3  " + config, message);
            }
        }

        private static void SetConfig(string device, string config)
        {
            // The bridge takes the config base64-encoded in binaryData, as the Cloud IoT Core
            // modifyCloudToDeviceConfig request does; UploadString sends it as a POST.
            using (WebClient cloud = new WebClient())
            {
                cloud.UploadString(Bridges.HttpBaseUrl + "/projects/p1/locations/r1/registries/g1/devices/" + device + ":modifyCloudToDeviceConfig",
                    "{\"binaryData\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(config)) + "\"}");
            }
        }

        [Fact]
        public void UnregisteredKeyGets401()
        {
            CloudIoTCoreException e = Bridges.Refused(() => new CaoManagedProvController().Initialize("c", Bridges.Http("h401", "other_rsa_private.pem")));
            Assert.Equal(ErrorManager.ErrorCode.HttpConnectionFailed, e.HResult);
            Assert.Equal("Connection failure. Http error code is 401.", e.Message);
        }
    }
}
