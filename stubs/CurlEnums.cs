// Stand-in for the LibCurlNet binding (SeasideResearch.LibCurlNet), which no registry here serves:
// the codes the provider uses.
namespace SeasideResearch.LibCurlNet
{
    /// <summary>
    /// Numbered 0 to 3 here; libcurl numbers these 0, 7, 23 and 28.
    /// </summary>
    public enum CURLcode
    {
        CURLE_OK,
        CURLE_COULDNT_CONNECT,
        CURLE_WRITE_ERROR,
        CURLE_OPERATION_TIMEDOUT
    }

    public enum CURLoption
    {
        CURLOPT_URL,
        CURLOPT_TIMEOUT,
        CURLOPT_HTTPHEADER,
        CURLOPT_HTTPGET,
        CURLOPT_POST,
        CURLOPT_POSTFIELDS,
        CURLOPT_POSTFIELDSIZE,
        CURLOPT_SSL_VERIFYPEER,
        CURLOPT_PROXY,
        CURLOPT_PROXYPORT,
        CURLOPT_HTTPPROXYTUNNEL,
        CURLOPT_PROXYTYPE,
        CURLOPT_WRITEFUNCTION
    }

    public enum CURLINFO
    {
        CURLINFO_RESPONSE_CODE
    }

    public enum CURLinitFlag
    {
        CURL_GLOBAL_ALL = 3
    }

    public enum CURLproxyType
    {
        CURLPROXY_HTTP
    }
}
