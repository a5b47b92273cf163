namespace ItemTemplate
{
	using System;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// Transient display for the slave.	 The only difference she has is that
	/// she gets a button at the bottom to "say" something.
	/// </summary>
	public class SlaveTransient : Transient
	{
		private System.Windows.Forms.Button sendButton;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		#region Constructors and Destructors
		/// <summary>
		/// We set up the layout of the transient, and provide the button
		/// for sending messages.
		/// </summary>
		/// <param name="main">Main item.</param>
		public SlaveTransient (ItemTemplate main)
			:base(main)
		{
			InitializeComponent();
			//Create send button			
			this.sendButton = new Button();
			// The button takes the dark shade and the text takes the base shade, so they contrast
			// within the item's colour set.
			this.sendButton.BackColor = this.main.Colour.DarkColour;
			this.sendButton.ForeColor = this.main.Colour.BaseColour;
			// Message is read once here, so the caption does not follow a later change of owner
			// name.
			this.sendButton.Text = "Say \"" + main.Message + "\"";
			this.sendButton.Dock = DockStyle.Bottom;
			// Added with bottom docking, this keeps the button below the list box that fills the
			// rest.
			this.sendButton.SendToBack();
			this.sendButton.Click += new EventHandler(sendButton_Click);
			this.Controls.Add(this.sendButton);	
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
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Name = "SlaveTransient";

		}

		#endregion

		#region UI Event Handlers
		private void sendButton_Click(object sender, System.EventArgs e)
		{
			// Only adds to the shared dictionary; the tile and list refresh through the
			// subscription, not from this click.
			main.SendMessage();
		}
		#endregion

	}
}
