/*
 * Declares the COM interface for a servo controller object: the shared identity and open/detach
 * members, followed by per-index motor position and a motor count. Member order here fixes the
 * vtable slots the runtime calls, so inserting or reordering members misroutes every call after
 * the change.
 */
namespace MeldaRel.Phidgets.Interop
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport, Guid("50484944-4745-5453-1000-000000000004"), TypeLibType(((short) 0x1040))]
	internal interface IPhidgetServo : IPhidget
	{
		[DispId(0x8001)]
		string DeviceType { [DispId(0x8001), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x8002)]
		int SerialNumber { [DispId(0x8002), MethodImpl(MethodImplOptions.InternalCall)] get; }
		/// <summary>
		/// MarshalAs Struct makes Tag cross the boundary as a VARIANT in both directions.
		/// </summary>
		[DispId(0x8003)]
		object Tag { [DispId(0x8003), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)] get; [DispId(0x8003), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.Struct)] set; }
		[DispId(0x8004)]
		bool IsAttached { [DispId(0x8004), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x8005)]
		float DeviceVersion { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8005)] get; }
		[DispId(0x8006)]
		string LibraryVersion { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8006)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8007)]
		void Open([In] int Reservd, [Optional, In] int SerialNumber);
		[DispId(0x8008), MethodImpl(MethodImplOptions.InternalCall), TypeLibFunc(1)]
		void OnDetach();
		/// <summary>
		/// The declared float must match this interface's COM signature, since a vtable call passes
		/// the raw value without conversion.
		/// </summary>
		[DispId(0x7fef), MethodImpl(MethodImplOptions.InternalCall)]
		float get_MotorPosition(int Index);
		[DispId(0x7fef), MethodImpl(MethodImplOptions.InternalCall)]
		void set_MotorPosition(int Index, float newValue);
		[DispId(0x7ff1)]
		int NumMotors { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x7ff1)] get; }
	}
}
