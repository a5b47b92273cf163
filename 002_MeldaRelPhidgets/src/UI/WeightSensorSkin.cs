/*
 * A Windows Forms control that shows a WeightSensor's reading and lets the user choose the unit
 * system and the change trigger. Assigning WeightSensor, directly or through PhidgetComponent,
 * moves the attach, detach and weight-change handlers to the new sensor and resets the view to
 * detached. A sensor that is already attached is handled at once as if it had just attached. On
 * attach the control pushes its own settings to the sensor and shows the current weight; after
 * that, WeightChange events update the label.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MeldaRel.Phidgets;

namespace MeldaRel.Phidgets.UI {
	public class WeightSensorSkin : System.Windows.Forms.UserControl, IPhidgetComponentSkin {
		private System.Windows.Forms.GroupBox weightSensorGroupBox;
		private System.Windows.Forms.Panel settingsPanel;
		private System.Windows.Forms.CheckBox imperialCheck;
		private System.Windows.Forms.NumericUpDown triggerUpDown;
		private System.Windows.Forms.Label triggerLabel;
		private System.Windows.Forms.Label unitLabel;
		private System.Windows.Forms.Label weightLabel;
/// <summary>
/// Owned by the skin: Dispose disposes it too.
/// </summary>
private WeightSensor weightSensor = null;
		private System.EventHandler weightSensor_AttachHandler;
		private System.EventHandler weightSensor_DetachHandler;
		/// <summary>
		/// Created once in the constructor so the setter can remove the same instances it added.
		/// </summary>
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
			this.weightSensorGroupBox = new System.Windows.Forms.GroupBox();
			this.settingsPanel = new System.Windows.Forms.Panel();
			this.imperialCheck = new System.Windows.Forms.CheckBox();
			this.triggerUpDown = new System.Windows.Forms.NumericUpDown();
			this.triggerLabel = new System.Windows.Forms.Label();
			this.unitLabel = new System.Windows.Forms.Label();
			this.weightLabel = new System.Windows.Forms.Label();
			this.weightSensorGroupBox.SuspendLayout();
			this.settingsPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.triggerUpDown)).BeginInit();
			this.SuspendLayout();
			// 
			// weightSensorGroupBox
			// 
			this.weightSensorGroupBox.Controls.Add(this.unitLabel);
			this.weightSensorGroupBox.Controls.Add(this.weightLabel);
			this.weightSensorGroupBox.Controls.Add(this.settingsPanel);
			this.weightSensorGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.weightSensorGroupBox.Enabled = false;
			this.weightSensorGroupBox.Location = new System.Drawing.Point(0, 0);
			this.weightSensorGroupBox.Name = "weightSensorGroupBox";
			this.weightSensorGroupBox.Size = new System.Drawing.Size(200, 72);
			this.weightSensorGroupBox.TabIndex = 6;
			this.weightSensorGroupBox.TabStop = false;
			this.weightSensorGroupBox.Text = "Weightsensor - Not Attached";
			// 
			// settingsPanel
			// 
			this.settingsPanel.Controls.Add(this.imperialCheck);
			this.settingsPanel.Controls.Add(this.triggerUpDown);
			this.settingsPanel.Controls.Add(this.triggerLabel);
			this.settingsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.settingsPanel.Location = new System.Drawing.Point(3, 45);
			this.settingsPanel.Name = "settingsPanel";
			this.settingsPanel.Size = new System.Drawing.Size(194, 24);
			this.settingsPanel.TabIndex = 6;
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
			// triggerUpDown
			// 
			this.triggerUpDown.DecimalPlaces = 1;
			this.triggerUpDown.Increment = new System.Decimal(new int[] {
																																			 1,
																																			 0,
																																			 0,
																																			 65536});
			this.triggerUpDown.Location = new System.Drawing.Point(40, 2);
			this.triggerUpDown.Minimum = new System.Decimal(new int[] {
																																 1,
																																 0,
																																 0,
																																 65536});
			this.triggerUpDown.Name = "triggerUpDown";
			this.triggerUpDown.Size = new System.Drawing.Size(64, 20);
			this.triggerUpDown.TabIndex = 5;
			this.triggerUpDown.Value = new System.Decimal(new int[] {
																																 5,
																																 0,
																																 0,
																																 65536});
			this.triggerUpDown.ValueChanged += new System.EventHandler(this.triggerUpDown_ValueChanged);
			// 
			// triggerLabel
			// 
			this.triggerLabel.Location = new System.Drawing.Point(0, 2);
			this.triggerLabel.Name = "triggerLabel";
			this.triggerLabel.Size = new System.Drawing.Size(48, 16);
			this.triggerLabel.TabIndex = 6;
			this.triggerLabel.Text = "Trigger";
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
			this.Controls.Add(this.weightSensorGroupBox);
			this.Name = "WeightSensorSkin";
			this.Size = new System.Drawing.Size(200, 72);
			this.weightSensorGroupBox.ResumeLayout(false);
			this.settingsPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.triggerUpDown)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region Properties

		[Browsable(false)]
		public PhidgetComponent PhidgetComponent
		{
			get {	return weightSensor; }
			// The as cast turns any component that is not a WeightSensor into null, which leaves
			// the skin with no sensor.
			set { this.WeightSensor = value as WeightSensor; }
		}
	
		[Category("Phidgets")]
		[Description("The weightsensor phidget component to skin.")]
		public WeightSensor WeightSensor {
			get { 
				return weightSensor; 
			}
			set {
				// Holds back layout while the labels and group box change, and ResumeLayout(true)
				// then lays out once.
				SuspendLayout();
				//remove the delegate from the event - just to be safe
				if(weightSensor!=null) {
					weightSensor.Attach -= weightSensor_AttachHandler;
					weightSensor.Detach -= weightSensor_DetachHandler;
					weightSensor.WeightChange -= weightSensor_WeightChangeHandler;
				}

				//set privates
				weightSensor = value;
				// The detach handler does not read the sensor, so it also works when value is
				// null.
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
			// The control's settings win: on every attach they overwrite whatever the sensor held
			// before.
			this.WeightSensor.UseImperial = imperialCheck.Checked;
			this.WeightSensor.WeightChangeTrigger = (double)triggerUpDown.Value;
		
			// Shows two decimals, so 1.234 becomes 1.23.
			weightLabel.Text = weightSensor.Weight.ToString("0.00");
			weightSensorGroupBox.Text = "Weightsensor - Attached";
			weightSensorGroupBox.Enabled = true;
		}

		private void OnDetach (object sender, EventArgs e) {
			weightLabel.Text = "---";
			weightSensorGroupBox.Text = "Weightsensor - Not Attached";
			weightSensorGroupBox.Enabled = false;
		}

		private void OnWeightChange (object sender, WeightChangeEventArgs e) {
			weightLabel.Text = e.Value.ToString("0.00");
		}
		#endregion

		private void triggerUpDown_ValueChanged(object sender, System.EventArgs e) {
			this.WeightSensor.WeightChangeTrigger = (double)triggerUpDown.Value;
		}

		private void imperialCheck_CheckedChanged(object sender, System.EventArgs e) {
			weightSensor.UseImperial = imperialCheck.Checked;
			// The unit text is read back from the sensor rather than from the check box.
			unitLabel.Text = weightSensor.UseImperial ? "lbs" : "kg";
		}
	}
}
