/*
 * Shows an RFID component's state in a group box with two large labels: the last tag read, and how
 * many times in a row it has been read. Assigning the RFID property moves the attach, detach and
 * tag handlers from the old component to the new one. If the new one is already attached, the
 * setter runs the attach handler at once so the display matches. Attach shows a zero count, detach
 * blanks the count, and each tag event updates both labels. Disposing the control also disposes
 * the assigned RFID component.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace MeldaRel.Phidgets.UI
{
	public class RFIDSkin : System.Windows.Forms.UserControl, IPhidgetComponentSkin
	{		
		private System.Windows.Forms.Label lblTag;
		private System.Windows.Forms.Label lblTimesSeen;
		private System.Windows.Forms.GroupBox rfidGroupBox;
		private RFID rfid;

		private EventHandler rfid_AttachHandler;	//event handler that triggers rfid_Attach
		private EventHandler rfid_DetachHandler;	//event handler that triggers rfid_Detach
		private RFIDTagEventHandler rfid_TagHandler; //event handler that triggers rfid_Tag

		private int timesSeen;
		private string lastTagSeen;

        private System.ComponentModel.Container components = null;
				
		private string tagSpaces = "                 ";	//17 spaces to center text

		public RFIDSkin()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			// Keeping these delegates lets the RFID setter remove exactly the instances it added.
			rfid_AttachHandler = new EventHandler(rfid_Attach);
			rfid_DetachHandler = new EventHandler(rfid_Detach);
			rfid_TagHandler = new RFIDTagEventHandler(rfid_Tag);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(rfid != null)
				{
					rfid.Dispose();
				}
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
        private void InitializeComponent() {
            this.lblTag = new System.Windows.Forms.Label();
            this.lblTimesSeen = new System.Windows.Forms.Label();
            this.rfidGroupBox = new System.Windows.Forms.GroupBox();
            this.rfidGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblTag
            // 
            this.lblTag.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTag.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lblTag.Location = new System.Drawing.Point(3, 16);
            this.lblTag.Name = "lblTag";
            this.lblTag.Size = new System.Drawing.Size(474, 40);
            this.lblTag.TabIndex = 0;
            this.lblTag.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblTimesSeen
            // 
            this.lblTimesSeen.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblTimesSeen.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lblTimesSeen.Location = new System.Drawing.Point(3, 61);
            this.lblTimesSeen.Name = "lblTimesSeen";
            this.lblTimesSeen.Size = new System.Drawing.Size(474, 40);
            this.lblTimesSeen.TabIndex = 3;
            this.lblTimesSeen.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // rfidGroupBox
            // 
            this.rfidGroupBox.Controls.Add(this.lblTag);
            this.rfidGroupBox.Controls.Add(this.lblTimesSeen);
            this.rfidGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rfidGroupBox.Location = new System.Drawing.Point(0, 0);
            this.rfidGroupBox.Name = "rfidGroupBox";
            this.rfidGroupBox.Size = new System.Drawing.Size(480, 104);
            this.rfidGroupBox.TabIndex = 4;
            this.rfidGroupBox.TabStop = false;
            this.rfidGroupBox.Text = "RFID - Not Attached";
            this.rfidGroupBox.Enter += new System.EventHandler(this.rfidGroupBox_Enter);
            // 
            // RFIDSkin
            // 
            this.Controls.Add(this.rfidGroupBox);
            this.Name = "RFIDSkin";
            this.Size = new System.Drawing.Size(480, 104);
            this.Resize += new System.EventHandler(this.RFIDSkin_Resize);
            this.rfidGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);
        }
		#endregion

		#region public interface
		[Browsable(false)]
		public PhidgetComponent PhidgetComponent 
		{ 
			get
			{
				return rfid;
			}
			set
			{
				//our skin for the rfid phidget may not know how to handle
				//all phidget components, so let's just avoid this.
			}
		}

		[Category("Phidgets")]
		[DescriptionAttribute("The rfid phidget component to skin.")]
		public RFID RFID
		{
			get
			{
				return rfid;
			}
			set
			{
				lblTag.SuspendLayout();
				if(rfid != null)
				{
					rfid.Attach -= rfid_AttachHandler;
					rfid.Detach -= rfid_DetachHandler;
					rfid.Tag -= rfid_TagHandler;			
				}
				rfid = value;
				if(rfid != null)
				{
					rfid.Attach += rfid_AttachHandler;
					rfid.Detach += rfid_DetachHandler;
					rfid.Tag += rfid_TagHandler;					
					// An attach that happened before subscribing raised no event here, so the
					// attached state is applied directly.
					if(rfid.Attached)
						rfid_Attach(rfid, EventArgs.Empty);
				}
				lblTag.ResumeLayout(true);
			}
		}
		#endregion
		
		#region private interface
		/// <summary>
		/// reacts to attach events by enabling the skin ctrls, and setting the 
		/// text to display the serial number of the component
		/// </summary>
		/// <param name="sender">unused</param>
		/// <param name="e">unused</param>
		private void rfid_Attach(object sender, System.EventArgs e)
		{
			rfidGroupBox.Text = "RFID - Serial# " + rfid.PhidgetDevice.SerialNumber.ToString();
			
			// Only the display is reset; timesSeen and lastTagSeen keep their values, so a later
			// read of the same tag continues its old count.
			lblTag.Text = "Tag:" + tagSpaces + "Attached";
			lblTimesSeen.Text = "Times Seen:\t" + 0;
		}

		/// <summary>
		/// reacts to detach events by disabling the skin ctrls, and setting the 
		/// text to display the Not Attached
		/// </summary>
		/// <param name="sender">unused</param>
		/// <param name="e">unused</param>
		private void rfid_Detach(object sender, System.EventArgs e)
		{
			rfidGroupBox.Text = "RFID - Not Attached";
			
			lblTag.Text = "Tag:" + tagSpaces + "Detached";
			lblTimesSeen.Text = "Times Seen:\t";
		}
		
		private void rfid_Tag(object sender, RFIDTagEventArgs e)
		{
			lblTag.Text = "Tag:" + tagSpaces + e.Tag;

			// A different tag restarts the count, and the same tag read again adds to it. For
			// example, tags A, A, B show counts 1, 2, 1.
			if(e.Tag != lastTagSeen)
			{
				timesSeen = 0;
				lastTagSeen = e.Tag;
			}
			
			timesSeen++;
			lblTimesSeen.Text = "Times Seen:" + "  " + timesSeen;
		}
		#endregion

		private void rfidGroupBox_Enter(object sender, System.EventArgs e)
		{
		
		}

		private void RFIDSkin_Resize(object sender, System.EventArgs e)
		{
			// Each label gets half the group box height using integer division, so the default
			// height of 104 gives each label 52.
			lblTag.Height = rfidGroupBox.Height / 2;
			lblTimesSeen.Height = rfidGroupBox.Height / 2;
		}
	}
}
