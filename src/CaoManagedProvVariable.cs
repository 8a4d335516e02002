/*
 * Implements a provider variable whose role depends on its name: names beginning with "@" are
 * system variables and must be registered in the controller's static systemVariableMap, while
 * other names are user variables checked against userVariableMap, each keyed by the parent's
 * object type and the name. FinalInitialize validates the messageType option, passes it to the
 * parent controller's Cloud IoT Core transport, and then checks the name. Reading Value goes to
 * the system or user getter, and writing goes to the matching setter. Only two paths do work:
 * reading @SECURITY_PROTOCOLTYPE under a controller, and writing a user variable under a
 * controller, which publishes the value through the transport; every other path throws
 * NotImplementedException.
 */
using System;
using CaoProvGoogleCloudIoTCore;
using System.Runtime.InteropServices;
using ORiN2.CAO.Provider.Utility;
using ORiN2.ManagedCaoProvBase;

namespace CaoProvGoogleCloudIoTCore
{
    [SerializableAttribute]
    [ComVisibleAttribute(false)]
    public class CaoManagedProvVariable : CaoManagedProvVariableBase
    {
        /// <summary>
        /// The parent cast to a controller, set once in FinalInitialize; PutUserVariableValue uses
        /// it to reach the transport.
        /// </summary>
        private CaoManagedProvController _provCtrl;

        /// <summary>
        /// 初期化を行う
        /// </summary>
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {

            //Optionパース
            OptionStringParser optionStr = new OptionStringParser(bstrOption);
            string messageType = optionStr[CloudIoTCoreDefine.MESSAGE_TYPE];
            
            //nullの場合は"1"を設定する
            if (string.IsNullOrWhiteSpace(bstrOption))
            {
                messageType = CloudIoTCoreDefine.MESSAGE_TYPE_CODE_EVENT;
            }
            else
            {
                // When the option string is not blank, the parsed value must be exactly the event
                // code "1" or the state code "2"; a value such as "3" or "event" throws
                // MessageTypeIncorrect before the parent or the name is looked at.
                if (!(messageType == CloudIoTCoreDefine.MESSAGE_TYPE_CODE_EVENT || messageType == CloudIoTCoreDefine.MESSAGE_TYPE_CODE_STATE))
                {
                    // プロパティ値が不正
                    throw new CloudIoTCoreException(ErrorManager.ErrorCode.MessageTypeIncorrect);
                }
            }

            // Only a controller parent has a transport; under a task, robot, extension or file
            // _provCtrl stays null and no message type is stored.
            _provCtrl = parent as CaoManagedProvController;
            // This store happens before the name checks below. The controller forwards it to the
            // transport created by MakeController, so MakeController must already have run.
            _provCtrl?._cloudIoTCoreController.SetVariableOption(messageType);

            //バリアブル名により分ける
            if (Name.StartsWith("@")) //@から始まる時はシステム?
            {
                //システム?バリアブル(Provider定義済み)
                SystemVariableInfo info = new SystemVariableInfo(this.GetObjectType(), this.Name);
                // The key pairs the parent type from GetObjectType with the full name including
                // "@", so registration is per parent type as well as per name.
                if (CaoManagedProvController.systemVariableMap.ContainsKey(info))
                {
                    return;
                }
            }
            else //userVariable
            {
                //ユーザー定義バリアブル
                UserVariableInfo info = new UserVariableInfo(this.GetObjectType(), this.Name);
                if (CaoManagedProvController.userVariableMap.ContainsKey(info))
                {
                    return;
                }
                else
                {
                    // A user name not registered for this parent type is still accepted whenever
                    // bstrName is non-empty; only an empty bstrName with an unregistered name
                    // reaches the exception below.
                    if (!string.IsNullOrEmpty(bstrName))
                    {
                        return;
                    }
                }
            }
            //どれにも当てはまらない場合、エラー
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Disposeのユーザー定義部分を記述
        /// </summary>
        protected override void DisposeManagedObjects()
        {

        }

        /// <summary>
        /// Finalizerのユーザー定義部分を記述
        /// </summary>
        protected override void DisposeUnmanagedObjects()
        {

        }

        #region ICaoVariable メンバ
        /// <summary>
        /// Variableの属性値を取得する
        /// </summary>
        public override int Attribute
        {
            get { return 0; }
        }

        /// <summary>
        /// Variableのヘルプを取得する
        /// </summary>
        public override string Help
        {
            get { return ""; }
        }

        public override int Microsecond
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        /// <summary>
        /// Variableの現在値を取得する
        /// </summary>
        public override object Value
        {
            get
            {
                object value = null;
                // Uses the same "@" prefix test as FinalInitialize, so a variable is always read
                // in the role it was validated for.
                if (this.Name.StartsWith("@")) //@から始まる時はシステム定義
                {
                    value = this.GetSystemVariableValue();
                }
                else //ユーザー定義
                {
                    value = GetUserVariableValue();
                }
                // The getter's result passes through ConvertDecimalToCy before returning; here
                // that is only ever the protocol string, since every other read path throws.
                return ManagedCaoProvUtility.ConvertDecimalToCy(value);
            }
            set
            {
                // Writes use the same prefix split; a write to a system variable always ends in
                // NotImplementedException, so only user variables accept values.
                if (this.Name.StartsWith("@")) //@から始まる時はシステム定義
                {
                    PutSystemVariableValue(value);
                }
                else //ユーザー定義
                {
                    PutUserVariableValue(value);
                }
            }
        }
        #endregion

        // オブジェクト種類の取得
        private ParentObjectType GetObjectType()
        {
            // Tests the parent's runtime type in a fixed order and returns the first match; any
            // other parent throws InvalidOperationException, and every map lookup below depends on
            // this value.
            if (this.Parent is CaoManagedProvController)
            {
                return ParentObjectType.Controller;
            }
            if (this.Parent is CaoManagedProvTask)
            {
                return ParentObjectType.Task;
            }
            if (this.Parent is CaoManagedProvRobot)
            {
                return ParentObjectType.Robot;

            }
            if (this.Parent is CaoManagedProvExtension)
            {
                return ParentObjectType.Extension;
            }

            if (this.Parent is CaoManagedProvFile)
            {
                return ParentObjectType.File;
            }
            throw new InvalidOperationException();//ありえないので例外
        }

        private SystemVariableInfo GetSystemVariableInfo()
        {
            SystemVariableInfo info = new SystemVariableInfo(this.GetObjectType(), this.Name);
            // The registration check is repeated on every read and write, against the map's
            // contents at that moment.
            if (!CaoManagedProvController.systemVariableMap.ContainsKey(info))
            {
                throw new NotImplementedException();//未定義
            }
            return info;

        }

        private UserVariableInfo GetUserVariableInfo()
        {
            UserVariableInfo info = new UserVariableInfo(this.GetObjectType(), this.Name);
            if (!CaoManagedProvController.userVariableMap.ContainsKey(info))
            {
                // Falls back to the wildcard entry "*". If (parent type, "*") is registered, any
                // user name is served through it, and the returned info carries the name "*". For
                // example, "temp" under a controller with only (Controller, "*") registered
                // resolves to that wildcard entry.
                info = new UserVariableInfo(this.GetObjectType(), CloudIoTCoreDefine.PUT_CONTROL);
                if (!CaoManagedProvController.userVariableMap.ContainsKey(info))
                {
                    throw new NotImplementedException();//未定義
                }
            }
            return info;

        }


        /// <summary>
        /// システム変数の値を取得する
        /// </summary>
        private object GetSystemVariableValue()
        {
            SystemVariableInfo info = GetSystemVariableInfo();

            // Upper-casing lets the switch match regardless of case, so "@security_protocoltype"
            // reaches the same case as "@SECURITY_PROTOCOLTYPE".
            string name = info.Name.ToUpper();
            // Every branch without a handler sets this flag, so the single throw after the switch
            // covers all unsupported parent and name pairs.
            bool notImplement = false;
            object value = null;
            switch (info.ParentObject)
            {
                case ParentObjectType.Controller:
                    switch (name)
                    {
                        case "@SECURITY_PROTOCOLTYPE"://セキュリティプロトコルタイプ
                            // Returns the process-wide ServicePointManager.SecurityProtocol flags
                            // as their enum text, such as "Tls12".
                            value = System.Net.ServicePointManager.SecurityProtocol.ToString();
                            break;
                        default:
                            notImplement = true;
                            break;

                    }
                    break;

                case ParentObjectType.Extension:
                    notImplement = true;
                    break;

                case ParentObjectType.File:
                    notImplement = true;
                    break;

                case ParentObjectType.Robot:
                    notImplement = true;
                    break;

                case ParentObjectType.Task:
                    notImplement = true;

                    break;

                default:
                    notImplement = true;
                    break;
            }

            // 未実装
            if (notImplement)
            {
                throw new NotImplementedException();//未実装
            }

            return value;
        }
        /// <summary>
        /// ユーザー変数の値を取得する
        /// </summary>
        private object GetUserVariableValue()
        {
            UserVariableInfo info = GetUserVariableInfo();

            string name = info.Name.ToUpper();
            bool notImplement = false;
            object value = null;
            // Every branch sets notImplement, so reading any user variable throws
            // NotImplementedException once the lookup succeeds; a failed lookup throws earlier,
            // from GetUserVariableInfo.
            switch (info.ParentObject)
            {
                case ParentObjectType.Controller:
                    notImplement = true;
                    break;

                case ParentObjectType.Extension:
                    notImplement = true;
                    break;

                case ParentObjectType.File:
                    notImplement = true;
                    break;

                case ParentObjectType.Robot:
                    notImplement = true;
                    break;

                case ParentObjectType.Task:
                    notImplement = true;
                    break;

                default:
                    notImplement = true;
                    break;
            }

            // 未実装
            if (notImplement)
            {
                throw new NotImplementedException();//未実装
            }

            return value;
        }

        /// <summary>
        /// システム変数に値を設定する。
        /// </summary>
        private void PutSystemVariableValue(object value)
        {
            SystemVariableInfo info = GetSystemVariableInfo();
            string name = info.Name.ToUpper();
            
            bool notImplement = false;

            // No parent type accepts a system variable write; each branch leads to the throw
            // below.
            switch (info.ParentObject)
            {
                case ParentObjectType.Controller:
                    notImplement = true;
                    break;

                case ParentObjectType.Extension:
                    notImplement = true;
                    break;

                case ParentObjectType.File:
                    notImplement = true;
                    break;

                case ParentObjectType.Robot:
                    notImplement = true;
                    break;

                case ParentObjectType.Task:
                    notImplement = true;
                    break;

                default:
                    notImplement = true;
                    break;
            }

            // 未実装
            if (notImplement)
            {
                throw new NotImplementedException();//未実装
            }
        }

        /// <summary>
        /// ユーザー変数に値を設定する。
        /// </summary>
        private void PutUserVariableValue(object value)
        {
            UserVariableInfo info = GetUserVariableInfo();
            string name = info.Name.ToUpper();
            bool notImplement = false;

            switch (info.ParentObject)
            {
                case ParentObjectType.Controller:
                    // Only a controller parent reaches this case, so _provCtrl is set. The value
                    // is published with the message type that FinalInitialize stored in the
                    // transport's connection parameters. A missing transport turns the write into
                    // NotImplementedException.
                    if (_provCtrl._cloudIoTCoreController != null)
                    {
                        _provCtrl._cloudIoTCoreController.PublishMessage(value);
                    }
                    else
                    {
                        notImplement = true;
                    }
                    break;

                case ParentObjectType.Extension:
                    notImplement = true;
                    break;

                case ParentObjectType.File:
                    notImplement = true;
                    break;

                case ParentObjectType.Robot:
                    notImplement = true;
                    break;

                case ParentObjectType.Task:
                    notImplement = true;
                    break;

                default:
                    notImplement = true;
                    break;
            }

            // 未実装
            if (notImplement)
            {
                throw new NotImplementedException();//未実装
            }
        }
    }
}
