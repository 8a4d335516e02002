/*
 * Runs the controller against the local MQTT bridge over TLS. Values written to variables must
 * appear on the device's events or state topic, read back with mosquitto_sub, and a command sent
 * with mosquitto_pub must arrive as a message event. Another test forces a reconnect before each
 * send through an immediate token expiry, and a third expects a broker signed by another CA to be
 * refused.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using ORiN2.ManagedCaoProvBase;
using Xunit;

namespace CaoProvGoogleCloudIoTCore.Tests
{
    public class MqttTests
    {
        [Fact]
        public void ConnectsPublishesAndReceives()
        {
            string device = "m" + Guid.NewGuid().ToString("N");
            using (CaoManagedProvController controller = new CaoManagedProvController())
            {
                BlockingCollection<string> messages = Bridges.Messages(controller);
                controller.Initialize("c", Bridges.Mqtt(device) + ",qos=1");

                // Events and state are published retained, so a later subscriber still gets them.
                controller.AddVariable("Value", "messageType=1").Value = "hello";
                // -C 1 -W 10 -v makes mosquitto_sub take one message, give up after 10 seconds,
                // and print the topic before the payload.
                Assert.Equal("/devices/" + device + "/events hello", Bridges.Mosquitto("mosquitto_sub", "-t /devices/" + device + "/events -C 1 -W 10 -v"));
                controller.AddVariable("Value", "messageType=2").Value = 42;
                Assert.Equal("/devices/" + device + "/state 42", Bridges.Mosquitto("mosquitto_sub", "-t /devices/" + device + "/state -C 1 -W 10 -v"));

                Bridges.Mosquitto("mosquitto_pub", "-t /devices/" + device + "/commands/x -m reboot");
                string message;
                Assert.True(messages.TryTake(out message, 10000));
                Assert.Equal("1 /devices/" + device + "/commands/x reboot", message);
            }
        }

        [Fact]
        public void ReconnectsForASendAfterTheTokenAgedOut()
        {
            string device = "m" + Guid.NewGuid().ToString("N");
            // A temporary copy of the key can be deleted later without touching the shared key
            // file.
            string key = Path.GetTempFileName();
            File.Copy(Bridges.Key("rsa_private.pem"), key, true);
            using (CaoManagedProvController controller = new CaoManagedProvController())
            {
                // With jwtExpire=0 the token is out of date at every send.
                controller.Initialize("c", Bridges.Mqtt(device, "ca.crt", key) + ",jwtExpire=0");
                CaoManagedProvVariableBase variable = controller.AddVariable("Value", "");
                variable.Value = "again";
                Assert.Equal("/devices/" + device + "/events again", Bridges.Mosquitto("mosquitto_sub", "-t /devices/" + device + "/events -C 1 -W 10 -v"));

                // A reconnect that fails, here for want of the key, is reported as the provider's error.
                File.Delete(key);
                Bridges.Refused(() => variable.Value = "lost");
            }
        }

        [Fact]
        public void BrokerNotSignedByTheCaIsRefused()
        {
            // other_ca.crt did not sign the bridge's certificate, so the TLS check fails and the
            // controller reports ConnectionFailure.
            CloudIoTCoreException e = Bridges.Refused(() => new CaoManagedProvController().Initialize("c", Bridges.Mqtt("refused", "other_ca.crt")));
            Assert.Equal(ErrorManager.ErrorCode.ConnectionFailure, e.HResult);
        }
    }
}
