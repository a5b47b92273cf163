namespace ItemTemplate
{
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;


	/// <summary>
	/// Tile display for this item.
	/// </summary>
	public class Tile : System.Windows.Forms.UserControl
	{
		//The actual 'tile'.
		private System.Windows.Forms.Label msgLbl;
		//We'll need access to the main item.
		protected ItemTemplate main;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		#region Constructors and Destructors
		/// <summary>
		/// We create a separate generic constructor for the tile that does
		/// nothing with the main item.
		/// </summary>
		public Tile()
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
			// The parameterless tile gets a fixed background because it has no item to take a
			// colour from.
			this.BackColor = Color.PaleGoldenrod;
		}

		public Tile(ItemTemplate main)
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
			this.main = main;
			// Colour is null until StartItem has run, so this constructor must only be called
			// after it.
			this.msgLbl.BackColor = this.main.Colour.BaseColour;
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
			this.msgLbl = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// msgLbl
			// 
			this.msgLbl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.msgLbl.Location = new System.Drawing.Point(0, 0);
			this.msgLbl.Name = "msgLbl";
			this.msgLbl.Size = new System.Drawing.Size(150, 150);
			this.msgLbl.TabIndex = 0;
			this.Controls.Add(this.msgLbl);
			// 
			// Tile
			// 
			this.Name = "Tile";
			this.ResumeLayout(false);
		}

		#region Public methods
		/// <summary>
		/// Changes the text of our label.
		/// </summary>
		/// <param name="sender">The last person to have updated
		/// this tile.</param>
		/// <param name="msg">The last message to be sent.</param>
		public void ChangeText(string sender, string msg)
		{
			// Uses the same "X says \"Y\"" format as Transient.AddMessage, so the tile and the
			// list read alike.
			this.msgLbl.Text = sender+" says \""+msg+"\"";
		}

		#endregion
	}
}
