// Stand-in for the video engine's licence proxy COM interop library (MLPROXYLib): the proxy only keeps
// what it is given. It checks nothing and unlocks nothing; it issues no challenge, so GetData gives
// zeros.
using System.Collections.Generic;

namespace MLPROXYLib
{
    public class CoMLProxyClass
    {
        private readonly List<string> strings = new List<string>();
        private int[] data;

        public void PutString(string bsString)
        {
            lock (strings)
            {
                strings.Add(bsString);
            }
        }

        public void GetData(out int pnData, out int pnTime)
        {
            pnData = 0;
            pnTime = 0;
        }

        public void SetData(int nData, int nTime, int nValue, int nResponse)
        {
            data = new[] { nData, nTime, nValue, nResponse };
        }
    }
}
