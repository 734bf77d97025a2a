/*
 * Waits for DNSBLLookup.Instance to report that initialization finished, then sends each
 * command-line argument to the IP or the domain lookup and prints one line per returned result,
 * with the checker's name, the value and whether it is listed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using DraleLin;
using DraleLin.Interfaces;

namespace DraleLin.Example
{
    /// <summary>
    /// Loads the block lists, then looks up each domain name or IP address given on the command line
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            ManualResetEvent initialized = new ManualResetEvent(false);
            // The handler is attached before Init so the event cannot fire unobserved, which would
            // leave WaitOne blocked forever.
            DNSBLLookup.Instance.InitCompleted += (sender, e) => initialized.Set();
            DNSBLLookup.Instance.Init();
            initialized.WaitOne();

            foreach (string value in args)
            {
                IPAddress address;
                List<IDNSBLResult> results = IPAddress.TryParse(value, out address)
                    ? DNSBLLookup.Instance.LookupIpAddress(value)
                    : DNSBLLookup.Instance.LookupDomainName(value);
                foreach (IDNSBLResult result in results)
                {
                    Console.WriteLine("{0,-12} {1,-24} {2}", result.DNSBLCheckerUsed.Name, result.LookupValue,
                        result.IsBlackListed ? "listed" : "not listed");
                }
            }

            DNSBLLookup.Instance.Close();
        }
    }
}
