/*
 * Sets up the client: it ticks every 5 ms, pings every 5 s, serializes through a binder-equipped
 * marshaller, and connects over both TCP and UDP through a Millipede wrapper.
 */
using System;
using System.Collections.Generic;
using GT.Net;
using GT.Millipede;


namespace MeldaRel.Networking {
   internal class SDClientConfiguration : GT.Net.ClientConfiguration {
        readonly ushort port;
        internal SDClientConfiguration() {
            this.port = port;
            TickInterval = TimeSpan.FromMilliseconds(5);
            PingInterval = TimeSpan.FromSeconds(5);
        }

        public override IMarshaller CreateMarshaller(){
            // The inner .NET serializing marshaller has its formatter resolve types through
            // ProxyingBinder.
            return new LargeObjectMarshaller(new DotNetSerializingMarshaller { Formatter = { Binder = new ProxyingBinder() } });
        }

        public override ICollection<IConnector> CreateConnectors() {
            var connectors = new List<IConnector>{
				new TcpConnector(),
				new UdpConnector()
			};
            // The connectors are wrapped together with the shared MillipedeRecorder instance.
            return MillipedeConnector.Wrap(connectors, MillipedeRecorder.Singleton);
        }
    }     
}
