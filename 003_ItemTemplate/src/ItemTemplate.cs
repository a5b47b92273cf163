namespace ItemTemplate
{
	using SideItem;
	using System;
	using MeldaRel.Networking;
	using System.Windows.Forms;
	using System.Drawing;
	using ColourGenerator;
	using System.Collections;

	/// <summary>
	/// The display name comes from this attribute rather than from the class name.
	/// </summary>
	[ItemName("Hello World")]
	public class ItemTemplate : IItem
	{
		private SharedDictionary sd;
		private string key;
		private bool master;
		private string currentUserName;
		private string ownerName;
		public Tile tile;
		/// <summary>
		/// Holds every open transient so incoming messages reach each one; entries leave only when
		/// a transient is disposed.
		/// </summary>
		private ArrayList transients;
		private ColourGenerator colour;
		private Subscription msgSub;

		#region Constructors and Destructors
		
		public ItemTemplate()
		{
			this.tile = new Tile();
			transients = ArrayList.Synchronized(new ArrayList());	// notifications arrive on a pool thread
		}

		#endregion
		#region IItem Members

		/// <summary>
		/// We provide separate windows for the master and the slaves to save
		/// space in the event that the device is in a sidescreen.
		/// </summary>
		public void SeparateItem()
		{
			// Master and slave each get their own window type, chosen by the flag set in
			// StartItem.
			if (this.master)
			{
				MasterSeparate sep = new MasterSeparate(this);
				sep.Show();
			}
			else
			{
				SlaveSeparate sep = new SlaveSeparate(this);
				sep.Show();
			}
			
		}

		/// <summary>
		/// If they want a transient display, we give them one appropiate for
		/// their role and we hook up an event to remove it from our list
		/// when it's done.
		/// </summary>
		/// <param name="size">Allowable size of the transient display.</param>
		/// <returns></returns>
		public Control GetTransientFocus(Size size)
		{
			Transient t;
			if (master)
			{
				t = new MasterTransient(this);
			}
			else
			{
				t = new SlaveTransient(this);
			}
			t.Size = size;
			// The handler is attached before the transient is listed, so disposing it always takes
			// it back out of the list.
			t.Disposed += new EventHandler(t_Disposed);
			transients.Add(t);
			return t;
		}

		/// <summary>
		/// Stops listening for incoming messages.
		/// </summary>
		public void StopItem()
		{
			// Unhooks the handler only; StartItem must have run first, or msgSub is still null.
			this.msgSub.Notified -=
				new SubscriptionEventHandler(msgSub_Notified);
		}

		public event ChangeEventHandler ItemChanged;

		/// <summary>
		/// Get the tile display for this item.
		/// </summary>
		/// <param name="focus">int representing which item
		/// has current focus (0 if no items are focused)</param>
		/// <returns>UserComponent to use as the tile display</returns>
		public Control GetTile(int focus)
		{
			
			// The same Tile instance is returned whatever the focus value is.
			return tile;
			
		}

		/// <summary>
		/// Most vital part of making this item: assigns instance
		/// variables that we need.	 Also hooks up a Subscription object
		/// so that we can find out about incoming messages.
		/// </summary>
		/// <param name="sd">SharedDictionary that contains all relevant
		/// information to this item.</param>
		/// <param name="path">Path to the tile entry for this item in
		/// the SharedDictionary.</param>
		/// <param name="master">Whether this is the master session.</param>
		/// <param name="currentUserKey">Path to entry of the current
		/// user in the SharedDictionary</param>
		public void StartItem(SharedDictionary sd, string path, bool master,
			string currentUserKey)
		{
			this.sd = sd;
			this.key = path;
			this.master = master;

			//Name of the user using this computer
			this.currentUserName  = (string)sd[currentUserKey];
			// The tile entry's "place" value is a path; its "/colour" child must hold int "red",
			// "green" and "blue" values, or the casts throw.
			string placePath = (sd[this.key] as Map)["place"] as string;
			Map placeColour = sd[placePath + "/colour"] as Map; 
			this.colour = new ColourGenerator(
				Color.FromArgb((int)placeColour["red"],
				(int)placeColour["green"], (int)placeColour["blue"]));
			// A slave's tile takes the place's colour, so it is made once Colour is set.
			if (!master)
				this.tile = new SlaveTile(this);
			//Name of the user who shared this tile.
			Map shared = (Map)this.sd[this.key];
			string ownerKey = (string)shared["owner"];
			// The tile's "owner" value is itself a key, so the owner's name takes a second lookup.
			this.ownerName = (string)this.sd[ownerKey];

			//Setting up the subscription.
			this.msgSub = new Subscription();
			// Dictionary, Pattern and the handler are all set between BeginInit and EndInit, so
			// the subscription starts with its full setup.
			this.msgSub.BeginInit();
			this.msgSub.Dictionary = sd;
			//Any time a message is added to the message dictionary
			//that is attached to this tile, we'll know about it.
			this.msgSub.Pattern = this.key+"/messages";
			this.msgSub.Notified +=
				new SubscriptionEventHandler(msgSub_Notified);
			this.msgSub.EndInit();

			// Runs after the subscription is live, so a message added from here on raises a
			// notification as well.
			Map msg  = getLastEntry();
			// A real entry has exactly "sender" and "message"; the empty Map from getLastEntry has
			// a Count of zero.
			if (msg.Count == 2)
			//There could be no messages, if the creator never used
			//this item.
				this.tile.ChangeText(msg["sender"] as string,
									 msg["message"] as string);
			else
				//Give the tile something to show.
				this.tile.ChangeText("nobody", "hello");
		}

		#endregion

		#region Properties

		public ColourGenerator Colour
		{
			get
			{
				return this.colour;
			}
		}

		#endregion

		#region Private Helpers
		/// <summary>
		/// If a transient display closes, we remove it from this item's
		/// list of transients.
		/// </summary>
		/// <param name="sender">Transient that closed.</param>
		/// <param name="e">Null args.</param>
		private void t_Disposed(object sender, EventArgs e)
		{
			// Without this, disposed transients would stay in the list and keep receiving
			// AddMessage calls.
			this.transients.Remove(sender);
		}

		/// <summary>
		/// If a message has been added to this tile, we notify our tile
		/// object and also any transients that exist.
		/// </summary>
		/// <param name="sender">Subscription which sent a notification
		/// to us.</param>
		/// <param name="e">Subscription event args.</param>
		private void msgSub_Notified(object sender, SubscriptionEventArgs e)
		{
			//We are notified when something in the messages dictionary
			//has changed.
			if (e.Reason == SubscriptionNotification.Add)
			{
				// Other reasons, such as removal or update, are ignored, so the tile only moves
				// forward to new messages.
				Map entry = new Map();
				//Our notification might not get here first, which would
				//cause us headaches if we didn't check to see if
				//the value is actually in the dictionary.
				if (e.HasIndex)
				{
					// Only read when HasIndex is set, since the value may not be in place yet when
					// the notification arrives.
					entry = e.Value as Map;
					tile.ChangeText(entry["sender"] as string,
						entry["message"] as string);
					//Go through all transients and update them as well.
					foreach (Transient t in transients.ToArray())	// a copy: the host may open or close one meanwhile
					{
						t.AddMessage(
							entry["sender"] as string,
							entry["message"] as string);
					}
				}
			}
		}


		/// <summary>
		/// Retrieves a SharedDictionary Vector of all the entries.
		/// </summary>
		public SharedDictionary.Vector AllEntries
		{
			get
			{
				// An empty Vector comes back when the messages path is absent, so callers can
				// enumerate without a null check.
				SharedDictionary.Vector v = new SharedDictionary.Vector();
				//Fail gracefully if the subdictionary doesn't exist.
				if (this.sd.Contains(key+"/messages"))
					v = 
						this.sd[key+"/messages"] as SharedDictionary.Vector;
				return v;
			}
		}

		/// <summary>
		/// Retrieves the last message from the sd
		/// </summary>
		/// <returns>A Map with sender and message</returns>
		public Map getLastEntry()
		{
			Map entry = new Map();
			// With no messages path an empty Map is returned, and StartItem treats that as "no
			// messages yet".
			if (this.sd.Contains(this.key+"/messages"))
				entry = 
					this.sd[this.key+"/messages#-0"]	as Map;
			return entry;
		}

		/// <summary>
		/// A boilerplate message.
		/// </summary>
		public string Message
		{
			get
			{
				// For example, with owner "Ann" this gives "Hello Ann!".
				return "Hello "+ownerName+"!";
			}
		}

		/// <summary>
		/// Adds the current message and username to the dictionary.
		/// </summary>
		public void SendMessage ()
		{
			Map entry = new Map();
			entry["sender"] = this.currentUserName;
			entry["message"] = this.Message;
			// Writing to "#-0" adds a new entry at the end of the vector, which is the "Add"
			// notification msgSub_Notified reacts to.
			sd[key+"/messages#-0"] = entry;
		}
		#endregion
	}
}
