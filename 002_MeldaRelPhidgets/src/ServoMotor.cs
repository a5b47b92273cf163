/*
 * Wraps one motor index of a servo board. Reading Position asks the device, and writing it sets
 * the device and then raises the owning component's PositionChange through a cached argument.
 */
using System;
using MeldaRel.Phidgets.Interop;

namespace MeldaRel.Phidgets
{
	public class ServoMotor
	{
		private IPhidgetServo servo;
		private Servo servoComponent;
		
		private int index;
		
		internal ServoMotor(Servo servo, int index)
		{
			this.servoComponent = servo;
			this.servo = (Interop.IPhidgetServo)servo.comPhidget;
			this.index = index;
		}

		public int Index
		{
			get { return index; }
		}
			
		public float Position
		{
			get {return servo.get_MotorPosition(index);}
			set 
			{
				servo.set_MotorPosition(index,value);
				// The event carries the requested value, not a value read back from the device.
				servoComponent.OnPositionChange(ServoEventArgs.New(index, value));
			}
		}	
	}
}
