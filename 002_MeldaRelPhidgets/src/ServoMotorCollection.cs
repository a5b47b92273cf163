/*
 * Builds a read-only list with one ServoMotor for each motor the device reports at construction,
 * indexed from zero.
 */
using System.Collections;
using MeldaRel.Phidgets.Interop;

namespace MeldaRel.Phidgets
{
	public class ServoMotorCollection : System.Collections.ReadOnlyCollectionBase
	{
		internal ServoMotorCollection(Servo servo)
		{
			IPhidgetServo s = (IPhidgetServo)servo.comPhidget;
			int numMotors = s.NumMotors;
			for(int i = 0; i < numMotors; i++)
				InnerList.Add(new ServoMotor(servo, i));
		}
		
		public ServoMotor this[int index]
		{
			// An index outside the list throws from the inner list.
			get {return InnerList[index] as ServoMotor;}
		}
	}
}
