namespace MeldaRel.Phidgets.Interop {
	using System.Runtime.InteropServices;
  
	//
	// Summary:
	//     Represents the method that will handle the Error event of a  PhidgetManager
	//     object.
	//
	// Parameters:
	//   PHIDGET:
	//     Identifies the source of the event.If this value is nothing, then the error
	//     was not a result of an instance of PhidgetManager.
	//
	//   Description:
	//     An error message describing the cause of the exception.
	//
	//   SCODE:
	//     A HRESULT value indicating the cause of the exception.
	[ComVisible(false)]
    internal delegate void _IPhidgetManagerEvents_OnErrorEventHandler([In][MarshalAs(UnmanagedType.Interface)]IPhidget PHIDGET, [In][MarshalAs(UnmanagedType.BStr)]string Description, [In]int SCODE);


	//
	// Summary:
	//     Represents the method that will handle the Detach event of a  PhidgetMotorControl
	//     object.
	[ComVisible(false)]
    internal delegate void _IPhidgetMotorControlEvents_OnDetachEventHandler();
	//
	// Summary:
	//     Represents the method that will handle the InputChange event of a  PhidgetMotorControl
	//     object.
	//
	// Parameters:
	//   Index:
	//     The input number on the PhidgetMotorControl the event relates to.
	//
	//   NewState:
	//     The new state of the specified input.
	[ComVisible(false)]
    internal delegate void _IPhidgetMotorControlEvents_OnInputChangeEventHandler([In]int Index, [In]bool NewState);
	//
	// Summary:
	//     Represents the method that will handle the MotorChange event of a  PhidgetMotorControl
	//     object.
	//
	// Parameters:
	//   Index:
	//     The motor number on the PhidgetMotorControl the event applies to.
	//
	//   newVal:
	//     The new value for the motor.
	[ComVisible(false)]
    internal delegate void _IPhidgetMotorControlEvents_OnMotorChangeEventHandler([In]int Index, [In]int newVal);



	//
	// Summary:
	//     Represents the method that will handle the Detach event of a  PhidgetRFID
	//     object.
	[ComVisible(false)]
    internal delegate void _IPhidgetRFIDEvents_OnDetachEventHandler();
	//
	// Summary:
	//     Represents the method that will handle the OutputChange event of a  PhidgetRFID
	//     object.
	//
	// Parameters:
	//   Index:
	//     The channel number on the PhidgetRFID the event relates to.
	//
	//   NewState:
	//     The new state of the specified output.
	[ComVisible(false)]
    internal delegate void _IPhidgetRFIDEvents_OnOutputChangeEventHandler([In]int Index, [In]bool NewState);


	//
	// Summary:
	//     Represents the method that will handle the Detach event of a  PhidgetServo
	//     object.
	[ComVisible(false)]
    internal delegate void _IPhidgetServoEvents_OnDetachEventHandler();
	//
	// Summary:
	//     Represents the method that will handle the MotorPositionChange event of a
	//     PhidgetServo object.
	//
	// Parameters:
	//   Index:
	//     The motor number on the PhidgetServo the event relates to.
	//
	//   NewState:
	//     The new position of the specified motor.
	[ComVisible(false)]
    internal delegate void _IPhidgetServoEvents_OnMotorPositionChangeEventHandler([In]int Index, [In]float NewState);

	//
	// Summary:
	//     Represents the method that will handle the Detach event of a  PhidgetStepper
	//     object.
	[ComVisible(false)]
    internal delegate void _IPhidgetStepperEvents_OnDetachEventHandler();
	//
	// Summary:
	//     Represents the method that will handle the InputChange event of a  PhidgetStepper
	//     object.
	//
	// Parameters:
	//   Index:
	//     The input number on the PhidgetStepper the event relates to.
	//
	//   NewState:
	//     The new state of the specified input.
	[ComVisible(false)]
    internal delegate void _IPhidgetStepperEvents_OnInputChangeEventHandler([In]int Index, [In]bool NewState);

	//
	// Summary:
	//     Represents the method that will handle the PositionChange event of a  PhidgetStepper
	//     object.
	//
	// Parameters:
	//   Index:
	//     The index of the device source.
	//
	//   newVal:
	//     The new position of the specified stepper control.
	[ComVisible(false)]
    internal delegate void _IPhidgetStepperEvents_OnPositionChangeEventHandler([In]int Index, [In]double newVal);


	//
	// Summary:
	//     Represents the method that will handle the TorqueChange event of a  PhidgetStepper
	//     object.
	//
	// Parameters:
	//   Index:
	//     The index of the stepper control being changed.
	//
	//   newVal:
	//     The new value of the stepper torque.
	[ComVisible(false)]
    internal delegate void _IPhidgetStepperEvents_OnTorqueChangeEventHandler([In]int Index, [In]int newVal);

	//
	// Summary:
	//     Represents the method that will handle the Detach event of a  PhidgetTemperatureSensor
	//     object.
	[ComVisible(false)]
    internal delegate void _IPhidgetTemperatureSensorEvents_OnDetachEventHandler();
	//
	// Summary:
	//     Represents the method that will handle the TemperatureChange event of a  PhidgetTemperatureSensor
	//     object.
	//
	// Parameters:
	//   Index:
	//     The temperature sensor number on the PhidgetTemperatureSensor the event relates
	//     to.
	//
	//   Temperature:
	//     The new temperature for the specified temperature sensor.
	[ComVisible(false)]
    internal delegate void _IPhidgetTemperatureSensorEvents_OnTemperatureChangeEventHandler([In]int Index, [In]float Temperature);

	//
	// Summary:
	//     Represents the method that will handle the Detach event of a  PhidgetTextLCD
	//     object.
	[ComVisible(false)]
    internal delegate void _IPhidgetTextLCDEvents_OnDetachEventHandler();

	//
	// Summary:
	//     Represents the method that will handle the Detach event of a  PhidgetTextLED
	//     object.
	[ComVisible(false)]
    internal delegate void _IPhidgetTextLEDEvents_OnDetachEventHandler();

	//
	// Summary:
	//     Represents the method that will handle the Detach event of a  PhidgetWeightSensor
	//     object.
	[ComVisible(false)]
    internal delegate void _IPhidgetWeightSensorEvents_OnDetachEventHandler();
	//
	// Summary:
	//     Represents the method that will handle the WeightChange event of a  PhidgetWeightSensor
	//     object.
	//
	// Parameters:
	//   Weight:
	//     The new weight according to the Phidget.
	[ComVisible(false)]
    internal delegate void _IPhidgetWeightSensorEvents_OnWeightChangeEventHandler([In]double Weight);
}
