/*
 * Base class for the Cloud IoT Core transports. It holds the connection parameters, the owning
 * CloudIoTCoreController and the RSA parameters, and its virtual connect, publish and disconnect
 * hooks do nothing here. CreateJwt builds the signed token for device authentication: it reads the
 * PEM private key, checks that the key matches the RS256 or ES256 choice, and signs the iat, exp
 * and aud claims. GetEncryptionAlgorithm and GetMessageType map numeric option codes to the
 * algorithm names and to "event" or "state".
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace CaoProvGoogleCloudIoTCore
{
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
        /// This constructor sets only the main-thread controller; _connectParam and
        /// _cloudIoTCoreController stay null.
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

        /// <summary>
        /// Writes into the CONNECT_PARAM instance given to the constructor, so every holder of that
        /// same object sees the change.
        /// </summary>
        public virtual void SetVariableOption(string messageType)
        {
            _connectParam.messageType = messageType;
        }

        public virtual void Disconnect()
        {
        }

        /// <summary>
        /// JWT作成: signs {iat, exp = iat + jwtExpire minutes, aud = projectId} with the private key in
        /// the PEM file, RS256 (RSASSA-PKCS1-v1_5, SHA-256) or ES256 (ECDSA P-256, SHA-256, r||s).
        /// </summary>
        public string CreateJwt(string projectId, string privateKeyFile, string encryptionAlgorithm)
        {
            // Resolved before any file access, so an unknown code throws
            // EncryptionAlgorithmIncorrect even when the key file is missing.
            string algorithm = GetEncryptionAlgorithm(encryptionAlgorithm);
            AsymmetricKeyParameter privateKey;
            try
            {
                // Any read failure becomes FailedToCreateJWT; on success the text is also kept in
                // PrivateKeyContent.
                PrivateKeyContent = File.ReadAllText(privateKeyFile);
            }
            catch (Exception)
            {
                throw new CloudIoTCoreException(ErrorManager.ErrorCode.FailedToCreateJWT);
            }
            try
            {
                object pem = new PemReader(new StringReader(PrivateKeyContent)).ReadObject();
                // A PEM may hold a full key pair or a lone private key, and either way the private
                // part is taken. A parse failure leaves null, which the type check below reports
                // as PrivateKeyFileIllegal.
                privateKey = pem is AsymmetricCipherKeyPair ? ((AsymmetricCipherKeyPair)pem).Private : (AsymmetricKeyParameter)pem;
            }
            catch (Exception)
            {
                privateKey = null;
            }
            bool rsa = algorithm == CloudIoTCoreDefine.JWT_ENCRYPTION_RS256;
            // An RSA key with ES256, or an EC key with RS256, is rejected here, before any signing
            // is attempted.
            if (rsa ? !(privateKey is RsaPrivateCrtKeyParameters) : !(privateKey is ECPrivateKeyParameters))
            {
                throw new CloudIoTCoreException(ErrorManager.ErrorCode.PrivateKeyFileIllegal);
            }

            try
            {
                long iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // jwtExpire is in minutes: with the default "60", exp = iat + 60 × 60 = iat + 3600
                // seconds. A non-numeric value throws inside this try and is reported as
                // FailedToCreateJWT.
                long exp = iat + long.Parse(_connectParam.jwtExpire) * CloudIoTCoreDefine.SEC_TO_MIN;
                string header = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { alg = algorithm, typ = "JWT" })));
                string claims = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { iat = iat, exp = exp, aud = projectId })));
                byte[] signingInput = Encoding.ASCII.GetBytes(header + "." + claims);
                byte[] signature;
                if (rsa)
                {
                    // The converted RSA parameters are also kept on the instance in _rsaParams.
                    _rsaParams = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)privateKey);
                    using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider())
                    {
                        rsaProvider.ImportParameters(_rsaParams);
                        signature = rsaProvider.SignData(signingInput, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                }
                else
                {
                    ISigner signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
                    signer.Init(true, privateKey);
                    signer.BlockUpdate(signingInput, 0, signingInput.Length);
                    signature = signer.GenerateSignature();
                }
                return header + "." + claims + "." + Base64Url(signature);
            }
            catch (Exception)
            {
                throw new CloudIoTCoreException(ErrorManager.ErrorCode.FailedToCreateJWT);
            }
        }

        private static string Base64Url(byte[] data)
        {
            // Turns standard Base64 into the URL-safe, unpadded form used in JWTs: the bytes 0xFB
            // 0xFF encode as "+/8=", which becomes "-_8".
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary> 
        /// 暗号化アルゴリズム取得
        /// </summary>
        public static string GetEncryptionAlgorithm(string encryptionAlgorithmCode)
        {
            // Maps "1" to "RS256" and "2" to "ES256"; any other code, including null, throws
            // EncryptionAlgorithmIncorrect.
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
                throw new CloudIoTCoreException(ErrorManager.ErrorCode.EncryptionAlgorithmIncorrect);
            }
        }

        /// <summary>
        /// Message Type取得
        /// </summary>
        public string GetMessageType(string messageTypeCode)
        {
            // Maps "1" to "event" and "2" to "state"; any other code throws MessageTypeIncorrect.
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
                throw new CloudIoTCoreException(ErrorManager.ErrorCode.MessageTypeIncorrect);
            }
        }
    }
}
