namespace MeldaRel.Phidgets.Interop {
	using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    //
	// Do not use: The event interface of PhidgetMotorControl.
	//
    [ComImport, Guid("50484944-4745-5453-2000-00000000000B"), TypeLibType(TypeLibTypeFlags.FDispatchable), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	internal interface _IPhidgetMotorControlEvents {

		/// <summary>
		/// Because this interface is pure IDispatch, the native driver calls each handler by its
		/// DispId, never by its position in the interface. The numbers must stay equal to those in
		/// the driver's type library; renumbering or swapping them routes a notification to the
		/// wrong method with mismatched arguments. The Guid above likewise has to equal the
		/// driver's event interface ID, or the connection point will not accept the sink. Detach
		/// carries no arguments, so its delegate takes none.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
		void OnDetach();
		//
		// Do not use: Handles PhidgetMotorControl's Error event.
		//
		[MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
		void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
		//
		// Do not use: Handles PhidgetMotorControl's InputChange event.
		//
		[DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
		void OnInputChange([In] int Index, [In] bool NewState);
		//
		// Do not use: Handles PhidgetMotorControl's MotorChange event.
		//
		[DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
		void OnMotorChange([In] int Index, [In] int newVal);
	}


	//
	// Summary:
	//     Do not use: The event interface of PhidgetRFID.
	//
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDispatchable), Guid("50484944-4745-5453-2000-000000000007")]
	internal interface _IPhidgetRFIDEvents{
		/// <summary>
		/// Tag passes the tag number as a BSTR, which arrives as a managed string. OutputChange is
		/// DispId 4 here, after Tag, so its number cannot be assumed from the other interfaces.
		/// </summary>
		[DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
		void OnDetach();
		//
		// Do not use: Handles PhidgetRFID's Error event.
		//
		
		[DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
		void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
		//
		// Do not use: Handles PhidgetRFID's Tag event.
		//
		[DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
		void OnTag([In, MarshalAs(UnmanagedType.BStr)] string TagNumber);


		//
		// Do not use: Handles PhidgetRFID's OutputChange event.
		//
		[DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
		void OnOutputChange([In] int Index, [In] bool NewState);
	}





	//
	// Summary:
	//     Do not use: The event interface of PhidgetServo.
	//
    [ComImport, TypeLibType(TypeLibTypeFlags.FDispatchable), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("50484944-4745-5453-2000-000000000004")]
	internal interface _IPhidgetServoEvents {
		/// <summary>
		/// MotorPositionChange passes the position as a float, not a double, and its delegate must
		/// match that exactly. A wider type breaks the argument coercion through IDispatch.
		/// </summary>
		[DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
		void OnDetach();
		//
		// Do not use: Handles PhidgetServo's Error event.
		//
		[DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
		void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
		//
		// Do not use: Handles PhidgetServo's MotorPositionChange event.
		//
		[DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
		void OnMotorPositionChange([In] int Index, [In] float NewState);
	}



	//
	// Summary:
	//     Do not use: The event interface of PhidgetStepper.
	//
    [ComImport, TypeLibType(TypeLibTypeFlags.FDispatchable), Guid("50484944-4745-5453-2000-00000000000F"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	internal interface _IPhidgetStepperEvents {
		/// <summary>
		/// The stepper reports position as a double and torque as an int. Each delegate's parameter
		/// types must stay identical to the method with the same event name below.
		/// </summary>
		[DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
		void OnDetach();
		//
		// Do not use: Handles PhidgetStepper's Error event.
		//
		[MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
		void OnError(
			[In, MarshalAs(UnmanagedType.BStr)]
			string Description, 
			[In]
			int SCODE);
		//
		// Do not use: Handles PhidgetStepper's InputChange event.
		//
		[DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
		void OnInputChange([In] int Index, [In] bool NewState);
		//
		// Do not use: Handles PhidgetStepper's PositionChange event.
		//
		[DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
		void OnPositionChange([In] int Index, [In] double newVal);
		//
		// Do not use: Handles PhidgetStepper's TorqueChange event.
		//
		[DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
		void OnTorqueChange([In] int Index, [In] int newVal);
	}



	//
	// Do not use: The event interface of PhidgetTemperatureSensor.
	//
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("50484944-4745-5453-2000-000000000010"), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    internal interface _IPhidgetTemperatureSensorEvents {		
		/// <summary>
		/// Temperature arrives as a float, indexed per sensor. The delegate's Index and Temperature
		/// order matches this method's and must not be swapped.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
		void OnDetach();
		//
		// Do not use: Handles PhidgetTemperatureSensor's Error event.
		//
		[DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
		void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
		//
		// Do not use: Handles PhidgetTemperatureSensor's TemperatureChange event.
		//
		[DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
		void OnTemperatureChange([In] int Index, [In] float Temperature);
	}


	//
	// Summary:
	//     Do not use: The event interface of PhidgetTextLCD.
	//
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("50484944-4745-5453-2000-00000000000A"), TypeLibType(TypeLibTypeFlags.FDispatchable)]
	internal interface _IPhidgetTextLCDEvents {
		/// <summary>
		/// This interface has only Detach and Error. Any further DispId added here must exist in
		/// the driver, or it will never be raised.
		/// </summary>
		[DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
		void OnDetach();
		//
		// Do not use: Handles PhidgetTextLCD's Error event.
		//
		[DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
		void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
	}

	//
	// Summary:
	//     Do not use: The event interface of PhidgetTextLED.
	//
    [ComImport, Guid("50484944-4745-5453-2000-000000000012"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDispatchable)]
	internal interface _IPhidgetTextLEDEvents {
		/// <summary>
		/// Like the text LCD interface, this exposes only DispIds 1 and 2.
		/// </summary>
		[DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
		void OnDetach();
		//
		// Do not use: Handles PhidgetTextLED's Error event.
		//
		[DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
		void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
	}

	//
	// Summary:
	//     Do not use: The event interface of PhidgetWeightSensor.
	//
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDispatchable), Guid("50484944-4745-5453-2000-000000000008")]
	internal interface _IPhidgetWeightSensorEvents {
		/// <summary>
		/// WeightChange has no Index, since a single weight comes as a double. Device Error
		/// handlers here receive no source object, unlike the manager's Error delegate.
		/// </summary>
		[DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
		void OnDetach();
		//
		// Do not use: Handles PhidgetWeightSensor's Error event.
		//
		[DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
		void OnError([In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int SCODE);
		//
		// Do not use: Handles PhidgetWeightSensor's WeightChange event.
		//
		[DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
		void OnWeightChange([In] double Weight);
	}
}
