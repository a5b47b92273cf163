using System;
using System.ComponentModel;
using MeldaRel.Networking.Internals;

namespace MeldaRel.Networking {
    /// <summary>Why a subscriber is notified.</summary>
    public enum SubscriptionNotification { Add, Change, Remove }

    public delegate void SubscriptionEventHandler(object sender, SubscriptionEventArgs e);

    /// <summary>Something a dictionary notifies of the changes that match it.</summary>
    public interface INotifiable {
        bool Enabled { get; }
        bool CanNotify(Dictionary.Entry e);
        void Notify(SubscriptionEventArgs e);
        void SubscriptionUpdated(SubscriptionNotification reason);
        void MarkAsUpdated(SubscriptionNotification reason);
        void Dissociate(Dictionary d);
    }

    /// <summary>A dictionary that subscribers register with.</summary>
    public interface ISubscribable {
        /// <summary>Adds an enabled subscriber, removes a disabled one.</summary>
        void UpdateSubscription(INotifiable n);
    }

    /// <summary>Describes one change of an entry: its value, an attribute or a vector element.</summary>
    public class SubscriptionEventArgs : EventArgs {
        private readonly Dictionary.Entry entry;
        private readonly object value;
        private readonly SubscriptionNotification reason;
        private readonly bool hasIndex;

        private SubscriptionEventArgs(Dictionary.Entry entry, object value, SubscriptionNotification reason, bool hasIndex) {
            this.entry = entry;
            this.value = value;
            this.reason = reason;
            this.hasIndex = hasIndex;
        }

        /// <summary>The entry was created with the given value.</summary>
        public SubscriptionEventArgs(Dictionary.Entry entry, object value, Guid sender)
            : this(entry, value, SubscriptionNotification.Add, false) { }

        /// <summary>The entry's value changed, or the entry went.</summary>
        public SubscriptionEventArgs(Dictionary.Entry entry, object value, SubscriptionNotification reason, object oldValue, Guid sender)
            : this(entry, value, reason, false) { }

        /// <summary>An attribute was set (null value: cleared).</summary>
        public SubscriptionEventArgs(Dictionary.Entry entry, string attributeName, object value, bool defined, object oldValue, Guid sender)
            : this(entry, value, !defined ? SubscriptionNotification.Add : null == value ? SubscriptionNotification.Remove : SubscriptionNotification.Change, false) { }

        /// <summary>A vector element was added, changed or removed at an index.</summary>
        public SubscriptionEventArgs(Dictionary.Entry entry, int index, object value, SubscriptionNotification reason, bool existed, object oldValue, Guid sender)
            : this(entry, value, reason, true) { }

        public Dictionary.Entry Entry { get { return entry; } }
        public string Path { get { return entry.Path; } }
        public object Value { get { return value; } }
        public SubscriptionNotification Reason { get { return reason; } }
        public bool HasIndex { get { return hasIndex; } }
    }

    /// <summary>
    /// Raises Notified for each change in Dictionary whose entry matches Pattern. It is
    /// registered whenever both are set and it is not inside BeginInit/EndInit.
    /// </summary>
    public class Subscription : Component, ISupportInitialize, INotifiable {
        private SharedDictionary dictionary;
        private Dictionary.Path path;
        private bool initializing;

        public event SubscriptionEventHandler Notified;

        public SharedDictionary Dictionary {
            get { return dictionary; }
            set {
                ISubscribable old = dictionary;
                dictionary = null;
                if (null != old) old.UpdateSubscription(this);
                dictionary = value;
                Register();
            }
        }

        public string Pattern {
            get { return null == path ? null : path.ToString(); }
            set { path = null == value ? null : new Dictionary.Path(value); Register(); }
        }

        public void BeginInit() { initializing = true; }

        public void EndInit() { initializing = false; Register(); }

        private void Register() {
            if (null != dictionary) ((ISubscribable)dictionary).UpdateSubscription(this);
        }

        public bool Enabled { get { return !initializing && null != dictionary && null != path; } }

        public bool CanNotify(Dictionary.Entry e) { return null != path && path ^ e; }

        public void Notify(SubscriptionEventArgs e) {
            SubscriptionEventHandler h = Notified;
            if (null != h) h(this, e);
        }

        public void SubscriptionUpdated(SubscriptionNotification reason) { }

        public void MarkAsUpdated(SubscriptionNotification reason) { }

        public void Dissociate(Dictionary d) {
            if (Object.ReferenceEquals(d, dictionary)) dictionary = null;
        }

        protected override void Dispose(bool disposing) {
            if (disposing) Dictionary = null;
            base.Dispose(disposing);
        }
    }
}
