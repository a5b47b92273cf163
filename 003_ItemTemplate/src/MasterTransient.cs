namespace ItemTemplate
{
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// Boilerplate master transient.
	/// </summary>
	public class MasterTransient : Transient
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Colors the display red and provides an opportunity to add
		/// special master capabilities.
		/// </summary>
		/// <param name="main">Main item.</param>
		public MasterTransient(ItemTemplate main)
			: base(main)
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
			// Set after the base constructor has run, so red overrides any background set by
			// Transient.
			this.BackColor = Color.Red;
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
			// Base disposal must still run, so Transient and its list box are cleaned up as well.
			base.Dispose( disposing );
		}
		#endregion
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Name = "MasterTransient";
		}
	}
}
