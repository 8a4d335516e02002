/*
 * Checks the controller's option validation. Each bad option string in the table must make
 * Initialize throw a CloudIoTCoreException whose HResult is the matching ErrorManager code, and
 * one message is checked word for word. A second test checks a variable option error, the
 * NotImplementedException for an unknown system variable name, and the value of
 * @security_protocoltype.
 */
using System;
using System.Net;
using Xunit;
using E = CaoProvGoogleCloudIoTCore.ErrorManager.ErrorCode;

namespace CaoProvGoogleCloudIoTCore.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void BadControllerOptionsAreRefusedWithTheirOwnCode()
        {
            string mqtt = Bridges.Mqtt("checks");
            string http = Bridges.Http("checks");
            // Each case either deletes one required option from a valid string or appends a bad
            // value for one already present. The appended cases rely on the later value of a
            // repeated key winning.
            object[][] cases =
            {
                new object[] { mqtt.Replace("projectId=p1", ""), E.ProjectIdNull },
                new object[] { mqtt.Replace("cloudRegion=r1", ""), E.CloudRegionNull },
                new object[] { mqtt.Replace("registryId=g1", ""), E.registryIdNull },
                new object[] { mqtt.Replace("deviceId=checks", ""), E.DeviceIdNull },
                new object[] { mqtt + ",privateKeyFile=", E.PrivateKeyFileNull },
                new object[] { mqtt + ",privateKeyFile=" + Bridges.Key("absent.pem"), E.PrivateKeyFileNotExist },
                new object[] { mqtt + ",protocol=3", E.ProtocolIncorrect },
                new object[] { mqtt + ",encryptionAlgorithm=3", E.EncryptionAlgorithmIncorrect },
                new object[] { mqtt + ",caCertificates=", E.CaCertNull },
                new object[] { mqtt + ",caCertificates=" + Bridges.Key("absent.crt"), E.CaCertNotExist },
                new object[] { mqtt + ",mqttBridgePort=abc", E.MqttBridgePortIllegalType },
                new object[] { mqtt + ",mqttBridgePort=65536", E.MqttBridgePortOutRange },
                new object[] { mqtt + ",qos=2", E.QoSIncorrect },
                new object[] { http + ",@EventDisable=yes", E.EventDisable },
                new object[] { http + ",httpTimeOut=5s", E.RequestTimeOutIllegalType },
                new object[] { http + ",httpTimeOut=-1", E.RequestTimeOutOutRange },
                new object[] { http + ",httpEventInterval=often", E.MessageRecieveIntervalIllegal },
                new object[] { http + ",httpEventInterval=0", E.MessageRecieveIntervalOutRange },
            };
            foreach (object[] c in cases)
            {
                CloudIoTCoreException e = Bridges.Refused(() => new CaoManagedProvController().Initialize("c", (string)c[0]));
                // The option string and the exception message go into the failure text, so a
                // failing case can be told apart from the others.
                Assert.True((int)c[1] == e.HResult, (string)c[0] + " gave " + e.Message);
            }
            // cases[0] is the MQTT string with projectId removed.
            Assert.Equal("ProjectId option is null", Bridges.Refused(() => new CaoManagedProvController().Initialize("c", (string)cases[0][0])).Message);
        }

        [Fact]
        public void VariableOptionsAndTheSystemVariable()
        {
            using (CaoManagedProvController controller = new CaoManagedProvController())
            {
                controller.Initialize("c", Bridges.Http("variables") + ",@EventDisable=true");
                CloudIoTCoreException e = Bridges.Refused(() => controller.AddVariable("Value", "messageType=3"));
                Assert.Equal(E.MessageTypeIncorrect, e.HResult);
                Assert.Equal("MessageType option is incorrect", e.Message);
                Assert.Throws<NotImplementedException>(() => controller.AddVariable("@UNKNOWN", ""));

                // The system variable must report the process-wide
                // ServicePointManager.SecurityProtocol as its text form.
                object value = controller.AddVariable("@security_protocoltype", "").Value;
                Assert.Equal(ServicePointManager.SecurityProtocol.ToString(), value);
            }
        }
    }
}
