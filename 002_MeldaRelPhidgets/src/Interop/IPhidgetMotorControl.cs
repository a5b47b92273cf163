/*
 * Declares the COM interface used to drive a motor-control object: per-index speed and
 * acceleration, motor and input counts, and input states. Casting a COM object to it makes the
 * runtime query by the GUID below. Calls then follow the vtable in member declaration order.
 */
namespace MeldaRel.Phidgets.Interop
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	/// <summary>
	/// 0x1040 combines the dual and dispatchable flags, so calls can go through vtable slots or
	/// through IDispatch by DispId.
	/// </summary>
	[ComImport, TypeLibType(((short) 0x1040)), Guid("50484944-4745-5453-1000-00000000000B")]
	internal interface IPhidgetMotorControl : IPhidget
	{
		/// <summary>
		/// The shared members through OnDetach are declared again first, because a ComImport
		/// interface takes its vtable from its own declaration order, not from its C# base.
		/// </summary>
		[DispId(0x8001)]
		string DeviceType { [DispId(0x8001), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x8002)]
		int SerialNumber { [DispId(0x8002), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x8003)]
		object Tag { [DispId(0x8003), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)] get; [DispId(0x8003), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.Struct)] set; }
		[DispId(0x8004)]
		bool IsAttached { [DispId(0x8004), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x8005)]
		float DeviceVersion { [DispId(0x8005), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x8006)]
		string LibraryVersion { [DispId(0x8006), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x8007), MethodImpl(MethodImplOptions.InternalCall)]
		void Open([In] int Reservd, [In, Optional] int SerialNumber);
		[DispId(0x8008), MethodImpl(MethodImplOptions.InternalCall), TypeLibFunc(1)]
		void OnDetach();
		/// <summary>
		/// C# has no indexed properties with arguments, so MotorSpeed is a get_/set_ pair sharing
		/// one DispId; swapping the pair would shift every later slot.
		/// </summary>
		[DispId(0x7fef), MethodImpl(MethodImplOptions.InternalCall)]
		int get_MotorSpeed(int Index);
		[DispId(0x7fef), MethodImpl(MethodImplOptions.InternalCall)]
		void set_MotorSpeed(int Index, int value);
		[DispId(0x7ff0), MethodImpl(MethodImplOptions.InternalCall)]
		int get_Acceleration(int Index);
		[DispId(0x7ff0), MethodImpl(MethodImplOptions.InternalCall)]
		void set_Acceleration(int Index, int value);
		[DispId(0x7ff2)]
		int NumMotors { [DispId(0x7ff2), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x7ff3)]
		int NumInputs { [DispId(0x7ff3), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(110), MethodImpl(MethodImplOptions.InternalCall)]
		bool get_InputState(int Index);
	}
}
