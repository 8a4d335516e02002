// Stand-in for the LibCurlNet binding (SeasideResearch.LibCurlNet), which no registry here serves:
// the library-wide initialisation that every Easy handle needs.
namespace SeasideResearch.LibCurlNet
{
    public static class Curl
    {
        private static int _initCount;

        internal static bool IsInitialized
        {
            get { return _initCount > 0; }
        }

        public static CURLcode GlobalInit(int flags)
        {
            System.Threading.Interlocked.Increment(ref _initCount);
            return CURLcode.CURLE_OK;
        }

        public static void GlobalCleanup()
        {
            if (System.Threading.Interlocked.Decrement(ref _initCount) < 0)
            {
                System.Threading.Interlocked.Exchange(ref _initCount, 0);
            }
        }
    }
}
