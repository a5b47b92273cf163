using MeldaRel.Phidgets.Interop;
using MeldaRel.Phidgets.UI;
using MeldaRel.Networking;
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MeldaRel.Phidgets
{
    /// <summary>
    /// Wraps a servo board and, when sharePhidget is set, mirrors motor positions into the shared
    /// dictionary and accepts commands from it.
    /// </summary>
    public class Servo : PhidgetComponent
    {
        ServoMotorCollection motors;

        // summary
        //		servo event cached fields
        private float[] motorPosition = new float[4];

        // shared dictionary access variables
        private bool initializedSharing = false; // to prevent re-locking the dictionary

        // smooth movement vars
        private float toChange = 0;
        private bool moving = false;

        // debugging variables
        private bool DEBUG_MODE = false;
        private String CLASS_NAME = "Servo";

        [Browsable(false)]
        public ServoMotorCollection Motors
        {
            get { return motors; }
        }
        public override Type GetSkinType()
        {
            return typeof(ServoSkin);
        }
        internal override Type GetComType()
        {
            return typeof(IPhidgetServo);
        }
        internal override Type GetComEventType()
        {
            return typeof(_IPhidgetServoEvents);
        }
        internal override SinkHelper GetNewSinkHelper()
        {
            return new SinkHelperServo(this);
        }

        [Description("Occurs when a servo motor is changing its position.")]
        public event ServoEventHandler PositionChange;

        /// <summary>
        /// The stored position and the published value are only updated when at least one
        /// PositionChange subscriber exists.
        /// </summary>
        internal virtual void OnPositionChange(ServoEventArgs e)
        {
            if (PositionChange != null)
            {
                PositionChange(this, e);
                // notify the shared dictionary
                motorPosition[e.Index] = e.Position;
                publishMotorPosition(e.Index, e.Position);
            }
        }

        public bool InDevelopmentEnvironment
        {
            // True when the process is Visual Studio, i.e. the control is hosted by the designer.
            get { return Process.GetCurrentProcess().ProcessName == "devenv"; }
        }

        public event IndexSensorChangeEventHandler SensorChange;

        protected virtual void OnSensorChange(IndexSensorChangeEventArgs e)
        {
            if (SensorChange != null) SensorChange(this, e);
        }

        public event IndexMotorPositionChangeEventHandler MotorPositionChange;

        protected virtual void OnMotorPositionChange(IndexMotorPositionChangeEventArgs e)
        {
            if (MotorPositionChange != null) MotorPositionChange(this, e);
        }

        /// <summary>Set after the board attached, sharing starts at once.</summary>
        public override bool SharePhidget
        {
            set { base.SharePhidget = value; if (Attached) init(); }
        }

        /// <summary>
        /// Motors must exist before init(), because init() publishes Motors.Count.
        /// </summary>
        internal override void OnAttach(System.EventArgs e)
        {
            motors = new ServoMotorCollection(this);

            base.OnAttach(e);
            init();
        }

        /// <summary>
        /// After detach Motors is null, so callers have to check it before use.
        /// </summary>
        internal override void OnDetach(System.EventArgs e)
        {
            motors = null;
            base.OnDetach(e);

            // we do not kill the link to the shared dictionary
            // because we want the macaddress and the name to remain
            // in the dictionary even after the device has been unplugged
        }

        /// <summary>
        /// Runs on every attach, but the initializedSharing flag makes the subscription and
        /// dictionary setup happen only once per instance.
        /// </summary>
        private void init()
        {
            if (!initializedSharing && sharePhidget)
            {
                this.sharedDictionary = new SharedDictionary();
                sharedDictionary.Url = SharedPhidgets.getSharedDictionaryURL();
                sharedDictionary.Open();

                sPath = "/sharedphidgets/" + phidgetDevice.Name + "/" + phidgetDevice.SerialNumber;
                this.subscription = new Subscription();
                subscription.BeginInit();
                subscription.Pattern = sPath + "/motor/command/*";
                subscription.Notified +=
                    new SubscriptionEventHandler(sub_Notified);
                subscription.EndInit();

                // tell the dictionary where to send the notified event
                subscription.Dictionary = sharedDictionary;

                // visibly advertise the number of sensors
                SharedPhidgets.notifySharedDictionary(
                    phidgetDevice.Name,
                    "" + phidgetDevice.SerialNumber,
                    "motorsCount",
                    Motors.Count);

                // record that we are initialized
                initializedSharing = true;
                debugMessage("Shared servo " + phidgetDevice.SerialNumber +
                    " initialized.");
            }
        }

        // shared dictionary
        // notify shared dictionary of position change
        private void publishMotorPosition(int motorIndex, float position)
        {
            if (initializedSharing)
            {
                try
                {
                    // see if this notify is new
                    if (position != (float)sharedDictionary["/sharedphidgets/" + phidgetDevice.Name + "/" +
                        phidgetDevice.SerialNumber + "/motor/current/" + motorIndex])
                    {
                        debugMessage("Servo notify " + motorIndex);
                        // it is new, notify the motor position
                        SharedPhidgets.notifySharedDictionary(
                            phidgetDevice.Name, "" + phidgetDevice.SerialNumber,
                            "motor/current/" + motorIndex, position);
                    }
                } catch (IndexOutOfRangeException)
                {
                    // notify the motor position
                    debugMessage("First notify of " + motorIndex);
                    SharedPhidgets.notifySharedDictionary(
                        phidgetDevice.Name, "" + phidgetDevice.SerialNumber,
                        "motor/current/" + motorIndex, position);
                }
            }
        }


        /// <summary>
        /// Only motor 0 commands are handled, and only while the board is attached. The cast throws if the value is not a float.
        /// Comparing with motorPosition keeps a command equal to the current position from being
        /// applied again.
        /// </summary>
        private void sub_Notified(object sender, SubscriptionEventArgs e)
        {
            debugMessage("EventPath  : " + e.Path);
            debugMessage("PathCompare: " + sPath + "/motor/command/0");
            float readValue = (float)e.Value;
            ServoMotorCollection motors = this.motors; // null while the board is unplugged

            // only set newValue if the string is correctly formatted
            if (e.Path == sPath + "/motor/command/0" && null != motors &&
                motorPosition[0] != readValue)
            {
                debugMessage("Position : " + readValue);
                // Setting Position raises PositionChange, which then republishes the current
                // value.
                motors[0].Position = readValue;
            }
        }

        /**
             * A way to keep debugging text out of the way when it is 
             * not needed.
             */
        private void debugMessage(string message)
        {
            if (DEBUG_MODE) Console.WriteLine(CLASS_NAME + ": " + message);
        }

        /// <summary>
        /// Forwards COM motor events as MotorPositionChange, which is separate from PositionChange.
        /// </summary>
        private class SinkHelperServo : SinkHelper, _IPhidgetServoEvents
        {
            public SinkHelperServo(PhidgetComponent phidget) : base(phidget) { }
            public void OnMotorPositionChange(int index, float newValue)
            {
                ((Servo)Phidget).OnMotorPositionChange(IndexMotorPositionChangeEventArgs.New(index, newValue));
            }
        }
    }

    public class ServoEventArgs : EventArgs
    {
        public int Index;
        public float Position;
        // static block with our event cache
        static ServoEventArgs[] CreateCache(int count)
        {

            ServoEventArgs[] array = new ServoEventArgs[count];

            for (int i = 0; i < count; i++)
                array[i] = new ServoEventArgs();

            return array;
        }

        static ServoEventArgs[] Cache = CreateCache(8);
        static int next = 0;

        /// <summary>
        /// Same 8-slot round robin pool as SensorChangeEventArgs, so a handler must copy Index and
        /// Position if it keeps them.
        /// </summary>
        internal static ServoEventArgs New(int index, float position)
        {
            if (++next == Cache.Length)
                next = 0;

            Cache[next].Index = index;
            Cache[next].Position = position;
            return Cache[next];
        }

        internal ServoEventArgs() { }
    }
}
