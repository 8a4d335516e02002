/*
 * Wraps one Cloud IoT Core transport, which MakeController picks from the protocol code ("1" MQTT,
 * "2" HTTP), and forwards connect, publish, disconnect and message-type calls to it. Received
 * messages flow back to the provider controller through ReceiveMessage. MakeController must run
 * before Connect, PublishMessage or SetVariableOption, since those use the transport without a
 * null check.
 */
using System;

namespace CaoProvGoogleCloudIoTCore
{
    /// <summary>
    /// CloudIoTCore制御モジュール
    /// </summary>
    public class CloudIoTCoreController
    {
        public CaoManagedProvController _clsProvCtrl;
        private CloudIoTCoreCtrlBase _clsAccessBase;

        public CloudIoTCoreController(CaoManagedProvController mainThreadController)
        {
            _clsProvCtrl = mainThreadController;
        }
        public void MakeController(CloudIoTCoreDefine.CONNECT_PARAM connectParams)
        {
            //接続のパラメータ:プロトコル設定
            if (connectParams.protocol == CloudIoTCoreDefine.PROTOCOL_CODE_MQTT)
            {
                _clsAccessBase = new CloudIoTCoreMqttClientController(this, connectParams);
            }
            else if (connectParams.protocol == CloudIoTCoreDefine.PROTOCOL_CODE_HTTP)
            {
                _clsAccessBase = new CloudIoTCoreHttpClientController(this, connectParams);
            }
            else
            {
                // Any other protocol code throws a plain Exception that carries no provider error
                // code.
                throw new Exception();
            }
        }


        /// <summary>
        /// Cloud IoT Coreへ接続
        /// </summary>
        public void Connect()
        {
            _clsAccessBase.Connect();
        }

        /// <summary>
        /// Cloud IoT Coreから切断
        /// </summary>
        public void Disconnect()
        {
            // Disconnect is the only forwarder that tolerates MakeController never having run.
            if (_clsAccessBase != null)
            {
                _clsAccessBase.Disconnect();
            }
        }

        public void PublishMessage(Object Value)
        {
            _clsAccessBase.PublishMessage(Value);
        }

        public void SetVariableOption(string messageType)
        {
            _clsAccessBase.SetVariableOption(messageType);
        }

        /// <summary>
        /// Reorders the arguments for the provider controller: message text first, then time, then
        /// topic.
        /// </summary>
        public void ReceiveMessage(int nMessageType, string strTopic, DateTime dtTime, string strReceiveMsg)
        {
            _clsProvCtrl.ReceiveDeviceClient(nMessageType, strReceiveMsg, dtTime, strTopic);
        }
    }
}
