using System;
using System.Collections.Generic;
using BrilaVikFenrisBrilaVik.Http;
using System.Threading;
using System.Timers;
using System.Net;
using DraleLin.Interfaces;

namespace DraleLin.Implementations.ZeusTracker
{
    /// <summary>
    /// Class doing all the domain/ip lookup against zeustracker.abuse.ch
    /// </summary>
    public class ZeusDNSBL : IDNSBL
    {
        #region Variables
        private Dictionary<string, string> domainLookupList;
        private Dictionary<string, string> ipLookupList;
        private bool autoUpdate = false;
        private System.Timers.Timer updateTimer;
        private bool keepRunning = false;
        private double updateInterval = 15 * 60 * 1000;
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
                return "ZeusDNSBL";
            }
        }

        /// <summary>
        /// Sets/Gets the update interval in milliseconds
        /// </summary>
        public double UpdateInterval
        {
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
        /// Default constructor of the ZeusDNSBL
        /// </summary>
        public ZeusDNSBL()
        {
        }

        /// <summary>
        /// Cosntructor of the ZeusDNSBL class
        /// </summary>
        /// <param name="autoUpdate">True to specify we should autoupdate</param>
        public ZeusDNSBL(bool autoUpdate)
        {
            AutoUpdate = autoUpdate;
        }

        /// <summary>
        /// Constructor of the ZeusDNSBL class
        /// </summary>
        /// <param name="autoUpdate">True to specify we should autoupdate</param>
        /// <param name="updateInterval">The update interval in milliseconds, defaults to 15 minutes</param>
        public ZeusDNSBL(bool autoUpdate, double updateInterval)
        {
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
        private void UpdateLists()
        {
            lock (syncLock)
            {
                Dictionary<string, string> domainList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> ipList = new Dictionary<string, string>();

                HttpManager manager = new HttpManager();

                Exception ex = null;
                string domainBlockList = manager.GetHttpContent("https://zeustracker.abuse.ch/blocklist.php?download=domainblocklist", ref ex);
                if (ex == null)
                {
                    string[] items = domainBlockList.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < items.Length; ++i)
                    {
                        if (!string.IsNullOrEmpty(items[i]))
                        {
                            if (items[i].IndexOf("#") == -1)
                            {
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

                string ipBlockList = manager.GetHttpContent("https://zeustracker.abuse.ch/blocklist.php?download=ipblocklist", ref ex);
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
                    updateTimer.Elapsed -= updateTimer_Elapsed;
                    StartTimer();
                }
            }
        }
        #endregion Event Handlers
    }
}
