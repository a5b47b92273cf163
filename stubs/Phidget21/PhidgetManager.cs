// Stand-in for the Phidget21 driver's manager (a device driver, which this machine does not have):
// it lists the simulated boards that are plugged in and reports them attaching and detaching
// through its connection point, as the driver does, so MeldaRel.Phidgets binds to them unchanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using MeldaRel.Phidgets;
using MeldaRel.Phidgets.Interop;

namespace Phidget21COM
{
    public class PhidgetManager : IPhidgetManager, IConnectionPointContainer
    {
        private static PhidgetManager simulated;
        private readonly List<Board> boards = new List<Board>();
        private readonly ConnectionPoint events = new ConnectionPoint(typeof(_IPhidgetManagerEvents));

        private PhidgetManager() { }

        /// <summary>The simulated driver, handed to the library in place of the COM one on first use.</summary>
        public static PhidgetManager Simulated
        {
            get
            {
                if (null == simulated)
                {
                    simulated = new PhidgetManager();
                    PhidgetComponent.Manager = simulated;
                }
                return simulated;
            }
        }

        public void Plug(Board board)
        {
            lock (boards) boards.Add(board);
            board.attached = true;
            events.Raise("OnAttach", board);
        }

        public void Unplug(Board board)
        {
            lock (boards) boards.Remove(board);
            board.attached = false;
            board.Raise("OnDetach");
            events.Raise("OnDetach", board);
        }

        public IEnumerator GetEnumerator()
        {
            lock (boards) return boards.ToArray().GetEnumerator();
        }

        IPhidget IPhidgetManager.this[int index]
        {
            get { lock (boards) return boards[index]; }
            set { throw new NotSupportedException("Boards are plugged, not set."); }
        }

        public int Count { get { lock (boards) return boards.Count; } }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            ppCP = events.Serves(riid) ? events : null;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// A connection point: the sinks advised on one event interface, called by name as a
    /// dispatch interface is.
    /// </summary>
    internal class ConnectionPoint : IConnectionPoint
    {
        private readonly Type eventInterface;
        private readonly Dictionary<int, object> sinks = new Dictionary<int, object>();
        private int nextCookie;

        public ConnectionPoint(Type eventInterface) { this.eventInterface = eventInterface; }

        public bool Serves(Guid iid) { return eventInterface.GUID == iid; }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            lock (sinks) sinks.Add(pdwCookie = ++nextCookie, pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            lock (sinks) sinks.Remove(dwCookie);
        }

        public void Raise(string name, params object[] args)
        {
            object[] targets;
            lock (sinks) targets = new List<object>(sinks.Values).ToArray();
            foreach (object sink in targets)
                eventInterface.GetMethod(name).Invoke(sink, args);
        }

        public void GetConnectionInterface(out Guid pIID) { pIID = eventInterface.GUID; }
        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { throw new NotSupportedException(); }
        public void EnumConnections(out IEnumConnections ppEnum) { throw new NotSupportedException(); }
    }
}
