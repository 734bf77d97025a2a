// Stand-in for dotnetWinpCap.timeval, WinPcap's packet time stamp (32-bit fields, as on Windows).
namespace dotnetWinpCap
{
    public struct timeval
    {
        public int tv_sec;
        public int tv_usec;
    }
}
