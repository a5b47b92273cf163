/*
 * A Windows Forms control that mirrors a TextLCD: the text box feeds the LCD's Display and the
 * check box its Backlight. Assigning the TextLCD property moves the attach and detach handlers to
 * the new component and shows the group box as disabled until an attach is seen. A device that is
 * already attached is treated at once as just attached.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using MeldaRel.Phidgets;

namespace MeldaRel.Phidgets.UI
{
	public class TextLCDSkin : System.Windows.Forms.UserControl, IPhidgetComponentSkin
	{
		private System.Windows.Forms.GroupBox textlcdGroupBox;
		private System.Windows.Forms.TextBox displayTextBox;
		private System.EventHandler textlcd_AttachHandler;
		private System.EventHandler textlcd_DetachHandler;
		private System.Windows.Forms.CheckBox cb_BackLight;

		private MeldaRel.Phidgets.TextLCD textlcd;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public TextLCDSkin()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Created once so the TextLCD setter can remove the same delegate instances it added.
			textlcd_AttachHandler = new EventHandler(textlcd_Attach);
			textlcd_DetachHandler = new EventHandler(textlcd_Detach);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{				
				// The skin disposes the TextLCD it was given, so that component cannot be reused
				// after the skin is gone.
				if( textlcd != null)
					textlcd.Dispose();

				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.textlcdGroupBox = new System.Windows.Forms.GroupBox();
			this.cb_BackLight = new System.Windows.Forms.CheckBox();
			this.displayTextBox = new System.Windows.Forms.TextBox();
			this.textlcdGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// textlcdGroupBox
			// 
			this.textlcdGroupBox.Controls.Add(this.cb_BackLight);
			this.textlcdGroupBox.Controls.Add(this.displayTextBox);
			this.textlcdGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textlcdGroupBox.Enabled = false;
			this.textlcdGroupBox.Location = new System.Drawing.Point(0, 0);
			this.textlcdGroupBox.Name = "textlcdGroupBox";
			this.textlcdGroupBox.Size = new System.Drawing.Size(504, 232);
			this.textlcdGroupBox.TabIndex = 4;
			this.textlcdGroupBox.TabStop = false;
			this.textlcdGroupBox.Text = "TextLCD - Not Attached";
			this.textlcdGroupBox.Enter += new System.EventHandler(this.textlcdGroupBox_Enter);
			// 
			// cb_BackLight
			// 
			this.cb_BackLight.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.cb_BackLight.Checked = true;
			this.cb_BackLight.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cb_BackLight.Location = new System.Drawing.Point(384, 16);
			this.cb_BackLight.Name = "cb_BackLight";
			this.cb_BackLight.Size = new System.Drawing.Size(112, 24);
			this.cb_BackLight.TabIndex = 1;
			this.cb_BackLight.Text = "BackLight";
			this.cb_BackLight.CheckedChanged += new System.EventHandler(this.cb_BackLight_CheckedChanged);
			// 
			// displayTextBox
			// 
			this.displayTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.displayTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.displayTextBox.Location = new System.Drawing.Point(8, 16);
			this.displayTextBox.Multiline = true;
			this.displayTextBox.Name = "displayTextBox";
			this.displayTextBox.Size = new System.Drawing.Size(368, 208);
			this.displayTextBox.TabIndex = 0;
			this.displayTextBox.Text = "Type Text Here";
			this.displayTextBox.TextChanged += new System.EventHandler(this.displayTextBox_TextChanged);
			// 
			// TextLCDSkin
			// 
			this.Controls.Add(this.textlcdGroupBox);
			this.Name = "TextLCDSkin";
			this.Size = new System.Drawing.Size(504, 232);
			this.textlcdGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Properties

		[Browsable(false)]
		public PhidgetComponent PhidgetComponent
		{
			get {	return textlcd; }
			// The value is ignored; the component can only be changed through the TextLCD
			// property.
			set { ; }
		}
	
		[Category("Phidgets")]
		[Description("The textlcd phidget component to skin.")]
		public MeldaRel.Phidgets.TextLCD TextLCD
		{
			get { return textlcd; }
			set 
			{
				//remove the delegate from the event - just to be safe
				if(textlcd != null)
				{
					textlcd.Attach -= textlcd_AttachHandler;
					textlcd.Detach -= textlcd_DetachHandler;
				}

				//set privates
				textlcd = value;
				// The detach handler never reads textlcd, so this is safe to call even when the
				// new value is null.
				textlcd_Detach(this, EventArgs.Empty);	// until the new one is seen attached

				//add the delegate to the even - if phidget is not null
				if(textlcd != null)
				{
					textlcd.Attach += textlcd_AttachHandler;
					textlcd.Detach += textlcd_DetachHandler;

					//check to see if the phidget is already attached
					if(textlcd.Attached)
						textlcd_Attach(textlcd, new EventArgs());
				}

			}
		}
		#endregion

		private void textlcd_Attach(object sender, System.EventArgs e)
		{
			textlcdGroupBox.Text = "TextLCD - Serial# " + textlcd.PhidgetDevice.SerialNumber.ToString();
			// Limits typing to the screen size. For example, 2 rows of 20 columns allow 40
			// characters, the same limit that Display trims to.
			displayTextBox.MaxLength = textlcd.NumColumns * textlcd.NumRows;
			textlcdGroupBox.Enabled = true;
		}

		private void textlcd_Detach(object sender, System.EventArgs e)
		{
			textlcdGroupBox.Text = "TextLCD - Not Attached";
			textlcdGroupBox.Enabled = false;
		}

		private void textlcdGroupBox_Enter(object sender, System.EventArgs e)
		{
		
		}

		private void displayTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// Every edit rewrites all of the LCD's rows through Display.
			textlcd.Display = displayTextBox.Text;
		}

		private void cb_BackLight_CheckedChanged(object sender, System.EventArgs e)
		{
			textlcd.Backlight = cb_BackLight.Checked;
		}
	}
}
