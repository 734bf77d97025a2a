using System;
using System.Collections.Generic;
using DraleLin.Implementations.ZeusTracker;
using DraleLin.Interfaces;
using System.Threading;

namespace DraleLin
{
    /// <summary>
    /// Class doing all the domainname/ip address checks against the DNSBL services available
    /// </summary>
    public sealed class DNSBLLookup
    {
        #region Variables

        /// <summary>
        /// Event for Synchronization with DNSBL lists completed
        /// </summary>
        public event EventHandler<DNSBLSyncCompletedEventArgs> SyncCompleted;

        /// <summary>
        /// Event for initialization of the DNSBLLookup class completed
        /// </summary>
        public event EventHandler<DNSBLInitCompletedEventArgs> InitCompleted;

        /// <summary>
        /// Replaced on the loader thread by Init once every processor is created. Lookups made
        /// before that see an empty list.
        /// </summary>
        private List<IDNSBL> lookupProcessors = new List<IDNSBL>();

        /// <summary>
        /// Created once by the static constructor. The public field can still be reassigned by
        /// callers.
        /// </summary>
        public static DNSBLLookup Instance;

        private bool isInitialized = false;

        #endregion Variables

        #region Constructors
        static DNSBLLookup()
        {
            Instance = new DNSBLLookup();
        }

        private DNSBLLookup()
        {

        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets/Sets if the filters are done initialized or not
        /// </summary>
        public bool IsInitialized
        {
            get { return isInitialized; }
            set { isInitialized = value; }
        }
        #endregion Properties

        #region Public interface
        
        /// <summary>
        /// Called to lookup a name on all the DNSBL registered services 
        /// </summary>
        /// <param name="domainName">The name of a domain to do a DNSBL check against</param>
        /// <returns>A list of IDNSBLResult objects if a match is found against a DNSBL service</returns>
        public List<IDNSBLResult> LookupDomainName(string domainName)
        {
            List<IDNSBLResult> result = new List<IDNSBLResult>();

            for (int i = 0; i < lookupProcessors.Count; ++i)
            {
                try
                {
                    IDNSBLResult currentResult = lookupProcessors[i].CheckName(domainName);
                    if (currentResult != null)
                    {
                        result.Add(currentResult);
                    }
                }
                catch (Exception)
                { }
            }

            return result;
        }

        /// <summary>
        /// Checks an array of names against the DNSBL services for blockage
        /// </summary>
        /// <param name="domainNames">List of names to do lookup on</param>
        public List<IDNSBLResult> LookupDomainName(string[] domainNames)
        {
            List<IDNSBLResult> result = new List<IDNSBLResult>();

            for (int i = 0; i < lookupProcessors.Count; ++i)
            {
                try
                {
                    IDNSBLResult[] currentResult = lookupProcessors[i].CheckName(domainNames);                    
                    if (currentResult != null)
                    {
                        for (int j = 0; j < currentResult.Length; ++j)
                        {
                            if (currentResult[j] != null)
                            {
                                result.Add(currentResult[j]);
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }

            return result;
        }

        /// <summary>
        /// Called to lookup an ip address on all the DNSBL registered services
        /// </summary>
        /// <param name="ipAddress">The IP Address to check agains DNSBL services</param>
        /// <returns>A list of IDNSBLResult objects if a match is found against a DNSBL service</returns>
        public List<IDNSBLResult> LookupIpAddress(string ipAddress)
        {
            List<IDNSBLResult> result = new List<IDNSBLResult>();

            for (int i = 0; i < lookupProcessors.Count; ++i)
            {
                try
                {
                    IDNSBLResult currentResult = lookupProcessors[i].CheckIpAddress(ipAddress);
                    if (currentResult != null)
                    {
                        result.Add(currentResult);
                    }
                }
                catch (Exception)
                { }                
            }

            return result;
        }

        /// <summary>
        /// Checks an array of names against the DNSBL services for blockage
        /// </summary>
        /// <param name="ipAddresses">An array of IP Addresses to check against DNSBL services</param>
        public List<IDNSBLResult> LookupIpAddress(string[] ipAddresses)
        {
            List<IDNSBLResult> result = new List<IDNSBLResult>();

            for (int i = 0; i < lookupProcessors.Count; ++i)
            {
                try
                {
                    IDNSBLResult[] currentResult = lookupProcessors[i].CheckIpAddress(ipAddresses);                   
                    if (currentResult != null)
                    {
                        for (int j = 0; j < currentResult.Length; ++j)
                        {
                            if (currentResult[j] != null)
                            {
                                result.Add(currentResult[j]);
                            }
                        }
                    }
                }
                catch (Exception)
                { }                
            }

            return result;
        }

        /// <summary>
        /// Method to call to initialize the filtering
        /// </summary>
        public void Init()
        {
            // Returns at once. Completion is reported through InitCompleted on the background
            // thread.
            LoadAdditionalProcessors();
        }

        /// <summary>
        /// Closes down the DNSBLLookup. Threads are being closed down etc
        /// </summary>
        public void Close()
        {
            // Stop only clears each processor's flag. A timer that is already pending still fires
            // once more.
            for (int i = 0; i < lookupProcessors.Count; ++i)
            {
                lookupProcessors[i].Stop();
            }
        }

        /// <summary>
        /// Method to call to synchronize the filter lists from the various DNSBL services
        /// </summary>
        public void SynchronizeLists()
        {
            bool completed = true;
            for (int i = 0; i < lookupProcessors.Count; ++i)
            {
                try
                {
                    lookupProcessors[i].UpdateList();
                }
                catch (Exception)
                {
                    completed = false;
                }
            }

            // The handler runs on whatever thread called this, which is the loader thread during
            // Init.
            if(SyncCompleted != null)
            {
                SyncCompleted(this, new DNSBLSyncCompletedEventArgs(completed));
            }
        }
        #endregion Public interface

        #region Private helper functions

        /// <summary>
        /// Private helper method to Load any processor plugin available
        /// </summary>
        private void LoadAdditionalProcessors()
        {
            Thread th = new Thread(new ThreadStart(ThreadedLoader));
            // A background thread does not keep the process alive if loading is still running at
            // exit.
            th.IsBackground = true;
            th.Start();
        }

        private void ThreadedLoader()
        {
            //Load the zeustracker dvf list
            List<IDNSBL> processors = new List<IDNSBL>();
            processors.Add(new ZeusDNSBL());
            processors.Add(new DraleLin.Implementations.SpyEyeTracker.SpyEyeDNSBL());
            processors.Add(new DraleLin.Implementations.PalevoTracker.PalevoDNSBL());
            // Lookups on other threads see the old list or the filled one, never one being filled.
            lookupProcessors = processors;

            // Syncing before setting isInitialized means IsInitialized only turns true once every
            // processor has attempted a download.
            SynchronizeLists();

            isInitialized = true;

            if (InitCompleted != null)
            {
                InitCompleted(this, new DNSBLInitCompletedEventArgs(true));
            }
        }
        #endregion Private helper functions
    }
}
