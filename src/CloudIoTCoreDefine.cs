using System;
using System.Linq;

namespace CaoProvGoogleCloudIoTCore
{
    /// <summary>
    /// 定数定義
    /// </summary>
    public class CloudIoTCoreDefine
    {
        /// <summary>
        /// Holds the connection options after parsing; unset entries keep the defaults below, and
        /// numeric options stay strings until each transport parses and range-checks them.
        /// </summary>
        public class CONNECT_PARAM
        {
            public string caCertificates { get; set; }
            public string cloudRegion { get; set; }
            public string deviceId { get; set; }
            public string gatewayId { get; set; }
            public string messageType { get; set; }
            public string projectId { get; set; }
            public string registryId { get; set; }

            /// <summary>
            /// Base of the HTTP device endpoint; HTTP_CONNECT_URL appends project, region, registry
            /// and device to it.
            /// </summary>
            public string baseURL { get; set; } = "https://cloudiotdevice.googleapis.com/v1";
            public string encryptionAlgorithm { get; set; } = JWT_ENCRYPTION_CODE_RS256;
            /// <summary>
            /// Kept as the text "false"; parsing and validation happen wherever it is read.
            /// </summary>
            public string EventDisable{ get; set; } = "false";
            /// <summary>
            /// JWT lifetime in minutes, "60" by default.
            /// </summary>
            public string jwtExpire { get; set; } = JWT_EXPIRE_MINUTE;
            public string mqttBridgeHostname { get; set; } = "mqtt.googleapis.com";
            /// <summary>
            /// Port 8883 is the usual MQTT-over-TLS port; values are checked against
            /// PORT_NUMBER_MIN to PORT_NUMBER_MAX.
            /// </summary>
            public string mqttBridgePort { get; set; } = "8883";
            public string privateKeyFile{ get; set; } = "rsa_private.pem";
            public string protocol { get; set; } = PROTOCOL_CODE_MQTT;
            public string qos { get; set; } = MQTT_QOS_LEVEL_CODE_0;
            /// <summary>
            /// Default receive interval is "60"; accepted values run from
            /// MESSAGE_RECIEVE_INTERVAL_MIN to MESSAGE_RECIEVE_INTERVAL_MAX.
            /// </summary>
            public string messageRecieveInterval { get; set; } = "60";
            public string httpTimeOut { get; set; } = "5";
        }

        /// <summary>
        /// SecurityProtocolType（修飾子名 @SECURITY_PROTOCOLTYPE）
        /// </summary>
        public const string SECURITY_PROTOCOLTYPE = "@SECURITY_PROTOCOLTYPE";

        /// <summary>
        /// Messageに使うワイルドカード
        /// </summary>
        public readonly static string PUT_CONTROL = "*";

        /// <summary>
        /// baseURL
        /// </summary>
        public readonly static string BASE_URL = "baseURL";
        /// <summary>
        /// caCertificates
        /// </summary>
        public readonly static string CA_CERTIFICATES = "caCertificates";
        /// <summary>
        /// cloudRegion
        /// </summary>
        public readonly static string CLOUD_REGION = "cloudRegion";
        /// <summary>
        /// deviceId
        /// </summary>
        public readonly static string DEVICE_ID = "deviceId";
        /// <summary>
        /// encryptionAlgorithm
        /// </summary>
        public readonly static string ENCRYPTION_ALGORITHM = "encryptionAlgorithm";
        /// <summary>
        /// @EventDisable
        /// </summary>
        public readonly static string EVENT_DISABLE = "@EventDisable";
        /// <summary>
        /// gatewayId
        /// </summary>
        public readonly static string GATEWAY_ID = "gatewayId";
        /// <summary>
        /// jwtExpire
        /// </summary>
        public readonly static string JWT_EXPIRE = "jwtExpire";
        /// <summary>
        /// mqttBridgeHostname
        /// </summary>
        public readonly static string MQTT_BRIDGE_HOSTNAME = "mqttBridgeHostname";
        /// <summary>
        /// mqttBridgePort
        /// </summary>
        public readonly static string MQTT_BRIDGE_PORT = "mqttBridgePort";
        /// <summary>
        /// privateKeyFile
        /// </summary>
        public readonly static string PRIVATE_KEY_FILE = "privateKeyFile";
        /// <summary>
        /// projectId
        /// </summary>
        public readonly static string PROJECT_ID = "projectId";
        /// <summary>
        /// protocol
        /// </summary>
        public readonly static string PROTOCOL = "protocol";
        /// <summary>
        /// qos
        /// </summary>
        public readonly static string QOS = "qos";
        /// <summary>
        /// httpEventInterval
        /// </summary>
        public readonly static string HTTP_EVENT_INTERVAL = "httpEventInterval";
        /// <summary>
        /// registryId
        /// </summary>
        public readonly static string REGISTRY_ID = "registryId";
        /// <summary>
        /// httpTimeOut;
        /// </summary>
        public readonly static string HTTP_TIME_OUT = "httpTimeOut";
        /// <summary>
        /// Limits for the HTTP timeout option; the upper bound is Int32.MaxValue so the parsed long
        /// still fits an int.
        /// </summary>
        public readonly static long HTTP_TIME_OUT_MIN= 0;
        public readonly static long HTTP_TIME_OUT_MAX = Int32.MaxValue;
        /// <summary>
        /// Port bounds cover the full 16-bit TCP range, zero included.
        /// </summary>
        public readonly static int PORT_NUMBER_MIN = 0;
        public readonly static int PORT_NUMBER_MAX = 65535;

        /// <summary>
        /// PROTOCOL_CODE_MQTT
        /// </summary>
        public readonly static string PROTOCOL_CODE_MQTT = "1";
        /// <summary>
        /// PROTOCOL_CODE_HTTP
        /// </summary>
        public readonly static string PROTOCOL_CODE_HTTP = "2";

        /// <summary>
        /// MESSAGE_RECIEVE_INTERVAL_MIN
        /// </summary>
        public readonly static int MESSAGE_RECIEVE_INTERVAL_MIN = 1;
        /// <summary>
        /// MESSAGE_RECIEVE_INTERVAL_MAX
        /// </summary>
        public readonly static int MESSAGE_RECIEVE_INTERVAL_MAX = 3000000;




        //Received message type information from calling thread
        /// <summary>
        /// messageType
        /// </summary>
        public readonly static string MESSAGE_TYPE = "messageType";
        /// <summary>
        /// MESSAGE_TYPE_CODE_EVENT
        /// </summary>
        public readonly static string MESSAGE_TYPE_CODE_EVENT = "1";
        /// <summary>
        /// MESSAGE_TYPE_CODE_STATE
        /// </summary>
        public readonly static string MESSAGE_TYPE_CODE_STATE = "2";
        /// <summary>
        /// MESSAGE_TYPE_EVENT
        /// </summary>
        public readonly static string MESSAGE_TYPE_EVENT = "event";
        /// <summary>
        /// MESSAGE_TYPE_STATE
        /// </summary>
        public readonly static string MESSAGE_TYPE_STATE = "state";



        //JWT encryption algorithm code
        /// <summary>
        /// ES256暗号化アルゴリズムコード
        /// </summary>
        public readonly static string JWT_ENCRYPTION_CODE_ES256 = "2";
        /// <summary>
        /// RS256暗号化アルゴリズムコード
        /// </summary>
        public readonly static string JWT_ENCRYPTION_CODE_RS256 = "1";
        /// <summary>
        /// JWT暗号化タイプES256
        /// </summary>
        public readonly static string JWT_ENCRYPTION_ES256 = "ES256";
        /// <summary>
        /// JWT暗号化タイプRS256
        /// </summary>
        public readonly static string JWT_ENCRYPTION_RS256 = "RS256";



        /// <summary>
        /// JWT有効期限（分）
        /// </summary>
        public readonly static string JWT_EXPIRE_MINUTE = "60";



        //For HTTP connnection
        /// <summary>
        /// HTTPレスポンス：SUCCESS
        /// </summary>
        public readonly static int HTTP_CODE_SUCCESS = 200;

        /// <summary>
        /// 接続用baseURL記述
        /// </summary>
        public readonly static string HTTP_CONNECT_URL = "{0}/projects/{1}/locations/{2}/registries/{3}/devices/{4}";
        /// <summary>
        /// POST用ヘッダー記述：認証
        /// </summary>
        public readonly static string HTTP_HEADER_AUTH = "authorization: Bearer ";
        /// <summary>
        /// POST用ヘッダー記述：キャッシュ制御
        /// </summary>
        public readonly static string HTTP_HEADER_CACHE_CONTROL = "cache-control: no-cache";
        /// <summary>
        /// POST用ヘッダー記述：コンテンツタイプ
        /// </summary>
        public readonly static string HTTP_HEADER_CONTENT_TYPE = "content-type: application/json";

        /// <summary>
        /// POSTDATA記述：EVENT送信
        /// </summary>
        public readonly static string HTTP_MESSAGE_EVENT = "{\'binary_data\': \'{0}\'}";
        /// <summary>
        /// POSTDATA記述：STATE送信
        /// </summary>
        public readonly static string HTTP_MESSAGE_STATE = "";

        /// <summary>
        /// URL定数：GETCONFIG
        /// </summary>
        public readonly static string HTTP_URL_END_CONFIG = "/config?local_version=0";
        /// <summary>
        /// URL定数：EVENT設定
        /// </summary>
        public readonly static string HTTP_URL_END_EVENT = ":publishEvent";
        /// <summary>
        /// URL定数：STATE設定
        /// </summary>
        public readonly static string HTTP_URL_END_STATE = ":setState";


        //For MQTT connection
        /// <summary>
        /// MQTTクライアントID
        /// </summary>
        public readonly static string MQTT_CLIENT_ID = "projects/{0}/locations/{1}/registries/{2}/devices/{3}";
        /// <summary>
        /// MQTTユーザー名
        /// </summary>
        public readonly static string MQTT_USER_NAME = "unused";
        /// <summary>
        /// 証明書ヘッダー
        /// </summary>
        public readonly static string MQTT_CERT_HEADER = "-----BEGIN CERTIFICATE-----\n";
        /// <summary>
        /// 証明書フッダ
        /// </summary>
        public readonly static string MQTT_CERT_FOOTER = "\n-----END CERTIFICATE-----";
        /// <summary>
        /// Filled with device ID and topic name, for example device "dev1" sending events gives
        /// "/devices/dev1/events".
        /// </summary>
        public readonly static string MQTT_DATA_TOPIC = "/devices/{0}/{1}";
        /// <summary>
        /// QOSレベル0
        /// </summary>
        public readonly static string MQTT_QOS_LEVEL_CODE_0 = "0";
        /// <summary>
        /// QOSレベル1
        /// </summary>
        public readonly static string MQTT_QOS_LEVEL_CODE_1 = "1";
        /// <summary>
        /// QOSレベル0, 1（送信時の値）
        /// </summary>
        public readonly static byte MQTT_QOS_LEVEL_0 = 0;
        public readonly static byte MQTT_QOS_LEVEL_1 = 1;
        /// <summary>
        /// EVENT用のTOPIC名
        /// </summary>
        public readonly static string MQTT_TOPIC_EVENT = "events";
        /// <summary>
        /// STATE用のTOPIC名
        /// </summary>
        public readonly static string MQTT_TOPIC_STATE = "state";

        /// <summary>
        /// Conversion factors; for example, a jwtExpire of 60 minutes is 60 * 60 = 3600 seconds, or
        /// 3,600,000 milliseconds.
        /// </summary>
        public readonly static int MSEC_TO_SEC = 1000; 
        public readonly static int SEC_TO_MIN = 60;

        /// <summary>
        /// cURL not initialized
        /// </summary>
        public readonly static string CURL_NOT_INITIALIZED = "cURL not initialized";

        /// <summary>
        /// Error codes the transports raise, taken from ErrorManager.ErrorCode.
        /// </summary>
        public readonly static int NET_APPLICATION_ERROR = ErrorManager.ErrorCode.HttpConnectionFailed;
        public readonly static int EXCEPTION_INCOMPLETED = ErrorManager.ErrorCode.ConnectionFailure;
        public readonly static int EXCEPTION_RECIEVE_NOT_ALLOWED = ErrorManager.ErrorCode.RecieveMessageFailed;
        public readonly static int EXCEPTION_FAIL_SEND_MESSAGE = ErrorManager.ErrorCode.MqttClientDisconnect;
        public readonly static int EXCEPTION_FAIL = ErrorManager.ErrorCode.PublishMessageFailed;
    }
}
