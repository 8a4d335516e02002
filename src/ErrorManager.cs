/*
 * Turns the provider's numeric error codes into exceptions. CloudIoTCoreException builds its
 * message through ErrorManager.ErrorCodeToMessage and stores the code as its HResult, so the
 * caller receives both. ErrorCodeToMessage maps each code to fixed English text, except
 * HttpConnectionFailed, whose text is built from the extra message read as an HTTP status. The
 * codes are const ints in ErrorManager.ErrorCode.
 */
using System;

namespace CaoProvGoogleCloudIoTCore
{
    /// <summary>
    /// HResult is the only place the exception keeps the numeric code; the message holds just the
    /// text.
    /// </summary>
    class CloudIoTCoreException : ApplicationException
    {
        /// <summary>
        /// The base constructor resolves the message from the code before HResult is set to that
        /// same code; errorOptionMessage matters only for HttpConnectionFailed.
        /// </summary>
        internal CloudIoTCoreException(int hresult, string errorOptionMessage = "") : base(ErrorManager.ErrorCodeToMessage(hresult, errorOptionMessage))
        {
            this.HResult = hresult;
        }
    }

    /// <summary>
    /// Internal and static, so message lookup and the code table are reachable only from this
    /// assembly.
    /// </summary>
    static class ErrorManager
    {
        #region 内部メソッド

        /// <summary>
        /// エラーコードからエラーメッセージを返す
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <returns>エラーメッセージ</returns>
        internal static string ErrorCodeToMessage(int errorCode, string errorOptionMessage)
        {
            string errormsg = string.Empty;

            switch (errorCode)
            {
                case ErrorCode.CloudRegionNull:
                    errormsg = "CloudRegion option is null";
                    break;
                case ErrorCode.DeviceIdNull:
                    errormsg = "DeviceId option is null";
                    break;
                case ErrorCode.EncryptionAlgorithmIncorrect:
                    errormsg = "EncryptionAlgorithm option is out of range";
                    break;
                case ErrorCode.EventDisable:
                    errormsg = "@DesableEvent option is in correct";
                    break;
                case ErrorCode.FailedToCreateJWT:
                    errormsg = "Failed to create JWT";
                    break;
                case ErrorCode.PrivateKeyFileNull:
                    errormsg = "PrivateKeyFile option is null";
                    break;
                case ErrorCode.PrivateKeyFileNotExist:
                    errormsg = "PrivateKeyFile is not exist";
                    break;
                case ErrorCode.PrivateKeyFileIllegal:
                    errormsg = "PrivateKeyFile is invalid format";
                    break;
                case ErrorCode.ProjectIdNull:
                    errormsg = "ProjectId option is null";
                    break;
                case ErrorCode.ProtocolIncorrect:
                    errormsg = "Protocol option is incorrect";
                    break;
                case ErrorCode.registryIdNull:
                    errormsg = "RegistryId option is null";
                    break;
                case ErrorCode.CaCertNull:
                    errormsg = "CaCertificates option is null";
                    break;
                case ErrorCode.CaCertNotExist:
                    errormsg = "CaCert is not exist";
                    break;
                case ErrorCode.MqttBridgePortIllegalType:
                    errormsg = "MqttBridgePort option is illegal type";
                    break;
                case ErrorCode.MqttBridgePortOutRange:
                    errormsg = "MqttBridgePort is out of range";
                    break;
                case ErrorCode.QoSIncorrect:
                    errormsg = "Qos is incorrect";
                    break;
                case ErrorCode.RequestTimeOutIllegalType:
                    errormsg = "RequestTimeOut option is illegal type";
                    break;
                case ErrorCode.RequestTimeOutOutRange:
                    errormsg = "RequestTimeOut is out of range";
                    break;
                case ErrorCode.ConnectionFailure:
                    errormsg = "Connection failure";
                    break;
                case ErrorCode.MessageTypeIncorrect:
                    errormsg = "MessageType option is incorrect";
                    break;
                case ErrorCode.PublishMessageFailed:
                    errormsg = "Failed to send a message";
                    break;
                case ErrorCode.MqttClientDisconnect:
                    errormsg = "MQTT client is not connected";
                    break;
                case ErrorCode.HttpConnectionFailed:
                    // The option message is read as an HTTP status: "404" gives "Connection
                    // failure. Http error code is 404.", and "0" gives "Could not connect to
                    // Cloud".
                    errormsg = GetHttpErrorMessage(errorOptionMessage);
                    break;
                case ErrorCode.RecieveMessageFailed:
                    errormsg = "Receive message failed";
                    break;
                case ErrorCode.MessageRecieveIntervalIllegal:
                    errormsg = "Receive message interval is illegal";
                    break;
                case ErrorCode.MessageRecieveIntervalOutRange:
                    errormsg = "Receive message interval is out of range";
                    break;
                default:
                    errormsg = "error";
                    break;
            }

            return errormsg;
        }

        /// <summary>
        /// HTTPエラーメッセージ取得
        /// </summary>
        internal static string GetHttpErrorMessage(string code)
        {
            // A status of "0" gets its own message. Any other string, even an empty one, is
            // inserted into the generic text as it is, so "" gives "Connection failure. Http error
            // code is .".
            if(code=="0") //errorCodeが0 Curlで接続そのものできない
            {
                return "Could not connect to Cloud";
            }

            return "Connection failure. Http error code is " + code + ".";
        }
        #endregion


        #region errorcode属性

        /// <summary>
        /// エラーコード
        /// </summary>
        internal static class ErrorCode
        {
            /// <summary>
            /// Together the codes fill every value from -2146435072 to -2146435046 exactly once,
            /// though not in declaration order. A new code must not reuse any of these; the next
            /// unused value above the range is -2146435045.
            /// </summary>
            internal const int TodoTestError = -2146435072;

            //Option
            internal const int CloudRegionNull = -2146435071; // CloudRegionのオプション設定がない
            internal const int DeviceIdNull = -2146435070; // DeviceIdのオプション設定がない
            /// <summary>
            /// Raised by GetEncryptionAlgorithm for any code other than "1" or "2".
            /// </summary>
            internal const int EncryptionAlgorithmIncorrect = -2146435069; // EncryptionAlgorithmのオプション設定が不正
            internal const int EventDisable = -2146435049;//EventDisableのオプション設定が不正
            internal const int PrivateKeyFileNull = -2146435068; // PrivateKeyFileのオプション設定がない
            internal const int PrivateKeyFileNotExist = -2146435067;//PrivateKeyFileの秘密鍵実ファイルが存在しない
            /// <summary>
            /// Raised by CreateJwt when the PEM cannot be parsed or holds the wrong kind of key for
            /// the chosen algorithm.
            /// </summary>
            internal const int PrivateKeyFileIllegal = -2146435052;//PrivateKeyFileの鍵の内容がおかしい
            internal const int ProjectIdNull = -2146435066; // ProjectIdのオプション設定がない
            internal const int ProtocolIncorrect = -2146435065; // Protocolのオプション設定が不正
            internal const int registryIdNull = -2146435064; // RegistryIdのオプション設定がない
            internal const int CaCertNull = -2146435063; // CaCertificatesのオプション設定がない
            internal const int CaCertNotExist = -2146435062; // CaCert認証局実ファイルが存在しない
            internal const int MqttBridgePortIllegalType = -2146435061; // MqttBridgePortのオプション設定が不正
            internal const int MqttBridgePortOutRange = -2146435060; // MqttBridgePortのオプション設定が範囲外
            internal const int QoSIncorrect = -2146435059;//QoSのオプション設定が不正
            internal const int RequestTimeOutIllegalType = -2146435058; // RequestTimeOutのオプション設定が不正
            internal const int RequestTimeOutOutRange = -2146435057; // RequestTimeOutのオプション設定が範囲外
            /// <summary>
            /// Also exposed as CloudIoTCoreDefine.EXCEPTION_INCOMPLETED, so changing this value
            /// changes that field too.
            /// </summary>
            internal const int ConnectionFailure = -2146435056; // CloudIoT コア側への接続に失敗

            /// <summary>
            /// FailedToCreateJWT is raised by CreateJwt when the key file cannot be read or signing
            /// fails.
            /// </summary>
            internal const int FailedToCreateJWT = -2146435051;//JWT作成失敗
            /// <summary>
            /// Also exposed as CloudIoTCoreDefine.NET_APPLICATION_ERROR; its message comes from
            /// GetHttpErrorMessage instead of fixed text.
            /// </summary>
            internal const int HttpConnectionFailed = -2146435050;//HTTP接続失敗

            //OptionValue
            internal const int MessageTypeIncorrect = -2146435055; // メッセージタイプの変数Optionパラメータが不正
            /// <summary>
            /// PublishMessageFailed, MqttClientDisconnect and RecieveMessageFailed are also exposed
            /// as CloudIoTCoreDefine.EXCEPTION_FAIL, EXCEPTION_FAIL_SEND_MESSAGE and
            /// EXCEPTION_RECIEVE_NOT_ALLOWED, so a change here changes those fields as well.
            /// </summary>
            internal const int PublishMessageFailed = -2146435054; // 送信に失敗した
            internal const int MqttClientDisconnect = -2146435053; // MQTTクライアント未接続状態
            internal const int RecieveMessageFailed = -2146435048;//メッセージ取得失敗
            internal const int MessageRecieveIntervalIllegal = -2146435047;//不正な型
            internal const int MessageRecieveIntervalOutRange = -2146435046;//メッセージ取得間隔範囲外
        }
        #endregion
    }

}
