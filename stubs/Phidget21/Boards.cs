// Stand-ins for Phidget boards (devices this machine does not have): each keeps its state as the
// board would, raises the driver's events through its connection point, and lets a caller feed it
// input (weight, tag, sensor value, input state) or report an error.
using System;
using System.Runtime.InteropServices.ComTypes;
using MeldaRel.Phidgets.Interop;

namespace Phidget21COM
{
    public abstract class Board : IPhidget, IConnectionPointContainer
    {
        private readonly string deviceType;
        private readonly int serialNumber;
        private readonly ConnectionPoint events;
        internal bool attached;

        protected Board(string deviceType, int serialNumber, Type eventInterface)
        {
            this.deviceType = deviceType;
            this.serialNumber = serialNumber;
            events = new ConnectionPoint(eventInterface);
        }

        public string DeviceType { get { return deviceType; } }
        public int SerialNumber { get { return serialNumber; } }
        public bool IsAttached { get { return attached; } }
        public object Tag { get; set; }
        /// <summary>
        /// Both version properties throw in this stub, whereas the Phidget21 driver reports the
        /// device and library versions.
        /// </summary>
        public float DeviceVersion { get { throw new NotSupportedException(); } }
        public string LibraryVersion { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Open throws here, whereas in the Phidget21 driver it opens a device. These boards only
        /// become attached when handed to PhidgetManager.Plug.
        /// </summary>
        public void Open(int Reservd, int SerialNumber) { throw new NotSupportedException("Simulated boards are plugged, not opened."); }
        public void OnDetach() { throw new NotSupportedException(); }

        /// <summary>Reports a driver error for this board.</summary>
        public void Fail(string description, int code) { Raise("OnError", description, code); }

        internal void Raise(string name, params object[] args) { events.Raise(name, args); }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            ppCP = events.Serves(riid) ? events : null;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotSupportedException(); }
    }

    public class ServoBoard : Board, IPhidgetServo
    {
        private readonly float[] positions = new float[4];

        public ServoBoard(int serialNumber) : base("PhidgetServo", serialNumber, typeof(_IPhidgetServoEvents)) { }

        public int NumMotors { get { return positions.Length; } }
        public float get_MotorPosition(int Index) { return positions[Index]; }
        public void set_MotorPosition(int Index, float newValue)
        {
            positions[Index] = newValue;
            Raise("OnMotorPositionChange", Index, newValue);
        }
    }

    public class TextLCDBoard : Board, IPhidgetTextLCD
    {
        private readonly string[] rows = new string[] { "", "" };

        public TextLCDBoard(int serialNumber) : base("PhidgetTextLCD", serialNumber, typeof(_IPhidgetTextLCDEvents)) { }

        /// <summary>What each row of the panel shows.</summary>
        public string[] Rows { get { return (string[])rows.Clone(); } }

        public void set_DisplayString(int Row, string value) { rows[Row] = value.Length > NumColumns ? value.Substring(0, NumColumns) : value; }
        public int NumRows { get { return rows.Length; } }
        public int NumColumns { get { return 20; } }
        public bool Backlight { get; set; }
        public bool CursorOn { get; set; }
        public bool CursorBlink { get; set; }
        public int OutputByte { set { throw new NotSupportedException(); } }
        public int Contrast { get; set; }
    }

    public class WeightSensorBoard : Board, IPhidgetWeightSensor
    {
        private const double PoundsPerKilogram = 2.20462262;
        private double kilograms;
        private double reported;

        public WeightSensorBoard(int serialNumber) : base("PhidgetWeightSensor", serialNumber, typeof(_IPhidgetWeightSensorEvents)) { }

        public bool UseImperial { get; set; }
        public double WeightChangeTrigger { get; set; }
        public double Weight { get { return UseImperial ? kilograms * PoundsPerKilogram : kilograms; } }

        /// <summary>Puts a load on the scale; WeightChange is raised once it moved by the trigger.</summary>
        public void Weigh(double kg)
        {
            kilograms = kg;
            if (Math.Abs(Weight - reported) >= WeightChangeTrigger)
            {
                reported = Weight;
                Raise("OnWeightChange", reported);
            }
        }
    }

    public class InterfaceKitBoard : Board, IPhidgetInterfaceKit
    {
        private readonly bool[] outputs = new bool[8];
        private readonly bool[] inputs = new bool[8];
        private readonly int[] sensors = new int[8];
        private readonly int[] reported = new int[8];
        private readonly int[] triggers = new int[8];
        private readonly int[] minimums = new int[8];
        private readonly int[] maximums = new int[] { 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000 };

        public InterfaceKitBoard(int serialNumber) : base("PhidgetInterfaceKit", serialNumber, typeof(_IPhidgetInterfaceKitEvents)) { }

        public int NumOutputs { get { return outputs.Length; } }
        public int NumInputs { get { return inputs.Length; } }
        public int NumSensors { get { return sensors.Length; } }
        public bool Ratiometric { get; set; }

        public bool get_OutputState(int Index) { return outputs[Index]; }
        public void set_OutputState(int Index, bool value)
        {
            outputs[Index] = value;
            Raise("OnOutputChange", Index, value);
        }

        public bool get_InputState(int Index) { return inputs[Index]; }
        public int get_SensorRawValue(int Index) { return sensors[Index]; }
        /// <summary>
        /// This stub returns the same reading for SensorValue and SensorRawValue. The Phidget21
        /// driver instead scales SensorValue to 0–1000 and gives the raw reading on its wider
        /// 0–4095 range.
        /// </summary>
        public int get_SensorValue(int Index) { return sensors[Index]; }
        public int get_SensorNormalizeMinimum(int Index) { return minimums[Index]; }
        public void set_SensorNormalizeMinimum(int Index, int value) { minimums[Index] = value; }
        public int get_SensorNormalizeMaximum(int Index) { return maximums[Index]; }
        public void set_SensorNormalizeMaximum(int Index, int value) { maximums[Index] = value; }
        public int get_SensorChangeTrigger(int Index) { return triggers[Index]; }
        public void set_SensorChangeTrigger(int Index, int value) { triggers[Index] = value; }

        /// <summary>Drives a digital input.</summary>
        public void SetInput(int index, bool state)
        {
            inputs[index] = state;
            Raise("OnInputChange", index, state);
        }

        /// <summary>A sensor reads a value; SensorChange is raised once it moved by the trigger.</summary>
        public void SetSensor(int index, int value)
        {
            sensors[index] = value;
            if (Math.Abs(value - reported[index]) >= triggers[index])
            {
                reported[index] = value;
                Raise("OnSensorChange", index, value);
            }
        }
    }

    public class RFIDBoard : Board, IPhidgetRFID
    {
        private readonly bool[] outputs = new bool[2];

        public RFIDBoard(int serialNumber) : base("PhidgetRFID", serialNumber, typeof(_IPhidgetRFIDEvents)) { }

        public int NumOutputs { get { return outputs.Length; } }
        public bool get_OutputState(int Index) { return outputs[Index]; }
        public void set_OutputState(int Index, bool value)
        {
            outputs[Index] = value;
            Raise("OnOutputChange", Index, value);
        }

        /// <summary>A tag comes within reach of the reader.</summary>
        public void Read(string tag) { Raise("OnTag", tag); }
    }
}
