using System.Collections.Generic;

namespace DraleLin.Interfaces
{
    /// <summary>
    /// The result of a lookup against a DNSBL service
    /// </summary>
    public interface IDNSBLResult
    {
        /// <summary>
        /// Gets the DNSBL checker used for this result
        /// </summary>
        IDNSBL DNSBLCheckerUsed { get; }

        /// <summary>
        /// True if the lookup value was registered through the service used
        /// </summary>
        bool IsBlackListed { get; }

        /// <summary>
        /// Provides any additional information about the result (May not be provided by all DNSBL services)
        /// </summary>
        List<DraleLin.Interfaces.KeyValuePair<string, string>> AdditionalInformation { get; }

        /// <summary>
        /// Return true if the lookup was for an ip address
        /// </summary>
        bool IPLookup { get; }

        /// <summary>
        /// Return true if the lookup was for a domain name
        /// </summary>
        bool DomainNameLookup { get; }

        /// <summary>
        /// Gets the original value that was looked up
        /// </summary>
        string LookupValue { get; }
    }
}
