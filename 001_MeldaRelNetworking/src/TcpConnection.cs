/*
 * Carries a dictionary's messages over TCP, either as a listening node that owns accepted peer
 * connections or as a client that dials out. Open queues retryTimer_Elapsed, which binds and
 * listens when the URL names this machine and otherwise, or when binding fails, connects; each
 * accepted socket becomes a child TcpConnection whose server field points back at the listener.
 * Both ends run one handshake on a framed stream: version string, RSA public key, password
 * challenge and response, then a DES IV and key, after which the connection is Opened.
 * socket_Receive drives the handshake and delivers data, HandleError tears down keys, children and
 * timers and may schedule retries, and the Send paths fan data out to the peers whose
 * subconnection lists match.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;

namespace MeldaRel.Networking {
	/// <summary>
	/// Implements a tcp network connection.
	/// </summary>
	public class TcpConnection : Connection {

		/// <summary>
		/// Creates a tcp connection object from the given URL.
		/// </summary>
		/// <param name="url">Connection URL in the form "tcp://{hostname}:{port}".</param>
		/// <param name="id">Connection ID.  All machines and processes sharing a dictionary must specify the same ID in their connection URL.</param>
		/// <returns>New <see cref="Connection"/> object.</returns>
		static public Connection CreateInstance(string url, Guid id) { return new TcpConnection(url, id); }

		/// <summary>
		/// Replaces host names in a tcp URL with numeric IP addresses.
		/// </summary>
		public static string NumericalizeUrl(string url)
		{
			string password;
			IPEndPoint ep = ParseUrl(url, out password);
			if (String.Empty != password)
				return String.Format("tcp://{2}@{0}:{1}", ep.Address, ep.Port, password);
			else
				return String.Format("tcp://{0}:{1}", ep.Address, ep.Port);
		}

		/// <summary>
		/// Parses a tcp URL.
		/// </summary>
		public static IPEndPoint ParseUrl(string url, out string password)
		{
            Regex r = new Regex("(tcp|gt)://((?<password>[^@]*)@)?(?<host>[^:]+):(?<port>.+)");
			Match m = r.Match(url);
            if (!m.Success)
                throw new ArgumentException(url + " is not a valid TCP URL.");

            // Drops every '@' from the password, walking backwards so a removal does not shift
            // characters not yet checked; with no password group the value is empty, not null.
            StringBuilder pw = new StringBuilder(m.Groups["password"].Value);
            for (int i = pw.Length - 1; i >= 0; i--)
                if ('@' == pw[i])
                    pw.Remove(i, 1);
            password = pw.ToString();

			IPAddress address;
			string value = m.Groups["host"].Value;
            // The literal "localhost" maps to Connection.LocalHost; other text is tried as an IP
            // literal and, if it fails to parse, resolved through DNS, keeping the first IPv4
            // address of the entry.
            if ("localhost" == value)
                address = Connection.LocalHost;
            else
            {
                try { address = IPAddress.Parse(value); }
                catch (FormatException) { address = Array.Find(Dns.GetHostEntry(value).AddressList, a => AddressFamily.InterNetwork == a.AddressFamily); }
            }

			// Port text that is not an integer in 1..65535 is treated as a name: trimmed,
			// lower-cased and hashed into 32768..65535 by forcing bit 15 and keeping 15 hash bits,
			// so "Chat " and "chat" share a port, and "0" or "70000" are hashed as text too.
			int port = 0;
            value = m.Groups["port"].Value;
            try { port = int.Parse(value); }
            catch(Exception) { port = 0; }
            if (port < 1 || port > ushort.MaxValue) {
				// a number was not specified, to hash the string
                value = value.Trim().ToLower();
                port = 0x8000 | (Connection.HashString(value) & 0x7fff);
                // always above 32768 because user-specified port numbers must be below 32768
            }

			return new IPEndPoint(address, port);
		}

        /// <summary>
        /// Formats an end point and a password
        /// </summary>
        /// <returns>tcp url</returns>
        public static string FormatUrl(IPEndPoint ep, string password)
        { 
            // Strips '@' the same way ParseUrl does, so the password cannot end the password
            // section early when the URL is parsed back.
            StringBuilder pw = new StringBuilder(password);
            for (int i = pw.Length - 1; i >= 0; i--)
                if ('@' == pw[i])
                    pw.Remove(i, 1);
            password = pw.ToString();

            // Prefers the peer's reverse-DNS host name; any exception from the lookup falls back
            // to the numeric address, so name resolution problems do not escape this method.
            try
            {
                if (null != password && String.Empty != password)
                    return String.Format("tcp://{2}@{0}:{1}",
                        Dns.GetHostEntry(ep.Address).HostName, ep.Port, password);
                else
                    return String.Format("tcp://{0}:{1}",
                        Dns.GetHostEntry(ep.Address).HostName, ep.Port);
            }
            catch (Exception)
            {
                if (null != password && String.Empty != password)
                    return String.Format("tcp://{2}@{0}:{1}",
                        ep.Address, ep.Port, password);
                else
                    return String.Format("tcp://{0}:{1}",
                        ep.Address, ep.Port);
            }
        }
		/// <summary>
		/// Constructs a tcp network connection.
		/// </summary>
		/// <param name="url">The connection URL in the form "tcp://{hostname}:{port}".</param>
		/// <param name="id">The globally unique id of the SharedDictionary.  This id must be 
		/// identical on all machines that wish to connect to each other on the given URL.</param>
		protected TcpConnection(string url, Guid id) : base(url, id) {
			// Starts with no socket and no parent listener; the frame reader and keys are set up
			// later by InitializeSession, once a socket exists.
			this.server = null;
			this.socket = null;
			this.inlen = 0;
			this.inbuf = null;
			this.inofs = 0;
			this.remoteId = Guid.Empty;
            // The callbacks are created once and reused for every asynchronous accept, connect,
            // receive and send.
            this.acceptor = new AsyncCallback(this.socket_Accept);
            this.connector = new AsyncCallback(this.socket_Connect);
            this.receiver = new AsyncCallback(this.socket_Receive);
            this.sender = new AsyncCallback(this.socket_Send);
			this.zombies = new List<Connection>();
			this.downlinks = new List<Connection>();
			// openedClosed starts signalled so a wait on a fresh, unopened connection returns at
			// once; Open and Close reset it while a transition is in progress.
			this.openedClosed = new ManualResetEvent(true);
			this.insideHandleErrorFlag = 0;
			// ParseUrl validates the URL up front, throwing ArgumentException on a malformed one,
			// and yields the password used in the challenge and for forcing encryption.
			ParseUrl(url, out this.password);
		}

		private const int INPUT_BUFFER_LENGTH = 65536;
		/// <summary>
		/// Default delay, in milliseconds, between reconnect attempts, offered to OnClosed handlers
		/// through DisconnectedEventArgs.RetryTimeout.
		/// </summary>
		private const int RETRY_TIMER_DELAY = 20000;
		/// <summary>
		/// Default number of attempts offered through DisconnectedEventArgs.RetryCount; HandleError
		/// counts it down on each failed retry.
		/// </summary>
		private const int RETRY_REPEAT_COUNT = 3;

		/// <summary>
		/// Milliseconds between offers of a fresh incoming DES key after the password check has
		/// passed, i.e. every five minutes.
		/// </summary>
		private const int NEWSYMKEY_INTERVAL = 300000;

		/// <summary>
		/// Length of the password challenge and also the byte length of a Guid, which is why Guid
		/// payloads and the version-string prefix use it.
		/// </summary>
		private const int PASSWORD_CHALLENGE_LENGTH = 16;

		/// <summary>
		/// Milliseconds a connection may spend in the handshake before zombiekill_Elapsed aborts
		/// it.
		/// </summary>
		private const int ZOMBIEKILL_TIMEOUT = 30000;

		/// <summary>
		/// Upper bound, in milliseconds, of each single wait in Flush.
		/// </summary>
		private const int FLUSH_TIMEOUT = 10000;

		/// <summary>
		/// Types travel in the top 4 bits of each 4-byte frame header, so every value must stay
		/// within 0..15.
		/// </summary>
		private enum WireProtocolMessageType
		{
			None = 0x0,

			/// <summary>
			/// These two carry user data after the handshake; the others drive the handshake and
			/// subconnection bookkeeping.
			/// </summary>
			Unencrypted = 0x1,
			Encrypted = 0x2,

            SymIvXchg = 0x3,
            SymKeyXchg = 0x4,
            SymKeyXchgAck = 0x5,
            AsymKeyXchg = 0x6,
            VersionString = 0x7,
            ClientConnected = 0x8,
            ClientDisconnected = 0x9,
            PasswordChallenge = 0xa,
            PasswordResponse = 0xb
		}

		/// <summary>
		/// Null on a connection opened by Open; on an accepted peer it is the listening connection,
		/// which receives the peer's data and subconnection events and holds the peer in its
		/// zombies or downlinks.
		/// </summary>
		private TcpConnection server;
		private Socket socket;
		/// <summary>
		/// Rule opened for the listening port while in server mode, disposed on close or error.
		/// </summary>
		private Firewall firewall;

		private AsyncCallback acceptor;
		private AsyncCallback receiver;
		private AsyncCallback connector;
		private AsyncCallback sender;

		/// <summary>
		/// Exists only between a failure and a successful connect or a final give-up; its presence
		/// is what tells HandleError to count down retries instead of closing for good.
		/// </summary>
		private Timer retryTimer;
		private int retryCount;
		private int retryInterval;

		private string password;

		/// <summary>
		/// Periodic rekey timer, started after a successful password response.
		/// </summary>
		private Timer newsymkey;
		/// <summary>
		/// Handshake deadline; disposed once the first key exchange completes or the connection
		/// fails.
		/// </summary>
		private Timer zombiekill;

		/// <summary>
		/// Handshake progress flags, reset by InitializeSession; the receive switch rejects
		/// messages whose prerequisite flag is not yet set.
		/// </summary>
		private bool gotasymkey;
		private bool gotsymkey;
		private bool gotversionstring;
		private bool gotpassword;
		private bool gotchallenge;
		/// <summary>
		/// Random bytes this side sent as its challenge, kept to verify the peer's response.
		/// </summary>
		private byte[] challenge;

		/// <summary>
		/// Frame reader state: false while collecting the 4-byte header into lenbuf, true while
		/// collecting a body of msglen bytes into inbuf; inofs and inlen are the next write
		/// position and the bytes still missing.
		/// </summary>
		private bool inmode;
		private byte[] lenbuf;
		private byte[] inbuf;
		private int inlen;
		private int inofs;
		private int msglen;
		private WireProtocolMessageType intype;

		/// <summary>
		/// rsain is this side's key pair, whose public half is sent to the peer and which decrypts
		/// key material the peer sends; rsaout holds the peer's public key.
		/// </summary>
		private RSACryptoServiceProvider rsain;
		private RSACryptoServiceProvider rsaout;
		/// <summary>
		/// desin decrypts incoming data with a key this side chose; desout encrypts outgoing data
		/// with the key the peer chose; nextdesin holds the incoming key being offered, which
		/// becomes desin when the peer acknowledges it.
		/// </summary>
		private DESCryptoServiceProvider desin;
		private DESCryptoServiceProvider desout;
		private DESCryptoServiceProvider nextdesin;

		/// <summary>
		/// On a listener: accepted peers still in the handshake (zombies) and peers that finished
		/// it while the listener was Opened (downlinks).
		/// </summary>
		private IList<Connection> zombies;
		private IList<Connection> downlinks;

		/// <summary>
		/// Signalled when no open or close is in progress; Open(true) and Close(true) block on it.
		/// </summary>
		private System.Threading.ManualResetEvent openedClosed;
		/// <summary>
		/// Guid the peer sent in its version string; Empty until then.
		/// </summary>
		private Guid remoteId;

		/// <summary>
		/// Set while socket_Receive dispatches, so a Close called from an event handler raised
		/// there records the request instead of waiting.
		/// </summary>
		private bool insideReceive;
		private bool closeCalledInsideReceive;

		/// <summary>
		/// BeginSend calls not yet completed, changed under lock(this); Flush waits for it to reach
		/// zero.
		/// </summary>
		private int pendingSends;

		/// <summary>
		/// Constructs a connection based on what would normally be the listening/server socket,
		/// but in this case is the accepted/client socket.
		/// </summary>
		/// <param name="server">The accepting <see cref="TcpConnection"/>.</param>
		/// <param name="socket">The server <see cref="Socket"/> that was just accepted.</param>
		private TcpConnection(TcpConnection server, Socket socket) : this(server.Url, server.Id) {
			// Takes over the accepted socket and the listener's password and id; the URL is
			// rewritten to the peer's address so each child names its remote end.
			this.server = server;
			this.socket = socket;
            this.socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, 1);
			this.password = server.password;
            this.SetUrl(FormatUrl(this.socket.RemoteEndPoint as IPEndPoint, this.password));
			// Accepted peers are always Client type and start Opening, with openedClosed reset
			// until the handshake finishes.
			this.SetConnectionType(ConnectionType.Client);
			this.SetStatus(ConnectionStatus.Opening);
			this.SetId(this.server.Id);
			this.openedClosed.Reset();
		}

		/// <summary>
		/// Entry point for accepted sockets: queues the version string and public key, then posts
		/// the first 4-byte header read.
		/// </summary>
		private void Start() {
			InitializeSession();
            socket.BeginReceive(inbuf, inofs, inlen, SocketFlags.None, this.receiver, null);
		}
		/// <summary>
		/// Raises a protocol error through HandleError when the handshake did not finish within
		/// ZOMBIEKILL_TIMEOUT; clearing the field first keeps HandleError from disposing the timer
		/// again.
		/// </summary>
		private void zombiekill_Elapsed(object state) {
			if (null != this.zombiekill) {
				this.zombiekill.Dispose();
				this.zombiekill = null;
				this.HandleError("The connection was aborted because the protocol for establishing " +
					"a new connection took longer than the maximum allowed time.",
					new ProtocolViolationException("Took too longer to initialize the connection."));
			}
		}
		/// <summary>
		/// Resets all per-session state before any data is read: the reader waits for a 4-byte
		/// header, a fresh DES key and IV are generated for incoming data and copied into
		/// nextdesin, and a new random challenge is drawn.
		/// </summary>
		private void InitializeSession() {
			zombiekill = new Timer(new TimerCallback(zombiekill_Elapsed), null, ZOMBIEKILL_TIMEOUT, 0);
			inmode = false;
			lenbuf = new byte[4];
			inbuf = lenbuf;
			inofs = 0;
			inlen = 4;
			msglen = 0;
			intype = WireProtocolMessageType.None;

			desin = new DESCryptoServiceProvider();
			desin.GenerateIV();
			desin.GenerateKey();
			desout = new DESCryptoServiceProvider();
			rsain = new RSACryptoServiceProvider();
			rsaout = new RSACryptoServiceProvider();
			nextdesin = new DESCryptoServiceProvider();
			nextdesin.IV = desin.IV;
			nextdesin.Key = desin.Key;
			gotsymkey = false;
			gotasymkey = false;
			gotversionstring = false;
			gotpassword = false;
			gotchallenge = false;
			challenge = new byte[PASSWORD_CHALLENGE_LENGTH];
			using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
				rng.GetBytes(challenge);

			// The version string is the 16-byte Guid followed by this type's UTF-8
			// assembly-qualified name; the sent length is capped at 255 bytes because the peer
			// rejects a first message longer than that.
			byte[] id = this.Id.ToByteArray();
            byte[] nameb = System.Text.Encoding.UTF8.GetBytes(this.GetType().AssemblyQualifiedName);
			byte[] buf = new byte[PASSWORD_CHALLENGE_LENGTH + nameb.Length];
			Array.Copy(id, 0, buf, 0, PASSWORD_CHALLENGE_LENGTH);
			Array.Copy(nameb, 0, buf, PASSWORD_CHALLENGE_LENGTH, nameb.Length);
            this.Send(buf, 0, Math.Min(0xff, buf.Length), WireProtocolMessageType.VersionString);

			// Then this side's RSA public key, as XML without private parameters, so the peer can
			// encrypt key material for it.
			buf = System.Text.Encoding.UTF8.GetBytes(rsain.ToXmlString(false));
            this.Send(buf, 0, buf.Length, WireProtocolMessageType.AsymKeyXchg);
		}
		/// <summary>
		/// Generates a new incoming key in nextdesin and sends it encrypted with the peer's public
		/// key; before the peer's key has arrived it does nothing. Runs right after a passed
		/// password check and then from the newsymkey timer; the key is made under lock(this) but
		/// sent outside it.
		/// </summary>
		private void SendNewDESKey(object state) {
			byte[] buf = null;
			lock (this) {
				if (gotasymkey) {
					nextdesin.GenerateKey();
					buf = rsaout.Encrypt(nextdesin.Key, false);
				}
			}
            if (null != buf)
                this.Send(buf, 0, buf.Length, WireProtocolMessageType.SymKeyXchg);
		}
		/// <summary>
		/// Frames one message as a BitConverter-encoded 4-byte header holding the body length in
		/// the low 28 bits and the type in the top 4, then the body; e.g. 100 bytes of type
		/// Encrypted (2) give the header 0x20000064. Both BeginSend calls are issued under
		/// lock(this) so another sender cannot queue its header between this header and its body.
		/// </summary>
		private void Send(byte[] data, int ofs, int len, WireProtocolMessageType type) {
			try
			{
				lock (this)
				{
					len &= 0xfffffff;
					socket.BeginSend(BitConverter.GetBytes(len | ((int)type << 28)), 0, 4, SocketFlags.None, sender, socket);
					pendingSends++;
					// A zero-length body sends only the header; the receiver dispatches such a
					// frame straight away.
					if (0 < len) {
						socket.BeginSend(data, ofs, len, SocketFlags.None, sender, socket);
						pendingSends++;
					}
				}
			}
			catch (Exception x)
			{
				HandleError("A network transmission error occured.", x);
			}
		}
        /// <summary>
        /// Send errors are ignored here; the pending count is still decremented and waiters woken
        /// so Flush does not hang on a failed send.
        /// </summary>
        private void socket_Send(IAsyncResult ar) {
			try {
				(ar.AsyncState as Socket).EndSend(ar);
			}
			catch(Exception) {
			}
			lock (this) {
				pendingSends--;
				Monitor.PulseAll(this);
			}
		}
		/// <summary>
		/// Opening attempt, run on the thread pool by Open and by the retry timer; re-parsing the
		/// URL refreshes the endpoint and password on every attempt.
		/// </summary>
		private void retryTimer_Elapsed(object state) {
			IPEndPoint ep = ParseUrl(Url, out this.password);
			bool isLocal = ep.Address.ToString() == Connection.LocalHost.ToString();

			// gotLock becomes true once the server branch has already released the lock, so it is
			// not exited twice.
			bool gotLock = false;
			Monitor.Enter(this);
			if (ConnectionStatus.Closed == Status) {	// closed before the retry came due
				Monitor.Exit(this);
				return;
			}
			// A URL naming this machine tries server mode first; any other host goes straight to
			// client mode.
			bool fallbackToClientMode = !isLocal;
			SetConnectionType(ConnectionType.None);
			if (isLocal)
			{
				try
				{
					// Listens on all interfaces at the URL's port with a backlog of 100 pending
					// connections, and reports Opened at once because a listener needs no
					// handshake of its own.
					IPEndPoint server = new IPEndPoint(IPAddress.Any, ep.Port);
					this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					this.socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, 1);
					this.socket.Bind(server);
					firewall = new Firewall();
					firewall.BeginInit();
					firewall.Description = "MeldaRel.Networking.SharedDictionary " + Url;
					firewall.Enabled = true;
					firewall.Port = ep.Port;
					firewall.Protocol = ProtocolType.Tcp;
					firewall.EndInit();
					SetConnectionType(ConnectionType.Server);
					socket.Listen(100);
					socket.BeginAccept(acceptor, null);
					SetStatus(ConnectionStatus.Opened);
					Monitor.Exit(this);	// OnOpened below might call Close, so must release lock
					gotLock = true;
					OnOpened(EventArgs.Empty);
					openedClosed.Set();
				}
				catch (SocketException)
				{
					socket.Close();
					// WindowsFirewall code above may add a handler, but there is no undoing this (in .NET 1.1, 
					// which is the only version for compact framework).  So all we can do in a socket exception
					// is fallback to client mode (used by windows 98/NT/2000 in non-admnistrator mode).
					fallbackToClientMode = true;
				}
			}

			if (fallbackToClientMode)
			{
				// if we are opening as a client OR if we are opening as a server and the server fails with an exception,
				// we open on the raw IP address (no immediate DNS lookup) and try again. 

				// called first to maintain server flag
				SetConnectionType(ConnectionType.Client);

				// then this part
				if (isLocal)
					ep = new IPEndPoint(IPAddress.Loopback, ep.Port);

				// The connect completes in socket_Connect, which starts the handshake or passes
				// the failure to HandleError.
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, 1);
				socket.BeginConnect(ep, connector, null);
			}

			// Release the lock unless the server branch already did.
			if (!gotLock)
				Monitor.Exit(this);
		}
        /// <summary>
        /// Wraps each accepted socket in a child connection, parks it in zombies until its
        /// handshake finishes, starts the handshake, and posts the next accept. An exception from
        /// EndAccept or BeginAccept, e.g. after the listening socket was closed, ends the accept
        /// loop silently.
        /// </summary>
        private void socket_Accept(IAsyncResult ar) {
			try {
				Socket accepted = socket.EndAccept(ar);
				try {	// a client that has already left is dropped, and the next one accepted
				TcpConnection server = new TcpConnection(this, accepted);
				lock (zombies) {
					zombies.Add(server);
				}
				// A failure while starting is reported on the child alone, so the listener keeps
				// accepting.
				try { server.Start(); }
				catch (Exception x) { server.HandleError("A network transmission error occured.", x); }
				}
				catch (SocketException) { accepted.Close(); }
				socket.BeginAccept(acceptor, null);
			}
			catch(Exception) {
			}
		}
        /// <summary>
        /// A successful connect ends any retry sequence: the timer is dropped and the count zeroed,
        /// so a later failure takes HandleError's full close path instead of counting down.
        /// </summary>
        private void socket_Connect(IAsyncResult ar)
        {
			try {
				socket.EndConnect(ar);
				if (null != retryTimer) {
					retryTimer.Dispose();
					retryTimer = null;
				}
				retryCount = 0;
			}
			catch(Exception x) {
                // While retryTimer still exists, this HandleError call counts down one attempt and
                // reschedules.
                HandleError("The network connection could not be opened.", x);
				return;
			}

			// Same handshake start as Start, for the outgoing side.
			try {
				InitializeSession();
				socket.BeginReceive(inbuf, inofs, inlen, SocketFlags.None, receiver, null);
			}
			catch(Exception x) {
                HandleError("A network transmission error occured.", x);
			}
		}
        /// <summary>
        /// Advances the frame reader by the bytes just read, dispatches completed frames, then
        /// posts the next read; a zero-byte read means the peer shut down its side and is reported
        /// as a graceful close.
        /// </summary>
        private void socket_Receive(IAsyncResult ar)
        {
			if(null == socket)
				return;
			int msgLen = 0;
			try {
				msgLen = socket.EndReceive(ar);
			}
			catch(Exception x) {
                HandleError("A network transmission error occured.", x);
				return;
			}
			if(0 == msgLen) {
				HandleError("The network connection was closed gracefully.", null);
				return;
			}
			
			// Partial reads accumulate: inofs moves forward and inlen shrinks until the header or
			// body is complete; e.g. a 10-byte body arriving as 6 then 4 bytes completes on the
			// second call.
			inlen -= msgLen;
			inofs += msgLen;

			bool receiveMore = true;

			// insideReceive is cleared in the finally even when a case returns early;
			// closeCalledInsideReceive is set by Close if a handler calls it during dispatch.
			insideReceive = true;
			closeCalledInsideReceive = false;
			bool loop = true;
			try {
			// The loop repeats only when a header announces a zero-length body, so that body is
			// dispatched without waiting for another read.
			while(loop) {
				loop = false;
				if(0 == inlen) {
					if(inmode) {
						switch(intype) {
						// Subconnection announcements carry a 16-byte Guid and are accepted only
						// once Opened.
						case WireProtocolMessageType.ClientConnected:
							if(Status == ConnectionStatus.Opened) {
								byte[] buf = new byte[PASSWORD_CHALLENGE_LENGTH];
								Array.Copy(inbuf, 0, buf, 0, PASSWORD_CHALLENGE_LENGTH);
								Guid id = new Guid(buf);
								OnConnected(new SubconnectionEventArgs(id));
							}
							else {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"A user datagram was received at the wrong connection state."));
							}
							break;
						case WireProtocolMessageType.ClientDisconnected:
							if(Status == ConnectionStatus.Opened) {
								byte[] buf = new byte[PASSWORD_CHALLENGE_LENGTH];
								Array.Copy(inbuf, 0, buf, 0, PASSWORD_CHALLENGE_LENGTH);
								Guid id = new Guid(buf);
								OnDisconnected(new SubconnectionEventArgs(id));
							}
							else {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"A user datagram was received at the wrong connection state."));
							}
							break;
						// Data from an accepted peer is raised on the listener so its subscribers
						// see data from every peer; remoteId tells them which one sent it.
						case WireProtocolMessageType.Unencrypted:
							if(Status == ConnectionStatus.Opened) {
								if(null != server)
									server.OnReceived(new ConnectionReceivedEventArgs(remoteId, inbuf, 0, inbuf.Length, false));
								else
									OnReceived(new ConnectionReceivedEventArgs(remoteId, inbuf, 0, inbuf.Length, false));
							}
							else {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"A user datagram was received at the wrong connection state."));
							}
							break;
						// Decrypts with the current incoming key; a decryption failure closes the
						// connection and returns before the next read is posted.
						case WireProtocolMessageType.Encrypted:
							if(Status == ConnectionStatus.Opened) {
								using (ICryptoTransform trx = desin.CreateDecryptor()) {
									byte[] buf;
									try { buf = trx.TransformFinalBlock(inbuf, 0, inbuf.Length); }
									catch (CryptographicException x) {
										HandleError("A message could not be decrypted.", x);
										return;
									}
									if(null != server)
										server.OnReceived(new ConnectionReceivedEventArgs(remoteId, buf, 0, buf.Length, true));
									else
										OnReceived(new ConnectionReceivedEventArgs(remoteId, buf, 0, buf.Length, true));
								}
							}
							else {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"A user datagram was received at the wrong connection state."));
							}
							break;
						// Peer's IV for this side's outgoing cipher; like the key below, it is
						// accepted only after this side has verified the peer's password response.
						case WireProtocolMessageType.SymIvXchg:
							if(false == gotpassword) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Symmetric key exchange attempted before asymmetric key exchange complete."));
								return;
							}
							desout.IV = rsain.Decrypt(inbuf, false);
							break;
						case WireProtocolMessageType.SymKeyXchg: {
							if(false == gotpassword) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Symmetric key exchange attempted before asymmetric key exchange complete."));
								return;
							}
							// The peer's new key becomes the outgoing key and the one-byte ack is
							// sent at once, so every message encrypted with the new key follows
							// the ack on the stream and the peer has swapped its decryptor before
							// those messages arrive.
							desout.Key = rsain.Decrypt(inbuf, false);

							bool firstTime = !gotsymkey;
							gotsymkey = true;
							byte[] buf = new byte[1];
							this.Send(buf, 0, 1, WireProtocolMessageType.SymKeyXchgAck);

							// Only the first key completes the handshake: status goes Opened and
							// the deadline timer is dropped. A root connection releases its
							// waiters; an accepted peer moves from the listener's zombies to its
							// downlinks, but only while the listener is Opened.
							if (firstTime) {
								SetStatus(ConnectionStatus.Opened);
								if (null != zombiekill) {
									zombiekill.Change(-1, -1); // no more timeouts
									zombiekill.Dispose();
									zombiekill = null;
								}
								if(null == server) {
									OnOpened(EventArgs.Empty);
									openedClosed.Set();
								}
								else {
									lock (server.zombies) {
										server.zombies.Remove(this);
									}
									lock (server) {
										if (ConnectionStatus.Opened == server.Status)
											lock (server.downlinks)
												server.downlinks.Add(this);
									}
								}
								// remoteId is reported as a connected subconnection; on accepted
								// peers OnConnected forwards it to the listener.
								OnConnected(new SubconnectionEventArgs(remoteId));
							}
							break; }
						// Answers the peer's 16-byte challenge with a 4-byte value built from the
						// password hash, bytes from GetRandomBytes seeded by that hash, and the
						// challenge; each mixed byte is shifted by 8 times its index mod 4, so
						// byte 5 lands at bit 8 and byte 15 at bit 24.
						case WireProtocolMessageType.PasswordChallenge: {
							if(!gotasymkey) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Password challenge attempted before asymmetric key exchange complete."));
								return;
							}
							if(gotchallenge) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Password challenge already received."));
								return;
							}
							if(PASSWORD_CHALLENGE_LENGTH != msglen) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Password challenge not expected length."));
								return;
							}

							int hash = HashString(password);
							byte[] buf = new byte[PASSWORD_CHALLENGE_LENGTH];
							GetRandomBytes(hash, buf);
							for (int i = 0; i < PASSWORD_CHALLENGE_LENGTH; i++)
								hash += (buf[i] ^ inbuf[i]) << (8 * (i & 3)); // mix the password

							buf = BitConverter.GetBytes(hash);
							this.Send(buf, 0, 4, WireProtocolMessageType.PasswordResponse);
							break; }
						// Checks the peer's answer by repeating the same computation over the
						// challenge this side sent; a mismatch closes with a SecurityException.
						case WireProtocolMessageType.PasswordResponse:
							if (!gotasymkey) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Password response given before asymmetric key exchange complete."));
								return;
							}
							if(gotpassword) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Password response already received."));
								return;
							}
							if(4 != msglen) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Password response not correct size."));
								return;
							}

							int expected = HashString(password);
							byte[] buf2 = new byte[PASSWORD_CHALLENGE_LENGTH];
							GetRandomBytes(expected, buf2);
							for (int i = 0; i < PASSWORD_CHALLENGE_LENGTH; i++)
								expected += (buf2[i] ^ challenge[i]) << (8 * (i & 3)); // mix the password

							if(BitConverter.ToInt32(inbuf, 0) != expected) {
								HandleError("Invalid password.", new SecurityException("Invalid password."));
								return;
							}
							this.gotpassword = true;

							// After a passed check this side sends its incoming IV, offers its
							// first key, and arms the periodic rekey timer.
							buf2 = rsaout.Encrypt(desin.IV, false);
							this.Send(buf2, 0, buf2.Length, WireProtocolMessageType.SymIvXchg);
							SendNewDESKey(null);
							newsymkey = new Timer(new TimerCallback(SendNewDESKey), null, NEWSYMKEY_INTERVAL, NEWSYMKEY_INTERVAL);
							break;
						// Stores the peer's public key and sends this side's challenge, which the
						// peer can now answer.
						case WireProtocolMessageType.AsymKeyXchg: {
							if(gotasymkey) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Asymmetric key exchange attempted when already complete."));
								return;
							}
							if(!gotversionstring) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Asymmetric key exchange attempted before protocol version confirmed."));
							}

							string publicKey = System.Text.Encoding.UTF8.GetString(inbuf, 0, msglen);
							rsaout.FromXmlString(publicKey);
							gotasymkey = true;
							this.Send(challenge, 0, challenge.Length, WireProtocolMessageType.PasswordChallenge);
							break; }
						// The peer now encrypts with the offered key, so nextdesin becomes desin;
						// the old cipher object takes the nextdesin slot with a newly generated
						// key for the next offer.
						case WireProtocolMessageType.SymKeyXchgAck: {
							if(false == gotpassword) {
								HandleError("Protocol violation.", new ProtocolViolationException(
									"Symmetric key exchange acknowledged before asymmetric key exchange complete."));
								return;
							}
							DESCryptoServiceProvider ds = desin;
							desin = nextdesin;
							nextdesin = ds;
							ds.GenerateKey();
							ds.GenerateKey();
							break; }
						// Records the peer's Guid as a subconnection and rejects the peer unless
						// it names the same assembly-qualified type, so both ends run this exact
						// wire protocol.
						case WireProtocolMessageType.VersionString: {
							if (gotversionstring) {
								HandleError("Protocol violation.", new ProtocolViolationException("Already got version string."));
								return;
							}
							if (PASSWORD_CHALLENGE_LENGTH > msglen) {
								HandleError("Protocol violation.", new ProtocolViolationException("Version string too short."));
								return;
							}
							byte[] guidb = new byte[PASSWORD_CHALLENGE_LENGTH];
							Array.Copy(inbuf, 0, guidb, 0, PASSWORD_CHALLENGE_LENGTH);
							remoteId = new Guid(guidb);
							InnerSubconnectionList.Add(remoteId);
							string assemblyQualifiedName = System.Text.Encoding.UTF8.GetString(inbuf, PASSWORD_CHALLENGE_LENGTH, msglen - PASSWORD_CHALLENGE_LENGTH);
                            if (assemblyQualifiedName != GetType().AssemblyQualifiedName)
                            {
								HandleError("The computer on the other end of the connection is expecting a" +
									" different wire protocol: " + assemblyQualifiedName, new ArgumentException("Wrong protocol version."));
                                return;
							}
							gotversionstring = true;
							break; }
						}
						// Back to waiting for a header after each dispatched body.
						inmode = false;
						inbuf = lenbuf;
						inlen = 4;
						inofs = 0;
						intype = WireProtocolMessageType.None;
						loop = false;
					}
					else {
						// A complete header is split into length (low 28 bits) and type (top 4
						// bits); e.g. 0x70000020 announces a 32-byte VersionString.
						msgLen = BitConverter.ToInt32(inbuf, 0);
						inofs = 0;
						inmode = true;
						inlen = msgLen & 0xfffffff;
						msglen = inlen;
						intype = (WireProtocolMessageType)((msgLen >> 28) & 0xf);
						// Until the version string arrives only a VersionString of at most 255
						// bytes is allowed, and until the connection is Opened no body may exceed
						// 4096 bytes; a violation closes the connection and stops reading.
						if(!gotversionstring) {
							if(intype != WireProtocolMessageType.VersionString || inlen > 0xff) {
								HandleError("The computer on the other end of the connection does not implement" +
									" the expected wire protocol.", new ProtocolViolationException("The other" +
									" computer sent an incorrectly formatted message, or a message of a" +
									" different class than is presently allowed."));
								receiveMore = false;
								loop = false;
							}
						}
						if(Status != ConnectionStatus.Opened && inlen > 0x1000) {
							HandleError("The computer on the other end of the connection is attempting" +
								" to overload this computer with data.", new ProtocolViolationException("Message bigger than expected."));
							receiveMore = false;
							loop = false;
						}
						// The body buffer is sized exactly, so dispatch cases can use inbuf.Length
						// as the message length.
						inbuf = new byte[inlen];
						if(0 == inlen)
							loop = true;
					}
				}
			}
			}
			finally {
				insideReceive = false;	// also when a protocol violation returns early
			}
			// Reading continues unless a header check failed; a Close issued during dispatch keeps
			// the read going even then, because that Close did not wait.
			if (receiveMore || closeCalledInsideReceive)
				try {
					socket.BeginReceive(inbuf, inofs, inlen, SocketFlags.None, receiver, null);
				}
				catch(Exception x) {
					HandleError("A network transmission error occured.", x);
				}
		}
        /// <summary>
        /// Subconnection events on an accepted peer are raised on the peer and then repeated on its
        /// listener.
        /// </summary>
        internal override void OnConnected(SubconnectionEventArgs e)
        {
			base.OnConnected(e);
			if (null != server)
				server.OnConnected(e);
		}
        internal override void OnDisconnected(SubconnectionEventArgs e)
        {
			base.OnDisconnected(e);
			if (null != server)
				server.OnDisconnected(e);
		}

		/// <summary>
		/// 0 or 1, set atomically at the start of HandleError so overlapping calls from different
		/// callbacks return at once instead of tearing down twice.
		/// </summary>
		private int insideHandleErrorFlag;
		/// <summary>
		/// The null check and Close run under lock(this), so the socket is closed once and Send
		/// never sees a half-cleared field.
		/// </summary>
		private void CloseSocket()
		{
			lock (this)
				if(null != socket) {
					socket.Close();
					socket = null;
				}
		}
        /// <summary>
        /// Central teardown for every failure and graceful end; an already Closed connection only
        /// drops its socket. With a retry sequence running it counts down: with 3 attempts, the
        /// first two failures reschedule the timer after retryInterval and return, and the third
        /// disposes it and falls through to the full close.
        /// </summary>
        private void HandleError(string message, Exception innerException)
        {
			if(ConnectionStatus.Closed == Status) {
				CloseSocket(); // a disposed connection still closes its socket once the peer has closed
				return;
			}
			if (0 != Interlocked.Exchange(ref this.insideHandleErrorFlag, 1))
				return;

			CloseSocket();
			if(null != firewall) {
				firewall.Dispose();
				firewall = null;
			}
			if (null != zombiekill) {
				zombiekill.Change(-1, -1); // no more timeouts
				zombiekill.Dispose();
				zombiekill = null;
			}

            if (null != retryTimer)
            {
                retryCount--;
                if (0 < retryCount)
                {
                    retryTimer.Change(retryInterval, 0);
                    Interlocked.Exchange(ref this.insideHandleErrorFlag, 0);
                    return;
                }
                retryTimer.Dispose();
                retryTimer = null;
            }

			if (null != newsymkey) {
				newsymkey.Dispose();
				newsymkey = null;
			}

			// All cipher objects are cleared and nulled, which makes the encrypting Send drop any
			// later message.
			if (null != rsain) {
				rsain.Clear();
				rsain = null;
			}
			if (null != rsaout) {
				rsaout.Clear();
				rsaout = null;
			}
			if (null != desin) {
				desin.Clear();
				desin = null;
			}
			if (null != desout) {
				desout.Clear();
				desout = null;
			}
			if (null != nextdesin) {
				nextdesin.Clear();
				nextdesin = null;
			}

			// An accepted peer closes quietly: it leaves the listener's lists and reports each
			// subconnection it knew as disconnected, which also reaches the listener.
			if(null != server) {
				this.SetStatus(ConnectionStatus.Closed);
				this.openedClosed.Set();
				lock (server.downlinks) {
					server.downlinks.Remove(this);
				}
				lock (server.zombies) {
					server.zombies.Remove(this);
				}
				ICollection<Guid> ids;
				lock(InnerSubconnectionList) {
					ids = new List<Guid>(InnerSubconnectionList);
					InnerSubconnectionList.Clear();
				}
				foreach(Guid g in ids)
					OnDisconnected(new SubconnectionEventArgs(g));
			}
			else {
				// node-specific handling for subconnections
				ICollection<Guid> guids;
				lock (InnerSubconnectionList) {
					guids = new List<Guid>(InnerSubconnectionList);
					InnerSubconnectionList.Clear();
				}
				foreach (Guid g in guids)
					OnDisconnected(new SubconnectionEventArgs(g));

				// blow away zombies
				IList<Connection> connections;
				lock (zombies) {
					connections = new List<Connection>(zombies);
					zombies.Clear();
				}
				foreach (TcpConnection zombie in connections)
					zombie.Close(false);
					
				// and downlinks
				lock (downlinks) {
					connections = new List<Connection>(downlinks);
					downlinks.Clear();
				}
				foreach (TcpConnection link in connections)
					link.Close(false);
				
				// and the usual fare

				DisconnectedEventArgs ea = new DisconnectedEventArgs(message, innerException, ConnectionStatus.Closing == Status);
				ea.RetryCount = RETRY_REPEAT_COUNT;
				ea.RetryTimeout = RETRY_TIMER_DELAY;
				this.SetStatus(ConnectionStatus.Closed);
                ea.Retry = false;
                this.OnClosed(ea);
				openedClosed.Reset();
				SetConnectionType(ConnectionType.None);
                if (ea.CanRetry) {
					this.SetStatus(ConnectionStatus.Retrying);
					retryCount = ea.RetryCount;
					retryInterval = ea.RetryTimeout;
					retryTimer = new Timer(new TimerCallback(retryTimer_Elapsed),null,0,0);
				}
				else
					openedClosed.Set();
			}
			// Cleared last so a later failure, e.g. of a retry attempt, is handled again.
			Interlocked.Exchange(ref this.insideHandleErrorFlag, 0);
        }
        /// <summary>
        /// Encrypts one payload with the peer's key and frames it as Encrypted; the lock keeps
        /// desout from being cleared during encryption.
        /// </summary>
        private void Send(byte[] buf, int ofs, int len, bool encrypted)
        {
			encrypted = true;
			lock (this) {
				DESCryptoServiceProvider des = desout;
				if (null == des)
					return;	// HandleError has let the keys go: the connection is closing, so the message is dropped
				using (ICryptoTransform trx = des.CreateEncryptor()) {
					buf = trx.TransformFinalBlock(buf, ofs, len);
					ofs = 0;
					len = buf.Length;
				}
			}
			this.Send(buf, ofs, len, encrypted ? WireProtocolMessageType.Encrypted : WireProtocolMessageType.Unencrypted);
        }

        /// <summary>
        /// Closes the connection gracefully, or forcibly.  
		/// Calling close on a <see cref="TcpConnection"/> 
		/// containing additional subconnections closes all the subconnections.
        /// </summary>
		/// <param name="wait">Whether or not to wait until the connection has actually been closed.</param>
        internal override void Close(bool wait)
        {
			// Only Opened, Retrying or Opening connections act. An opened root client shuts down
			// its sending side and lets the peer's close come back as a zero-byte read, which
			// HandleError reports as graceful; an opened accepted peer closes at once through
			// HandleError. Listeners and half-open connections close the socket and all children
			// and raise OnClosed directly.
			Monitor.Enter(this);
			// skipWait records that a path below already released the lock, so the finally does
			// not exit it twice.
			bool skipWait = false;
			try {
				if(ConnectionStatus.Opened == Status || ConnectionStatus.Retrying == Status || ConnectionStatus.Opening == Status) {
					openedClosed.Reset();
					// An explicit close cancels any pending retry.
					if(null != retryTimer) {
						retryTimer.Dispose();
						retryTimer = null;
					}
                    if (ConnectionType.Client == this.ConnectionType && ConnectionStatus.Opened == Status)
                    {
						SetStatus(ConnectionStatus.Closing);
						if (null == server && null != socket) {
							try { socket.Shutdown(SocketShutdown.Send); }
							catch (SocketException) { }	// the peer has reset the connection already
						}
						Monitor.Exit(this);
						skipWait = true;
						if(null != server) {
                            HandleError("The downlink client is being forced to close.", null);
						}
					}
					else {
						SetStatus(ConnectionStatus.Closing);
						CloseSocket();
						if(null != firewall) {
							firewall.Dispose();
							firewall = null;
						}

						// blow away zombies
						List<Connection> connections;
						lock (zombies) {
							connections = new List<Connection>(zombies);
							zombies.Clear();
						}
						foreach (TcpConnection zombie in connections)
							zombie.Close(false);
				
						// and downlinks
						lock (downlinks) {
							connections = new List<Connection>(downlinks);
							downlinks.Clear();
						}
						// Downlinks get the caller's wait flag; zombies are never waited for.
						foreach (TcpConnection link in connections)
							link.Close(wait);
							
						// and the usual fare

						SetStatus(ConnectionStatus.Closed);
						Monitor.Exit(this);
						skipWait = true;
						DisconnectedEventArgs ea = new DisconnectedEventArgs(
							"The server connection was closed after all downlink connections were closed gracefully.", null, true);
						ea.RetryCount = RETRY_REPEAT_COUNT;
						ea.RetryTimeout = RETRY_TIMER_DELAY;
						OnClosed(ea);
						SetConnectionType(ConnectionType.None);
						// As in HandleError, CanRetry still set after OnClosed turns this into a
						// reconnect; wait is cleared so the caller is not blocked through the
						// retry.
						if(ea.CanRetry) {
							SetStatus(ConnectionStatus.Retrying);
							openedClosed.Reset();
							wait = false;
							retryCount = ea.RetryCount;
							retryInterval = ea.RetryTimeout;
							retryTimer = new Timer(new TimerCallback(retryTimer_Elapsed), null, 0, 0);
						}
						else
							openedClosed.Set();
					}
				}
			}
			finally {
				if (!skipWait)
					Monitor.Exit(this);
			}
			// this test works fine since we are only looking at the hosting thread. 
			// (by default, non-main threads are killed when main thread quits.)
			if (insideReceive) {
				// Waiting here would block the receive callback that must read the peer's close;
				// the flag makes socket_Receive keep reading instead.
				closeCalledInsideReceive = true;
			}
			else if (wait)
				Connection.WaitWithMessageLoop(openedClosed);
        }

        /// <summary>
		/// A server-side object.  Normally signalled.  When a close occurs, the object blocks until the appropriate
		/// window of the retry logic passes.
        /// </summary>
        public System.Threading.WaitHandle StatusWaitHandle 
		{
			get { return this.openedClosed; }
		}

		/// <summary>
		/// A server-side operation.  Notifies other downlinks that they should be pushing objects from
		/// the specified subconnection on the next set operation.
		/// </summary>
		/// <param name="subconnection">Globally unique identifier of the subconnection.</param>
		public void Connect(Guid subconnection)
		{
			// Adds the subconnection once, so a duplicate is not re-announced. An opened client
			// forwards the Guid to its peer as ClientConnected, and every downlink repeats the
			// call, so it reaches each accepted peer.
			bool connected = false;
			lock(InnerSubconnectionList) {
				if(!InnerSubconnectionList.Contains(subconnection)) {
					InnerSubconnectionList.Add(subconnection);
					connected = true;
				}
			}
			if(connected && ConnectionType.Client == ConnectionType && ConnectionStatus.Opened == Status)
				Send(subconnection.ToByteArray(), 0, PASSWORD_CHALLENGE_LENGTH, WireProtocolMessageType.ClientConnected);
			// The downlink list is copied under its lock so the calls run without holding it.
			List<Connection> downs;
			lock(downlinks)
				downs = new List<Connection>(downlinks);
			foreach(TcpConnection link in downs)
				link.Connect(subconnection);
		}

		/// <summary>
		/// A server-side operation.  Notifies other downlinks that they should stop pushing objects from
		/// the specified subconnection on the next set operation.
		/// </summary>
		/// <param name="subconnection">Globally unique identifier of the subconnection.</param>
		public void Disconnect(Guid subconnection)
		{
			// Mirror of Connect: an unknown id is not announced, a known one is removed and sent
			// as ClientDisconnected.
			bool disconnected = false;
			lock(InnerSubconnectionList) {
				if(InnerSubconnectionList.Contains(subconnection)) {
					InnerSubconnectionList.Remove(subconnection);
					disconnected = true;
				}
			}
			if(disconnected && ConnectionType.Client == ConnectionType && ConnectionStatus.Opened == Status)
				Send(subconnection.ToByteArray(), 0, PASSWORD_CHALLENGE_LENGTH, WireProtocolMessageType.ClientDisconnected);
			List<Connection> downs;
			lock(downlinks)
				downs = new List<Connection>(downlinks);
			foreach(TcpConnection link in downs)
				link.Disconnect(subconnection);
		}

		/// <summary>
		/// Opens the connection.
		/// </summary>
		/// <remarks>
		/// Calls <see cref="Close(bool)"/> first to close
		/// the connection if it is already open.
		/// </remarks>
		/// <param name="wait">Whether or not to wait for the connection to be opened before returning control to the caller.</param>
		internal override void Open(bool wait)
		{
			// Any current session is closed first; with wait set, the new open starts only after
			// that close has finished.
			this.Close(wait);

			this.SetStatus(ConnectionStatus.Opening);
			this.openedClosed.Reset();
			// The attempt runs on the thread pool; openedClosed is set again when it reaches
			// Opened or a final close.
			ThreadPool.QueueUserWorkItem(new WaitCallback(retryTimer_Elapsed), null);

			if (wait)
				Connection.WaitWithMessageLoop(this.openedClosed);
		}
		/// <summary>
		/// True when the known subconnections plus inclusions, minus exclusions, leave at least one
		/// id; e.g. known {A} with exclusions {A} sends nothing, while adding inclusions {B} sends.
		/// Null collections count as empty.
		/// </summary>
		private bool CanSend(ICollection<Guid> exclusions, ICollection<Guid> inclusions) {
			if(null == exclusions)
				exclusions = Connection.EmptyGuidCollection;
			if(null == inclusions)
				inclusions = Connection.EmptyGuidCollection;
			List<Guid> guids = new List<Guid>(InnerSubconnectionList);
			if(inclusions.Count > 0) {
				foreach(Guid g in inclusions)
					guids.Add(g);
			}
			if(exclusions.Count > 0) {
				foreach(Guid g in exclusions)
					guids.Remove(g);
			}
			return guids.Count > 0;
		}
		/// <summary>
		/// Sends a buffer of data (user datagram) to some or all of the subconnections with some or all of them explicitly
		/// exluded.
		/// </summary>
		/// <param name="buffer">A byte buffer essentially representing the serialized, user datagram, object model.</param>
		/// <param name="index">The byte offset in the input buffer of where the object model starts.</param>
		/// <param name="count">The number of valid bytes in the input buffer (the length of the object model).</param>
		/// <param name="encrypted">Whether or not the buffer of data should be encrypted if at all possible.</param>
		/// <param name="exclusions">Any subconnections that should not receive this message.</param>
		/// <param name="inclusions">Any subconnections that would not normally receive this message but should.</param>
		public void Send(byte[] buffer, int index, int count, bool encrypted, ICollection<Guid> exclusions, ICollection<Guid> inclusions) {
			// Nothing is sent unless Opened, and any non-empty password forces encryption.
			if (Status != ConnectionStatus.Opened)
				return;
			if(String.Empty != password)
				encrypted = true;
			if(null == buffer)
				throw new ArgumentNullException("buffer");
			if(index < 0)
				throw new ArgumentOutOfRangeException("index", index, "index was less than zero.");
			if(count < 0)
				throw new ArgumentOutOfRangeException("count", count, "count was less than zero.");
			if(index + count > buffer.Length)
				throw new ArgumentOutOfRangeException("index + count", index + count, "index + count must be less than or equal to the length of the buffer.");
			// A client sends to its own peer; a listener sends to each downlink whose
			// subconnections match. Targets are collected under the locks and sent after releasing
			// them.
			List<Connection> downs = new List<Connection>();
			lock(this) {
				if (ConnectionType.Client == ConnectionType) {
					if (CanSend(exclusions, inclusions))
						downs.Add(this);
				}
				else {
					lock(downlinks) {
						foreach(TcpConnection link in downlinks) {
							if(link.CanSend(exclusions, inclusions))
								downs.Add(link);
						}
					}
				}
			}
			foreach(TcpConnection link in downs)
				link.Send(buffer, index, count, encrypted);
		}
	
		/// <summary>Waits, for a while at most, until the messages sent on this connection and its downlinks are written to their sockets.</summary>
		internal override void Flush() {
			// Waits while sends are pending, each wait up to FLUSH_TIMEOUT; a wait that times out
			// ends the loop, so Flush returns even if sends never complete. Each downlink is then
			// flushed the same way.
			lock (this)
				while (0 < pendingSends && Monitor.Wait(this, FLUSH_TIMEOUT)) { }
			List<Connection> downs;
			lock (downlinks)
				downs = new List<Connection>(downlinks);
			foreach (TcpConnection link in downs)
				link.Flush();
		}

		/// <summary>TCP has no best-effort channel: unreliable sends go the reliable way.</summary>
		public override bool SupportsUnreliable { get { return false; } }

		/// <summary>
		/// Serializes the message with ComAwareBinaryFormatter and sends the bytes through the
		/// filtered Send above.
		/// </summary>
		internal override void Send(SharedDictionary.NetworkMessage message, bool encrypted, ICollection<Guid> exclusions, ICollection<Guid> inclusions) {
			byte[] buf = new MeldaRel.Networking.Internals.ComAwareBinaryFormatter().Serialize(message);
			Send(buf, 0, buf.Length, encrypted, exclusions, inclusions);
		}
		/// <summary>
		/// Null inclusions: only the known subconnections, minus exclusions, are targeted.
		/// </summary>
		internal override void SendAll(SharedDictionary.NetworkMessage message, bool encrypted, ICollection<Guid> exclusions) {
			Send(message, encrypted, exclusions, null);
		}
		/// <summary>
		/// TCP has one delivery path, so the unreliable variants reuse the reliable ones.
		/// </summary>
		internal override void SendUnreliable(SharedDictionary.NetworkMessage message, bool encrypted, ICollection<Guid> exclusions, ICollection<Guid> inclusions) {
			Send(message, encrypted, exclusions, inclusions);
		}
		internal override void SendAllUnreliable(SharedDictionary.NetworkMessage message, bool encrypted, ICollection<Guid> exclusions) {
			Send(message, encrypted, exclusions, null);
		}
	}
}
