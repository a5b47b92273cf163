/*
 * Wraps the weight sensor COM object as a PhidgetComponent, with weight, unit and trigger
 * properties that read and write the COM object directly. Weight changes reported by COM reach the
 * sink helper, which puts the value in a recycled WeightChangeEventArgs and passes it to
 * OnWeightChange. That method records the value and raises WeightChange.
 */
using System;
using MeldaRel.Phidgets.Interop;

namespace MeldaRel.Phidgets
{
	public class WeightChangeEventArgs : EventArgs
	{
		public double Value;
		#region Object recycling
		// This is a temporary hack to avoid creating lots of objects and
		// having the GC run too frequently and slow everything down;
		// we should NOT be dispatching events more than Cache.Length times
		// faster than we can handle them
		private static WeightChangeEventArgs[] Cache = CreateCache(8);
		/// <summary>
		/// New advances the index first and then writes. The first call uses slot 1, the eighth
		/// wraps to slot 0, and the ninth reuses slot 1's object. So a handler that keeps e past
		/// eight further events sees its Value overwritten.
		/// </summary>
		private static int next = 0;
		private static WeightChangeEventArgs[] CreateCache(int count)
		{
			WeightChangeEventArgs[] args = new WeightChangeEventArgs[count];
			for (int i=0; i<count; i++)
				args[i] = new WeightChangeEventArgs();
			return args;
		}
		internal static WeightChangeEventArgs New(double value)
		{
			if (++next == Cache.Length)
				next = 0;
			Cache[next].Value = value;
			return Cache[next];
		}
		#endregion
		internal WeightChangeEventArgs() { }
	}

	public class WeightSensor : PhidgetComponent
	{
		
		/// <summary>
		/// Holds the last value passed to OnWeightChange; the Weight property reads the COM object
		/// instead.
		/// </summary>
		double weight;
		
		public double Weight
		{
			get {return ((IPhidgetWeightSensor)comPhidget).Weight; }
		}
		public bool UseImperial
		{
			get { return ((IPhidgetWeightSensor)comPhidget).UseImperial; }
			set { ((IPhidgetWeightSensor)comPhidget).UseImperial = value; }
		}
		public double WeightChangeTrigger
		{
			get { return ((IPhidgetWeightSensor)comPhidget).WeightChangeTrigger; }
			set { ((IPhidgetWeightSensor)comPhidget).WeightChangeTrigger = value; }
		}

		public override Type GetSkinType() { return typeof(MeldaRel.Phidgets.UI.WeightSensorSkin); }
		
		internal override Type GetComType() { return typeof(IPhidgetWeightSensor); }
		internal override Type GetComEventType() { return typeof(_IPhidgetWeightSensorEvents);}
		internal override SinkHelper GetNewSinkHelper() { return new SinkHelperWeightSensor(this); }
		private class SinkHelperWeightSensor : SinkHelper, _IPhidgetWeightSensorEvents
		{
			public SinkHelperWeightSensor(PhidgetComponent phidget) : base(phidget) {}
			public void OnWeightChange(double weight) 
			{
				((WeightSensor)Phidget).OnWeightChange(WeightChangeEventArgs.New(weight));
			}
		}
		

		[System.ComponentModel.Description("Occurs when a valid tag is read by a reader.")]
		public event WeightChangeEventHandler WeightChange;
		protected virtual void OnWeightChange(WeightChangeEventArgs e)
		{
			this.weight = e.Value;
			// Raising is skipped when no handler is subscribed.
			if (WeightChange != null)
				WeightChange(this, e);
		}
	}
}
