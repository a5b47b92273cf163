using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices.ComTypes;
using MeldaRel.Networking;
using MeldaRel.Phidgets.Interop;

namespace MeldaRel.Phidgets
{
    /// <summary>
    /// Base of the components for Phidget boards. A component binds itself to the first board of
    /// its kind that the Phidget21 driver's manager reports, receives that board's events through
    /// its sink helper, and raises Attach and Detach as the board comes and goes.
    /// </summary>
    public abstract class PhidgetComponent : Component
    {
        private static readonly List<PhidgetComponent> components = new List<PhidgetComponent>();
        private static IPhidgetManager manager;

        internal IPhidget comPhidget;
        internal PhidgetDevice phidgetDevice;
        internal bool sharePhidget;
        internal SharedDictionary sharedDictionary;
        internal Subscription subscription;
        internal string sPath;

        private IConnectionPoint connectionPoint;
        private int cookie;

        protected PhidgetComponent()
        {
            IPhidgetManager m = Manager;
            lock (components)
            {
                components.Add(this);
                foreach (IPhidget board in m)
                    if (BindFree(board)) break;
            }
        }

        /// <summary>
        /// The driver's manager: the COM one where the driver is installed, unless one was handed
        /// in before the first component was made.
        /// </summary>
        internal static IPhidgetManager Manager
        {
            get
            {
                if (null == manager)
                    Manager = (IPhidgetManager)Activator.CreateInstance(Type.GetTypeFromProgID("Phidget21COM.PhidgetManager", true));
                return manager;
            }
            set
            {
                manager = value;
                IConnectionPoint cp;
                Guid iid = typeof(_IPhidgetManagerEvents).GUID;
                ((IConnectionPointContainer)value).FindConnectionPoint(ref iid, out cp);
                int managerCookie;
                cp.Advise(new ManagerSink(), out managerCookie);
            }
        }

        /// <summary>Hears the driver's manager report boards attaching and detaching.</summary>
        private class ManagerSink : _IPhidgetManagerEvents
        {
            public void OnAttach(IPhidget board)
            {
                lock (components) BindFree(board);
            }

            public void OnDetach(IPhidget board)
            {
                foreach (PhidgetComponent c in components.ToArray())
                    if (Object.ReferenceEquals(c.comPhidget, board)) c.Unbind();
            }

            /// <summary>A board's errors reach its component through the board's own sink.</summary>
            public void OnError(IPhidget board, string description, int scode) { }
        }

        /// <summary>Binds the board to the first free component of its kind, if it is not bound yet.</summary>
        private static bool BindFree(IPhidget board)
        {
            foreach (PhidgetComponent c in components)
                if (Object.ReferenceEquals(c.comPhidget, board)) return false;
            foreach (PhidgetComponent c in components)
                if (null == c.comPhidget && c.GetComType().IsInstanceOfType(board))
                {
                    c.Bind(board);
                    return true;
                }
            return false;
        }

        private void Bind(IPhidget board)
        {
            comPhidget = board;
            phidgetDevice = new PhidgetDevice(board);
            Guid iid = GetComEventType().GUID;
            ((IConnectionPointContainer)board).FindConnectionPoint(ref iid, out connectionPoint);
            connectionPoint.Advise(GetNewSinkHelper(), out cookie);
            OnAttach(EventArgs.Empty);
        }

        internal void Unbind()
        {
            if (null == comPhidget) return;
            connectionPoint.Unadvise(cookie);
            connectionPoint = null;
            comPhidget = null;
            phidgetDevice = null;
            OnDetach(EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (components) components.Remove(this);
                Unbind();
            }
            base.Dispose(disposing);
        }

        /// <summary>Publishes the board's state in the shared dictionary.</summary>
        [DefaultValue(false)]
        public virtual bool SharePhidget
        {
            get { return sharePhidget; }
            set { sharePhidget = value; }
        }

        [Browsable(false)]
        public bool Attached { get { return null != phidgetDevice; } }

        /// <summary>The attached board, or null while none is attached.</summary>
        [Browsable(false)]
        public PhidgetDevice PhidgetDevice { get { return phidgetDevice; } }

        public abstract Type GetSkinType();
        internal abstract Type GetComType();
        internal abstract Type GetComEventType();
        internal abstract SinkHelper GetNewSinkHelper();

        public event EventHandler Attach;
        public event EventHandler Detach;
        public event PhidgetErrorEventHandler Error;

        internal virtual void OnAttach(EventArgs e)
        {
            if (null != Attach) Attach(this, e);
        }

        internal virtual void OnDetach(EventArgs e)
        {
            if (null != Detach) Detach(this, e);
        }

        internal virtual void OnError(PhidgetErrorEventArgs e)
        {
            if (null != Error) Error(this, e);
        }
    }

    /// <summary>The board a component is attached to.</summary>
    public class PhidgetDevice
    {
        private readonly string name;
        private readonly int serialNumber;

        internal PhidgetDevice(IPhidget board)
        {
            name = board.DeviceType.ToLower();
            serialNumber = board.SerialNumber;
        }

        /// <summary>The board's type name in lower case, as in the shared dictionary's paths.</summary>
        public string Name { get { return name; } }
        public int SerialNumber { get { return serialNumber; } }
    }

    /// <summary>
    /// Receives a board's events for its component; each kind adds its own events to the
    /// detach and error events that every board raises.
    /// </summary>
    internal class SinkHelper
    {
        private readonly PhidgetComponent phidget;

        public SinkHelper(PhidgetComponent phidget) { this.phidget = phidget; }

        public PhidgetComponent Phidget { get { return phidget; } }

        public void OnDetach() { phidget.Unbind(); }

        public void OnError(string description, int scode)
        {
            phidget.OnError(new PhidgetErrorEventArgs(description, scode));
        }
    }
}
