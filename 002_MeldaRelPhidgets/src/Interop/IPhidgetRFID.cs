/*
 * Declares the COM interface for an RFID device object. It gives managed code the shared identity
 * and lifetime members, plus per-index output states and an output count. The runtime finds it on
 * a COM object by the GUID below and maps calls to vtable slots by declaration order.
 */
namespace MeldaRel.Phidgets.Interop
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport, Guid("50484944-4745-5453-1000-000000000007"), TypeLibType(((short) 0x1040))]
	internal interface IPhidgetRFID : IPhidget
	{
		[DispId(0x8001)]
		string DeviceType { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8001)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x8002)]
		int SerialNumber { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8002)] get; }
		[DispId(0x8003)]
		object Tag { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)][return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)][param: In, MarshalAs(UnmanagedType.Struct)] set; }
		[DispId(0x8004)]
		bool IsAttached { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8004)] get; }
		[DispId(0x8005)]
		float DeviceVersion { [DispId(0x8005), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x8006)]
		string LibraryVersion { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x8006)][return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x8007), MethodImpl(MethodImplOptions.InternalCall)]
		void Open([In] int Reservd, [Optional, In] int SerialNumber);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8008), TypeLibFunc(1)]
		void OnDetach();
		/// <summary>
		/// OutputState is one parameterized property, split into get_ and set_ methods under DispId
		/// 100.
		/// </summary>
		[DispId(100), MethodImpl(MethodImplOptions.InternalCall)]
		bool get_OutputState(int Index);
		[DispId(100), MethodImpl(MethodImplOptions.InternalCall)]
		void set_OutputState(int Index, bool value);
		[DispId(0x65)]
		int NumOutputs { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x65)] get; }
	}
}
