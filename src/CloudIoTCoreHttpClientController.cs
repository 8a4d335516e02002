/*
 * Talks to the cloud device endpoint over HTTPS through libcurl. Connect checks access with a GET
 * on the config URL, PublishMessage posts one event, and an unawaited loop polls the config URL
 * and hands decoded data to the controller. Each request builds a fresh Easy handle, a header list
 * carrying a newly created JWT, and a proxy taken from system settings when one applies, and it
 * frees the header list afterwards. Connect runs libcurl's global init and Disconnect its global
 * cleanup. A request that fails with the not-initialised message reinitialises and tries again.
 * The polling loop and the write callback share _recieveFlag, _recieveLoop and _recieveBody.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using System.Net;
using System.IO;
using SeasideResearch.LibCurlNet;
using Newtonsoft.Json;

namespace CaoProvGoogleCloudIoTCore
{
    /// <summary>
    /// Supplies the HTTP form of the base controller's Connect, Disconnect and PublishMessage;
    /// _connectParam, _cloudIoTCoreController and CreateJwt come from the base.
    /// </summary>
    class CloudIoTCoreHttpClientController : CloudIoTCoreCtrlBase
    {
        /// <summary>
        /// Keeps the polling loop going while true; once Disconnect clears it, the loop ends at its
        /// next check, after the current delay.
        /// </summary>
        private bool _recieveFlag;
        /// <summary>
        /// Marks the polling loop started last; an older loop that sees another mark here ends.
        /// </summary>
        private object _recieveLoop;
        /// <summary>
        /// Gathers the chunks of one configuration response for WriteOnMessage.
        /// </summary>
        private readonly MemoryStream _recieveBody = new MemoryStream();
        public CloudIoTCoreHttpClientController(CloudIoTCoreController cloudIoTCoreController, CloudIoTCoreDefine.CONNECT_PARAM param) :base(cloudIoTCoreController, param)
        {
            // EventDisable is read as a boolean and inverted, so a value of "False" starts with
            // the flag set.
            this._recieveFlag = !Convert.ToBoolean(this._connectParam.EventDisable);
        }

        public override void Connect()
        {
            Slist commands = null;
            int http_code = 0;
            // Global init must come before any Easy handle is made; Disconnect pairs it with
            // GlobalCleanup.
            Curl.GlobalInit((int)CURLinitFlag.CURL_GLOBAL_ALL);
            try
            {
                using (Easy easy = new Easy())
                {
                    // This is the same config URL that CheckMessage polls, so a successful Connect
                    // shows that polling can reach it.
                    string url = string.Format(CloudIoTCoreDefine.HTTP_CONNECT_URL, this._connectParam.baseURL,
                       this._connectParam.projectId,
                       this._connectParam.cloudRegion,
                       this._connectParam.registryId,
                       this._connectParam.deviceId) + CloudIoTCoreDefine.HTTP_URL_END_CONFIG;

                    easy.SetOpt(CURLoption.CURLOPT_URL, url);
                    easy.SetOpt(CURLoption.CURLOPT_TIMEOUT, this._connectParam.httpTimeOut);

                    commands = new Slist();
                    // A new JWT is signed for each request, so no token is reused across calls.
                    string jwt = this.CreateJwt(this._connectParam.projectId, this._connectParam.privateKeyFile, this._connectParam.encryptionAlgorithm);
                    commands.Append(CloudIoTCoreDefine.HTTP_HEADER_AUTH + jwt);
                    easy.SetOpt(CURLoption.CURLOPT_HTTPHEADER, commands);
                    easy.SetOpt(CURLoption.CURLOPT_HTTPGET, 1L);
                    easy.SetOpt(CURLoption.CURLOPT_SSL_VERIFYPEER, true);

                    Uri urlUri = new Uri(url);
                    // GetProxy returns the target URI itself when no proxy applies, so a different
                    // host means a proxy is set; the request then tunnels through it with CONNECT.
                    Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(urlUri);
                    if (urlUri.Host != proxyUri.Host)
                    {
                        // プロキシ設定
                        easy.SetOpt(CURLoption.CURLOPT_PROXY, proxyUri.Host);
                        easy.SetOpt(CURLoption.CURLOPT_PROXYPORT, proxyUri.Port);
                        easy.SetOpt(CURLoption.CURLOPT_HTTPPROXYTUNNEL, true);
                        easy.SetOpt(CURLoption.CURLOPT_PROXYTYPE, CURLproxyType.CURLPROXY_HTTP);
                    }

                    easy.Perform();
                    easy.GetInfo(CURLINFO.CURLINFO_RESPONSE_CODE, ref http_code);

                    // Any status other than the success constant, e.g. 403, is thrown with the
                    // code as its message text.
                    if (http_code != CloudIoTCoreDefine.HTTP_CODE_SUCCESS)
                    {
                        throw new CloudIoTCoreException(CloudIoTCoreDefine.NET_APPLICATION_ERROR, http_code.ToString());
                    }
                }

                // The comparison ignores case, so "False" and "FALSE" also start polling; any
                // other value leaves polling off.
                if (string.Equals(this._connectParam.EventDisable, "false", StringComparison.OrdinalIgnoreCase))
                {
                    // The flag is set again here, as Disconnect cleared it. The returned task is not
                    // awaited, so Connect returns while the polling loop keeps running.
                    this._recieveFlag = true;
                    this.StartRecieveMessage();
                }
            }
            catch (Exception e)
            {
                if (e != null)
                {
                    throw e;
                }
                throw new CloudIoTCoreException(CloudIoTCoreDefine.EXCEPTION_INCOMPLETED, "");
            }
            finally
            {
                // The header list is freed whether the request succeeded or threw; the using block
                // disposes the handle itself.
                if (commands != null)
                {
                    commands.FreeAll();
                }
            }
        }

        public override void Disconnect()
        {
            // Polling is stopped before the global state that Connect set up is released.
            StopRecieveMessage();
            Curl.GlobalCleanup();
        }

        public override void PublishMessage(object value)
        {
            try
            {
                // Wait blocks until the send task ends and wraps any failure in an
                // AggregateException, which is unpacked below.
                this.SendMessageSync(value).Wait();
            }
            catch (AggregateException aex)
            {
                // Only the first inner exception is rethrown, because the throw leaves the loop at
                // once.
                foreach(var ex in aex.InnerExceptions)
                {
                    throw ex;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Runs one event POST on a pool thread and completes when the POST finishes or throws.
        /// </summary>
        private async Task SendMessageSync(object value)
        {
            await Task.Run(() =>
            {
                Slist commands = null;
                int http_code = 0;

                try
                {
                    using (Easy easy = new Easy())
                    {
                        string url = string.Format(CloudIoTCoreDefine.HTTP_CONNECT_URL, this._connectParam.baseURL,
                           this._connectParam.projectId,
                           this._connectParam.cloudRegion,
                           this._connectParam.registryId,
                           this._connectParam.deviceId) + CloudIoTCoreDefine.HTTP_URL_END_EVENT;

                        easy.SetOpt(CURLoption.CURLOPT_URL, url);
                        easy.SetOpt(CURLoption.CURLOPT_TIMEOUT, this._connectParam.httpTimeOut);
                        easy.SetOpt(CURLoption.CURLOPT_SSL_VERIFYPEER, true);

                        commands = new Slist();
                        string jwt = this.CreateJwt(this._connectParam.projectId, this._connectParam.privateKeyFile, this._connectParam.encryptionAlgorithm);
                        commands.Append(CloudIoTCoreDefine.HTTP_HEADER_AUTH + jwt);
                        commands.Append(CloudIoTCoreDefine.HTTP_HEADER_CONTENT_TYPE);
                        commands.Append(CloudIoTCoreDefine.HTTP_HEADER_CACHE_CONTROL);
                        easy.SetOpt(CURLoption.CURLOPT_HTTPHEADER, commands);
                        // The value's text is UTF-8 encoded and then Base64 encoded into
                        // binary_data; e.g. "hi" becomes "aGk=", so the body is {'binary_data':
                        // 'aGk='}.
                        string base64Message = Convert.ToBase64String(Encoding.UTF8.GetBytes(value.ToString()));
                        string postData = "{'binary_data': '" + base64Message + "'}";
                        easy.SetOpt(CURLoption.CURLOPT_POST, true);
                        easy.SetOpt(CURLoption.CURLOPT_POSTFIELDS, postData);
                        // The character count equals the byte count because the body is all ASCII:
                        // Base64 plus fixed punctuation.
                        easy.SetOpt(CURLoption.CURLOPT_POSTFIELDSIZE, postData.Length);

                        Uri urlUri = new Uri(url);
                        Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(urlUri);
                        if (urlUri.Host != proxyUri.Host)
                        {
                            // プロキシ設定
                            easy.SetOpt(CURLoption.CURLOPT_PROXY, proxyUri.Host);
                            easy.SetOpt(CURLoption.CURLOPT_PROXYPORT, proxyUri.Port);
                            easy.SetOpt(CURLoption.CURLOPT_HTTPPROXYTUNNEL, true);
                            easy.SetOpt(CURLoption.CURLOPT_PROXYTYPE, CURLproxyType.CURLPROXY_HTTP);
                        }

                        CURLcode curlcode = easy.Perform();
                        easy.GetInfo(CURLINFO.CURLINFO_RESPONSE_CODE, ref http_code);

                        // Both the libcurl result and the HTTP status must succeed; a transport
                        // failure is thrown with whatever status was recorded, possibly 0.
                        if (curlcode != CURLcode.CURLE_OK || http_code != CloudIoTCoreDefine.HTTP_CODE_SUCCESS)
                        {
                            throw new CloudIoTCoreException(CloudIoTCoreDefine.NET_APPLICATION_ERROR, http_code.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    // This message means libcurl is not initialised, as after Disconnect. Init is
                    // redone and the same value is sent again through PublishMessage, which blocks
                    // this pool thread until that send ends.
                    if (e.Message == CloudIoTCoreDefine.CURL_NOT_INITIALIZED)
                    {
                        Curl.GlobalInit((int)CURLinitFlag.CURL_GLOBAL_ALL);
                        this.PublishMessage(value);
                    }
                    else if (e is CloudIoTCoreException)
                    {
                        // A failed request keeps its HTTP status code.
                        throw;
                    }
                    else
                    {
                        // Every other failure is reported with this single code.
                        throw new CloudIoTCoreException(CloudIoTCoreDefine.EXCEPTION_RECIEVE_NOT_ALLOWED, "");
                    }
                }
                finally
                {
                    if (commands != null)
                    {
                        commands.FreeAll();
                    }
                }
            });
        }

        /// <summary>
        /// Calls the polling loop without awaiting it.
        /// </summary>
        private void StartRecieveMessage()
        {
            try
            {
                RecieveMessageSync();
            }
            catch
            {
                throw;
            }
        }

        private void StopRecieveMessage()
        {
            this._recieveFlag = false;
        }

        private async Task RecieveMessageSync()
        {
            // Polls at least once per loop while the flag is set and no newer loop has started; the
            // delay is taken after each check, and a failed check is tried again after it.
            object loop = this._recieveLoop = new object();
            while (this._recieveFlag && loop == this._recieveLoop)
            {
                try
                {
                    this.CheckMessage();
                }
                catch (CloudIoTCoreException)
                {
                }
                // The interval string must parse as an int, and its product with the two constants
                // is the delay in milliseconds. A parse failure here is outside the try, so it
                // ends the loop's task.
                await Task.Delay(int.Parse(this._connectParam.messageRecieveInterval) * CloudIoTCoreDefine.MSEC_TO_SEC * CloudIoTCoreDefine.SEC_TO_MIN);
            }
        }

        /// <summary>
        /// The libcurl write callback for CheckMessage receives size*nmemb bytes per chunk and must
        /// return that count, or libcurl treats the transfer as failed.
        /// </summary>
        public int WriteOnMessage(byte[] buf, int size, int nmemb, object extraData)
        {
            // A body may come in several chunks; they are gathered until they make whole JSON.
            this._recieveBody.Write(buf, 0, size * nmemb);
            // The whole buffer so far is decoded each time; a body split as 400 then 200 bytes is
            // parsed at 400, fails, and is parsed again at 600.
            string str = Encoding.UTF8.GetString(this._recieveBody.ToArray());

            var binaryDataTemplate = new { binaryData = "" };
            string binaryData;
            try
            {
                // Incomplete JSON raises a JsonException, which leaves the chunk buffered so the
                // next chunk is appended to it.
                binaryData = JsonConvert.DeserializeAnonymousType(str, binaryDataTemplate)?.binaryData;
            }
            catch (JsonException)
            {
                return size * nmemb;
            }
            // An error body, or a config with no data, carries no binaryData and is not passed on.
            this._recieveBody.SetLength(0);
            if (binaryData == null)
            {
                return size * nmemb;
            }
            // binaryData holds Base64 of UTF-8 text, and it is decoded in the reverse order of
            // SendMessageSync's encoding.
            byte[] binary = Convert.FromBase64String(binaryData);
            string recieveString = Encoding.UTF8.GetString(binary);

            var versionTemplate = new { version = "" };
            // The same text is parsed again for version, which must be an integer string such as
            // "3"; the controller gets the decoded text with an empty topic.
            var datas = JsonConvert.DeserializeAnonymousType(str, versionTemplate);
            this._cloudIoTCoreController.ReceiveMessage(int.Parse(datas.version), "", DateTime.Now, recieveString);

            return size * nmemb;
        }

        /// <summary>
        /// Performs one GET of the config URL, and WriteOnMessage consumes the body. Any failure
        /// other than libcurl not being initialised becomes EXCEPTION_RECIEVE_NOT_ALLOWED, which
        /// the polling loop swallows.
        /// </summary>
        private void CheckMessage()
        {
            Slist commands = null;
            int http_code = -1;
            try {
                using (Easy easy = new Easy())
                {
                    string url = string.Format(CloudIoTCoreDefine.HTTP_CONNECT_URL, this._connectParam.baseURL,
                       this._connectParam.projectId,
                       this._connectParam.cloudRegion,
                       this._connectParam.registryId,
                       this._connectParam.deviceId) + CloudIoTCoreDefine.HTTP_URL_END_CONFIG;

                    easy.SetOpt(CURLoption.CURLOPT_URL, url);
                    easy.SetOpt(CURLoption.CURLOPT_TIMEOUT, this._connectParam.httpTimeOut);

                    commands = new Slist();
                    string jwt = this.CreateJwt(this._connectParam.projectId, this._connectParam.privateKeyFile, this._connectParam.encryptionAlgorithm);
                    commands.Append(CloudIoTCoreDefine.HTTP_HEADER_AUTH + jwt);
                    easy.SetOpt(CURLoption.CURLOPT_HTTPHEADER, commands);
                    easy.SetOpt(CURLoption.CURLOPT_HTTPGET, 1L);
                    easy.SetOpt(CURLoption.CURLOPT_SSL_VERIFYPEER, true);
                    Uri urlUri = new Uri(url);
                    Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(urlUri);
                    if (urlUri.Host != proxyUri.Host)
                    {
                        // プロキシ設定
                        easy.SetOpt(CURLoption.CURLOPT_PROXY, proxyUri.Host);
                        easy.SetOpt(CURLoption.CURLOPT_PROXYPORT, proxyUri.Port);
                        easy.SetOpt(CURLoption.CURLOPT_HTTPPROXYTUNNEL, true);
                        easy.SetOpt(CURLoption.CURLOPT_PROXYTYPE, CURLproxyType.CURLPROXY_HTTP);
                    }
                    Easy.WriteFunction wf = new Easy.WriteFunction(WriteOnMessage);
                    easy.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, wf);

                    // Clears any leftover bytes from an earlier body that never parsed, so each
                    // poll starts with an empty buffer.
                    this._recieveBody.SetLength(0);
                    easy.Perform();
                    easy.GetInfo(CURLINFO.CURLINFO_RESPONSE_CODE, ref http_code);
                }
            }
            catch(Exception e)
            {
                if(e.Message == CloudIoTCoreDefine.CURL_NOT_INITIALIZED)
                {
                    Curl.GlobalInit((int)CURLinitFlag.CURL_GLOBAL_ALL);
                    // After reinitialising libcurl, polling restarts as a new loop, and this one ends.
                    this.StartRecieveMessage();
                }
                else
                {
                    throw new CloudIoTCoreException(CloudIoTCoreDefine.EXCEPTION_RECIEVE_NOT_ALLOWED, "");
                }
            }
            finally
            {
                if (commands != null)
                {
                    commands.FreeAll();
                }
            }
        }

        /// <summary>
        /// Applies the timeout, the JWT header and the proxy to the given handle and returns it;
        /// the URL is built only to pick the proxy and is not set on the handle.
        /// </summary>
        private Easy GetBaseHttp(Easy curlInterface)
        {
            Slist commands = null;

            curlInterface.SetOpt(CURLoption.CURLOPT_TIMEOUT, this._connectParam.httpTimeOut);

            commands = new Slist();
            string jwt = this.CreateJwt(this._connectParam.projectId, this._connectParam.privateKeyFile, this._connectParam.encryptionAlgorithm);
            commands.Append(CloudIoTCoreDefine.HTTP_HEADER_AUTH + jwt);
            curlInterface.SetOpt(CURLoption.CURLOPT_HTTPHEADER, commands);

            string url = string.Format(CloudIoTCoreDefine.HTTP_CONNECT_URL, this._connectParam.baseURL,
                       this._connectParam.projectId,
                       this._connectParam.cloudRegion,
                       this._connectParam.registryId,
                       this._connectParam.deviceId);

            Uri urlUri = new Uri(url);
            Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(urlUri);
            if (urlUri.Host != proxyUri.Host)
            {
                // プロキシ設定
                curlInterface.SetOpt(CURLoption.CURLOPT_PROXY, proxyUri.Host);
                curlInterface.SetOpt(CURLoption.CURLOPT_PROXYPORT, proxyUri.Port);
                curlInterface.SetOpt(CURLoption.CURLOPT_HTTPPROXYTUNNEL, true);
                curlInterface.SetOpt(CURLoption.CURLOPT_PROXYTYPE, CURLproxyType.CURLPROXY_HTTP);
            }

            return curlInterface;
        }
    }
}
