using System;
using System.Net;
using System.Xml.Serialization;

namespace ZWinPcap {

	/// <summary>
    /// Stores model data about a network device.
    /// </summary>
    public class NetworkDeviceInformation {
        private string name;
        private string description;
        /// <summary>
        /// The four address values hold an IPv4 address with the first octet in the most
        /// significant byte, so 0x0A000001 reads as 10.0.0.1. Addresses whose first octet is 128 or
        /// more are negative here.
        /// </summary>
        private int address;
        private int netmask;
        private int broadcast;
        private int destination;
        private bool isLoopback;
        private uint flags;

        /// <summary>
        /// These are built lazily by the getters below. XmlSerializer ignores private fields, so
        /// they are never written out.
        /// </summary>
        private IPAddress ipAddress;
        private IPAddress subnetMask;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [XmlAttribute("name")]
        public string Name {
            get {
                return name;
            }
            set {
                name = value;
            }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        [XmlAttribute("description")]
        public string Description {
            get {
                return description;
            }
            set {
                description = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is loopback.
        /// </summary>
        /// <value><c>true</c> if this instance is loopback; otherwise, <c>false</c>.</value>
        [XmlAttribute("loopback")]
        public bool Loopback {
            get {
                return isLoopback;
            }
            set {
                isLoopback = value;
            }
        }

        /// <summary>
        /// Gets or sets the flags.
        /// </summary>
        /// <value>The flags.</value>
        [XmlAttribute("flags")]
        public uint Flags {
            get {
                return flags;
            }
            set {
                flags = value;
            }
        }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>The address.</value>
        [XmlAttribute("address")]
        public int Address {
            get {
                return address;
            }
            set {
                address = value;
            }
        }

        /// <summary>
        /// Gets or sets the netmask.
        /// </summary>
        /// <value>The netmask.</value>
        [XmlAttribute("netmask")]
        public int Netmask {
            get {
                return netmask;
            }
            set {
                netmask = value;
            }
        }

        /// <summary>
        /// Gets or sets the broadcast address.
        /// </summary>
        /// <value>The broadcast address.</value>
        [XmlAttribute("broadcast")]
        public int Broadcast {
            get {
                return broadcast;
            }
            set {
                broadcast = value;
            }
        }

        /// <summary>
        /// Gets or sets the destination.
        /// </summary>
        /// <value>The destination.</value>
        [XmlAttribute("destination")]
        public int Destination {
            get {
                return destination;
            }
            set {
                destination = value;
            }
        }

        /// <summary>
        /// The cached IP number.
        /// </summary>
        private long ipNumber = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkDeviceInformation"/> class.
        /// </summary>
        /// <param name="name">Device key name</param>
        /// <param name="description">Device description</param>
        /// <param name="address">Address in 32bit integer format</param>
        /// <param name="netmask">Netmask in 32bit integer format</param>
        /// <param name="broadcast">Braodcast in 32bit integer format</param>
        /// <param name="destination">Destination in 32bit integer format</param>
        /// <param name="isLoopback">if set to <c>true</c> [is loopback].</param>
        /// <param name="flags">The flags.</param>
        internal NetworkDeviceInformation(string name, string description, int address, int netmask, int broadcast, int destination, bool isLoopback, uint flags) {
            this.name = name;
            this.description = description;
            this.address = address;
            this.netmask = netmask;
            this.broadcast = broadcast;
            this.destination = destination;
            this.isLoopback = isLoopback;
            this.flags = flags;
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. Fields start at zero or null
        /// until the XML attributes fill them.
        /// </summary>
        public NetworkDeviceInformation() { }

        /// <summary>
        /// Gets the IP address of this network device.
        /// </summary>
        public IPAddress GetIPAddress() {
            // This is parsed on the first call and then kept. A later assignment to Address does
            // not refresh it.
            if (ipAddress == null) {
                ipAddress = IPAddress.Parse(NetworkDeviceInformation.ToIPString(address));
            }
            return ipAddress;
        }

        /// <summary>
        /// Gets the IP number.
        /// </summary>
        public long GetIPNumber() {
            // -1 means not yet computed. ToIPNumber also returns -1 on failure, so a failed
            // conversion is retried on every call. A later change to Address is not picked up.
            if (ipNumber  < 0) {
                ipNumber = NetworkDeviceInformation.ToIPNumber(this.Address);
            }

            return ipNumber;
        }

        /// <summary>
        /// Gets the subnet mask of this network device
        /// </summary>
        public IPAddress GetSubnetMask() {
            // This is cached from Netmask on the first call, the same way as the IP address.
            if (subnetMask == null) {
                subnetMask = IPAddress.Parse(NetworkDeviceInformation.ToIPString(this.Netmask));
            }

            return subnetMask;
        }

        /// <summary>
        /// Show whether the given instance is equal to this instance
        /// </summary>
        public override bool Equals(object obj) {
            // An argument that is null or not a device becomes null through "as" and compares
            // unequal.
            return this.Equals(obj as NetworkDeviceInformation);
        }

        /// <summary>
        /// Checks whether the given device is equal to this instance
        /// </summary>
        public bool Equals(NetworkDeviceInformation device) {
            return NetworkDeviceInformation.Equals(this, device);
        }

        /// <summary>
        /// Shows whether the given instances are equal
        /// </summary>
        public static bool operator ==(NetworkDeviceInformation a, NetworkDeviceInformation b) {
            return NetworkDeviceInformation.Equals(a, b);
        }

        /// <summary>
        /// Shows whether the given instances are not equal
        /// </summary>
        public static bool operator !=(NetworkDeviceInformation a, NetworkDeviceInformation b) {
            return !NetworkDeviceInformation.Equals(a, b);
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        public override int GetHashCode() {
            // This combines the same eight values that Equals compares, so equal devices hash
            // alike. All eight are settable, so changing one changes the hash of an object already
            // held in a hash-based collection.
            return Address ^ Broadcast ^ (Description == null ? 0 : Description.GetHashCode()) ^ Destination ^ (int)Flags ^ Loopback.GetHashCode() ^ (Name == null ? 0 : Name.GetHashCode()) ^ Netmask;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString() {
            // This is null when no description was set.
            return description;
        }

        /// <summary>
        /// Gets the IP number.
        /// </summary>
        /// <param name="buffer">The ip buffer.</param>
        /// <param name="offset">The offset.</param>
        public static long GetIPNumber(byte[] buffer, int offset) {
            long number;
            // Four bytes are read from offset, first byte most significant: {192,168,1,1} gives
            // 3232235777. Offset + 3 must lie inside the buffer or indexing throws. The result is
            // always in 0..4294967295.
            long ipnumber = 0;

            number = buffer[offset++];

            if (number < 0) {
                number += 256;
            }
            ipnumber += number << 24;

            number = buffer[offset++];

            if (number < 0) {
                number += 256;
            }
            ipnumber += number << 16;

            number = buffer[offset++];

            if (number < 0) {
                number += 256;
            }
            ipnumber += number << 8;

            number = buffer[offset++];

            if (number < 0) {
                number += 256;
            }
            ipnumber += number;

            return ipnumber;
        }

        /// <summary>
        /// Convert the given integer to an ip address readable
        /// format.
        /// </summary>
        /// <param name="ip">Integer ip address to convert</param>
        /// <returns>IP Address string</returns>
        private static string ToIPString(int ip) {
            // The cast keeps the bit pattern, so -1 becomes 4294967295 and prints as
            // 255.255.255.255.
            return ToIPString((uint)ip);
        }

        /// <summary>
        /// Converts the given unsigned integer ip address to an readable
        /// format.
        /// </summary>
        private static string ToIPString(uint ip) {
            // The divisions take the bytes from most to least significant: 3232235777 gives 192,
            // 168, 1 and 1.
            uint n1 = ((ip / (256 * 256 * 256)) % 256);
            uint n2 = ((ip / (256 * 256)) % 256);
            uint n3 = ((ip / (256)) % 256);
            uint n4 = ip % 256;

            return n1 + "." + n2 + "." + n3 + "." + n4;
        }

        /// <summary>
        /// Returns a 64 bit integer representing the network address.
        /// </summary>
        private static long ToIPNumber(int ip) {
            long ipnumber = -1;

            try {
                string[] values = NetworkDeviceInformation.ToIPString(ip).Split('.');
                byte[] ipBuffer = new byte[4];

                // Only a four-part string is converted; anything else leaves -1.
                if (values.Length == 4) {
                    for (int i = 0; i < values.Length; i++) {
                        ipBuffer[i] = Convert.ToByte(values[i]);
                    }

                    ipnumber = NetworkDeviceInformation.GetIPNumber(ipBuffer, 0);
                }
            } catch {
            }

            return ipnumber;
        }

        /// <summary>
        /// Check if the two network device instances are equal
        /// </summary>
        /// <param name="a">The instance to examine</param>
        /// <param name="b">The instance to compare with</param>
        /// <returns>true if equal otherwise false</returns>
        private static bool Equals(NetworkDeviceInformation a, NetworkDeviceInformation b) {
            // The same reference counts as equal, and that includes both arguments being null.
            if(ReferenceEquals(a, b)) {
                return true;
            }

            // The casts to object make this a reference test. Without them the overloaded ==
            // operator would call back into this method.
            if(((object) a) == null || ((object) b) == null) {
                return false;
            }

            // Strings compare by value. The cached IP fields take no part in equality.
            return (a.Address == b.Address &&
                a.Broadcast == b.Broadcast &&
                a.Description == b.Description &&
                a.Destination == b.Destination &&
                a.Flags == b.Flags &&
                a.Loopback == b.Loopback &&
                a.Name == b.Name &&
                a.Netmask == b.Netmask);
        }
    }
}
