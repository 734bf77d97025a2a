namespace ZWinPcap {
    
	/// <summary>
	/// Captures information about a network device type.
	/// </summary>
	public class NetworkDevice {
        private NetworkDeviceInformation info;
        /// <summary>
        /// Zero means no capture handle is held. This class only records the value and never opens
        /// or closes a handle.
        /// </summary>
        private System.IntPtr handle;

		/// <summary>
		/// Gets or sets the handle.
		/// </summary>
		/// <value>The handle.</value>
        public System.IntPtr Handle {
            get {
                return handle;
            }
            set {
                handle = value;
            }
        }

		/// <summary>
		/// Gets the info.
		/// </summary>
		/// <value>The info.</value>
        public NetworkDeviceInformation Info {
            get {
                return info;
            }
        }

		/// <summary>
		/// Gets a value indicating whether this <see cref="NetworkDevice"/> is open.
		/// </summary>
		/// <value><c>true</c> if open; otherwise, <c>false</c>.</value>
        public bool Open {
            get {
                return Handle != System.IntPtr.Zero;
            }
        }

		/// <summary>
		/// A device created without a handle starts with zero, so Open is false.
		/// </summary>
		public NetworkDevice(NetworkDeviceInformation info) : this(info, System.IntPtr.Zero) {
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="NetworkDevice"/> class.
		/// </summary>
		/// <param name="info">The info.</param>
		/// <param name="handle">The handle.</param>
        public NetworkDevice(NetworkDeviceInformation info, System.IntPtr handle) {
            this.info = info;
            this.handle = handle;
        }

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
        public override string ToString() {
            // This throws when info is null. Otherwise it returns the description, which may
            // itself be null.
            return Info.ToString();
        }
    }
}
