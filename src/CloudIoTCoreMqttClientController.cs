/*
 * Connects to the MQTT bridge over TLS 1.2, using a CA certificate read from a file and a JWT as
 * the password, and subscribes to the device's config, commands and errors topics. Every message
 * received on them goes to the controller. PublishMessage sends on the event or state topic chosen
 * by messageType. Before sending, it reconnects if the JWT lifetime has passed or the client has
 * dropped. Connect replaces _mqttClient and restarts the clock in _clientConnectedTime, which the
 * send path checks.
 */
using System.IO;
using System;
using System.Threading.Tasks;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CaoProvGoogleCloudIoTCore
{
    class CloudIoTCoreMqttClientController : CloudIoTCoreCtrlBase
    {
        /// <summary>
        /// Each Connect replaces this client, and Disconnect and sends use whichever client is
        /// current.
        /// </summary>
        private MqttClient _mqttClient;
        private DateTime _clientConnectedTime;
        public CloudIoTCoreMqttClientController(CloudIoTCoreController cloudIoTCoreController, CloudIoTCoreDefine.CONNECT_PARAM param) : base(cloudIoTCoreController, param)
        {}

        public override void Connect()
        {
            try
            {
                this._mqttClient = GetClient(this._connectParam.projectId,
                               this._connectParam.cloudRegion,
                               this._connectParam.registryId,
                               this._connectParam.gatewayId,
                               this._connectParam.caCertificates,
                               this._connectParam.mqttBridgeHostname,
                               int.Parse(this._connectParam.mqttBridgePort));

                string mqttClientId = string.Format(CloudIoTCoreDefine.MQTT_CLIENT_ID, this._connectParam.projectId,
                               this._connectParam.cloudRegion,
                               this._connectParam.registryId,
                               this._connectParam.deviceId);
                // The JWT is sent as the MQTT password, and its lifetime is why SendMessageSync
                // reconnects after jwtExpire minutes.
                string password = this.CreateJwt(this._connectParam.projectId, this._connectParam.privateKeyFile, this._connectParam.encryptionAlgorithm);
                this._mqttClient.Connect(mqttClientId, CloudIoTCoreDefine.MQTT_USER_NAME, password);

                this._clientConnectedTime = DateTime.Now;
                if (!this._mqttClient.IsConnected)
                {
                    throw new CloudIoTCoreException(CloudIoTCoreDefine.EXCEPTION_INCOMPLETED, "");
                }

                this.SetupMqttTopics(this._mqttClient, this._connectParam.deviceId);
            }
            catch (Exception)
            {
                // Every failure, including the not-connected check above, becomes
                // EXCEPTION_INCOMPLETED, so the original cause is not passed on.
                throw new CloudIoTCoreException(CloudIoTCoreDefine.EXCEPTION_INCOMPLETED, "");
            }
        }

        public override void Disconnect()
        {
            if (this._mqttClient != null)
            {
                this._mqttClient.Disconnect();
            }
        }

        /// <summary>
        /// Blocks until the publish completes; a failure reaches the caller as the exception thrown
        /// inside, not wrapped in an AggregateException.
        /// </summary>
        public override void PublishMessage(Object objValue)
        {
            SendMessageSync(this._mqttClient, this._connectParam.deviceId, this._connectParam.messageType, objValue.ToString()).GetAwaiter().GetResult();
        }

        public static MqttClient GetClient(String projectId, String cloudRegion,
            String registryId, String deviceId, String caCert, String mqttBridgeHostname, int mqttBridgePort)
        {
            const MqttSslProtocols sslProtocols = MqttSslProtocols.TLSv1_2;
            // No client certificate is given to the client; the device signs in by the JWT
            // password in Connect.
            X509Certificate cert = GetX509FromCa(caCert);
            MqttClient client = new MqttClient(
                mqttBridgeHostname, mqttBridgePort, true, cert, null, sslProtocols, null)
            {
                ProtocolVersion = MqttProtocolVersion.Version_3_1_1
            };
            return client;
        }

        /// <summary>
        /// Accepts DER or PEM. A DER file starts with 0x30, an ASN.1 SEQUENCE, and is used as is.
        /// Otherwise the Base64 between the header and footer constants is decoded, and
        /// FromBase64String skips the line breaks in it.
        /// </summary>
        private static X509Certificate GetX509FromCa(String caCert)
        {
            byte[] file;

            using (FileStream openStream = File.OpenRead(caCert))
            {
                file = new byte[openStream.Length];
                openStream.Read(file, 0, file.Length);
                if(file[0] != 0x30 ) //If the first byte received isn't the start of the DER file
                {
                    string str = Encoding.ASCII.GetString(file);
                    // Head is the index just past the header, and the footer is searched from
                    // there, so the substring is the Base64 body alone.
                    int Head = str.IndexOf(CloudIoTCoreDefine.MQTT_CERT_HEADER) + CloudIoTCoreDefine.MQTT_CERT_HEADER.Length;
                    int Foot = str.IndexOf(CloudIoTCoreDefine.MQTT_CERT_FOOTER, Head);
                    file = Convert.FromBase64String(str.Substring(Head,Foot - Head));
                }
                openStream.Close();
            }

            return new X509Certificate(file);
        }

        /// <summary>
        /// The handler is attached to _mqttClient while the subscription goes to client; Connect
        /// passes the same object for both. Config is subscribed at QoS 1, and commands (all
        /// subtopics via #) and errors at QoS 0, matched by position in the two arrays.
        /// </summary>
        public void SetupMqttTopics(MqttClient client, String deviceId)
        {
            string DOC_CONFIG_TOPIC = "/devices/" + deviceId + "/config";
            string DOC_COMMANDS_TOPIC = "/devices/" + deviceId + "/commands/#";
            string DOC_ERRORS_TOPIC = "/devices/" + deviceId + "/errors";
            string[] topics = { DOC_CONFIG_TOPIC, DOC_COMMANDS_TOPIC, DOC_ERRORS_TOPIC };
            _mqttClient.MqttMsgPublishReceived += new MqttClient.MqttMsgPublishEventHandler(RecieveMqttMessage);
            byte[] qosLevels = { CloudIoTCoreDefine.MQTT_QOS_LEVEL_1, CloudIoTCoreDefine.MQTT_QOS_LEVEL_0, CloudIoTCoreDefine.MQTT_QOS_LEVEL_0 };
            client.Subscribe(topics, qosLevels);
        }

        public async Task SendMessageSync(MqttClient client, String deviceId, String messageType, String data)
        {
            try
            {
                // Example: with jwtExpire "60" and a connection made 61 minutes ago, 61 > 60, so
                // the client is dropped and Connect signs in with a fresh JWT.
                if((DateTime.Now - this._clientConnectedTime).TotalMinutes > int.Parse(this._connectParam.jwtExpire))
                {
                    if (this._mqttClient.IsConnected)
                    {
                        this._mqttClient.Disconnect();
                    }
                    this.Connect();
                }
                // If the reconnect above fails, Connect's own code passes out; if this one fails,
                // it becomes EXCEPTION_FAIL_SEND_MESSAGE.
                if (!this._mqttClient.IsConnected)
                {
                    try
                    {
                        this.Connect();
                    }
                    catch
                    {
                        throw new CloudIoTCoreException(CloudIoTCoreDefine.EXCEPTION_FAIL_SEND_MESSAGE,"");
                    }
                }
                string dataTopic = "";
                // messageType must match the event or state code; anything else throws
                // MessageTypeIncorrect before any publish.
                if (messageType == CloudIoTCoreDefine.MESSAGE_TYPE_CODE_EVENT)
                {
                    dataTopic = string.Format(CloudIoTCoreDefine.MQTT_DATA_TOPIC, deviceId, CloudIoTCoreDefine.MQTT_TOPIC_EVENT);
                }
                else if (messageType == CloudIoTCoreDefine.MESSAGE_TYPE_CODE_STATE)
                {
                    dataTopic = string.Format(CloudIoTCoreDefine.MQTT_DATA_TOPIC, deviceId, CloudIoTCoreDefine.MQTT_TOPIC_STATE);
                }
                else
                {
                    throw new CloudIoTCoreException(ErrorManager.ErrorCode.MessageTypeIncorrect, "");
                }

                await Task.Run(() =>
                {
                    // Published with the retain flag set, through the client that a reconnect above
                    // may have put in place of the one passed in.
                    return this._mqttClient.Publish(dataTopic, Encoding.UTF8.GetBytes(data), GetQosLevel(this._connectParam.qos), true);
                });
            }
            catch (Exception e) when (!(e is CloudIoTCoreException))
            {
                // The codes thrown above pass as they are; any other failure gets this one.
                throw new CloudIoTCoreException(CloudIoTCoreDefine.EXCEPTION_FAIL,"");
            }
        }

        private void RecieveMqttMessage(object sender, MqttMsgPublishEventArgs e)
        {
            try {
                // Each message reaches the controller with version 1, its topic and the local
                // receive time, and its payload is read as UTF-8.
                this._cloudIoTCoreController.ReceiveMessage(1, e.Topic, DateTime.Now, Encoding.UTF8.GetString(e.Message));
            }
            catch (Exception)
            {
                throw new CloudIoTCoreException(CloudIoTCoreDefine.EXCEPTION_RECIEVE_NOT_ALLOWED, "");
            }
        }

        /// <summary>
        /// Maps the qos code to level 0 or 1; any other code throws QoSIncorrect, which passes out
        /// of SendMessageSync unchanged.
        /// </summary>
        private static byte GetQosLevel(string qosLevelCode)
        {
            if(qosLevelCode == CloudIoTCoreDefine.MQTT_QOS_LEVEL_CODE_0){
                return CloudIoTCoreDefine.MQTT_QOS_LEVEL_0;
            }else if(qosLevelCode == CloudIoTCoreDefine.MQTT_QOS_LEVEL_CODE_1){
                return CloudIoTCoreDefine.MQTT_QOS_LEVEL_1;
            }
            else
            {
                throw new CloudIoTCoreException(ErrorManager.ErrorCode.QoSIncorrect, "");
            }

        }
    }
}
