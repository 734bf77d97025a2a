namespace DraleLin.Interfaces
{
    /// <summary>
    /// Interface of a DNSBL list processor used by DNSBLLookup
    /// </summary>
    public interface IDNSBL
    {
        /// <summary>
        /// Gets the name of this plugin
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Updates the lists of the ip/domains blocked
        /// </summary>
        void UpdateList();

        /// <summary>
        /// Terminates the AutoUpdate timer if it exists
        /// </summary>
        void Stop();

        /// <summary>
        /// Checks a domainname against the lists
        /// </summary>
        IDNSBLResult CheckName(string name);

        /// <summary>
        /// Checks an array of names against the lists
        /// </summary>
        IDNSBLResult[] CheckName(string[] names);

        /// <summary>
        /// Checks an IpAddress against the lists
        /// </summary>
        IDNSBLResult CheckIpAddress(string ipAddress);

        /// <summary>
        /// Checks an array of ip addresses against the lists
        /// </summary>
        IDNSBLResult[] CheckIpAddress(string[] ipAddresses);
    }
}
