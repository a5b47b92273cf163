/*
 * Wraps an interface-kit board for PhidgetComponent. When a board attaches, the component reads
 * the board's input, output and sensor counts and builds one channel object for each index; every
 * channel calls the COM board directly with that index. When the board detaches, the three
 * collections go back to null. The nested sink receives the board's COM events and turns each one
 * into new event args, which the protected On methods raise as InputChange, OutputChange or
 * SensorChange.
 */
using System;
using System.Collections.ObjectModel;
using MeldaRel.Phidgets.Interop;

namespace MeldaRel.Phidgets
{
    /// <summary>
    /// Wraps an interface kit: digital inputs and outputs and analog sensors. The collections are
    /// built when the board attaches and are null while none is attached.
    /// </summary>
    public class InterfaceKit : PhidgetComponent
    {
        /// <summary>
        /// Each attach replaces these collections whole, so a caller holding an old collection
        /// keeps the channels of the earlier board.
        /// </summary>
        private ReadOnlyCollection<InterfaceKitInput> inputs;
        private ReadOnlyCollection<InterfaceKitOutput> outputs;
        private ReadOnlyCollection<InterfaceKitSensor> sensors;

        /// <summary>
        /// These return null before the first attach and after a detach, so check Attached before
        /// indexing them.
        /// </summary>
        public ReadOnlyCollection<InterfaceKitInput> Inputs { get { return inputs; } }
        public ReadOnlyCollection<InterfaceKitOutput> Outputs { get { return outputs; } }
        public ReadOnlyCollection<InterfaceKitSensor> Sensors { get { return sensors; } }

        public override Type GetSkinType() { return typeof(MeldaRel.Phidgets.UI.InterfaceKitSkin); }

        /// <summary>
        /// BindFree uses this type to decide which boards this component can take.
        /// </summary>
        internal override Type GetComType() { return typeof(IPhidgetInterfaceKit); }
        /// <summary>
        /// Bind finds the board's connection point by this interface's GUID.
        /// </summary>
        internal override Type GetComEventType() { return typeof(_IPhidgetInterfaceKitEvents); }
        /// <summary>
        /// Bind advises a fresh sink each time it binds a board.
        /// </summary>
        internal override SinkHelper GetNewSinkHelper() { return new SinkHelperInterfaceKit(this); }
        private class SinkHelperInterfaceKit : SinkHelper, _IPhidgetInterfaceKitEvents
        {
            public SinkHelperInterfaceKit(PhidgetComponent phidget) : base(phidget) { }
            /// <summary>
            /// Each event builds new args, unlike the shared ring of
            /// IndexMotorPositionChangeEventArgs, so handlers may keep them.
            /// </summary>
            public void OnInputChange(int index, bool newState)
            {
                ((InterfaceKit)Phidget).OnInputChange(new BitStateChangeEventArgs(index, newState));
            }
            public void OnOutputChange(int index, bool newState)
            {
                ((InterfaceKit)Phidget).OnOutputChange(new BitStateChangeEventArgs(index, newState));
            }
            public void OnSensorChange(int index, int sensorValue)
            {
                ((InterfaceKit)Phidget).OnSensorChange(new IndexSensorChangeEventArgs(index, sensorValue));
            }
        }

        /// <summary>
        /// Bind calls this after setting comPhidget, so the cast and counts read the board just
        /// bound. The collections are filled before base raises Attach, so Attach handlers already
        /// see them. For example, a board reporting 8 inputs gets inputs 0 to 7.
        /// </summary>
        internal override void OnAttach(EventArgs e)
        {
            IPhidgetInterfaceKit kit = (IPhidgetInterfaceKit)comPhidget;
            InterfaceKitInput[] i = new InterfaceKitInput[kit.NumInputs];
            for (int n = 0; n < i.Length; n++) i[n] = new InterfaceKitInput(kit, n);
            InterfaceKitOutput[] o = new InterfaceKitOutput[kit.NumOutputs];
            for (int n = 0; n < o.Length; n++) o[n] = new InterfaceKitOutput(kit, n);
            InterfaceKitSensor[] s = new InterfaceKitSensor[kit.NumSensors];
            for (int n = 0; n < s.Length; n++) s[n] = new InterfaceKitSensor(kit, n);
            inputs = Array.AsReadOnly(i);
            outputs = Array.AsReadOnly(o);
            sensors = Array.AsReadOnly(s);
            base.OnAttach(e);
        }

        /// <summary>
        /// Unbind calls this after clearing comPhidget; the collections are nulled before Detach is
        /// raised, so handlers already find them gone.
        /// </summary>
        internal override void OnDetach(EventArgs e)
        {
            inputs = null;
            outputs = null;
            sensors = null;
            base.OnDetach(e);
        }

        public event BitStateChangeEventHandler InputChange;
        public event BitStateChangeEventHandler OutputChange;
        public event IndexSensorChangeEventHandler SensorChange;

        /// <summary>
        /// The event is raised with this component as sender, and nothing happens when no handler
        /// is attached.
        /// </summary>
        protected virtual void OnInputChange(BitStateChangeEventArgs e)
        {
            if (InputChange != null) InputChange(this, e);
        }
        protected virtual void OnOutputChange(BitStateChangeEventArgs e)
        {
            if (OutputChange != null) OutputChange(this, e);
        }
        protected virtual void OnSensorChange(IndexSensorChangeEventArgs e)
        {
            if (SensorChange != null) SensorChange(this, e);
        }
    }

    /// <summary>One numbered input, output or sensor of an interface kit.</summary>
    public abstract class InterfaceKitChannel
    {
        internal readonly IPhidgetInterfaceKit kit;
        internal readonly int index;

        internal InterfaceKitChannel(IPhidgetInterfaceKit kit, int index)
        {
            this.kit = kit;
            this.index = index;
        }
    }

    /// <summary>A digital input of an interface kit.</summary>
    public class InterfaceKitInput : InterfaceKitChannel
    {
        internal InterfaceKitInput(IPhidgetInterfaceKit kit, int index) : base(kit, index) { }

        /// <summary>
        /// The state is read from the board on every access; nothing is cached here.
        /// </summary>
        public bool State { get { return kit.get_InputState(index); } }
    }

    /// <summary>A digital output of an interface kit.</summary>
    public class InterfaceKitOutput : InterfaceKitChannel
    {
        internal InterfaceKitOutput(IPhidgetInterfaceKit kit, int index) : base(kit, index) { }

        public bool State
        {
            get { return kit.get_OutputState(index); }
            // The value goes straight to the board; no index or range is checked here.
            set { kit.set_OutputState(index, value); }
        }
    }

    /// <summary>An analog sensor of an interface kit.</summary>
    public class InterfaceKitSensor : InterfaceKitChannel
    {
        internal InterfaceKitSensor(IPhidgetInterfaceKit kit, int index) : base(kit, index) { }

        public int Value { get { return kit.get_SensorValue(index); } }

        public int NormalizeMinimum
        {
            get { return kit.get_SensorNormalizeMinimum(index); }
            set { kit.set_SensorNormalizeMinimum(index, value); }
        }

        public int NormalizeMaximum
        {
            get { return kit.get_SensorNormalizeMaximum(index); }
            set { kit.set_SensorNormalizeMaximum(index, value); }
        }

        /// <summary>How much the value must change before SensorChange is raised.</summary>
        public int Sensitivity
        {
            // The sensitivity maps onto the driver's change-trigger setting for this index.
            get { return kit.get_SensorChangeTrigger(index); }
            set { kit.set_SensorChangeTrigger(index, value); }
        }
    }
}
