using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using MeldaRel.Networking.Internals;

namespace MeldaRel.Networking {
    /// <summary>
    /// A dictionary of values by path that is kept in step with every other SharedDictionary
    /// opened on the same Url: the first to open a URL on this machine listens, the others
    /// connect to it, and each change made in one is sent to all the others.
    /// </summary>
    public class SharedDictionary : Dictionary {
        /// <summary>How long Open waits for the connection before giving up.</summary>
        private const int OPEN_TIMEOUT = 30000;

        internal enum MessageKind { Set, Remove, Contents }

        /// <summary>What dictionaries send each other over their <see cref="Connection"/>.</summary>
        [Serializable] public class NetworkMessage {
            internal readonly MessageKind Kind;
            internal readonly string Path;
            internal readonly SerializedObject Value;
            internal readonly Guid Sender;

            internal NetworkMessage(MessageKind kind, string path, SerializedObject value, Guid sender) {
                Kind = kind;
                Path = path;
                Value = value;
                Sender = sender;
            }
        }

        private readonly Guid id = Guid.NewGuid();
        private readonly ComAwareBinaryFormatter fmt = new ComAwareBinaryFormatter();
        private readonly ManualResetEvent ready = new ManualResetEvent(false);
        private string url;
        private Connection connection;

        /// <summary>This dictionary's id: the sender of its changes and its connection's id.</summary>
        public Guid Id { get { return id; } }

        /// <summary>Where Open connects, e.g. "tcp://[password@]localhost:name".</summary>
        public string Url {
            get { return url; }
            set { url = value; }
        }

        /// <summary>
        /// Connects to Url and returns once this dictionary listens, or is connected and holds
        /// the current contents, or has failed.
        /// </summary>
        public void Open() {
            Close();
            connection = Connection.GetConnection(url, id);
            connection.Opened += new EventHandler<EventArgs>(connection_Opened);
            connection.Closed += new EventHandler<DisconnectedEventArgs>(connection_Closed);
            connection.Connected += new EventHandler<SubconnectionEventArgs>(connection_Connected);
            connection.Disconnected += new EventHandler<SubconnectionEventArgs>(connection_Disconnected);
            connection.Received += new EventHandler<ConnectionReceivedEventArgs>(connection_Received);
            ready.Reset();
            connection.Open(false);
            ready.WaitOne(OPEN_TIMEOUT, false);
        }

        /// <summary>Sends what is still on its way, then leaves; events that arrive later are ignored.</summary>
        private void Close() {
            Connection c = connection;
            if (null != c) {
                connection = null;
                c.Flush();
                c.Close(false);
                c.Dispose();
            }
        }

        public object this[string path] {
            get { return this[new Path(path)]; }
            set {
                lock (SyncRoot) {
                    this[new Path(path), id] = value;
                    if (null != connection)
                        Send(new NetworkMessage(MessageKind.Set, path, new SerializedObject(fmt, value), id), null);
                }
            }
        }

        public bool Contains(string path) {
            return Contains(new Path(path));
        }

        private void Send(NetworkMessage m, ICollection<Guid> exclusions) {
            Connection c = connection;
            if (null != c) c.SendAll(m, true, exclusions);
        }

        private void connection_Opened(object sender, EventArgs e) {
            if (ConnectionType.Server == ((Connection)sender).ConnectionType) ready.Set();
        }

        /// <summary>A connection this dictionary did not close opens again: it listens, or connects to whoever listens now.</summary>
        private void connection_Closed(object sender, DisconnectedEventArgs e) {
            e.Retry = sender == connection;
            ready.Set();
        }

        /// <summary>
        /// The listening side hands a newcomer the current contents, addressed to it by its id.
        /// Changes are made and sent under SyncRoot, so that each reaches a newcomer in its contents or after them.
        /// </summary>
        private void connection_Connected(object sender, SubconnectionEventArgs e) {
            Connection c = (Connection)sender;
            if (c != connection || ConnectionType.Server != c.ConnectionType) return;
            List<Guid> others;
            lock (c.InnerSubconnectionList) others = new List<Guid>(c.Subconnections);
            others.Remove(e.Subconnection);
            SerializedObject contents;
            lock (SyncRoot) {
                ArrayList entries = new ArrayList();
                foreach (Entry x in (IEnumerable)this[new Path("*")]) entries.Add(x);
                contents = new SerializedObject(fmt, new Vector(entries.ToArray()));
                c.SendAll(new NetworkMessage(MessageKind.Contents, e.Subconnection.ToString(), contents, id), true, others);
            }
        }

        /// <summary>The entries a leaving dictionary marked transient go with it.</summary>
        private void connection_Disconnected(object sender, SubconnectionEventArgs e) {
            if (sender != connection) return;
            lock (SyncRoot) {
                ICollection transients = FindTransients(e.Subconnection);
                Prune(transients);
                foreach (Entry x in transients)
                    Send(new NetworkMessage(MessageKind.Remove, x.Path, null, e.Subconnection), null);
            }
        }

        private void connection_Received(object sender, ConnectionReceivedEventArgs e) {
            if (sender != connection) return;
            NetworkMessage m = fmt.Deserialize(e.Buffer, e.Offset, e.Count) as NetworkMessage;
            if (null == m) return;
            lock (SyncRoot) {
                switch (m.Kind) {
                    case MessageKind.Contents:
                        if (id.ToString() != m.Path) return;   // another newcomer's, sent while this one joined
                        Adopt((IEnumerable)m.Value.GetObject(fmt), id);
                        ready.Set();
                        return;
                    case MessageKind.Set:
                        this[new Path(m.Path), m.Sender] = m.Value.GetObject(fmt);
                        break;
                    case MessageKind.Remove:
                        Remove(new Path(m.Path), m.Sender);
                        break;
                }
                // The listening side relays a client's change to the other clients.
                if (ConnectionType.Server == ((Connection)sender).ConnectionType)
                    Send(m, new Guid[] { e.RemoteId });
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }
}
