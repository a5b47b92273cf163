namespace ItemTemplate
{
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// A window of its own for the item: the transient display for the user's role, kept up to
	/// date with new messages like every other transient.
	/// </summary>
	public class Separate : Form
	{
		public Separate(ItemTemplate main)
		{
			this.Text = "Hello World";
			this.ClientSize = new Size(300, 200);
			Control transient = main.GetTransientFocus(this.ClientSize);
			transient.Dock = DockStyle.Fill;
			this.Controls.Add(transient);
		}
	}

	/// <summary>The master's window: the message list.</summary>
	public class MasterSeparate : Separate
	{
		public MasterSeparate(ItemTemplate main) : base(main) { }
	}

	/// <summary>The slave's window: the message list and its Say button.</summary>
	public class SlaveSeparate : Separate
	{
		public SlaveSeparate(ItemTemplate main) : base(main) { }
	}
}
