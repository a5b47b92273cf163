/*
 * Declares the dual COM interface through which managed code reaches a phidget object: device
 * type, serial number, version and attach state to read, a tag to read and write, and Open. Calls
 * dispatch to the unmanaged object by the DispId values, and a dual interface is also called
 * through its vtable, so the ids and member order must match the type library.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace MeldaRel.Phidgets.Interop {
	[Guid("50484944-4745-5453-1000-000000000001")]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	internal interface IPhidget {
		[DispId(0x8001)]
		string DeviceType {
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8001)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
		[DispId(0x8002)]
		int SerialNumber {
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8002)]
			get;
		}
		/// <summary>
		/// Marshalled as a VARIANT in both directions, so any value a VARIANT can carry can be
		/// stored and read back.
		/// </summary>
		[DispId(0x8003)]
		object Tag {
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)]
			[return: MarshalAs(UnmanagedType.Struct)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8003)]
			[param: In, MarshalAs(UnmanagedType.Struct)]
			set;
		}
		[DispId(0x8004)]
		bool IsAttached {
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8004)]
			get;
		}
		[DispId(0x8005)]
		float DeviceVersion {
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8005)]
			get;
		}
		[DispId(0x8006)]
		string LibraryVersion {
			[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8006)] [return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// The serial number is marked Optional, so COM callers may leave it out; the first
		/// argument is still required.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8007)]
		void Open(
			[In] int Reservd,
			[In, Optional] int SerialNumber);

		/// <summary>
		/// Restricted in the type library, which hides it from scripting clients that go through
		/// IDispatch.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x8008)]
		[TypeLibFunc(TypeLibFuncFlags.FRestricted)]
		void OnDetach();
	}
}
