using System;
using System.Security.Cryptography;

namespace CaoProvGoogleCloudIoTCore
{
    /// <summary>
    /// Shared state and helpers for the MQTT and HTTP transports; the base Connect, Publish and
    /// Disconnect do nothing, so a transport that does not override them silently sends nothing.
    /// </summary>
    public class CloudIoTCoreCtrlBase
    {
        public CloudIoTCoreDefine.CONNECT_PARAM _connectParam;
        public CloudIoTCoreController _cloudIoTCoreController;
        public CaoManagedProvController _mainThreadController;
        public RSAParameters _rsaParams;
        public string PrivateKeyContent;

        public CloudIoTCoreCtrlBase(CloudIoTCoreController cloudIoTCoreController, CloudIoTCoreDefine.CONNECT_PARAM param)
        {
            _cloudIoTCoreController = cloudIoTCoreController;//Cloud IoT Core制御
            _connectParam = param;//接続パラメータ
        }

        /// <summary>
        /// This constructor leaves _connectParam null, so SetVariableOption on such an instance
        /// throws NullReferenceException.
        /// </summary>
        public CloudIoTCoreCtrlBase(CaoManagedProvController mainThreadController)
        {
            _mainThreadController = mainThreadController;//メインスレッド
        }

        public virtual void Connect()
        {
        }
        public virtual void PublishMessage(Object value)
        {
        }

        public virtual void SetVariableOption(string messageType)
        {
            // Overwrites the message type on the shared settings object, which affects every later
            // publish from this transport.
            _connectParam.messageType = messageType;
        }

        public virtual void Disconnect()
        {
        }

        /// <summary> 
        /// 暗号化アルゴリズム取得
        /// </summary>
        public string GetEncryptionAlgorithm(string encryptionAlgorithmCode)
        {
            // Maps option code "1" to RS256 and "2" to ES256; anything else, including null,
            // raises EncryptionAlgorithmIncorrect.
            if (encryptionAlgorithmCode == CloudIoTCoreDefine.JWT_ENCRYPTION_CODE_RS256)
            {
                return CloudIoTCoreDefine.JWT_ENCRYPTION_RS256;
            }
            else if (encryptionAlgorithmCode == CloudIoTCoreDefine.JWT_ENCRYPTION_CODE_ES256)
            {
                return CloudIoTCoreDefine.JWT_ENCRYPTION_ES256;
            }
            else
            {
                throw new CloudIoTCoreException((int)ErrorManager.ErrorCode.EncryptionAlgorithmIncorrect); ;
            }
        }

        /// <summary>
        /// Message Type取得
        /// </summary>
        public string GetMessageType(string messageTypeCode)
        {
            // Maps "1" to "event" and "2" to "state"; the same codes are checked in
            // CaoManagedProvVariable, and both places must change together.
            if (messageTypeCode == CloudIoTCoreDefine.MESSAGE_TYPE_CODE_EVENT)
            {
                return CloudIoTCoreDefine.MESSAGE_TYPE_EVENT;
            }
            else if (messageTypeCode == CloudIoTCoreDefine.MESSAGE_TYPE_CODE_STATE)
            {
                return CloudIoTCoreDefine.MESSAGE_TYPE_STATE;
            }
            else
            {
                throw new CloudIoTCoreException((int)ErrorManager.ErrorCode.MessageTypeIncorrect);
            }
        }
    }
}
