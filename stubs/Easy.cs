// Stand-in for the LibCurlNet binding (SeasideResearch.LibCurlNet), which no registry here serves:
// one HTTP transfer, handed on to .NET's HttpWebRequest.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SeasideResearch.LibCurlNet
{
    public class Easy : IDisposable
    {
        public delegate int WriteFunction(byte[] buf, int size, int nmemb, object extraData);

        private string _url;
        private int _timeoutSeconds;
        private Slist _headers;
        private bool _post;
        private string _postFields;
        private int _postFieldSize = -1;
        private string _proxyHost;
        private int _proxyPort;
        private WriteFunction _writeFunction;
        private int _responseCode;

        public Easy()
        {
            if (!Curl.IsInitialized)
            {
                throw new InvalidOperationException("cURL not initialized");
            }
        }

        public CURLcode SetOpt(CURLoption option, object parameter)
        {
            switch (option)
            {
                case CURLoption.CURLOPT_URL:
                    _url = Convert.ToString(parameter);
                    break;
                case CURLoption.CURLOPT_TIMEOUT:
                    _timeoutSeconds = Convert.ToInt32(parameter);
                    break;
                case CURLoption.CURLOPT_HTTPHEADER:
                    _headers = (Slist)parameter;
                    break;
                case CURLoption.CURLOPT_HTTPGET:
                    _post = false;
                    break;
                case CURLoption.CURLOPT_POST:
                    _post = Convert.ToBoolean(parameter);
                    break;
                case CURLoption.CURLOPT_POSTFIELDS:
                    _postFields = Convert.ToString(parameter);
                    break;
                case CURLoption.CURLOPT_POSTFIELDSIZE:
                    _postFieldSize = Convert.ToInt32(parameter);
                    break;
                case CURLoption.CURLOPT_PROXY:
                    _proxyHost = Convert.ToString(parameter);
                    break;
                case CURLoption.CURLOPT_PROXYPORT:
                    _proxyPort = Convert.ToInt32(parameter);
                    break;
                case CURLoption.CURLOPT_WRITEFUNCTION:
                    _writeFunction = (WriteFunction)parameter;
                    break;
                default:
                    // SSL_VERIFYPEER, HTTPPROXYTUNNEL and PROXYTYPE ask for what HttpWebRequest
                    // always does: peers are verified and HTTPS goes through an HTTP proxy by CONNECT.
                    break;
            }
            return CURLcode.CURLE_OK;
        }

        public CURLcode Perform()
        {
            _responseCode = 0;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_url);
            request.Method = _post ? "POST" : "GET";
            request.Proxy = _proxyHost == null ? null : new WebProxy(_proxyHost, _proxyPort);
            request.Timeout = _timeoutSeconds > 0 ? _timeoutSeconds * 1000 : System.Threading.Timeout.Infinite;
            if (_headers != null)
            {
                foreach (string header in _headers.Strings)
                {
                    int colon = header.IndexOf(':');
                    string name = header.Substring(0, colon).Trim();
                    string value = header.Substring(colon + 1).Trim();
                    if (string.Equals(name, "content-type", StringComparison.OrdinalIgnoreCase))
                    {
                        request.ContentType = value;
                    }
                    else
                    {
                        request.Headers[name] = value;
                    }
                }
            }

            HttpWebResponse response;
            try
            {
                if (_post)
                {
                    byte[] body = Encoding.UTF8.GetBytes(_postFields ?? "");
                    int size = _postFieldSize >= 0 ? Math.Min(_postFieldSize, body.Length) : body.Length;
                    request.ContentLength = size;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, size);
                    }
                }
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            catch (WebException e)
            {
                // Every failure without a response, other than a timeout, comes out as
                // COULDNT_CONNECT, whereas libcurl reports, for example, an unresolved host as
                // COULDNT_RESOLVE_HOST.
                return e.Status == WebExceptionStatus.Timeout ? CURLcode.CURLE_OPERATION_TIMEDOUT : CURLcode.CURLE_COULDNT_CONNECT;
            }

            using (response)
            {
                _responseCode = (int)response.StatusCode;
                // As libcurl does, the body goes to the write function in chunks as it is read,
                // at most CURL_MAX_WRITE_SIZE (16 KB) each.
                Stream received = response.GetResponseStream();
                byte[] buffer = new byte[16384];
                int read;
                while ((read = received.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[read];
                    Array.Copy(buffer, data, read);
                    if (_writeFunction != null && _writeFunction(data, 1, read, null) != read)
                    {
                        return CURLcode.CURLE_WRITE_ERROR;
                    }
                }
            }
            return CURLcode.CURLE_OK;
        }

        public CURLcode GetInfo(CURLINFO info, ref int value)
        {
            value = _responseCode;
            return CURLcode.CURLE_OK;
        }

        /// <summary>
        /// Releases nothing, whereas the binding's Dispose frees the native easy handle.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
