#define DEBUG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MeldaRel.Networking {
    /// <summary>Defines an object derived from <see cref="System.IDisposable"/>
    /// that is associated with a network connection, i.e. which can be used to
    /// send and receive messages to or from a peer or peers over the associated
    /// network connection.</summary>
    /// <remarks>
    /// <para>The "tcp" and "gt" protocols are handled by MeldaRel.Networking.TcpConnection.</para>
    /// <para>Messages are sent as <see cref="SharedDictionary.NetworkMessage"/> objects.</para>
    /// <para>Connections are created through <see cref="GetConnection"/>, which selects
    /// the handler installed for the protocol named in the URL.</para>
    /// </remarks>
    /// <seealso cref="SharedDictionary.NetworkMessage"/>
    /// <seealso cref="MeldaRel.Networking.ConnectionStatus"/>
    public abstract class Connection : IDisposable {

        private static readonly string RAND_SEQ;
		
		protected Guid id;

        private List<Guid> clientList;

        /// <summary>A read-only view of the subconnections that are open
        /// in this connection.  Will never be null.
        /// </summary>
        private ICollection<Guid> clients;

        /// <summary>A value that indicates what implementation of Connection class this class is</summary>
        private ConnectionType connectionType;

        /// <summary>
        /// The URL for this connection.
        /// </summary>
        private string url;

        private object syncroot;

        /// <summary>A value that indicates the current status of the object.  <see cref="ConnectionStatus"/>
        /// for a list of possible values</summary>
        private ConnectionStatus status;

        /// <summary>Called when this connection is closed, either as a result
        /// of a network error, or a call to Close()</summary>
        public event EventHandler<DisconnectedEventArgs> Closed;
        /// <summary>Called when a new subconnection is connected</summary>
        public event EventHandler<SubconnectionEventArgs> Connected;
        /// <summary>Called when a subconnection is disconnected</summary>
        public event EventHandler<SubconnectionEventArgs> Disconnected;
        /// <summary>Called when this connection is opened</summary>
        public event EventHandler<EventArgs> Opened;
        /// <summary>Called when a message is received from a connection</summary>
        public event EventHandler<ConnectionReceivedEventArgs> Received;

        /// <summary>A static, empty, read-only collection of System.Guid values.</summary>
        public static ICollection<Guid> EmptyGuidCollection;

        /// <summary>The address of this machine, the first its host name resolves to (the loopback
        /// where it does not resolve): a URL naming it makes the first opener listen.</summary>
        public static readonly IPAddress LocalHost = GetLocalHost();

        private static IPAddress GetLocalHost() {
            try { return Array.Find(Dns.GetHostEntry(Dns.GetHostName()).AddressList, a => AddressFamily.InterNetwork == a.AddressFamily) ?? IPAddress.Loopback; }
            catch (Exception) { return IPAddress.Loopback; }
        }

        static Connection() {
            EmptyGuidCollection = (new List<Guid>(0)).AsReadOnly();
            RAND_SEQ = "Ad mari usque ad mar."; 

            // The dictionary must exist before InstallProtocol runs below, which locks on it and
            // adds to it.
            callbacks = new Dictionary<string, ConnectionCreationCallback>();
            InstallProtocol("tcp", new ConnectionCreationCallback(TcpConnection.CreateInstance));
            InstallProtocol("gt", new ConnectionCreationCallback(TcpConnection.CreateInstance));
        }

        protected delegate Connection ConnectionCreationCallback(string url, System.Guid id);

        #region Connection Creation *Callback* Facility

        private static IDictionary<string, ConnectionCreationCallback> callbacks;

        /// <summary>
        /// Dictionary.Add throws ArgumentException for a protocol that is already installed, so a
        /// handler cannot be silently replaced. The lock guards writers only; readers such as
        /// GetConnection do not take it.
        /// </summary>
        protected static void InstallProtocol(string protocol, ConnectionCreationCallback callback) {
            lock (callbacks) {
                callbacks.Add(protocol, callback);
            }
        }

        public static ICollection<string> InstalledProtocols {
            get { return callbacks.Keys; }
        }

        public static Connection GetConnection(string url, System.Guid id) {
            if (null == url) {
                throw new ArgumentNullException("url", "URL cannot be null.");
            }
            int split = url.IndexOf(':');
            if (split < 0) {
                throw new ArgumentException("URL does not specify a protocol.", "url");
            }
            string protocol = url.Substring(0, split);
            ConnectionCreationCallback callback;
            // A missing handler throws rather than returning null, so callers never get a null
            // connection from here.
            if (!callbacks.TryGetValue(protocol, out callback)) {
                throw new NotSupportedException(String.Format("Protocol {0} does not have an installed handler", protocol));
            }
            return callback(url, id);
        }

        #endregion

        public static int HashString(string s) {
            if (String.IsNullOrEmpty(s)) { return 0; }

            // Each step shifts the hash left by 7 and mixes the next character into the low 7
            // bits. Bits shifted past bit 31 are lost.
            int hash = 19400514;
            for (int i = 0; i < s.Length; i++) {
                hash = (hash << 7) | (((hash >> 23) ^ s[i]) & 0x7F);
            }
            // Clearing the sign bit keeps the result non-negative. Null and "" both hash to 0.
            return hash & Int32.MaxValue;
        }

        /// <summary>
        /// The same seed always fills b with the same bytes. Filling stops at b.Length, and an
        /// empty array is left untouched.
        /// </summary>
        public static void GetRandomBytes(int seed, byte[] b) {
            // A negative seed is made positive so that the starting index seed % length is
            // non-negative. For example, -5 and 5 start at the same character.
            if (seed < 0) { seed *= -1; }

            // ii walks the fixed character sequence cyclically, wrapping to 0 after its last
            // character.
            for (int ii = seed % RAND_SEQ.Length, i = 0; i < b.Length; i++, ii = (1 + ii) % RAND_SEQ.Length) {
                seed = (seed << 13) | ((seed >> 19) ^ RAND_SEQ[ii]);
                b[i] = (byte)(seed & 0xFF);
            }
        }

        #region WaitWithMessageLoop

        [DllImport("user32", EntryPoint = "MsgWaitForMultipleObjectsEx")]
        static extern int MsgWaitForMultipleObjectsEx(int count, [In] ref IntPtr handle, int timeout, int mask, int flags);

        /// <summary>
        /// Blocks until waitHandle is signalled but keeps pumping window messages, so the UI thread
        /// stays responsive while it waits.
        /// </summary>
        public static void WaitWithMessageLoop(WaitHandle waitHandle) {
            const int QS_ALLINPUT = 0x04FF;
            const int MWMO_INPUTAVAILABLE = 0x0004;
            const int MWMO_ALERTABLE = 0x0002;
            const int WAIT_OBJECT_0 = 0;
            IntPtr handle = waitHandle.Handle;

            int result;
            while (true) {
                // MWMO_INPUTAVAILABLE makes the call return even when input was already in the
                // queue before the call. Without it, the wait could sleep on input that is waiting
                // to be processed. MWMO_ALERTABLE also lets queued APCs run.
                result = MsgWaitForMultipleObjectsEx(1, ref handle, Timeout.Infinite, QS_ALLINPUT, MWMO_ALERTABLE | MWMO_INPUTAVAILABLE);
                // Result 0 means the single handle was signalled, so the wait is over.
                if (WAIT_OBJECT_0 == result) {
                    return;
                }
                // Result 1 means window input arrived. Pumping it and looping again keeps the form
                // painting. Any other result, such as an APC completion, just waits again.
                if (WAIT_OBJECT_0 + 1 == result) {
                    Application.DoEvents();
                }
            }
        }

        #endregion

        #region isLocal

        /// <summary>
        /// The checks run from cheapest to most costly: loopback first, then the interface list,
        /// then a routing query. Any hit ends the search. Dns.GetHostAddresses throws for a name
        /// that does not resolve.
        /// </summary>
        public static bool IsLocalAddress(string hostname) {
            IPAddress[] addresses = Dns.GetHostAddresses(hostname);
            foreach (IPAddress address in addresses) {
                if (IPAddress.IsLoopback(address)) { return true; }
            }
            foreach (IPAddress address in addresses) {
                if (IsLocalInterfaceAddress(address)) { return true; }
            }
            foreach (IPAddress address in addresses) {
                if (IsOutgoingRoutingAddress(address)) { return true; }
            }
            return false;
        }

        private static bool IsOutgoingRoutingAddress(IPAddress address) {
            // This fixed IPv4 address is only a target for the routing query. No connection is
            // made to it.
            const uint dummyAddr = 2292122113u;

            byte[] inBuf = new byte[16];
            byte[] outBuf = new byte[16];
            sockaddr_in.ToByteArray(sockaddr_in.FromUInt32(dummyAddr), inBuf, 0);
	        try {
	            using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
		        // Asks which local address would be used to reach the target. A host whose address
		        // matches that answer is treated as local.
		        sock.IOControl(IOControlCode.RoutingInterfaceQuery, inBuf, outBuf);	
                // The reply is read as a sockaddr_in and compared through its dotted-quad text
                // form.
                IPAddress outAddr = IPAddress.Parse(sockaddr_in.FromByteArray(outBuf, 0).ToString());
		        return address.Equals(outAddr);
	            }
	        } catch (SocketException) {
                // Ignore lookup failures
	        }
	        return false;
        }

        private static bool IsLocalInterfaceAddress(IPAddress address) {
            byte[] bytesSockAddr = new byte[16]; // byte array for temp conversion after WSAIoctl
            byte[] bufBuffer = new byte[4096];

            try {
                using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                // The reply starts with a 32-bit address count followed by pointer-aligned entries.
                // Each entry holds a pointer to a sockaddr inside the buffer and its 32-bit length,
                // which is how the offsets below are computed; the buffer stays pinned meanwhile.
                GCHandle pin = GCHandle.Alloc(bufBuffer, GCHandleType.Pinned);
                try {
                sock.IOControl(IOControlCode.AddressListQuery, null, bufBuffer);

                int addrCount = BitConverter.ToInt32(bufBuffer, 0);
                if (0 == addrCount) { return false; }

                sockaddr_in sockAddr = new sockaddr_in();
                for (int i = 0; i < addrCount; i++) {
                    // Entry i has its pointer at p + i*2p and its length at 2p + i*2p, where p is
                    // the pointer size. For i = 1 in a 32-bit process that is bytes 12 and 16.
                    int entry = IntPtr.Size + i * 2 * IntPtr.Size;
                    Marshal.Copy(Marshal.ReadIntPtr(pin.AddrOfPinnedObject(), entry), bytesSockAddr, 0, Marshal.ReadInt32(pin.AddrOfPinnedObject(), entry + IntPtr.Size));
                    sockAddr = sockaddr_in.FromByteArray(bytesSockAddr, 0);
                    if (address.Equals(IPAddress.Parse(sockAddr.ToString()))) { return true; }
                }
                }
                finally { pin.Free(); }
                }
            } catch (SocketException) {
                // Ignore lookup failures
            }
            return false;
        }

        /// <summary>
        /// A 16-byte IPv4 socket address. Family and port are stored low byte first. The last 8
        /// bytes are always written as zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct sockaddr_in {
            public short sin_family;
            public ushort sin_port;
            public byte sin_addr0;
            public byte sin_addr1;
            public byte sin_addr2;
            public byte sin_addr3;
            public uint sin_zero0;
            public uint sin_zero1;
            public static sockaddr_in FromByteArray(byte[] buf, int ofs) {
                return new sockaddr_in() {
                    sin_family = (short)(buf[ofs + 0] | (buf[ofs + 1] << 8)),
                    sin_port = (ushort)(buf[ofs + 2] | (buf[ofs + 3] << 8)),
                    sin_addr0 = buf[ofs + 4],
                    sin_addr1 = buf[ofs + 5],
                    sin_addr2 = buf[ofs + 6],
                    sin_addr3 = buf[ofs + 7],
                    sin_zero0 = 0,
                    sin_zero1 = 0
                };
            }
            public static void ToByteArray(sockaddr_in sin, byte[] buf, int ofs) {
                buf[ofs + 0] = (byte)(sin.sin_family & 0xFF);
                buf[ofs + 1] = (byte)((sin.sin_family >> 8) & 0xFF);
                buf[ofs + 2] = (byte)(sin.sin_port & 0xFF);
                buf[ofs + 3] = (byte)((sin.sin_port >> 8) & 0xFF);
                buf[ofs + 4] = sin.sin_addr0;
                buf[ofs + 5] = sin.sin_addr1;
                buf[ofs + 6] = sin.sin_addr2;
                buf[ofs + 7] = sin.sin_addr3;
                for (int i = 8; i < 16; i++) {
                    buf[ofs + i] = 0;
                }
            }
            /// <summary>
            /// The most significant byte goes into sin_addr0 so that ToString prints the address in
            /// dotted order. For example, 0x7F000001 prints as 127.0.0.1.
            /// </summary>
            public static sockaddr_in FromUInt32(uint a) {
                return new sockaddr_in() {
                    sin_family = (short)AddressFamily.InterNetwork,
                    sin_port = 0,
                    sin_addr0 = (byte)((a >> 24) & 0xFF),
                    sin_addr1 = (byte)((a >> 16) & 0xFF),
                    sin_addr2 = (byte)((a >> 8) & 0xFF),
                    sin_addr3 = (byte)(a & 0xFF),
                    sin_zero0 = 0,
                    sin_zero1 = 0
                };
            }
            public override string ToString() {
                return String.Format("{0}.{1}.{2}.{3}", sin_addr0, sin_addr1, sin_addr2, sin_addr3);
            }
        }

        #endregion

        /// <summary>
        /// clients is a read-only wrapper over clientList, so Subconnections always reflects later
        /// changes made through InnerSubconnectionList and the On* methods. A new connection starts
        /// Closed with type None.
        /// </summary>
        protected Connection(string url, System.Guid id) {
            this.syncroot = new object();
            this.clientList = new List<Guid>();
            this.clients = clientList.AsReadOnly();
            this.connectionType = ConnectionType.None;
            this.id = id;
            this.url = url;
            this.status = ConnectionStatus.Closed;
        }


        internal abstract void Open(bool wait);
        internal abstract void Close(bool wait);
        internal abstract void Flush();
        internal abstract void Send(SharedDictionary.NetworkMessage message,
                                    bool encrypted,
                                    ICollection<Guid> exclusions,
                                    ICollection<Guid> inclusions);
        internal abstract void SendAll(SharedDictionary.NetworkMessage message,
                                       bool encrypted,
                                       ICollection<Guid> exclusions);
        internal abstract void SendUnreliable(SharedDictionary.NetworkMessage message,
                                              bool encrypted,
                                              ICollection<Guid> exclusions,
                                              ICollection<Guid> inclusions);
        internal abstract void SendAllUnreliable(SharedDictionary.NetworkMessage message,
                                                 bool encrypted,
                                                 ICollection<Guid> exclusions);

        /// <summary>Sets the status property to ConnectionStatus.Closed.</summary>
        public virtual void Dispose() {
            // Only the status changes here. The peer list is left as it is, and Closed is not
            // raised.
            SetStatus(ConnectionStatus.Closed);
        }

        /// <summary>Indicates whether the <see cref="Connection"/> implementation has support for sending messages via "best effort".</summary>
        /// <returns>True if best effort messages are supported</returns>
        public abstract bool SupportsUnreliable { get; }

        /// <summary>The status of the object.</summary>
        public ConnectionStatus Status {
            get { return status; }
        }
        protected void SetStatus(ConnectionStatus value) { status = value; }

        /// <summary>The explicitly-settable list of peers in this session.</summary>
        protected internal ICollection<Guid> InnerSubconnectionList {
            // The list returned here is the same one that Subconnections wraps, so derived classes
            // change the public view through it.
            get { return clientList; }
        }
        /// <summary>The read-only list of peers in this session. When no peers are
        /// available, the collection will be empty.</summary>
        public ICollection<Guid> Subconnections {
            get { return clients; }
        }
        /// <summary>The primary ConnectionType of the object.
        /// <para>Defaults to ConnectionType.None.</para></summary>
        public ConnectionType ConnectionType {
            get { return connectionType; }
        }
        protected void SetConnectionType(ConnectionType value) {
            connectionType = value;
        }

        /// <summary>The identifier associated with this connection.</summary>
        public Guid Id {
            get { return id; }
        }
        protected void SetId(System.Guid value) { id = value; }

        /// <summary>The URL for this connection.</summary>
        /// <example>
        ///   "tcp://localhost:6113"
        /// </example>
        public string Url {
            get { return url; }
        }
        protected void SetUrl(string value) { url = value; }

        internal virtual void OnReceived(ConnectionReceivedEventArgs e) {
            if (null != Received) Received(this, e);
        }

        internal virtual void OnClosed(DisconnectedEventArgs e) {
            // The list is cleared before handlers run, so a Closed handler sees Subconnections
            // already empty.
            lock (clientList) clientList.Clear();
            if (null != Closed) Closed(this, e);
        }
        internal virtual void OnConnected(SubconnectionEventArgs e) {
            // A repeated Connected event for the same peer does not add a duplicate, but the
            // handlers are still raised.
            lock (clientList) {
                if (!clientList.Contains(e.Subconnection)) {
                    clientList.Add(e.Subconnection);
                }
            }
            if (null != Connected) Connected(this, e);
        }
        internal virtual void OnDisconnected(SubconnectionEventArgs e) {
            // Removing a peer that is not in the list does nothing, but Disconnected is still
            // raised.
            lock (clientList) {
                clientList.Remove(e.Subconnection);
                Debug.Assert(!clientList.Contains(e.Subconnection));
            }
            if (null != Disconnected) Disconnected(this, e);
        }
        internal virtual void OnOpened(EventArgs e) {
            if (null != Opened) Opened(this, e);
        }
    }
    /// <summary>A SubconnectionEventArgs object is used with delegates subscribed to
    /// the connection connected and connection disconnected events.
    /// Contains the subconnection the event refers to.</summary>
    /// <seealso cref="Connection"/>
    public class SubconnectionEventArgs : EventArgs {
        private Guid subconnection;

        public SubconnectionEventArgs(Guid subconnection) {
            this.subconnection = subconnection;
        }

        public Guid Subconnection {
            get { return subconnection; }
        }
    }
}
