namespace ItemTemplate
{
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using MeldaRel.Networking;



	/// <summary>
	/// A generic transient display for this item.
	/// </summary>
	public class Transient : System.Windows.Forms.UserControl
	{
		//The display should simply be a listbox showing recent messages.
		private System.Windows.Forms.ListBox msgListBox;

		//We'll need access to the main item.
		protected ItemTemplate main;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		#region Constructors and Destructors
		/// <summary>
		/// Provides a generic transient that doesn't need access to the
		/// main item.
		/// </summary>
		public Transient()
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
			// Uses the same fallback background as the parameterless Tile.
			this.BackColor = Color.PaleGoldenrod;
		}

		/// <summary>
		/// Same as above, except this constructor has access to the main
		/// item and fills in the messages received so far.
		/// </summary>
		/// <param name="main">Main item.</param>
		public Transient(ItemTemplate main)
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
			this.main = main;
			//Add all the messages we've gotten so far.
			foreach (Map entry in this.main.AllEntries)
			{
				// Each entry is cast to Map, so a message stored as anything else breaks the loop.
				AddMessage(entry["sender"] as string,
							entry["message"] as string);
			}
		}

		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#endregion
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.msgListBox = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			// 
			// msgListBox
			// 
			this.msgListBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.msgListBox.Location = new System.Drawing.Point(0, 0);
			this.msgListBox.Name = "msgListBox";
			this.msgListBox.Size = new System.Drawing.Size(150, 147);
			this.msgListBox.TabIndex = 0;
			this.Controls.Add(this.msgListBox);
			// 
			// Transient
			// 
			this.Name = "Transient";
			this.ResumeLayout(false);
		}

		#region Public Methods

		/// <summary>
		/// Adds a message to our list.
		/// </summary>
		/// <param name="sender">Last person to have sent a message.</param>
		/// <param name="message">Message that person sent.</param>
		public void AddMessage(string sender, string message)
		{
			// For example, sender "Bo" and message "Hello Ann!" give: Bo says "Hello Ann!".
			string listText =
				sender + " says \"" + message +"\"";
			// Items are appended in call order, so the newest message is at the bottom.
			this.msgListBox.Items.Add(listText);	
		}
		#endregion

	}
}
