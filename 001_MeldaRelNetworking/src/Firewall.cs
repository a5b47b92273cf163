using System;
using System.ComponentModel;
using System.Collections;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace MeldaRel.Networking
{
	public partial class Firewall : System.ComponentModel.Component, System.ComponentModel.ISupportInitialize
	{
        /// <summary>
        /// Adapts a COM VARIANT enumerator to IEnumerable so foreach can walk the connections.
        /// GetEnumerator returns the object itself and does not call Reset, so one instance gives
        /// one pass, and a second foreach continues where the first stopped.
        /// </summary>
        private class IEnumVARIANT : IEnumerable, IEnumerator
        {
            /// <summary>
            /// The wrapped COM enumerator. Add passes the result of an as-cast, so this is null
            /// when the _NewEnum object lacks that interface; MoveNext then throws, and Add's catch
            /// records the message.
            /// </summary>
            private UCOMIEnumVARIANT e = null;
            /// <summary>
            /// Item from the last successful MoveNext; null before the first call, after the end
            /// and after Reset.
            /// </summary>
            private object current = null;

            public IEnumVARIANT(UCOMIEnumVARIANT e)
            {
                this.e = e;
            }

            public IEnumerator GetEnumerator()
            {
                return this;
            }

            public bool MoveNext()
            {
                // Scratch buffer for the one VARIANT that Next writes (16 bytes in a 32-bit process,
                // 24 in a 64-bit one). The finally block frees it whether or not an item was fetched.
                IntPtr pv = Marshal.AllocCoTaskMem(8 + 2 * IntPtr.Size);

                try 
                {
                    // Asks for one element with no fetched-count pointer. Any result other than
                    // zero (S_OK) means no element came back, which ends the foreach.
                    if (e.Next(1, (int)pv, 0) != 0)
                    {
                        current = null;
                        return false;
                    }
                    // Turns the VARIANT written into the buffer into a managed object, here the
                    // connection that foreach casts to INetConnection.
                    current = Marshal.GetObjectForNativeVariant(pv);
                    return true;
                }
                finally 
                {
                    Marshal.FreeCoTaskMem(pv);
                }
            }

            public object Current
            {
                get { return current; }
            }

            public void Reset()
            {
                current = null;
                // Rewinds the COM enumerator so the next MoveNext starts again from the first
                // item.
                e.Reset();
            }
        }

        #region Constants & COM enumerations
        /// <summary>
        /// Failure text used whenever no mapping is in place: it is the initial value of failure
        /// and what Remove puts back.
        /// </summary>
        private const string DEFAULT_FAILURE_PROPERTY_VALUE = "The current application is presently not using the firewall.";

        /// <summary>
        /// Values cast to byte for AddPortMapping. They equal the IP protocol numbers of TCP and
        /// UDP because ProtocolType uses those numbers.
        /// </summary>
        private enum NAT_PROTOCOL_TYPE
        {
            NAT_PROTOCOL_TCP = (int)ProtocolType.Tcp, 
            NAT_PROTOCOL_UDP = (int)ProtocolType.Udp
        }

        private enum SHARINGCONNECTIONTYPE
        {
            ICSSHARINGTYPE_PUBLIC,
            ICSSHARINGTYPE_PRIVATE
        };

        /// <summary>
        /// Bits of INetConnectionProps.Characteristics. Add tests FIREWALLED and SHARED together,
        /// so either bit is enough.
        /// </summary>
        [Flags] private enum NETCON_CHARACTERISTIC_FLAGS
        {
            NCCF_NONE = 0,
            NCCF_ALL_USERS = 0x00000001,
            NCCF_ALLOW_DUPLICATION = 0x00000002,
            NCCF_ALLOW_REMOVAL = 0x00000004,
            NCCF_ALLOW_RENAME = 0x00000008,
            NCCF_SHOW_ICON = 0x00000010,
            NCCF_INCOMING_ONLY = 0x00000020,
            NCCF_OUTGOING_ONLY = 0x00000040,
            NCCF_BRANDED = 0x00000080,
            NCCF_SHARED = 0x00000100,
            NCCF_BRIDGED = 0x00000200,
            NCCF_FIREWALLED = 0x00000400,
            NCCF_DEFAULT = 0x00000800
        };

        private enum ICS_TARGETTYPE 
        { 
            ICSTT_NAME, 
            ICSTT_IPADDRESS 
        };

        private enum NETCON_STATUS 
        { 
            NCS_DISCONNECTED, 
            NCS_CONNECTING, 
            NCS_CONNECTED, 
            NCS_DISCONNECTING, 
            NCS_HARDWARE_NOT_PRESENT, 
            NCS_HARDWARE_DISABLED, 
            NCS_HARDWARE_MALFUNCTION, 
            NCS_MEDIA_DISCONNECTED, 
            NCS_AUTHENTICATING, 
            NCS_AUTHENTICATION_SUCCEEDED, 
            NCS_AUTHENTICATION_FAILED, 
            NCS_INVALID_ADDRESS, 
            NCS_CREDENTIALS_REQUIRED
        }

        private enum NETCON_TYPE 
        { 
            NCT_DIRECT_CONNECT, 
            NCT_INBOUND, 
            NCT_INTERNET, 
            NCT_LAN, 
            NCT_PHONE, 
            NCT_TUNNEL, 
            NCT_BRIDGE 
        }

        /// <summary>
        /// Add skips connections of the two shared-access-host media types even when they carry a
        /// matching flag.
        /// </summary>
        private enum NETCON_MEDIATYPE 
        { 
            NCM_NONE,                 // Node does not have media (root folder)
            NCM_DIRECT,                 // Direct PC to PC cable (parallel, serial, infrared, and so on)
            NCM_ISDN,                     // ISDN
            NCM_LAN,                     // LAN
            NCM_PHONE,                 // Analog phone lines
            NCM_TUNNEL,                 // Virtual Private Network on either IP or IPX
            NCM_PPPOE,                 // RAS Device that's using PPPOE
            NCM_BRIDGE,                 // Network Bridge
            NCM_SHAREDACCESSHOST_LAN,    // Shared Access over a LAN
            NCM_SHAREDACCESSHOST_RAS    // Shared Access over a RAS
        }

        [Flags] private enum SHARINGCONNECTION_ENUM_FLAGS
        {
            ICSSC_DEFAULT,
            ICSSC_ENABLED
        };
        #endregion

        #region COM interfaces
        /// <summary>The Windows sharing manager (HNetCfg.HNetShare), which holds the port mappings.</summary>
        [ComImport, Guid("5C63C1AD-3956-4FF8-8486-40034758315B")]
        private class NetSharingManager { }

        /// <summary>
        /// For these ComImport interfaces, the order of members gives their vtable slots, so
        /// entries must not be reordered; the DispIds serve late-bound callers.
        /// </summary>
        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.GuidAttribute("33C4643C-7811-46FA-A89A-768597BD7223")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
        private interface INetSharingEveryConnectionCollection
        {
            /// <summary>
            /// DispId -1 is the standard _NewEnum member; it returns the enumerator as IUnknown,
            /// which Add casts to UCOMIEnumVARIANT.
            /// </summary>
            [System.Runtime.InteropServices.DispIdAttribute(-1)]
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.IUnknown)]
            object get__NewEnum();

            [System.Runtime.InteropServices.DispIdAttribute(1)]
            int Count { get; }
        }

        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.GuidAttribute("24B7E9B5-E38F-4685-851B-00892CF5F940")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
        private interface INetSharingPortMappingProps
        {
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.BStr)]
            string get_Name();

            [System.Runtime.InteropServices.DispIdAttribute(2)]
            byte IPProtocol { get; }

            [System.Runtime.InteropServices.DispIdAttribute(3)]
            int ExternalPort { get; }

            [System.Runtime.InteropServices.DispIdAttribute(4)]
            int InternalPort { get; }

            [System.Runtime.InteropServices.DispIdAttribute(5)]
            int Options { get; }

            [System.Runtime.InteropServices.DispIdAttribute(6)]
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.BStr)]
            string get_TargetName();

            [System.Runtime.InteropServices.DispIdAttribute(7)]
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.BStr)]
            string get_TargetIPAddress();

            [System.Runtime.InteropServices.DispIdAttribute(8)]
            bool Enabled { get; }
        }

        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.GuidAttribute("C08956B1-1CD3-11D1-B1C5-00805FC1270E")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
        private interface INetSharingPortMapping
        {
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            void Disable();

            [System.Runtime.InteropServices.DispIdAttribute(2)]
            void Enable();

            [System.Runtime.InteropServices.DispIdAttribute(3)]
            INetSharingPortMappingProps Properties { get; }

            [System.Runtime.InteropServices.DispIdAttribute(4)]
            void Delete();
        }

        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.GuidAttribute("02E4A2DE-DA20-4E34-89C8-AC22275A010B")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
        private interface INetSharingPortMappingCollection
        {
            [System.Runtime.InteropServices.DispIdAttribute(-1)]
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.IUnknown)]
            object get__NewEnum();

            [System.Runtime.InteropServices.DispIdAttribute(1)]
            int Count {get;}
        }
        

        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.GuidAttribute("7D7A6355-F372-4971-A149-BFC927BE762A")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
        private interface INetSharingPublicConnectionCollection
        {
            [System.Runtime.InteropServices.DispIdAttribute(-1)]
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.IUnknown)]
            object get__NewEnum();

            [System.Runtime.InteropServices.DispIdAttribute(1)]
            int Count { get; }
        }

        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.GuidAttribute("38AE69E0-4409-402A-A2CB-E965C727F840")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
        private interface INetSharingPrivateConnectionCollection
        {
            [System.Runtime.InteropServices.DispIdAttribute(-1)]
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.IUnknown)]
            object get__NewEnum();
            
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            int Count { get; }
        }
        
        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.GuidAttribute("C08956B7-1CD3-11D1-B1C5-00805FC1270E")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
        private interface INetSharingManager
        {
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            bool SharingInstalled { get; }

            [System.Runtime.InteropServices.DispIdAttribute(2)]
            INetSharingPublicConnectionCollection get_EnumPublicConnections(SHARINGCONNECTION_ENUM_FLAGS Flags);

            [System.Runtime.InteropServices.DispIdAttribute(3)]
            INetSharingPrivateConnectionCollection get_EnumPrivateConnections(SHARINGCONNECTION_ENUM_FLAGS Flags);
        
            [System.Runtime.InteropServices.DispIdAttribute(6)]
            INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection pNetConnection);
        
            [System.Runtime.InteropServices.DispIdAttribute(7)]
            INetSharingEveryConnectionCollection get_EnumEveryConnection();
        
            [System.Runtime.InteropServices.DispIdAttribute(8)]
            INetConnectionProps get_NetConnectionProps(INetConnection pNetConnection);
        }
        

        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.GuidAttribute("C08956B6-1CD3-11D1-B1C5-00805FC1270E")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
        private interface INetSharingConfiguration
        {
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            bool SharingEnabled {get;}

            [System.Runtime.InteropServices.DispIdAttribute(2)]
            SHARINGCONNECTIONTYPE SharingConnectionType {get;}

            [System.Runtime.InteropServices.DispIdAttribute(3)]
            void DisableSharing();

            [System.Runtime.InteropServices.DispIdAttribute(4)]
            void EnableSharing(SHARINGCONNECTIONTYPE type);

            [System.Runtime.InteropServices.DispIdAttribute(5)]
            bool InternetFirewallEnabled {get;}

            [System.Runtime.InteropServices.DispIdAttribute(6)]
            void DisableInternetFirewall();

            [System.Runtime.InteropServices.DispIdAttribute(7)]
            void EnableInternetFirewall();

            [System.Runtime.InteropServices.DispIdAttribute(8)]
            INetSharingPortMappingCollection get_EnumPortMappings(SHARINGCONNECTION_ENUM_FLAGS flags);

            /// <summary>
            /// Creates a mapping on this connection. Add passes the same port as external and
            /// internal port, options 0, and the loopback address as an IP-address target.
            /// </summary>
            [System.Runtime.InteropServices.DispIdAttribute(9)]
            INetSharingPortMapping AddPortMapping([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(UnmanagedType.BStr)] string bstrName, byte ucIPProtocol, ushort usExternalPort, ushort usInternalPort, uint dwOptions, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(UnmanagedType.BStr)] string bstrTargetNameOrIPAddress, ICS_TARGETTYPE eTargetType);

            [System.Runtime.InteropServices.DispIdAttribute(10)]
            void RemovePortMapping(INetSharingPortMapping pMapping);
        }

        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.GuidAttribute("F4277C95-CE5B-463D-8167-5662D9BCAA72")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
        private interface INetConnectionProps
        {
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            string get_Guid();

            [System.Runtime.InteropServices.DispIdAttribute(2)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            string get_Name();

            [System.Runtime.InteropServices.DispIdAttribute(3)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            string get_DeviceName();

            [System.Runtime.InteropServices.DispIdAttribute(4)]
            NETCON_STATUS Status { get;}

            [System.Runtime.InteropServices.DispIdAttribute(5)]
            NETCON_MEDIATYPE MediaType { get;}

            [System.Runtime.InteropServices.DispIdAttribute(6)]
            uint Characteristics { get;}
        }

        /// <summary>
        /// IUnknown-based, so it has no DispIds and its methods are called purely by vtable
        /// position. Add only passes instances of it back to the sharing manager.
        /// </summary>
        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        [System.Runtime.InteropServices.GuidAttribute("C08956A1-1CD3-11D1-B1C5-00805FC1270E")]
        private interface INetConnection
        {
            void Connect();
            void Disconnect();
            void Delete();
            [return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.Interface)]
            INetConnection Duplicate(
                [MarshalAs(UnmanagedType.LPWStr)][In]string pszwDuplicateName);
            void GetProperties(out NETCON_PROPERTIES ppProps);
            void GetUiObjectClassId(
                [In, Out] ref Guid pclsid);
            void Rename(
                [MarshalAs(UnmanagedType.LPWStr)][In] string pszwNewName);
        }

        /// <summary>
        /// Managed layout of the connection properties that INetConnection.GetProperties writes;
        /// the two strings are marshalled as wide C strings.
        /// </summary>
        private struct NETCON_PROPERTIES
        {
            public Guid guidId;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszwName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszwDeviceName;
            public NETCON_STATUS Status;
            public NETCON_MEDIATYPE MediaType;
            public UInt32 dwCharacter;
            public Guid clsidThisObject;
            public Guid clsidUiObject;

            /// <summary>
            /// The int argument is ignored; the constructor only sets every field to an empty or
            /// zero-like value.
            /// </summary>
            public NETCON_PROPERTIES(int ignore)
            {
                guidId = Guid.Empty;
                pszwName = String.Empty;
                pszwDeviceName = String.Empty;
                Status = NETCON_STATUS.NCS_DISCONNECTED;
                MediaType = NETCON_MEDIATYPE.NCM_NONE;
                dwCharacter = (uint)NETCON_CHARACTERISTIC_FLAGS.NCCF_NONE;
                clsidThisObject = Guid.Empty;
                clsidUiObject = Guid.Empty;
            }
        }
        #endregion

        /// <summary>
        /// Lock object shared by the setters, Add and Remove. The parameterless constructor creates
        /// it, and the container constructor chains to that one.
        /// </summary>
        private object syncroot = null;
		private string description = String.Empty;
        private ProtocolType protocol = ProtocolType.Tcp;
        private int port = 0;
		private bool enabled = false;
        private bool initializing = false;
        /// <summary>
        /// Sharing manager created by a successful Add and released by Remove; null otherwise.
        /// </summary>
        private INetSharingManager nsm = null;
        /// <summary>
        /// Mapping that Add created. While it is non-null, later Add calls return at once, and
        /// Remove deletes it from the firewall.
        /// </summary>
        private INetSharingPortMapping pm = null;
        /// <summary>
        /// True only after AddPortMapping and Enable have both succeeded; ConfigurationFailed
        /// returns its negation.
        /// </summary>
        private bool added = false;
        /// <summary>
        /// Message for the last outcome: the default text, a success or not-needed note, or an
        /// exception's message.
        /// </summary>
        private string failure = DEFAULT_FAILURE_PROPERTY_VALUE;

        #region Constructors
		public Firewall()
		{
            this.syncroot = new object();
		}

		/// <summary>
		/// Registering with the container makes the container's Dispose call Dispose here, which
		/// removes the mapping.
		/// </summary>
		public Firewall(System.ComponentModel.IContainer container) : this()
        {
			if (container != null) container.Add(this);
		}
        #endregion

        #region Destructors
		protected override void Dispose( bool disposing )
		{
			// The mapping is removed only on explicit disposal; a call with disposing false leaves
			// the COM objects alone.
			if( disposing ) Remove();
			base.Dispose( disposing );
		}
        #endregion

        /// <summary>
        /// Adds a new port specification to the firewall's exception list.
        /// </summary>
        private void Add()
        {
            try
            {
                // Entered inside try so that the finally exits it on every way out, including the
                // early returns and the catch.
                System.Threading.Monitor.Enter(this.syncroot); 

                if (this.pm != null)
                    return;     // an earlier Add installed the mapping already; keep it for Remove

                if (this.enabled)   // not disabled again before this thread got the lock
                {
                    // Each Add creates a fresh sharing manager, and Remove releases it.
                    this.nsm = new NetSharingManager() as INetSharingManager;

                    // Walks every connection the sharing manager knows about. The first one that
                    // qualifies receives the mapping and ends the search.
                    foreach (INetConnection c in new IEnumVARIANT(this.nsm.get_EnumEveryConnection().get__NewEnum() as UCOMIEnumVARIANT))
                    {
                        INetConnectionProps props = this.nsm.get_NetConnectionProps(c);
                        int chars = (int)props.Characteristics;

                        // A connection qualifies only if it is firewalled or shared. For example,
                        // Characteristics 0x401 has FIREWALLED (0x400) set and passes, while 0x001
                        // does not.
                        if ((chars & (int)(NETCON_CHARACTERISTIC_FLAGS.NCCF_FIREWALLED | NETCON_CHARACTERISTIC_FLAGS.NCCF_SHARED)) != 0)
                            switch (props.MediaType)
                            {
                                case NETCON_MEDIATYPE.NCM_SHAREDACCESSHOST_LAN:
                                case NETCON_MEDIATYPE.NCM_SHAREDACCESSHOST_RAS:
                                    // continue here moves the foreach on to the next connection,
                                    // not just out of the switch.
                                    continue;
                                default:
                                    INetSharingConfiguration config =
                                        this.nsm.get_INetSharingConfigurationForINetConnection(c);

                                    // The flag alone is not enough: the connection's own
                                    // configuration must report sharing or the firewall as
                                    // currently on.
                                    if (config.SharingEnabled || config.InternetFirewallEnabled)
                                    {
                                        // Protocol Tcp gives byte 6 and anything else gives 17.
                                        // The port casts to ushort without loss because the Port
                                        // setter keeps it within 0 to 65535. Traffic to that port
                                        // on this connection is forwarded to the same port on
                                        // 127.0.0.1.
                                        this.pm = config.AddPortMapping(
                                            this.description,
                                            (byte)(this.protocol == ProtocolType.Tcp ? NAT_PROTOCOL_TYPE.NAT_PROTOCOL_TCP : NAT_PROTOCOL_TYPE.NAT_PROTOCOL_UDP),
                                            (ushort)this.port,
                                            (ushort)this.port,
                                            0,
                                            "127.0.0.1",
                                            ICS_TARGETTYPE.ICSTT_IPADDRESS);
                                        this.pm.Enable();
                                        this.added = true;
                                        this.failure = "Firewall successfully configured.";
                                        return;
                                    }
                                    // Neither sharing nor firewall is on, so leave the switch and
                                    // try the next connection.
                                    break;
                            }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any COM or enumeration error leaves the component with no recorded mapping and
                // with the exception message as the failure text.
                this.failure = e.Message;
                this.nsm = null;
                this.pm = null;
                this.added = false;
                return;
            }
            finally 
            {
                System.Threading.Monitor.Exit(this.syncroot);
            }

            // Reached when enabled was false or no connection qualified. ConfigurationFailed then
            // reads true, with a note that no configuration was needed.
            this.failure = "There is no need to configure the firewall.";
            this.added = false;
            this.nsm = null;
            this.pm = null;
        }
        
        /// <summary>
        /// Removes a specified port specification from the firewall's exception list.
        /// </summary>
        private void Remove()
        {
            // Runs synchronously under the same lock as Add, so a setter can remove the old
            // mapping before it starts the thread that adds the new one.
            lock (this.syncroot)
            {
                // The status is reset first, so it reads as not configured even when there is
                // nothing to release.
                this.added = false;
                this.failure = DEFAULT_FAILURE_PROPERTY_VALUE;

                if (this.pm != null)
                {
                    // Disables the mapping, deletes it from the connection, then releases the
                    // runtime wrapper. pm must not be used after the release, hence the reset to
                    // null.
                    this.pm.Disable();
                    this.pm.Delete();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.pm);
                    this.pm = null;
                }

                if (this.nsm != null)
                {
                    // Released after the mapping, which was obtained through it.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.nsm);
                    this.nsm = null;
                }
            }
        }

        #region Properties
        [System.ComponentModel.Description("Description of the firewalled service.")]
		public string Description
		{
			get { return this.description; }
			set {
			    lock (this.syncroot) {
			        // Live change: the old mapping, which carries the old description, is removed
			        // now, and a new one is added in the background with the new value. When the
			        // component is disabled, initializing or in a designer, only the value is
			        // stored.
			        if (this.enabled && !this.initializing && !this.DesignMode) {
                        this.Remove();
			            this.description = value;
			            // The new thread blocks on syncroot until this setter leaves the lock, so
			            // it sees the new description.
			            new System.Threading.Thread(new System.Threading.ThreadStart(this.Add)).Start();
			        }
			        else this.description = value;
                } }
		}

        [System.ComponentModel.Browsable(false)]
        public bool ConfigurationFailed
        {
            // Also true before any Add, while Add is still running on its thread, and after
            // Remove.
            get { return (!this.added); }
        }

        [System.ComponentModel.Browsable(false)]
        public string ConfigurationFailedMessage
        {
            get { return this.failure; }
        }

        [System.ComponentModel.Description("Protocol used by the firewalled service.")]
        public System.Net.Sockets.ProtocolType Protocol
        {
            get { return this.protocol; }
            set {
                // Checked before the lock is taken, so a rejected value changes nothing.
                if (ProtocolType.Tcp != value && ProtocolType.Udp != value) throw new System.ArgumentException("The protocol is neither Tcp nor Udp.");
                lock (this.syncroot) {
                    if (this.enabled && !this.initializing && !this.DesignMode) {
                        this.Remove();
                        this.protocol = value;
                        new System.Threading.Thread(new System.Threading.ThreadStart(this.Add)).Start();
                    }
                    else this.protocol = value;
                } }
        }

        [System.ComponentModel.Description("Port number used by the firewalled service.")]
        public int Port
        {
            get { return this.port; }
            set {
                // Port 0 is accepted; the upper bound matches the ushort cast in Add.
                if (value < 0 || value > 65535) throw new System.ArgumentOutOfRangeException("Port is outside the range 0 to 65535.");
                lock (this.syncroot) {
                    if (this.enabled == true && !this.initializing && !this.DesignMode) {
                        this.Remove();
                        this.port = value;
                        new System.Threading.Thread(new System.Threading.ThreadStart(this.Add)).Start();
                    }
                    else this.port = value;
                } }
        }

        [System.ComponentModel.Description("Enables packets to the specified port on the local machine to be passed through by the firewall.")]
		public bool Enabled
		{
			get { return this.enabled; }
			set {
			    lock (this.syncroot) {
			        // Setting the current value again does nothing, so repeated true assignments
			        // start no extra Add threads.
			        if (this.enabled != value) {
    			            if (!this.initializing && !this.DesignMode) {
                                // Add starts before enabled becomes true. Its thread cannot enter
                                // syncroot until this setter exits, and by then enabled is set, so
                                // Add's check passes. Remove runs synchronously, before the flag
                                // is cleared.
                                if (value)
                                    new System.Threading.Thread(new System.Threading.ThreadStart(this.Add)).Start();
			                    else this.Remove();
                            }
			                this.enabled = value;
			            }
			    } }
        }
        #endregion

        #region ISupportInitialize Interface Methods
        public void BeginInit() {
            // While this is set, setters only store their values; nothing touches the firewall
            // until EndInit.
            this.initializing = true;
        }

        public void EndInit() {
            this.initializing = false;
            if (!this.DesignMode) {
                // Applies the state left by initialization: if enabled, a background Add starts;
                // otherwise Remove clears anything left over.
                if (this.enabled) new System.Threading.Thread(new System.Threading.ThreadStart(this.Add)).Start();
                else this.Remove();
            } 
        }
        #endregion
    }
}
