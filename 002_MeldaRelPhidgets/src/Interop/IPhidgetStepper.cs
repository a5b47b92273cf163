/*
 * Declares the COM interface for a stepper controller object. It covers per-index position,
 * acceleration, speed and torque, plus motor and input counts and input states. The shared members
 * come first, then each indexed property as an adjacent getter and setter under one DispId.
 * Because vtable slots follow declaration order, the pair order and member order must stay as
 * written.
 */
namespace MeldaRel.Phidgets.Interop
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport, Guid("50484944-4745-5453-1000-00000000000F"), TypeLibType(((short) 0x1040))]
	internal interface IPhidgetStepper : IPhidget
	{
		[DispId(0x8001)]
		string DeviceType { [DispId(0x8001), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x8002)]
		int SerialNumber { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8002)] get; }
		[DispId(0x8003)]
		object Tag { [DispId(0x8003), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)] get; [DispId(0x8003), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.Struct)] set; }
		[DispId(0x8004)]
		bool IsAttached { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8004)] get; }
		[DispId(0x8005)]
		float DeviceVersion { [DispId(0x8005), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x8006)]
		string LibraryVersion { [DispId(0x8006), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x8007), MethodImpl(MethodImplOptions.InternalCall)]
		void Open([In] int Reservd, [Optional, In] int SerialNumber);
		/// <summary>
		/// TypeLibFunc(1) is the restricted flag, which hides OnDetach from macro-language callers.
		/// </summary>
		[DispId(0x8008), TypeLibFunc(1), MethodImpl(MethodImplOptions.InternalCall)]
		void OnDetach();
		/// <summary>
		/// Position is double here, unlike the servo interface's float; each declared type must
		/// match this interface's own COM signature.
		/// </summary>
		[DispId(0x7fef), MethodImpl(MethodImplOptions.InternalCall)]
		double get_MotorPosition(int Index);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x7fef)]
		void set_MotorPosition(int Index, double value);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff0)]
		int get_Acceleration(int Index);
		[DispId(0x7ff0), MethodImpl(MethodImplOptions.InternalCall)]
		void set_Acceleration(int Index, int value);
		/// <summary>
		/// MotorSpeed and set_MotorSpeed share DispId 0x7ff1 and adjacent slots, so they act as the
		/// getter and setter of one property whatever the method names.
		/// </summary>
		[DispId(0x7ff1), MethodImpl(MethodImplOptions.InternalCall)]
		int MotorSpeed(int Index);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff1)]
		void set_MotorSpeed(int Index, int value);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff2)]
		int get_Torque(int Index);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff2)]
		void set_Torque(int Index, int value);
		[DispId(0x7ff4)]
		int NumMotors { [DispId(0x7ff4), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x7ff5)]
		int NumInputs { [DispId(0x7ff5), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff6)]
		bool get_InputState(int Index);
	}
}
