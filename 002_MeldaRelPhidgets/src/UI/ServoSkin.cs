/*
 * Shows a servo component as one slider from 0 to 180 and one position label for each motor. The
 * controls are rebuilt whenever the component attaches. The Servo property moves the attach,
 * detach and position-change handlers to the new component, and calls the attach handler directly
 * if the component is already attached. Dragging a slider writes that motor's Position, which
 * raises PositionChange, and that handler rewrites every label from positions read back from the
 * device. Detach greys out the existing controls instead of removing them; the next attach
 * disposes and replaces them. Disposing the control also disposes the assigned servo.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MeldaRel.Phidgets.UI
{
    public class ServoSkin : System.Windows.Forms.UserControl, IPhidgetComponentSkin
    {
        private System.Windows.Forms.Panel motorsPanel;
        private System.Windows.Forms.GroupBox motorsGroupBox;
        private System.ComponentModel.IContainer components;

        private Servo servo;
        private TrackBar[] motorTrackBars; //the colleciton of track bars, 1 per motor
        private Label[] motorLabels; 			// text info per motor

        private EventHandler servo_AttachHandler;	//event handler that triggers servo_Attach
        private EventHandler servo_DetachHandler;	//event handler that triggers servo_Detach
        private ServoEventHandler servo_PositionChangedHandler;

        private EventHandler motorTrackBar_ScrollHandler;

        public ServoSkin()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            servo_AttachHandler = new EventHandler(servo_Attach);
            servo_DetachHandler = new EventHandler(servo_Detach);
            servo_PositionChangedHandler = new ServoEventHandler(servo_PositionChanged);
            // Keeping these delegates lets the Servo setter remove exactly the instances it added.
            motorTrackBar_ScrollHandler = new EventHandler(motorTrackBar_Scroll);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (servo != null) servo.Dispose();
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.motorsGroupBox = new System.Windows.Forms.GroupBox();
            this.motorsPanel = new System.Windows.Forms.Panel();
            this.motorsGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // motorsGroupBox
            // 
            this.motorsGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.motorsGroupBox.Controls.Add(this.motorsPanel);
            this.motorsGroupBox.Enabled = false;
            this.motorsGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.motorsGroupBox.Location = new System.Drawing.Point(0, 0);
            this.motorsGroupBox.Name = "motorsGroupBox";
            this.motorsGroupBox.Size = new System.Drawing.Size(408, 344);
            this.motorsGroupBox.TabIndex = 3;
            this.motorsGroupBox.TabStop = false;
            this.motorsGroupBox.Text = "Servo Motors - Not Attached";
            // 
            // motorsPanel
            // 
            this.motorsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.motorsPanel.DockPadding.Bottom = 4;
            this.motorsPanel.DockPadding.Left = 8;
            this.motorsPanel.DockPadding.Right = 4;
            this.motorsPanel.DockPadding.Top = 4;
            this.motorsPanel.Location = new System.Drawing.Point(3, 16);
            this.motorsPanel.Name = "motorsPanel";
            this.motorsPanel.Size = new System.Drawing.Size(402, 325);
            this.motorsPanel.TabIndex = 0;
            // 
            // ServoSkin
            // 
            this.Controls.Add(this.motorsGroupBox);
            this.Name = "ServoSkin";
            this.Size = new System.Drawing.Size(408, 344);
            this.motorsGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        #region public interface
        [Browsable(false)]
        public PhidgetComponent PhidgetComponent
        {
            get
            {
                return servo;
            }
            set
            {
                // A component that is not a Servo becomes null through the as cast. The setter
                // then unsubscribes from the previous servo and holds none.
                this.Servo = value as Servo;
            }
        }

        [Category("Phidgets")]
        [DescriptionAttribute("The servo phidget component to skin.")]
        public Servo Servo
        {
            get
            {
                return servo;
            }
            set
            {
                motorsPanel.SuspendLayout();

                // Clearing the arrays makes the position and scroll handlers skip their work until
                // the next attach rebuilds them. The old controls stay in the panel until then.
                motorTrackBars = null;
                motorLabels = null;
                if (servo != null)
                {
                    servo.Attach -= servo_AttachHandler;
                    servo.Detach -= servo_DetachHandler;
                    servo.PositionChange -= servo_PositionChangedHandler;
                }
                servo = value;
                if (servo != null)
                {
                    servo.Attach += servo_AttachHandler;
                    servo.Detach += servo_DetachHandler;
                    servo.PositionChange += servo_PositionChangedHandler;
                    //in case the servo has already been attached, we'll need to react
                    if (servo.Attached)
                        servo_Attach(servo, EventArgs.Empty);
                }

                motorsPanel.ResumeLayout(true);
            }
        }
        #endregion

        #region private interface
        private void servo_Attach(object sender, System.EventArgs e)
        {
            motorsPanel.SuspendLayout();

            // The controls are copied to an array first, so each one can be disposed after the
            // collection is cleared, without iterating a collection that is changing.
            Control[] old = new Control[motorsPanel.Controls.Count];
            motorsPanel.Controls.CopyTo(old, 0);
            motorsPanel.Controls.Clear();
            foreach (Control c in old)
                c.Dispose();
            motorTrackBars = null;
            motorLabels = null;
            motorsGroupBox.Enabled = true;

            // This is the width of the label column; each slider gets the panel width minus this,
            // so its label fits at the slider's right edge.
            int labelWidth = 56;

            //setup the track bars
            motorTrackBars = new TrackBar[servo.Motors.Count];
            // There is one slider for each motor in the collection, stacked by the slider's
            // default height, so slider i starts at i times that height.
            for (int i = 0; i < motorTrackBars.Length; i++)
            {
                String strCount = i.ToString();
                TrackBar currTB = new TrackBar();
                currTB.Name = "motorTrackBar" + strCount;
                currTB.TabIndex = i + 1;
                currTB.Minimum = 0;
                currTB.Maximum = 180;
                currTB.TickFrequency = 10;
                // A position outside 0 to 180 shows at the nearer end of the slider.
                currTB.Value = Math.Max(currTB.Minimum, Math.Min(currTB.Maximum, (int) servo.Motors[i].Position));
                // All sliders share one scroll handler, which finds the motor by matching the
                // sender against motorTrackBars.
                currTB.Scroll += motorTrackBar_ScrollHandler;
                currTB.Top = i * currTB.Height;
                currTB.Width = motorsPanel.Width - labelWidth;
                currTB.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
                motorTrackBars[i] = currTB;
            }
            motorsPanel.Controls.AddRange(motorTrackBars);

            //setup the labels
            motorLabels = new Label[servo.Motors.Count];
            for (int i = 0; i < motorLabels.Length; i++)
            {
                // The label shows the unrounded float, while the slider holds a clamped, truncated
                // integer. For example, a position of 90.7 shows as 90 on the slider and 90.7 in
                // the label.
                String strPos = "Position\n" + servo.Motors[i].Position;
                Label currL = new Label();
                currL.Name = "motorLabel" + strPos;
                currL.TabIndex = 0;
                currL.Text = strPos;
                currL.TextAlign = ContentAlignment.MiddleCenter;
                // Label i lines up with slider i: same top and height, starting at the slider's
                // right edge.
                currL.Top = i * motorTrackBars[i].Height;
                currL.Left = motorTrackBars[i].Width;
                currL.Height = motorTrackBars[i].Height;
                currL.Width = labelWidth;
                currL.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
                motorLabels[i] = currL;
            }
            motorsPanel.Controls.AddRange(motorLabels);

            motorsGroupBox.Text = "Servo Motors - Serial# " + servo.PhidgetDevice.SerialNumber.ToString();
            motorsGroupBox.Enabled = true;

            motorsPanel.ResumeLayout(true);
        }

        private void servo_Detach(object sender, System.EventArgs e)
        {
            // These null checks cover a detach that comes before any attach, or after the Servo
            // property has cleared the arrays.
            if (motorTrackBars != null)
            {
                foreach (TrackBar tb in motorTrackBars)
                {
                    tb.Enabled = false;
                }
            }

            if (motorLabels != null)
            {
                foreach (Label l in motorLabels)
                {
                    l.Enabled = false;
                    l.Text = "motor not attached";
                }
            }
            motorsGroupBox.Text = "Servo Motors - Not Attached";
            motorsGroupBox.Enabled = false;
        }

        private void servo_PositionChanged(object sender, ServoEventArgs e)
        {
            // Motors is null after the servo detaches, and the arrays are null before the first
            // attach, so either case skips the update.
            if (motorTrackBars != null && motorLabels != null &&
                servo != null && servo.Motors != null)
            {
                //update the position labels
                for (int i = 0; i < motorTrackBars.Length; i++)
                {
                    // Every label is refreshed from the device, not only the one for e.Index. The
                    // loop bound comes from the slider array, which has the same length as the
                    // label array.
                    motorLabels[i].Text = "Position\n" + servo.Motors[i].Position;
                }
            }
        }

        private void motorTrackBar_Scroll(object sender, System.EventArgs e)
        {
            if (motorTrackBars != null && servo != null && servo.Motors != null)
            {
                for (int i = 0; i < motorTrackBars.Length; i++)
                {
                    // The sender is compared by reference to pick the motor this slider drives.
                    if (sender == motorTrackBars[i])
                    {
                        // The slider value is an integer from 0 to 180. Writing it sets the device
                        // and raises PositionChange, which redraws the labels and, through Servo,
                        // can publish the position to the shared dictionary.
                        servo.Motors[i].Position = motorTrackBars[i].Value;
                    }
                }
            }
        }

        #endregion
    }
}
