using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MeldaRel.Phidgets;

namespace MeldaRel.Phidgets.UI {
	public class WeightSensorSkin : System.Windows.Forms.UserControl, IPhidgetComponentSkin {
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.CheckBox imperialCheck;
		private System.Windows.Forms.NumericUpDown numericUpDown1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label unitLabel;
		private System.Windows.Forms.Label weightLabel;
private WeightSensor weightSensor = null;
		private System.EventHandler weightSensor_AttachHandler;
		private System.EventHandler weightSensor_DetachHandler;
		private WeightChangeEventHandler weightSensor_WeightChangeHandler;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public WeightSensorSkin() {
			//			
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			weightSensor_AttachHandler = new System.EventHandler(OnAttach);
			weightSensor_DetachHandler = new System.EventHandler(OnDetach);
			weightSensor_WeightChangeHandler = new WeightChangeEventHandler(OnWeightChange);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing) {
				if(weightSensor != null) 
					weightSensor.Dispose();
				if(components != null) 
					components.Dispose();
			}
			base.Dispose(disposing); 
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.imperialCheck = new System.Windows.Forms.CheckBox();
			this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
			this.label1 = new System.Windows.Forms.Label();
			this.unitLabel = new System.Windows.Forms.Label();
			this.weightLabel = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).BeginInit();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.unitLabel);
			this.groupBox1.Controls.Add(this.weightLabel);
			this.groupBox1.Controls.Add(this.panel1);
			this.groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.groupBox1.Enabled = false;
			this.groupBox1.Location = new System.Drawing.Point(0, 0);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(200, 72);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Weightsensor - Not Attached";
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.imperialCheck);
			this.panel1.Controls.Add(this.numericUpDown1);
			this.panel1.Controls.Add(this.label1);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(3, 45);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(194, 24);
			this.panel1.TabIndex = 6;
			// 
			// imperialCheck
			// 
			this.imperialCheck.Location = new System.Drawing.Point(112, 2);
			this.imperialCheck.Name = "imperialCheck";
			this.imperialCheck.Size = new System.Drawing.Size(88, 16);
			this.imperialCheck.TabIndex = 7;
			this.imperialCheck.Text = "Use imperial";
			this.imperialCheck.CheckedChanged += new System.EventHandler(this.imperialCheck_CheckedChanged);
			// 
			// numericUpDown1
			// 
			this.numericUpDown1.DecimalPlaces = 1;
			this.numericUpDown1.Increment = new System.Decimal(new int[] {
																																			 1,
																																			 0,
																																			 0,
																																			 65536});
			this.numericUpDown1.Location = new System.Drawing.Point(40, 2);
			this.numericUpDown1.Minimum = new System.Decimal(new int[] {
																																 1,
																																 0,
																																 0,
																																 65536});
			this.numericUpDown1.Name = "numericUpDown1";
			this.numericUpDown1.Size = new System.Drawing.Size(64, 20);
			this.numericUpDown1.TabIndex = 5;
			this.numericUpDown1.Value = new System.Decimal(new int[] {
																																 5,
																																 0,
																																 0,
																																 65536});
			this.numericUpDown1.ValueChanged += new System.EventHandler(this.numericUpDown1_ValueChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(0, 2);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(48, 16);
			this.label1.TabIndex = 6;
			this.label1.Text = "Trigger";
			// 
			// unitLabel
			// 
			this.unitLabel.AutoSize = true;
			this.unitLabel.BackColor = System.Drawing.SystemColors.Control;
			this.unitLabel.Dock = System.Windows.Forms.DockStyle.Right;
			this.unitLabel.Font = new System.Drawing.Font("Verdana", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.unitLabel.Location = new System.Drawing.Point(163, 16);
			this.unitLabel.Name = "unitLabel";
			this.unitLabel.Size = new System.Drawing.Size(34, 29);
			this.unitLabel.TabIndex = 8;
			this.unitLabel.Text = "kg";
			// 
			// weightLabel
			// 
			this.weightLabel.AutoSize = true;
			this.weightLabel.BackColor = System.Drawing.SystemColors.Control;
			this.weightLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.weightLabel.Font = new System.Drawing.Font("Verdana", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.weightLabel.Location = new System.Drawing.Point(3, 16);
			this.weightLabel.Name = "weightLabel";
			this.weightLabel.Size = new System.Drawing.Size(37, 29);
			this.weightLabel.TabIndex = 7;
			this.weightLabel.Text = "---";
			// 
			// WeightSensorSkin
			// 
			this.Controls.Add(this.groupBox1);
			this.Name = "WeightSensorSkin";
			this.Size = new System.Drawing.Size(200, 72);
			this.groupBox1.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region Properties

		[Browsable(false)]
		public PhidgetComponent PhidgetComponent
		{
			get {	return weightSensor; }
			// A component of another type becomes null through the cast, which unbinds the skin.
			set { this.WeightSensor = value as WeightSensor; }
		}
	
		[Category("Phidgets")]
		[Description("The weightsensor phidget component to skin.")]
		public WeightSensor WeightSensor {
			get { 
				return weightSensor; 
			}
			set {
				// Layout is suspended while handlers are swapped and the attach state is
				// refreshed, then resumed in one pass.
				SuspendLayout();
				//remove the delegate from the event - just to be safe
				if(weightSensor!=null) {
					weightSensor.Attach -= weightSensor_AttachHandler;
					weightSensor.Detach -= weightSensor_DetachHandler;
					weightSensor.WeightChange -= weightSensor_WeightChangeHandler;
				}

				//set privates
				weightSensor = value;
				OnDetach(this, EventArgs.Empty);	// until the new one is seen attached

				//add the delegate to the event - if phidget is not null
				if(weightSensor!=null) {
					weightSensor.Attach += weightSensor_AttachHandler;
					weightSensor.Detach += weightSensor_DetachHandler;
					weightSensor.WeightChange += weightSensor_WeightChangeHandler;

					//check to see if the phidget is already attached
					if(weightSensor.Attached)
						weightSensor_AttachHandler(weightSensor, EventArgs.Empty);
				} 
				ResumeLayout(true);
			}
		}
		

		private void OnAttach (object sender, EventArgs e) 
		{
			// The controls' current settings are pushed to the device on each attach, so the UI
			// and hardware agree after a reconnect.
			this.WeightSensor.UseImperial = imperialCheck.Checked;
			this.WeightSensor.WeightChangeTrigger = (double)numericUpDown1.Value;
		
			// Shows the current reading right away instead of waiting for the first change event.
			weightLabel.Text = weightSensor.Weight.ToString("0.00");
			groupBox1.Text = "Weightsensor - Attached";
			groupBox1.Enabled = true;
		}

		private void OnDetach (object sender, EventArgs e) {
			weightLabel.Text = "---";
			groupBox1.Text = "Weightsensor - Not Attached";
			groupBox1.Enabled = false;
		}

		private void OnWeightChange (object sender, WeightChangeEventArgs e) {
			weightLabel.Text = e.Value.ToString("0.00");
		}
		#endregion

		/// <summary>
		/// Fires during InitializeComponent when the designer sets Value, and any time the user
		/// changes it.
		/// </summary>
		private void numericUpDown1_ValueChanged(object sender, System.EventArgs e) {
			this.WeightSensor.WeightChangeTrigger = (double)numericUpDown1.Value;
		}

		/// <summary>
		/// The unit label is set from what the device reports back after the write, not from the
		/// checkbox alone.
		/// </summary>
		private void imperialCheck_CheckedChanged(object sender, System.EventArgs e) {
			weightSensor.UseImperial = imperialCheck.Checked;
			unitLabel.Text = weightSensor.UseImperial ? "lbs" : "kg";
		}
	}
}
