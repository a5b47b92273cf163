namespace ItemTemplate
{
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// Customized tile used by a slave.	It's differentiated on account
	/// of the colour, but provides an opportunity to add special slave
	/// capabilities.
	/// </summary>
	public class SlaveTile : Tile
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// The base constructor colours the label from the item, so Colour must already be set when
		/// this is built.
		/// </summary>
		public SlaveTile(ItemTemplate main)
			: base(main)
		{
			
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
			// Only the control background changes; the docked label keeps the item colour from the
			// base constructor.
			this.BackColor = Color.Pink;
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
			this.Name = "SlaveTile";
		}
	}
}
