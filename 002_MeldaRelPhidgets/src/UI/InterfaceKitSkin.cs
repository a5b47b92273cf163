/*
 * Shows a Phidgets InterfaceKit as a panel of controls: outputs as checkboxes, inputs as labels
 * that turn coral while on, and one row per analog sensor with a value trackbar, a sensitivity
 * combo box and normalize min/max trackbars. Assigning the InterfaceKit property moves the event
 * subscriptions from the old kit to the new one. The per-channel controls are built only in
 * ik_Attach, which runs on the kit's Attach event or at once if the kit is already attached.
 * Device events then update the controls, and user edits are written back to the kit's outputs and
 * sensors. A timer fades changed sensor labels back from coral, using countdown arrays that the
 * change handlers and the tick share.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MeldaRel.Phidgets;

namespace MeldaRel.Phidgets.UI
{

    public class InterfaceKitSkin : System.Windows.Forms.UserControl, IPhidgetComponentSkin
    {
        private System.Windows.Forms.GroupBox sensorsGroupBox;
        private System.Windows.Forms.Panel sensorsPanel;
        private System.Windows.Forms.Timer changeSensorColorTimer;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox outputsGroupBox;
        private System.Windows.Forms.GroupBox inputsGroupBox;
        private System.Windows.Forms.Panel outputsPanel;
        private System.Windows.Forms.Panel inputsPanel;
        /// <summary>
        /// The numeric values, not the names, are what get written to a sensor's Sensitivity
        /// property (see ik_Attach and sensorComboBoxes_SelectedIndexChanged), so Low sends 60 and
        /// High sends 1.
        /// </summary>
        private enum Sensitivity { Low = 60, Medium = 20, High = 1};
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Panel sensorLabelsPanel;
        private System.Windows.Forms.Label lbl_SensorValue;
        private System.Windows.Forms.Label lbl_Normalize;
        private System.Windows.Forms.Label lbl_Sensitivity;
        private System.Windows.Forms.Label lbl_Min;
        private System.Windows.Forms.Label lbl_Max;
        private System.Windows.Forms.GroupBox InterfaceKitGroupBox;
        private InterfaceKit ik;
        private CheckBox[] outputCheckBoxes;
        private Label[] inputLabels;
        private Label[] sensorLabels;
        /// <summary>
        /// One counter per sensor: ik_SensorChange sets it to 10 and each timer tick lowers it by
        /// one, using the remaining count as the coral weight out of 10 in the fade.
        /// </summary>
        private int[]  sensorChangeCountDown;
        /// <summary>
        /// Same shape as sensorChangeCountDown but indexed by input; the timer fades an input label
        /// only while its entry is nonzero.
        /// </summary>
        private int[]  inputChangeCountDown;
        private TrackBar[] sensorTrackBars;
        private Label[] sensorTrackBarLabels;
        private ComboBox[] sensorComboBoxes;
        private TrackBar[] sensorMinTrackBars;
        private TrackBar[] sensorMaxTrackBars;
        
        //Delegates
        private EventHandler ik_AttachHandler;
        private EventHandler ik_DetachHandler;
        private BitStateChangeEventHandler ik_InputChangeHandler;
        private BitStateChangeEventHandler ik_OutputChangeHandler;
        private IndexSensorChangeEventHandler ik_SensorChangeHandler;
        private EventHandler outputCheckBox_ClickHandler;
        private EventHandler sensorComboBoxes_SelectedIndexChangedHandler;
        private EventHandler sensorMinTrackBars_ScrollHandler;
        private EventHandler sensorMaxTrackBars_ScrollHandler;

        /// <summary>
        /// The handler delegates are created once and kept in fields so that the InterfaceKit
        /// setter adds and removes the very same instances when it switches kits.
        /// </summary>
        public InterfaceKitSkin()
        {
            InitializeComponent();
            ik_AttachHandler = new System.EventHandler(this.ik_Attach);
            ik_DetachHandler = new System.EventHandler(this.ik_Detach);
            ik_InputChangeHandler = new BitStateChangeEventHandler(this.ik_InputChange);
            ik_OutputChangeHandler = new BitStateChangeEventHandler(this.ik_OutputChange);
            ik_SensorChangeHandler = new IndexSensorChangeEventHandler(ik_SensorChange);
            outputCheckBox_ClickHandler = new EventHandler(outputCheckBox_Click);
            sensorComboBoxes_SelectedIndexChangedHandler = new EventHandler(sensorComboBoxes_SelectedIndexChanged);
            sensorMinTrackBars_ScrollHandler = new EventHandler(sensorMinTrackBars_Scroll);
            sensorMaxTrackBars_ScrollHandler = new EventHandler(sensorMaxTrackBars_Scroll);
        }
        
        /// <summary>
        /// Disposing the skin also disposes the InterfaceKit assigned to it, not only the designer
        /// components.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (ik != null) ik.Dispose();
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// The group boxes start disabled and the title reads "Not Attached" until ik_Attach runs.
        /// The header labels in sensorLabelsPanel matter beyond display: ik_Attach copies their
        /// Left and Width to place each sensor row's controls, so moving a header moves its column.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.outputsGroupBox = new System.Windows.Forms.GroupBox();
            this.outputsPanel = new System.Windows.Forms.Panel();
            this.inputsGroupBox = new System.Windows.Forms.GroupBox();
            this.inputsPanel = new System.Windows.Forms.Panel();
            this.sensorsGroupBox = new System.Windows.Forms.GroupBox();
            this.sensorsPanel = new System.Windows.Forms.Panel();
            this.sensorLabelsPanel = new System.Windows.Forms.Panel();
            this.lbl_Normalize = new System.Windows.Forms.Label();
            this.lbl_Max = new System.Windows.Forms.Label();
            this.lbl_Min = new System.Windows.Forms.Label();
            this.lbl_Sensitivity = new System.Windows.Forms.Label();
            this.lbl_SensorValue = new System.Windows.Forms.Label();
            this.changeSensorColorTimer = new System.Windows.Forms.Timer(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.InterfaceKitGroupBox = new System.Windows.Forms.GroupBox();
            this.outputsGroupBox.SuspendLayout();
            this.inputsGroupBox.SuspendLayout();
            this.sensorsGroupBox.SuspendLayout();
            this.sensorLabelsPanel.SuspendLayout();
            this.InterfaceKitGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // outputsGroupBox
            // 
            this.outputsGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left)));
            this.outputsGroupBox.Controls.Add(this.outputsPanel);
            this.outputsGroupBox.Enabled = false;
            this.outputsGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.outputsGroupBox.Location = new System.Drawing.Point(8, 16);
            this.outputsGroupBox.Name = "outputsGroupBox";
            this.outputsGroupBox.Size = new System.Drawing.Size(64, 392);
            this.outputsGroupBox.TabIndex = 3;
            this.outputsGroupBox.TabStop = false;
            this.outputsGroupBox.Text = "Outputs";
            // 
            // outputsPanel
            // 
            this.outputsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.outputsPanel.DockPadding.Bottom = 4;
            this.outputsPanel.DockPadding.Left = 8;
            this.outputsPanel.DockPadding.Right = 4;
            this.outputsPanel.DockPadding.Top = 4;
            this.outputsPanel.Location = new System.Drawing.Point(3, 16);
            this.outputsPanel.Name = "outputsPanel";
            this.outputsPanel.Size = new System.Drawing.Size(58, 373);
            this.outputsPanel.TabIndex = 0;
            // 
            // inputsGroupBox
            // 
            this.inputsGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left)));
            this.inputsGroupBox.Controls.Add(this.inputsPanel);
            this.inputsGroupBox.Enabled = false;
            this.inputsGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.inputsGroupBox.Location = new System.Drawing.Point(72, 16);
            this.inputsGroupBox.Name = "inputsGroupBox";
            this.inputsGroupBox.Size = new System.Drawing.Size(64, 392);
            this.inputsGroupBox.TabIndex = 4;
            this.inputsGroupBox.TabStop = false;
            this.inputsGroupBox.Text = "Inputs";
            // 
            // inputsPanel
            // 
            this.inputsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.inputsPanel.DockPadding.All = 4;
            this.inputsPanel.Location = new System.Drawing.Point(3, 16);
            this.inputsPanel.Name = "inputsPanel";
            this.inputsPanel.Size = new System.Drawing.Size(58, 373);
            this.inputsPanel.TabIndex = 0;
            // 
            // sensorsGroupBox
            // 
            this.sensorsGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.sensorsGroupBox.Controls.Add(this.sensorsPanel);
            this.sensorsGroupBox.Controls.Add(this.sensorLabelsPanel);
            this.sensorsGroupBox.Enabled = false;
            this.sensorsGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.sensorsGroupBox.Location = new System.Drawing.Point(136, 16);
            this.sensorsGroupBox.Name = "sensorsGroupBox";
            this.sensorsGroupBox.Size = new System.Drawing.Size(472, 392);
            this.sensorsGroupBox.TabIndex = 5;
            this.sensorsGroupBox.TabStop = false;
            this.sensorsGroupBox.Text = "Sensors";
            // 
            // sensorsPanel
            // 
            this.sensorsPanel.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.sensorsPanel.DockPadding.Bottom = 4;
            this.sensorsPanel.DockPadding.Left = 8;
            this.sensorsPanel.DockPadding.Right = 4;
            this.sensorsPanel.DockPadding.Top = 4;
            this.sensorsPanel.Location = new System.Drawing.Point(3, 48);
            this.sensorsPanel.Name = "sensorsPanel";
            this.sensorsPanel.Size = new System.Drawing.Size(466, 336);
            this.sensorsPanel.TabIndex = 0;
            this.sensorsPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.sensorsPanel_Paint);
            // 
            // sensorLabelsPanel
            // 
            this.sensorLabelsPanel.Controls.Add(this.lbl_Normalize);
            this.sensorLabelsPanel.Controls.Add(this.lbl_Max);
            this.sensorLabelsPanel.Controls.Add(this.lbl_Min);
            this.sensorLabelsPanel.Controls.Add(this.lbl_Sensitivity);
            this.sensorLabelsPanel.Controls.Add(this.lbl_SensorValue);
            this.sensorLabelsPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.sensorLabelsPanel.Location = new System.Drawing.Point(3, 16);
            this.sensorLabelsPanel.Name = "sensorLabelsPanel";
            this.sensorLabelsPanel.Size = new System.Drawing.Size(466, 32);
            this.sensorLabelsPanel.TabIndex = 1;
            // 
            // lbl_Normalize
            // 
            this.lbl_Normalize.Anchor = ((System.Windows.Forms.AnchorStyles) (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
            this.lbl_Normalize.Location = new System.Drawing.Point(370, 0);
            this.lbl_Normalize.Name = "lbl_Normalize";
            this.lbl_Normalize.Size = new System.Drawing.Size(96, 16);
            this.lbl_Normalize.TabIndex = 4;
            this.lbl_Normalize.Text = "Normalize";
            this.lbl_Normalize.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbl_Max
            // 
            this.lbl_Max.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Right));
            this.lbl_Max.Location = new System.Drawing.Point(418, 16);
            this.lbl_Max.Name = "lbl_Max";
            this.lbl_Max.Size = new System.Drawing.Size(48, 16);
            this.lbl_Max.TabIndex = 3;
            this.lbl_Max.Text = "Max";
            this.lbl_Max.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbl_Min
            // 
            this.lbl_Min.Anchor = ((System.Windows.Forms.AnchorStyles) (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
            this.lbl_Min.Location = new System.Drawing.Point(370, 16);
            this.lbl_Min.Name = "lbl_Min";
            this.lbl_Min.Size = new System.Drawing.Size(48, 16);
            this.lbl_Min.TabIndex = 2;
            this.lbl_Min.Text = "Min";
            this.lbl_Min.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbl_Sensitivity
            // 
            this.lbl_Sensitivity.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Right));
            this.lbl_Sensitivity.Location = new System.Drawing.Point(314, 0);
            this.lbl_Sensitivity.Name = "lbl_Sensitivity";
            this.lbl_Sensitivity.Size = new System.Drawing.Size(56, 32);
            this.lbl_Sensitivity.TabIndex = 1;
            this.lbl_Sensitivity.Text = "Sensitivity";
            this.lbl_Sensitivity.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbl_SensorValue
            // 
            this.lbl_SensorValue.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.lbl_SensorValue.Location = new System.Drawing.Point(0, 0);
            this.lbl_SensorValue.Name = "lbl_SensorValue";
            this.lbl_SensorValue.Size = new System.Drawing.Size(314, 32);
            this.lbl_SensorValue.TabIndex = 0;
            this.lbl_SensorValue.Text = "Sensor Value";
            this.lbl_SensorValue.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // changeSensorColorTimer
            // 
            this.changeSensorColorTimer.Tick += new System.EventHandler(this.changeSensorColorTimer_Tick);
            // 
            // InterfaceKitGroupBox
            // 
            this.InterfaceKitGroupBox.Controls.Add(this.outputsGroupBox);
            this.InterfaceKitGroupBox.Controls.Add(this.sensorsGroupBox);
            this.InterfaceKitGroupBox.Controls.Add(this.inputsGroupBox);
            this.InterfaceKitGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.InterfaceKitGroupBox.Location = new System.Drawing.Point(0, 0);
            this.InterfaceKitGroupBox.Name = "InterfaceKitGroupBox";
            this.InterfaceKitGroupBox.Size = new System.Drawing.Size(616, 416);
            this.InterfaceKitGroupBox.TabIndex = 6;
            this.InterfaceKitGroupBox.TabStop = false;
            this.InterfaceKitGroupBox.Text = "Interface Kit - Not Attached";
            // 
            // InterfaceKitSkin
            // 
            this.Controls.Add(this.InterfaceKitGroupBox);
            this.Name = "InterfaceKitSkin";
            this.Size = new System.Drawing.Size(616, 416);
            this.outputsGroupBox.ResumeLayout(false);
            this.inputsGroupBox.ResumeLayout(false);
            this.sensorsGroupBox.ResumeLayout(false);
            this.sensorLabelsPanel.ResumeLayout(false);
            this.InterfaceKitGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #region IPhidgetComponentSkin Members

        /// <summary>
        /// The setter uses "as", so assigning a component that is not an InterfaceKit sets the kit
        /// to null, which clears the panels and unsubscribes from the previous kit.
        /// </summary>
        [Browsable(false)]
        public PhidgetComponent PhidgetComponent
        {
            get
            {
                return ik;
            }
            set
            {
                this.InterfaceKit = value as InterfaceKit;
            }
        }

        [Category("Phidgets"), Description("The interface kit phidget component to skin.")]
        public InterfaceKit InterfaceKit
        {
            get
            {
                return ik;
            }
            // Order matters here: the old controls and arrays are cleared and the old kit's events
            // removed before the new kit is stored. Because the event handlers check their arrays
            // for null, an event that arrives in between is ignored rather than indexing stale
            // controls.
            set
            {
                // detach and clear from the interface kit
                inputsPanel.SuspendLayout();
                outputsPanel.SuspendLayout();
                sensorsPanel.SuspendLayout();
                
                inputsPanel.Controls.Clear();
                outputsPanel.Controls.Clear();
                sensorsPanel.Controls.Clear();

                outputCheckBoxes = null;
                inputLabels = null;
                sensorLabels = null;
                sensorChangeCountDown = null;
                inputChangeCountDown = null;
                sensorTrackBars = null;
                sensorTrackBarLabels = null;
                sensorComboBoxes = null;
                sensorMinTrackBars = null;
                sensorMaxTrackBars = null;

                if (ik != null)
                {
                    ik.Attach -= ik_AttachHandler;               
                    ik.Detach -= ik_DetachHandler;
                    ik.InputChange -= ik_InputChangeHandler;
                    ik.OutputChange -= ik_OutputChangeHandler;
                    ik.SensorChange -= ik_SensorChangeHandler;
                }				

                ik = value;
			
                //attach to the new interfacekit
                if (ik != null)
                {
                    ik.Attach += ik_AttachHandler;
                    ik.Detach += ik_DetachHandler;
                    ik.InputChange += ik_InputChangeHandler;
                    ik.OutputChange += ik_OutputChangeHandler;
                    ik.SensorChange += ik_SensorChangeHandler;
                    // The Attach event will not fire again for a kit that is already attached, so
                    // the controls are built directly here, with the kit as sender.
                    if (ik.Attached) ik_Attach(ik, EventArgs.Empty);
                }
                inputsPanel.ResumeLayout(true);
                outputsPanel.ResumeLayout(true);
                sensorsPanel.ResumeLayout(true);
            }
        }
        /// <summary>
        /// Rebuilds every per-channel control from the current counts of ik.Outputs, ik.Inputs and
        /// ik.Sensors, so a re-attach after a detach replaces the controls left greyed out by
        /// ik_Detach. Layout is suspended across the rebuild so the panels lay out once at the end.
        /// </summary>
        private void ik_Attach(object sender, System.EventArgs e)
        {
            inputsPanel.SuspendLayout();
            outputsPanel.SuspendLayout();
            sensorsPanel.SuspendLayout();
            
            inputsPanel.Controls.Clear();
            outputsPanel.Controls.Clear();
            sensorsPanel.Controls.Clear();
                
            //reset the arrays
            outputCheckBoxes = null;
            inputLabels = null;
            sensorLabels = null;
            sensorChangeCountDown = null;
            sensorTrackBars = null;
            sensorTrackBarLabels = null;
            sensorComboBoxes = null;
            sensorMinTrackBars = null;
            sensorMaxTrackBars = null;
            inputChangeCountDown = null;

            //Enable groupboxes
            this.outputsGroupBox.Enabled = true;
            this.inputsGroupBox.Enabled = true;
            this.sensorsGroupBox.Enabled = true;

            //add the output checkboxes
            outputCheckBoxes = new CheckBox[ik.Outputs.Count];
            // Checkbox i controls output i; outputCheckBox_Click finds that index by comparing the
            // sender with each array element.
            for (int i=0;i<outputCheckBoxes.Length;i++)
            {
                string iStr = i.ToString();
                outputCheckBoxes[i] = new CheckBox();
                outputCheckBoxes[i].Dock = DockStyle.Top;
                outputCheckBoxes[i].Name = "outputCheckBox"+iStr;
                outputCheckBoxes[i].TabIndex = i+1;
                outputCheckBoxes[i].Text = iStr;
                // Subscribed to CheckedChanged, not Click, so programmatic changes such as
                // ik_OutputChange setting Checked also run outputCheckBox_Click and write the
                // state to the kit.
                outputCheckBoxes[i].CheckedChanged += outputCheckBox_ClickHandler;
            }
            outputsPanel.Controls.AddRange(outputCheckBoxes);

            //add the input labels
            inputLabels = new Label[ik.Inputs.Count];
            for (int i=0;i<inputLabels.Length;i++)
            {
                string iStr = i.ToString();
                inputLabels[i] = new Label();
                inputLabels[i].Dock = DockStyle.Top;
                inputLabels[i].Name = "inputLabel"+iStr;
                inputLabels[i].TabIndex = 0;
                inputLabels[i].Text = iStr;
                inputLabels[i].TextAlign=ContentAlignment.MiddleCenter;
            }
            inputsPanel.Controls.AddRange(inputLabels);
            // Sized to match inputLabels so the timer tick can index both arrays with the same j.
            inputChangeCountDown = new int[inputLabels.Length];

            //add the sensor controls
            sensorTrackBars = new TrackBar[ik.Sensors.Count];
            // All six sensor arrays have the same length, so one index i addresses one sensor's
            // whole row in every handler.
            sensorTrackBarLabels = new Label[ik.Sensors.Count];
            sensorComboBoxes = new ComboBox[ik.Sensors.Count];
            sensorMinTrackBars = new TrackBar[ik.Sensors.Count];
            sensorMaxTrackBars = new TrackBar[ik.Sensors.Count];
            sensorLabels = new Label[ik.Sensors.Count];
            int top;

            for (int i=0;i<sensorTrackBars.Length;i++)
            {
                sensorTrackBars[i] = new TrackBar();
                sensorTrackBarLabels[i] = new Label();
                sensorComboBoxes[i] = new ComboBox();
                sensorMinTrackBars[i] = new TrackBar();
                sensorMaxTrackBars[i] = new TrackBar();
                sensorLabels[i] = new Label();

                
                TrackBar valueTrackBar = sensorTrackBars[i];
                Label valueTrackBarLabel = sensorTrackBarLabels[i];
                Label valueLabel = sensorLabels[i];
                ComboBox sensitivityComboBox = sensorComboBoxes[i];
                TrackBar minTrackBar = sensorMinTrackBars[i];

                // Rows are stacked by the default height of a new TrackBar; if that height is 45,
                // sensor 0 sits at 0, sensor 1 at 45 and sensor 2 at 90.
                top = i * valueTrackBar.Height;
                sensorMaxTrackBars[i].Top = top;
                minTrackBar.Top = top;
                sensitivityComboBox.Top = top;
                valueLabel.Top = top;
                valueTrackBarLabel.Top = top;
                valueTrackBar.Top = top;


                //put the max trackbar under the max label
                sensorMaxTrackBars[i].Left = lbl_Max.Left;
                sensorMaxTrackBars[i].Width = lbl_Max.Width;
                sensorMaxTrackBars[i].Anchor = AnchorStyles.Top|AnchorStyles.Right;

                //put the min trackbar under the min label
                sensorMinTrackBars[i].Left = lbl_Min.Left;
                sensorMinTrackBars[i].Anchor = AnchorStyles.Top|AnchorStyles.Right;
                sensorMinTrackBars[i].Width = lbl_Min.Width;
                sensorMinTrackBars[i].Scroll+=sensorMinTrackBars_ScrollHandler;
                // Minimum and Maximum are set before Value, so the kit's NormalizeMinimum and
                // NormalizeMaximum are checked against 0..1000; TrackBar.Value throws
                // ArgumentOutOfRangeException for a value outside that range.
                sensorMaxTrackBars[i].Minimum=
                    sensorMinTrackBars[i].Minimum=0;
                sensorMaxTrackBars[i].Maximum=
                    sensorMinTrackBars[i].Maximum=1000;
                sensorMinTrackBars[i].Value=ik.Sensors[i].NormalizeMinimum;
                sensorMaxTrackBars[i].Value=ik.Sensors[i].NormalizeMaximum;
                sensorMaxTrackBars[i].TickFrequency=
                    sensorMinTrackBars[i].TickFrequency=
                    250;
                sensorMaxTrackBars[i].Scroll+=sensorMaxTrackBars_ScrollHandler;

                //put the sensitivity combobox under the sensitivity label
                sensorComboBoxes[i].Left = lbl_Sensitivity.Left;
                sensorComboBoxes[i].Width = lbl_Sensitivity.Width;
                sensorComboBoxes[i].Anchor = AnchorStyles.Top|AnchorStyles.Right;
                sensorComboBoxes[i].Items.Add(Sensitivity.Low);
                sensorComboBoxes[i].Items.Add(Sensitivity.Medium);
                sensorComboBoxes[i].Items.Add(Sensitivity.High);
                sensorComboBoxes[i].SelectedIndex = 1;
                ik.Sensors[i].Sensitivity = (int)Sensitivity.Medium;
                // DropDownList blocks typed text, so SelectedItem stays one of the three boxed
                // Sensitivity values that the cast in sensorComboBoxes_SelectedIndexChanged
                // expects.
                sensorComboBoxes[i].DropDownStyle = ComboBoxStyle.DropDownList;
                sensorComboBoxes[i].SelectedIndexChanged += sensorComboBoxes_SelectedIndexChangedHandler;

                //Put the sensor labels at the right end of the sensor value column
                string iStr = i.ToString();
                sensorLabels[i].Anchor = AnchorStyles.Top|AnchorStyles.Right;
                sensorLabels[i].Name = "sensorLabel"+iStr;
                sensorLabels[i].Text = ik.Sensors[i].Value.ToString();
                sensorLabels[i].TextAlign=ContentAlignment.MiddleCenter;
                sensorLabels[i].Width = 29;
                // The 29-pixel value label sits flush with the right edge of the Sensor Value
                // header; with the header at 0..314 the label spans 285..314 and the trackbar gets
                // the remaining 285 pixels.
                sensorLabels[i].Left = lbl_SensorValue.Right-sensorLabels[i].Width;
                sensorLabels[i].Height = sensorTrackBars[i].Height;

                // Put the sensor trackbars under the sensor value label, left of the sensor labels
                sensorTrackBars[i].Left = 0;
                sensorTrackBars[i].Width = lbl_SensorValue.Width-sensorLabels[i].Width;
                sensorTrackBars[i].Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
                sensorTrackBars[i].Minimum = 0;
                sensorTrackBars[i].Maximum = 1000;
                sensorTrackBars[i].TickFrequency=50;
                // Sensor values are shown on a 0..1000 scale; a value outside it would throw here
                // and again in ik_SensorChange.
                sensorTrackBars[i].Value = ik.Sensors[i].Value;
                // Disabled because this trackbar only displays the reading and has no handler
                // writing back to the kit.
                sensorTrackBars[i].Enabled = false;
                sensorTrackBars[i].BringToFront();
            }
        
            sensorsPanel.Controls.AddRange(sensorTrackBars);
            sensorsPanel.Controls.AddRange(sensorComboBoxes);
            sensorsPanel.Controls.AddRange(sensorMinTrackBars);
            sensorsPanel.Controls.AddRange(sensorMaxTrackBars);
            sensorsPanel.Controls.AddRange(sensorLabels);

            // Created only after the labels exist, so a nonzero countdown always has a label to
            // colour in the timer tick.
            sensorChangeCountDown = new int[sensorLabels.Length];

            //Enable groupboxes
            this.sensorsGroupBox.Enabled = true;
            this.inputsGroupBox.Enabled = true;
            this.outputsGroupBox.Enabled = true;

            inputsPanel.ResumeLayout(true);
            outputsPanel.ResumeLayout(true);
            sensorsPanel.ResumeLayout(true);

            // The fade timer runs only while a kit is attached; ik_Detach turns it off.
            changeSensorColorTimer.Enabled = true;
            InterfaceKitGroupBox.Text = "Interface Kit - Serial# "+ik.PhidgetDevice.SerialNumber;
        }
        /// <summary>
        /// Leaves the controls in place and only greys them out, so the null checks cover a detach
        /// that comes before any attach or after the setter cleared the arrays.
        /// </summary>
        private void ik_Detach(object sender, System.EventArgs e)
        {
            // Stopped first so no tick repaints a label after its colour is reset below.
            changeSensorColorTimer.Enabled = false;

            if (sensorLabels != null)
            {
                foreach (Label l in sensorLabels)
                {
                    l.Enabled = false;
                    l.Text = "---";
                }
            }
            if (inputLabels != null) foreach (Label l in inputLabels)
            {
                l.BackColor = SystemColors.Control;
                l.Enabled = false;
            }
            if (outputCheckBoxes != null) foreach (CheckBox l in outputCheckBoxes)
            {
                l.Checked = false;
                l.Enabled = false;
            }

            if (sensorLabels != null) foreach (Label l in sensorLabels)
            {
                l.BackColor = SystemColors.Control;
                l.Enabled = false;
            }

            //Disable groupboxes
            this.sensorsGroupBox.Enabled = false;
            this.inputsGroupBox.Enabled = false;
            this.outputsGroupBox.Enabled = false;

            if (inputChangeCountDown != null) inputChangeCountDown.Initialize();
            if (sensorChangeCountDown != null) sensorChangeCountDown.Initialize();

            InterfaceKitGroupBox.Text = "Interface Kit - Not Attached";
        }

        /// <summary>
        /// Shows the live input state by colour: coral while the bit is set, the normal control
        /// colour while it is clear. Indexes at or past the label count are ignored.
        /// </summary>
        private void ik_InputChange(object sender, BitStateChangeEventArgs e)
        {
            if (inputLabels != null && e.Index < inputLabels.Length)
            {
                if (e.State) inputLabels[e.Index].BackColor = Color.Coral;
                else inputLabels[e.Index].BackColor = SystemColors.Control;
            }
        }
        private void ik_OutputChange(object sender, BitStateChangeEventArgs e)
        {
            // Keeps the checkbox in step with the device; because the checkbox raises
            // CheckedChanged, the same state is written back to Outputs[e.Index].
            if (outputCheckBoxes != null && e.Index < outputCheckBoxes.Length) outputCheckBoxes[e.Index].Checked = e.State;
        }
        /// <summary>
        /// Updates the numeric label and the display trackbar, then sets the countdown to 10 so the
        /// timer fades the label from coral over the next ten ticks.
        /// </summary>
        private void ik_SensorChange(object sender, IndexSensorChangeEventArgs e)
        {
            if (sensorLabels != null && e.Index < sensorLabels.Length)
            {
                sensorLabels[e.Index].Text = e.Value.ToString();
                sensorTrackBars[e.Index].Value = e.Value;
                sensorChangeCountDown[e.Index] = 10;
            }
        }

        #endregion

        /// <summary>
        /// Per-channel weighted average: c1 gets weight n out of m and c2 gets weight m - n, with
        /// integer division truncating. For n = 5, m = 10, c1.R = 255 and c2.R = 240, red is (1275
        /// + 1200) / 10 = 247. FromArgb with three arguments gives a fully opaque colour.
        /// </summary>
        private static System.Drawing.Color BlendColors(System.Drawing.Color c1, System.Drawing.Color c2, int n, int m)
        {
            int complement = m - n;
            return System.Drawing.Color.FromArgb(((n * c1.R) + (complement * c2.R)) / m,((n * c1.G) + (complement * c2.G)) / m,((n * c1.B) + (complement * c2.B)) / m);
        }
        /// <summary>
        /// Interlocked.Decrement returns the lowered count, so the first tick after a change uses
        /// weight 9 of 10 for coral and the tenth uses 0, leaving the plain control colour; the
        /// counter then stays at 0 and the label is no longer touched until the next change.
        /// </summary>
        private void changeSensorColorTimer_Tick(object sender, System.EventArgs e)
        {
            //Blend the Color of the Sensor Labels
            if (sensorChangeCountDown != null)
                for (int i=0;i<sensorChangeCountDown.Length;i++)
                {
                    if (sensorChangeCountDown[i] != 0)
                    {
                        System.Drawing.Color color = BlendColors
                            (Color.Coral,
                            SystemColors.Control,
                            Interlocked.Decrement(ref sensorChangeCountDown[i]),
                            10);
                        sensorLabels[i].BackColor = color;
                    }
                }

            //Blend the Color of the Input Labels
            if (inputChangeCountDown != null)
                for (int j=0;j<inputChangeCountDown.Length;j++)
                {
                    if (inputChangeCountDown[j] != 0)
                    {
                        System.Drawing.Color color = BlendColors
                            (Color.Coral,
                            SystemColors.Control,
                            Interlocked.Decrement(ref inputChangeCountDown[j]),
                            10);
                        inputLabels[j].BackColor = color;
                    }
                }
        }
        /// <summary>
        /// Maps the sending checkbox back to its output index by reference and writes its Checked
        /// state to that output.
        /// </summary>
        private void outputCheckBox_Click(object sender, System.EventArgs e)
        {
            if (outputCheckBoxes != null && this.ik != null && this.ik.Outputs != null)
            {
                for (int i=0;i<outputCheckBoxes.Length;i++)
                {
                    if (sender == outputCheckBoxes[i]) this.ik.Outputs[i].State = outputCheckBoxes[i].Checked;
                }
            }
        }
        private void sensorComboBoxes_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (sensorComboBoxes != null && this.ik != null && this.ik.Sensors != null)
            {
                for (int i=0;i<sensorComboBoxes.Length;i++)
                {
                    // SelectedItem holds the boxed enum added in ik_Attach, so it is unboxed to
                    // Sensitivity and then cast to its numeric value, for example 20 for Medium.
                    if (sender == sensorComboBoxes[i]) this.ik.Sensors[i].Sensitivity = (int)(Sensitivity)sensorComboBoxes[i].SelectedItem;
                }
            }
        }
        private void sensorMinTrackBars_Scroll(object sender, System.EventArgs e)
        {
            if (sensorMinTrackBars != null && this.ik != null && this.ik.Sensors != null)
            {
                for (int i=0;i<sensorMinTrackBars.Length;i++)
                {
                    if (sender == sensorMinTrackBars[i]) 
                    {
                        // Keeps min no higher than max by pushing the slider back; if max is at
                        // 400 and min is dragged to 450, min snaps to 400.
                        if (sensorMinTrackBars[i].Value >= sensorMaxTrackBars[i].Value)
                        {
                            sensorMinTrackBars[i].Value = sensorMaxTrackBars[i].Value;
                        }
                        // The kit receives one less than the slider position, floored at 0: a
                        // slider at 250 stores 249 and a slider at 0 stores 0. The tooltip shows
                        // the slider position, not the stored value.
                        if ((sensorMinTrackBars[i].Value - 1) < 0)
                        {
                            this.ik.Sensors[i].NormalizeMinimum = 0;
                        }
                        else
                        {
                            this.ik.Sensors[i].NormalizeMinimum = sensorMinTrackBars[i].Value - 1;
                        }
                        toolTip1.SetToolTip(sensorMinTrackBars[i], sensorMinTrackBars[i].Value.ToString());
                    }
                }
            }    
        }

        private void sensorMaxTrackBars_Scroll(object sender, System.EventArgs e)
        {
            if (sensorMaxTrackBars != null && this.ik != null && this.ik.Sensors != null)
            {
                for (int i=0;i<sensorMaxTrackBars.Length;i++)
                {
                    if (sender == sensorMaxTrackBars[i]) 
                    {
                        // Mirrors the min handler: max cannot go below min, and the kit receives
                        // one more than the slider position, capped at 1000. A slider at 750
                        // stores 751 and one at 1000 stores 1000.
                        if (sensorMaxTrackBars[i].Value <= sensorMinTrackBars[i].Value)
                        {
                            sensorMaxTrackBars[i].Value = sensorMinTrackBars[i].Value;
                        }
                        // With both sliders at 500, this stores 501 and the min handler stores
                        // 499, so the kit's maximum stays above its minimum even when the sliders
                        // meet.
                        if ((sensorMaxTrackBars[i].Value + 1) > 1000)
                        {
                            this.ik.Sensors[i].NormalizeMaximum = 1000;
                        }
                        else
                        {
                            this.ik.Sensors[i].NormalizeMaximum = sensorMaxTrackBars[i].Value + 1;
                        }
                        toolTip1.SetToolTip(sensorMaxTrackBars[i], sensorMaxTrackBars[i].Value.ToString());
                    }
                }
            }
        }
        private void sensorsPanel_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
        }

    }
}
