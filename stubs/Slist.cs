// Stand-in for the LibCurlNet binding (SeasideResearch.LibCurlNet), which no registry here serves:
// a list of request header lines.
using System.Collections.Generic;

namespace SeasideResearch.LibCurlNet
{
    public class Slist
    {
        internal readonly List<string> Strings = new List<string>();

        public bool Append(string str)
        {
            Strings.Add(str);
            return true;
        }

        public void FreeAll()
        {
            Strings.Clear();
        }
    }
}
