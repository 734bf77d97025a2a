using System;
using System.Collections.Generic;
using BrilaVikFenrisBrilaVik.Http;
using System.Threading;
using System.Timers;
using System.Net;
using DraleLin.Interfaces;

namespace DraleLin.Implementations.SpyEyeTracker
{
    /// <summary>
    /// Class doing all the domain/ip lookup against SpyEyeTracker.abuse.ch
    /// </summary>
    public class SpyEyeDNSBL : IDNSBL
    {
        #region Variables

        /// <summary>
        /// Keys and values are the same list line. Lookups compare whole strings exactly, domain
        /// names ignoring letter case.
        /// </summary>
        private Dictionary<string, string> domainLookupList;
        private Dictionary<string, string> ipLookupList;
        /// <summary>
        /// Only the AutoUpdate setter changes this field. While it is true, UpdateList does nothing
        /// and the timer is the only thing that refreshes the lists.
        /// </summary>
        private bool autoUpdate = false;
        private System.Timers.Timer updateTimer;
        /// <summary>
        /// The timer handler checks this each time it fires. Clearing it stops rescheduling, but a
        /// pending timer still fires once.
        /// </summary>
        private bool keepRunning = false;
        /// <summary>
        /// 15 * 60 * 1000 = 900000 ms, which is 15 minutes between refreshes.
        /// </summary>
        private double updateInterval = 15 * 60 * 1000;
        /// <summary>
        /// Guards both dictionaries. Monitor locks are re-entrant, so CheckName can reach
        /// UpdateLists, which locks again.
        /// </summary>
        private object syncLock = new object();

        #endregion Variables

        #region Properties

        /// <summary>
        /// Sets/Gets if the lists should auto update
        /// </summary>
        public bool AutoUpdate
        {
            get { return autoUpdate; }
            set
            {
                autoUpdate = value;

                if(autoUpdate)
                {
                    // This guard stops a second timer chain from starting when AutoUpdate is set
                    // to true more than once.
                    if (!keepRunning)
                    {
                        keepRunning = true;
                        StartTimer();
                    }
                }
                else
                {
                    Stop();
                }
            }
        }

        /// <summary>
        /// Gets the name of this plugin
        /// </summary>
        public string Name
        {
            get
            {
                return "SpyEyeDNSBL";
            }
        }

        /// <summary>
        /// Sets/Gets the update interval in milliseconds
        /// </summary>
        public double UpdateInterval
        {
            // Read only when a new timer is created, so a change takes effect at the next
            // reschedule.
            get
            {
                return updateInterval;
            }
            set
            {
                updateInterval = value;
            }
        }
        #endregion Properties

        #region Constructors

        /// <summary>
        /// Default constructor of the SpyEyeDNSBL
        /// </summary>
        public SpyEyeDNSBL()
        {
        }

        /// <summary>
        /// Cosntructor of the SpyEyeDNSBL class
        /// </summary>
        /// <param name="autoUpdate">True to specify we should autoupdate</param>
        public SpyEyeDNSBL(bool autoUpdate)
        {
            AutoUpdate = autoUpdate;
        }

        /// <summary>
        /// Constructor of the SpyEyeDNSBL class
        /// </summary>
        /// <param name="autoUpdate">True to specify we should autoupdate</param>
        /// <param name="updateInterval">The update interval in milliseconds, defaults to 15 minutes</param>
        public SpyEyeDNSBL(bool autoUpdate, double updateInterval)
        {
            // The interval must be greater than zero and no larger than Int32.MaxValue, or
            // System.Timers.Timer throws in StartTimer.
            this.updateInterval = updateInterval;
            AutoUpdate = autoUpdate;
        }
        #endregion Constructors

        #region Public interface implementation
        
        /// <summary>
        /// Updates the lists of the ip/domains blocked 
        /// </summary>
        public void UpdateList()
        {
            if (!autoUpdate)
            {
                UpdateLists();
            }
        }

        /// <summary>
        /// Terminates the AutoUpdate timer if it exists
        /// </summary>
        public void Stop()
        {
            keepRunning = false;
        }

        /// <summary>
        /// Checks a domainname against the lists
        /// </summary>
        /// <param name="name">The domain name to check</param>
        /// <returns>An IDNSBLResult object containing information about the result of the lookup</returns>
        public IDNSBLResult CheckName(string name)
        {
            lock (syncLock)
            {
                if (domainLookupList == null || ipLookupList == null)
                {
                    UpdateLists();
                }

                GenericDNSBLResult result = null;
                // A null name throws ArgumentNullException from Dictionary.ContainsKey.
                if (domainLookupList.ContainsKey(name))
                {
                    result = new GenericDNSBLResult(this, true, new List<DraleLin.Interfaces.KeyValuePair<string, string>>(), false, true, name);
                }
                else
                {
                    result = new GenericDNSBLResult(this, false, new List<DraleLin.Interfaces.KeyValuePair<string, string>>(), false, true, name);
                }

                return result;
            }
        }

        /// <summary>
        /// Checks an IpAddress against the lists
        /// </summary>
        /// <param name="ipAddress">The ip address to check</param>
        /// <returns>An IDNSBLResult object containing information about the result of the lookup</returns>
        public IDNSBLResult CheckIpAddress(IPAddress ipAddress)
        {
            // Matches only when the address text has the same form as the list entry, for example
            // dotted decimal for IPv4.
            return CheckIpAddress(ipAddress.ToString());            
        }

        /// <summary>
        /// Checks an IpAddress against the lists
        /// </summary>
        /// <param name="ipAddress">The ip address to check</param>
        /// <returns>An IDNSBLResult object containing information about the result of the lookup</returns>        
        public IDNSBLResult CheckIpAddress(string ipAddress)
        {
            lock (syncLock)
            {
                if (domainLookupList == null || ipLookupList == null)
                {
                    UpdateLists();
                }

                GenericDNSBLResult result = null;
                if (ipLookupList.ContainsKey(ipAddress))
                {
                    result = new GenericDNSBLResult(this, true, new List<DraleLin.Interfaces.KeyValuePair<string, string>>(), true, false, ipAddress);
                }
                else
                {
                    result = new GenericDNSBLResult(this, false, new List<DraleLin.Interfaces.KeyValuePair<string, string>>(), true, false, ipAddress);
                }

                return result;
            }
        }

        /// <summary>
        /// Checks an IpAddress against the lists
        /// </summary>
        /// <param name="ipAddress">The ip address to check</param>
        /// <returns>An IDNSBLResult object containing information about the result of the lookup</returns>        
        public IDNSBLResult CheckIpAddress(uint ipAddress)
        {
            return CheckIpAddress(new IPAddress(ipAddress).ToString());
        }

        /// <summary>
        /// Checks an IpAddress against the lists
        /// </summary>
        /// <param name="ipAddress">The ip address to check</param>
        /// <returns>An IDNSBLResult object containing information about the result of the lookup</returns>        
        public IDNSBLResult CheckIpAddress(byte[] ipAddress)
        {
            // Only 4-byte IPv4 addresses are checked. Any other length gives null, which the batch
            // overloads drop.
            if (ipAddress.Length == 4)
            {
                return CheckIpAddress(new IPAddress(ipAddress));
            }

            return null;                                              
        }


        /// <summary>
        /// Checks an array of names against the lists
        /// </summary>
        /// <param name="names">The array of names to check</param>
        /// <returns>An array of IDNSBLResult objects containing information about the results of the lookup</returns>
        public IDNSBLResult[] CheckName(string[] names)
        {
            List<IDNSBLResult> result = new List<IDNSBLResult>();
            for (int i = 0; i < names.Length; ++i)
            {
                IDNSBLResult singleResult = CheckName(names[i]);
                if (singleResult != null)
                {
                    result.Add(singleResult);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Checks an array of ip addresses against the lists
        /// </summary>
        /// <param name="ipAddresses">The array of ip addresses to check</param>
        /// <returns>An array of IDNSBLResult objects containing information about the results of the lookup</returns>
        public IDNSBLResult[] CheckIpAddress(System.Net.IPAddress[] ipAddresses)
        {
            List<IDNSBLResult> result = new List<IDNSBLResult>();
            for (int i = 0; i < ipAddresses.Length; ++i)
            {
                IDNSBLResult singleResult = CheckIpAddress(ipAddresses[i]);
                if (singleResult != null)
                {
                    result.Add(singleResult);
                }
            }

            return result.ToArray();
        }
        
        /// <summary>
        /// Checks an array of ip addresses against the lists
        /// </summary>
        /// <param name="ipAddresses">The array of ip addresses to check</param>
        /// <returns>An array of IDNSBLResult objects containing information about the results of the lookup</returns>        
        public IDNSBLResult[] CheckIpAddress(string[] ipAddresses)
        {
            List<IDNSBLResult> result = new List<IDNSBLResult>();
            for (int i = 0; i < ipAddresses.Length; ++i)
            {
                IDNSBLResult singleResult = CheckIpAddress(ipAddresses[i]);
                if (singleResult != null)
                {
                    result.Add(singleResult);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Checks an array of ip addresses against the lists
        /// </summary>
        /// <param name="ipAddresses">The array of ip addresses to check</param>
        /// <returns>An array of IDNSBLResult objects containing information about the results of the lookup</returns>        
        public IDNSBLResult[] CheckIpAddress(uint[] ipAddresses)
        {
            List<IDNSBLResult> result = new List<IDNSBLResult>();
            for (int i = 0; i < ipAddresses.Length; ++i)
            {
                IDNSBLResult singleResult = CheckIpAddress(ipAddresses[i]);
                if (singleResult != null)
                {
                    result.Add(singleResult);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Checks an array of ip addresses against the lists
        /// </summary>
        /// <param name="ipAddresses">The array of ip addresses to check</param>
        /// <returns>An array of IDNSBLResult objects containing information about the results of the lookup</returns>        
        public IDNSBLResult[] CheckIpAddress(byte[][] ipAddresses)
        {
            List<IDNSBLResult> result = new List<IDNSBLResult>();
            for (int i = 0; i < ipAddresses.Length; ++i)
            {
                IDNSBLResult singleResult = CheckIpAddress(ipAddresses[i]);
                if (singleResult != null)
                {
                    result.Add(singleResult);
                }
            }

            return result.ToArray();        
        }
        #endregion Public interface implementation

        #region Private helper methods
        /// <summary>
        /// Both lists are filled into new dictionaries, which replace the old ones only once both
        /// downloads succeeded, so a failed download leaves the old lists in place.
        /// </summary>
        private void UpdateLists()
        {
            lock (syncLock)
            {
                Dictionary<string, string> domainList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> ipList = new Dictionary<string, string>();

                HttpManager manager = new HttpManager();

                Exception ex = null;
                string domainBlockList = manager.GetHttpContent("https://www.abuse.ch/spyeyetracker/blocklist.php?download=domainblocklist", ref ex);
                if (ex == null)
                {
                    // Splitting on "\r" and "\n" separately handles LF, CR and CRLF line ends;
                    // RemoveEmptyEntries drops the blank pieces.
                    string[] items = domainBlockList.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < items.Length; ++i)
                    {
                        if (!string.IsNullOrEmpty(items[i]))
                        {
                            // Any line containing "#" anywhere is skipped as a whole.
                            if (items[i].IndexOf("#") == -1)
                            {
                                // Duplicate lines are stored once, because Add would throw on a
                                // repeated key.
                                if (!domainList.ContainsKey(items[i]))
                                {
                                    domainList.Add(items[i], items[i]);
                                }
                            }
                        }
                    }
                }
                else
                {
                    throw ex;
                }

                string ipBlockList = manager.GetHttpContent("https://www.abuse.ch/spyeyetracker/blocklist.php?download=ipblocklist", ref ex);
                if (ex == null)
                {
                    string[] items = ipBlockList.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < items.Length; ++i)
                    {
                        if (!string.IsNullOrEmpty(items[i]))
                        {
                            if (items[i].IndexOf("#") == -1)
                            {
                                if (!ipList.ContainsKey(items[i]))
                                {
                                    ipList.Add(items[i], items[i]);
                                }
                            }
                        }
                    }
                }
                else
                {
                    throw ex;
                }

                domainLookupList = domainList;
                ipLookupList = ipList;
            }
        }

        private void StartTimer()
        {
            updateTimer = new System.Timers.Timer();
            updateTimer.Interval = updateInterval;
            // One-shot timer, rescheduled by the handler, so a slow download never overlaps the
            // next run.
            updateTimer.AutoReset = false;
            updateTimer.Elapsed += new ElapsedEventHandler(updateTimer_Elapsed);
            updateTimer.Start();
        }
        #endregion Private helper methods

        #region Event Handlers
        private void updateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (keepRunning)
            {
                try
                {
                    // A refresh that throws keeps the old lists; the finally block still schedules
                    // the next one.
                    UpdateLists();
                }
                finally
                {
                    // Detaching the handler lets the finished timer stop referencing this instance
                    // before it is replaced.
                    updateTimer.Elapsed -= updateTimer_Elapsed;
                    StartTimer();
                }
            }
        }
        #endregion Event Handlers
    }
}
