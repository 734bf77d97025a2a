using System.Collections.Generic;
using DraleLin.Interfaces;

namespace DraleLin.Implementations
{
    /// <summary>
    /// Generic DNSBL result implementation
    /// </summary>
    public class GenericDNSBLResult : IDNSBLResult
    {
        #region Variables
        
        /// <summary>
        /// Fields are set only by the constructor, so a result never changes after it is created.
        /// </summary>
        private IDNSBL dnsblCheckerUsed;
        private bool isBlackListed;
        /// <summary>
        /// Kept as the same list instance the caller passed in, so later changes to that list show
        /// up through AdditionalInformation.
        /// </summary>
        private List<DraleLin.Interfaces.KeyValuePair<string, string>> additionalInformation;
        /// <summary>
        /// The ipLookup and domainNameLookup flags are independent. The checkers shown pass exactly
        /// one of them as true.
        /// </summary>
        private bool ipLookup;
        private bool domainNameLookup;
        /// <summary>
        /// Holds the value as the checker passed it, for example the IPv4 address text after
        /// conversion from a uint or byte array.
        /// </summary>
        private string lookupValue;
        #endregion Variables

        #region Properties

        /// <summary>
        /// Gets the DNSBL checker used for this result
        /// </summary>
        public IDNSBL DNSBLCheckerUsed
        {
            get { return dnsblCheckerUsed; }
        }

        /// <summary>
        /// True if the lookup value was registered through the service used
        /// </summary>
        public bool IsBlackListed
        {
            get { return isBlackListed; }
        }

        /// <summary>
        /// Provides any additional information about the result (May not be provided by all DNSBL services)
        /// </summary>
        public List<DraleLin.Interfaces.KeyValuePair<string, string>> AdditionalInformation
        {
            get { return additionalInformation; }
        }

        /// <summary>
        /// Return true if the lookup was for an ip address
        /// </summary>
        public bool IPLookup
        {
            get { return ipLookup; }
        }

        /// <summary>
        /// Return true if the lookup was for a domain name
        /// </summary>
        public bool DomainNameLookup
        {
            get { return domainNameLookup; }
        }

        /// <summary>
        /// Gets the original value that was looked up
        /// </summary>
        public string LookupValue
        {
            get { return lookupValue; }
        }
        #endregion Properties

        #region Constructors

        /// <summary>
        /// Constructor of the GenericDNSBLResult class
        /// </summary>
        public GenericDNSBLResult(IDNSBL dnsblCheckerUsed, bool isBlackListed, List<DraleLin.Interfaces.KeyValuePair<string, string>> additionalInformation,
            bool ipLookup, bool domainNameLookup, string lookupValue)
        {
            this.dnsblCheckerUsed = dnsblCheckerUsed;
            this.isBlackListed = isBlackListed;
            this.additionalInformation = additionalInformation;
            this.ipLookup = ipLookup;
            this.domainNameLookup = domainNameLookup;
            this.lookupValue = lookupValue;
        }
        #endregion Constructors
    }
}
