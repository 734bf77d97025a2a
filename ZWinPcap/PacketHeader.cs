/*
 * Holds one packet's timestamp with its captured and on-wire lengths, and converts the timestamp
 * into a DateTime counted from the Unix epoch.
 */
using System;

public class PacketHeader
{
    public dotnetWinpCap.timeval ts;                  /* time stamp */

    int caplen;                    /* length of portion present */
    int len;                       /* length this packet (off wire) */

    public int Caplength 
    { 
        get { return caplen; } 
        set { caplen = value; } 
    }

    public int Length 
    { 
        get { return len; } 
        set { len = value; } 
    }

    public DateTime TimeStamp
    {
        get
        {
            // Seconds are added first, then microseconds as fractional milliseconds: tv_sec 10 and
            // tv_usec 250000 give 10 s plus 250 ms past the epoch.
            DateTime dt = new DateTime(1970, 1, 1).AddSeconds(ts.tv_sec);
            dt = dt.AddMilliseconds(ts.tv_usec / 1000.0);
            return dt;
        }
    }

    public PacketHeader(dotnetWinpCap.timeval ts, int caplen, int len)
    {
        this.ts = ts;
        this.caplen = caplen;
        this.len = len;
    }

    public PacketHeader() { }
}
