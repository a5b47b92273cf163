using System;

namespace MeldaRel.Networking {
    /// <summary>The states a <see cref="Connection"/> goes through.</summary>
    public enum ConnectionStatus { Closed, Opening, Opened, Closing, Retrying }

    /// <summary>Whether a connection listens for peers or connects to one.</summary>
    public enum ConnectionType { None, Client, Server }

    /// <summary>Tells why a connection closed; a handler may set Retry to have it reopen.</summary>
    public class DisconnectedEventArgs : EventArgs {
        private readonly bool requested;

        public DisconnectedEventArgs(string message, Exception innerException, bool requested) {
            this.requested = requested;
        }

        public int RetryCount;
        public int RetryTimeout;
        public bool Retry;

        /// <summary>A connection that was asked to close is not reopened.</summary>
        public bool CanRetry { get { return Retry && !requested && RetryCount > 0; } }
    }

    /// <summary>A message that arrived from the peer RemoteId.</summary>
    public class ConnectionReceivedEventArgs : EventArgs {
        private readonly Guid remoteId;
        private readonly byte[] buffer;
        private readonly int offset;
        private readonly int count;

        public ConnectionReceivedEventArgs(Guid remoteId, byte[] buffer, int offset, int count, bool encrypted) {
            this.remoteId = remoteId;
            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
        }

        public Guid RemoteId { get { return remoteId; } }
        public byte[] Buffer { get { return buffer; } }
        public int Offset { get { return offset; } }
        public int Count { get { return count; } }
    }
}
