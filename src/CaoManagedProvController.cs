/*
 * Connects one CAO controller to Cloud IoT Core. The engine's Initialize reaches FinalInitialize,
 * which parses the option string into a CONNECT_PARAM and validates it, and only then builds and
 * connects a CloudIoTCoreController, so a bad option throws a CloudIoTCoreException before any
 * connection object exists. Each variable the client adds is created fresh with this controller as
 * its parent. Messages handed to ReceiveDeviceClient are raised to the client as CAO messages.
 * Disposing disconnects the transport if one was made. The static functions write and remove the
 * COM registry entries for the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ORiN2.CAO.Provider.Utility;
using ORiN2.ManagedCaoProvBase;

namespace CaoProvGoogleCloudIoTCore
{
    /// <summary>
    /// Providerのコントローラ: reads the connection options, connects to Cloud IoT Core through
    /// CloudIoTCoreController, creates variables and hands received messages to the client.
    /// </summary>
    [ComVisible(true)]
    [Guid("bb5a3017-5b49-4dc8-95ef-f14bc1f0b4df")]
    [ProgId("CaoProvGoogleCloudIoTCore.CaoManagedProvController")]
    public class CaoManagedProvController : CaoManagedProvControllerBase
    {
        /// <summary>
        /// Provider定義済みのシステム変数
        /// </summary>
        public static readonly Dictionary<SystemVariableInfo, string> systemVariableMap = new Dictionary<SystemVariableInfo, string>
        {
            { new SystemVariableInfo(ParentObjectType.Controller, CloudIoTCoreDefine.SECURITY_PROTOCOLTYPE), "SecurityProtocolType" },
        };

        /// <summary>
        /// ユーザー変数: the wildcard stands for any name under the controller.
        /// </summary>
        public static readonly Dictionary<UserVariableInfo, string> userVariableMap = new Dictionary<UserVariableInfo, string>
        {
            { new UserVariableInfo(ParentObjectType.Controller, CloudIoTCoreDefine.PUT_CONTROL), "Message" },
        };

        /// <summary>
        /// Assigned in FinalInitialize only after every option check has passed, so it stays null
        /// when the options are rejected; DisposeManagedObjects allows for that.
        /// </summary>
        public CloudIoTCoreController _cloudIoTCoreController;

        /// <summary>
        /// 初期化: options are read and checked before connecting; a failure to connect reaches the
        /// caller as the exception the transport threw.
        /// </summary>
        protected override void FinalInitialize(string bstrName, string bstrOption)
        {
            // Checks run on the merged result, so a default that was never overridden is checked
            // just like a value the client gave.
            CloudIoTCoreDefine.CONNECT_PARAM param = ParseOption(bstrOption);
            CheckOption(param);

            _cloudIoTCoreController = new CloudIoTCoreController(this);
            // The field is already set when MakeController or Connect runs, so if either of them
            // throws, a later Dispose still calls Disconnect on the half-made controller.
            _cloudIoTCoreController.MakeController(param);
            _cloudIoTCoreController.Connect();
        }

        /// <summary>
        /// Optionパース: an absent key keeps the default of CONNECT_PARAM.
        /// </summary>
        private static CloudIoTCoreDefine.CONNECT_PARAM ParseOption(string bstrOption)
        {
            OptionStringParser option = new OptionStringParser(bstrOption);
            CloudIoTCoreDefine.CONNECT_PARAM param = new CloudIoTCoreDefine.CONNECT_PARAM();
            // Every value is kept as the string given. Numbers and flags are parsed only in
            // CheckOption, and there only for the protocol that uses them.
            param.baseURL = option[CloudIoTCoreDefine.BASE_URL] ?? param.baseURL;
            param.caCertificates = option[CloudIoTCoreDefine.CA_CERTIFICATES] ?? param.caCertificates;
            param.cloudRegion = option[CloudIoTCoreDefine.CLOUD_REGION] ?? param.cloudRegion;
            param.deviceId = option[CloudIoTCoreDefine.DEVICE_ID] ?? param.deviceId;
            param.encryptionAlgorithm = option[CloudIoTCoreDefine.ENCRYPTION_ALGORITHM] ?? param.encryptionAlgorithm;
            param.EventDisable = option[CloudIoTCoreDefine.EVENT_DISABLE] ?? param.EventDisable;
            param.gatewayId = option[CloudIoTCoreDefine.GATEWAY_ID] ?? param.gatewayId;
            param.jwtExpire = option[CloudIoTCoreDefine.JWT_EXPIRE] ?? param.jwtExpire;
            param.mqttBridgeHostname = option[CloudIoTCoreDefine.MQTT_BRIDGE_HOSTNAME] ?? param.mqttBridgeHostname;
            param.mqttBridgePort = option[CloudIoTCoreDefine.MQTT_BRIDGE_PORT] ?? param.mqttBridgePort;
            param.privateKeyFile = option[CloudIoTCoreDefine.PRIVATE_KEY_FILE] ?? param.privateKeyFile;
            param.projectId = option[CloudIoTCoreDefine.PROJECT_ID] ?? param.projectId;
            param.protocol = option[CloudIoTCoreDefine.PROTOCOL] ?? param.protocol;
            param.qos = option[CloudIoTCoreDefine.QOS] ?? param.qos;
            // The option key HTTP_EVENT_INTERVAL fills messageRecieveInterval; the key and the
            // field have different names.
            param.messageRecieveInterval = option[CloudIoTCoreDefine.HTTP_EVENT_INTERVAL] ?? param.messageRecieveInterval;
            param.registryId = option[CloudIoTCoreDefine.REGISTRY_ID] ?? param.registryId;
            param.httpTimeOut = option[CloudIoTCoreDefine.HTTP_TIME_OUT] ?? param.httpTimeOut;
            return param;
        }

        /// <summary>
        /// Optionチェック: each option is checked where the chosen protocol uses it.
        /// </summary>
        private static void CheckOption(CloudIoTCoreDefine.CONNECT_PARAM param)
        {
            // Checks stop at the first failure. For example, when both the project and the region
            // are missing, only ProjectIdNull is reported.
            ThrowIf(string.IsNullOrEmpty(param.projectId), ErrorManager.ErrorCode.ProjectIdNull);
            ThrowIf(string.IsNullOrEmpty(param.cloudRegion), ErrorManager.ErrorCode.CloudRegionNull);
            ThrowIf(string.IsNullOrEmpty(param.registryId), ErrorManager.ErrorCode.registryIdNull);
            ThrowIf(string.IsNullOrEmpty(param.deviceId), ErrorManager.ErrorCode.DeviceIdNull);
            ThrowIf(string.IsNullOrEmpty(param.privateKeyFile), ErrorManager.ErrorCode.PrivateKeyFileNull);
            // File.Exists resolves a relative path against the current directory when the check
            // runs, and it gives false for a directory.
            ThrowIf(!File.Exists(param.privateKeyFile), ErrorManager.ErrorCode.PrivateKeyFileNotExist);
            // Compared by exact, case-sensitive string equality. Any value that matches neither
            // code gives ProtocolIncorrect.
            bool mqtt = param.protocol == CloudIoTCoreDefine.PROTOCOL_CODE_MQTT;
            ThrowIf(!mqtt && param.protocol != CloudIoTCoreDefine.PROTOCOL_CODE_HTTP, ErrorManager.ErrorCode.ProtocolIncorrect);
            // Its result is discarded, so this line has an effect only if the call throws for the
            // given algorithm name.
            CloudIoTCoreCtrlBase.GetEncryptionAlgorithm(param.encryptionAlgorithm);
            if (mqtt)
            {
                // CA certificate, port and QoS are checked only for MQTT; the HTTP-only options
                // below are not checked for MQTT, and these are not checked for HTTP.
                ThrowIf(string.IsNullOrEmpty(param.caCertificates), ErrorManager.ErrorCode.CaCertNull);
                ThrowIf(!File.Exists(param.caCertificates), ErrorManager.ErrorCode.CaCertNotExist);
                CheckRange(param.mqttBridgePort, CloudIoTCoreDefine.PORT_NUMBER_MIN, CloudIoTCoreDefine.PORT_NUMBER_MAX,
                    ErrorManager.ErrorCode.MqttBridgePortIllegalType, ErrorManager.ErrorCode.MqttBridgePortOutRange);
                // QoS must equal one of the two codes exactly as strings, so a padded value such
                // as " 1" fails.
                ThrowIf(param.qos != CloudIoTCoreDefine.MQTT_QOS_LEVEL_CODE_0 && param.qos != CloudIoTCoreDefine.MQTT_QOS_LEVEL_CODE_1, ErrorManager.ErrorCode.QoSIncorrect);
            }
            else
            {
                bool eventDisable;
                // bool.TryParse accepts "true" or "false" in any case, with surrounding white
                // space, but rejects "1" or "yes". The parsed value itself is not used.
                ThrowIf(!bool.TryParse(param.EventDisable, out eventDisable), ErrorManager.ErrorCode.EventDisable);
                CheckRange(param.httpTimeOut, CloudIoTCoreDefine.HTTP_TIME_OUT_MIN, CloudIoTCoreDefine.HTTP_TIME_OUT_MAX,
                    ErrorManager.ErrorCode.RequestTimeOutIllegalType, ErrorManager.ErrorCode.RequestTimeOutOutRange);
                CheckRange(param.messageRecieveInterval, CloudIoTCoreDefine.MESSAGE_RECIEVE_INTERVAL_MIN, CloudIoTCoreDefine.MESSAGE_RECIEVE_INTERVAL_MAX,
                    ErrorManager.ErrorCode.MessageRecieveIntervalIllegal, ErrorManager.ErrorCode.MessageRecieveIntervalOutRange);
            }
        }

        /// <summary>
        /// A value that does not parse as a long gives the first code, and a parsed value outside
        /// min..max gives the second. A null option gives the type code. For example, "x" gives
        /// illegalTypeCode, and a number just above max gives outRangeCode.
        /// </summary>
        private static void CheckRange(string value, long min, long max, int illegalTypeCode, int outRangeCode)
        {
            long number;
            ThrowIf(!long.TryParse(value, out number), illegalTypeCode);
            ThrowIf(number < min || number > max, outRangeCode);
        }

        /// <summary>
        /// The one throw point for the checks; the exception carries only the error code.
        /// </summary>
        private static void ThrowIf(bool failed, int errorCode)
        {
            if (failed)
            {
                throw new CloudIoTCoreException(errorCode);
            }
        }

        /// <summary>
        /// 変数追加
        /// </summary>
        public override CaoManagedProvVariableBase AddVariable(string bstrName, string bstrOption)
        {
            // Nothing is cached: each call creates and initialises a new variable, even for a name
            // added before. An exception from Initialize reaches the caller, and no variable is
            // returned.
            CaoManagedProvVariable variable = new CaoManagedProvVariable();
            variable.Initialize(bstrName, bstrOption, this);
            return variable;
        }

        /// <summary>
        /// 受信メッセージをクライアントへ渡す
        /// </summary>
        public void ReceiveDeviceClient(int nMessageType, string strReceiveMsg, DateTime dtTime, string strTopic)
        {
            // The arguments are reordered for the client: the topic becomes the message source and
            // the received text becomes its value.
            RaiseMessage(nMessageType, dtTime, strTopic, strReceiveMsg);
        }

        /// <summary>
        /// 解放時に切断
        /// </summary>
        protected override void DisposeManagedObjects()
        {
            // Null when FinalInitialize threw before the transport controller was created, so in
            // that case nothing is disconnected.
            if (_cloudIoTCoreController != null)
            {
                _cloudIoTCoreController.Disconnect();
            }
        }

        /// <summary>
        /// COM登録: this program's exe as the out-of-process server of the class, and its ProgID.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            using (RegistryKey server = Registry.ClassesRoot.CreateSubKey(ClsidKey(t) + "\\LocalServer32"))
            {
                // The default value of LocalServer32 is the path of the assembly that holds the
                // type, which COM starts as the server process.
                server.SetValue("", t.Assembly.Location);
            }
            using (RegistryKey progId = Registry.ClassesRoot.CreateSubKey(ProgIdOf(t) + "\\CLSID"))
            {
                // Format "B" gives the braced form, upper-cased here, for example
                // {BB5A3017-5B49-4DC8-95EF-F14BC1F0B4DF} for this class.
                progId.SetValue("", t.GUID.ToString("B").ToUpper());
            }
        }

        /// <summary>
        /// COM登録解除: removes what RegisterFunction wrote.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // With throwOnMissingSubKey set to false, unregistering a class that was never
            // registered, or was unregistered twice, does not throw.
            Registry.ClassesRoot.DeleteSubKeyTree(ClsidKey(t), false);
            Registry.ClassesRoot.DeleteSubKeyTree(ProgIdOf(t), false);
        }

        private static string ClsidKey(Type t)
        {
            return "CLSID\\" + t.GUID.ToString("B").ToUpper();
        }

        private static string ProgIdOf(Type t)
        {
            // The cast of a missing attribute gives null, so a type without ProgIdAttribute throws
            // NullReferenceException here. For this class the result is
            // CaoProvGoogleCloudIoTCore.CaoManagedProvController.
            return ((ProgIdAttribute)System.Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute))).Value;
        }
    }
}
